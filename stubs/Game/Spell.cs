// Stand-in for the game: spells, their data and the voice spell that dispatches to them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

namespace YAPYAP
{
    public enum SpellEffectType { Cast, Release, Hit, Impact, StateEnd, CancelCast }

    public class SpellData : ScriptableObject
    {
        public string voiceCommandKey;
        public string spellName;
        public int charges;
        public int chargePerCast;
        public int chargesRegenPerInterval;
        public float chargeCostPerSecondCast;
        public float cooldown;
        public float chargeRegenInterval;
        public float chargeRegenDelay;
        public float spawnDelay;
        public bool applyLookTransform;
        public Color idleColor;
        public Color cooldownColor;
        public Color chargeColor;
        public float remainingCooldownAlpha;
        public GameObject objectToSpawnPrefab;
    }

    public class StatusSO : ScriptableObject { }

    public class Spell : NetworkBehaviour
    {
        [SerializeField] protected SpellData spellData;
        private NetworkIdentity casterIdentity;
        private int currentCharges;
        private bool isCasting;
        private bool isWandActive;
        private float castEndTime = float.NegativeInfinity;
        private float lastChargeUseTime = float.NegativeInfinity;
        private float regenTimer;
        private float drain;
        private Vector3 castPosition;
        private Quaternion castRotation = Quaternion.identity;

        public SpellData SpellData => spellData;
        public NetworkIdentity CasterIdentity => casterIdentity;
        public string VoiceCommandKey => spellData != null ? spellData.voiceCommandKey : null;
        public string SpellName { [MethodImpl(MethodImplOptions.NoInlining)] get { return spellData != null ? spellData.spellName : name; } }
        public int CurrentCharges => currentCharges;
        public bool IsCasting => isCasting;

        public int NetworkcurrentCharges
        {
            get => currentCharges;
            set { int old = currentCharges; currentCharges = value; if (old != value) OnCurrentChargesChanged(old, value); }
        }
        public bool NetworkisCasting
        {
            get => isCasting;
            set { bool old = isCasting; isCasting = value; if (old != value) OnIsCastingChanged(old, value); }
        }
        public bool NetworkisWandActive { get => isWandActive; set => isWandActive = value; }

        public float CooldownMultiplier { [MethodImpl(MethodImplOptions.NoInlining)] get { return 1f; } }

