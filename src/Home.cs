/*
 * Adds a game plugin's configuration migration, a merchant hint overlay, a controller handover
 * filter and server-side character upgrades. Upgrades run on the server: Purchase validates a
 * client's UpgradeRequest, charges gold, stores the new level in the save under per-player keys
 * and replies with an UpgradeState. Update broadcasts every player's levels once per network
 * second, and clients cache them in Clients. Install must set Ready first, because Update
 * registers the message handlers and InstallCodecs supplies the Mirror serializers those messages
 * need. ControllerDeviceFilter patches PlayerInput so that, in one specific two-pad setup,
 * DualSense activity cannot take pairing away from the XInput pad.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using YAPYAP;
using YAPYAP.Map;
using YAPYAP.Map.Extraction;
using YAPYAP.Npc.Shopkeeper;

namespace YAPYAPExpanded {
/// <summary>
/// Moves the one older config file matching "*.yapyapexpanded.cfg" in the config folder onto the
/// current path and rewrites its GUID header. It does nothing when the target already exists or the
/// folder is missing, and it throws when there are several candidates.
/// </summary>
internal static class ConfigIdentityMigration {
 internal const string PluginId = "com.yapyapexpanded.mod";
 internal static void Install(ConfigFile config) {
  string target = config.ConfigFilePath;
  if (File.Exists(target)) return;
  string dir = Path.GetDirectoryName(target);
  if (!Directory.Exists(dir)) return;
  // Candidates are compared by full path, ignoring case, so the target path itself is never
  // counted as a legacy file.
  string[] legacy = Directory.GetFiles(dir, "*.yapyapexpanded.cfg")
   .Where(p => !string.Equals(Path.GetFullPath(p), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)).ToArray();
  if (legacy.Length == 0) return;
  if (legacy.Length != 1) throw new IOException("Multiple legacy Expanded config files; migration cannot choose safely.");
  string source = legacy[0];
  // (?m) lets ^ match at every line start, so each line beginning "## Plugin GUID:" is replaced up
  // to its line end; all other text is copied unchanged.
  string text = System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(source), @"(?m)^## Plugin GUID:[^\r\n]*", "## Plugin GUID: " + PluginId);
  // The text is written to a temporary file and then moved, so the target only ever appears
  // complete; a leftover temporary file means an earlier run stopped between write and move.
  string temp = target + ".migrating";
  if (File.Exists(temp)) throw new IOException("An incomplete config migration already exists.");
  using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
  using (StreamWriter writer = new StreamWriter(output, new System.Text.UTF8Encoding(false))) writer.Write(text);
  // Move, then Reload so the bound ConfigFile reads the migrated values, then delete the source
  // last, so any failure before this point leaves the legacy file in place.
  File.Move(temp, target);
  config.Reload();
  File.Delete(source);
}
}

/// <summary>
/// Update recomputes the hint at most every 0.2 s of unscaled time, and OnGUI draws it; an empty
/// hint means nothing is drawn.
/// </summary>
internal sealed class ContextHints : MonoBehaviour {
 private float next; private string hint = ""; private GUIStyle style;
 private bool padHint;
 private MerchantButtonPrompt modifier, button;
 private void Update() {
  // The hint is cleared at once, before the throttle check, so it vanishes immediately when the
  // player leaves the game or the menu cannot open.
  if (!NetworkClient.active || !NetworkClient.ready || (Pawn.LocalInstance == null) || !ModMenuInput.CanOpen) { hint = ""; return; }
  if (Time.unscaledTime < next) return;
  next = Time.unscaledTime + 0.2f;
  if (ExpandedUI.FindMerchant() == null) { hint = ""; return; }
  padHint = InputManager.Instance.InputMode == InputMode.Gamepad && GameplayControllerInput.MenuPad != null;
  // With a gamepad the key argument is empty, because the modifier and button prompts are drawn in
  // front of the text instead.
  hint = Loc.Format("shop.hint", padHint ? "" : "F4");
  if (padHint) { modifier = ModMenuInput.ModifierPrompt; button = ModMenuInput.ButtonPrompt; }
 }
 /// <summary>
 /// A prompt with an icon takes the fixed icon size; a text prompt takes its measured text width
 /// plus 8 px padding.
 /// </summary>
 private float Width(MerchantButtonPrompt prompt, float size) => prompt.Icon == null ? style.CalcSize(new GUIContent(prompt.Text)).x + 8f : size;
 private void DrawButton(Rect rect, MerchantButtonPrompt prompt) {
  if (prompt.Icon != null) {
   Sprite icon = prompt.Icon; Texture2D texture = icon.texture;
   // Converts the sprite's pixel rect into normalized texture coordinates for atlased textures;
   // e.g. frame.x 64 on a 256-wide texture gives u 0.25. If Unity throws here, the text label is
   // drawn instead.
   try { Rect frame = icon.textureRect; GUI.DrawTextureWithTexCoords(rect, texture, new Rect(frame.x / texture.width, frame.y / texture.height, frame.width / texture.width, frame.height / texture.height)); return; }
   catch (UnityException) { }
  }
  GUI.Label(rect, prompt.Text, style);
 }
 private void OnGUI() {
  if (hint.Length == 0 || !ModMenuInput.CanOpen) return;
  if (style == null) style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
  // Scale is relative to 1080 px height, clamped to 0.8–1.6; a 2160 px screen gives 2.0, clamped
  // to 1.6. Width is capped at the screen width minus 24.
  float s = Mathf.Clamp(Screen.height / 1080f, 0.8f, 1.6f), w = Mathf.Min(520f * s, Screen.width - 24), h = 44f * s;
  style.fontSize = Mathf.RoundToInt(16f * s);
  // Centered horizontally, with its top edge at 72% of screen height.
  Rect box = new Rect((Screen.width - w) * 0.5f, Screen.height * 0.72f, w, h);
  GUI.Box(box, ""); if (!padHint) { GUI.Label(box, hint, style); return; }
  float icon = 30f * s, modifierWidth = Width(modifier, icon), buttonWidth = Width(button, icon), plusWidth = 24f * s, gap = 12f * s;
  // x centers the whole row of modifier, "+", button, gap and text in the box; at s=1 with both
  // icons 30, plus 24, gap 12 and text 200, the row is 296 wide, so x = box.x + 112.
  float textWidth = style.CalcSize(new GUIContent(hint)).x, x = box.x + (w - modifierWidth - buttonWidth - plusWidth - gap - textWidth) * 0.5f, y = box.y + (h - icon) * 0.5f;
  DrawButton(new Rect(x, y, modifierWidth, icon), modifier); x += modifierWidth;
  GUI.Label(new Rect(x, y, plusWidth, icon), "+", style); x += plusWidth;
  DrawButton(new Rect(x, y, buttonWidth, icon), button); x += buttonWidth + gap;
  GUI.Label(new Rect(x, y, textWidth, icon), hint, style);
 }
 /// <summary>
 /// Clearing here keeps OnGUI silent after re-enabling until Update sets the hint again.
 /// </summary>
 private void OnDisable() => hint = "";
}

internal static class DuplicateControllerPolicy {
 /// <summary>
 /// True only when every condition holds.
 /// </summary>
 internal static bool Block(bool localOwner, bool singlePlayer, bool active, bool exactPair, bool preferredAvailable, bool preferredConnected, bool incomingDualSense)
  => localOwner && singlePlayer && active && exactPair && preferredAvailable && preferredConnected && incomingDualSense;
}

internal static class ControllerDeviceFilter {
 private static Harmony owner; private static bool enabled, warned; private static int reports;
 internal static bool Enabled => enabled && owner != null;
 /// <summary>
 /// Resolved by reflection with the exact parameter types; it returns null when no such method
 /// exists.
 /// </summary>
 internal static MethodInfo Target() => typeof(PlayerInput).GetMethod("OnUnpairedDeviceUsed", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(InputControl), typeof(UnityEngine.InputSystem.LowLevel.InputEventPtr) }, null);
 internal static void Install(ConfigFile config) {
  enabled = config.Bind("Controller", "PreventDuplicateDualSenseXInputHandover", true, "For exactly one DualSenseGamepadHID plus one XInputControllerWindows, prefer native XInput events from first gamepad selection and keep that source stable. Refresh native UI once when that paired device/context changes; no custom icons or bindings. Keyboard/mouse, other controller configurations and XInput disconnect use native behavior. Restart after changing.").Value;
  if (!enabled) return;
  MethodInfo original = Target();
  // The shape is checked before patching; on a mismatch the patch is skipped and native behavior
  // stays.
  if (original == null || original.IsStatic || original.ReturnType != typeof(void) || original.ContainsGenericParameters || original.GetMethodBody() == null) { Plugin.Log?.LogWarning("Duplicate controller filter unavailable: native signature differs."); return; }
  // A separate Harmony id lets Clear remove just this patch.
  Harmony harmony = new Harmony("com.yapyapexpanded.mod.duplicatecontroller");
  // owner is assigned only after Patch succeeds; on failure, anything this instance applied is
  // unpatched.
  try { harmony.Patch(original, prefix: new HarmonyMethod(typeof(ControllerDeviceFilter), nameof(Allow))); owner = harmony; Plugin.Log?.LogInfo("Duplicate DualSense/XInput handover filter installed for local native PlayerInput; native icons and actions retained."); }
  catch (Exception ex) { harmony.UnpatchSelf(); Plugin.Log?.LogWarning("Duplicate controller filter not installed: " + ex.Message); }
 }
 /// <summary>
 /// Returns the XInput pad only when exactly two gamepads exist, one DualSense HID and one XInput,
 /// and that XInput pad is added; e.g. two DualSense pads give hid=2 and null.
 /// </summary>
 internal static Gamepad PreferredPad() {
  if (Gamepad.all.Count != 2) return null; int hid = 0, xinput = 0; Gamepad prefer = null;
  foreach (var pad in Gamepad.all) { if (pad.layout == "DualSenseGamepadHID") hid++; else if (pad.layout == "XInputControllerWindows") { xinput++; prefer = pad; } }
  // The count checks short-circuit first, so prefer is non-null by the time .added is read.
  return hid != 1 || xinput != 1 || !prefer.added ? null : prefer;
 }
 /// <summary>
 /// Harmony prefix: returning false skips the native handler, so DualSense activity does not take
 /// over pairing. Any exception falls back to true (native handling), with only the first one
 /// logged.
 /// </summary>
 internal static bool Allow(PlayerInput __instance, InputControl __0) {
  if (!enabled) return true;
  try {
   var incoming = __0?.device as Gamepad;
   if (incoming == null || incoming.layout != "DualSenseGamepadHID") return true;
   var native = GameplayControllerInput.NativePlayer(InputManager.Instance);
   bool localOwner = native != null && __instance == native;
   bool singlePlayer = PlayerInput.all.Count == 1;
   bool active = localOwner && native.isActiveAndEnabled && native.inputIsActive;
   if (!localOwner || !singlePlayer || !active) return true;
   Gamepad pad = PreferredPad();
   // PreferredPad already combines the exact-pair and availability tests, so pad != null fills
   // both, and incomingDualSense is true because the layout was checked above.
   if (DuplicateControllerPolicy.Block(localOwner, singlePlayer, active, pad != null, pad != null, pad?.added ?? false, true)) {
    // Only the first 8 blocked handovers are logged.
    if (reports < 8) { reports++; Plugin.Log?.LogInfo("[DuplicateControllerFilter] preferred=" + pad.deviceId + ":" + pad.layout + " ignoredHandover=" + incoming.deviceId + ":" + incoming.layout); }
    return false;
   }
  } catch (Exception ex) { if (!warned) { warned = true; Plugin.Log?.LogWarning("Duplicate controller filter yielded to native input: " + ex.Message); } }
  return true;
 }
 internal static void Clear() { owner?.UnpatchSelf(); owner = null; enabled = false; reports = 0; warned = false; }
}

internal static class ControllerSwitchRules {
 internal static bool LegacyMenuBinding(string modifier, string button)
  => (modifier == "<Gamepad>/leftStickPress" || modifier == "<Gamepad>/select") && button == "<Gamepad>/rightStickPress";
}

/// <summary>
/// Edge-triggered chord: Poll returns true once when modifier and button are both down after both
/// had been released. Changing the device id resets the state; id 0 never fires.
/// </summary>
internal sealed class MerchantChord {
 private int device; private bool armed, latched;
 internal bool BlockSubmit => latched;
 internal bool Poll(int current, bool modifier, bool button) {
  if (current != device) { Reset(); device = current; }
  if (current == 0) return false;
  // Releasing both arms the chord and ends the latch; BlockSubmit stays true from firing until
  // then.
  if (!modifier && !button) { armed = true; latched = false; return false; }
  // Example: both up (armed), modifier down (false), button down (true, disarmed, latched);
  // holding either key then returns false until both are released.
  if (!armed || !modifier || !button) return false;
  armed = false; latched = true; return true;
 }
 internal void Reset() { device = 0; armed = latched = false; }
}

internal sealed class CharacterUpgrades : MonoBehaviour {
 /// <summary>
 /// Update and Purchase do nothing until Install sets Ready.
 /// </summary>
 internal static bool Ready; private bool serverRegistered, clientRegistered; private double nextSync;
 /// <summary>
 /// Client-side cache from pawn netId to the last levels received.
 /// </summary>
 private static readonly Dictionary<uint, UpgradeLevels> Clients = new Dictionary<uint, UpgradeLevels>();
 /// <summary>
 /// Server-side record of each connection's last request time, used for the 0.15 s throttle.
 /// </summary>
 private static readonly Dictionary<int, double> LastRequest = new Dictionary<int, double>();
 internal static void Install(Harmony harmony) { Ready = false; try { UpgradeInventory.Install(harmony); InstallCodecs(); Ready = true; } catch (Exception ex) { harmony.UnpatchSelf(); Plugin.Log.LogError("Upgrade system unavailable: " + ex); } }
 internal static void InstallCodecs() {
  // Each writer's field order must match its reader exactly; changing one side requires the same
  // change on the other.
  Writer<UpgradeRequest>.write = (w, m) => { w.WriteUInt(m.Merchant); w.WriteUInt(m.Token); w.WriteInt(m.Kind); w.WriteInt(m.Expected); };
  Reader<UpgradeRequest>.read = r => new UpgradeRequest { Merchant = r.ReadUInt(), Token = r.ReadUInt(), Kind = r.ReadInt(), Expected = r.ReadInt() };
  Writer<UpgradeState>.write = (w, m) => { w.WriteUInt(m.Pawn); w.WriteUInt(m.Token); w.WriteInt(m.Hp); w.WriteInt(m.Speed); w.WriteInt(m.Inventory); w.WriteBool(m.Open); w.WriteString(m.Result); };
  Reader<UpgradeState>.read = r => new UpgradeState { Pawn = r.ReadUInt(), Token = r.ReadUInt(), Hp = r.ReadInt(), Speed = r.ReadInt(), Inventory = r.ReadInt(), Open = r.ReadBool(), Result = r.ReadString() };
 }
 /// <summary>
 /// E.g. PlayerId "abc" and kind 1 give "PLAYER.abc.YAPYAPEXP.UPGRADE.1"; kinds 0, 1 and 2 hold
 /// health, speed and inventory levels.
 /// </summary>
 internal static string Key(Pawn pawn, int kind) => "PLAYER." + pawn.PlayerId + ".YAPYAPEXP.UPGRADE." + kind;
 internal static UpgradeLevels Levels(Pawn pawn) {
  if (pawn == null) return default(UpgradeLevels);
  // The server reads levels from the save and clamps them per kind, with missing keys starting at
  // 0. Clients read the cache, and an unknown pawn gets default levels.
  if (NetworkServer.active) { var levels = default(UpgradeLevels); if (!string.IsNullOrEmpty(pawn.PlayerId) && Service.Get<SaveManager>(out SaveManager save)) { save.TryGetInt(Key(pawn, 0), out levels.Hp); save.TryGetInt(Key(pawn, 1), out levels.Speed); save.TryGetInt(Key(pawn, 2), out levels.Inventory); levels.Hp = UpgradeRules.Clamp(0, levels.Hp); levels.Speed = UpgradeRules.Clamp(1, levels.Speed); levels.Inventory = UpgradeRules.Clamp(2, levels.Inventory); } return levels; }
  return Clients.TryGetValue(pawn.netId, out UpgradeLevels value) ? value : default(UpgradeLevels);
 }
 internal static bool MerchantValid(Pawn pawn, uint merchantId, out ShopkeeperStateMachine merchant) {
  merchant = null;
  var objects = NetworkServer.active ? NetworkServer.spawned : NetworkClient.spawned;
  // Uses the server's or client's spawned table, whichever side is active.
  if (pawn == null || pawn.IsDead || pawn.IsExtracted || !objects.TryGetValue(merchantId, out NetworkIdentity identity)) return false;
  merchant = identity.GetComponentInChildren<ShopkeeperStateMachine>(true);
  if (merchant == null || !merchant.isActiveAndEnabled || merchant._npcBehaviour == null || merchant._npcBehaviour.IsKilled) return false;
  Shop shop = AccessTools.Field(typeof(ShopkeeperStateMachine), "_shop").GetValue(merchant) as Shop;
  // sqrMagnitude above 16 means more than 4 units from the merchant.
  if (shop == null || !shop.gameObject.activeInHierarchy || (pawn.transform.position - merchant.transform.position).sqrMagnitude > 16f) return false;
  Collider collider = AccessTools.Field(typeof(ShopkeeperStateMachine), "_collider").GetValue(merchant) as Collider;
  // Aims just below the top of the merchant collider, or 1 unit above its position if it has none.
  Vector3 target = collider != null ? new Vector3(collider.bounds.center.x, collider.bounds.max.y - 0.15f, collider.bounds.center.z) : merchant.transform.position + Vector3.up;
  // Nearest hits first: the pawn's own colliders are skipped, reaching the merchant passes, a
  // collider without a rigidbody blocks and movable bodies are looked through. No hit at all
  // counts as visible.
  foreach (RaycastHit hit in Physics.RaycastAll(pawn.LookOrigin, (target - pawn.LookOrigin).normalized, (target - pawn.LookOrigin).magnitude, ~0, QueryTriggerInteraction.Ignore).OrderBy(x => x.distance)) {
   NetworkIdentity hitIdentity = hit.collider.GetComponentInParent<NetworkIdentity>();
   if (ReferenceEquals(hitIdentity, pawn.netIdentity)) continue;
   if (ReferenceEquals(hitIdentity, identity)) return true;
   if (hit.collider.attachedRigidbody == null) return false;
  }
  return true;
 }
 private void Update() {
  if (!Ready) return;
  // Handlers are registered when each side becomes active, and per-side state is dropped when it
  // stops.
  if (NetworkServer.active && !serverRegistered) { NetworkServer.RegisterHandler<UpgradeRequest>(Purchase); serverRegistered = true; }
  if (!NetworkServer.active && serverRegistered) { serverRegistered = false; LastRequest.Clear(); nextSync = 0; }
  if (NetworkClient.active && !clientRegistered) { NetworkClient.RegisterHandler<UpgradeState>(Receive); clientRegistered = true; }
  if (!NetworkClient.active && clientRegistered) { clientRegistered = false; Clients.Clear(); }
  // Once per network second the server tops up every player's slots and broadcasts their levels
  // with token 0, closed and no result.
  if (!NetworkServer.active || NetworkTime.time < nextSync) return; nextSync = NetworkTime.time + 1;
  foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values) {
   Pawn pawn = connection?.identity == null ? null : connection.identity.GetComponent<Pawn>();
   if (pawn == null || string.IsNullOrEmpty(pawn.PlayerId)) continue;
   EnsureSlots(pawn); NetworkServer.SendToAll(State(pawn, 0, false, ""));
  }
 }
 internal static void EnsureSlots(Pawn pawn) {
  if (!NetworkServer.active || pawn?.Inventory == null) return;
  int capacity = UpgradeRules.Capacity(Levels(pawn).Inventory);
  // A saved capacity, clamped to 3–7, acts as a floor, so capacity never shrinks. If Capacity gave
  // 4 and the save held 6, capacity is 6; with no key (0) it becomes max(4, 3) = 4 and is saved.
  if (!string.IsNullOrEmpty(pawn.PlayerId) && Service.Get<SaveManager>(out SaveManager save)) { string capacityKey = Key(pawn, 2) + ".CAPACITY"; save.TryGetInt(capacityKey, out int saved); capacity = Math.Max(capacity, Math.Max(3, Math.Min(7, saved))); if (capacity != saved) save.SetInt(capacityKey, capacity); }
  // Only empty slots are appended; existing items are never removed here.
  int needed = capacity + PlayerProgression.ExtraSlots(pawn);
  while (pawn.Inventory.Items.Count < needed) pawn.Inventory.Items.Add(InventoryItem.Empty);
 }
 private static UpgradeState State(Pawn pawn, uint token, bool open, string result) {
  var levels = Levels(pawn); return new UpgradeState { Pawn = pawn.netId, Token = token, Hp = levels.Hp, Speed = levels.Speed, Inventory = levels.Inventory, Open = open, Result = result };
 }
 private static void Purchase(NetworkConnectionToClient connection, UpgradeRequest request) {
  if (!Ready || connection?.identity == null || !BalanceSync.ClientReady(connection)) return;
  var pawn = connection.identity.GetComponent<Pawn>(); if (pawn == null) return;
  void Reply(string result, bool open = false) { connection.Send(State(pawn, request.Token, open, result)); }
  // Requests from the same connection within 0.15 s are rejected, and the time is recorded even
  // for requests that later fail.
  if (LastRequest.TryGetValue(connection.connectionId, out double last) && NetworkTime.time - last < 0.15) { Reply("error.wait"); return; }
  LastRequest[connection.connectionId] = NetworkTime.time;
  if (!MerchantValid(pawn, request.Merchant, out _)) { Reply("error.merchant"); return; }
  if (string.IsNullOrEmpty(pawn.PlayerId) || !Service.Get<SaveManager>(out SaveManager save) || !(bool)AccessTools.Method(typeof(SaveManager), "IsSlotValid").Invoke(save, null)) { Reply("error.save"); return; }
  // Kind -1 is a probe that only confirms the merchant and save are valid, replying with
  // Open=true.
  if (request.Kind == -1) { Reply("", true); return; }
  if (!UpgradeRules.ValidKind(request.Kind) || GameManager.Instance == null) { Reply("error.kind"); return; }
  UpgradeLevels levels = Levels(pawn); int current = levels.Get(request.Kind), gold = GameManager.Instance.Gold, price = UpgradeRules.Price(request.Kind, current);
  // Error order: price below 0 means max level, a level mismatch means stale, otherwise not enough
  // gold.
  if (!UpgradeRules.CanBuy(request.Kind, current, request.Expected, gold)) { Reply(price < 0 ? "error.max" : current != request.Expected ? "error.stale" : "error.gold"); return; }
  if ((request.Kind == 0 && pawn.Hurtbox == null) || (request.Kind == 2 && pawn.Inventory == null)) { Reply("error.pawn"); return; }
  // Snapshots health, slot count and saved capacity for the rollback below.
  int oldMax = pawn.Hurtbox != null ? pawn.Hurtbox.MaxHealth : 0, oldHp = pawn.Hurtbox != null ? pawn.Hurtbox.Health : 0;
  int inventoryCount = pawn.Inventory?.Items.Count ?? 0;
  save.TryGetInt(Key(pawn, 2) + ".CAPACITY", out int oldCapacity);
  // When Defer takes the purchase, it runs Purchase again later with the same request, so every
  // check repeats against fresh state.
  if (PurchaseVotingSystem.Defer(connection, price, new[] { "upgrade.health", "upgrade.speed", "upgrade.inventory" }[request.Kind], "upgrade:" + pawn.netId + ":" + request.Kind, () => Purchase(connection, request), 0)) return;
  try {
   GameManager.Instance.ModifyGold(-price); save.SetInt(Key(pawn, request.Kind), current + 1);
   if (request.Kind == 0) { pawn.Hurtbox.SvModifyMaxHp(UpgradeRules.HpPerLevel); pawn.Hurtbox.SvPersistMaxHp(); }
   if (request.Kind == 2) EnsureSlots(pawn);
   // The reply to the requester carries its token, and the broadcast updates every client's cache.
   save.SetInt("GAME.GOLD", GameManager.Instance.Gold); save.WriteCurrent(); NetworkServer.SendToAll(State(pawn, 0, false, "")); Reply("upgrade.success");
   Plugin.Log.LogInfo("UPGRADE " + pawn.PlayerId + " kind=" + request.Kind + " level=" + (current + 1) + " price=" + price);
  } catch (Exception ex) {
   // The rollback restores the level, capacity key and gold, then health, and removes only
   // trailing empty slots beyond the old count.
   save.SetInt(Key(pawn, request.Kind), current); save.SetInt(Key(pawn, 2) + ".CAPACITY", oldCapacity); GameManager.Instance.ModifyGold(price); save.SetInt("GAME.GOLD", GameManager.Instance.Gold);
   if (request.Kind == 0 && pawn.Hurtbox != null) { pawn.Hurtbox.Network_maxHealth = oldMax; pawn.Hurtbox.SvSetHealth(oldHp); pawn.Hurtbox.SvPersistMaxHp(); }
   if (request.Kind == 2 && pawn.Inventory != null) { while (pawn.Inventory.Items.Count > inventoryCount && pawn.Inventory.Items[pawn.Inventory.Items.Count - 1].IsEmpty) pawn.Inventory.Items.RemoveAt(pawn.Inventory.Items.Count - 1); }
   Reply("error.purchase"); Plugin.Log.LogError("Upgrade purchase rolled back: " + ex);
  }
 }
 private static void Receive(UpgradeState state) {
  // Incoming levels are clamped per kind before caching; the status text is set only for the local
  // pawn and a non-empty result.
  Clients[state.Pawn] = new UpgradeLevels { Hp = UpgradeRules.Clamp(0, state.Hp), Speed = UpgradeRules.Clamp(1, state.Speed), Inventory = UpgradeRules.Clamp(2, state.Inventory) };
  if (Pawn.LocalInstance != null && state.Pawn == Pawn.LocalInstance.netId && !string.IsNullOrEmpty(state.Result)) ReleaseNetwork.Status = state.Result;
 }
}
}
