// Stand-in for the engine's netcode (Unity.Netcode) and its allocator (Unity.Collections): named
// messages between the peers of one machine over a TCP loopback transport. The host listens on
// 127.0.0.1 at Port (0 takes any free port) and numbers its clients 1, 2, ...
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] buffer;
        /// <summary>
        /// The allocator is ignored and Dispose does nothing, because the buffer is a managed
        /// array; in Netcode for GameObjects the writer holds native memory that Dispose frees.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) => buffer = new byte[size];
        public int Length { get; private set; }

        private Span<byte> Take(int count)
        {
            if (Length + count > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            Length += count;
            return buffer.AsSpan(Length - count, count);
        }

        public void WriteValueSafe(byte value) => Take(1)[0] = value;
        public void WriteValueSafe(bool value) => Take(1)[0] = value ? (byte)1 : (byte)0;
        public void WriteValueSafe(int value) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), value);
        public void WriteValueSafe(double value) => BinaryPrimitives.WriteDoubleLittleEndian(Take(8), value);

        public void WriteValueSafe(string value)
        {
            WriteValueSafe(value.Length);
            Encoding.Unicode.GetBytes(value).CopyTo(Take(value.Length * 2));
        }

        public byte[] ToArray() => buffer[..Length];
        public void Dispose() { }
    }

    public sealed class FastBufferReader(byte[] buffer) : IDisposable
    {
        private int position;
        public int Length => buffer.Length;

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || position + count > buffer.Length) throw new OverflowException("Reading past the end of the buffer");
            position += count;
            return buffer.AsSpan(position - count, count);
        }

        public void ReadValueSafe(out byte value) => value = Take(1)[0];
        public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;
        public void ReadValueSafe(out int value) => value = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public void ReadValueSafe(out double value) => value = BinaryPrimitives.ReadDoubleLittleEndian(Take(8));

        public void ReadValueSafe(out string value)
        {
            ReadValueSafe(out int length);
            value = Encoding.Unicode.GetString(Take(length * 2));
        }

        public void Dispose() { }
    }

    public readonly struct NetworkTime(double time)
    {
        public double Time { get; } = time;
    }

    public sealed class NetworkClient
    {
        public ulong ClientId { get; init; }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager network;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = [];

        internal CustomMessagingManager(NetworkManager network) => this.network = network;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The delivery mode is ignored: every frame goes over one TCP stream, so all messages
        /// arrive reliably and in order.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            network.Send(clientId, messageName, messageStream.ToArray());

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!network.IsServer) throw new InvalidOperationException("Only the server can send to all clients.");
            foreach (ulong client in network.ConnectedClients.Keys) network.Send(client, messageName, messageStream.ToArray());
        }

        internal void Deliver(string name, ulong sender, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate? handler)) handler(sender, new FastBufferReader(payload));
        }
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        private const string Joined = "\0joined", Left = "\0left";
        private readonly ConcurrentQueue<(ulong Sender, string Name, byte[] Payload)> inbox = new();
        private readonly ConcurrentDictionary<ulong, Peer> peers = new();
        private TcpListener? listener;
        private ulong lastClientId;

        public static NetworkManager? Singleton { get; private set; }
        /// <summary>The loopback port: a setting of the stand-in transport.</summary>
        public int Port { get; set; } = 7777;
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; } = null!;
        /// <summary>
        /// A client can read this here, and it stays empty there; Netcode for GameObjects throws
        /// when a client reads ConnectedClients.
        /// </summary>
        public Dictionary<ulong, NetworkClient> ConnectedClients { get; } = [];
        /// <summary>One clock for every peer on this machine.</summary>
        public NetworkTime ServerTime => new(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
        public event Action<ulong>? OnClientConnectedCallback;
        public event Action<ulong>? OnClientDisconnectCallback;

        private void Awake() => Singleton ??= this;

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        public bool StartHost()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Begin(true, ServerClientId);
            // The host's own client is added without raising OnClientConnectedCallback, which
            // Netcode for GameObjects invokes for the host during StartHost.
            ConnectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            return true;
        }

        public bool StartClient()
        {
            TcpClient tcp = new();
            tcp.Connect(IPAddress.Loopback, Port);
            Peer host = new(tcp);
            // The host's first frame gives this client its id.
            Begin(false, BitConverter.ToUInt64(host.Read().Payload));
            peers[ServerClientId] = host;
            new Thread(() => Receive(ServerClientId, host)) { IsBackground = true }.Start();
            return true;
        }

        private void Begin(bool server, ulong id)
        {
            CustomMessagingManager = new CustomMessagingManager(this);
            IsServer = server;
            LocalClientId = id;
            IsListening = true;
        }

        public void Shutdown()
        {
            IsListening = false;
            IsServer = false;
            listener?.Stop();
            listener = null;
            foreach (Peer peer in peers.Values) peer.Close();
            peers.Clear();
            ConnectedClients.Clear();
            inbox.Clear();
        }

        private void Accept(TcpListener server)
        {
            try
            {
                while (true)
                {
                    Peer peer = new(server.AcceptTcpClient());
                    ulong id = Interlocked.Increment(ref lastClientId);
                    peer.Send(Joined, BitConverter.GetBytes(id));
                    peers[id] = peer;
                    inbox.Enqueue((id, Joined, []));
                    new Thread(() => Receive(id, peer)) { IsBackground = true }.Start();
                }
            }
            catch (Exception error) when (error is SocketException or ObjectDisposedException or IOException) { }
        }

        private void Receive(ulong sender, Peer peer)
        {
            try
            {
                while (true)
                {
                    (string name, byte[] payload) = peer.Read();
                    inbox.Enqueue((sender, name, payload));
                }
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException or SocketException) { }
            inbox.Enqueue((sender, Left, []));
        }

        internal void Send(ulong client, string name, byte[] payload)
        {
            if (!IsListening) return;
            if (client == LocalClientId) inbox.Enqueue((client, name, payload));
            else if (peers.TryGetValue(IsServer ? client : ServerClientId, out Peer? peer)) peer.Send(name, payload);
        }

        /// <summary>Hands what arrived to the handlers on the main thread, once a frame.</summary>
        private void Update()
        {
            while (IsListening && inbox.TryDequeue(out (ulong Sender, string Name, byte[] Payload) message))
            {
                if (message.Name == Joined)
                {
                    ConnectedClients[message.Sender] = new NetworkClient { ClientId = message.Sender };
                    OnClientConnectedCallback?.Invoke(message.Sender);
                }
                else if (message.Name == Left && IsServer)
                {
                    if (peers.TryRemove(message.Sender, out Peer? peer)) peer.Close();
                    if (ConnectedClients.Remove(message.Sender)) OnClientDisconnectCallback?.Invoke(message.Sender);
                }
                else if (message.Name == Left)
                {
                    // A client that loses the host shuts down without raising
                    // OnClientDisconnectCallback; Netcode for GameObjects gives the client that
                    // callback with its own id.
                    Console.WriteLine("[Netcode] The host has gone.");
                    Shutdown();
                }
                else CustomMessagingManager.Deliver(message.Name, message.Sender, message.Payload);
            }
        }

        /// <summary>One connection: frames of a name, a length and the payload.</summary>
        private sealed class Peer(TcpClient tcp)
        {
            private readonly BinaryReader reader = new(tcp.GetStream());
            private readonly BinaryWriter writer = new(tcp.GetStream());

            internal (string Name, byte[] Payload) Read()
            {
                string name = reader.ReadString();
                return (name, reader.ReadBytes(reader.ReadInt32()));
            }

            internal void Send(string name, byte[] payload)
            {
                lock (writer)
                {
                    try
                    {
                        writer.Write(name);
                        writer.Write(payload.Length);
                        writer.Write(payload);
                        writer.Flush();
                    }
                    catch (Exception error) when (error is IOException or ObjectDisposedException) { }
                }
            }

            internal void Close() => tcp.Close();
        }
    }
}