        public float CooldownProgress
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                float cooldown = spellData != null ? spellData.cooldown * CooldownMultiplier : 0f;
                return cooldown <= 0f ? 1f : Mathf.Clamp01((Time.time - castEndTime) / cooldown);
            }
        }

        protected virtual void Awake() { if (spellData != null) currentCharges = spellData.charges; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(NetworkIdentity caster)
        {
            NetworkIdentity old = casterIdentity;
            casterIdentity = caster;
            if (old != caster) OnCasterIdentityChanged(old, caster);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetWandHeld(bool held)
        {
            NetworkisWandActive = held;
            if (!held && isCasting) OnSpellDeactivate();
        }

        public void SetCurrentCharges(int charges) { NetworkcurrentCharges = charges; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CanCast()
        {
            return spellData != null && casterIdentity != null && !isCasting && currentCharges >= spellData.chargePerCast && CooldownProgress >= 1f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnSpellActivate()
        {
            NetworkcurrentCharges = currentCharges - spellData.chargePerCast;
            SetCastData();
            NetworkisCasting = true;
            RpcPlayEffect(SpellEffectType.Cast, castPosition, castRotation);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnSpellDeactivate()
        {
            NetworkisCasting = false;
            RpcPlayEffect(SpellEffectType.Release, castPosition, castRotation);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCastData() { GetSpawnPositionRotation(out castPosition, out castRotation); }

        protected virtual void GetSpawnPositionRotation(out Vector3 position, out Quaternion rotation)
        {
            Pawn pawn = casterIdentity != null ? casterIdentity.GetComponent<Pawn>() : null;
            position = pawn != null ? pawn.LookOrigin : transform.position;
            rotation = pawn != null && pawn.Blackboard.AimDirection != Vector3.zero ? Quaternion.LookRotation(pawn.Blackboard.AimDirection) : transform.rotation;
        }

        private const int PlayEffectRpc = 1;

        public void RpcPlayEffect(SpellEffectType effect, Vector3 position, Quaternion rotation)
        {
            UserCode_RpcPlayEffect__SpellEffectType__Vector3__Quaternion(effect, position, rotation);
            NetworkWriter args = new NetworkWriter();
            args.WriteInt((int)effect);
            args.WriteVector3(position);
            args.WriteQuaternion(rotation);
            SendRpc(PlayEffectRpc, args);
        }

        protected override void InvokeRpc(int functionHash, NetworkReader args)
        {
            if (functionHash == PlayEffectRpc) UserCode_RpcPlayEffect__SpellEffectType__Vector3__Quaternion((SpellEffectType)args.ReadInt(), args.ReadVector3(), args.ReadQuaternion());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void UserCode_RpcPlayEffect__SpellEffectType__Vector3__Quaternion(SpellEffectType effect, Vector3 position, Quaternion rotation)
        {
            castPosition = position;
            castRotation = rotation;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (!NetworkServer.active || spellData == null) return;
            if (isCasting)
            {
                if (spellData.chargeCostPerSecondCast <= 0f) { OnSpellDeactivate(); return; }
                drain += spellData.chargeCostPerSecondCast * Time.deltaTime;
                if (drain >= 1f) { int used = (int)drain; drain -= used; NetworkcurrentCharges = Mathf.Max(0, currentCharges - used); }
                if (currentCharges <= 0) OnSpellDeactivate();
                return;
            }
            if (currentCharges >= spellData.charges || Time.time - lastChargeUseTime < spellData.chargeRegenDelay) { regenTimer = 0f; return; }
            regenTimer += Time.deltaTime;
            if (regenTimer < spellData.chargeRegenInterval) return;
            regenTimer = 0f;
            NetworkcurrentCharges = Mathf.Min(spellData.charges, currentCharges + spellData.chargesRegenPerInterval);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnCasterIdentityChanged(NetworkIdentity oldCaster, NetworkIdentity newCaster)
        {
            if (newCaster == null && isCasting) NetworkisCasting = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCurrentChargesChanged(int oldValue, int newValue)
        {
            if (newValue < oldValue) lastChargeUseTime = Time.time;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnIsCastingChanged(bool oldValue, bool newValue)
        {
            if (oldValue && !newValue) castEndTime = Time.time;
        }
    }

    public class VoiceSpell : Spell
    {
        [SerializeField] private Spell[] spells = new Spell[0];
        private List<Spell> allSpells = new List<Spell>();

        protected override void OnCasterIdentityChanged(NetworkIdentity oldCaster, NetworkIdentity newCaster)
        {
            base.OnCasterIdentityChanged(oldCaster, newCaster);
            foreach (Spell spell in spells) if (spell != null && spell != this) spell.Initialize(newCaster);
        }

        public void OnVoiceCommand(string command)
        {
            allSpells.Clear();
            allSpells.AddRange(spells);
            if (!NetworkisWandActive) return;
            for (int i = 0; i < allSpells.Count; i++)
                if (allSpells[i] != null && allSpells[i].VoiceCommandKey == command) { CastChosenSpell(i, true); return; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CastChosenSpell(int index, bool fromVoice)
        {
            Spell spell = allSpells[index];
            if (spell.CanCast()) spell.OnSpellActivate();
        }
    }

    public class TorchSpell : Spell { }
    public class TradeSpell : Spell { }
    public class SwapSpell : Spell { }
    public class UpdraftSpell : Spell { }
    public class TornadoSpell : Spell { }

    public class ScoutSpell : Spell
    {
        [SerializeField] private float mindControlDuration = 10f;
        [SerializeField] private float maxDuration = 15f;
        [SerializeField] private float exitMinDuration = 1f;
        [SerializeField] private bool enableMindControl;
        private float castStartTime;
        private float lastExitAttemptTime;
        private Pawn cachedCasterPawn;
        private NetworkIdentity controlledTarget;
        private uint scoutTargetId;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnSpellActivate()
        {
            castStartTime = Time.time;
            cachedCasterPawn = CasterIdentity != null ? CasterIdentity.GetComponent<Pawn>() : null;
            base.OnSpellActivate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnSpellDeactivate()
        {
            lastExitAttemptTime = Time.time;
            if (controlledTarget != null) CancelMindControl(controlledTarget);
            base.OnSpellDeactivate();
        }

        public void OnMindControlTriggered(NetworkIdentity target, GameObject source)
        {
            if (!enableMindControl || target == null) return;
            controlledTarget = target;
            RpcOnScoutBegin(cachedCasterPawn != null ? cachedCasterPawn.netId : 0u, target.netId, 0u);
        }

        private void RpcOnScoutBegin(uint casterId, uint targetId, uint previousTargetId)
        {
            scoutTargetId = targetId;
        }

        private void CancelMindControl(NetworkIdentity target)
        {
            if (controlledTarget == target) controlledTarget = null;
            scoutTargetId = 0;
        }

        private void LateUpdate()
        {
            if (controlledTarget == null) return;
            float limit = Mathf.Min(mindControlDuration, maxDuration);
            if (Time.time - castStartTime >= limit && Time.time - lastExitAttemptTime >= exitMinDuration) OnSpellDeactivate();
        }
    }

    public class SpawnableHammer : NetworkBehaviour
    {
        private NetworkIdentity owner;
        private Spell ownerSpell;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(NetworkIdentity caster, Spell spell)
        {
            owner = caster;
            ownerSpell = spell;
        }
    }
}
