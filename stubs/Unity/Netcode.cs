// A plain stand-in for Unity's Netcode for GameObjects and its Unity Transport, written for this game.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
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

    public struct FastBufferWriter : IDisposable
    {
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { }
        public void WriteValueSafe(string s, bool oneByteChars = false) { }
        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        public int Length => 0;
        public void ReadValueSafe(out string s, bool oneByteChars = false) { s = ""; }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { }
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) { }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public sealed class ConnectionApprovalRequest { public byte[] Payload; public ulong ClientNetworkId; }
        public sealed class ConnectionApprovalResponse { public bool Approved, CreatePlayerObject, Pending; public string Reason; }
        public NetworkConfig NetworkConfig { get; set; }
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action OnServerStarted, OnClientStarted;
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;
        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();
        public bool IsListening { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => Array.Empty<ulong>();
        public string DisconnectReason { get; private set; } = "";
        public bool StartHost() => false;
        public bool StartClient() => false;
        public void Shutdown() { }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public sealed class UnityTransport : NetworkTransport
    {
        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null) { }
    }
}
