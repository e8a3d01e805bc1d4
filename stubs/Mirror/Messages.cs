// Replacement for Mirror: messages and their byte codecs (Writer<T>/Reader<T>, NetworkWriter/NetworkReader).
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage { }

    /// <summary>
    /// Unlike Mirror's SpawnMessage, this has no scene id or payload, so no initial SyncVar state
    /// travels with a spawn.
    /// </summary>
    public struct SpawnMessage : NetworkMessage
    {
        public uint netId;
        public bool isLocalPlayer;
        public bool isOwner;
        public uint assetId;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    internal struct ObjectDestroyMessage : NetworkMessage
    {
        public uint netId;
    }

    internal struct ReadyMessage : NetworkMessage { }

    internal struct RpcMessage : NetworkMessage
    {
        public uint netId;
        public int componentIndex;
        public int functionHash;
        public byte[] payload;
    }

    public static class Writer<T>
    {
        public static Action<NetworkWriter, T> write;
    }

    public static class Reader<T>
    {
        public static Func<NetworkReader, T> read;
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new();
        private readonly BinaryWriter writer;

        public NetworkWriter() => writer = new BinaryWriter(stream);

        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }

        public void WriteBool(bool value) => writer.Write(value);
        public void WriteInt(int value) => writer.Write(value);
        public void WriteUInt(uint value) => writer.Write(value);
        public void WriteFloat(float value) => writer.Write(value);
        public void WriteDouble(double value) => writer.Write(value);
        public void WriteString(string value)
        {
            if (value == null) { writer.Write(-1); return; }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
        public void WriteVector3(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        public void WriteQuaternion(Quaternion value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); writer.Write(value.w); }
        internal void WriteBytes(byte[] value) { writer.Write(value.Length); writer.Write(value); }
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;

        public NetworkReader(byte[] bytes) => reader = new BinaryReader(new MemoryStream(bytes, false));

        public bool ReadBool() => reader.ReadBoolean();
        public int ReadInt() => reader.ReadInt32();
        public uint ReadUInt() => reader.ReadUInt32();
        public float ReadFloat() => reader.ReadSingle();
        public double ReadDouble() => reader.ReadDouble();
        public string ReadString()
        {
            int length = reader.ReadInt32();
            if (length < 0) return null;
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }
        public Vector3 ReadVector3() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        public Quaternion ReadQuaternion() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        internal byte[] ReadBytes()
        {
            int length = reader.ReadInt32();
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new EndOfStreamException();
            return bytes;
        }
    }

    internal static class MessagePacking
    {
        private static class Id<T>
        {
            internal static readonly int Value = Hash(typeof(T).FullName);
        }

        /// <summary>
        /// Only these four messages get codecs, where Mirror's weaver generates them for every
        /// NetworkMessage; Pack or Unpack of any other type throws unless Writer&lt;T&gt;.write and
        /// Reader&lt;T&gt;.read are set first.
        /// </summary>
        static MessagePacking()
        {
            Writer<SpawnMessage>.write = (w, m) =>
            {
                w.WriteUInt(m.netId);
                w.WriteBool(m.isLocalPlayer);
                w.WriteBool(m.isOwner);
                w.WriteUInt(m.assetId);
                w.WriteVector3(m.position);
                w.WriteQuaternion(m.rotation);
                w.WriteVector3(m.scale);
            };
            Reader<SpawnMessage>.read = r => new SpawnMessage
            {
                netId = r.ReadUInt(), isLocalPlayer = r.ReadBool(), isOwner = r.ReadBool(), assetId = r.ReadUInt(),
                position = r.ReadVector3(), rotation = r.ReadQuaternion(), scale = r.ReadVector3()
            };
            Writer<ObjectDestroyMessage>.write = (w, m) => w.WriteUInt(m.netId);
            Reader<ObjectDestroyMessage>.read = r => new ObjectDestroyMessage { netId = r.ReadUInt() };
            Writer<ReadyMessage>.write = (w, m) => { };
            Reader<ReadyMessage>.read = r => default;
            Writer<RpcMessage>.write = (w, m) => { w.WriteUInt(m.netId); w.WriteInt(m.componentIndex); w.WriteInt(m.functionHash); w.WriteBytes(m.payload); };
            Reader<RpcMessage>.read = r => new RpcMessage { netId = r.ReadUInt(), componentIndex = r.ReadInt(), functionHash = r.ReadInt(), payload = r.ReadBytes() };
        }

        /// <summary>
        /// Message ids are 32-bit FNV-1a hashes of the type's full name, where Mirror uses a 16-bit
        /// id from its own stable hash, so these bytes differ from Mirror's wire format.
        /// </summary>
        private static int Hash(string text)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in text) hash = (hash ^ c) * 16777619;
                return (int)hash;
            }
        }

        internal static int IdOf<T>() => Id<T>.Value;

        internal static byte[] Pack<T>(T message)
        {
            Action<NetworkWriter, T> write = Writer<T>.write ?? throw new InvalidOperationException("No Writer<" + typeof(T).FullName + ">.write is set.");
            NetworkWriter writer = new();
            writer.WriteInt(Id<T>.Value);
            write(writer, message);
            return writer.ToArray();
        }

        internal static T Unpack<T>(NetworkReader reader)
        {
            Func<NetworkReader, T> read = Reader<T>.read ?? throw new InvalidOperationException("No Reader<" + typeof(T).FullName + ">.read is set.");
            return read(reader);
        }
    }
}
