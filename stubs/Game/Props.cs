// Stand-in for the game: interactables, puppet props and wands, destructible props, items and prop spawners.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using YAPYAP.Network;

namespace YAPYAP
{
    /// <summary>
    /// Props change state only through direct local calls here, with no authority checks or synced
    /// fields. Interactable translates its key in Awake, falling back to the key itself when there
    /// is no translator. Pickup, drop and inventory calls replace the prop's state and toggle its
    /// Rigidbody's kinematic flag, and the wand also passes its held status to its Spell. The
    /// destroy component pushes a non-kinematic parent body and subtracts damage. At zero health it
    /// marks the prop destroyed, fires the triggers on its own object and destroys the networked
    /// root. The spawner draws weighted entries that are still under their count cap.
    /// </summary>
    [Serializable]
    public class ItemData
    {
        public string localisationKey;
        public Sprite icon;
    }

    public readonly struct InventoryItem
    {
        public InventoryItem(NetworkPuppetProp prop) { PropInstance = prop; }

        public static InventoryItem Empty => default;
        public NetworkPuppetProp PropInstance { get; }
        public bool IsEmpty => PropInstance == null;
    }

    public class Interactable : NetworkBehaviour
    {
        [SerializeField] private string _interactKey;
        public string interactStr;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Awake()
        {
            if (!string.IsNullOrEmpty(interactStr)) _interactKey = interactStr;
            interactStr = Translate(_interactKey);
        }

        protected string Translate(string key)
        {
            if (string.IsNullOrEmpty(key) || !Service.Get<LocalisationManager>(out LocalisationManager localisation) || localisation.CurrentTranslator == null) return key;
            return localisation.CurrentTranslator.Translate(key, this);
        }
    }

    public class NetworkPuppetProp : Interactable
    {
        [SerializeField] private ItemData itemData;
        [SerializeField] private bool isShopItem;
        public int purchasePrice;
        private NetworkPropState currentState = new NetworkPropState(PropState.HoldingFree, 0);
        private Rigidbody body;

        public ItemData ItemData => itemData;
        public NetworkPropState CurrentState => currentState;
        public string DisplayName { get; set; }
        public Rigidbody Rigidbody => body != null ? body : body = GetComponent<Rigidbody>();

        public bool IsShopItem
        {
            get => isShopItem;
            set => isShopItem = value;
        }

        protected override void Awake()
        {
            base.Awake();
            DisplayName = Translate(itemData != null ? itemData.localisationKey : name);
        }

        private void OnEnable() { if (Service.Get<LocalisationManager>(out LocalisationManager localisation)) localisation.OnLanguageChanged += OnLanguageChanged; }
        private void OnDisable() { if (Service.Get<LocalisationManager>(out LocalisationManager localisation)) localisation.OnLanguageChanged -= OnLanguageChanged; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnLanguageChanged(Translator translator)
        {
            if (itemData != null) DisplayName = Translate(itemData.localisationKey);
        }

        public event System.Action<NetworkPuppetProp> ItemDataChanged;

        private void NotifyItemDataChanged() { ItemDataChanged?.Invoke(this); }

        internal void SetState(PropState state, uint interactorNetId) { currentState = new NetworkPropState(state, interactorNetId); }

        public virtual void OnPickedUp(NetworkIdentity interactor)
        {
            SetState(PropState.Held, interactor != null ? interactor.netId : 0);
            if (Rigidbody != null) Rigidbody.isKinematic = true;
        }

        public virtual void OnDropped()
        {
            SetState(PropState.HoldingFree, 0);
            if (Rigidbody != null) Rigidbody.isKinematic = false;
        }

        // A stored item stays an active object (the plug-in hides its own visual and finds stored wands among the
        // active objects); it is only gone from the world and no longer moved by physics.
        public virtual void OnEnteredInventory()
        {
            SetState(PropState.Gone, currentState.interactorNetId);
            if (Rigidbody != null) Rigidbody.isKinematic = true;
        }

        public virtual void OnExitedInventory()
        {
            SetState(PropState.Held, currentState.interactorNetId);
        }

        public void OnDestroyed() { SetState(PropState.Destroyed, 0); }
    }

    public class NetworkPuppetTorchProp : NetworkPuppetProp { }

    public class NetworkPuppetWandProp : NetworkPuppetProp
    {
        [SerializeField] private Transform wandTip;
        [SerializeField] private Transform vfxTip;
        [SerializeField] private Spell spell;
        public MonoBehaviour[] triggerableComponents = new MonoBehaviour[0];

