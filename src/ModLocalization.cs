/*
 * Loc reads tab-separated translation tables embedded in the assembly, one per language code, and
 * looks up text for the current code, falling back to the Russian table and then to the key
 * itself. ModLocalization binds an Auto/Russian/English config choice and recomputes Loc.Code from
 * that choice and the game's translator language. It does this every frame and again whenever the
 * game's language changes. It also patches the Spell.SpellName getter so that added spells and
 * custom definitions show localized names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

internal static class Loc
{
    /// <summary>
    /// Filled once by the static initializer; language codes match case-insensitively, but keys
    /// inside a table are case-sensitive.
    /// </summary>
    internal static readonly Dictionary<string,Dictionary<string,string>> Languages=Load();
    internal static string Code="ru";
    private static Dictionary<string,Dictionary<string,string>> Load()
    {
        Dictionary<string,Dictionary<string,string>> result=new(StringComparer.OrdinalIgnoreCase);
        var assembly=typeof(Loc).Assembly;
        foreach(var resource in assembly.GetManifestResourceNames())
        {
            // Only resources under the localization prefix ending in .tsv count; for example,
            // YAPYAPExpanded.Localization.en.tsv becomes the code en.
            if(!resource.StartsWith("YAPYAPExpanded.Localization.")||!resource.EndsWith(".tsv")) continue;
            var code=resource.Substring("YAPYAPExpanded.Localization.".Length).Replace(".tsv","");
            var table=new Dictionary<string,string>(StringComparer.Ordinal);
            using(var reader=new StreamReader(assembly.GetManifestResourceStream(resource)))
                for(string? line;(line=reader.ReadLine())!=null;)
                {
                    int separator=line.IndexOf('\t');
                    // A separator index above zero skips lines with no tab or an empty key; a
                    // repeated key overwrites the earlier one, and a literal backslash-n becomes a
                    // real newline.
                    if(separator>0) table[line.Substring(0,separator)]=line.Substring(separator+1).Replace("\\n","\n");
                }
            result[code]=table;
        }
        return result;
    }
    internal static string For(string code,string key)
    {
        if(string.IsNullOrEmpty(key)) return "";
        // A null code is treated as ru, so a missing or unknown code still reaches the Russian
        // table on the next line.
        if(Languages.TryGetValue(code ?? "ru",out var table)&&table.TryGetValue(key,out var result)) return result;
        if(Languages.TryGetValue("ru",out table)&&table.TryGetValue(key,out result)) return result;
        return key;
    }
    internal static string Text(string key)=>For(Code,key);
    /// <summary>
    /// Russian text is formatted with ru-RU culture rules and every other language with the
    /// invariant culture.
    /// </summary>
    internal static string Format(string key,params object[] args)=>string.Format(Code=="ru"?CultureInfo.GetCultureInfo("ru-RU"):CultureInfo.InvariantCulture,Text(key),args);
    internal static string Resolve(string choice,string gameLanguage)
    {
        if(string.Equals(choice,"Russian",StringComparison.OrdinalIgnoreCase)) return "ru";
        if(string.Equals(choice,"English",StringComparison.OrdinalIgnoreCase)) return "en";
        // In Auto mode only an English game language selects en; any other language, or null when
        // no translator is found, selects ru.
        return string.Equals(gameLanguage,"English",StringComparison.OrdinalIgnoreCase)?"en":"ru";
    }
}

internal sealed class ModLocalization:MonoBehaviour
{
    /// <summary>
    /// Stays null until Install runs, so Choice falls back to Auto and Cycle does nothing before
    /// then.
    /// </summary>
    private static ConfigEntry<string> language;
    private LocalisationManager manager;
    internal static void Install(ConfigFile config,Harmony harmony)
    {
        language=config.Bind("Interface","Language","Auto",
            new ConfigDescription("Auto / Russian / English. Interface only; voice recognition keeps the game's voice language.",
            new AcceptableValueList<string>("Auto","Russian","English")));
        harmony.Patch(AccessTools.PropertyGetter(typeof(Spell),"SpellName"),postfix:new(typeof(ModLocalization),nameof(SpellName)));
    }
    internal static string Choice=>language?.Value??"Auto";
    internal static string ChoiceLabel=>Choice=="Auto"?Loc.Text("ui.auto"):Loc.Text(Choice=="Russian"?"language.ru":"language.en");
    internal static void Cycle()
    {
        if(language==null) return;
        // Each call steps through Auto, Russian, English and back to Auto.
        language.Value=Choice=="Auto"?"Russian":Choice=="Russian"?"English":"Auto";
        Refresh();
    }
    internal static void Refresh()
    {
        // Without a LocalisationManager service the game language is null, which Resolve turns
        // into ru.
        string gameLanguage=Service.Get<LocalisationManager>(out var locale)?locale.CurrentTranslator?.Language.ToString():null;
        Loc.Code=Loc.Resolve(Choice,gameLanguage);
    }
    private void Update()
    {
        // In the main menu the game may create LocalisationManager one frame after this
        // mod starts. Keep listening for that event instead of expecting it after boot.
        if(Service.Get<LocalisationManager>(out var found)&&!ReferenceEquals(manager,found))
        {
            // The handler is removed from the old manager before moving to a new one, so a
            // replaced manager stops calling in and no handler is attached twice.
            if(manager!=null) manager.OnLanguageChanged-=Changed;
            manager=found;
            manager.OnLanguageChanged+=Changed;
        }
        // Runs every frame even when nothing changed, so a config value edited elsewhere takes
        // effect without a language event.
        Refresh();
    }
    private void Changed(Translator translator)=>Refresh();
    private void OnDestroy()
    {
        if(manager!=null) manager.OnLanguageChanged-=Changed;
    }
    private static void SpellName(Spell __instance,ref string __result)
    {
        // Added spells show their localized name from their name key; other spells keep the game's
        // name unless a custom definition exists.
        if(__instance is ExtraSpell extra) __result=Loc.Text(extra.Definition.NameKey);
        else if(CustomSpellSystem.Definition(__instance) is {} custom) __result=custom.LocalName;
    }
}
