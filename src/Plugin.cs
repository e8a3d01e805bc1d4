/*
 * Starts the mod. Awake migrates the config, then runs each subsystem's settings and Harmony
 * install under labelled StartupGuard.Run calls, and adds the subsystems' components to the
 * plugin's own object. Most patches share one Harmony instance, while CharacterUpgrades and
 * SpellRuntime each get their own id. Update ticks wand registration and persistence every frame,
 * and OnDestroy releases static state held by several systems.
 */
namespace YAPYAPExpanded;
using BepInEx;using BepInEx.Logging;using HarmonyLib;using UnityEngine;
[BepInPlugin("com.yapyapexpanded.mod","YAPYAP Expanded 1.0.0","1.0.0")]
public sealed class Plugin:BaseUnityPlugin{internal static ManualLogSource Log;
    private void Awake(){Log=Logger;Log.LogInfo("YAPYAP Expanded 1.0.0 release; gradual night-based monster counts, tiers and rarity; native NPC lifecycle and Buto fog. Multiplayer testing remains incomplete. Please report issues.");
        // A failed migration returns before anything else is installed, which leaves the existing
        // config as it was and the mod inactive.
        try{ConfigIdentityMigration.Install(Config);}
        catch(System.Exception ex){Log.LogError("Expanded config migration failed; startup stopped to preserve existing settings: "+ex.Message);return;}
        StartupGuard.Run("BalanceConfig",()=>BalanceConfig.Install(Config));
        StartupGuard.Run("ItemPriceSettings",()=>ItemPriceSettings.Install(Config));StartupGuard.Run("UniverseTrailSettings",()=>UniverseTrailSettings.Install(Config));
        StartupGuard.Run("PortalViewSettings",()=>PortalViewSettings.Install(Config));StartupGuard.Run("SpellVfx",()=>SpellVfx.Install(Config));
        StartupGuard.Run("BalanceSync",()=>BalanceSync.Install());gameObject.AddComponent<BalanceSync>();
        StartupGuard.Run("Approved staff assets",AssetLoader.Load);StartupGuard.Run("Staff icons",InventoryAppearance.Initialize);
        // Every Install below that is passed this instance shares its patch id; only
        // CharacterUpgrades and SpellRuntime are handed separate Harmony objects.
        var harmony=new Harmony("com.yapyapexpanded.mod.v0130");
        StartupGuard.Run("ModLocalization",()=>ModLocalization.Install(Config,harmony));
        StartupGuard.Run("Staff item localization",()=>CustomWandIdentity.Install(harmony));
        gameObject.AddComponent<ModLocalization>();
        StartupGuard.Run("ModMenuInput",()=>ModMenuInput.Install(Config));
        StartupGuard.Run("Duplicate controller filter",()=>ControllerDeviceFilter.Install(Config));StartupGuard.Run("Native input audit",()=>NativeInputAudit.Configure(Config));
        StartupGuard.Run("PortalDiagnostics",()=>PortalDiagnostics.Install(Config));
        gameObject.AddComponent<ModMenuInput>();gameObject.AddComponent<NativeControllerHintRefresh>();gameObject.AddComponent<NativeInputAudit>();StartupGuard.Run("VanillaSpellExpansion",()=>VanillaSpellExpansion.Install(harmony));gameObject.AddComponent<SlipperySurface>();StartupGuard.Run("Voice vocabulary",()=>VoiceVocabularyPatcher.Install(harmony));
        StartupGuard.Run("WorldContextPatcher",()=>WorldContextPatcher.Install(harmony));StartupGuard.Run("InventoryPersistencePatcher",()=>InventoryPersistencePatcher.Install(harmony));
        // All of these static installs finish inside Awake, before the components on the next line
        // are added, so the patches are in place before any component's first Update runs.
        StartupGuard.Run("CustomSpellPatcher",()=>CustomSpellPatcher.Install(harmony));StartupGuard.Run("Custom cast diagnostics",()=>CustomCastDiagnostics.Install(harmony));StartupGuard.Run("Native custom wand persistence",NativeWandPersistence.Install);StartupGuard.Run("SpawnDirector",()=>SpawnDirector.Install());StartupGuard.Run("ScaleBoostScore",()=>ScaleBoostScore.Install());StartupGuard.Run("ShopEconomy",()=>ShopEconomy.Install());StartupGuard.Run("WandLootBalance",()=>WandLootBalance.Install());StartupGuard.Run("CharacterUpgrades",()=>CharacterUpgrades.Install(new Harmony("com.yapyapexpanded.mod.upgrades.v0130")));gameObject.AddComponent<CharacterUpgrades>();StartupGuard.Run("ReleaseNetwork",()=>ReleaseNetwork.Install(harmony));StartupGuard.Run("PlayerProgression",()=>PlayerProgression.Install(harmony));StartupGuard.Run("WandModifierSystem",()=>WandModifierSystem.Install(harmony));StartupGuard.Run("PurchaseVotingSystem",()=>PurchaseVotingSystem.Install(harmony));StartupGuard.Run("AnchorSystem",()=>AnchorSystem.Install(harmony));StartupGuard.Run("LocalGravitySystem",()=>LocalGravitySystem.Install(harmony));StartupGuard.Run("PortalSystem",()=>PortalSystem.Install(harmony));StartupGuard.Run("TransformationSystem",()=>TransformationSystem.Install(harmony));StartupGuard.Run("NightModifierSystem",()=>NightModifierSystem.Install(harmony));StartupGuard.Run("NativeSpellTuning",()=>NativeSpellTuning.Install(harmony));StartupGuard.Run("NativeBookIntegration",()=>NativeBookIntegration.Install(harmony));StartupGuard.Run("Spell mechanics",()=>SpellRuntime.Install(new Harmony("com.yapyapexpanded.mod.spec2")));
        // These components run per-frame work from the plugin's object; for example,
        // PlayerProgression's Update regenerates shields.
        gameObject.AddComponent<ReleaseNetwork>();gameObject.AddComponent<PlayerProgression>();gameObject.AddComponent<WandModifierSystem>();gameObject.AddComponent<PurchaseVotingSystem>();gameObject.AddComponent<AnchorSystem>();gameObject.AddComponent<LocalGravitySystem>();gameObject.AddComponent<PortalSystem>();gameObject.AddComponent<TransformationSystem>();gameObject.AddComponent<NightModifierSystem>();gameObject.AddComponent<NightAnnouncement>();gameObject.AddComponent<SpellRuntime>();gameObject.AddComponent<SpellStatusHud>();
        // The four wand inventory patch classes go through PatchClassSafe, so one failing class is
        // logged and the others still apply.
        gameObject.AddComponent<ExpandedUI>();gameObject.AddComponent<ContextHints>();gameObject.AddComponent<ReleaseHUD>();PatchClassSafe(harmony,typeof(ModWandEnteredInventoryPatch));PatchClassSafe(harmony,typeof(ModWandExitedInventoryPatch));PatchClassSafe(harmony,typeof(ModWandPickedUpPatch));PatchClassSafe(harmony,typeof(ModWandDroppedPatch));
        Log.LogInfo("YAPYAP Expanded 1.0.0: F4 / D-pad Up + Cross(A) = merchant categories; grimoire uses native interaction only.");}
    /// <summary>
    /// Patches one attributed class and logs the result. An exception is logged rather than
    /// rethrown, so Awake carries on.
    /// </summary>
    private static void PatchClassSafe(Harmony harmony,System.Type patchType)
    {
        try
        {
            harmony.CreateClassProcessor(patchType).Patch();
            Log.LogInfo("Harmony patch active: "+patchType.Name);
        }
        catch(System.Exception ex)
        {
            Log.LogError("Harmony patch failed for "+patchType.Name+": "+ex);
        }
    }
    /// <summary>
    /// Runs every frame for the plugin's whole lifetime.
    /// </summary>
    private void Update(){NetworkWandRegistry.UpdateRegistrationState();WandPersistence.Update();}
    /// <summary>
    /// Frees static caches and assets that would otherwise outlive the plugin object.
    /// </summary>
    private void OnDestroy(){ControllerDeviceFilter.Clear();NativeBookIntegration.Clear();NativeWandPersistence.Clear();RealityVisualAssets.Release();SpellVfx.Release();SpellUiSkin.Release();}
}
