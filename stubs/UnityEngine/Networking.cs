// Stand-in for Unity's old networking (UnityEngine.Networking, UNet): messages really serialized to
// bytes and read back, delivered at once between the server and its clients on this machine.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer)
        {
        }

        public virtual void Deserialize(NetworkReader reader)
        {
        }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;

        public NetworkWriter()
        {
            writer = new BinaryWriter(stream);
        }

        public void Write(int value) { writer.Write(value); }
        public void Write(byte value) { writer.Write(value); }
        public void Write(bool value) { writer.Write(value); }
        public void Write(string value) { writer.Write(value); }

        public byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;

        public NetworkReader(byte[] bytes)
        {
            reader = new BinaryReader(new MemoryStream(bytes));
        }

        public int ReadInt32() { return reader.ReadInt32(); }
        public byte ReadByte() { return reader.ReadByte(); }
        public bool ReadBoolean() { return reader.ReadBoolean(); }
        public string ReadString() { return reader.ReadString(); }
    }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class NetworkMessage
    {
        public NetworkConnection conn;
        public NetworkReader reader;

        public T ReadMessage<T>() where T : MessageBase, new()
        {
            T message = new T();
            message.Deserialize(reader);
            return message;
        }

        internal static void Deliver(Dictionary<short, NetworkMessageDelegate> handlers, short msgType, MessageBase message, NetworkConnection conn)
        {
            NetworkWriter writer = new NetworkWriter();
            message.Serialize(writer);
            NetworkMessageDelegate handler;
            // A message type with no registered handler is dropped silently here, while UNet logs
            // an error for an unknown message ID.
            if (handlers.TryGetValue(msgType, out handler))
            {
                NetworkMessage netMsg = new NetworkMessage();
                netMsg.conn = conn;
                netMsg.reader = new NetworkReader(writer.ToArray());
                handler(netMsg);
            }
        }
    }

    /// <summary>The server's connection to one client: what is sent on it reaches that client.</summary>
    public class NetworkConnection
    {
        internal NetworkClient client;

        public bool Send(short msgType, MessageBase message)
        {
            if (client == null || !client.isConnected)
            {
                return false;
            }
            NetworkMessage.Deliver(client.handlers, msgType, message, client.connection);
            return true;
        }
    }

    public class NetworkClient
    {
        internal readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        internal NetworkConnection connection = new NetworkConnection();
        private NetworkConnection toClient;

        public bool isConnected { get; private set; }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            handlers[msgType] = handler;
        }

        public bool Send(short msgType, MessageBase message)
        {
            if (!isConnected || !NetworkServer.active)
            {
                return false;
            }
            NetworkMessage.Deliver(NetworkServer.handlers, msgType, message, toClient);
            return true;
        }

        /// <summary>Stand-in only: connects (again) to the server and returns the server's connection to this client.</summary>
        public NetworkConnection Connect()
        {
            isConnected = true;
            if (toClient == null)
            {
                toClient = new NetworkConnection();
                toClient.client = this;
            }
            return toClient;
        }

        /// <summary>Stand-in only: the connection drops.</summary>
        public void Disconnect()
        {
            // Only the flag changes: unlike UNet, no disconnect message reaches the server's
            // handlers, and a later Connect reuses the same server-side connection.
            isConnected = false;
        }
    }

    public static class NetworkServer
    {
        internal static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        public static bool active { get; set; }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler)
        {
            handlers[msgType] = handler;
        }

        public static void Destroy(GameObject go)
        {
            // Destroys only the local object, while UNet's NetworkServer.Destroy also removes it
            // on every client.
            Object.Destroy(go);
        }
    }

    public class NetworkManager
    {
        public static NetworkManager singleton;
        public NetworkClient client;
    }
}
