// A plain stand-in for Unity's sign-in and relay session services, written for this game.
using System;
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public sealed class InitializationOptions
    {
        public InitializationOptions SetProfile(string profile) => this;
    }

    public static class UnityServices
    {
        public static Task InitializeAsync(InitializationOptions options = null) => Task.CompletedTask;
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
        public static IAuthenticationService Instance { get; } = null;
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
        public static IMultiplayerService Instance { get; } = null;
    }
}
