/*
 * Reads the game's input manager by reflection to find the pad driving the menus and the game's
 * label for a control path. It also shields pawns from collision damage during their first landing
 * after gravity flips. Begin opens a window for each pawn, and Harmony patches on the hurtbox skip
 * collision handling while that window is open. Collision or grounding support then pins the
 * window to the fixed step in which the pawn first rests on static ground that faces its local up.
 * Tick and TryWindow prune windows that have closed or whose pawn is no longer valid, and Clear
 * drops them all.
 */
namespace YAPYAPExpanded;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using YAPYAP;

internal static class GameplayControllerInput
{
    /// <summary>
    /// Each field is looked up once per type. If the game renames either member, the lookup yields
    /// null and NativePlayer returns null rather than throwing.
    /// </summary>
    private static readonly FieldInfo Player = typeof(InputManager).GetField("playerInput", BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance);
    private static readonly FieldInfo Icons = typeof(InputManager).GetField("inputDeviceIcons", BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance);

    internal static PlayerInput NativePlayer(InputManager manager) => manager == null ? null : Player?.GetValue(manager) as PlayerInput;
    /// <summary>
    /// Prefers the first still-added gamepad paired to the game's PlayerInput and falls back to
    /// Gamepad.current. With no input manager or no PlayerInput the result is null, even when a pad
    /// is connected.
    /// </summary>
    internal static Gamepad MenuPad => NativePlayer(InputManager.Instance) is { } player
        ? player.devices.Select(device => device as Gamepad).FirstOrDefault(pad => pad != null && pad.added) ?? Gamepad.current
        : null;
    /// <summary>
    /// The game's own icon and name for a pad control path; the path itself stands in for a name
    /// the game does not give.
    /// </summary>
    internal static MerchantButtonPrompt Prompt(string path)
    {
        // Text keeps the raw path unless the game returns a non-empty name, and Icon stays unset
        // when the lookup fails.
        var prompt = new MerchantButtonPrompt { Text = path };
        if (InputManager.Instance is { } manager && manager.TryGetInputDisplay(new InputBinding(path), null, out string text, out UnityEngine.Sprite icon))
        { prompt.Icon = icon; if (!string.IsNullOrEmpty(text)) prompt.Text = text; }
        return prompt;
    }
}

internal sealed class GravityLandingWindow
{
    /// <summary>
    /// Positive infinity means no support has been seen yet, so Active is true for any finite step
    /// until Support pins the window.
    /// </summary>
    private double landed = double.PositiveInfinity;
    /// <summary>
    /// The window stays open through the fixed step in which support was recorded and closes at the
    /// next one. With landed at 10.02, steps 10.00 and 10.02 are active and 10.04 is not. NaN or
    /// infinite steps are never active.
    /// </summary>
    internal bool Active(double step) => !double.IsNaN(step) && !double.IsInfinity(step) && step <= landed;
    /// <summary>
    /// Only the first finite support is kept, so later contacts never push the closing step
    /// forward.
    /// </summary>
    internal void Support(double step) { if (!double.IsNaN(step) && !double.IsInfinity(step) && double.IsPositiveInfinity(landed)) landed = step; }
    internal static bool Aligned(float alignment, float threshold) => !float.IsNaN(alignment) && !float.IsInfinity(alignment) && alignment >= threshold;
}

internal static class GravityLandingSafety
{
    /// <summary>
    /// Holds one window per pawn from Begin until expiry. The stale list is a reused buffer that
    /// lets Tick remove entries without changing the dictionary while enumerating it.
    /// </summary>
    private static readonly Dictionary<Pawn, GravityLandingWindow> flights = new();
    private static readonly List<Pawn> stale = new();
    private static readonly FieldInfo HurtPawn = typeof(PawnHurtbox).GetField("pawn", BindingFlags.NonPublic|BindingFlags.Instance);

