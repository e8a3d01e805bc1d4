/*
 * Gives a configured staff its own ItemData, display name, interact label and localised spell
 * names, and refreshes them when the language code changes. Harmony patches hook the translator,
 * Interactable.Awake and the prop's language-change handler. Translating a staff item key returns
 * the staff's localised name. Awake first swaps the interact string to the item key and refreshes
 * afterwards, and a language change refreshes again.
 */
using System;
using HarmonyLib;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

// Retains a normal native item identity; hotbar, inventory, and dropped prop
// all display the same independent staff data.
internal sealed class CustomWandIdentity : MonoBehaviour
{
    [SerializeField] internal WandKind Kind;
    private ItemData data;
    private NetworkPuppetProp prop;
    /// <summary>
    /// Language code at the last refresh, which Update compares each frame to decide whether to
    /// refresh again.
    /// </summary>
    private string language;

    internal void Initialize(WandKind kind)
    {
        Kind = kind;
        StaffDefinition definition = StaffDefinition.For(kind);
        prop = GetComponent<NetworkPuppetProp>();
        if (prop == null)
        {
            // This exception propagates to ConfigureWand, which logs it and rejects the staff.
            throw new InvalidOperationException("Staff has no native physical prop.");
        }
        // A new ItemData is created for each staff and written into the prop's private field,
        // carrying the staff's item key and icon.
        data = new ItemData();
        data.localisationKey = definition.ItemKey;
        data.icon = InventoryAppearance.Icon(kind);
        AccessTools.Field(typeof(NetworkPuppetProp), "itemData").SetValue(prop, data);
        Refresh();
    }

    internal void Refresh()
    {
        // Refresh does nothing until Initialize has stored the prop and data, so the Awake and
        // language hooks do nothing on a staff that has not been initialised.
        if (prop == null || data == null)
        {
            return;
        }
        language = Loc.Code;
        StaffDefinition definition = StaffDefinition.For(Kind);
        prop.DisplayName = Loc.Text(definition.NameKey);
        prop.interactStr = prop.DisplayName;
        // The interact key becomes the staff's item key, which the Translate prefix maps back to
        // the localised staff name.
        AccessTools.Field(typeof(Interactable), "_interactKey").SetValue(prop, definition.ItemKey);
        foreach (ExpandedStaffSpell spell in GetComponentsInChildren<ExpandedStaffSpell>(true))
        {
            if (spell.SpellData == null)
            {
                continue;
            }
            // Spell names are updated only for children that resolve to a definition, and children
            // without data are skipped.
            SpellDefinition spellDefinition = CustomSpellSystem.Definition(spell);
            if (spellDefinition != null)
            {
                spell.SpellData.spellName = spellDefinition.LocalName;
            }
        }
        // The prop's non-public change notification is invoked so that anything reading its item
        // data picks up the new name and icon.
        AccessTools.Method(typeof(NetworkPuppetProp), "NotifyItemDataChanged").Invoke(prop, null);
    }

    private void Update()
    {
        if (language != Loc.Code)
        {
            Refresh();
        }
    }

    private void OnDestroy()
    {
        data = null;
        prop = null;
    }

    internal static void Install(Harmony harmony)
    {
        System.Reflection.MethodInfo translate = AccessTools.Method(typeof(Translator), nameof(Translator.Translate),
            new[] { typeof(string), typeof(UnityEngine.Object) });
        harmony.Patch(translate, prefix: new HarmonyMethod(typeof(CustomWandIdentity), nameof(Translate)));
        harmony.Patch(AccessTools.Method(typeof(Interactable), "Awake"),
            prefix: new HarmonyMethod(typeof(CustomWandIdentity), nameof(PrepareNativeLabel)),
            postfix: new HarmonyMethod(typeof(CustomWandIdentity), nameof(RefreshNativeLabel)));
        harmony.Patch(AccessTools.Method(typeof(NetworkPuppetProp), "OnLanguageChanged"),
            postfix: new HarmonyMethod(typeof(CustomWandIdentity), nameof(RefreshNativeLabel)));
    }

    private static void PrepareNativeLabel(Interactable __instance)
    {
        CustomWandIdentity identity = __instance.GetComponent<CustomWandIdentity>();
        if (identity != null)
        {
            // Before Interactable.Awake runs, the interact string is set to the staff's item key,
            // which the Translate prefix resolves.
            __instance.interactStr = StaffDefinition.For(identity.Kind).ItemKey;
        }
    }

    private static void RefreshNativeLabel(Interactable __instance)
    {
        __instance.GetComponent<CustomWandIdentity>()?.Refresh();
    }

    private static bool Translate(string __0, ref string __result)
    {
        // Keys that are not staff item keys run the original translator, while staff keys skip it
        // and return the localised staff name.
        StaffDefinition definition = StaffDefinition.FromItemKey(__0);
        if (definition == null)
        {
            return true;
        }
        __result = Loc.Text(definition.NameKey);
        return false;
    }
}
