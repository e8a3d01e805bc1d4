// Replacement for Mirror: connections between the in-process server and its clients.
namespace Mirror
{
    public abstract class NetworkConnection
    {
        public bool isAuthenticated;
        public bool isReady;

        internal NetworkConnection(LocalClient client) => this.client = client;

        internal readonly LocalClient client;

        public NetworkIdentity identity { get; internal set; }

        /// <summary>
        /// Send takes no channel argument here, while Mirror's Send also accepts a channel id that
        /// defaults to reliable.
        /// </summary>
        public abstract void Send<T>(T message) where T : struct, NetworkMessage;

        public void Disconnect() => client.Drop();
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        public readonly int connectionId;

        internal NetworkConnectionToClient(LocalClient client, int connectionId) : base(client) => this.connectionId = connectionId;

        public override void Send<T>(T message) => LocalNetwork.ToClient(client, MessagePacking.Pack(message));
    }

    public class NetworkConnectionToServer : NetworkConnection
    {
        internal NetworkConnectionToServer(LocalClient client) : base(client) { }

        public override void Send<T>(T message) => LocalNetwork.ToServer(client.ServerConnection, MessagePacking.Pack(message));
    }
}
