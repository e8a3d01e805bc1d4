using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace YAPYAPExpanded
{
    /// <summary>
    /// Keeps extension incantations in every translator the game's voice manager builds, and
    /// rebuilds them whenever localisation or language changes.
    /// </summary>
    internal static class VoiceVocabularyPatcher
    {
        internal static bool Russian { get; private set; } = true;
        private static readonly BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private sealed class GrammarSource { internal string[] Words; internal string[] Written; internal string Signature; internal Dictionary<string, string[]> Phrases; internal bool Warned; }
        private static readonly Dictionary<string, string[]> ActivePhrases = new Dictionary<string, string[]>();
        private static readonly ConditionalWeakTable<object, GrammarSource> OriginalGrammar = new ConditionalWeakTable<object, GrammarSource>();

        internal static void Install(Harmony harmony)
        {
            var manager = typeof(YAPYAP.Spell).Assembly.GetType("YAPYAP.VoiceManager");
            if (manager == null) { Plugin.Log.LogError("VoiceManager was not found"); return; }
            Patch(harmony, manager, "LoadLocalisationData", false);
            Patch(harmony, manager, "ReloadLocalisation", false);
            // Replace the keyword list handed to the recogniser each time it starts.
            harmony.Patch(AccessTools.Method(typeof(VoskSpeechToText), "StartVosk"),
                prefix: new HarmonyMethod(typeof(VoiceVocabularyPatcher), nameof(BeforeRecognizer)));
            NativeNpcVoice.Install(harmony);
            Patch(harmony, manager, "SetLanguage", false);
            // Managers that already exist before patching get their vocabulary injected straight
            // away.
            if (typeof(UnityEngine.Object).IsAssignableFrom(manager))
                foreach (var found in Resources.FindObjectsOfTypeAll(manager))
                    InjectIntoVoiceManager(found);
        }
        private static void Patch(Harmony harmony, Type type, string name, bool before)
        {
            foreach (var method in type.GetMethods(Fields)) if (method.Name == name)
                {
                    HarmonyMethod patch = new HarmonyMethod(typeof(VoiceVocabularyPatcher).GetMethod(nameof(Refresh), BindingFlags.NonPublic | BindingFlags.Static));
                    // Refresh runs as a postfix unless "before" is set; every overload with this
                    // name is patched.
                    harmony.Patch(method, before ? patch : null, before ? null : patch);
                }
        }
        private static void Refresh(object __instance) => InjectIntoVoiceManager(__instance);
        /// <summary>
        /// Runs before Vosk starts, so the recogniser receives the widened grammar of its own
        /// manager rather than the list it was given.
        /// </summary>
        private static void BeforeRecognizer(VoskSpeechToText __instance, ref List<string> __0)
        {
            foreach (var found in Resources.FindObjectsOfTypeAll(typeof(YAPYAP.VoiceManager)))
                if (Get(found, "_voskSpeechToText") == (object)__instance)
                {
                    InjectIntoVoiceManager(found);
                    var grammar = Get(Get(found, "_currentVoskTranslator"), "_grammar") as string[];
                    if (grammar != null) __0 = new List<string>(grammar);
                    break;
                }
        }
        /// <summary>
        /// Returns a dash when the key has no phrase in the active language.
        /// </summary>
        internal static string Phrase(string key) => ActivePhrases.TryGetValue(key, out var phrase) ? string.Join(" ", phrase) : "—";

        /// <summary>
        /// Adds each word of a Cyrillic phrase and the whole phrase, skipping any token already
        /// present regardless of case.
        /// </summary>
        internal static string[] RecognitionGrammar(IEnumerable<string> original, IEnumerable<string[]> phrases)
        {
            var result = (original ?? Array.Empty<string>()).ToList();
            // Inject tokens that Vosk (context-filtered by the game's own grammar)
            // would otherwise never produce.  Only phrases with a Cyrillic token are
            // widened: a standard English translator already contains its tokens, and
            // adding combined English phrases would change their native behaviour.
            foreach (var phrase in phrases.Where(w => w != null && w.Length > 0 && w.Any(token =>
                token != null && token.Any(c => c >= 0x0400 && c <= 0x04FF))))
                foreach (var token in phrase.Concat(new[] { string.Join(" ", phrase) }))
                    if (!result.Contains(token, StringComparer.OrdinalIgnoreCase)) result.Add(token);
            return result.ToArray();
        }

        internal static void InjectIntoVoiceManager(object manager)
        {
            if (manager == null) return;
            try
            {
                // The game builds several translators. Keep native words and remove
                // every stale custom incantation.
                var seen = new HashSet<object>();
                // Remove stale incantations from every language the game built: switching back
                // to English must not leave our Russian phrases recognisable under that language.
                if (Get(manager, "_voskTranslators") is IEnumerable all)
                    foreach (var translator in all) if (translator != null && seen.Add(translator)) Inject(translator, false);
                // The seen set keeps a default translator that is also in the list from being
                // processed twice.
                foreach (var name in new[] { "_defaultTranslator", "_defaultVoskTranslator" })
                { var translator = Get(manager, name); if (translator != null && seen.Add(translator)) Inject(translator, false); }
                var active = Get(manager, "_currentVoskTranslator");
                if (active != null)
                {
                    // The active translator is handled last, so ActivePhrases and Russian always
                    // reflect the language now in use.
                    Inject(active, true);
                    // Publish the active grammar to the recogniser whenever its key
                    // phrases differ from it.
                    if (Get(manager, "_voskSpeechToText") is VoskSpeechToText stt && Get(active, "_grammar") is string[] nativeGrammar &&
                        (stt.KeyPhrases == null || !stt.KeyPhrases.SequenceEqual(nativeGrammar, StringComparer.OrdinalIgnoreCase)))
                        stt.UpdateGrammar(new List<string>(nativeGrammar));
                }
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Spell vocabulary: " + exception.Message); }
        }

        private static void Inject(object translator, bool active)
        {
            if (!(Get(translator, "_commands") is IDictionary commands)) return;
            var activeKeys = new HashSet<string>(SpellCatalog.Frost.Concat(SpellCatalog.Chaos).Concat(SpellCatalog.Reality)
                .Select(d => d.Key).Concat(ExtraCatalog.All.Select(d => d.Key)));
            // Removes extension keys that no catalogue defines any more, leaving native commands
            // untouched.
            foreach (var staleKey in commands.Keys.OfType<string>().Where(k => k.StartsWith("YAPYAPEXP_", StringComparison.Ordinal) && !activeKeys.Contains(k)).ToArray())
                commands.Remove(staleKey);
            var native = new Dictionary<string, string[]>(StringComparer.Ordinal);
            bool existingRussian = false;
            foreach (DictionaryEntry entry in commands)
                if (entry.Key is string key && entry.Value is string[] values && !key.StartsWith("YAPYAPEXP_", StringComparison.Ordinal))
                { native[key] = values; foreach (var word in values) foreach (var letter in word ?? "") if (letter >= '\u0400' && letter <= '\u04FF') existingRussian = true; }
            // Snapshots the translator's grammar the first time it is seen, so later calls build
            // from the native words and not from grammar this class has already widened.
            var source = OriginalGrammar.GetValue(translator, t => new GrammarSource { Words = (Get(t, "_grammar") as string[] ?? Array.Empty<string>()).ToArray() });
            // An empty first snapshot is replaced by the first non-empty grammar seen later that
            // this class did not write itself.
            if (source.Words.Length == 0 && Get(translator, "_grammar") is string[] grammar && grammar.Length != 0 && grammar != source.Written)
                source.Words = grammar.ToArray();
            var words = source.Words;
            var signature = string.Join("\n", native.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + string.Join("\u001F", p.Value)));
            var phrases = source.Phrases;
            if (phrases == null || source.Signature != signature)
            {
                if (!VoicePhraseBuilder.TryBuild(native, words, existingRussian, out phrases))
                {
                    // Failing to build phrases puts back the native grammar, drops every extension
                    // command, clears the published phrases for the active language and warns only
                    // once until a later build succeeds.
                    translator.GetType().GetField("_grammar", Fields)?.SetValue(translator, words.ToArray());
                    foreach (var key in commands.Keys.OfType<string>().Where(k => k.StartsWith("YAPYAPEXP_", StringComparison.Ordinal)).ToArray())
                        commands.Remove(key);
                    if (active) { ActivePhrases.Clear(); if (!source.Warned) { source.Warned = true; Plugin.Log.LogWarning("Active voice language has no safe custom incantations; native commands preserved."); } }
                    return;
                }
                // Russian phrases for spells that have none of their own. Every one is
                // checked against the whole phrase set before it may touch this language.
                foreach (var extra in ExtraVoicePhrases.Build(native, words, phrases, existingRussian))
                    phrases.Add(extra.Key, extra.Value);
                // Russian inflection changes the basic word shape: "первый/секунда/третья",
                // "облик/обрезание", "телепорт/удачи". Adverbs are accepted beside the
                // current noun form too.
                foreach (var key in phrases.Keys.ToArray()) phrases[key] = VoicePhraseBuilder.ReadableRussianPhrase(phrases[key], existingRussian);
                // Warned is reset so that a later failure is reported again.
                source.Phrases = phrases; source.Signature = signature; source.Warned = false;
            }
            // Commands alone are not enough: Vosk filters speech through the original
            // grammar. Publish the same bounded Cyrillic additions the native
            // recogniser will treat as valid keywords; command matching still requires
            // every separated segment of an exact configured phrase.
            var grammarField = translator.GetType().GetField("_grammar", Fields);
            // Rebuilt from the snapshot each time, so repeated calls never pile up extra tokens.
            if (grammarField != null) grammarField.SetValue(translator, source.Written = RecognitionGrammar(words, native.Values.Concat(phrases.Values)));
            // Drop extension commands that have no phrase in this language.
            foreach (var key in commands.Keys.OfType<string>().Where(k => k.StartsWith("YAPYAPEXP_", StringComparison.Ordinal) && !phrases.ContainsKey(k)).ToArray())
                commands.Remove(key);
            bool changed = false;
            foreach (var entry in phrases)
            {
                // Compared by joined text rather than by reference, because the array is replaced
                // with a new one on every call.
                var current = commands[entry.Key] as string[]; changed |= current == null || string.Join(" ", current) != string.Join(" ", entry.Value);
                commands[entry.Key] = entry.Value;
            }
            if (active)
            {
                Russian = existingRussian; ActivePhrases.Clear();
                foreach (var entry in phrases) ActivePhrases[entry.Key] = entry.Value;
            }
            // Logs only when some command actually changed, so repeated refreshes stay quiet.
            if (!changed) return;
            foreach (var entry in phrases)
                Plugin.Log.LogInfo("Incantation [" + (existingRussian ? "RU" : "other") + "] " + entry.Key + " = " + string.Join(" ", entry.Value));
        }
        private static object Get(object target, string name) { var field = target?.GetType().GetField(name, Fields); return field == null ? null : field.GetValue(target); }
    }
}
