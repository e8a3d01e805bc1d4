/*
 * Adds generated spell pages to the game's grimoire and keeps the native controller hints in step
 * with the active gamepad. Harmony patches on BookController append the generated page data before
 * Initialize runs and show spawned copies of those pages. They also redirect the wand-page lookup
 * to the section that matches the reader's wand. Static collections track the generated templates
 * and page data so Clear can destroy them. Separately, a MonoBehaviour polls input state each
 * LateUpdate and calls the UI's input-mode handler only when ControllerHintChange reports a new
 * eligible state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using YAPYAP;

namespace YAPYAPExpanded
{
    internal static class NativeBookIntegration
    {
        /// <summary>
        /// Every BookPageData created by Append, kept here so Clear can destroy it; the book's own
        /// page list holds the same objects.
        /// </summary>
        private static readonly List<BookPageData> OwnedPages = new List<BookPageData>();

        /// <summary>
        /// Append is a prefix, so _pageData already holds the extra entries when the original
        /// Initialize body starts; the other patches are postfixes and see the native results.
        /// </summary>
        internal static void Install(Harmony h)
        {
            foreach (string n in new[] { "SpawnLeftPage", "SpawnRightPage", "SpawnLeftBackPage", "SpawnRightBackPage" })
                h.Patch(AccessTools.Method(typeof(BookController), n), postfix: new HarmonyMethod(typeof(NativeBookIntegration), "ActivatePage"));
            h.Patch(AccessTools.Method(typeof(BookController), "Initialize"), prefix: new HarmonyMethod(typeof(NativeBookIntegration), "Append"));
            h.Patch(AccessTools.Method(typeof(GrimoireController), "CheckForWandPage"), postfix: new HarmonyMethod(typeof(NativeBookIntegration), "WandPage"));
        }

        // Expanded page templates are kept inactive; once BookController has spawned a copy,
        // activate it if it is one of the expanded pages.
        private static void ActivatePage(BookController __instance, MethodBase __originalMethod)
        {
            // The field name is derived from the patched method: "SpawnLeftPage" minus its
            // five-letter "Spawn" becomes "currentLeftPageObj", and "SpawnRightBackPage" becomes
            // "currentRightBackPageObj".
            string field = "current" + __originalMethod.Name.Substring(5) + "Obj";
            GameObject page = AccessTools.Field(typeof(BookController), field)?.GetValue(__instance) as GameObject;
            // StartsWith rather than equality, because Unity appends "(Clone)" to instantiated
            // copies of the template named in Page.
            if (page != null && page.name.StartsWith("ExpandedGrimoirePage", StringComparison.Ordinal)) page.SetActive(true);
        }

        /// <summary>
        /// Finds the wand held by the pawn tied to the book through the private _currentIdentity
        /// field, preferring the right hand. A wand counts only if its Spell is set, and any
        /// missing link yields null.
        /// </summary>
        private static NetworkPuppetWandProp ReaderWand(BookController book)
        {
            var id = AccessTools.Field(typeof(BookController), "_currentIdentity")?.GetValue(book) as NetworkIdentity;
            var pawn = id?.GetComponent<Pawn>();
            var props = pawn?.PropInteractions;
            if (props == null) return null;
            var right = props.NetworkCurrentRightHandNetworkProp?.GetComponent<NetworkPuppetWandProp>();
            if (right != null && right.Spell != null) return right;
            var left = props.NetworkCurrentLeftHandNetworkProp?.GetComponent<NetworkPuppetWandProp>();
            return left != null && left.Spell != null ? left : null;
        }

        /// <summary>
        /// Builds the set of page keys for the wand's section. Known wand kinds take their keys
        /// from the three SpellCatalog lists. Other wands are matched by school, detected from the
        /// wand name and its child Spell type names. A null wand gives an empty set.
        /// </summary>
        private static HashSet<string> SectionKeys(NetworkPuppetWandProp wand)
        {
            if (wand == null) return new HashSet<string>();
            if (InventoryAppearance.TryGetKind(wand, out WandKind kind)) return new HashSet<string>(
                SpellCatalog.Frost.Concat(SpellCatalog.Chaos).Concat(SpellCatalog.Reality).Where(d => d.Kind == kind).Select(d => d.Key));
            string school = ExtraCatalog.DetectSchool(wand.name, wand.GetComponentsInChildren<Spell>(true).Select(x => x.GetType().Name));
            return new HashSet<string>(ExtraCatalog.All.Where(d => d.School == school).Select(d => d.Key));
        }

        /// <summary>
        /// Replaces the native result with the Id of the first runtime page whose left or right
        /// prefab carries a PageText key from the wand's set; with no match the native result
        /// stands.
        /// </summary>
        private static void WandPage(GrimoireController __instance, ref int __result)
        {
            var keys = SectionKeys(ReaderWand(__instance));
            // An empty set means no known section, so the native page choice is kept.
            if (keys.Count == 0) return;
            if (!(AccessTools.Field(typeof(BookController), "_allPages")?.GetValue(__instance) is List<BookPageRuntime> all)) return;
            foreach (var runtime in all)
            {
                var a = runtime.PageData.LeftPagePrefab?.GetComponent<PageText>();
                var b = runtime.PageData.RightPagePrefab?.GetComponent<PageText>();
                if ((a != null && keys.Contains(a.Key)) || (b != null && keys.Contains(b.Key))) { __result = runtime.Id; return; }
            }
        }

        private static void Append(BookController __instance)
        {
            // Only grimoires receive the extra pages.
            if (!(__instance is GrimoireController)) return;
            var f = AccessTools.Field(typeof(BookController), "_pageData");
            var pages = f.GetValue(__instance) as List<BookPageData>;
            // A left prefab that already carries PageText means this list was extended before, so
            // Append adds pages at most once per list.
            if (pages == null || pages.Any(p => p.LeftPagePrefab != null && p.LeftPagePrefab.GetComponent<PageText>() != null)) return;
            // Any native prefab with a RectTransform serves as the visual base that Page clones.
            var sample = pages.Select(p => p.LeftPagePrefab ?? p.RightPagePrefab).FirstOrDefault(p => p != null && p.GetComponentInChildren<RectTransform>(true) != null);
            if (sample == null) { Plugin.Log.LogWarning("Native grimoire page prefab unavailable; expanded pages could not be appended."); return; }
            // One section per WandKind, with no wand linked to these pages.
            foreach (WandKind kind in new[] { WandKind.Frost, WandKind.Chaos, WandKind.Reality })
                Add(kind.ToString(), SpellCatalog.Frost.Concat(SpellCatalog.Chaos).Concat(SpellCatalog.Reality).Where(d => d.Kind == kind).Select(d => new PageSpec { Key = d.Key }).ToArray(), null);
            // Native wands found on existing pages let each extra school's first page link to its
            // wand; a school with no detected wand gets null.
            var wands = pages.Where(x => x.AssociatedWand != null).Select(x => x.AssociatedWand).ToArray();
            foreach (var school in new[] { "Wind", "Grotesque", "Telekinesis" })
            {
                var specs = ExtraCatalog.All.Where(d => d.School == school).Select(d => new PageSpec { Key = d.Key }).ToArray();
                var wand = wands.FirstOrDefault(w => ExtraCatalog.DetectSchool(w.name, w.GetComponentsInChildren<Spell>(true).Select(x => x.GetType().Name)) == school);
                Add(school, specs, wand);
            }

            void Add(string title, PageSpec[] specs, NetworkPuppetWandProp associated = null)
            {
                // Specs are paired two per spread. For example, five specs give i = 0, 2, 4: three
                // pages titled 1 to 3, the last with specs[4] on the left and a blank right page.
                for (int i = 0; i < specs.Length; i += 2)
                {
                    var data = ScriptableObject.CreateInstance<BookPageData>();
                    data.Title = "YAPYAP Expanded — " + title + " " + (i / 2 + 1);
                    data.StartLocked = false;
                    // Only the first spread of a section carries the associated wand.
                    data.AssociatedWand = i == 0 ? associated : null;
                    data.LeftPagePrefab = Page(sample, specs[i]);
                    // A blank page uses the empty key; PageText.Refresh returns early on it, and
                    // all blank pages share one template.
                    data.RightPagePrefab = i + 1 < specs.Length ? Page(sample, specs[i + 1]) : Page(sample, new PageSpec { Key = "" });
                    OwnedPages.Add(data);
                    pages.Add(data);
                }
            }
        }

        /// <summary>
        /// One hidden template per key, so repeated Page calls for a key reuse the same object.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        // Instantiating the real page preserves its material/layout. Its own labels and small images
        // are hidden and replaced by a single text block filled in by PageText.
        private static GameObject Page(GameObject sample, PageSpec spec)
        {
            // Unity's null check treats destroyed templates as missing, so they are rebuilt.
            if (Templates.TryGetValue(spec.Key, out GameObject existing) && existing != null) return existing;
            var page = UnityEngine.Object.Instantiate(sample);
            page.name = "ExpandedGrimoirePage";
            // The template stays inactive, so its PageText never refreshes. DontDestroyOnLoad
            // keeps it across scene loads until Clear.
            page.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(page);
            Templates[spec.Key] = page;
            var rt = page.GetComponent<RectTransform>() ?? page.GetComponentInChildren<RectTransform>(true);
            var labels = page.GetComponentsInChildren<TMP_Text>(true);
            TMP_FontAsset font = labels.FirstOrDefault(t => t.font != null)?.font ?? TMP_Settings.defaultFontAsset;
            // Ink comes from the first native label, with a dark brown fallback when the page has
            // none.
            Color ink = labels.FirstOrDefault()?.color ?? new Color(.22f, .12f, .07f);
            foreach (var t in labels) t.enabled = false;
            foreach (var img in page.GetComponentsInChildren<Image>(true))
                if (img.transform != page.transform && img.rectTransform.rect.width < rt.rect.width * .7f) img.enabled = false;
            var textGo = new GameObject("ExpandedPageText", typeof(RectTransform));
            textGo.transform.SetParent(rt, false);
            var textRect = (RectTransform)textGo.transform;
            // Stretches the text block over the whole page, with a 28-unit margin on each side.
            textRect.anchorMin = Vector2.zero; textRect.anchorMax = Vector2.one; textRect.offsetMin = new Vector2(28, 28); textRect.offsetMax = new Vector2(-28, -28);
            var tmp = textGo.AddComponent<TextMeshProUGUI>();
            tmp.font = font; tmp.fontSize = 22; tmp.textWrappingMode = TextWrappingModes.Normal;
            // Auto sizing lets long descriptions shrink from 22 down to 13 to fit.
            tmp.enableAutoSizing = true; tmp.fontSizeMin = 13; tmp.fontSizeMax = 22; tmp.color = ink;
            tmp.raycastTarget = false; tmp.alignment = TextAlignmentOptions.TopLeft; tmp.text = "";
            // The key is set on the template, so every copy Instantiate makes carries it.
            page.AddComponent<PageText>().Key = spec.Key;
            return page;
        }

        /// <summary>
        /// Destroys the templates and page data and empties both collections, so a later Append and
        /// Page build fresh objects.
        /// </summary>
        internal static void Clear()
        {
            foreach (var g in Templates.Values) if (g != null) UnityEngine.Object.Destroy(g);
            Templates.Clear();
            foreach (var p in OwnedPages) if (p != null) UnityEngine.Object.Destroy(p);
            OwnedPages.Clear();
        }

        private sealed class PageSpec { internal string Key; }
        /// <summary>
        /// Writes the page text on enable and then every half second of unscaled time, so the text
        /// follows wand changes even while game time is paused.
        /// </summary>
        private sealed class PageText : MonoBehaviour
        {
            public string Key;
            private TMP_Text text;
            private float next;
            private void OnEnable() { Refresh(); }
            private void Update() { if (Time.unscaledTime >= next) { next = Time.unscaledTime + .5f; Refresh(); } }
            private void Refresh()
            {
                // The text child is found once by name and cached.
                if (text == null) text = GetComponentsInChildren<TMP_Text>(true).FirstOrDefault(t => t.name == "ExpandedPageText");
                if (text == null || string.IsNullOrEmpty(Key)) return;
                SpellDefinition definition = SpellCatalog.Find(Key);
                ExtraDefinition extra = ExtraCatalog.All.FirstOrDefault(x => x.Key == Key);
                var controller = GetComponentInParent<BookController>();
                var wand = controller == null ? null : ReaderWand(controller);
                // If the reader's wand holds a spell with this voice key, ForOwner tailors the
                // catalog entry to that spell instance.
                Spell owned = wand == null ? null : wand.GetComponentsInChildren<Spell>(true).FirstOrDefault(s => s.VoiceCommandKey == Key);
                if (definition != null && owned != null) definition = definition.ForOwner(owned);
                if (extra != null && owned != null) extra = extra.ForOwner(owned);
                // Keys found in neither catalog leave the current text untouched.
                if (definition == null && extra == null) return;
                string title = definition != null ? definition.LocalName : Loc.Text(extra.NameKey);
                string desc = definition != null ? definition.LocalDescription : BalanceDescriptions.Extra(extra);
                // SpellCatalog entries show charges and regen; extra entries add a duration.
                string state = definition != null ? Loc.Format("book.charges", definition.Charges, definition.Regen) : Loc.Format("book.duration", extra.Charges, extra.Regen, extra.Duration);
                text.text = "<b>" + title + "</b>\n\n" + VoiceVocabularyPatcher.Phrase(Key) + "\n\n" + desc + "\n\n" + state;
            }
        }
    }

    /// <summary>
    /// Remembers the last manager, UI, device and eligibility, all compared by reference. Observe
    /// is true only when the state is eligible and something changed. The first eligible call
    /// returns true and an identical repeat returns false. A drop to ineligible is recorded, so
    /// becoming eligible again returns true.
    /// </summary>
    internal sealed class ControllerHintChange
    {
        private object manager, ui, device;
        private bool eligible;

        internal bool Observe(object currentManager, object currentUi, object currentDevice, bool canRefresh)
        {
            bool now = canRefresh && currentManager != null && currentUi != null && currentDevice != null;
            bool changed = manager != currentManager || ui != currentUi || device != currentDevice || eligible != now;
            manager = currentManager; ui = currentUi; device = currentDevice; eligible = now;
            return now && changed;
        }

        /// <summary>
        /// Forgetting the state makes the next eligible Observe return true.
        /// </summary>
        internal void Reset() { manager = ui = device = null; eligible = false; }
    }

    internal sealed class NativeControllerHintRefresh : MonoBehaviour
    {
        private readonly ControllerHintChange change = new ControllerHintChange();
        private int reports;

        private void LateUpdate()
        {
            var input = YAPYAP.InputManager.Instance;
            var ui = YAPYAP.UIManager.Instance;
            var player = GameplayControllerInput.NativePlayer(input);
            var pad = ControllerDeviceFilter.Enabled ? ControllerDeviceFilter.PreferredPad() : null;
            // Eligible only with exactly one PlayerInput, an active player, a preferred pad, and
            // the game in ControllerSteamDeck mode.
            bool candidate = input != null && ui != null && UnityEngine.EventSystems.EventSystem.current != null &&
                pad != null && player != null && UnityEngine.InputSystem.PlayerInput.all.Count == 1 &&
                player.isActiveAndEnabled && player.inputIsActive && input.InputMode == InputMode.ControllerSteamDeck;
            bool attached = false;
            if (candidate)
                foreach (var d in player.devices) if (ReferenceEquals(d, pad)) { attached = true; break; }
            // The pad is passed only while attached, so detaching it counts as a change.
            if (!change.Observe(input, ui, attached ? pad : null, candidate && attached)) return;
            try {
                Notify(ui);
                // Success logging stops after 16 reports per component.
                if (reports < 16) { reports++; Plugin.Log?.LogInfo($"[NativeControllerHintRefresh] native Gamepad UI refreshed for {pad.deviceId}:{pad.layout}"); }
            } catch (Exception e) { Plugin.Log?.LogWarning($"Native controller hint refresh failed for this context: {e.Message}"); }
        }

        private static void Notify(YAPYAP.UIManager ui)
        {
            var current = EventSystem.current;
            // The handler may alter sendNavigationEvents. While the mod menu is busy, the saved
            // value is restored, but only if the same EventSystem is still current.
            bool saved = current != null && current.sendNavigationEvents;
            bool modOpen = ModMenuInput.Busy;
            try { ui.OnInputModeChanged(InputMode.ControllerSteamDeck); }
            finally { if (modOpen && current != null && ReferenceEquals(current, EventSystem.current)) current.sendNavigationEvents = saved; }
        }

        /// <summary>
        /// Resetting on disable or destroy makes the next eligible frame refresh again.
        /// </summary>
        private void OnDisable() { change.Reset(); }
        private void OnDestroy() { change.Reset(); }
    }
}
