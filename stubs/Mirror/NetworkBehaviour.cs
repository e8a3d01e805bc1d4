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
            if (netIdentity == null) Debug.LogWarning(name + " starts on the server without a NetworkIdentity.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnStartClient()
        {
            if (netIdentity == null) Debug.LogWarning(name + " starts on a client without a NetworkIdentity.");
        }

        public virtual void OnStartLocalPlayer() { }
    }

    public class NetworkTransformBase : NetworkBehaviour
    {
        public void ServerTeleport(Vector3 destination, Quaternion rotation) => transform.SetPositionAndRotation(destination, rotation);
    }
}
