// Replacement for Mirror: the in-process transport (host, extra clients, message queue) and its stand-in API.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public sealed class LocalClient
    {
        internal readonly bool remote;
        internal bool active;
        internal NetworkConnectionToServer connection;
        internal readonly Dictionary<int, Action<NetworkReader>> handlers = new();
        internal readonly Dictionary<uint, NetworkIdentity> spawned = new();
        internal readonly Dictionary<uint, SpawnHandlerDelegate> spawnHandlers = new();
        internal readonly Dictionary<uint, UnSpawnDelegate> unspawnHandlers = new();

        internal LocalClient(bool remote) => this.remote = remote;

        public NetworkConnectionToClient ServerConnection { get; internal set; }

        public IDisposable Use() => new Scope(this);

        internal void Drop()
        {
            active = false;
            if (connection != null) connection.isReady = false;
            if (ServerConnection == null) return;
            ServerConnection.isReady = false;
            if (NetworkServer.connections.TryGetValue(ServerConnection.connectionId, out NetworkConnectionToClient c) && c == ServerConnection)
                NetworkServer.connections.Remove(ServerConnection.connectionId);
        }

        internal void Receive(byte[] bytes)
        {
            if (!active) return;
            using (Use())
            {
                NetworkReader reader = new(bytes);
                int id = reader.ReadInt();
                if (!handlers.TryGetValue(id, out Action<NetworkReader> handler)) { Debug.LogWarning("Client has no handler for message id " + id + "."); return; }
                try { handler(reader); }
                catch (Exception e) { Debug.LogError("Client message handler failed, disconnecting: " + e); Drop(); }
            }
        }

        private sealed class Scope : IDisposable
        {
            private readonly LocalClient previous = NetworkClient.current;

            internal Scope(LocalClient client) => NetworkClient.current = client;

            public void Dispose() => NetworkClient.current = previous;
        }
    }

    public static class LocalNetwork
    {
        private static readonly Queue<(LocalClient to, NetworkConnectionToClient from, byte[] bytes)> pending = new();
        private static readonly List<LocalClient> clients = new();
        private static GameObject loop;

        public static void StartHost()
        {
            if (NetworkServer.active) throw new InvalidOperationException("The host is already running.");
            NetworkServer.Listen();
            LocalClient host = NetworkClient.home;
            host.ServerConnection = new NetworkConnectionToClient(host, 0) { isAuthenticated = true, isReady = true };
            NetworkServer.connections[0] = host.ServerConnection;
            using (host.Use()) NetworkClient.Connect();
            loop = new GameObject("LocalNetwork");
            loop.AddComponent<LocalNetworkLoop>();
            UnityEngine.Object.DontDestroyOnLoad(loop);
        }

        public static LocalClient AddClient()
        {
            if (!NetworkServer.active) throw new InvalidOperationException("Start the host first.");
            LocalClient client = new(true);
            client.ServerConnection = new NetworkConnectionToClient(client, NetworkServer.nextConnectionId++) { isAuthenticated = true };
            NetworkServer.connections[client.ServerConnection.connectionId] = client.ServerConnection;
            clients.Add(client);
            using (client.Use()) NetworkClient.Connect();
            Flush();
            return client;
        }

        public static void AddPlayer(NetworkConnectionToClient connection, GameObject player)
        {
            connection.identity = player.GetComponent<NetworkIdentity>();
            NetworkServer.Spawn(player, connection);
        }

        public static void Flush()
        {
            while (pending.Count > 0)
            {
                (LocalClient to, NetworkConnectionToClient from, byte[] bytes) = pending.Dequeue();
                if (to != null) to.Receive(bytes);
                else NetworkServer.Receive(from, bytes);
            }
        }

        public static void Shutdown()
        {
            foreach (LocalClient client in clients)
                using (client.Use()) NetworkClient.Shutdown();
            clients.Clear();
            using (NetworkClient.home.Use()) NetworkClient.Shutdown();
            NetworkServer.Shutdown();
            pending.Clear();
            if (loop != null) UnityEngine.Object.Destroy(loop);
            loop = null;
        }

        internal static void ToClient(LocalClient client, byte[] bytes) => pending.Enqueue((client, null, bytes));

        internal static void ToServer(NetworkConnectionToClient from, byte[] bytes) => pending.Enqueue((null, from, bytes));
    }

    internal sealed class LocalNetworkLoop : MonoBehaviour
    {
        private void LateUpdate() => LocalNetwork.Flush();
    }
}
