// Replacement for Mirror: the client side, switched between the in-process clients (see LocalNetwork).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Mirror
{
    public delegate GameObject SpawnHandlerDelegate(SpawnMessage msg);
    public delegate void UnSpawnDelegate(GameObject spawned);

    public static class NetworkClient
    {
        internal static readonly LocalClient home = new(false);
        /// <summary>
        /// Mirror has one static client per process; here every member reads the LocalClient in
        /// current, which LocalClient.Use switches, so several in-process clients share this API.
        /// </summary>
        internal static LocalClient current = home;

        public static bool active => current.active;
        public static bool isConnected => current.active;
        public static bool ready => current.active && current.connection.isReady;
        public static NetworkConnectionToServer connection => current.connection;
        public static Dictionary<uint, NetworkIdentity> spawned => current.spawned;

        /// <summary>
        /// Unlike Mirror's NetworkClient.Connect, which is public and takes an address, this marks
        /// the connection authenticated and ready at once without a NetworkClient.Ready call, and
        /// only remote clients send the ReadyMessage.
        /// </summary>
        internal static void Connect()
        {
            current.connection = new NetworkConnectionToServer(current) { isAuthenticated = true, isReady = true };
            current.active = true;
            RegisterMessageHandlers();
            if (current.remote) current.connection.Send(new ReadyMessage());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterMessageHandlers()
        {
            RegisterHandler<SpawnMessage>(message => OnSpawn(message));
            RegisterHandler<ObjectDestroyMessage>(OnObjectDestroy);
            RegisterHandler<RpcMessage>(OnRpc);
        }

        public static void RegisterHandler<T>(Action<T> handler) where T : struct, NetworkMessage =>
            current.handlers[MessagePacking.IdOf<T>()] = reader => handler(MessagePacking.Unpack<T>(reader));

        public static void Send<T>(T message) where T : struct, NetworkMessage
        {
            if (!current.active) { Debug.LogWarning("NetworkClient.Send while not connected: " + typeof(T).Name); return; }
            current.connection.Send(message);
        }

        public static void Disconnect() => current.connection?.Disconnect();

        public static void RegisterSpawnHandler(uint assetId, SpawnHandlerDelegate spawnHandler, UnSpawnDelegate unspawnHandler)
        {
            current.spawnHandlers[assetId] = spawnHandler;
            current.unspawnHandlers[assetId] = unspawnHandler;
        }

        /// <summary>
        /// Mirror looks the asset id up in prefabs registered with NetworkClient.RegisterPrefab;
        /// this stub scans NetworkManager.singleton.spawnPrefabs on every call instead.
        /// </summary>
        public static bool GetPrefab(uint assetId, out GameObject prefab)
        {
            prefab = null;
            NetworkManager manager = NetworkManager.singleton;
            if (assetId == 0 || manager == null || manager.spawnPrefabs == null) return false;
            foreach (GameObject candidate in manager.spawnPrefabs)
            {
                NetworkIdentity identity = candidate != null ? candidate.GetComponent<NetworkIdentity>() : null;
                if (identity != null && identity.assetId == assetId) { prefab = candidate; return true; }
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void OnSpawn(SpawnMessage message)
        {
            if (current.spawned.ContainsKey(message.netId)) return;
            GameObject obj = null;
            if (current.spawnHandlers.TryGetValue(message.assetId, out SpawnHandlerDelegate handler)) obj = handler(message);
            else if (GetPrefab(message.assetId, out GameObject prefab)) obj = UnityEngine.Object.Instantiate(prefab, message.position, message.rotation);
            NetworkIdentity identity = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
            if (identity == null) { Debug.LogWarning("Client could not spawn asset " + message.assetId + " (net id " + message.netId + ")."); return; }
            if (!obj.activeSelf) obj.SetActive(true);
            obj.transform.SetPositionAndRotation(message.position, message.rotation);
            obj.transform.localScale = message.scale;
            identity.netId = message.netId;
            identity.assetId = message.assetId;
            identity.world = current;
            identity.isOwned = message.isOwner;
            identity.isLocalPlayer = message.isLocalPlayer;
            if (message.isLocalPlayer) current.connection.identity = identity;
            current.spawned[message.netId] = identity;
            identity.StartClient();
        }

        private static void OnRpc(RpcMessage message)
        {
            if (!current.spawned.TryGetValue(message.netId, out NetworkIdentity identity) || identity == null) return;
            NetworkBehaviour[] behaviours = identity.GetComponentsInChildren<NetworkBehaviour>(true);
            if (message.componentIndex >= 0 && message.componentIndex < behaviours.Length)
                behaviours[message.componentIndex].InvokeRpc(message.functionHash, new NetworkReader(message.payload));
        }

        private static void OnObjectDestroy(ObjectDestroyMessage message)
        {
            if (!current.spawned.TryGetValue(message.netId, out NetworkIdentity identity)) return;
            current.spawned.Remove(message.netId);
            if (identity == null) return;
            if (current.unspawnHandlers.TryGetValue(identity.assetId, out UnSpawnDelegate unspawn)) unspawn(identity.gameObject);
            else UnityEngine.Object.Destroy(identity.gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Shutdown()
        {
            current.Drop();
            if (current.remote)
                foreach (NetworkIdentity identity in current.spawned.Values)
                    if (identity != null) UnityEngine.Object.Destroy(identity.gameObject);
            current.spawned.Clear();
            current.handlers.Clear();
            current.spawnHandlers.Clear();
            current.unspawnHandlers.Clear();
            current.active = false;
            current.connection = null;
        }
    }
}
