/*
 * Opens a merchant menu when a configurable two-button gamepad chord is pressed near a merchant.
 * While a menu owner holds focus, it also locks native game input. Open pushes the owner onto the
 * input focus stack, disables the pawn's InputProvider, turns off EventSystem navigation, adds an
 * invisible full-screen pointer blocker and frees the cursor, saving each prior state in static
 * fields. The owner reads Navigate, Submit and Back, then calls Close, which only clears Owner.
 * Update later calls Restore once MenuInputRules.ShouldRelease allows it, and Restore undoes each
 * step separately and resumes movement and sprint. Busy stays true for the release frame and the
 * one after it.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using YAPYAP;

namespace YAPYAPExpanded;

internal sealed class ModMenuInput : MonoBehaviour
{
    /// <summary>
    /// Object currently reading menu input; Close clears it while focusOwner keeps the focus-stack
    /// entry until Restore.
    /// </summary>
    internal static object? Owner;
    /// <summary>
    /// Set from Open until Restore, so a non-null value means the input lock is still in place.
    /// </summary>
    private static object? focusOwner;
    private static InputManager? lockedManager;
    /// <summary>
    /// Saved at Open: the EventSystem navigation flag, whether the provider was enabled, and the
    /// sprint level sampled before it was disabled.
    /// </summary>
    private static bool oldNav, providerWasEnabled, sprintBeforeMenu;
    private static InputProvider? provider;
    private static Pawn? menuPawn;
    private static InputMode openingMode;
    /// <summary>
    /// Unscaled time of the last Close, compared by ShouldRelease with the elapsed frames since
    /// releasedFrame.
    /// </summary>
    private static double releasedAt;
    private static EventSystem? events;
    private static GameObject? oldSelection, pointerBlocker;
    private static CursorLockMode cursor;
    private static bool cursorVisible;
    /// <summary>
    /// Filled by BindMenu and read on every Update, so BindMenu must run before this behaviour
    /// updates.
    /// </summary>
    private static string menuModifier = null!, menuButton = null!;
    /// <summary>
    /// Mirrors chord.BlockSubmit each frame, so chord buttons still held cannot navigate or submit
    /// in the menu they just opened.
    /// </summary>
    private static bool openerHeld;
    /// <summary>
    /// Counts logged shortcut presses so only the first 12 are written to the log.
    /// </summary>
    private static int shortcutReports;
    /// <summary>
    /// With releasedFrame at 500, Busy is true through frame 501 and false from 502; the initial
    /// -100 keeps it false at startup.
    /// </summary>
    internal static bool Busy => Owner != null || focusOwner != null || Time.frameCount <= releasedFrame + 1;
    private static int releasedFrame = -100, openedFrame;
    private readonly MerchantChord chord = new();

    internal static void Install(ConfigFile config)
    {
        BindMenu(config);
    }

    internal static void BindMenu(ConfigFile config)
    {
        var modifier = config.Bind("Controller", "MenuModifier", "<Gamepad>/dpad/up",
            "Merchant shortcut: press this direction together with MenuButton, in either order. Default D-pad Up + south face button (PS Cross / Xbox A). Only near a merchant; native gameplay bindings are not changed.");
        var button = config.Bind("Controller", "MenuButton", "<Gamepad>/buttonSouth", "Second merchant shortcut button. Native controls are observed, no InputAction composite is registered.");
        var revision = config.Bind("Controller", "MenuBindingRevision", 0,
            new ConfigDescription("One-time migration of former default L3+R3 or Select/Back+R3 to D-pad Up + south face button. Custom bindings and subsequent edits are preserved.", new AcceptableValueRange<int>(0, 2)));
        // Runs once: below revision 2 a legacy default pair is rewritten to the new defaults, then
        // the revision is stored as 2 so later edits are kept.
        if (revision.Value < 2)
        {
            if (ControllerSwitchRules.LegacyMenuBinding(modifier.Value, button.Value))
            {
                modifier.Value = "<Gamepad>/dpad/up";
                button.Value = "<Gamepad>/buttonSouth";
            }
            revision.Value = 2;
        }
        // Cached copies; edits to the config entries after this call take effect only when
        // BindMenu runs again.
        menuModifier = modifier.Value;
        menuButton = button.Value;
    }
    internal static string OpenLabel => ModifierPrompt.Text + " + " + ButtonPrompt.Text;
    internal static MerchantButtonPrompt ModifierPrompt => GameplayControllerInput.Prompt(menuModifier);
    internal static MerchantButtonPrompt ButtonPrompt => GameplayControllerInput.Prompt(menuButton);
    /// <summary>
    /// Returns null when there is no pad, the path matches nothing, or the control is not a button;
    /// callers treat null as not held.
    /// </summary>
    private static ButtonControl? Control(Gamepad? pad, string path) => pad == null ? null : InputControlPath.TryFindControl(pad, path) as ButtonControl;

    internal static bool CanOpen => !Busy && InputManager.Instance != null && InputManager.Instance.HasFocus && !InputManager.Instance.IsInputLocked && Pawn.LocalInstance != null && !Pawn.LocalInstance.IsDead && !Pawn.LocalInstance.IsExtracted;

    internal static bool Open(object owner)
    {
        if (!CanOpen) return false;
        // Both fields are set before any step that can throw, so the catch's Restore passes its
        // guard and undoes whatever finished.
        Owner = focusOwner = owner;
        // Lets Submit and Back ignore presses from the same frame that opened the menu.
        openedFrame = Time.frameCount;
        lockedManager = InputManager.Instance!;
        menuPawn = Pawn.LocalInstance!;
        // This saved cursor state is reapplied only if no InputManager exists when Restore runs.
        cursor = Cursor.lockState;
        cursorVisible = Cursor.visible;
        openingMode = lockedManager.InputMode;
        try
        {
            provider = menuPawn.InputProvider;
            providerWasEnabled = provider != null && provider.enabled;
            // Preserve only the sampled sprint level.
            sprintBeforeMenu = providerWasEnabled && provider!.GetSprintInput();
            lockedManager.AddToInputFocusStack(owner);
            if (providerWasEnabled) provider!.enabled = false;
            events = EventSystem.current;
            if (events != null)
            {
                oldNav = events.sendNavigationEvents;
                oldSelection = events.currentSelectedGameObject;
                // With navigation off and nothing selected, native UI selection cannot move on the
                // same inputs the menu reads.
                events.sendNavigationEvents = false;
                events.SetSelectedGameObject(null);
            }
            // Install a transparent pointer capture owned by this adapter,
            // then remove it on close.
            pointerBlocker = new GameObject("YAPYAPExpanded_MenuPointerBlocker", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            var c = pointerBlocker.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Near the top of the Canvas sorting range, so the blocker sits above other overlay
            // canvases.
            c.sortingOrder = 32760;
            var imageObject = new GameObject("Blocker", typeof(RectTransform), typeof(Image));
            imageObject.transform.SetParent(pointerBlocker.transform, false);
            var r = imageObject.GetComponent<RectTransform>();
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
            // A clear colour with raycastTarget still on makes the image invisible but still able
            // to catch pointer raycasts.
            var image = imageObject.GetComponent<Image>(); image.color = Color.clear; image.raycastTarget = true;
            Cursor.lockState = CursorLockMode.None;
            // Controller focus deliberately has no visible pointer.
            Cursor.visible = !UsingPad;
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Mod menu open failed; releasing input: " + e);
            Restore();
            return false;
        }
    }
    /// <summary>
    /// Index 0 is navigate, 1 is submit and any other value is cancel; a missing or disabled action
    /// yields null.
    /// </summary>
    private static InputAction? MenuAction(int index)
    {
        var manager = InputManager.Instance;
        if (manager == null) return null;
        var action = index == 0 ? manager.UINavigateAction : index == 1 ? manager.SubmitAction : manager.CancelAction;
        return action != null && action.enabled ? action : null;
    }

    private static double mouseSeen = -100;
    /// <summary>
    /// Gamepad mode counts only after more than 2 unscaled seconds without mouse activity;
    /// mouseSeen starts at -100 so a pad counts at once.
    /// </summary>
    internal static bool UsingPad => InputManager.Instance != null && InputManager.Instance.InputMode == InputMode.Gamepad && Time.unscaledTimeAsDouble - mouseSeen > 2;

    /// <summary>
    /// Falls back from the navigate action to the pad D-pad, the left stick, then the arrow keys,
    /// each below 0.01 squared length counting as idle; right plus up arrows give (1, 1).
    /// </summary>
    internal static Vector2 Navigate
    {
        get
        {
            if (Owner == null || openerHeld) return Vector2.zero;
            var action = MenuAction(0);
            var v = action?.ReadValue<Vector2>() ?? Vector2.zero;
            if (v.sqrMagnitude < .01f && GameplayControllerInput.MenuPad != null)
            {
                v = GameplayControllerInput.MenuPad.dpad.ReadValue();
                if (v.sqrMagnitude < .01f) v = GameplayControllerInput.MenuPad.leftStick.ReadValue();
            }
            if (v.sqrMagnitude < .01f && Keyboard.current != null)
            {
                var keyboard = Keyboard.current;
                v = new Vector2((keyboard.rightArrowKey.isPressed ? 1 : 0) - (keyboard.leftArrowKey.isPressed ? 1 : 0),
                    (keyboard.upArrowKey.isPressed ? 1 : 0) - (keyboard.downArrowKey.isPressed ? 1 : 0));
            }
            return v;
        }
    }
    internal static bool Submit => Owner != null && Time.frameCount > openedFrame && !openerHeld && (MenuAction(1)?.WasPressedThisFrame() == true || GameplayControllerInput.MenuPad?.buttonSouth.wasPressedThisFrame == true || Keyboard.current?.enterKey.wasPressedThisFrame == true);
    /// <summary>
    /// Unlike Submit, Back is not suppressed by a held opener chord, and Escape is read through the
    /// legacy Input class.
    /// </summary>
    internal static bool Back => Owner != null && Time.frameCount > openedFrame && (MenuAction(2)?.WasPressedThisFrame() == true || GameplayControllerInput.MenuPad?.buttonEast.wasPressedThisFrame == true || Input.GetKeyDown(KeyCode.Escape));
    internal static string Controls => Loc.Format("ui.controls", Display(InputManager.Instance?.UINavigateAction), Display(InputManager.Instance?.SubmitAction), Display(InputManager.Instance?.CancelAction));
    /// <summary>
    /// Shows a dash for a missing action and the action name when the manager supplies no display
    /// text.
    /// </summary>
    private static string Display(InputAction? action)
    {
        if (action == null) return "—";
        var manager = InputManager.Instance!;
        manager.TryGetInputDisplay(manager.GetDefaultBinding(action, manager.InputMode), action, out var text, out _);
        return string.IsNullOrEmpty(text) ? action.name : text;
    }

    /// <summary>
    /// Only the matching owner can close; the focus lock stays until Update's settle check calls
    /// Restore.
    /// </summary>
    internal static void Close(object owner)
    {
        if (Owner != owner) return;
        Owner = null;
        releasedFrame = Time.frameCount;
        releasedAt = Time.unscaledTimeAsDouble;
    }
    /// <summary>
    /// Wraps each restore step so a failure is logged and later steps still run.
    /// </summary>
    private static void Cleanup(Action action)
    {
        try { action(); }
        catch (Exception e) { Plugin.Log?.LogWarning("Mod menu input cleanup: " + e.Message); }
    }

    /// <summary>
    /// Skips resuming if the provider, pawn or manager changed or input is locked; otherwise it
    /// copies the currently held move into the provider's private field and raises its move event,
    /// so a direction held at close acts at once.
    /// </summary>
    private static void ResumeProvider(InputProvider? current, InputManager? manager, bool previousSprint)
    {
        var pawn = Pawn.LocalInstance;
        if (current == null || !current.enabled || pawn == null || pawn.InputProvider != current || pawn.IsDead || pawn.IsExtracted || manager == null || manager != InputManager.Instance || !manager.HasFocus || manager.IsInputLocked) return;
        var moveAction = manager.InputMode == InputMode.Gamepad ? manager.GpMoveAction : manager.MoveAction;
        if (moveAction is not { enabled: true }) return;
        var move = moveAction.ReadValue<Vector2>();
        var value = new Vector3(move.x, 0f, move.y);
        // The reflected members are dereferenced with '!', so a missing member throws, which the
        // caller's Cleanup logs.
        typeof(InputProvider).GetField("_moveInput", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(current, value);
        typeof(InputProvider).GetMethod("RaiseOnMove", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(current, [value]);
        var sprintAction = manager.GetActionByInputTarget(InputTarget.Sprint);
        // MenuInputRules.ResumeSprint combines the toggle-sprint setting, the pre-menu sprint
        // level, the live sprint button and whether the player is moving.
        current.ExternalSetSprintInput(MenuInputRules.ResumeSprint(manager.ToggleSprint, previousSprint, sprintAction?.enabled == true && sprintAction.IsPressed(), move.sqrMagnitude > .0001f));
    }
    private static void Restore()
    {
        if (focusOwner == null) return;
        // Statics are copied to locals and cleared before cleanup, so a second Restore returns at
        // the guard and the lambdas still use the captured values.
        var owner = focusOwner; var manager = lockedManager; var pawnProvider = provider; var system = events;
        var selection = oldSelection; var blocker = pointerBlocker; var restoreProvider = providerWasEnabled; var previousSprint = sprintBeforeMenu;
        // Navigation is worked out before the fields are cleared, from the saved flag and the
        // input mode at open and now.
        bool navigation = manager != null ? MenuInputRules.RestoreNavigation(oldNav, (int)openingMode, (int)manager.InputMode, (int)InputMode.Gamepad) : oldNav;
        focusOwner = null; Owner = null; lockedManager = null; menuPawn = null; provider = null; events = null; oldSelection = null; pointerBlocker = null; releasedFrame = Time.frameCount;
        Cleanup(() => { if (blocker != null) { blocker.SetActive(false); Destroy(blocker); } });
        Cleanup(() => { if (manager != null) manager.RemoveFromInputFocusStack(owner); });
        // The provider is re-enabled only if it was enabled at Open and no other system has locked
        // input.
        Cleanup(() => { if (pawnProvider != null && restoreProvider && (manager == null || !manager.IsInputLocked)) pawnProvider.enabled = true; });
        Cleanup(() => { if (restoreProvider) ResumeProvider(pawnProvider, manager, previousSprint); });
        Cleanup(() => { if (system == null) return; system.sendNavigationEvents = navigation; if (system.currentSelectedGameObject == null && selection != null && selection.activeInHierarchy) system.SetSelectedGameObject(selection); });
        // Lets the same InputManager recompute the cursor, and falls back to the saved cursor only
        // when no manager exists.
        Cleanup(() => { if (manager != null && manager == InputManager.Instance) manager.UpdateCursorState(); else if (InputManager.Instance == null) { Cursor.lockState = cursor; Cursor.visible = cursorVisible; } });
    }

    private void Update()
    {
        // Classify once, before vanilla or owning UI sees this frame's actions.
        var pad = GameplayControllerInput.MenuPad;
        var modifierHeld = Control(pad, menuModifier)?.isPressed == true;
        var buttonHeld = Control(pad, menuButton)?.isPressed == true;
        // Device id 0 stands for no pad; Poll returns true on the frame the chord fires.
        bool opener = chord.Poll(pad?.deviceId ?? 0, modifierHeld, buttonHeld);
        openerHeld = chord.BlockSubmit;
        if (opener)
        {
            bool ready = CanOpen && NetworkClient.ready;
            bool nearMerchant = ready && ExpandedUI.FindMerchant() != null;
            // Diagnostic only, limited to the first reports.
            if (shortcutReports < 12)
            {
                shortcutReports++;
                Plugin.Log?.LogInfo($"[MerchantShortcut] device={pad?.deviceId}:{pad?.layout} focus={InputManager.Instance?.HasFocus} ready={ready} merchant={nearMerchant}");
            }
            // The chord only opens a menu when a ready client is near a merchant; otherwise it is
            // only logged.
            if (nearMerchant) ExpandedUI.TryOpenNearMerchant();
        }
        // The remaining steps run only while the input lock from Open is held.
        if (focusOwner == null) return;

        // Any mouse movement or click shows the real cursor again.
        if (Mouse.current != null && (Mouse.current.delta.ReadValue().sqrMagnitude > .01f || Mouse.current.leftButton.wasPressedThisFrame))
            mouseSeen = Time.unscaledTimeAsDouble;

        // D-pad or left stick movement returns to controller UI.
        if (GameplayControllerInput.MenuPad != null && (GameplayControllerInput.MenuPad.dpad.ReadValue().sqrMagnitude > .25f
            || GameplayControllerInput.MenuPad.leftStick.ReadValue().sqrMagnitude > .25f)) mouseSeen = -100;

        var unityBehaviour = focusOwner as Behaviour;
        // Releases at once if the manager or pawn was replaced, the pawn died or was extracted, or
        // a Behaviour owner was destroyed or disabled; Unity's null check catches destroyed
        // owners.
        if (lockedManager == null || lockedManager != InputManager.Instance
            || menuPawn == null || menuPawn != Pawn.LocalInstance || menuPawn.IsDead || menuPawn.IsExtracted
            || focusOwner is Behaviour && (unityBehaviour == null || !unityBehaviour.isActiveAndEnabled)) { Restore(); return; }
        if (Owner == null)
        {
            // Buttons left held from closing, including the opener chord, are passed with the
            // elapsed frames and seconds so ShouldRelease decides when to unlock.
            bool settleHeld = MenuAction(1)?.IsPressed() == true || MenuAction(2)?.IsPressed() == true
                || GameplayControllerInput.MenuPad?.buttonSouth.isPressed == true || GameplayControllerInput.MenuPad?.buttonEast.isPressed == true || openerHeld;
            if (MenuInputRules.ShouldRelease(Time.frameCount - releasedFrame,
                Time.unscaledTimeAsDouble - releasedAt, settleHeld)) Restore();
        }
    }

    /// <summary>
    /// Runs after other scripts' Update each frame and re-applies the cursor and navigation
    /// settings while the menu is open.
    /// </summary>
    private void LateUpdate()
    {
        if (Owner == null) return;
        // Keep the adapter-specific invisible pad cursor and disabled
        // EventSystem navigation while the menu is open.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = !UsingPad;
        if (events != null) events.sendNavigationEvents = false;
    }
    /// <summary>
    /// Disabling or destroying the adapter releases the lock and clears chord state so no held
    /// input carries over.
    /// </summary>
    private void OnDisable() { Restore(); chord.Reset(); openerHeld = false; }
    private void OnDestroy() { Restore(); chord.Reset(); openerHeld = false; }
}
