// Replacement for Mirror: the network identity of a spawned object.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Mirror
{
    public class NetworkIdentity : MonoBehaviour
    {
        [SerializeField] private uint _assetId;

        public uint assetId { get => _assetId; internal set => _assetId = value; }
        [field: NonSerialized] public uint netId { get; internal set; }
        [field: NonSerialized] public bool isServer { get; internal set; }
        [field: NonSerialized] public bool isLocalPlayer { get; internal set; }
        [field: NonSerialized] public bool isOwned { get; internal set; }
        [field: NonSerialized] public NetworkConnectionToClient connectionToClient { get; internal set; }

        [NonSerialized] internal LocalClient world;

        private void Awake() => InitializeNetworkBehaviours();

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void InitializeNetworkBehaviours()
        {
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.netIdentity = this;
        }

        internal void StartServer()
        {
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true)) behaviour.OnStartServer();
        }

        internal void StartClient()
        {
            NetworkBehaviour[] behaviours = GetComponentsInChildren<NetworkBehaviour>(true);
            foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStartClient();
            // Only OnStartClient and OnStartLocalPlayer run here; Mirror also calls
            // OnStartAuthority on owned objects.
            if (isLocalPlayer)
                foreach (NetworkBehaviour behaviour in behaviours) behaviour.OnStartLocalPlayer();
        }

        private void OnDestroy()
        {
            if (netId == 0) return;
            if (isServer && NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity known) && known == this)
            {
                NetworkServer.spawned.Remove(netId);
                NetworkClient.home.spawned.Remove(netId);
            }
            if (world != null && world.spawned.TryGetValue(netId, out known) && known == this) world.spawned.Remove(netId);
        }
    }
}
