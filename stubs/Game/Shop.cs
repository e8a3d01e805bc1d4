// Stand-in for the game: the shop, its listings and the shopkeeper.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

namespace YAPYAP
{
    public class Shop : NetworkBehaviour
    {
        [Serializable]
        public class Section
        {
            [Serializable]
            public class Pool
            {
                public NetworkPuppetProp prop;
                public float weight;
            }

            public Pool[] propPool = new Pool[0];

            internal NetworkPuppetProp Pick(float roll)
            {
                float total = 0f;
                foreach (Pool pool in propPool) if (pool != null && pool.prop != null && pool.weight > 0f) total += pool.weight;
                roll *= total;
                foreach (Pool pool in propPool)
                {
                    if (pool == null || pool.prop == null || pool.weight <= 0f) continue;
                    roll -= pool.weight;
                    if (roll < 0f) return pool.prop;
                }
                return null;
            }
        }

        private const string ActiveListingsKey = "GAME.SHOP_ACTIVE";

        [SerializeField] private Section wandSection = new Section();
        [SerializeField] private ShopListing[] allListings = new ShopListing[0];
        [SerializeField] private float sellPriceMultiplier = 0.5f;
        [SerializeField] private int restockPrice = 50;
        [SerializeField] private int restockPriceIncrease = 25;
        private int restocksBought;

        public List<uint> ListingObjectNetIds { get; } = new List<uint>();
        public int CurrentRestockPrice => restockPrice + restockPriceIncrease * restocksBought;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() { EnsureListingIds(); }

        private void EnsureListingIds()
        {
            while (ListingObjectNetIds.Count < allListings.Length) ListingObjectNetIds.Add(0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnStartServer()
        {
            base.OnStartServer();
            if (!Service.Get(out SaveManager save) || !TryRestoreShop(save)) Restock();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Restock()
        {
            EnsureListingIds();
            for (int i = 0; i < allListings.Length; i++)
            {
                if (ListingObjectNetIds[i] != 0 && NetworkServer.spawned.TryGetValue(ListingObjectNetIds[i], out NetworkIdentity old)) NetworkServer.Destroy(old.gameObject);
                ListingObjectNetIds[i] = 0;
                NetworkPuppetProp prop = wandSection.Pick(UnityEngine.Random.value);
                if (prop != null) SpawnListing(i, prop);
            }
        }

        public bool TryBuyRestock()
        {
            GameManager game = GameManager.Instance;
            if (game == null || game.Gold < CurrentRestockPrice) return false;
            game.ModifyGold(-CurrentRestockPrice);
            restocksBought++;
            Restock();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnListing(int index, NetworkPuppetProp prefab)
        {
            Transform point = allListings[index].point;
            NetworkIdentity spawned = YapNetworkManager.SpawnNetworkPrefab(prefab.GetComponent<NetworkIdentity>(), point.position, point.rotation, prefab.transform.localScale, false);
            NetworkPuppetProp prop = spawned != null ? spawned.GetComponent<NetworkPuppetProp>() : null;
            if (prop == null) return;
            SetUpItemPurchasable(prop, true);
            ListingObjectNetIds[index] = prop.netId;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryRestoreShop(SaveManager save)
        {
            if (!save.TryGetString(ActiveListingsKey, out string active) || string.IsNullOrEmpty(active)) return false;
            EnsureListingIds();
            foreach (string record in active.Split(','))
            {
                string[] fields = record.Split(':');
                if (fields.Length != 3 || fields[2] != "0" || !int.TryParse(fields[0], out int index) || index < 0 || index >= allListings.Length) continue;
                if (!PropPersistence.TryParseAssetId(fields[1], out uint assetId)) continue;
                foreach (Section.Pool pool in wandSection.propPool)
                    if (pool != null && pool.prop != null && pool.prop.GetComponent<NetworkIdentity>().assetId == assetId) { SpawnListing(index, pool.prop); break; }
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetUpItemPurchasable(NetworkPuppetProp prop, bool purchasable)
        {
            prop.IsShopItem = purchasable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetSellPrice(NetworkPuppetProp prop)
        {
            return prop.purchasePrice <= 0 ? 0 : Mathf.Max(1, Mathf.RoundToInt(prop.purchasePrice * sellPriceMultiplier));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CanPurchaseItem(NetworkIdentity buyer, Interactable item)
        {
            return buyer != null && item is NetworkPuppetProp prop && prop.IsShopItem && GameManager.Instance != null && GameManager.Instance.Gold >= prop.purchasePrice;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PurchaseItem(Interactable item, NetworkIdentity buyer)
        {
            if (!CanPurchaseItem(buyer, item)) return;
            NetworkPuppetProp prop = (NetworkPuppetProp)item;
            GameManager.Instance.ModifyGold(-prop.purchasePrice);
            SetUpItemPurchasable(prop, false);
            int index = ListingObjectNetIds.IndexOf(prop.netId);
            if (index >= 0) ListingObjectNetIds[index] = 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CanSellItem(NetworkIdentity seller, Interactable item)
        {
            return seller != null && item is NetworkPuppetProp prop && !prop.IsShopItem;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTrySellItem(NetworkIdentity seller, Interactable item)
        {
            if (!CanSellItem(seller, item)) return;
            NetworkPuppetProp prop = (NetworkPuppetProp)item;
            GameManager.Instance.ModifyGold(GetSellPrice(prop));
            NetworkServer.Destroy(prop.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            ListingObjectNetIds.Clear();
        }
    }

    public class ShopListing : MonoBehaviour
    {
        public Transform point;

        private void Awake() { if (point == null) point = transform; }
    }
}

namespace YAPYAP.Npc.Shopkeeper
{
    public class ShopkeeperStateMachine : NetworkBehaviour
    {
        public NpcBehaviour _npcBehaviour;
        [SerializeField] private Shop _shop;
        [SerializeField] private Collider _collider;

        private void Awake()
        {
            if (_npcBehaviour == null) _npcBehaviour = GetComponentInParent<NpcBehaviour>();
            if (_collider == null) _collider = GetComponentInParent<Collider>();
            if (_shop == null) _shop = GetComponentInParent<Shop>();
            if (_shop == null) _shop = FindFirstObjectByType<Shop>();
        }
    }
}
