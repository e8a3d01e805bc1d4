/*
 * Checks how the plug-in reads its settings when started without a host. An old config file is
 * taken over under the new GUID, and two old files stop the start. The Language setting picks
 * which table names a spell, and old visual quality values are lowered once. Each test edits or
 * writes the config file, then restarts so the next start reads it.
 */
using System.IO;
using BepInEx.Bootstrap;
using Mirror;
using UnityEngine;
using Xunit;
using YAPYAP;

namespace YAPYAPExpanded.Tests;

public class SettingsTests : PluginTest
{
    public SettingsTests() : base(host: false) { }

    [Fact]
    public void ALegacyConfigIsTakenOverUnderTheGuidAndTwoStopTheStart()
    {
        File.Delete(ConfigPath);
        string legacy = Path.Combine(ConfigFolder, "yapyap.yapyapexpanded.cfg");
        // The legacy file carries an old GUID header and a portal duration of 45.
        File.WriteAllText(legacy, "## Settings file was created by the plug-in v0.9\n## Plugin GUID: yapyap.yapyapexpanded\n\n[Portal]\n\nDuration = 45\n");
        Restart(host: false);
        // The legacy file is moved to the new name and its header rewritten, and the value 45
        // survives.
        Assert.False(File.Exists(legacy));
        Assert.Contains("## Plugin GUID: com.yapyapexpanded.mod", File.ReadAllText(ConfigPath));
        Assert.Equal(45, Balance.D("Portal", "Duration"));

        File.Delete(ConfigPath);
        File.WriteAllText(legacy, "[Portal]\nDuration = 45\n");
        string second = Path.Combine(ConfigFolder, "old.yapyapexpanded.cfg");
        File.WriteAllText(second, "[Portal]\nDuration = 50\n");
        // With two old files the start takes neither, writes no new config, and stops before
        // initializing.
        Restart(host: false);
        Assert.True(File.Exists(legacy) && File.Exists(second));
        Assert.False(File.Exists(ConfigPath));
        Assert.Contains(Log, l => l.Contains("startup stopped to preserve existing settings"));
        Assert.DoesNotContain(Log, l => l.Contains("Initialized"));
    }

    [Fact]
    public void TheLanguageSettingPicksTheTableForModSpellNamesWithRussianAndKeyFallbacks()
    {
        CfgFile.Edit(ConfigPath, ("Interface", "Language", "Russian"));
        Restart(host: false);
        // The game's own translator is set to English, so the Russian name can only come from the
        // mod's setting.
        new GameObject("Localisation").AddComponent<LocalisationManager>().SetTranslator(new Translator(TranslatorLanguage.English, null, null, null));
        Spell vacuum = new GameObject("Wand_Wind", typeof(VoiceSpell), typeof(NetworkIdentity)).GetComponentInChildren<ExtraSpell>();
        Frames(0.1f);
        Assert.Equal("Вакуум", vacuum.SpellName);

        // Switching to Auto in the running game takes effect within a frame and follows the game's
        // English.
        Chainloader.PluginInfos["com.yapyapexpanded.mod"].Instance.Config["Interface", "Language"].BoxedValue = "Auto";
        Frames(0.1f);
        Assert.Equal("Vacuum", vacuum.SpellName);
        try
        {
            // With the English entry removed, the name falls back to the Russian table; with both
            // removed it falls back to the key.
            Loc.Languages["en"].Remove("spell.vacuum.name");
            Assert.Equal("Вакуум", vacuum.SpellName);
            Loc.Languages["ru"].Remove("spell.vacuum.name");
            Assert.Equal("spell.vacuum.name", vacuum.SpellName);
        }
        finally { Loc.Languages["en"]["spell.vacuum.name"] = "Vacuum"; Loc.Languages["ru"]["spell.vacuum.name"] = "Вакуум"; }
    }

    [Fact]
    public void VisualSettingsAreReadFromTheConfigAndOldQualityDefaultsLoweredOnce()
    {
        // Revision 0 marks the old defaults, so the pixel budget and update rate are lowered on
        // start. The other values are left as written.
        CfgFile.Edit(ConfigPath, ("Visuals.Portal", "LightweightDefaultsRevision", "0"), ("Visuals.Portal", "MaximumRenderPixelsPerFrame", "524288"),
            ("Visuals.Portal", "NearUpdatesPerSecond", "120"), ("Visuals.Portal", "MaximumSlicedBodies", "3"), ("Visuals.Portal", "Resolution", "256"),
            ("Visuals.UniverseGalaxy", "Arms", "6"), ("Visuals.UniverseGalaxy", "InnerRadius", "0.1"), ("Visuals.Spells", "MaximumEffects", "8"));
        Restart(host: false);
        // 524288 is lowered to 262144, half of it, and 120 updates to 30.
        Assert.Equal((262144, 30, 3, 256), (PortalViewSettings.MaximumRenderPixelsPerFrame, PortalViewSettings.NearUpdatesPerSecond, PortalViewSettings.MaximumSlicedBodies, PortalViewSettings.Resolution));
        Assert.Equal((6, 0.1f, 8), (UniverseTrailSettings.Arms, UniverseTrailSettings.InnerRadius, SpellVfx.Maximum));
        // The lowered value and revision 1 are written back to the file.
        Assert.Equal(("1", "262144"), (CfgFile.Read(ConfigPath)[("Visuals.Portal", "LightweightDefaultsRevision")], CfgFile.Read(ConfigPath)[("Visuals.Portal", "MaximumRenderPixelsPerFrame")]));

        CfgFile.Edit(ConfigPath, ("Visuals.Portal", "MaximumRenderPixelsPerFrame", "524288"));
        // With the revision now 1, the raised value is kept, so the lowering happens only once.
        Restart(host: false);
        Assert.Equal(524288, PortalViewSettings.MaximumRenderPixelsPerFrame);
    }
}
