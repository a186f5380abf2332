// Stand-in for Unity Netcode and Unity.Collections: named custom messages travel through an
// in-process transport between NetworkManager objects on this machine. A sent message waits in the
// recipient's inbox until the host calls DeliverPending on it, which makes it the Singleton and
// hands each message to the registered handler with the sender's client id.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; set; }

        private readonly List<ulong> connected = new List<ulong>();
        private readonly Queue<(ulong Sender, string Name, byte[] Bytes)> inbox = new Queue<(ulong, string, byte[])>();
        private NetworkManager server;
        private readonly Dictionary<ulong, NetworkManager> peers = new Dictionary<ulong, NetworkManager>();

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        /// <summary>Connected client ids, the server's own included; on a client only its own.</summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => connected;

        public bool StartServer()
        {
            IsServer = true;
            IsListening = true;
            LocalClientId = ServerClientId;
            connected.Add(ServerClientId);
            peers[ServerClientId] = this;
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        /// <summary>Host call: connects this manager to a listening server in this process.</summary>
        public bool StartClient(NetworkManager host)
        {
            if (host == null || !host.IsServer || !host.IsListening) return false;
            server = host;
            IsListening = true;
            LocalClientId = (ulong)host.peers.Count;
            host.peers[LocalClientId] = this;
            host.connected.Add(LocalClientId);
            connected.Add(LocalClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            return true;
        }

        internal void Send(string name, ulong recipient, byte[] bytes)
        {
            NetworkManager hub = IsServer ? this : server;
            if (hub == null || !hub.peers.TryGetValue(recipient, out NetworkManager target) || !target.IsListening) return;
            target.inbox.Enqueue((LocalClientId, name, bytes));
        }

        /// <summary>Host call: makes this manager the Singleton and delivers up to max waiting messages.</summary>
        public int DeliverPending(int max = int.MaxValue)
        {
            Singleton = this;
            int count = 0;
            while (inbox.Count > 0 && count < max)
            {
                var (sender, name, bytes) = inbox.Dequeue();
                count++;
                if (CustomMessagingManager.Handlers.TryGetValue(name, out var handler))
                    handler(sender, new FastBufferReader(bytes));
            }
            return count;
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        internal readonly Dictionary<string, HandleNamedMessageDelegate> Handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager owner;

        internal CustomMessagingManager(NetworkManager owner) { this.owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => Handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => Handlers.Remove(name);

        /// <summary>
        /// The networkDelivery argument is ignored, so every message joins the recipient's queue in
        /// send order, whereas Unity Netcode picks reliability and ordering from that value.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => owner.Send(messageName, clientId, messageStream.ToArray());
    }

    public struct FastBufferWriter : IDisposable
    {
        private byte[] buffer;
        private int length;

        public FastBufferWriter(int size, Allocator allocator)
        {
            buffer = new byte[Math.Max(0, size)];
            length = 0;
        }

        public int Length => length;

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            int count = size < 0 ? value.Length : size;
            if (length + count > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            Array.Copy(value, offset, buffer, length, count);
            length += count;
        }

        public byte[] ToArray()
        {
            var copy = new byte[length];
            Array.Copy(buffer, copy, length);
            return copy;
        }

        public void Dispose() => buffer = Array.Empty<byte>();
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly byte[] buffer;

        public FastBufferReader(byte[] bytes) { buffer = bytes ?? Array.Empty<byte>(); Position = 0; }

        public int Length => buffer.Length;
        public int Position { get; private set; }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            if (Position + size > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            if (value == null || value.Length < offset + size) value = new byte[offset + size];
            Array.Copy(buffer, Position, value, offset, size);
            Position += size;
        }

        public void Dispose() { }
    }
}
