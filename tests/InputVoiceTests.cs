/*
 * Tests the mod's hooks into the game's input and voice systems. Small scenes built by
 * `InputScene` and `Voice` supply a `PlayerInput` with one Interact action and a voice manager
 * with English and Russian translators. The controller tests press virtual gamepads and then check
 * which device stays paired and which log lines appear. The voice tests check that incantations
 * join the command table and the recogniser grammar and are dropped when native commands clash.
 * They also check that an NPC puzzle accepts a partial transcript and that the grimoire gains
 * pages for the staff the host holds.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class InputVoiceTests : PluginTest
{
    /// <summary>The game's input manager with its PlayerInput (an Interact action on the pad's south button), UI manager and event system.</summary>
    static GameObject InputScene()
    {
        // Builds a minimal action asset with a single "Player" map and an Interact action on the
        // south button.
        var asset = ScriptableObject.CreateInstance<InputActionAsset>();
        asset.actionMaps.Add(new InputActionMap("Player"));
        asset.actionMaps[0].actions.Add(new InputAction("Interact", "<Gamepad>/buttonSouth"));
        // The input manager, UI manager and event system share one object with the `PlayerInput`.
        var manager = new GameObject("InputManager", typeof(PlayerInput), typeof(InputManager), typeof(UIManager), typeof(EventSystem));
        manager.GetComponent<PlayerInput>().actions = asset;
        return manager;
    }

    [Fact]
    public void DualSenseHandoverIsDroppedBesideItsXInputTwinWhileHintsRefreshAndTheAuditLogs()
    {
        var manager = InputScene();
        var player = manager.GetComponent<PlayerInput>();
        var xinput = Gamepad.Add("XInputControllerWindows");
        var dualSense = Gamepad.Add("DualSenseGamepadHID");
        // Presses both pads' south buttons in the same frame, then releases both, with 0.05 s
        // after each step.
        void Press() { xinput.buttonSouth.Press(); dualSense.buttonSouth.Press(); Frames(.05f); xinput.buttonSouth.Release(); dualSense.buttonSouth.Release(); Frames(.05f); }

        Press();
        // The input mode is switched between the two presses, so the second press happens under
        // ControllerSteamDeck mode.
        manager.GetComponent<InputManager>().InputMode = InputMode.ControllerSteamDeck;
        Press();
        // Only the XInput pad remains paired; the DualSense's simultaneous press is dropped as a
        // handover.
        Assert.Same(xinput, player.devices.Single());
        // The log names the kept pad and the ignored one by device id and layout.
        Assert.Contains(Log, l => l.EndsWith("[DuplicateControllerFilter] preferred=" + xinput.deviceId + ":XInputControllerWindows ignoredHandover=" + dualSense.deviceId + ":DualSenseGamepadHID"));
        Assert.Contains(Log, l => l.EndsWith("[NativeControllerHintRefresh] native Gamepad UI refreshed for " + xinput.deviceId + ":XInputControllerWindows"));
        // The audit line reports an empty scheme and the XInput pad as the paired device.
        Assert.Contains(Log, l => l.Contains("[NativeInputAudit] scheme= paired=" + xinput.deviceId + ":XInputControllerWindows; available="));
        Assert.Contains(Log, l => l.EndsWith("[NativeInputAuditPrompt] action=Interact path=<Gamepad>/buttonSouth group= text=buttonSouth icon="));

        // The button is held down when `PlayerInput` is disabled, so the audit should log the
        // cancelled action as still held.
        xinput.buttonSouth.Press();
        Frames(.05f);
        player.enabled = false;
        Assert.Contains(Log, l => l.Contains("[NativeInputAuditHeldCancel] action=Interact control=/Gamepad/buttonSouth stillHeld=true"));
    }

    [Fact]
    public void DualSenseStillTakesOverWhenThePadsAreNotExactlyOneDualSenseAndOneXInput()
    {
        var player = InputScene().GetComponent<PlayerInput>();
        var xinput = Gamepad.Add("XInputControllerWindows");
        xinput.buttonSouth.Press();
        Frames(.05f);
        // A generic third pad means there is no longer exactly one DualSense and one XInput, so
        // the DualSense must be allowed to take over pairing.
        Gamepad.Add(); // a third pad beside the pair, so the pads are not exactly one DualSense and one XInput
        var dualSense = Gamepad.Add("DualSenseGamepadHID");
        dualSense.buttonSouth.Press();
        Frames(.05f);
        Assert.Same(dualSense, player.devices.Single());
    }

    /// <summary>The game's voice manager with its recogniser and an English and a Russian translator whose Vosk grammar
    /// holds the words the mod's incantations are made of.</summary>
    static VoiceManager Voice()
    {
        // FIREBALL is the only native command, spoken as the two words "FIRE BALL".
        var commands = new System.Collections.Generic.Dictionary<string, string[]> { ["FIREBALL"] = new[] { "FIRE", "BALL" } };
        // These words make up the mod's incantations and are added to the translator's word list.
        var words = "NIVA ALEA REA STASIS RINK BERG MULTI FORTIS CHANCE GRAVIS MUTO PORTA ANCHOR AERO VACUUM YUK FISH TELE ORBIT".Split(' ');
        var russianWords = "НИВА АЛЕА РЕА СТАЗИС КАТОК БЕРГ МУЛЬТИ ФОРТИС ШАНС ГРАВИС МУТО ПОРТА ЯКОРЬ АЭРО ВАКУУМ ФУ ФИШ ТЕЛЕ ОРБИТ".Split(' ');
        var voice = new GameObject("VoiceManager");
        // The Vosk recogniser sits on a child object, where the tests later find it with
        // `GetComponentInChildren`.
        new GameObject("Vosk", typeof(VoskSpeechToText)).transform.SetParent(voice.transform);
        var manager = voice.AddComponent<VoiceManager>();
        // The English translator is listed first, and the test later switches to Russian with
        // `SetLanguage`.
        manager.LoadLocalisationData(new[]
        {
            new Translator(TranslatorLanguage.English, null, commands, new[] { "FIRE", "BALL" }.Concat(words).ToArray()),
            new Translator(TranslatorLanguage.Russian, null, new System.Collections.Generic.Dictionary<string, string[]> { ["FIREBALL"] = new[] { "ОГОНЬ", "ШАР" } }, new[] { "ОГОНЬ", "ШАР" }.Concat(russianWords).ToArray())
        });
        return manager;
    }

    [Fact]
    public void IncantationsJoinTheGamesVocabularyAndTheRecognisersGrammar()
    {
        var voice = Voice();
        // Mod command keys are looked up like native ones and return the words of their
        // incantation.
        Assert.True(voice.TryGetVoiceCommand("YAPYAPEXP_FROSTBIND", out string[] frost));
        Assert.Equal(new[] { "NIVA", "STASIS" }, frost);
        Assert.True(voice.TryGetVoiceCommand("YAPYAPEXP_EXTRA_ORBIT", out string[] orbit));
        Assert.Equal(new[] { "TELE", "ORBIT" }, orbit);

        voice.SetLanguage(TranslatorLanguage.Russian);
        Assert.True(voice.TryGetVoiceCommand("YAPYAPEXP_PORTAL", out string[] portal));
        Assert.Equal(new[] { "РЕА", "ПОРТА" }, portal);
        // Once Russian is active, the grammar holds both the mod's phrase and the native Russian
        // words.
        var grammar = voice.GetComponentInChildren<VoskSpeechToText>().KeyPhrases;
        Assert.Contains("РЕА ПОРТА", grammar);
        Assert.Contains("ОГОНЬ", grammar);

        // New native commands that take every vowel leave no safe incantation: the mod's commands and grammar go too.
        var russian = (System.Collections.IDictionary)HarmonyLib.AccessTools.Field(typeof(Translator), "_commands").GetValue(HarmonyLib.AccessTools.Field(typeof(VoiceManager), "_currentVoskTranslator").GetValue(voice));
        // This adds five one-letter commands, VOWEL_А to VOWEL_У.
        foreach (char vowel in "АЕИОУ") russian["VOWEL_" + vowel] = new[] { vowel.ToString() };
        // After a reload, the mod's command and its grammar phrase must both be gone.
        voice.ReloadLocalisation();
        Assert.False(voice.TryGetVoiceCommand("YAPYAPEXP_PORTAL", out _));
        Assert.DoesNotContain("РЕА ПОРТА", voice.GetComponentInChildren<VoskSpeechToText>().KeyPhrases);
    }

    [Fact]
    public void NpcPuzzleAnswerIsAcceptedFromAPartialTranscriptOnceItHoldsTheWholeCommand()
    {
        // `Voice()` is called only to create the voice manager the puzzle relies on.
        Voice();
        var voice = Player.gameObject.AddComponent<PawnVoice>();
        var npc = new GameObject("UsEnemy", typeof(Mirror.NetworkIdentity), typeof(YAPYAP.Npc.UsEnemy.UsEnemyStateMachine)).GetComponent<YAPYAP.Npc.UsEnemy.UsEnemyStateMachine>();
        // The puzzle answer is set to the native FIREBALL command through a private field.
        typeof(YAPYAP.Npc.UsEnemy.UsEnemyStateMachine).GetField("selectedPuzzleCommandKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(npc, "FIREBALL");
        Mirror.NetworkServer.Spawn(npc.gameObject);
        npc.TargetStartVoiceListening(Player.connectionToClient);

        // "ball and fire" holds both words but in the wrong order, and is not accepted. The longer
        // transcript contains "fire" and then "ball", so it is accepted; the results imply the
        // words must appear in command order.
        voice.ReceivePartial("ball and fire");
        Assert.False(npc.PuzzleSolved);
        voice.ReceivePartial("ball and fire and a ball");
        Assert.True(npc.PuzzleSolved);
        Assert.Contains(Log, l => l.EndsWith("[NpcVoice] Complete native puzzle delivered from partial: FIREBALL"));
    }

    [Fact]
    public void GrimoireGetsPagesForTheModsSpellsAndOpensAtTheHeldStaffsSection()
    {
        Voice();
        // The inactive text object serves as the left-page template for the native page data.
        var sample = new GameObject("Page", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
        sample.SetActive(false);
        var native = ScriptableObject.CreateInstance<BookPageData>();
        native.LeftPagePrefab = sample;
        var book = new GameObject("Grimoire", typeof(Mirror.NetworkIdentity), typeof(GrimoireController)).GetComponent<GrimoireController>();
        // The grimoire starts with one native page in its private page list.
        typeof(BookController).GetField("_pageData", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(book, new System.Collections.Generic.List<BookPageData> { native });
        var staff = NetworkWandRegistry.SpawnServerAt(WandKind.Frost, Player.transform.position, Quaternion.identity, false);
        // The frost staff is put in the host's right hand, so the grimoire can find the staff's
        // section.
        Player.gameObject.AddComponent<PawnPropInteractions>().NetworkCurrentRightHandNetworkProp = staff.GetComponent<NetworkPuppetWandProp>();

        book.Initialize(Player.netIdentity);
        int section = book.CheckForWandPage();
        // Section 1 is expected, the first section after the single native page.
        Assert.Equal(1, section);
        book.OpenPage(section);
        var pages = book.GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t.name == "ExpandedPageText").Select(t => t.text).ToArray();
        // Each mod page starts with the spell's title in bold, followed by its incantation. The
        // frost bind page also ends with a line about its charges.
        Assert.Contains(pages, p => p.StartsWith("<b>Стазис</b>\n\nNIVA STASIS\n\n") && p.EndsWith("\n\nЗаряды: 1, один за 15 с"));
        Assert.Contains(pages, p => p.StartsWith("<b>Каток</b>\n\nNIVA RINK\n\n"));
    }
}
