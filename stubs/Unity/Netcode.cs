// A plain stand-in for Unity's Netcode for GameObjects and its Unity Transport, written for this game.
// It carries co-op over TCP between processes on one machine, as frames of a 4-byte length and a body.
// The host listens and is client 0; a client sends its ConnectionData, the host's approval callback
// decides, and an approved client gets the next id from 1. Named messages go both ways. Network
// threads only queue work, and NetworkManager.Update runs it, so every callback is raised on the frame
// loop's thread.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Unity.Collections;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>Everything goes over one TCP stream, so every kind of delivery is reliable and in order.</summary>
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public abstract class NetworkTransport : MonoBehaviour { }

    public sealed class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public bool EnableSceneManagement = true;
        public bool ConnectionApproval;
        public uint TickRate = 30;
        public byte[] ConnectionData = Array.Empty<byte>();
    }

    /// <summary>
    /// Writes into a buffer that grows up to maxSize bytes (or size, if that is larger). Copies of
    /// the struct share the buffer, as the engine's share their memory.
    /// </summary>
    public struct FastBufferWriter : IDisposable
    {
        readonly MemoryStream buffer;
        readonly int maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new MemoryStream(Math.Max(0, size));
            this.maxSize = Math.Max(size, maxSize);
        }

        /// <summary>A 4-byte length, then the string as UTF-8; oneByteChars does not change that.</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            if (buffer == null || !buffer.CanWrite) throw new InvalidOperationException("The writer is not allocated.");
            byte[] bytes = Encoding.UTF8.GetBytes(s ?? "");
            if (buffer.Length + 4 + bytes.Length > maxSize) throw new OverflowException("Writing past the end of the buffer");
            var length = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
            buffer.Write(length, 0, 4);
            buffer.Write(bytes, 0, bytes.Length);
        }

        internal byte[] ToArray()
        {
            if (buffer == null || !buffer.CanWrite) throw new InvalidOperationException("The writer is not allocated.");
            return buffer.ToArray();
        }

        public void Dispose() => buffer?.Dispose();
    }

    /// <summary>Reads what a FastBufferWriter wrote. Copies of the struct share the read position.</summary>
    public struct FastBufferReader
    {
        sealed class Cursor { public int At; }
        readonly byte[] data;
        readonly Cursor cursor;

        internal FastBufferReader(byte[] data) { this.data = data ?? Array.Empty<byte>(); cursor = new Cursor(); }

        /// <summary>The payload's length in bytes.</summary>
        public int Length => data?.Length ?? 0;

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            int at = cursor?.At ?? 0;
            if (Length - at < 4) throw new OverflowException("Reading past the end of the buffer");
            int count = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at, 4));
            if (count < 0 || count > Length - at - 4) throw new OverflowException("Reading past the end of the buffer");
            s = Encoding.UTF8.GetString(data, at + 4, count);
            cursor.At = at + 4 + count;
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        readonly NetworkManager manager;

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        /// <summary>A later registration under the same name replaces the earlier one.</summary>
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>A client sends to the server (id 0); the server sends to one of its connected clients.</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => manager.SendNamed(messageName, clientId, messageStream.ToArray());

        internal void Receive(string name, ulong sender, byte[] payload)
        {
            if (handlers.TryGetValue(name, out var handler) && handler != null) handler(sender, new FastBufferReader(payload));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public sealed class ConnectionApprovalRequest { public byte[] Payload; public ulong ClientNetworkId; }
        /// <summary>Pending is not supported: the answer stands as it is when the callback returns.</summary>
        public sealed class ConnectionApprovalResponse { public bool Approved, CreatePlayerObject, Pending; public string Reason; }
        public NetworkConfig NetworkConfig { get; set; }
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action OnServerStarted, OnClientStarted;
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;
        public CustomMessagingManager CustomMessagingManager => messaging ??= new CustomMessagingManager(this);
        public bool IsListening { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>On the host: itself and every approved client. On a client: its own id once approved.</summary>
        public IReadOnlyList<ulong> ConnectedClientsIds => IsHost ? connected.ToArray() : IsConnectedClient ? new[] { LocalClientId } : Array.Empty<ulong>();
        /// <summary>The host's reason when it refused this client; kept until the next start.</summary>
        public string DisconnectReason { get; private set; } = "";

        // Frame kinds. A client greets with its connection data; the host answers with the id it
        // approved, or with the refused id and the reason; named messages then go both ways.
        const byte Hello = 1, Approved = 2, Refused = 3, Named = 4;
        const int HandshakeTimeout = 10000, MaxFrame = 1 << 24;

        CustomMessagingManager messaging;
        readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        readonly List<ulong> connected = new List<ulong>();
        readonly Dictionary<ulong, Link> clients = new Dictionary<ulong, Link>();
        readonly List<Link> links = new List<Link>();
        TcpListener listener;
        Link server;
        ulong nextClientId;
        // Counts starts and stops. Work a network thread queued for an earlier run is dropped.
        int run;
        internal int Run => run;

        public bool StartHost()
        {
            if (IsListening) { Debug.LogWarning("Cannot start a host while the NetworkManager is already running."); return false; }
            if (!Endpoint(out var transport)) return false;
            TcpListener socket;
            try
            {
                socket = new TcpListener(IPAddress.Parse(transport.ListenAddress ?? transport.Address), transport.Port);
                socket.Start();
            }
            catch (Exception e) when (e is SocketException || e is FormatException)
            {
                Debug.LogWarning("The host cannot listen on " + (transport.ListenAddress ?? transport.Address) + ":" + transport.Port + ": " + e.Message);
                return false;
            }
            run++;
            int current = run;
            listener = socket;
            IsListening = IsHost = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            DisconnectReason = "";
            nextClientId = 1;
            connected.Add(ServerClientId);
            new Thread(() => Accept(socket, current)) { IsBackground = true, Name = "Netcode accept" }.Start();
            Raise(OnServerStarted);
            // The host asks its own approval callback too, and is let in whatever the answer.
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
                Raise(() => ConnectionApprovalCallback(new ConnectionApprovalRequest { Payload = NetworkConfig.ConnectionData, ClientNetworkId = ServerClientId }, new ConnectionApprovalResponse()));
            Raise(OnClientStarted);
            Raise(OnClientConnectedCallback, ServerClientId);
            return true;
        }

        /// <summary>
        /// Returns true once the connection is under way; OnClientConnectedCallback follows when the
        /// host approves, OnClientDisconnectCallback when it refuses or cannot be reached.
        /// </summary>
        public bool StartClient()
        {
            if (IsListening) { Debug.LogWarning("Cannot start a client while the NetworkManager is already running."); return false; }
            if (!Endpoint(out var transport)) return false;
            if (!IPAddress.TryParse(transport.Address, out var address)) { Debug.LogWarning("Not an IPv4 address: " + transport.Address); return false; }
            run++;
            IsListening = true;
            IsHost = IsConnectedClient = false;
            LocalClientId = 0;
            DisconnectReason = "";
            var link = server = new Link(run);
            lock (links) links.Add(link);
            byte[] data = NetworkConfig.ConnectionData ?? Array.Empty<byte>();
            link.Send(Frame(Hello, w => { w.Write(data.Length); w.Write(data); }));
            var endpoint = new IPEndPoint(address, transport.Port);
            new Thread(() => Connect(link, endpoint)) { IsBackground = true, Name = "Netcode connect" }.Start();
            Raise(OnClientStarted);
            return true;
        }

        /// <summary>Closes every socket and resets the state, without raising any callback.</summary>
        public void Shutdown()
        {
            Stop();
            LocalClientId = 0;
        }

        void Stop()
        {
            run++;
            listener?.Stop();
            listener = null;
            Link[] open;
            lock (links) { open = links.ToArray(); links.Clear(); }
            foreach (var link in open) link.Close();
            server = null;
            clients.Clear();
            connected.Clear();
            IsListening = IsHost = IsConnectedClient = false;
        }

        bool Endpoint(out UnityTransport transport)
        {
            transport = NetworkConfig?.NetworkTransport as UnityTransport;
            if (transport == null) Debug.LogWarning("The NetworkManager has no UnityTransport in its NetworkConfig.");
            return transport != null;
        }

        void Update()
        {
            int count = inbox.Count;
            for (int i = 0; i < count && inbox.TryDequeue(out var work); i++) work();
        }

        void OnDestroy() { if (IsListening) Shutdown(); }

        // Network threads call this. The work runs on the loop only if its run is still the current one.
        void Enqueue(int from, Action work) => inbox.Enqueue(() => { if (from == run) Raise(work); });

        static void Raise(Action action)
        {
            try { action?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void Raise(Action<ulong> action, ulong id)
        {
            try { action?.Invoke(id); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal void SendNamed(string name, ulong clientId, byte[] payload)
        {
            Link link = null;
            if (IsHost) clients.TryGetValue(clientId, out link);
            else if (IsConnectedClient && clientId == ServerClientId) link = server;
            // Nothing goes to an unknown id, or from the host to itself.
            if (link == null) return;
            link.Send(Frame(Named, w => { w.Write(name ?? ""); w.Write(payload.Length); w.Write(payload); }));
        }

        // On the loop: the host hears a client's greeting and asks the approval callback.
        void Greet(Link link, byte[] data)
        {
            if (!IsHost || link.Greeted) return;
            link.Greeted = true;
            ulong id = nextClientId;
            var response = new ConnectionApprovalResponse { Approved = true };
            if (NetworkConfig.ConnectionApproval && ConnectionApprovalCallback != null)
            {
                response.Approved = false;
                try { ConnectionApprovalCallback(new ConnectionApprovalRequest { Payload = data, ClientNetworkId = id }, response); }
                catch (Exception e) { Debug.LogException(e); response.Approved = false; }
            }
            if (!IsHost) return;
            if (response.Approved)
            {
                nextClientId++;
                link.Id = id;
                link.Approved = true;
                clients[id] = link;
                connected.Add(id);
                link.Send(Frame(Approved, w => w.Write(id)));
                Raise(OnClientConnectedCallback, id);
            }
            else
            {
                link.Send(Frame(Refused, w => { w.Write(id); w.Write(response.Reason ?? ""); }));
                link.CloseAfterSending();
            }
        }

        // On the loop: the client's approval arrived.
        void Accepted(ulong id)
        {
            if (IsHost || IsConnectedClient) return;
            LocalClientId = id;
            IsConnectedClient = true;
            Raise(OnClientConnectedCallback, id);
        }

        // On the loop: the host refused this client. It learns its id and the reason, then ends its run.
        void Refusal(Link link, ulong id, string reason)
        {
            if (IsHost || IsConnectedClient) return;
            LocalClientId = id;
            DisconnectReason = reason;
            Lost(link);
        }

        // On the loop: a connection ended. The host drops that client; a client ends its own run.
        void Lost(Link link)
        {
            if (IsHost)
            {
                link.Close();
                lock (links) links.Remove(link);
                if (!link.Approved || !clients.Remove(link.Id)) return;
                connected.Remove(link.Id);
                Raise(OnClientDisconnectCallback, link.Id);
                return;
            }
            ulong own = LocalClientId;
            Stop();
            Raise(OnClientDisconnectCallback, own);
        }

        void Deliver(Link link, string name, byte[] payload)
        {
            if (IsHost ? !link.Approved : !IsConnectedClient) return;
            CustomMessagingManager.Receive(name, IsHost ? link.Id : ServerClientId, payload);
        }

        void Accept(TcpListener socket, int from)
        {
            while (true)
            {
                TcpClient client;
                try { client = socket.AcceptTcpClient(); }
                catch (Exception) { return; }
                var link = new Link(from);
                link.Attach(client);
                lock (links) links.Add(link);
                if (from != Volatile.Read(ref run)) { link.Close(); return; }
                Begin(link, client);
            }
        }

        void Connect(Link link, IPEndPoint endpoint)
        {
            var client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(endpoint.Address, endpoint.Port).Wait(HandshakeTimeout)) throw new TimeoutException();
            }
            catch (Exception)
            {
                client.Dispose();
                Enqueue(link.Run, () => Lost(link));
                return;
            }
            if (link.Attach(client)) Begin(link, client);
        }

        void Begin(Link link, TcpClient client)
        {
            NetworkStream stream;
            try
            {
                client.NoDelay = true;
                // Until the greeting (on the host) or the answer (on a client), silence ends the link.
                client.ReceiveTimeout = HandshakeTimeout;
                stream = client.GetStream();
            }
            catch (Exception) { Enqueue(link.Run, () => Lost(link)); return; }
            new Thread(() => Read(link, client, stream)) { IsBackground = true, Name = "Netcode read" }.Start();
            new Thread(() => Write(link, client, stream)) { IsBackground = true, Name = "Netcode write" }.Start();
        }

        void Read(Link link, TcpClient client, NetworkStream stream)
        {
            try
            {
                var header = new byte[4];
                while (Fill(stream, header))
                {
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    if (length <= 0 || length > MaxFrame) break;
                    var body = new byte[length];
                    if (!Fill(stream, body)) break;
                    using var reader = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
                    byte kind = reader.ReadByte();
                    if (kind == Hello)
                    {
                        byte[] data = reader.ReadBytes(reader.ReadInt32());
                        client.ReceiveTimeout = 0;
                        Enqueue(link.Run, () => Greet(link, data));
                    }
                    else if (kind == Approved)
                    {
                        ulong id = reader.ReadUInt64();
                        client.ReceiveTimeout = 0;
                        Enqueue(link.Run, () => Accepted(id));
                    }
                    else if (kind == Refused)
                    {
                        ulong id = reader.ReadUInt64();
                        string reason = reader.ReadString();
                        Enqueue(link.Run, () => Refusal(link, id, reason));
                        return;
                    }
                    else if (kind == Named)
                    {
                        string name = reader.ReadString();
                        byte[] payload = reader.ReadBytes(reader.ReadInt32());
                        Enqueue(link.Run, () => Deliver(link, name, payload));
                    }
                    else break;
                }
            }
            catch (Exception) { }
            Enqueue(link.Run, () => Lost(link));
        }

        static bool Fill(NetworkStream stream, byte[] buffer)
        {
            for (int at = 0; at < buffer.Length;)
            {
                int read = stream.Read(buffer, at, buffer.Length - at);
                if (read <= 0) return false;
                at += read;
            }
            return true;
        }

        static void Write(Link link, TcpClient client, NetworkStream stream)
        {
            try
            {
                foreach (var frame in link.Outgoing.GetConsumingEnumerable()) stream.Write(frame, 0, frame.Length);
                // Everything queued is sent: the far side reads the end of the stream and closes.
                client.Client.Shutdown(SocketShutdown.Send);
            }
            catch (Exception) { }
        }

        static byte[] Frame(byte kind, Action<BinaryWriter> body)
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true)) { writer.Write(0); writer.Write(kind); body(writer); }
            byte[] frame = stream.ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(frame, frame.Length - 4);
            return frame;
        }

        /// <summary>One TCP connection, with the frames waiting for its writer thread.</summary>
        sealed class Link
        {
            public readonly int Run;
            public readonly BlockingCollection<byte[]> Outgoing = new BlockingCollection<byte[]>();
            public ulong Id;
            public bool Greeted, Approved;
            TcpClient socket;
            bool closed;

            public Link(int run) { Run = run; }

            public bool Attach(TcpClient client)
            {
                lock (this)
                {
                    if (closed) { client.Dispose(); return false; }
                    socket = client;
                    return true;
                }
            }

            public void Send(byte[] frame)
            {
                try { Outgoing.Add(frame); }
                catch (InvalidOperationException) { }
            }

            /// <summary>The writer sends what is queued, then ends the stream.</summary>
            public void CloseAfterSending() => Outgoing.CompleteAdding();

            public void Close()
            {
                lock (this)
                {
                    closed = true;
                    Outgoing.CompleteAdding();
                    socket?.Dispose();
                }
            }
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public sealed class UnityTransport : NetworkTransport
    {
        internal string Address = "127.0.0.1", ListenAddress;
        internal ushort Port = 7777;

        /// <summary>The host listens on listenAddress (or ipv4Address when that is null); a client connects to ipv4Address.</summary>
        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            Address = ipv4Address;
            Port = port;
            ListenAddress = listenAddress;
        }
    }
}
