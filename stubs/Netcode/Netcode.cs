// Stands in for Unity Netcode (a small working replacement with a loopback TCP transport).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { ReliableSequenced }

    // Singleton: set by StartHost/StartClient (and settable, so one process can switch between two managers).
    // Frames on the wire: name (string), payload length (int), payload. An empty name carries the id list
    // from the host to a client: that client's id, then every connected id.
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; set; }
        public string Address = "127.0.0.1";
        public int Port = 7777; // 0 picks a free port; StartHost writes back the port it listens on
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => ids;
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private List<ulong> ids = new List<ulong>();
        private readonly Dictionary<ulong, TcpClient> conns = new Dictionary<ulong, TcpClient>();
        private readonly ConcurrentQueue<(ulong from, string name, byte[] data)> inbox = new ConcurrentQueue<(ulong, string, byte[])>();
        private TcpListener listener;
        private TcpClient server;
        private ulong nextId;
        private volatile bool lost;

        public bool StartHost()
        {
            var l = new TcpListener(IPAddress.Parse(Address), Port);
            try { l.Start(); } catch (SocketException) { return false; }
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            listener = l; nextId = 1; LocalClientId = ServerClientId; ids = new List<ulong> { ServerClientId };
            Begin(true);
            Run(() => {
                try {
                    for (;;) {
                        TcpClient c = l.AcceptTcpClient(); c.NoDelay = true; ulong id;
                        lock (conns) { id = nextId++; conns[id] = c; Broadcast(); }
                        Run(() => Loop(c, new BinaryReader(c.GetStream()), id));
                    }
                } catch (Exception) { }
            });
            return true;
        }

        public bool StartClient()
        {
            var c = new TcpClient { NoDelay = true };
            try { c.Connect(Address, Port); } catch (SocketException) { c.Close(); return false; }
            var r = new BinaryReader(c.GetStream());
            r.ReadString(); Welcome(r.ReadBytes(r.ReadInt32()));
            server = c; Begin(false);
            Run(() => Loop(c, r, ServerClientId));
            return true;
        }

        public void Shutdown()
        {
            IsListening = IsServer = false;
            listener?.Stop(); listener = null;
            server?.Close(); server = null;
            lock (conns) { foreach (TcpClient c in conns.Values) c.Close(); conns.Clear(); }
            ids = new List<ulong>();
            while (inbox.TryDequeue(out _)) { }
        }

        private void Begin(bool host)
        {
            Singleton = this; CustomMessagingManager = new CustomMessagingManager(this);
            IsServer = host; IsListening = true; lost = false;
        }

        // Received messages are handed to the handlers on the main thread, once a frame.
        private void Update()
        {
            for (int n = inbox.Count; n > 0 && inbox.TryDequeue(out var m); n--)
                if (IsListening && CustomMessagingManager.handlers.TryGetValue(m.name, out var h)) h(m.from, new FastBufferReader(m.data));
            if (lost) Shutdown();
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        internal void Send(string name, ulong to, byte[] data)
        {
            if (!IsListening) return;
            if (to == LocalClientId) inbox.Enqueue((to, name, data));
            else if (IsServer) { TcpClient c; lock (conns) conns.TryGetValue(to, out c); if (c != null) Write(c, name, data); }
            else if (to == ServerClientId) Write(server, name, data);
        }

        private void Loop(TcpClient c, BinaryReader r, ulong from)
        {
            try {
                for (;;) {
                    string name = r.ReadString(); byte[] data = r.ReadBytes(r.ReadInt32());
                    if (name.Length == 0) Welcome(data); else inbox.Enqueue((from, name, data));
                }
            } catch (Exception) { }
            if (from != ServerClientId) lock (conns) { if (conns.Remove(from)) Broadcast(); }
            else if (server == c) lost = true;
        }

        private void Broadcast()
        {
            var l = new List<ulong>(conns.Keys) { ServerClientId };
            l.Sort(); ids = l;
            foreach (var p in conns) {
                var m = new MemoryStream(); var w = new BinaryWriter(m);
                w.Write(p.Key); foreach (ulong id in l) w.Write(id);
                Write(p.Value, "", m.ToArray());
            }
        }

        private void Welcome(byte[] d)
        {
            LocalClientId = BitConverter.ToUInt64(d, 0);
            var l = new List<ulong>();
            for (int i = 8; i < d.Length; i += 8) l.Add(BitConverter.ToUInt64(d, i));
            ids = l;
        }

        private static void Write(TcpClient c, string name, byte[] data)
        {
            var m = new MemoryStream(); var w = new BinaryWriter(m);
            w.Write(name); w.Write(data.Length); w.Write(data);
            try { lock (c) c.GetStream().Write(m.GetBuffer(), 0, (int)m.Length); } catch (Exception) { }
        }

        private static void Run(ThreadStart f) => new Thread(f) { IsBackground = true }.Start();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager manager;
        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
        /// <summary>
        /// The networkDelivery argument is ignored, and every message goes over the one TCP stream,
        /// ordered and reliable; Unity Netcode sends by the delivery it is given, unreliable kinds
        /// included.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
            => manager.Send(messageName, clientId, messageStream.ToArray());
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Anyone can set the owner in this stub, and IsOwner simply compares it with the local
        /// client id; in Unity Netcode the owner comes from the NetworkObject and this property has
        /// no public setter.
        /// </summary>
        public ulong OwnerClientId { get; set; }
        public bool IsOwner { get { NetworkManager m = NetworkManager.Singleton; return m != null && m.IsListening && OwnerClientId == m.LocalClientId; } }
    }

    public class FastBufferWriter : IDisposable
    {
        private byte[] buffer; private int pos;
        public FastBufferWriter(int size, Allocator allocator) => buffer = new byte[size];
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T v = value; Span<byte> s = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref v, 1));
            // Writing past the buffer size throws an ArgumentException from the span copy here;
            // Unity Netcode's WriteValueSafe throws an OverflowException instead.
            s.CopyTo(buffer.AsSpan(pos)); pos += s.Length;
        }
        internal byte[] ToArray() => buffer.AsSpan(0, pos).ToArray();
        public void Dispose() { }
    }

    public class FastBufferReader
    {
        private readonly byte[] data; private int pos;
        internal FastBufferReader(byte[] data) => this.data = data;
        public bool TryBeginRead(int bytes) => pos + bytes <= data.Length;
        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = default; Span<byte> s = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
            // Reading past the end of the data throws an ArgumentOutOfRangeException here; Unity
            // Netcode's ReadValueSafe throws an OverflowException instead.
            data.AsSpan(pos, s.Length).CopyTo(s); pos += s.Length;
        }
    }
}
