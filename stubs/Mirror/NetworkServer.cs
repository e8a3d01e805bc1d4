// Replacement for Mirror: the in-process server.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        private static bool listening;
        private static uint nextNetId;
        internal static int nextConnectionId;
        private static readonly Dictionary<int, Action<NetworkConnectionToClient, NetworkReader>> handlers = new();

        /// <summary>
        /// active here is also false whenever a remote client's context is current; in Mirror it
        /// only reflects whether the server is listening.
        /// </summary>
        public static bool active => listening && !NetworkClient.current.remote;
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new();

        internal static void Listen()
        {
            listening = true;
            nextNetId = 0;
            nextConnectionId = 1;
            RegisterMessageHandlers();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterMessageHandlers() => RegisterHandler<ReadyMessage>(OnReady);

        /// <summary>
        /// In this stub, handlers run for any connection, and a second registration silently
        /// replaces the first. Mirror's RegisterHandler also takes a requireAuthentication flag,
        /// which is true by default.
        /// </summary>
        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler) where T : struct, NetworkMessage =>
            handlers[MessagePacking.IdOf<T>()] = (connection, reader) => handler(connection, MessagePacking.Unpack<T>(reader));

        internal static void Receive(NetworkConnectionToClient from, byte[] bytes)
        {
            if (!listening || !connections.TryGetValue(from.connectionId, out NetworkConnectionToClient known) || known != from) return;
            using (NetworkClient.home.Use())
            {
                NetworkReader reader = new(bytes);
                int id = reader.ReadInt();
                if (!handlers.TryGetValue(id, out Action<NetworkConnectionToClient, NetworkReader> handler)) { Debug.LogWarning("Server has no handler for message id " + id + "."); return; }
                try { handler(from, reader); }
                catch (Exception e) { Debug.LogError("Server message handler failed, disconnecting connection " + from.connectionId + ": " + e); from.Disconnect(); }
            }
        }

        private static void OnReady(NetworkConnectionToClient connection, ReadyMessage message)
        {
            connection.isReady = true;
            foreach (NetworkIdentity identity in spawned.Values)
                if (identity != null) connection.Send(SpawnMessageFor(identity, connection));
        }

        public static void SendToAll<T>(T message) where T : struct, NetworkMessage
        {
            if (!active) return;
            foreach (NetworkConnectionToClient connection in connections.Values) connection.Send(message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            // Spawn throws here when there is no active server or no NetworkIdentity; Mirror logs
            // an error and returns instead.
            if (!active) throw new InvalidOperationException("NetworkServer.Spawn needs an active server.");
            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity == null) throw new InvalidOperationException(obj.name + " has no NetworkIdentity.");
            if (identity.netId != 0 && spawned.ContainsKey(identity.netId)) return;
            identity.netId = ++nextNetId;
            identity.isServer = true;
            identity.connectionToClient = ownerConnection;
            spawned[identity.netId] = identity;
            LocalClient host = NetworkClient.home;
            if (host.active)
            {
                identity.isOwned = ownerConnection != null && ownerConnection == host.ServerConnection;
                identity.isLocalPlayer = identity.isOwned && ownerConnection.identity == identity;
                host.spawned[identity.netId] = identity;
            }
            identity.StartServer();
            if (host.active) identity.StartClient();
            foreach (NetworkConnectionToClient connection in connections.Values)
                if (connection.isReady && connection.client.remote) connection.Send(SpawnMessageFor(identity, connection));
        }

        private static SpawnMessage SpawnMessageFor(NetworkIdentity identity, NetworkConnectionToClient connection)
        {
            Transform t = identity.transform;
            return new SpawnMessage
            {
                netId = identity.netId,
                isOwner = identity.connectionToClient == connection,
                isLocalPlayer = connection.identity == identity,
                assetId = identity.assetId,
                position = t.position,
                rotation = t.rotation,
                scale = t.localScale
            };
        }

        public static void Destroy(GameObject obj)
        {
            NetworkIdentity identity = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
            if (identity != null && identity.netId != 0 && spawned.TryGetValue(identity.netId, out NetworkIdentity known) && known == identity)
            {
                spawned.Remove(identity.netId);
                NetworkClient.home.spawned.Remove(identity.netId);
                foreach (NetworkConnectionToClient connection in connections.Values)
                    if (connection.client.remote) connection.Send(new ObjectDestroyMessage { netId = identity.netId });
            }
            if (obj != null) UnityEngine.Object.Destroy(obj);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Shutdown()
        {
            listening = false;
            connections.Clear();
            spawned.Clear();
            handlers.Clear();
        }
    }
}