    internal static void Install(HarmonyLib.Harmony h)
    {
        h.Patch(typeof(PawnHurtbox).GetMethod("OnCollision", BindingFlags.NonPublic|BindingFlags.Instance, null, new[] { typeof(UnityEngine.Collision) }, null), prefix: new HarmonyLib.HarmonyMethod(typeof(GravityLandingSafety), nameof(Collision)));
        h.Patch(typeof(PawnHurtbox).GetMethod("ApplyCollisionHit", BindingFlags.NonPublic|BindingFlags.Instance), prefix: new HarmonyLib.HarmonyMethod(typeof(GravityLandingSafety), nameof(CollisionHit)));
        h.Patch(HarmonyLib.AccessTools.Method(typeof(ControllerGroundingComponent), "HandleGroundCheck"), postfix: new HarmonyLib.HarmonyMethod(typeof(GravityLandingSafety), nameof(GroundSupport)));
    }
    internal static void Begin(Pawn pawn)
    {
        // Dead, extracted or polymorphed pawns get no window, and neither does any pawn when
        // FirstLandingProtection is 0. Calling Begin again replaces an open window with a fresh
        // one.
        if (pawn == null || pawn.Rigidbody == null || pawn.IsDead || pawn.IsExtracted || pawn.IsPolymorphed || Balance.I("ReverseGravity", "FirstLandingProtection") == 0) return;
        flights[pawn] = new GravityLandingWindow();
    }
    private static bool TryWindow(Pawn pawn, out GravityLandingWindow window)
    {
        window = null;
        if (pawn == null) return false;
        // Validity is rechecked on every lookup, so a pawn that dies or changes state mid-flight
        // loses protection at once, before Tick runs.
        if (pawn.IsDead || pawn.IsExtracted || pawn.IsPolymorphed || pawn.Rigidbody == null || Balance.I("ReverseGravity", "FirstLandingProtection") == 0) { flights.Remove(pawn); return false; }
        if (!flights.TryGetValue(pawn, out window)) return false;
        if (window.Active(UnityEngine.Time.fixedTimeAsDouble)) return true;
        flights.Remove(pawn); window = null; return false;
    }
    /// <summary>
    /// Only enabled, solid colliders without a rigidbody count. Anything under a destructible prop,
    /// valuable, pawn, NPC or puppet prop is rejected, so touching such objects never pins the
    /// window.
    /// </summary>
    private static bool StaticSupport(UnityEngine.Collider c) => c != null && c.enabled && !c.isTrigger && c.attachedRigidbody == null
        && c.GetComponentInParent<NetworkPhysicsPropDestroy>() == null && c.GetComponentInParent<ValuableObject>() == null
        && c.GetComponentInParent<Pawn>() == null && c.GetComponentInParent<NpcBehaviour>() == null && c.GetComponentInParent<NetworkPuppetProp>() == null;
    /// <summary>
    /// A contact supports the pawn when the dot of its normal with the pawn's local up reaches
    /// LandingNormalAlignment. With a threshold of 0.7, a normal about 45 degrees off up (dot near
    /// 0.71) passes, while a wall (dot 0) does not.
    /// </summary>
    private static bool Supports(UnityEngine.Vector3 normal, Pawn pawn) => GravityLandingWindow.Aligned(UnityEngine.Vector3.Dot(normal, LocalGravitySystem.Up(pawn)), Balance.F("ReverseGravity", "LandingNormalAlignment"));

    private static bool Collision(PawnHurtbox __instance, UnityEngine.Collision __0)
    {
        // The game's handler runs normally for a null collision and on peers that are neither
        // server nor local player.
        if (__0 == null || !(__instance.isServer || __instance.isLocalPlayer)) return true;
        if (!(HurtPawn.GetValue(__instance) is Pawn pawn) || !TryWindow(pawn, out var w)) return true;
        bool supported = false;
        for (int i = 0; i < __0.contactCount; i++) if (Supports(__0.GetContact(i).normal, pawn)) { supported = true; break; }
        if (supported && StaticSupport(__0.collider)) w.Support(UnityEngine.Time.fixedTimeAsDouble);
        // Returning false skips the game's OnCollision for every collision during an open window,
        // whether or not the contact gave support.
        return false;
    }
    /// <summary>
    /// Returns false, which skips ApplyCollisionHit, only while the hurtbox's pawn has an open
    /// window.
    /// </summary>
    private static bool CollisionHit(PawnHurtbox __instance, UnityEngine.Vector3 __2) => !(HurtPawn.GetValue(__instance) is Pawn pawn) || !TryWindow(pawn, out _);

    private static void GroundSupport(ControllerGroundingComponent __instance)
    {
        // The controller state is read by reflection on each call. If the property is missing, the
        // pawn is null and TryWindow rejects it.
        Pawn pawn = typeof(BaseControllerComponent).GetProperty("State", BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance)?.GetValue(__instance) is ControllerState state ? state.Pawn : null;
        if (!__instance.IsGrounded || !TryWindow(pawn, out var w)) return;
        UnityEngine.RaycastHit hit = __instance.GroundHit;
        // Besides static, aligned ground, the speed along local up must be at most
        // LandingSupportSpeed, so grazing the floor while still moving fast does not pin the
        // window.
        if (StaticSupport(hit.collider) && Supports(hit.normal, pawn)
            && UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(pawn.Rigidbody.linearVelocity, LocalGravitySystem.Up(pawn))) <= Balance.F("ReverseGravity", "LandingSupportSpeed")) w.Support(UnityEngine.Time.fixedTimeAsDouble);
    }
    internal static void Tick()
    {
        if (flights.Count == 0) return;
        stale.Clear();
        // Null pawns, invalid pawns and windows past their landing step are collected first and
        // removed in a second pass.
        foreach (var kv in flights) if (kv.Key == null || kv.Key.IsDead || kv.Key.IsExtracted || kv.Key.IsPolymorphed || !kv.Value.Active(UnityEngine.Time.fixedTimeAsDouble)) stale.Add(kv.Key);
        foreach (Pawn pawn in stale) flights.Remove(pawn);
    }
    internal static void Clear() { flights.Clear(); stale.Clear(); }
}

internal static class CarriedProps
{
    /// <summary>
    /// Hands are yielded before inventory, right hand before left. A prop that is both held and
    /// listed in inventory appears once, and props with netId 0 are skipped.
    /// </summary>
    internal static IEnumerable<NetworkPuppetProp> Unique(Pawn pawn)
    {
        if (pawn == null) yield break;
        HashSet<uint> seen = new();
        PawnPropInteractions hand = pawn.PropInteractions;
        if (hand != null)
            foreach (NetworkPuppetProp prop in new[] { hand.NetworkCurrentRightHandNetworkProp, hand.NetworkCurrentLeftHandNetworkProp })
                if (prop != null && prop.netId != 0 && seen.Add(prop.netId)) yield return prop;
        if (pawn.Inventory != null)
            foreach (InventoryItem item in pawn.Inventory.Items)
            {
                NetworkPuppetProp prop = item.PropInstance;
                if (prop != null && prop.netId != 0 && seen.Add(prop.netId)) yield return prop;
            }
    }
}