        public Transform WandTip => wandTip;
        public Spell Spell => spell != null ? spell : spell = GetComponentInChildren<Spell>(true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnPickedUp(NetworkIdentity interactor)
        {
            base.OnPickedUp(interactor);
            if (Spell == null) return;
            Spell.Initialize(interactor);
            Spell.SetWandHeld(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnDropped()
        {
            base.OnDropped();
            if (Spell == null) return;
            Spell.SetWandHeld(false);
            Spell.Initialize(null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnteredInventory()
        {
            if (Spell != null) Spell.SetWandHeld(false);
            base.OnEnteredInventory();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnExitedInventory()
        {
            base.OnExitedInventory();
            if (Spell != null) Spell.SetWandHeld(true);
        }
    }

    public class NetworkPhysicsPropDestroy : NetworkBehaviour
    {
        public bool invincible;
        [SerializeField] private int health = 50;
        [SerializeField] private bool countTowardsTasks = true;
        private bool isDestroyed;

        public bool CountTowardsTasks { get => countTowardsTasks; set => countTowardsTasks = value; }

        public void ApplyDamage(int damage, Vector3 force, NetworkIdentity source)
        {
            if (invincible || isDestroyed) return;
            Rigidbody body = GetComponentInParent<Rigidbody>();
            if (body != null && !body.isKinematic) body.AddForce(force, ForceMode.Impulse);
            health -= damage;
            if (health <= 0) SvDoDestroy(transform.position, true, source);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SvDoDestroy(Vector3 position, bool playEffects, NetworkIdentity destroyer)
        {
            if (isDestroyed) return;
            isDestroyed = true;
            NetworkPuppetProp prop = GetComponentInParent<NetworkPuppetProp>();
            if (prop != null) prop.OnDestroyed();
            foreach (PropDestroyTriggerEvent trigger in GetComponents<PropDestroyTriggerEvent>()) trigger.TriggerEvent();
            NetworkIdentity identity = GetComponentInParent<NetworkIdentity>();
            NetworkServer.Destroy(identity != null ? identity.gameObject : gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SvFallZoneDestroy() { SvDoDestroy(transform.position, false, null); }
    }

    public class MimicProp : NetworkBehaviour
    {
        [SerializeField] private GameObject[] mimicableProps = new GameObject[0];
        private Spell _ownerSpell;

        public NetworkPuppetProp CurrentProp { get; private set; }

        public void Initialize(Spell owner)
        {
            _ownerSpell = owner;
            SpawnProp();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnProp()
        {
            if (mimicableProps.Length == 0) return;
            GameObject prefab = mimicableProps[UnityEngine.Random.Range(0, mimicableProps.Length)];
            NetworkIdentity identity = prefab != null ? prefab.GetComponent<NetworkIdentity>() : null;
            if (identity == null) return;
            GameObject spawned = GameManager.SpawnNetworkPrefab(identity, transform.position, transform.rotation, false);
            CurrentProp = spawned != null ? spawned.GetComponent<NetworkPuppetProp>() : null;
        }

        public void Despawn()
        {
            if (CurrentProp != null) NetworkServer.Destroy(CurrentProp.gameObject);
            CurrentProp = null;
            if (_ownerSpell != null && _ownerSpell.IsCasting) _ownerSpell.OnSpellDeactivate();
            _ownerSpell = null;
        }
    }

    public class NetworkSpawner : NetworkBehaviour
    {
        [Serializable]
        public class SpawnableObject
        {
            public GameObject prefab;
            public float spawnChance = 1f;
            public int maxSpawnCount = 1;
            public bool isAI;
        }

        [SerializeField] private List<SpawnableObject> spawnableObjects = new List<SpawnableObject>();
        [SerializeField] private int spawnAmount = 1;
        private readonly Dictionary<SpawnableObject, int> spawnCounts = new Dictionary<SpawnableObject, int>();

        public override void OnStartServer()
        {
            base.OnStartServer();
            for (int i = 0; i < spawnAmount; i++)
            {
                SpawnableObject entry = Pick();
                if (entry != null) SpawnObject(entry);
            }
        }

        private SpawnableObject Pick()
        {
            List<SpawnableObject> open = spawnableObjects.FindAll(e => e != null && e.spawnChance > 0f && (!spawnCounts.TryGetValue(e, out int count) || count < e.maxSpawnCount));
            float total = 0f;
            foreach (SpawnableObject entry in open) total += entry.spawnChance;
            float roll = UnityEngine.Random.value * total;
            foreach (SpawnableObject entry in open)
            {
                roll -= entry.spawnChance;
                if (roll <= 0f) return entry;
            }
            return open.Count > 0 ? open[open.Count - 1] : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject SpawnObject(SpawnableObject entry)
        {
            if (entry.prefab == null) return null;
            spawnCounts.TryGetValue(entry, out int count);
            GameObject spawned = Instantiate(entry.prefab, transform.position, transform.rotation);
            if (spawned.GetComponent<NetworkIdentity>() != null) NetworkServer.Spawn(spawned);
            spawnCounts[entry] = count + 1;
            return spawned;
        }
    }
}

namespace YAPYAP.Network
{
    public readonly struct NetworkPropState
    {
        public NetworkPropState(PropState state, uint interactorNetId)
        {
            this.state = state;
            this.interactorNetId = interactorNetId;
        }

        public readonly PropState state;
        public readonly uint interactorNetId;
    }
}
