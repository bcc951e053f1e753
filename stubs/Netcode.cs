// Stand-in for Unity Netcode for GameObjects and Unity.Collections: byte buffers that really hold the bytes,
// a network manager that is host or client, named messages, and a transport that hands the bytes sent
// to other peers to the host program, and brings in theirs.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    /// <summary>Values written one after another, little-endian; it grows from its first size up to its most.</summary>
    public struct FastBufferWriter : IDisposable
    {
        sealed class Store { public byte[] Bytes; public int Length, Max; }
        readonly Store store;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            store = new Store { Bytes = new byte[size], Max = Math.Max(size, maxSize) };
        }

        public byte[] ToArray() { var a = new byte[store.Length]; Array.Copy(store.Bytes, a, store.Length); return a; }
        public void Dispose() { }

        void Put(byte[] bytes)
        {
            int need = store.Length + bytes.Length;
            if (need > store.Max) throw new OverflowException("Writing past the end of the buffer");
            if (need > store.Bytes.Length)
            {
                var grown = new byte[Math.Min(store.Max, Math.Max(need, store.Bytes.Length * 2))];
                Array.Copy(store.Bytes, grown, store.Length);
                store.Bytes = grown;
            }
            Array.Copy(bytes, 0, store.Bytes, store.Length, bytes.Length);
            store.Length = need;
        }

        public void WriteValueSafe(byte v) => Put(new[] { v });
        public void WriteValueSafe(bool v) => Put(new[] { (byte)(v ? 1 : 0) });
        public void WriteValueSafe(short v) => Put(BitConverter.GetBytes(v));
        public void WriteValueSafe(int v) => Put(BitConverter.GetBytes(v));
        public void WriteValueSafe(ulong v) => Put(BitConverter.GetBytes(v));
        public void WriteValueSafe(float v) => Put(BitConverter.GetBytes(v));
        public void WriteValueSafe(Vector3 v) { WriteValueSafe(v.x); WriteValueSafe(v.y); WriteValueSafe(v.z); }

        /// <summary>Its length, then its characters as two bytes each.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe(s.Length);
            Put(Encoding.Unicode.GetBytes(s));
        }
    }

    /// <summary>Reads values back in the order they were written; reading past the end throws.</summary>
    public struct FastBufferReader : IDisposable
    {
        sealed class Store { public byte[] Bytes; public int Position; }
        readonly Store store;

        public FastBufferReader(FastBufferWriter writer, Allocator allocator) : this(writer.ToArray(), allocator) { }

        public FastBufferReader(byte[] bytes, Allocator allocator) { store = new Store { Bytes = bytes }; }

        public void Dispose() { }

        int Take(int count)
        {
            if (store.Position + count > store.Bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            int at = store.Position;
            store.Position += count;
            return at;
        }

        public void ReadValueSafe(out byte v) => v = store.Bytes[Take(1)];
        public void ReadValueSafe(out bool v) => v = store.Bytes[Take(1)] != 0;
        public void ReadValueSafe(out short v) => v = BitConverter.ToInt16(store.Bytes, Take(2));
        public void ReadValueSafe(out int v) => v = BitConverter.ToInt32(store.Bytes, Take(4));
        public void ReadValueSafe(out ulong v) => v = BitConverter.ToUInt64(store.Bytes, Take(8));
        public void ReadValueSafe(out float v) => v = BitConverter.ToSingle(store.Bytes, Take(4));
        public void ReadValueSafe(out Vector3 v) { ReadValueSafe(out float x); ReadValueSafe(out float y); ReadValueSafe(out float z); v = new Vector3(x, y, z); }

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out int length);
            if (length < 0) throw new OverflowException("A string of negative length");
            s = Encoding.Unicode.GetString(store.Bytes, Take(length * 2), length * 2);
        }
    }

    /// <summary>Named messages: handlers by name, and sends handed to the transport.</summary>
    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        readonly StandInTransport transport;

        internal CustomMessagingManager(StandInTransport transport) { this.transport = transport; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
            => transport.Sent.Add(new StandInTransport.Message(name, clientId, messageStream.ToArray()));

        internal void Deliver(string name, ulong sender, byte[] bytes)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(bytes, Allocator.Temp));
        }
    }

    /// <summary>Where the bytes go: the host program takes what was sent, and brings in what other peers send.</summary>
    public sealed class StandInTransport
    {
        public readonly struct Message
        {
            public Message(string name, ulong peer, byte[] bytes) { Name = name; Peer = peer; Bytes = bytes; }
            public string Name { get; }
            public ulong Peer { get; }
            public byte[] Bytes { get; }
        }

        internal NetworkManager Manager;

        /// <summary>Named messages sent to other peers, oldest first; the peer is whom it went to.</summary>
        public readonly List<Message> Sent = new List<Message>();

        /// <summary>A named message from another peer, handed to the handler registered for its name.</summary>
        public void Receive(string name, ulong sender, byte[] bytes)
        {
            if (Manager.IsListening) Manager.CustomMessagingManager.Deliver(name, sender, bytes);
        }
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        readonly List<ulong> clients = new List<ulong>();

        public static NetworkManager Singleton { get; private set; }

        public StandInTransport Transport { get; } = new StandInTransport();
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => clients;
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        void Awake() { Singleton = this; Transport.Manager = this; }
        void OnDestroy() { if (Singleton == this) Singleton = null; }

        /// <summary>Server and client at once, as client 0.</summary>
        public bool StartHost()
        {
            Start(true, ServerClientId);
            clients.Add(ServerClientId);
            return true;
        }

        /// <summary>A client, given its id by the server it joins.</summary>
        public bool StartClient(ulong clientId)
        {
            Start(false, clientId);
            return true;
        }

        void Start(bool server, ulong id)
        {
            IsListening = true; IsServer = server; LocalClientId = id;
            CustomMessagingManager = new CustomMessagingManager(Transport);
            clients.Clear();
        }

        /// <summary>On the host: another peer has joined, or has gone.</summary>
        public void ConnectClient(ulong clientId) => clients.Add(clientId);
        public void DisconnectClient(ulong clientId) => clients.Remove(clientId);
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public uint PrefabIdHash { get; set; }
        public bool IsSpawned { get; internal set; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public ulong OwnerClientId { get; set; }
        public bool IsOwner => OwnerClientId == (NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening ? NetworkManager.Singleton.LocalClientId : 0);
    }
}
