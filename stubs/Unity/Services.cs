// A plain stand-in for Unity's sign-in and relay session services, written for this game. Signing in
// is anonymous and local. A session is the game's NetworkManager hosting on a free loopback port, and
// its join code stands for that port, so joining by the code connects a client to the host directly.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using UnityEngine;

namespace Unity.Services.Core
{
    public sealed class InitializationOptions
    {
        internal string Profile = "default";
        public InitializationOptions SetProfile(string profile) { Profile = profile; return this; }
    }

    public static class UnityServices
    {
        internal static bool Initialized;
        internal static string Profile = "default";

        public static Task InitializeAsync(InitializationOptions options = null)
        {
            Profile = options?.Profile ?? "default";
            Initialized = true;
            return Task.CompletedTask;
        }

        static UnityServices() => EngineLoop.Resetting += () => { Initialized = false; Profile = "default"; };
    }
}

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        Task SignInAnonymouslyAsync();
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new LocalAuthentication();
    }

    /// <summary>Signs in anonymously on this machine, with no network.</summary>
    sealed class LocalAuthentication : IAuthenticationService
    {
        public bool IsSignedIn { get; private set; }

        public LocalAuthentication() => UnityEngine.EngineLoop.Resetting += () => IsSignedIn = false;

        public Task SignInAnonymouslyAsync()
        {
            if (!Core.UnityServices.Initialized) throw new InvalidOperationException("Unity Services have not been initialized.");
            IsSignedIn = true;
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Multiplayer
{
    public enum RelayProtocol { Default, UDP, DTLS, WSS }
    public sealed class NetworkOptions { public RelayProtocol RelayProtocol { get; set; } }
    public class SessionOptions
    {
        public int MaxPlayers { get; set; }
        public bool IsPrivate { get; set; }
        public string Name { get; set; }
    }
    public static class SessionOptionsExtensions
    {
        public static SessionOptions WithNetworkOptions(this SessionOptions options, NetworkOptions network) => options;
        public static SessionOptions WithRelayNetwork(this SessionOptions options) => options;
    }
    public sealed class JoinSessionOptions { }
    public interface ISession
    {
        string Code { get; }
        Task LeaveAsync();
    }
    public interface IMultiplayerService
    {
        Task<ISession> CreateSessionAsync(SessionOptions options);
        Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions options = null);
    }
    public static class MultiplayerService
    {
        public static IMultiplayerService Instance { get; } = new LocalMultiplayer();
    }

    /// <summary>Sessions between processes on this machine, carried by the scene's NetworkManager.</summary>
    sealed class LocalMultiplayer : IMultiplayerService
    {
        /// <summary>Starts the NetworkManager as host on a free loopback port; the code stands for the port.</summary>
        public async Task<ISession> CreateSessionAsync(SessionOptions options)
        {
            var (net, transport) = Network();
            for (int attempt = 0; attempt < 5; attempt++)
            {
                ushort port = FreePort();
                transport.SetConnectionData("127.0.0.1", port, "127.0.0.1");
                if (net.StartHost()) return new LocalSession(net, JoinCode.Encode(port));
            }
            throw new InvalidOperationException("The session's host could not start.");
        }

        /// <summary>
        /// Starts the NetworkManager as a client of the code's host. Completes once the host approves
        /// it, or fails with the host's reason, or because no session has that code.
        /// </summary>
        public async Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions options = null)
        {
            string code = (sessionCode ?? "").Trim().ToUpperInvariant();
            var (net, transport) = Network();
            if (!JoinCode.TryDecode(code, out ushort port)) throw new InvalidOperationException("No session has the join code " + code + ".");
            transport.SetConnectionData("127.0.0.1", port);
            var done = new TaskCompletionSource<ISession>();
            Action<ulong> connected = null, disconnected = null;
            void Finish() { net.OnClientConnectedCallback -= connected; net.OnClientDisconnectCallback -= disconnected; }
            connected = id =>
            {
                if (net.IsHost || id != net.LocalClientId) return;
                Finish();
                done.TrySetResult(new LocalSession(net, code));
            };
            disconnected = id =>
            {
                Finish();
                done.TrySetException(new InvalidOperationException(net.DisconnectReason.Length > 0 ? net.DisconnectReason : "No session has the join code " + code + "."));
            };
            net.OnClientConnectedCallback += connected;
            net.OnClientDisconnectCallback += disconnected;
            if (!net.StartClient()) { Finish(); throw new InvalidOperationException("The client could not start."); }
            return await done.Task;
        }

        static (NetworkManager, UnityTransport) Network()
        {
            if (!AuthenticationService.Instance.IsSignedIn) throw new InvalidOperationException("Sign in before using sessions.");
            var net = UnityEngine.Object.FindAnyObjectByType<NetworkManager>();
            if (net == null || !(net.NetworkConfig?.NetworkTransport is UnityTransport transport)) throw new InvalidOperationException("There is no NetworkManager with a UnityTransport to carry the session.");
            if (net.IsListening) throw new InvalidOperationException("The NetworkManager is already running.");
            return (net, transport);
        }

        static ushort FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            ushort port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    sealed class LocalSession : ISession
    {
        readonly NetworkManager net;
        readonly int run;
        public string Code { get; }

        public LocalSession(NetworkManager net, string code) { this.net = net; run = net.Run; Code = code; }

        /// <summary>Stops the NetworkManager if it is still running this session.</summary>
        public Task LeaveAsync()
        {
            if (net != null && net.IsListening && net.Run == run) net.Shutdown();
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Six letters and digits for a 30-bit number: the port in the high 16 bits and a check of it in
    /// the low 14, so that a mistyped code names no session.
    /// </summary>
    static class JoinCode
    {
        const string Digits = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        static int Check(int port) => (port * 7919 + 4099) % 16384;

        public static string Encode(ushort port)
        {
            int value = port << 14 | Check(port);
            var code = new char[6];
            for (int i = 5; i >= 0; i--) { code[i] = Digits[value & 31]; value >>= 5; }
            return new string(code);
        }

        public static bool TryDecode(string code, out ushort port)
        {
            port = 0;
            if (code == null || code.Length != 6) return false;
            int value = 0;
            foreach (char c in code)
            {
                int digit = Digits.IndexOf(c);
                if (digit < 0) return false;
                value = value << 5 | digit;
            }
            int candidate = value >> 14;
            if (candidate == 0 || Check(candidate) != (value & 16383)) return false;
            port = (ushort)candidate;
            return true;
        }
    }
}
