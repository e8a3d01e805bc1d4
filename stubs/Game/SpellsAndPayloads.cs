// Stand-in for the game: the spells in A..O and the payloads spells spawn (hitboxes, projectiles, lava streams).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

namespace YAPYAP
{
    internal static class HitTargets
    {
        public static void Hit(Collider target, int damage, Vector3 direction, NetworkIdentity source)
        {
            NpcBehaviour npc = target.GetComponentInParent<NpcBehaviour>();
            if (npc != null) { npc.OnHit(damage, direction, false, source); return; }
            Pawn pawn = target.GetComponentInParent<Pawn>();
            if (pawn != null && pawn.Hurtbox != null) { pawn.Hurtbox.OnHit(damage, 0f, direction, null, false, false, false, source != null ? source.netId : 0); return; }
            NetworkPhysicsPropDestroy prop = target.GetComponentInParent<NetworkPhysicsPropDestroy>();
            if (prop != null) prop.ApplyDamage(damage, direction, source);
        }
    }

    public class FireSelfSpell : Spell
    {
        [SerializeField] private int selfDamagePerTick = 1;
        [SerializeField] private int damagePerTick = 10;
        [SerializeField] private float damageRadius = 2f;
        [SerializeField] private float tickInterval = 0.5f;
        private float nextTick;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnSpellActivate()
        {
            base.OnSpellActivate();
            StartSpell();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void StartSpell() { nextTick = Time.time; }

        private void LateUpdate()
        {
            if (!NetworkServer.active || !IsCasting || Time.time < nextTick) return;
            nextTick = Time.time + tickInterval;
            PerformTick();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PerformTick()
        {
            GetSpawnPositionRotation(out Vector3 position, out Quaternion rotation);
            ApplyTickDamage(position, rotation);
            Pawn caster = CasterIdentity != null ? CasterIdentity.GetComponent<Pawn>() : null;
            if (selfDamagePerTick > 0 && caster != null && caster.Hurtbox != null) caster.Hurtbox.OnHit(selfDamagePerTick, 0f, Vector3.zero, null, false, false, false, caster.netId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyTickDamage(Vector3 position, Quaternion rotation)
        {
            HashSet<NetworkIdentity> hit = new HashSet<NetworkIdentity>();
            foreach (Collider collider in Physics.OverlapSphere(position, damageRadius, ~0, QueryTriggerInteraction.Ignore))
            {
                NetworkIdentity identity = collider.GetComponentInParent<NetworkIdentity>();
                if (identity == null || identity == CasterIdentity || !hit.Add(identity)) continue;
                HitTargets.Hit(collider, damagePerTick, rotation * Vector3.forward, CasterIdentity);
            }
        }
    }

    public class FishifySpell : Spell
    {
        [SerializeField] private NetworkIdentity[] fishPrefabs = new NetworkIdentity[0];
        [SerializeField] private float range = 15f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnSpellActivate()
        {
            base.OnSpellActivate();
            if (!NetworkServer.active || fishPrefabs.Length == 0) return;
            GetSpawnPositionRotation(out Vector3 position, out Quaternion rotation);
            if (!Physics.Raycast(position, rotation * Vector3.forward, out RaycastHit hit, range, ~0, QueryTriggerInteraction.Ignore)) return;
            NpcBehaviour npc = hit.collider.GetComponentInParent<NpcBehaviour>();
            if (npc == null || npc.IsKilled) return;
            GameManager.SpawnNetworkPrefab(fishPrefabs[Random.Range(0, fishPrefabs.Length)], npc.transform.position, npc.transform.rotation, true);
            npc.SvKill(true, CasterIdentity);
        }
    }

    public class MineSpell : Spell
    {
        [SerializeField] private float triggerRadius = 1f;
        [SerializeField] private float explosionRadius = 3f;
        [SerializeField] private int explosionDamage = 40;
        private bool armed;
        private Vector3 minePosition;
        private Quaternion mineRotation;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnSpellActivate()
        {
            base.OnSpellActivate();
            GetSpawnPositionRotation(out minePosition, out mineRotation);
            armed = true;
        }

        private void FixedUpdate()
        {
            if (!armed || !NetworkServer.active) return;
            foreach (Collider collider in Physics.OverlapSphere(minePosition, triggerRadius, ~0, QueryTriggerInteraction.Ignore))
                if (collider.GetComponentInParent<NpcBehaviour>() != null) { TriggerExplosion(minePosition, mineRotation); return; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerExplosion(Vector3 position, Quaternion rotation)
        {
            armed = false;
            HashSet<NetworkIdentity> hit = new HashSet<NetworkIdentity>();
            foreach (Collider collider in Physics.OverlapSphere(position, explosionRadius, ~0, QueryTriggerInteraction.Ignore))
            {
                NetworkIdentity identity = collider.GetComponentInParent<NetworkIdentity>();
                if (identity != null && hit.Add(identity)) HitTargets.Hit(collider, explosionDamage, (collider.transform.position - position).normalized, CasterIdentity);
            }
        }
    }

    public class MimicSpell : Spell
    {
        [SerializeField] private float maxDuration = 20f;
        [SerializeField] private float exitMinDuration = 1f;
        private float castStartTime;

        private MimicProp activeSpawnedObject { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnSpellActivate()
        {
            base.OnSpellActivate();
            castStartTime = Time.time;
            GameObject prefab = SpellData != null ? SpellData.objectToSpawnPrefab : null;
            NetworkIdentity identity = prefab != null ? prefab.GetComponent<NetworkIdentity>() : null;
            if (identity == null) return;
            Transform caster = CasterIdentity != null ? CasterIdentity.transform : transform;
            GameObject spawned = GameManager.SpawnNetworkPrefab(identity, caster.position, caster.rotation, false);
            activeSpawnedObject = spawned != null ? spawned.GetComponent<MimicProp>() : null;
            if (activeSpawnedObject != null) activeSpawnedObject.Initialize(this);
            Pawn pawn = CasterIdentity != null ? CasterIdentity.GetComponent<Pawn>() : null;
            if (pawn == null || activeSpawnedObject == null || activeSpawnedObject.CurrentProp == null) return;
            pawn.IsPolymorphed = true;
            pawn.PolymorphFollower = activeSpawnedObject.CurrentProp.transform;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnSpellDeactivate()
        {
            if (activeSpawnedObject != null && Time.time - castStartTime < exitMinDuration) return;
            MimicProp mimic = activeSpawnedObject;
            activeSpawnedObject = null;
            base.OnSpellDeactivate();
            if (mimic == null) return;
            Pawn pawn = CasterIdentity != null ? CasterIdentity.GetComponent<Pawn>() : null;
            if (pawn != null && pawn.IsPolymorphed) { pawn.IsPolymorphed = false; pawn.PolymorphFollower = null; }
            mimic.Despawn();
            NetworkServer.Destroy(mimic.gameObject);
        }

        private void LateUpdate()
        {
            if (IsCasting && activeSpawnedObject != null && Time.time - castStartTime >= maxDuration) OnSpellDeactivate();
        }
    }

    public class HitboxBase : NetworkBehaviour
    {
        public NetworkIdentity owner;
        [SerializeField] private int damage = 10;
        [SerializeField] private float radius = 0.5f;
        [SerializeField] private float ttl = 0.25f;
        [SerializeField] private float knockback = 3f;
        private readonly HashSet<Object> alreadyHit = new HashSet<Object>();
        private Spell ownerSpell;
        private float destroyAt = float.PositiveInfinity;

        public int Networkdamage { get => damage; set => damage = value; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(NetworkIdentity owner, Spell spell)
        {
            this.owner = owner;
            ownerSpell = spell;
            destroyAt = Time.time + ttl;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (Time.time >= destroyAt) { DestroyHitbox(); return; }
            foreach (Collider collider in Physics.OverlapSphere(transform.position, radius, ~0, QueryTriggerInteraction.Collide))
            {
                if (owner != null && collider.GetComponentInParent<NetworkIdentity>() == owner) continue;
                Pawn pawn = collider.GetComponentInParent<Pawn>();
                NpcBehaviour npc = collider.GetComponentInParent<NpcBehaviour>();
                NetworkPhysicsPropDestroy prop = collider.GetComponentInParent<NetworkPhysicsPropDestroy>();
                if (pawn != null && pawn.Hurtbox != null) { if (alreadyHit.Add(pawn)) OnPawnHit(pawn.Hurtbox); }
                else if (npc != null) { if (alreadyHit.Add(npc)) OnNpcHit(npc); }
                else if (prop != null) { if (alreadyHit.Add(prop)) OnPropHit(prop); }
                else if (collider.attachedRigidbody != null && alreadyHit.Add(collider.attachedRigidbody)) OnRigidbodyHit(collider.attachedRigidbody);
            }
        }

        private Vector3 Direction(Component target) => (target.transform.position - transform.position).normalized;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPawnHit(PawnHurtbox hurtbox) { hurtbox.OnHit(damage, 0f, Direction(hurtbox) * knockback, null, false, false, false, owner != null ? owner.netId : 0); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnNpcHit(NpcBehaviour npc) { npc.OnHit(damage, Direction(npc) * knockback, false, owner); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPropHit(NetworkPhysicsPropDestroy prop) { prop.ApplyDamage(damage, Direction(prop) * knockback, owner); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnRigidbodyHit(Rigidbody body) { if (!body.isKinematic) body.AddForce(Direction(body) * knockback, ForceMode.VelocityChange); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DestroyHitbox() { NetworkServer.Destroy(gameObject); }
    }

    public class BaseProjectile : NetworkBehaviour
    {
        [SerializeField] private ProjectileData projectileData;
        [SerializeField] private float speed = 20f;
        [SerializeField] private int damage = 20;
        protected Spell OwnerSpell;
        protected NetworkIdentity Caster;
        private Vector3 start;
        private bool launched;

        public ProjectileData ProjectileData => projectileData;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(NetworkIdentity caster, Spell ownerSpell)
        {
            Caster = caster;
            OwnerSpell = ownerSpell;
            start = transform.position;
            launched = true;
        }

        private void FixedUpdate()
        {
            if (!launched || !NetworkServer.active) return;
            Vector3 step = transform.forward * speed * Time.fixedDeltaTime;
            foreach (RaycastHit hit in Physics.RaycastAll(transform.position, transform.forward, step.magnitude, ~0, QueryTriggerInteraction.Ignore))
            {
                if (Caster != null && hit.collider.GetComponentInParent<NetworkIdentity>() == Caster) continue;
                OnTargetHit(hit.collider, hit.point);
                return;
            }
            transform.position += step;
            if (projectileData != null && (transform.position - start).magnitude >= projectileData.maxTravelDistance) NetworkServer.Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnTargetHit(Collider target, Vector3 point)
        {
            launched = false;
            HitTargets.Hit(target, damage, transform.forward, Caster);
            NetworkServer.Destroy(gameObject);
        }
    }

    public class LavaStream : NetworkBehaviour
    {
        [SerializeField] private float range = 8f;
        [SerializeField] private int damage = 5;
        private NetworkIdentity caster;

        public NetworkIdentity Networkcaster { get => caster; set => caster = value; }

        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (Physics.Raycast(transform.position, transform.forward, out RaycastHit hit, range, ~0, QueryTriggerInteraction.Ignore) && ValidHitTarget(hit.collider))
                OnStreamHit(hit.collider, hit, transform.forward);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ValidHitTarget(Collider target) => target != null && target.GetComponentInParent<NetworkIdentity>() != caster;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnStreamHit(Collider target, RaycastHit hit, Vector3 direction) { HitTargets.Hit(target, damage, direction, caster); }
    }
}
