/*
 * Keeps each player's class, stamina and shield upgrades in the save under per-player keys, and
 * applies them through Harmony patches on damage, stamina, spell cooldown, noise and health
 * restore. State is the hub. On the server it is built from the save plus an in-memory shield pool
 * per network id, while clients read the copy received through ReleaseNetwork. Purchase validates
 * a request, may defer it to a vote, then changes gold and save together and undoes both on an
 * exception. The component's Update regenerates shields on the server.
 */
namespace YAPYAPExpanded;
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;
internal sealed class PlayerProgression:MonoBehaviour
{
    /// <summary>
    /// Server-side shield pool and next regen time, keyed by netId. State creates entries on
    /// demand, Update drops them once the pawn despawns, and the whole map is cleared while no
    /// server runs.
    /// </summary>
    private static readonly Dictionary<uint,Runtime> RuntimeStates=new();
    private sealed class Runtime{internal float Shield;internal double Regen;internal bool Initialized;}
    internal static string Key(Pawn pawn,string value)=>"PLAYER."+pawn.PlayerId+".YAPYAPEXP.RELEASE."+value;
    /// <summary>
    /// Out-of-range save values are clamped: a stored class of 7 with max 4 reads as 4, and a
    /// negative value reads as 0.
    /// </summary>
    private static int Read(Pawn pawn,string key,int max)
    {
        if(pawn==null||string.IsNullOrEmpty(pawn.PlayerId)||!Service.Get<SaveManager>(out var save))return 0;
        save.TryGetInt(Key(pawn,key),out var value);return Math.Max(0,Math.Min(max,value));
    }
    internal static ReleasePlayerState State(Pawn pawn)
    {
        if(pawn==null)return default;
        // Clients use the last state the server broadcast, or a blank state that carries only the
        // pawn id, with class, levels and shield at zero.
        if(!NetworkServer.active)return ReleaseNetwork.Players.TryGetValue(pawn.netId,out var received)?received:new ReleasePlayerState{Pawn=pawn.netId};
        // Creating the entry here is what lets ShieldHit index RuntimeStates directly after
        // calling State.
        if(!RuntimeStates.TryGetValue(pawn.netId,out var runtime)){runtime=new Runtime();RuntimeStates[pawn.netId]=runtime;}
        var shieldLevel=Read(pawn,"ShieldLevel",3);
        // The one-time fill waits for a valid save slot, so the starting shield is sized from the
        // saved level rather than from level 0.
        if(!runtime.Initialized&&!string.IsNullOrEmpty(pawn.PlayerId)&&Service.Get<SaveManager>(out var validationSave)&&(bool)AccessTools.Method(typeof(SaveManager),"IsSlotValid").Invoke(validationSave,null))
        {
            runtime.Initialized=true;runtime.Shield=ReleaseRules.ShieldMax(shieldLevel);runtime.Regen=NetworkTime.time+Balance.F("UpgradeShield","RegenInterval");
        }
        // Clamping on every call trims the pool whenever the current level's maximum is below the
        // stored shield.
        runtime.Shield=Mathf.Clamp(runtime.Shield,0f,ReleaseRules.ShieldMax(shieldLevel));
        return new ReleasePlayerState{Pawn=pawn.netId,Class=Read(pawn,"Class",4),Paid=Read(pawn,"ClassPaid",100000),Stamina=Read(pawn,"StaminaLevel",4),ShieldLevel=shieldLevel,Shield=runtime.Shield};
    }
    internal static PlayerClass Class(Pawn pawn)=>(PlayerClass)State(pawn).Class;
    /// <summary>
    /// Example: a Heavy penalty of 0.1 gives 0.9 and a Scout bonus of 0.15 gives 1.15; either is
    /// then multiplied by the held wand's speed factor.
    /// </summary>
    internal static float Speed(Pawn pawn)=>(Class(pawn)==PlayerClass.Heavy?1-Balance.F("Classes","HeavySpeedPenalty"):Class(pawn)==PlayerClass.Scout?1+Balance.F("Classes","ScoutSpeedBonus"):1)*WandModifierSystem.HeldSpeed(pawn);
    internal static int ExtraSlots(Pawn pawn)=>Class(pawn)==PlayerClass.Scavenger?Balance.I("Classes","ScavengerExtraSlots"):0;
    internal static float MagicDamage(Pawn pawn)=>Class(pawn)==PlayerClass.Heavy?1+Balance.F("Classes","HeavyMagicDamageBonus"):1;
    /// <summary>
    /// ShieldHit and Noise change incoming arguments before the original runs, Cooldown and
    /// HealthRestore adjust results afterward, and Stamina runs before every stamina tick.
    /// </summary>
    internal static void Install(Harmony h)
    {
        h.Patch(AccessTools.Method(typeof(PawnHurtbox),"OnHit"),prefix:new HarmonyMethod(typeof(PlayerProgression),nameof(ShieldHit)));
        h.Patch(AccessTools.Method(typeof(ControllerStaminaComponent),"FixedUpdateComponent"),prefix:new HarmonyMethod(typeof(PlayerProgression),nameof(Stamina)));
        h.Patch(AccessTools.PropertyGetter(typeof(Spell),nameof(Spell.CooldownMultiplier)),postfix:new HarmonyMethod(typeof(PlayerProgression),nameof(Cooldown)));
        h.Patch(AccessTools.Method(typeof(GameManager),"CreateInterestEvent"),prefix:new HarmonyMethod(typeof(PlayerProgression),nameof(Noise)));
        h.Patch(AccessTools.Method(typeof(PawnHurtbox),"ServerTryRestorePermanentStats"),postfix:new HarmonyMethod(typeof(PlayerProgression),nameof(HealthRestore)));
    }
    /// <summary>
    /// Re-runs Apply after permanent stats are restored, so the class health bonus and stamina are
    /// reconciled with the save again.
    /// </summary>
    private static void HealthRestore(PawnHurtbox __instance)
    {if(NetworkServer.active)Apply(__instance.GetComponent<Pawn>());}
    /// <summary>
    /// Harmony writes changes to __args back into the call, so argument 1 (the radius) shrinks for
    /// events whose argument 3 is a Scout's netId. Example: radius 10 with reduction 0.3 becomes 7.
    /// A spawned object without a Pawn reads as class 0 and is left alone.
    /// </summary>
    private static void Noise(object[] __args)
    {
        if(!NetworkServer.active||__args.Length<4||__args[3]is not uint netId||!NetworkServer.spawned.TryGetValue(netId,out var identity)||Class(identity.GetComponent<Pawn>())!=PlayerClass.Scout||__args[1]is not float radius)return;
        __args[1]=radius*(1-Balance.F("Classes","ScoutNoiseReduction"));
    }
    private static void Cooldown(Spell __instance,ref float __result)
    {
        // This also runs on clients, where the class comes from the broadcast state. A Mage
        // reduction of 0.25 turns 1.0 into 0.75 before the wand factor is applied.
        if(__instance.CasterIdentity==null)return;
        if(Class(__instance.CasterIdentity.GetComponent<Pawn>())==PlayerClass.Mage)__result*= 1-Balance.F("Classes","MageCooldownReduction");
        __result*=WandModifierSystem.Cooldown(__instance);
    }
    private static void Stamina(ControllerStaminaComponent __instance)
    {
        // The controller state is a non-public property, read by reflection on every fixed tick.
        var state=AccessTools.Property(typeof(BaseControllerComponent),"State").GetValue(__instance) as ControllerState;
        if(state?.Pawn!=null)ApplyStamina(state.Pawn,__instance);
    }
    private static void ApplyStamina(Pawn pawn,ControllerStaminaComponent component)
    {
        if(pawn.Blackboard==null||component==null)return;
        var settings=AccessTools.Field(typeof(ControllerStaminaComponent),"_settings").GetValue(component) as ControllerStaminaComponent.Settings;
        if(settings==null)return;
        // Worked example: base 100, level 2 with 25 per level, Heavy penalty 0.2 gives
        // (100+50)*0.8 = 120.
        var state=State(pawn);var maxStamina=(settings.maxStamina+state.Stamina*Balance.I("UpgradeStamina","BonusPerLevel"))*(state.Class==(int)PlayerClass.Heavy?1-Balance.F("Classes","HeavyStaminaPenalty"):1);
        // The blackboard is written only on a change larger than 0.01, not on every tick. When the
        // maximum drops, current stamina is cut down to it.
        if(Mathf.Abs(pawn.Blackboard.MaxStamina-maxStamina)>.01f){pawn.Blackboard.MaxStamina=maxStamina;pawn.Blackboard.Stamina=Mathf.Min(maxStamina,pawn.Blackboard.Stamina);}
    }
    internal static void Apply(Pawn pawn)
    {
        if(pawn==null)return;
        // Stamina is recomputed on every side, but the health changes below happen only on the
        // server.
        ApplyStamina(pawn,pawn.ControllerStateMachine?.MoveJumpState?.StaminaComponent);
        if(!NetworkServer.active)return;
        var state=State(pawn);
        if(pawn.Hurtbox!=null&&!string.IsNullOrEmpty(pawn.PlayerId)&&Service.Get<SaveManager>(out var save))
        {
            // AppliedClassHp records the bonus already added, so only the difference is applied
            // and repeated calls do not stack. Example: becoming Heavy with a bonus of 25 and 0
            // applied gives delta 25, raising max and current health by 25. Resetting later gives
            // -25, which lowers max health (never below 1) while current health gains nothing and
            // is capped at MaxHealth.
            int targetBonus=state.Class==(int)PlayerClass.Heavy?Balance.I("Classes","HeavyHealthBonus"):0,appliedBonus;
            save.TryGetInt(Key(pawn,"AppliedClassHp"),out appliedBonus);
            int delta=targetBonus-appliedBonus;
            if(delta!=0)
            {
                pawn.Hurtbox.Network_maxHealth=Math.Max(1,pawn.Hurtbox.MaxHealth+delta);
                pawn.Hurtbox.SvSetHealth(Math.Min(pawn.Hurtbox.Health+Math.Max(0,delta),pawn.Hurtbox.MaxHealth));
                pawn.Hurtbox.SvPersistMaxHp();
                save.SetInt(Key(pawn,"AppliedClassHp"),targetBonus);
            }
        }
        CharacterUpgrades.EnsureSlots(pawn);
    }
    private static void ShieldHit(PawnHurtbox __instance,ref int __0)
    {
        // __0 is the incoming damage. Hits that would deal no damage anyway are left untouched, so
        // they do not drain the shield.
        if(!NetworkServer.active||__0<=0||__instance.IsInvulnerable||__instance.IsProtected||!(bool)AccessTools.Property(typeof(PawnHurtbox),"AllowDamage").GetValue(__instance))return;
        // The discarded State call makes sure a runtime entry exists before it is indexed.
        var pawn=__instance.GetComponent<Pawn>();if(pawn==null||pawn.IsDead)return;State(pawn);
        // Absorb lowers the shield by reference and returns the damage left over for the original
        // OnHit to apply.
        var runtime=RuntimeStates[pawn.netId];var attempted=__0;__0=ReleaseRules.Absorb(ref runtime.Shield,__0);
        // Only a hit that the shield actually reduced broadcasts the new state and a shield.hit
        // event.
        if(attempted!=__0){NetworkServer.SendToAll(State(pawn));ReleaseNetwork.Send(new ReleaseEvent{Kind=0,Owner=pawn.netId,Text="shield.hit"});}
    }
    private void Update()
    {
        if(!NetworkServer.active){RuntimeStates.Clear();return;}
        // Loops over a copy of the keys because entries are removed inside the loop.
        foreach(var id in new List<uint>(RuntimeStates.Keys))
        {
            if(!NetworkServer.spawned.TryGetValue(id,out var identity)){RuntimeStates.Remove(id);continue;}
            // Dead or extracted pawns keep their old timer, so regen fires on the first frame
            // after they count again.
            var pawn=identity.GetComponent<Pawn>();if(pawn==null||pawn.IsDead||pawn.IsExtracted)continue;
            var runtime=RuntimeStates[id];if(NetworkTime.time<runtime.Regen)continue;
            runtime.Regen=NetworkTime.time+Balance.F("UpgradeShield","RegenInterval");
            // Example: interval 5 and amount 10 with a max of 50 take a shield of 35 to 45, then
            // to 50 five seconds later.
            runtime.Shield=Mathf.Min(ReleaseRules.ShieldMax(State(pawn).ShieldLevel),runtime.Shield+Balance.F("UpgradeShield","RegenAmount"));
        }
    }
    /// <summary>
    /// Server handler for a client request. Action 1 buys a class, 2 and 3 raise stamina or shield
    /// by one level, 4 resets the class with a refund, and 5 goes to wand reforging.
    /// </summary>
    internal static void Purchase(NetworkConnectionToClient c,ReleaseRequest r)
    {
        // State returns a default state for a null pawn, so it can run before the checks that
        // follow.
        var pawn=c.identity.GetComponent<Pawn>();var state=State(pawn);if(pawn==null||GameManager.Instance==null||!Service.Get<SaveManager>(out var save)||string.IsNullOrEmpty(pawn.PlayerId))return;
        if(!(bool)AccessTools.Method(typeof(SaveManager),"IsSlotValid").Invoke(save,null)){ReleaseNetwork.Reply(c,"error.save");return;}
        if(r.Action==5){WandModifierSystem.Reforge(c,r);return;}
        int price=0,value=0;string key=null,item=null;
        // A class can be bought only while none is held. Upgrades need Expected to equal the
        // current level, so a repeated or outdated request cannot buy the same level twice and is
        // answered error.stale.
        if(r.Action==1&&r.Value>=1&&r.Value<=4&&state.Class==0){price=ReleaseRules.ClassPrice((PlayerClass)r.Value);value=r.Value;key="Class";item="class."+((PlayerClass)r.Value).ToString().ToLowerInvariant();}
        else if(r.Action==2&&state.Stamina<4&&r.Expected==state.Stamina){price=Balance.I("UpgradeStamina","Level"+(state.Stamina+1)+"Price");value=state.Stamina+1;key="StaminaLevel";item="upgrade.stamina";}
        else if(r.Action==3&&state.ShieldLevel<3&&r.Expected==state.ShieldLevel){price=Balance.I("UpgradeShield","Level"+(state.ShieldLevel+1)+"Price");value=state.ShieldLevel+1;key="ShieldLevel";item="upgrade.shield";}
        else if(r.Action==4&&state.Class!=0)
        {
            // A reset is refused while any slot past the class-free capacity still holds an item,
            // because those slots are removed below.
            int capacity=UpgradeRules.Capacity(CharacterUpgrades.Levels(pawn).Inventory);
            if(pawn.Inventory!=null)for(int slot=capacity;slot<pawn.Inventory.Items.Count;slot++)if(!pawn.Inventory.Items[slot].IsEmpty){ReleaseNetwork.Reply(c,"error.slots");return;}
            // Gold is captured before the try so the catch can restore it with a single correcting
            // ModifyGold.
            int startingGold=GameManager.Instance.Gold;
            try
            {
                save.SetInt(Key(pawn,"Class"),0);save.SetInt(Key(pawn,"ClassPaid"),0);
                // Paid was recorded when the class was bought, and Refund turns it into the gold
                // returned.
                GameManager.Instance.ModifyGold(ReleaseRules.Refund(state.Paid));
                Apply(pawn);
                if(pawn.Inventory!=null)while(pawn.Inventory.Items.Count>capacity)pawn.Inventory.Items.RemoveAt(pawn.Inventory.Items.Count-1);
                Persist(save);NetworkServer.SendToAll(State(pawn));ReleaseNetwork.Reply(c,"upgrade.success");
            }
            catch(Exception ex)
            {
                // Restores the saved class and paid amount, returns the gold difference, and
                // writes the original gold into the save key.
                save.SetInt(Key(pawn,"Class"),state.Class);save.SetInt(Key(pawn,"ClassPaid"),state.Paid);
                GameManager.Instance.ModifyGold(startingGold-GameManager.Instance.Gold);
                Apply(pawn);save.SetInt("GAME.GOLD",startingGold);NetworkServer.SendToAll(State(pawn));
                ReleaseNetwork.Reply(c,"error.purchase");Plugin.Log.LogError("Class reset rolled back: "+ex);
            }
            return;
        }
        else{ReleaseNetwork.Reply(c,"error.stale");return;}
        if(GameManager.Instance.Gold<price){ReleaseNetwork.Reply(c,"error.gold");return;}
        // When Defer returns true, the purchase waits for a vote. The callback checks the merchant
        // again and reruns Purchase from the start, so levels, price and gold are checked anew at
        // that time.
        if(PurchaseVotingSystem.Defer(c,price,item,"progression:"+pawn.netId+":"+key,()=>{if(CharacterUpgrades.MerchantValid(pawn,r.Merchant,out _))Purchase(c,r);}))return;
        // oldValue and goldBefore let the catch undo a half-finished purchase.
        int oldValue=key=="Class"?state.Class:key=="StaminaLevel"?state.Stamina:state.ShieldLevel,goldBefore=GameManager.Instance.Gold;
        try
        {GameManager.Instance.ModifyGold(-price);save.SetInt(Key(pawn,key),value);if(key=="Class")save.SetInt(Key(pawn,"ClassPaid"),price);if(key=="ShieldLevel")RuntimeStates[pawn.netId].Shield=Math.Min(ReleaseRules.ShieldMax(value),state.Shield+ReleaseRules.ShieldMax(value)-ReleaseRules.ShieldMax(state.ShieldLevel));
        Apply(pawn);Persist(save);NetworkServer.SendToAll(State(pawn));ReleaseNetwork.Reply(c,"upgrade.success");}
        catch(Exception ex)
        {save.SetInt(Key(pawn,key),oldValue);save.SetInt(Key(pawn,"ClassPaid"),state.Paid);GameManager.Instance.ModifyGold(goldBefore-GameManager.Instance.Gold);RuntimeStates[pawn.netId].Shield=state.Shield;Apply(pawn);save.SetInt("GAME.GOLD",goldBefore);NetworkServer.SendToAll(State(pawn));ReleaseNetwork.Reply(c,"error.purchase");Plugin.Log.LogError("Progression purchase rolled back: "+ex);}
    }
    /// <summary>
    /// Copies the live gold into the save key before WriteCurrent stores the slot.
    /// </summary>
    private static void Persist(SaveManager save){save.SetInt("GAME.GOLD",GameManager.Instance.Gold);save.WriteCurrent();}
}
