// Stand-in for the game: the pawn's inventory slots, their commands and their save entries.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

namespace YAPYAP
{
    public class PawnInventory : NetworkBehaviour
    {
        private const int SlotCount = 3;

        private int currentMainHandSlot;
        private Pawn pawn;

        public List<InventoryItem> Items { get; } = new List<InventoryItem>();
        public int CurrentMainHandSlot => currentMainHandSlot;
        public int NetworkCurrentMainHandSlot { get => currentMainHandSlot; set => currentMainHandSlot = value; }

        private Pawn Owner => pawn != null ? pawn : pawn = GetComponent<Pawn>();

        private string SaveKey => "PLAYER." + Owner.PlayerId + ".INVENTORY";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnStartServer()
        {
            base.OnStartServer();
            while (Items.Count < SlotCount) Items.Add(InventoryItem.Empty);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnStartClient()
        {
            base.OnStartClient();
            while (Items.Count < SlotCount) Items.Add(InventoryItem.Empty);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsFull()
        {
            for (int i = 0; i < SlotCount && i < Items.Count; i++)
                if (Items[i].IsEmpty) return false;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ServerTryAddItem(NetworkPuppetProp prop)
        {
            for (int i = 0; i < SlotCount && i < Items.Count; i++)
                if (Items[i].IsEmpty) return ServerAddItemToSlot(prop, i);
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ServerAddItemToSlot(NetworkPuppetProp prop, int slot)
        {
            if (prop == null || slot < 0 || slot >= SlotCount || slot >= Items.Count || !Items[slot].IsEmpty) return false;
            Items[slot] = new InventoryItem(prop);
            // However it got here (picked up, bought, restored from the save), a stored item is held by this pawn.
            prop.SetState(PropState.Gone, netId);
            prop.OnEnteredInventory();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public NetworkPuppetProp ServerRemoveFromSlot(int slot)
        {
            if (slot < 0 || slot >= SlotCount || slot >= Items.Count || Items[slot].IsEmpty) return null;
            NetworkPuppetProp prop = Items[slot].PropInstance;
            Items[slot] = InventoryItem.Empty;
            prop.OnExitedInventory();
            return prop;
        }

        public bool ServerTryPickupInventorySlotOnly(NetworkPuppetProp prop, int slot) => ServerAddItemToSlot(prop, slot);

        public bool ServerTryPickup(NetworkPuppetProp prop, int slot) => ServerAddItemToSlot(prop, slot) || ServerTryAddItem(prop);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectSlotWithMainHand(int slot)
        {
            if (slot < 0 || slot >= SlotCount) return;
            NetworkCurrentMainHandSlot = slot;
        }

        public void CmdSelectSlotWithMainHand(int slot) { SelectSlotWithMainHand(slot); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void UserCode_CmdMoveItemInInventory__UInt32__Int32(uint propNetId, int slot)
        {
            if (slot < 0 || slot >= SlotCount || slot >= Items.Count) return;
            int from = Items.FindIndex(item => !item.IsEmpty && item.PropInstance.GetComponent<NetworkIdentity>().netId == propNetId);
            if (from < 0) return;
            InventoryItem moved = Items[from];
            Items[from] = Items[slot];
            Items[slot] = moved;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void UserCode_CmdSwapSlotWithRightHand__Int32(int slot)
        {
            if (slot < 0 || slot >= SlotCount || slot >= Items.Count || Owner.PropInteractions == null) return;
            NetworkPuppetProp held = Owner.PropInteractions.NetworkCurrentRightHandNetworkProp;
            NetworkPuppetProp stored = ServerRemoveFromSlot(slot);
            Owner.PropInteractions.NetworkCurrentRightHandNetworkProp = stored;
            if (held != null) ServerAddItemToSlot(held, slot);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void UserCode_CmdCycleSlot__Boolean(bool forward)
        {
            int next = (currentMainHandSlot + (forward ? 1 : -1) + SlotCount) % SlotCount;
            NetworkCurrentMainHandSlot = Mathf.Clamp(next, 0, SlotCount - 1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ServerSerializeToKvp(SaveManager save, string key)
        {
            for (int i = 0; i < SlotCount; i++)
            {
                NetworkPuppetProp prop = i < Items.Count ? Items[i].PropInstance : null;
                string slotKey = key + "." + i;
                save.SetString(slotKey, prop != null ? PropPersistence.FormatAssetId(prop.GetComponent<NetworkIdentity>().assetId) : "");
                if (prop != null) PropPersistence.TrySerializeCustomPropData(slotKey, prop);
            }
            save.SetInt(key + ".MAINHAND", Mathf.Clamp(currentMainHandSlot, 0, SlotCount - 1));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ServerTryRestoreFromKvp(SaveManager save, string key)
        {
            bool restored = false;
            while (Items.Count < SlotCount) Items.Add(InventoryItem.Empty);
            for (int i = 0; i < SlotCount; i++)
            {
                string slotKey = key + "." + i;
                if (!save.TryGetString(slotKey, out string asset) || asset.Length == 0) continue;
                if (TryRestoreProp(save, slotKey, asset, out NetworkPuppetProp prop) && ServerAddItemToSlot(prop, i)) restored = true;
            }
            if (save.TryGetInt(key + ".MAINHAND", out int slot)) NetworkCurrentMainHandSlot = Mathf.Clamp(slot, 0, SlotCount - 1);
            return restored;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool TryRestoreProp(SaveManager save, string key, string asset, out NetworkPuppetProp prop)
        {
            prop = null;
            NetworkIdentity prefab = null;
            if (!PropPersistence.TryParseAssetId(asset, out uint assetId) || GameManager.Instance == null || !GameManager.Instance.TryGetNetworkPrefabFromAssetId(assetId, ref prefab)) return false;
            NetworkIdentity spawned = YapNetworkManager.SpawnNetworkPrefab(prefab, transform.position, Quaternion.identity, prefab.transform.localScale, true);
            prop = spawned != null ? spawned.GetComponent<NetworkPuppetProp>() : null;
            if (prop == null) return false;
            PropPersistence.TryDeserializeCustomPropData(key, prop);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ServerPersistInventory()
        {
            if (Owner == null || string.IsNullOrEmpty(Owner.PlayerId) || !Service.Get(out SaveManager save)) return;
            ServerSerializeToKvp(save, SaveKey);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ServerRestoreInventory()
        {
            return Owner != null && !string.IsNullOrEmpty(Owner.PlayerId) && Service.Get(out SaveManager save) && ServerTryRestoreFromKvp(save, SaveKey);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SvDropAllItemsFromInventory()
        {
            for (int i = 0; i < Items.Count; i++)
            {
                NetworkPuppetProp prop = Items[i].PropInstance;
                if (prop == null) continue;
                Items[i] = InventoryItem.Empty;
                prop.OnExitedInventory();
                prop.transform.position = transform.position;
                prop.OnDropped();
            }
        }
    }
}
