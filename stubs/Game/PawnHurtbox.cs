// Stand-in for the game: the pawn's health, hits, death and saved maximum health.
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

namespace YAPYAP
{
    public class PawnHurtbox : NetworkBehaviour
    {
        [SerializeField] private int _maxHealth = 100;
        [SerializeField] private float collisionDamageSpeed = 12f;
        private int _health;
        private Pawn pawn;

        public int MaxHealth => _maxHealth;
        public int Health => _health;
        public int Network_maxHealth { get => _maxHealth; set => _maxHealth = value; }
        public int Network_health { get => _health; set => _health = value; }
        public bool IsInvulnerable { get; set; }
        public bool IsProtected { get; set; }
        private Pawn Owner => pawn != null ? pawn : pawn = GetComponent<Pawn>();
        private bool AllowDamage => Owner != null && !Owner.IsDead && !Owner.IsExtracted;

        private string MaxHealthKey => "PLAYER." + Owner.PlayerId + ".MAXHP";

        private void Awake() { _health = _maxHealth; }

        private void Start() { pawn = Owner; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OnHit(int damage, float knockback, Vector3 direction, StatusSO status, bool ignoreInvulnerable, bool ignoreProtection, bool silent, uint attackerNetId)
        {
            if (damage <= 0 || !AllowDamage || IsInvulnerable && !ignoreInvulnerable || IsProtected && !ignoreProtection) return false;
            if (knockback > 0f && Owner.Rigidbody != null) Owner.Rigidbody.AddForce(direction.normalized * knockback, ForceMode.VelocityChange);
            SvSetHealth(_health - damage);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SvSetHealth(int health)
        {
            Network_health = Mathf.Clamp(health, 0, _maxHealth);
            if (_health <= 0 && !Owner.IsDead) SvDoKill();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SvDoKill()
        {
            Network_health = 0;
            Owner.IsDead = true;
            if (Owner.Inventory != null) Owner.Inventory.SvDropAllItemsFromInventory();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SvModifyMaxHp(int amount)
        {
            Network_maxHealth = Mathf.Max(1, _maxHealth + amount);
            SvSetHealth(_health + Mathf.Max(0, amount));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SvPersistMaxHp()
        {
            if (!string.IsNullOrEmpty(Owner.PlayerId) && Service.Get(out SaveManager save)) save.SetInt(MaxHealthKey, _maxHealth);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ServerTryRestorePermanentStats()
        {
            if (string.IsNullOrEmpty(Owner.PlayerId) || !Service.Get(out SaveManager save) || !save.TryGetInt(MaxHealthKey, out int max) || max <= 0) return false;
            Network_maxHealth = max;
            Network_health = max;
            return true;
        }

        private void OnCollisionEnter(Collision collision) { OnCollision(collision); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCollision(Collision collision)
        {
            if (!isServer || collision.contactCount == 0 || Owner.Rigidbody == null) return;
            Vector3 normal = collision.GetContact(0).normal;
            float speed = Mathf.Abs(Vector3.Dot(Owner.Rigidbody.linearVelocity, normal));
            if (speed >= collisionDamageSpeed) ApplyCollisionHit(Mathf.RoundToInt(speed - collisionDamageSpeed) + 1, speed, normal);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyCollisionHit(int damage, float speed, Vector3 direction)
        {
            OnHit(damage, 0f, direction, null, false, false, false, 0u);
        }
    }
}
