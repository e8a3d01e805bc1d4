// Stand-in for the game and the Vosk recogniser it bundles: translators, the voice manager and the NPC voice puzzle.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

namespace YAPYAP
{
    public enum TranslatorLanguage { English, Russian }

    public class Translator
    {
        private readonly Dictionary<string, string> _texts;
        internal readonly Dictionary<string, string[]> _commands;
        internal string[] _grammar;

        public Translator(TranslatorLanguage language, Dictionary<string, string> texts, Dictionary<string, string[]> commands, string[] grammar)
        {
            Language = language;
            _texts = texts ?? new Dictionary<string, string>();
            _commands = commands ?? new Dictionary<string, string[]>();
            _grammar = grammar ?? new string[0];
        }

        public TranslatorLanguage Language { get; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Translate(string key, UnityEngine.Object context)
        {
            return key != null && _texts.TryGetValue(key, out string text) ? text : key;
        }
    }

    public class VoiceManager : MonoBehaviour
    {
        [SerializeField] private VoskSpeechToText _voskSpeechToText;
        private readonly List<Translator> _voskTranslators = new List<Translator>();
        private Translator _defaultTranslator;
        private Translator _defaultVoskTranslator;
        private Translator _currentVoskTranslator;
        private TranslatorLanguage language;

        private void Awake()
        {
            if (_voskSpeechToText == null) _voskSpeechToText = GetComponentInChildren<VoskSpeechToText>(true);
            Service.Register(this);
        }

        private void OnDestroy() { Service.Unregister(this); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadLocalisationData(IEnumerable<Translator> translators)
        {
            _voskTranslators.Clear();
            _voskTranslators.AddRange(translators);
            _defaultVoskTranslator = _voskTranslators.Find(t => t.Language == TranslatorLanguage.English) ?? (_voskTranslators.Count > 0 ? _voskTranslators[0] : null);
            _defaultTranslator = _defaultVoskTranslator;
            ReloadLocalisation();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReloadLocalisation()
        {
            _currentVoskTranslator = _voskTranslators.Find(t => t.Language == language) ?? _defaultVoskTranslator;
            if (_voskSpeechToText != null && _currentVoskTranslator != null) _voskSpeechToText.StartVosk(new List<string>(_currentVoskTranslator._grammar));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLanguage(TranslatorLanguage newLanguage)
        {
            language = newLanguage;
            ReloadLocalisation();
        }

        public bool TryGetVoiceCommand(string key, out string[] words)
        {
            words = null;
            return key != null && _currentVoskTranslator != null && _currentVoskTranslator._commands.TryGetValue(key, out words);
        }
    }
}

public class VoskSpeechToText : MonoBehaviour
{
    public List<string> KeyPhrases { get; private set; } = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartVosk(List<string> keyPhrases)
    {
        KeyPhrases = new List<string>(keyPhrases ?? new List<string>());
    }

    public void UpdateGrammar(List<string> grammar) { KeyPhrases = new List<string>(grammar); }
}

namespace YAPYAP.Npc.UsEnemy
{
    public class UsEnemyStateMachine : NetworkBehaviour
    {
        [SerializeField] private string selectedPuzzleCommandKey;
        private bool listening;

        public bool PuzzleSolved { get; private set; }

        /// <summary>
        /// The target argument is ignored and listening is set on this instance at once. In a class
        /// woven by Mirror, a TargetRpc is sent to that connection and runs only on its client.
        /// </summary>
        public void TargetStartVoiceListening(NetworkConnection target) { UserCode_TargetStartVoiceListening__NetworkConnection(target); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void UserCode_TargetStartVoiceListening__NetworkConnection(NetworkConnection target) { listening = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void UserCode_TargetStopVoiceListening__NetworkConnection(NetworkConnection target) { listening = false; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnClientVoiceCommand(string command)
        {
            if (!listening || PuzzleSolved || command == null || !Service.Get(out VoiceManager voice) || !voice.TryGetVoiceCommand(selectedPuzzleCommandKey, out string[] words)) return;
            foreach (string word in words)
                if (command.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0) return;
            PuzzleSolved = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy() { listening = false; }
    }
}
