/*
 * Provides the spell targeting, damage and impulse helpers, reverse-patched copies of the base
 * Spell methods, simple ring effects, staff definitions, a staff mesh reader and a guarded startup
 * runner. Targeting starts from Aim, which feeds FirstHit, while Nearby gathers objects in a
 * sphere through Resolve and a line-of-sight check; every query skips the caster's own colliders
 * through OwnCollider. Damage, DamageProp and Impulse act only while a Mirror server is active, so
 * clients see results through the game's own sync. The SpellVanilla stubs throw until Install has
 * reverse-patched them, so Install must run before any spell calls them.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Mirror;
using YAPYAP;

namespace YAPYAPExpanded
{
    internal static class SpellTargets
    {
        /// <summary>
        /// The spell's own transform is the fallback; with a caster, a Pawn's look origin and
        /// blackboard aim are used, else the caster's transform. An aim vector with squared length
        /// 0.001 or less counts as unset, and the caster's forward is used instead of normalizing a
        /// near-zero vector.
        /// </summary>
        internal static void Aim(Spell spell, out Vector3 origin, out Vector3 direction)
        {
            origin = spell.transform.position; direction = spell.transform.forward;
            NetworkIdentity caster = spell.CasterIdentity; if (caster == null) return;
            Pawn pawn = caster.GetComponent<Pawn>();
            if (pawn != null) { origin = pawn.LookOrigin; direction = pawn.Blackboard != null && pawn.Blackboard.AimDirection.sqrMagnitude > 0.001f ? pawn.Blackboard.AimDirection.normalized : caster.transform.forward; return; }
            origin = caster.transform.position; direction = caster.transform.forward;
        }
        /// <summary>
        /// Returns true for colliders the caster's queries must pass through: a null collider, the
        /// caster's own pawn or body, the caster's or spell's network identity, and any prop that
        /// is held (not HoldingFree) by the caster.
        /// </summary>
        static bool OwnCollider(Spell spell, Collider collider)
        {
            if (collider == null) return true;
            Pawn pawn = spell.CasterIdentity?.GetComponent<Pawn>();
            // Matches both colliders parented under the pawn and colliders whose rigidbody
            // PawnPoseWarp.ActorBody maps to the pawn's Rigidbody.
            if (pawn != null && (collider.GetComponentInParent<Pawn>() == pawn || (collider.attachedRigidbody != null && PawnPoseWarp.ActorBody(collider.attachedRigidbody) == pawn.Rigidbody))) return true;
            NetworkIdentity identity = collider.GetComponentInParent<NetworkIdentity>();
            if (identity != null && (identity == spell.CasterIdentity || identity == spell.netIdentity)) return true;
            NetworkPuppetProp prop = collider.GetComponentInParent<NetworkPuppetProp>();
            if (prop != null && prop.CurrentState.state != PropState.HoldingFree && spell.CasterIdentity != null && prop.CurrentState.interactorNetId == spell.CasterIdentity.netId) return true;
            return false;
        }
        internal static bool FirstHit(Spell spell, float range, out RaycastHit first)
        {
            Vector3 origin, direction;
            Aim(spell, out origin, out direction);
            // RaycastAll returns hits in no set order, so they are sorted by distance before the
            // first foreign hit is chosen; the mask -1 covers all layers and triggers are ignored.
            RaycastHit[] hits = Physics.RaycastAll(origin, direction, range, -1, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits) if (!OwnCollider(spell, hit.collider)) { first = hit; return true; }
            first = default; return false;
        }

        /// <summary>
        /// Maps a collider to the object a spell may affect, or null: inactive objects, any Pawn,
        /// killed NPCs, colliders without a rigidbody, kinematic bodies, shop items, props not in
        /// HoldingFree and wand props are all rejected. NPCs are checked before the rigidbody test,
        /// so an NPC with a kinematic or missing body is still returned.
        /// </summary>
        internal static GameObject Resolve(Collider collider)
        {
            if (collider == null || !collider.gameObject.activeInHierarchy) return null;
            if (collider.GetComponentInParent<Pawn>() != null) return null;
            NpcBehaviour npc = collider.GetComponentInParent<NpcBehaviour>(); if (npc != null) return npc.IsKilled ? null : npc.gameObject;
            Rigidbody body = collider.attachedRigidbody; if (body == null || body.isKinematic) return null;
            NetworkPuppetProp prop = body.GetComponentInParent<NetworkPuppetProp>();
            if (prop != null) return prop.IsShopItem || prop.CurrentState.state != PropState.HoldingFree || prop is NetworkPuppetWandProp ? null : prop.gameObject;
            return body.gameObject;
        }
        /// <summary>
        /// With upward set, the hit normal's y must be at least 0.65, so walls and steep slopes are
        /// rejected. Pawns, NPCs and props never count, and the surface must be static: no
        /// rigidbody or a kinematic one.
        /// </summary>
        internal static bool IceSurface(RaycastHit hit, bool upward)
        {
            if (hit.collider == null || (upward && hit.normal.y < 0.65f)) return false;
            if (hit.collider.GetComponentInParent<Pawn>() != null || hit.collider.GetComponentInParent<NpcBehaviour>() != null || hit.collider.GetComponentInParent<NetworkPuppetProp>() != null) return false;
            return hit.rigidbody == null || hit.rigidbody.isKinematic;
        }

        /// <summary>
        /// One target often owns several colliders, so seen keeps each object once in result. The
        /// ClosestPoint check keeps only colliders whose nearest point lies within radius of
        /// center, and Visible drops targets hidden behind other geometry.
        /// </summary>
        internal static List<GameObject> Nearby(Spell spell, Vector3 center, float radius)
        {
            List<GameObject> result = new List<GameObject>(); HashSet<GameObject> seen = new HashSet<GameObject>();
            Collider[] colliders = Physics.OverlapSphere(center, radius, -1, QueryTriggerInteraction.Ignore);
            foreach (Collider collider in colliders) {
                if (OwnCollider(spell, collider)) continue; GameObject target = SpellTargets.Resolve(collider); if (target == null || seen.Contains(target)) continue;
                Vector3 point = collider.ClosestPoint(center); if ((point - center).sqrMagnitude > radius * radius || !Visible(spell, center, point, target)) continue;
                seen.Add(target); result.Add(target);
            }
            return result;
        }
        /// <summary>
        /// The first hit that is not the caster's must resolve to the target itself; a wall
        /// resolves to null and so blocks the view. When the point is within 0.1 of the origin
        /// (squared 0.01) it counts as visible, which also covers a center inside the collider,
        /// where ClosestPoint returns the center. The extra 0.025 on the ray length lets it reach
        /// the target's surface at point.
        /// </summary>
        static bool Visible(Spell spell, Vector3 origin, Vector3 point, GameObject target)
        {
            Vector3 delta = point - origin; if (delta.sqrMagnitude < 0.01f) return true;
            RaycastHit[] hits = Physics.RaycastAll(origin, delta.normalized, delta.magnitude + 0.025f, -1, QueryTriggerInteraction.Ignore); Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits) if (!OwnCollider(spell, hit.collider)) return Resolve(hit.collider) == target;
            return true;
        }

        /// <summary>
        /// Affects only living NPCs on the server; zero or negative amounts and non-NPC roots do
        /// nothing.
        /// </summary>
        internal static void Damage(GameObject root, NetworkIdentity caster, int amount, Vector3 direction)
        {
            if (!NetworkServer.active || root == null || amount <= 0) return;
            NpcBehaviour npc = root.GetComponent<NpcBehaviour>(); if (npc != null && !npc.IsKilled) npc.OnHit(amount, direction, false, caster);
        }
        /// <summary>
        /// Damages a breakable prop on the server only. Pawns, NPCs, a missing caster, shop items,
        /// held props and wands are skipped, as is any object without a non-invincible
        /// NetworkPhysicsPropDestroy on the root or its children.
        /// </summary>
        internal static void DamageProp(GameObject root, NetworkIdentity caster, int amount, Vector3 direction)
        {
            if (!NetworkServer.active || root == null || caster == null || amount <= 0 || root.GetComponentInParent<Pawn>() != null || root.GetComponent<NpcBehaviour>() != null) return;
            NetworkPuppetProp prop = root.GetComponent<NetworkPuppetProp>(); if (prop != null && (prop.IsShopItem || prop.CurrentState.state != PropState.HoldingFree || prop is NetworkPuppetWandProp)) return;
            NetworkPhysicsPropDestroy destroy = root.GetComponent<NetworkPhysicsPropDestroy>(); if (destroy == null) destroy = root.GetComponentInChildren<NetworkPhysicsPropDestroy>();
            if (destroy == null || destroy.invincible) return;
            ValuableObject valuable = destroy.GetComponent<ValuableObject>();
            // The valuable is credited to the caster before ApplyDamage runs, so the caster is
            // already the recent interactor when the damage is processed.
            if (valuable != null) valuable.SetAndPropagateRecentInteractor(caster.netId);
            // The hit direction is scaled by the configured Physics/DamagePropImpulse value before
            // being passed as the damage force.
            destroy.ApplyDamage(amount, direction * Balance.F("Physics","DamagePropImpulse"), caster);
        }

        /// <summary>
        /// Pushes every non-kinematic rigidbody under root, including inactive children, on the
        /// server; NPCs, pawns, shop items, held props and wands are left alone.
        /// </summary>
        internal static void Impulse(GameObject root, Vector3 velocity)
        {
            if (!NetworkServer.active || root == null || root.GetComponent<NpcBehaviour>() != null) return;
            if (root.GetComponentInParent<Pawn>() != null) return;
            NetworkPuppetProp prop = root.GetComponent<NetworkPuppetProp>(); if (prop != null && (prop.IsShopItem || prop.CurrentState.state != PropState.HoldingFree || prop is NetworkPuppetWandProp)) return;
            Rigidbody[] bodies = root.GetComponentsInChildren<Rigidbody>(true);
            // VelocityChange ignores mass, so light and heavy bodies gain the same velocity; the
            // result is then clamped to Physics/ImpulseSpeedLimit. Only bodies frozen on all axes
            // (exactly FreezeAll) are skipped.
            foreach (Rigidbody body in bodies) if (body != null && !body.isKinematic && body.constraints != RigidbodyConstraints.FreezeAll) { body.AddForce(velocity, ForceMode.VelocityChange); body.linearVelocity = Vector3.ClampMagnitude(body.linearVelocity, Balance.F("Physics","ImpulseSpeedLimit")); }
        }
    }
    internal static class SpellVanilla
    {
        /// <summary>
        /// Each Copy binds one Spell method to a stub below. The getter for the CooldownProgress
        /// property is looked up by its compiled name get_CooldownProgress, and the Mirror RPC user
        /// code by its generated UserCode_ name.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Copy(harmony, "Initialize", "Initialize", typeof(NetworkIdentity)); Copy(harmony, "CanCast", "CanCast"); Copy(harmony, "get_CooldownProgress", "CooldownProgress"); Copy(harmony, "OnSpellActivate", "Activate"); Copy(harmony, "OnSpellDeactivate", "Deactivate");
            Copy(harmony, "SetCastData", "SetCastData"); Copy(harmony, "SetWandHeld", "SetWandHeld", typeof(bool));
            Copy(harmony, "UserCode_RpcPlayEffect__SpellEffectType__Vector3__Quaternion", "ClientEffect", typeof(SpellEffectType), typeof(Vector3), typeof(Quaternion));
            Copy(harmony, "Update", "Update"); Copy(harmony, "OnCasterIdentityChanged", "CasterChanged", typeof(NetworkIdentity), typeof(NetworkIdentity));
            Copy(harmony, "OnCurrentChargesChanged", "ChargesChanged", typeof(int), typeof(int)); Copy(harmony, "OnIsCastingChanged", "CastingChanged", typeof(bool), typeof(bool));
        }
        /// <summary>
        /// Finds the method declared on Spell itself with exactly the given parameter types and
        /// reverse-patches it into the named static stub, so calling the stub runs Spell's own
        /// implementation with the spell as the first argument. A missing method throws
        /// MissingMethodException instead of leaving a stub that throws later.
        /// </summary>
        static void Copy(Harmony harmony, string name, string standin, params Type[] parameters)
        {
            System.Reflection.MethodInfo original = typeof(Spell).GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, parameters, null);
            if (original == null) throw new System.MissingMethodException(typeof(Spell).FullName, name);
            System.Reflection.MethodInfo stub = typeof(SpellVanilla).GetMethod(standin, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            harmony.CreateReversePatcher(original, new HarmonyMethod(stub)).Patch();
        }
        /// <summary>
        /// NoInlining keeps callers calling the stub body, which the reverse patch replaces; until
        /// Install has run, each stub throws NotSupportedException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void Initialize(Spell spell, NetworkIdentity caster) => throw new NotSupportedException("Initialize reverse patch missing");
        [MethodImpl(MethodImplOptions.NoInlining)] internal static float CooldownProgress(Spell spell) => throw new NotSupportedException("CooldownProgress reverse patch missing");
        [MethodImpl(MethodImplOptions.NoInlining)] internal static bool CanCast(Spell spell) => throw new NotSupportedException("CanCast reverse patch missing");
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void Activate(Spell spell) => throw new NotSupportedException("Activate reverse patch missing");
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void Deactivate(Spell spell) => throw new NotSupportedException("Deactivate reverse patch missing");
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void SetCastData(Spell spell) => throw new NotSupportedException("SetCastData reverse patch missing");
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void SetWandHeld(Spell spell, bool held) => throw new NotSupportedException("SetWandHeld reverse patch missing");
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void ClientEffect(Spell spell, SpellEffectType effect, Vector3 position, Quaternion rotation) => throw new NotSupportedException("ClientEffect reverse patch missing");
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void Update(Spell spell) => throw new NotSupportedException("Update reverse patch missing");
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void CasterChanged(Spell spell, NetworkIdentity oldCaster, NetworkIdentity newCaster) => throw new NotSupportedException("CasterChanged reverse patch missing");
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void ChargesChanged(Spell spell, int oldValue, int newValue) => throw new NotSupportedException("ChargesChanged reverse patch missing");
        [MethodImpl(MethodImplOptions.NoInlining)] internal static void CastingChanged(Spell spell, bool oldValue, bool newValue) => throw new NotSupportedException("CastingChanged reverse patch missing");
    }
    internal static class SpellVisuals
    {
        /// <summary>
        /// Only Release, Hit and StateEnd effects draw anything. Frost and Chaos kinds get a
        /// particle burst (0.3 on release, 0.6 otherwise); Reality gets a SpellRing at the point.
        /// </summary>
        internal static void Play(Spell spell, SpellDefinition definition, SpellEffectType effect, Vector3 point)
        {
            if (effect != SpellEffectType.Release && effect != SpellEffectType.Hit && effect != SpellEffectType.StateEnd) return;
            if (definition.Kind != WandKind.Reality) { SpellVfx.Burst(point, definition.Kind == WandKind.Frost ? SpellVfx.Frost : SpellVfx.Luck, effect == SpellEffectType.Release ? 0.3f : 0.6f); return; }
            Color color = definition.Kind == WandKind.Frost ? new Color(0.35f, 0.85f, 1f) : new Color(0.85f, 0.3f, 1f);
            bool beam = false; bool zone = effect == SpellEffectType.StateEnd;
            SpellRing ring = new GameObject("YAPYAPExpanded_SpellVFX") { transform = { position = point } }.AddComponent<SpellRing>();
            Vector3 origin, direction; SpellTargets.Aim(spell, out origin, out direction);
            // The ring's origin prefers the wand tip when the spell sits under a wand with one,
            // else the aim origin.
            NetworkPuppetWandProp wand = spell.GetComponentInParent<NetworkPuppetWandProp>(); if (wand != null && wand.WandTip != null) origin = wand.WandTip.position;
            // Release rings are 0.25 wide; other effects use the definition's Radius, or 0.7 when
            // it is zero or negative. StateEnd rings are zones that last the definition's
            // Duration.
            float radius = effect == SpellEffectType.Release ? 0.25f : (definition.Radius > 0 ? definition.Radius : 0.7f);
            ring.Initialize(color, radius, zone ? definition.Duration : (beam ? .35f : .65f), zone, beam, origin);
        }
    }
    /// <summary>
    /// Draws an expanding ring, a pulsing zone ring or a beam with a LineRenderer on its own
    /// GameObject, fading out and destroying itself when its duration ends; it owns the material it
    /// creates.
    /// </summary>
    internal sealed class SpellRing : MonoBehaviour
    {
        LineRenderer _line; Material _material; Color _color; float _start, _duration, _radius; bool _zone, _beam; Vector3 _origin;
        internal void Initialize(Color color, float radius, float duration, bool zone, bool beam, Vector3 origin)
        {
            // Tries three shaders in turn; with none found, the object is destroyed at once and no
            // ring is drawn.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
            if (shader == null) { Destroy(gameObject); return; }
            _material = new Material(shader); _material.color = color;
            // The ring uses 49 positions over 48 segments so the last point coincides with the
            // first; a beam needs only its two ends.
            _line = gameObject.AddComponent<LineRenderer>(); _line.sharedMaterial = _material; _line.useWorldSpace = true; _line.loop = !beam; _line.positionCount = beam ? 2 : 49;
            // Update is called here so positions and colors are set before the first rendered
            // frame.
            _line.widthMultiplier = beam ? .065f : .04f; _line.startColor = _line.endColor = color; _color = color; _radius = radius; _duration = duration; _start = Time.time; _zone = zone; _beam = beam; _origin = origin; Update();
        }
        void Update()
        {
            if (_line == null) return;
            float age = Time.time - _start; if (age >= _duration) { Destroy(gameObject); return; }
            // Zones stay fully opaque until the last half second, then fade: with duration 3 at
            // age 2.75, alpha is (0.25)*2 = 0.5. Other rings fade linearly, so at age 0.325 of
            // 0.65 alpha is 0.5.
            float alpha = _zone ? Mathf.Min(1f, (_duration - age) * 2f) : 1f - age / _duration; Color c = _color; c.a = alpha; _line.startColor = _line.endColor = c;
            if (_beam) { _line.SetPosition(0, _origin); _line.SetPosition(1, transform.position); return; }
            // Non-zone rings grow from 15% to full radius; at half their duration, radius 0.25
            // gives Lerp(0.15, 1, 0.5) * 0.25 = 0.14375.
            float current = _radius * (_zone ? 1f : Mathf.Lerp(.15f, 1f, age / _duration));
            // Zone rings rotate by age radians and ripple 0.1 up and down at four waves around the
            // circle; every ring sits 0.08 above the object.
            for (int i = 0; i < 49; i++) { float angle = i * Mathf.PI * 2f / 48f + (_zone ? age : 0f); float pulse = _zone ? Mathf.Sin(angle * 4f + age * 3f) * .1f : 0f; _line.SetPosition(i, transform.position + new Vector3(Mathf.Cos(angle) * current, pulse + .08f, Mathf.Sin(angle) * current)); }
        }
        /// <summary>
        /// The material was created with new Material, so it is destroyed here with the ring.
        /// </summary>
        void OnDestroy() { if (_material != null) Destroy(_material); }
    }
    /// <summary>
    /// Links a WandKind to its network asset id, localized name key and item key, and creates the
    /// matching staff spell component; the All table is the only set of staffs the lookups search.
    /// </summary>
    internal abstract class StaffDefinition
    {
        internal readonly WandKind Kind;
        internal readonly uint AssetId;
        internal readonly string ItemKey;
        internal readonly string NameKey;
        static readonly StaffDefinition[] All =
        {
            new ChaosStaffDefinition(),
            new FrostStaffDefinition(),
            new RealityStaffDefinition()
        };
        internal abstract ExpandedStaffSpell AddSpell(GameObject child);
        protected StaffDefinition(WandKind kind, uint assetId, string name)
        {
            // The item key is built from the kind's name, so WandKind.Frost gives
            // YAPYAPEXP_ITEM_FROST.
            Kind = kind; AssetId = assetId; NameKey = name; ItemKey = "YAPYAPEXP_ITEM_" + kind.ToString().ToUpperInvariant();
        }
        internal SpellDefinition[] Spells => SpellCatalog.For(Kind);
        /// <summary>
        /// Throws for a kind with no definition, while FromItemKey and FromAsset return null for
        /// unknown keys or ids; callers of the latter must check for null.
        /// </summary>
        internal static StaffDefinition For(WandKind kind)
        {
            foreach (StaffDefinition definition in All) if (definition.Kind == kind) return definition;
            throw new ArgumentOutOfRangeException(nameof(kind));
        }
        internal static StaffDefinition FromItemKey(string key)
        {
            foreach (StaffDefinition definition in All) if (definition.ItemKey == key) return definition;
            return null;
        }
        internal static StaffDefinition FromAsset(uint asset)
        {
            foreach (StaffDefinition definition in All) if (definition.AssetId == asset) return definition;
            return null;
        }
    }
    internal sealed class ChaosStaffDefinition : StaffDefinition
    {
        internal ChaosStaffDefinition() : base(WandKind.Chaos, NetworkWandRegistry.ChaosAssetId, "wand.chaos.name") {}
        internal override ExpandedStaffSpell AddSpell(GameObject child) { return child.AddComponent<ChaosStaffSpell>(); }
    }
    internal sealed class FrostStaffDefinition : StaffDefinition
    {
        internal FrostStaffDefinition() : base(WandKind.Frost, NetworkWandRegistry.FrostAssetId, "wand.frost.name") {}
        internal override ExpandedStaffSpell AddSpell(GameObject child) { return child.AddComponent<FrostStaffSpell>(); }
    }
    internal sealed class RealityStaffDefinition : StaffDefinition
    {
        internal RealityStaffDefinition() : base(WandKind.Reality, NetworkWandRegistry.RealityAssetId, "wand.reality.name") {}
        internal override ExpandedStaffSpell AddSpell(GameObject child) { return child.AddComponent<RealityStaffSpell>(); }
    }
    /// <summary>
    /// Holds staff mesh data read from a binary blob: eight floats per corner (position, normal,
    /// then two values limited to ±16) plus an RGBA color, metallic and roughness.
    /// </summary>
    internal sealed class StaffMeshData
    {
        internal readonly float[] Corners; internal readonly float[] Color; internal readonly float Metallic; internal readonly float Roughness;
        internal int Count { get { return Corners.Length / 8; } }
        StaffMeshData(float[] corners, float[] color, float metallic, float roughness) { Corners = corners; Color = color; Metallic = metallic; Roughness = roughness; }
        internal static StaffMeshData Read(byte[] bytes)
        {
            // The header is 36 bytes (magic, version, count, four color floats, metallic,
            // roughness) and each corner is 32 bytes, so the upper bound matches the largest
            // allowed count.
            if (bytes == null || bytes.Length < 36 || bytes.Length > 36 + 32766*32) throw new System.IO.InvalidDataException("Invalid staff mesh size");
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes, false))
            using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream))
            {
                if (reader.ReadUInt32() != 0x4D564559 || reader.ReadInt32() != 1) throw new System.IO.InvalidDataException("Unsupported staff mesh format");
                int count = reader.ReadInt32();
                // Count must be a positive multiple of three up to 32766 and must match the byte
                // length exactly: count 3 needs 36 + 3*32 = 132 bytes.
                if (count < 3 || count > 32766 || count % 3 != 0 || bytes.Length != 36 + count * 32) throw new System.IO.InvalidDataException("Invalid staff corner count");
                float[] color = new float[4]; for (int i = 0; i < 4; i++) color[i] = ReadFinite(reader, 0, 1);
                float metallic = ReadFinite(reader, 0, 1), roughness = ReadFinite(reader, 0, 1);
                float[] corners = new float[count * 8];
                for (int i = 0; i < count; i++)
                {
                    int offset = i * 8;
                    for (int j = 0; j < 3; j++) corners[offset + j] = ReadFinite(reader, -10, 10);
                    float length = 0;
                    // Normal components may exceed 1 by 0.001 to allow rounding; the squared
                    // length must then be within 0.002 of 1, or the mesh is rejected.
                    for (int j = 3; j < 6; j++) { float value = ReadFinite(reader, -1.001f, 1.001f); corners[offset + j] = value; length += value * value; }
                    if (System.Math.Abs(length - 1) > .002f) throw new System.IO.InvalidDataException("Invalid staff normal");
                    for (int j = 6; j < 8; j++) corners[offset + j] = ReadFinite(reader, -16, 16);
                }
                return new StaffMeshData(corners, color, metallic, roughness);
            }
        }
        /// <summary>
        /// Every float read passes through here, so NaN, infinity and out-of-range values stop the
        /// read with InvalidDataException instead of reaching the mesh.
        /// </summary>
        static float ReadFinite(System.IO.BinaryReader reader, float min, float max)
        {
            float value = reader.ReadSingle();
            if (float.IsNaN(value) || float.IsInfinity(value) || value < min || value > max) throw new System.IO.InvalidDataException("Invalid staff vertex or material value");
            return value;
        }
    }
    internal static class StartupGuard
    {
        /// <summary>
        /// Runs one install step and logs its result. Any exception is caught and logged instead of
        /// being thrown, so a failed step returns false and the caller can still run other steps.
        /// </summary>
        internal static bool Run(string name, Action install)
        {
            try { install(); Plugin.Log.LogInfo("Initialized " + name); return true; }
            catch (Exception exception) { Plugin.Log.LogError("Initialization failed for " + name + "; other independent systems continue.\n" + exception); return false; }
        }
    }
}
