/*
 * Swaps a target hit by the Randomize spell on the server for a random different prefab taken from
 * the network manager's spawn prefabs. The target can be a player, an NPC or a loose physics prop.
 * Harmony prefixes installed by Install silence NPCs that are parked behind a prop, force the prop
 * a mimic helper picks, pass pit deaths on to the parked NPC and block selling replacements.
 * Shared state lives in three static dictionaries. Cast and Player create Change records, the
 * server Update ends them, and End restores the original and destroys spawned objects. Clients
 * mirror hiding through Send and Receive events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;
using Random = UnityEngine.Random;

namespace YAPYAPExpanded;

internal sealed class TransformationSystem : MonoBehaviour
{
    /// <summary>
    /// Asset ids stamped onto the invisible helper copies of spell prefabs. IsHelper and
    /// IsHelperAsset recognise them, and the client spawn handlers are registered under them.
    /// </summary>
    const uint MimicHelper = 1497713969u, ScoutHelper = 1497713970u;
    /// <summary>
    /// Keyed by the netId of the transformed original. An entry lives from Cast or Player until End
    /// removes it.
    /// </summary>
    static readonly Dictionary<uint, Change> Changes = new();
    /// <summary>
    /// Keyed by netId, and filled on the server and on clients alike. It stores the renderer and
    /// collider states that Unhide puts back.
    /// </summary>
    static readonly Dictionary<uint, Hidden> HiddenRoots = new();
    /// <summary>
    /// Maps a helper mimic spell to the prefab that ChooseProp forces it to spawn.
    /// </summary>
    static readonly Dictionary<Spell, GameObject> RequestedProps = new();

    /// <summary>
    /// &amp;&amp; binds tighter than ||. An NPC is suppressed when it has a Change with no Control
    /// spell, or when it is hidden. Only Cast's NPC-to-prop branch creates a Change without
    /// Control. On clients Changes stays empty, so only the hidden check applies there.
    /// </summary>
    internal static bool SuppressedNpc(NpcBehaviour npc) => npc != null &&
        (Changes.TryGetValue(npc.netId, out var change) && change.Control == null || HiddenRoots.ContainsKey(npc.netId));

    /// <summary>
    /// Prefix on NpcBehaviour Update, LateUpdate and FixedUpdate. Returning false skips the
    /// original method, which freezes a suppressed NPC.
    /// </summary>
    static bool TickNpc(NpcBehaviour __instance) => !SuppressedNpc(__instance);

    /// <summary>
    /// Reads the private _npcBehaviour field by reflection on every call. If the field is absent,
    /// the cast yields null, SuppressedNpc returns false and the hitbox spawns as normal.
    /// </summary>
    static bool AttackComponent(object __instance) =>
        !SuppressedNpc(__instance.GetType().GetField("_npcBehaviour",
            BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(__instance) as NpcBehaviour);

    /// <summary>
    /// Prefix on the hit callbacks. A hitbox with no owner, or whose owner is not suppressed, keeps
    /// its normal behaviour.
    /// </summary>
    static bool HitboxAttack(HitboxBase __instance)
    {
        if (__instance == null)
            return true;

        var owner = __instance.owner;
        return owner == null || !SuppressedNpc(owner.GetComponent<NpcBehaviour>());
    }

    /// <summary>
    /// The prefixes stop only new hitboxes and hit callbacks, so this scans every HitboxBase in the
    /// scene and destroys those the NPC already owns.
    /// </summary>
    static void CancelAttacks(NpcBehaviour npc)
    {
        foreach (var hitbox in UnityEngine.Object.FindObjectsByType<HitboxBase>(FindObjectsSortMode.None))
            if (hitbox.owner == npc.netIdentity)
                AccessTools.Method(typeof(HitboxBase), "DestroyHitbox").Invoke(hitbox, null);
    }

    /// <summary>
    /// Must run once before any Randomize cast. Each prefix below refers to a static method of this
    /// class by name.
    /// </summary>
    internal static void Install(Harmony h)
    {
        foreach (var name in new[] { "Update", "LateUpdate", "FixedUpdate" })
            h.Patch(AccessTools.Method(typeof(NpcBehaviour), name),
                prefix: new HarmonyMethod(typeof(TransformationSystem), nameof(TickNpc)));

        foreach (var type in new[] { typeof(StateNpcAttackComponent), typeof(StateNpcAttackOnTargetComponent) })
            h.Patch(AccessTools.Method(type, "SpawnHitbox"),
                prefix: new HarmonyMethod(typeof(TransformationSystem), nameof(AttackComponent)));

        foreach (var name in new[] { "OnPawnHit", "OnNpcHit", "OnPropHit", "OnRigidbodyHit" })
            h.Patch(AccessTools.Method(typeof(HitboxBase), name),
                prefix: new HarmonyMethod(typeof(TransformationSystem), nameof(HitboxAttack)));

        h.Patch(AccessTools.Method(typeof(MimicProp), "SpawnProp"),
            prefix: new HarmonyMethod(typeof(TransformationSystem), nameof(ChooseProp)));
        h.Patch(AccessTools.Method(typeof(NetworkPhysicsPropDestroy), "SvFallZoneDestroy"),
            prefix: new HarmonyMethod(typeof(TransformationSystem), nameof(Pit)));
        h.Patch(AccessTools.Method(typeof(Shop), "CanSellItem"),
            prefix: new HarmonyMethod(typeof(TransformationSystem), nameof(Sell)));
        h.Patch(AccessTools.Method(typeof(ScoutSpell), "OnSpellDeactivate"),
            prefix: new HarmonyMethod(typeof(TransformationSystem), nameof(HelperDeactivate)));
    }

    /// <summary>
    /// Only on the server, and only for a helper scout with no caster identity, the vanilla
    /// deactivation is run directly and the original method is skipped. Every other case falls
    /// through to the game's code.
    /// </summary>
    static bool HelperDeactivate(ScoutSpell __instance)
    {
        if (!NetworkServer.active || !IsHelper(__instance) || __instance.CasterIdentity != null)
            return true;

        SpellVanilla.Deactivate(__instance);
        return false;
    }

    /// <summary>
    /// Falls back to an empty list when no NetworkManager exists, so pools are simply empty.
    /// </summary>
    static IEnumerable<GameObject> Prefabs => NetworkManager.singleton?.spawnPrefabs ?? new List<GameObject>();

    /// <summary>
    /// Picks the first spawn prefab that holds a ScoutSpell (scout) or a MimicSpell anywhere in its
    /// children, inactive ones included.
    /// </summary>
    static GameObject Donor(bool scout) => Prefabs.FirstOrDefault(p =>
        p != null && (scout ? p.GetComponentInChildren<ScoutSpell>(true) != null
            : p.GetComponentInChildren<MimicSpell>(true) != null));

    /// <summary>
    /// Builds a local clone of the donor prefab that carries a working spell but is invisible, has
    /// no collision and does not move under physics. The server spawns it with NetworkServer.Spawn,
    /// and clients rebuild the same object through the handlers in RegisterClientAssets.
    /// </summary>
    static GameObject Helper(bool scout)
    {
        var donor = Donor(scout);
        if (donor == null)
            return null;

        var helper = UnityEngine.Object.Instantiate(donor);
        helper.name = "RandomizeNativeControl";
        // The private asset id is overwritten so that spawn messages carry the helper id rather
        // than the donor's, which routes clients to the custom handlers.
        AssetId.SetValue(helper.GetComponent<NetworkIdentity>(),
            scout ? ScoutHelper : MimicHelper);
        foreach (var renderer in helper.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;

        foreach (var collider in helper.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;

        foreach (var body in helper.GetComponentsInChildren<Rigidbody>(true))
        {
            body.isKinematic = true;
            body.useGravity = false;
        }

        foreach (var puppet in helper.GetComponentsInChildren<NetworkPuppetWandProp>(true))
            puppet.enabled = false;

        return helper;
    }

    /// <summary>
    /// Prefix on MimicProp.SpawnProp. When the owning spell is in RequestedProps, the candidate
    /// list is cut to the one prefab that Player chose.
    /// </summary>
    static void ChooseProp(MimicProp __instance)
    {
        var owner = AccessTools.Field(typeof(MimicProp), "_ownerSpell").GetValue(__instance) as Spell;
        if (owner != null && RequestedProps.TryGetValue(owner, out var chosen))
            AccessTools.Field(typeof(MimicProp), "mimicableProps").SetValue(__instance, new[] { chosen });
    }

    /// <summary>
    /// When a replacement prop hits a fall zone on the server, the parked NPC it stands for is
    /// killed through its own SvFallZoneDestroy. The original method still runs afterwards.
    /// </summary>
    static void Pit(NetworkPhysicsPropDestroy __instance)
    {
        if (!NetworkServer.active)
            return;

        var identity = __instance.GetComponentInParent<NetworkIdentity>();
        if (identity == null)
            return;

        foreach (var change in Changes.Values)
            if (change.Replacement != null &&
                change.Replacement.GetComponent<NetworkIdentity>()?.netId == identity.netId &&
                NetworkServer.spawned.TryGetValue(change.Original, out var original))
                original.GetComponent<NpcBehaviour>()?.SvFallZoneDestroy();
    }

    /// <summary>
    /// __1 is the second argument of CanSellItem. Any object that is currently a replacement
    /// reports false and skips the shop's own check.
    /// </summary>
    static bool Sell(Interactable __1, ref bool __result)
    {
        var id = __1?.GetComponentInParent<NetworkIdentity>();
        if (id == null)
            return true;

        if (Changes.Values.Any(c => c.Replacement != null && c.Replacement.GetComponent<NetworkIdentity>() == id))
        {
            __result = false;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Prefers the puppet prop's rigidbody, then one on the root, then any rigidbody in the
    /// children.
    /// </summary>
    static Rigidbody PropBody(GameObject root) =>
        root.GetComponent<NetworkPuppetProp>()?.Rigidbody
        ?? root.GetComponent<Rigidbody>()
        ?? root.GetComponentInChildren<Rigidbody>(true);

    /// <summary>
    /// Prefab filter for prop pools. The prefab must be networked, must not be a wand prop, must
    /// hold no NPC or pawn, must have a root rigidbody no heavier than MaximumPropMass, and must be
    /// a puppet prop or destroyable.
    /// </summary>
    static bool SafeProp(GameObject p)
    {
        if (p == null || p.GetComponent<NetworkIdentity>() == null ||
            p.GetComponent<NetworkPuppetWandProp>() != null || p.GetComponentInChildren<NpcBehaviour>(true) != null ||
            p.GetComponentInChildren<Pawn>(true) != null)
            return false;

        var body = p.GetComponent<Rigidbody>();
        return body != null && body.mass <= Balance.F("Randomize", "MaximumPropMass")
            && (p.GetComponent<NetworkPuppetProp>() != null
                || p.GetComponentInChildren<NetworkPhysicsPropDestroy>(true) != null);
    }

    /// <summary>
    /// Decides whether a hit world object may be randomized. Shop items and puppet props whose
    /// state is not HoldingFree are refused. The body must then be dynamic, within the mass limit
    /// and not part of a pawn.
    /// </summary>
    static bool WorldProp(NetworkIdentity id, Collider hit, out NetworkPuppetProp prop, out Rigidbody body)
    {
        prop = id.GetComponent<NetworkPuppetProp>();
        body = hit.attachedRigidbody ?? PropBody(id.gameObject);
        if (prop != null && (prop.IsShopItem || prop.CurrentState.state != PropState.HoldingFree))
            return false;

        return body != null && !body.isKinematic &&
            body.mass <= Balance.F("Randomize", "MaximumPropMass") &&
            body.GetComponentInParent<Pawn>() == null &&
            (prop != null || id.GetComponentInChildren<NetworkPhysicsPropDestroy>(true) != null);
    }

    /// <summary>
    /// Sorting by ordinal name makes the pool order independent of the spawnPrefabs order.
    /// controllable keeps only puppet-prop prefabs and is used for player targets.
    /// </summary>
    static GameObject[] Props(bool controllable = false) =>
        Prefabs.Where(p => SafeProp(p) && (!controllable || p.GetComponent<NetworkPuppetProp>() != null))
            .OrderBy(p => p.name, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// With control set, only NPCs whose state machine implements IPlayerControllableNpc qualify,
    /// which is the case for player targets.
    /// </summary>
    static GameObject[] Monsters(bool control) =>
        Prefabs.Where(p => p != null && p.GetComponent<NpcBehaviour>() is { } npc &&
            (!control || npc.stateMachine is IPlayerControllableNpc))
            .OrderBy(p => p.name, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Returns true only when a transformation was applied. A false return leaves the world
    /// unchanged.
    /// </summary>
    internal static bool Cast(Spell spell, SpellDefinition definition)
    {
        if (!SpellTargets.FirstHit(spell, definition.Range, out var hit))
            return false;

        var id = hit.collider.GetComponentInParent<NetworkIdentity>();
        // Rejects originals that are already transformed and objects that are currently
        // replacements, so changes never chain.
        if (id == null || Changes.ContainsKey(id.netId) ||
            Changes.Values.Any(c => c.Replacement != null && c.Replacement.GetComponent<NetworkIdentity>() == id))
            return false;

        var pawn = id.GetComponent<Pawn>();
        var npc = id.GetComponent<NpcBehaviour>();
        NetworkPuppetProp originalProp = null;
        Rigidbody originalBody = null;
        if (pawn == null && npc == null && !WorldProp(id, hit.collider, out originalProp, out originalBody))
            return false;

        if (pawn != null && (pawn.IsDead || pawn.IsExtracted || pawn.IsPolymorphed) ||
            npc != null && (npc.IsKilled || npc.IsPolymorphed))
            return false;

        // With MonsterProbability at 0.3, about three casts in ten try the monster pool first.
        var monster = Random.value < Balance.F("Randomize", "MonsterProbability");
        var pool = monster ? Monsters(pawn != null) : Props(pawn != null);
        // Drops prefabs with the target's own asset id so the target never turns into itself. If
        // that empties the pool, the other kind is tried once.
        pool = pool.Where(p => p.GetComponent<NetworkIdentity>().assetId != id.assetId).ToArray();
        if (pool.Length == 0)
        {
            monster = !monster;
            pool = (monster ? Monsters(pawn != null) : Props(pawn != null))
                .Where(p => p.GetComponent<NetworkIdentity>().assetId != id.assetId).ToArray();
        }

        if (pool.Length == 0)
            return false;

        var choice = pool[Random.Range(0, pool.Length)];
        if (pawn != null)
            return Player(pawn, choice, monster, definition.Duration);

        if (npc != null)
            LocalGravitySystem.ReleaseBody(npc.Rigidbody);

        // The replacement appears at the original's position and rotation.
        var replacement = GameManager.SpawnNetworkPrefab(choice.GetComponent<NetworkIdentity>(),
            id.transform.position, id.transform.rotation, false);
        if (replacement == null)
            return false;

        Sanitize(replacement, originalProp);
        // A prop replacement is forced dynamic so it drops and tumbles instead of hanging in
        // place.
        if (!monster)
        {
            var physics = PropBody(replacement);
            if (physics != null)
            {
                physics.isKinematic = false;
                physics.useGravity = true;
                physics.WakeUp();
            }
        }
        if (originalBody != null)
            LocalGravitySystem.ReleaseBody(originalBody);
        // Velocity comes from the prop's body or the root rigidbody, so a thrown bottle that
        // becomes a crate keeps flying.
        var source = originalBody ?? id.GetComponent<Rigidbody>();
        var replacementBody = PropBody(replacement);
        if (replacementBody != null && source != null && !replacementBody.isKinematic)
        {
            replacementBody.linearVelocity = source.linearVelocity;
            replacementBody.angularVelocity = source.angularVelocity;
        }
        // Only an NPC turned into a prop is kept, hidden and frozen, so that it can return later.
        // An NPC turned into a monster and any prop target are destroyed for good.
        if (npc != null && !monster)
        {
            // An NPC's change lasts NpcPropDuration rather than the spell's duration. The current
            // AI and kinematic flags are saved for EndState.
            var change = new Change
            {
                Original = id.netId,
                Replacement = replacement,
                Until = NetworkTime.time + Balance.F("Randomize", "NpcPropDuration"),
                Start = id.transform.position,
                Kinematic = npc.IsKinematic,
                AIEnabled = npc.stateMachine is null || npc.stateMachine.enabled
            };
            Changes[id.netId] = change;
            CancelAttacks(npc);
            npc.PauseNavigation();
            npc.IsPolymorphed = true;
            if (npc.stateMachine is not null)
                npc.stateMachine.enabled = false;

            if (npc.Rigidbody != null)
                npc.Rigidbody.isKinematic = true;

            foreach (var destroy in replacement.GetComponentsInChildren<NetworkPhysicsPropDestroy>(true))
                destroy.invincible = true;

            // Send tells clients to hide the NPC through Receive. Hide applies the same on the
            // server.
            Send(change, false);
            Hide(id.netId, change.Until);
        }
        else
        {
            PortalSlices.ReleaseRoot(id.gameObject);
            NetworkServer.Destroy(id.gameObject);
        }

        return true;
    }

    /// <summary>
    /// Strips rewards from a replacement: it no longer counts towards tasks, carries no value or
    /// shop reward, and gives no kill score. The reflective field writes skip silently if a field
    /// is missing.
    /// </summary>
    static void Sanitize(GameObject replacement, NetworkPuppetProp originalProp)
    {
        foreach (var destroy in replacement.GetComponentsInChildren<NetworkPhysicsPropDestroy>(true))
            destroy.CountTowardsTasks = false;

        foreach (var value in replacement.GetComponentsInChildren<ValuableObject>(true))
            value.SetValue(0);

        var prop = replacement.GetComponent<NetworkPuppetProp>();
        if (prop != null)
            ShopEconomy.SuppressReward(prop);

        var npc = replacement.GetComponent<NpcBehaviour>();
        if (npc != null)
        {
            AccessTools.Field(typeof(NpcBehaviour), "npcKillScore")?.SetValue(npc, 0);
            AccessTools.Field(typeof(NpcBehaviour), "countTowardsTasks")?.SetValue(npc, false);
        }
    }

    /// <summary>
    /// Turns a player into a monster they steer or into a prop they mimic, using a helper spawned
    /// with the player's connection as its owner. The scout branch mind-controls a freshly spawned
    /// monster. The mimic branch makes the mimic spell spawn the chosen prop.
    /// </summary>
    static bool Player(Pawn pawn, GameObject choice, bool monster, float duration)
    {
        var helper = Helper(monster);
        if (helper == null)
            return false;

        LocalGravitySystem.ReleaseBody(pawn.Rigidbody);
        helper.transform.position = pawn.transform.position;
        NetworkServer.Spawn(helper, pawn.connectionToClient);
        var spell = monster ? helper.GetComponentInChildren<ScoutSpell>(true) as Spell
            : helper.GetComponentInChildren<MimicSpell>(true) as Spell;
        if (spell == null)
        {
            NetworkServer.Destroy(helper);
            return false;
        }

        SpellVanilla.Initialize(spell, pawn.netIdentity);
        SpellVanilla.SetWandHeld(spell, true);
        spell.NetworkisWandActive = true;
        // The spell data is copied so that zero cooldown and a single free charge do not touch the
        // shared asset. End destroys the copy.
        var data = UnityEngine.Object.Instantiate(spell.SpellData);
        data.cooldown = 0;
        data.charges = 1;
        data.chargePerCast = 0;
        data.spawnDelay = 0;
        AccessTools.Field(typeof(Spell), "spellData").SetValue(spell, data);
        var change = new Change
        {
            Original = pawn.netId,
            Helper = helper,
            Control = spell,
            Until = NetworkTime.time + duration,
            Start = pawn.transform.position,
            MonsterControl = monster
        };
        // The change is stored before anything can fail, so that EndPlayer on a failure path finds
        // it and destroys the helper.
        Changes[pawn.netId] = change;

        if (monster)
        {
            var replacement = GameManager.SpawnNetworkPrefab(choice.GetComponent<NetworkIdentity>(),
                pawn.transform.position, pawn.transform.rotation, false);
            if (replacement == null)
            {
                EndPlayer(pawn);
                return false;
            }
            Sanitize(replacement, null);
            change.Replacement = replacement;
            var scout = (ScoutSpell)spell;
            // Scout durations and timestamps are aligned to this Randomize duration, starting now.
            ConfigureScoutTimer(scout, duration, Time.time);
            AccessTools.Field(typeof(ScoutSpell), "enableMindControl").SetValue(scout, true);
            AccessTools.Field(typeof(ScoutSpell), "cachedCasterPawn").SetValue(scout, pawn);
            pawn.InputLock++;
            SpellVanilla.Activate(scout);
            pawn.IsPolymorphed = true;
            pawn.PolymorphFollower = replacement.transform;
            pawn.Blackboard.IsHidingLocks++;
            // Sends the scout-begin RPC with the player's netId and zero for the other two ids.
            AccessTools.Method(typeof(ScoutSpell), "RpcOnScoutBegin").Invoke(scout,
            [
                pawn.netId,
                0u,
                0u
            ]);
            scout.OnMindControlTriggered(replacement.GetComponent<NetworkIdentity>(), null);
            Send(change, false);
        }
        else
        {
            var mimic = (MimicSpell)spell;
            // Both mimic limits are set to the duration, so the player stays a prop for that long.
            AccessTools.Field(typeof(MimicSpell), "maxDuration").SetValue(mimic, duration);
            AccessTools.Field(typeof(MimicSpell), "exitMinDuration").SetValue(mimic, duration);
            // This must be set before OnSpellActivate, because ChooseProp reads it while the prop
            // spawns.
            RequestedProps[spell] = choice;
            mimic.OnSpellActivate();
            // If activation produced no MimicProp, the change is rolled back through EndPlayer.
            if (AccessTools.Property(mimic.GetType(), "activeSpawnedObject").GetValue(mimic) is not MimicProp result || result == null)
            {
                EndPlayer(pawn);
                return false;
            }

            change.Replacement = result.CurrentProp?.gameObject;
            Send(change, false);
        }
        return true;
    }


    /// <summary>
    /// Writes the duration into three fields and the start time into two. For example, duration 20
    /// and now 100 give all limits of 20 and both timestamps of 100. A missing field makes GetField
    /// return null and the SetValue call throw.
    /// </summary>
    internal static void ConfigureScoutTimer(ScoutSpell scout, float duration, float now)
    {
        foreach (var name in new[] { "mindControlDuration", "maxDuration", "exitMinDuration" })
            typeof(ScoutSpell).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .SetValue(scout, duration);

        foreach (var name in new[] { "castStartTime", "lastExitAttemptTime" })
            typeof(ScoutSpell).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .SetValue(scout, now);
    }

    /// <summary>
    /// Kind 7 marks a Randomize event. B is 1 for end and 0 for begin, and Other is 0 when there is
    /// no networked replacement.
    /// </summary>
    static void Send(Change c, bool end) => ReleaseNetwork.Send(new ReleaseEvent
    {
        Kind = 7,
        Target = c.Original,
        Other = c.Replacement?.GetComponent<NetworkIdentity>()?.netId ?? 0,
        B = end ? 1 : 0,
        Until = c.Until
    });

    internal static void EndPlayer(Pawn pawn)
    {
        if (pawn != null && Changes.TryGetValue(pawn.netId, out var change))
            End(change);
    }

    /// <summary>
    /// EndState runs inside try, so the finally block still removes the entry, unhides the original
    /// and destroys the replacement, the helper and the cloned data even if restoring throws.
    /// Repeating the removal and the unhide is harmless.
    /// </summary>
    static void End(Change c)
    {
        try
        {
            EndState(c);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("Randomize state restoration failed: " + e);
        }
        finally
        {
            Changes.Remove(c.Original);
            Unhide(c.Original);
            if (c.Control != null)
            {
                RequestedProps.Remove(c.Control);
                var data = c.Control.SpellData;
                if (data != null)
                    Destroy(data);
            }

            if (c.Replacement != null)
                NetworkServer.Destroy(c.Replacement);

            if (c.Helper != null)
                NetworkServer.Destroy(c.Helper);
        }
    }

    /// <summary>
    /// Undoes the gameplay side of a change. It announces the end, releases mind control, then
    /// restores whichever pawn or NPC is still spawned.
    /// </summary>
    static void EndState(Change c)
    {
        Changes.Remove(c.Original);
        Send(c, true);
        Unhide(c.Original);
        // Mind control is cancelled while the replacement still exists. End destroys it
        // afterwards.
        if (c.MonsterControl && c.Control is ScoutSpell scout && c.Replacement != null)
            AccessTools.Method(typeof(ScoutSpell), "CancelMindControl").Invoke(scout,
                [c.Replacement.GetComponent<NetworkIdentity>()]);

        if (NetworkServer.spawned.TryGetValue(c.Original, out var identity))
        {
            var pawn = identity.GetComponent<Pawn>();
            var npc = identity.GetComponent<NpcBehaviour>();
            // A player who was steering a monster drops one hiding lock, never going below zero,
            // and is teleported to where the monster ended up.
            var followedMonster = pawn != null && c.MonsterControl;
            if (followedMonster)
            {
                pawn.PolymorphFollower = null;
                pawn.IsPolymorphed = false;
                pawn.Blackboard.IsHidingLocks = Math.Max(0, pawn.Blackboard.IsHidingLocks - 1);
                if (c.Replacement != null)
                    pawn.SvTeleport(c.Replacement.transform.position, false, false);
            }
            // A helper spell that is still casting is deactivated so that its mimic or scout state
            // ends properly.
            if (pawn != null && c.Control != null && c.Control.IsCasting)
                c.Control.OnSpellDeactivate();

            // A surviving NPC takes over its replacement's pose and gets back its AI and kinematic
            // flags. ServerTeleport then pushes that pose to clients as a jump.
            if (npc != null && !npc.IsKilled)
            {
                if (c.Replacement != null)
                {
                    identity.transform.position = c.Replacement.transform.position;
                    identity.transform.rotation = c.Replacement.transform.rotation;
                }
                npc.IsPolymorphed = false;
                if (npc.stateMachine is not null)
                    npc.stateMachine.enabled = c.AIEnabled;
                npc.IsKinematic = c.Kinematic;
                npc.ResumeNavigation();
                foreach (var transform in identity.GetComponents<NetworkTransformBase>())
                    transform.ServerTeleport(identity.transform.position, identity.transform.rotation);
            }
        }
    }

    /// <summary>
    /// Hides an object until the given time. A second call for the same id only moves the expiry
    /// and keeps the first recorded states.
    /// </summary>
    static void Hide(uint id, double until)
    {
        if (HiddenRoots.ContainsKey(id))
        {
            HiddenRoots[id].Until = until;
            return;
        }

        // The client table is checked first, then the server's. An id spawned on neither side is
        // ignored.
        if ((!NetworkClient.spawned.TryGetValue(id, out var identity) &&
             !NetworkServer.spawned.TryGetValue(id, out identity)))
            return;

        PortalSlices.ReleaseRoot(identity.gameObject);
        var h = new Hidden
        {
            Renderers = identity.GetComponentsInChildren<Renderer>(true),
            Colliders = identity.GetComponentsInChildren<Collider>(true),
            Until = until
        };
        h.Visible = h.Renderers.Select(r => r.enabled).ToArray();
        h.Enabled = h.Colliders.Select(c => c.enabled).ToArray();
        HiddenRoots[id] = h;
        for (var i = 0; i < h.Renderers.Length; i++)
            h.Renderers[i].enabled = false;

        for (var i = 0; i < h.Colliders.Length; i++)
            h.Colliders[i].enabled = false;
    }

    /// <summary>
    /// Restores each recorded enabled flag by matching array index, skipping renderers or colliders
    /// that have since been destroyed.
    /// </summary>
    static void Unhide(uint id)
    {
        if (!HiddenRoots.TryGetValue(id, out var h))
            return;

        HiddenRoots.Remove(id);
        for (var i = 0; i < h.Renderers.Length; i++)
            if (h.Renderers[i] != null)
                h.Renderers[i].enabled = h.Visible[i];

        for (var i = 0; i < h.Colliders.Length; i++)
            if (h.Colliders[i] != null)
                h.Colliders[i].enabled = h.Enabled[i];
    }

    internal static bool IsHelper(Spell s) => s != null && (s.netIdentity.assetId is MimicHelper or ScoutHelper);
    /// <summary>
    /// Sends a begin event again for every active change.
    /// </summary>
    internal static void Snapshot()
    {
        foreach (var c in Changes.Values)
            Send(c, false);
    }

    /// <summary>
    /// The server ends every change. Hidden roots are then unhidden on any side.
    /// </summary>
    internal static void Clear()
    {
        if (NetworkServer.active)
            foreach (var c in Changes.Values.ToArray())
                End(c);

        foreach (var id in HiddenRoots.Keys.ToArray())
            Unhide(id);
    }

    /// <summary>
    /// B of 1 ends the hiding. Any other value hides the target until m.Until.
    /// </summary>
    internal static void Receive(ReleaseEvent m)
    {
        if (m.B == 1)
            Unhide(m.Target);
        else
            Hide(m.Target, m.Until);
    }

    /// <summary>
    /// Runs every frame. It keeps the client spawn handlers registered, ends expired changes on the
    /// server, expires hidden roots on every side and wipes local state once disconnected.
    /// </summary>
    void Update()
    {
        if (NetworkClient.active && !registered)
            RegisterClientAssets();

        if (!NetworkClient.active)
            registered = false;

        if (NetworkServer.active)
            foreach (var c in Changes.Values.ToArray())
            {
                var originalFound = NetworkServer.spawned.TryGetValue(c.Original, out var identity);
                // A change ends when its time is up, the original or replacement is gone, or the
                // player has died or been extracted.
                if (c.Until <= NetworkTime.time || !originalFound || c.Replacement == null ||
                    identity.GetComponent<Pawn>() is { IsDead: true } ||
                    (identity.GetComponent<Pawn>() is { } livePawn && livePawn.IsExtracted))
                {
                    End(c);
                    continue;
                }

                // An NPC's prop that falls deeper than FallKillDepth below its start kills the
                // NPC. For example, a start y of 10 and a depth of 30 trigger below -20.
                if (identity.GetComponent<NpcBehaviour>() is { } npc && c.Replacement.transform.position.y <
                    c.Start.y - Balance.F("Randomize", "FallKillDepth"))
                {
                    npc.SvFallZoneDestroy();
                    End(c);
                }
            }

        // Hidden roots expire on their own time, so a client also unhides if the end event never
        // arrives.
        foreach (var pair in HiddenRoots.ToArray())
            if (pair.Value.Until <= NetworkTime.time)
                Unhide(pair.Key);

        // When neither server nor client is active, the local tables are cleared.
        if (!NetworkServer.active)
        {
            if (!NetworkClient.active)
            {
                foreach (var id in HiddenRoots.Keys.ToArray())
                    Unhide(id);

                Changes.Clear();
                RequestedProps.Clear();
            }
        }
    }

    /// <summary>
    /// Disabling the component ends every change on the server and unhides everything, so nothing
    /// stays frozen or invisible.
    /// </summary>
    void OnDisable()
    {
        if (NetworkServer.active)
            foreach (var c in Changes.Values.ToArray())
                End(c);

        foreach (var id in HiddenRoots.Keys.ToArray())
            Unhide(id);
    }

    /// <summary>
    /// Records one active transformation. Helper and Control are set only for players, and
    /// Kinematic and AIEnabled only for NPCs.
    /// </summary>
    sealed class Change
    {
        internal uint Original;
        internal GameObject Replacement;
        internal GameObject Helper;
        internal Spell Control;
        /// <summary>
        /// Expiry in NetworkTime seconds.
        /// </summary>
        internal double Until;
        /// <summary>
        /// Starting position, used as the reference for FallKillDepth.
        /// </summary>
        internal Vector3 Start;
        internal bool MonsterControl;
        internal bool AIEnabled;
        internal bool Kinematic;
    }

    /// <summary>
    /// Renderers and Visible, and Colliders and Enabled, are parallel arrays that match by index.
    /// </summary>
    sealed class Hidden
    {
        internal Renderer[] Renderers;
        internal bool[] Visible;
        internal Collider[] Colliders;
        internal bool[] Enabled;
        internal double Until;
    }

    /// <summary>
    /// Private field behind NetworkIdentity's asset id, written in Helper.
    /// </summary>
    static readonly FieldInfo AssetId = AccessTools.Field(typeof(NetworkIdentity), "_assetId");

    internal static bool IsHelperAsset(uint id) => id == MimicHelper || id == ScoutHelper;
    static bool registered;
    internal static void ResetClientRegistration() => registered = false;
    /// <summary>
    /// Registers client spawn handlers that build helpers locally and destroy them on unspawn. It
    /// aborts with an error if a prefab already uses either helper id, and leaves registered false
    /// so that Update retries every frame.
    /// </summary>
    internal static void RegisterClientAssets()
    {
        if (registered)
            return;

        foreach (var id in new[] { MimicHelper, ScoutHelper })
            if (NetworkClient.GetPrefab(id, out _))
            {
                Plugin.Log.LogError("Randomize helper assetId collision: " + id);
                return;
            }

        NetworkClient.RegisterSpawnHandler(MimicHelper, message =>
        {
            var o = Helper(false);
            if (o != null)
                o.transform.SetPositionAndRotation(message.position, message.rotation);

            return o;
        }, Destroy);
        NetworkClient.RegisterSpawnHandler(ScoutHelper, message =>
        {
            var o = Helper(true);
            if (o != null)
                o.transform.SetPositionAndRotation(message.position, message.rotation);

            return o;
        }, Destroy);
        registered = true;
    }
}
