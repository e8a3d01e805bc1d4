// Replacement for Mirror: the base of networked components.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Mirror
{
    public class NetworkBehaviour : MonoBehaviour
    {
        private NetworkIdentity identity;

        public NetworkIdentity netIdentity
        {
            get => identity != null ? identity : identity = GetComponentInParent<NetworkIdentity>();
            internal set => identity = value;
        }
        public uint netId => netIdentity != null ? netIdentity.netId : 0;
        public bool isServer => netIdentity != null && netIdentity.isServer;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public NetworkConnectionToClient connectionToClient => netIdentity != null ? netIdentity.connectionToClient : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnStartServer()
        {
            // Unlike Mirror, where OnStartServer and OnStartClient are empty virtual methods, this
            // stub logs a warning when no NetworkIdentity is found.
            if (netIdentity == null) Debug.LogWarning(name + " starts on the server without a NetworkIdentity.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnStartClient()
        {
            if (netIdentity == null) Debug.LogWarning(name + " starts on a client without a NetworkIdentity.");
        }

        public virtual void OnStartLocalPlayer() { }

        // A client RPC: the server sends it to every ready remote client, which runs it on its own copy of this behaviour
        // (found by its index among the identity's behaviours); the host's own client shares the server's objects.
        protected void SendRpc(int functionHash, NetworkWriter args)
        {
            if (!NetworkServer.active || netIdentity == null || netIdentity.netId == 0) return;
            RpcMessage message = new RpcMessage
            {
                netId = netIdentity.netId,
                componentIndex = System.Array.IndexOf(netIdentity.GetComponentsInChildren<NetworkBehaviour>(true), this),
                functionHash = functionHash,
                payload = args.ToArray()
            };
            foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
                if (connection.isReady && connection.client.remote) connection.Send(message);
        }

        protected internal virtual void InvokeRpc(int functionHash, NetworkReader args) { }
    }

    public class NetworkTransformBase : NetworkBehaviour
    {
        /// <summary>
        /// Unlike Mirror, which also teleports clients' copies, this stub only moves the transform
        /// here.
        /// </summary>
        public void ServerTeleport(Vector3 destination, Quaternion rotation) => transform.SetPositionAndRotation(destination, rotation);
    }
}
