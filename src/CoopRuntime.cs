/*
 * Runs relay or loopback co-op for up to four players on Netcode for GameObjects, with the host as
 * the only authority over the shared world. The host approves joins by a prefixed nickname payload
 * and keeps the peer table. Every 0.35 s it sends guests a full captured save snapshot, and it
 * applies guest commands only after rate, mode and distance checks. Guests send poses every 0.08 s
 * plus commands, and rebuild their replica view from each snapshot. Attach must give it a session
 * first; StartOnline or StartLocal call Configure before starting, and Leave tears everything
 * down. The connection panel and the chat overlay are driven from Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.UI;

namespace Callaro.Prototype
{
    /// <summary>Anonymous relay co-op for up to four explorers.</summary>
    public sealed class CoopRuntime : MonoBehaviour
    {
        /// <summary>
        /// Set once by Attach and cleared in OnDestroy, so at most one runtime lives across scene
        /// loads.
        /// </summary>
        public static CoopRuntime Instance { get; private set; }
        /// <summary>
        /// False while a guest is still connecting, because the client is listening but not yet a
        /// connected client.
        /// </summary>
        public static bool Connected => Instance != null && Instance.net != null && Instance.net.IsListening && (Instance.net.IsHost || Instance.net.IsConnectedClient);
        /// <summary>
        /// True from the moment a join starts (joining), before the connection completes, and
        /// afterwards whenever connected as a non-host.
        /// </summary>
        public static bool Guest => Instance != null && (Instance.joining || (Connected && !Instance.net.IsHost));
        /// <summary>
        /// The last world snapshot received from the host; null on the host and before the first
        /// snapshot arrives.
        /// </summary>
        public static ColonySave InitialWorld => Instance?.latest?.world;
        public PrototypeSession Session { get; private set; }
        /// <summary>
        /// Loaded lazily from PlayerPrefs with "Nomad" as default, then cached in currentNickname.
        /// </summary>
        public string Nickname { get { return currentNickname ?? (currentNickname = PlayerPrefs.GetString("Callaro.Nickname", "Nomad")); } }
        /// <summary>
        /// Unlike SetNickname, this neither persists the value nor replaces an empty result with
        /// "Nomad".
        /// </summary>
        public void SetTestNickname(string value) { currentNickname = CleanName(value); }
        /// <summary>
        /// On the host this counts approved and connected peers including itself; on a guest it is
        /// the size of the host's list from the last snapshot.
        /// </summary>
        public int PlayerCount => peers.Count;
        public string Status { get; private set; } = "";
        public string JoinCode { get; private set; } = "";
        public bool Busy => busy;
        public bool Host => Connected && net.IsHost;

        NetworkManager net;
        UnityTransport transport;
        ISession online;
        /// <summary>
        /// joining marks a guest start that has not connected yet; handlersRegistered guards
        /// Register; busy blocks a second StartOnline while one is awaiting.
        /// </summary>
        bool joining, handlersRegistered, busy;
        /// <summary>
        /// nextWorld and nextPose are the next send times in unscaled seconds; lastMine and
        /// mineTime batch a guest's mining input in Command.
        /// </summary>
        float nextWorld, nextPose, lastMine, mineTime;
        /// <summary>
        /// The deposit index being mined; -1 means none, so the first mine command always resets
        /// the batch.
        /// </summary>
        int mineNode = -1;
        /// <summary>
        /// layout is the structural signature of the last applied snapshot, compared in
        /// ReceiveWorld to decide whether the replica needs a layout rebuild.
        /// </summary>
        CoopWorld latest;
        string layout, currentNickname;
        /// <summary>
        /// Keyed by network client id; the host fills it through approval and its own Update, while
        /// guests overwrite it with each snapshot.
        /// </summary>
        readonly Dictionary<ulong, CoopPeer> peers = new Dictionary<ulong, CoopPeer>();
        /// <summary>
        /// Per-sender timestamps in unscaled seconds used to limit how often poses, commands and
        /// chat are accepted.
        /// </summary>
        readonly Dictionary<ulong, float> lastPose = new Dictionary<ulong, float>();
        readonly Dictionary<ulong, float> lastCommand = new Dictionary<ulong, float>();
        readonly Dictionary<ulong, float> lastChat = new Dictionary<ulong, float>();
        readonly Dictionary<ulong, GameObject> avatars = new Dictionary<ulong, GameObject>();

        /// <summary>
        /// The first call creates a persistent object holding the runtime; later calls only swap
        /// the session it serves.
        /// </summary>
        public static void Attach(PrototypeSession session)
        {
            if (Instance == null)
            {
                var go = new GameObject("Callaro co-op");
                DontDestroyOnLoad(go);
                Instance = go.AddComponent<CoopRuntime>();
            }
            Instance.Session = session;
        }

        /// <summary>
        /// Drops control characters and angle brackets, keeps the first 20 characters and then
        /// trims, so the result can be shorter. Example: "  &lt;b&gt;Ann" plus a newline becomes "
        /// bAnn", then "bAnn".
        /// </summary>
        public static string CleanName(string value) { return new string((value ?? "").Where(c => !char.IsControl(c) && c != '<' && c != '>').Take(20).ToArray()).Trim(); }
        /// <summary>
        /// Ignored while connected, because the nickname is sent in the connection data and checked
        /// at approval. An empty result falls back to "Nomad" and is saved to PlayerPrefs.
        /// </summary>
        public void SetNickname(string value) { if (Connected) return; value = CleanName(value); if (value.Length == 0) value = "Nomad"; currentNickname = value; PlayerPrefs.SetString("Callaro.Nickname", value); PlayerPrefs.Save(); }

        /// <summary>
        /// Adds the transport and NetworkManager once; later calls return early, which is why both
        /// start methods rewrite ConnectionData themselves.
        /// </summary>
        void Configure()
        {
            if (net != null) return;
            transport = gameObject.AddComponent<UnityTransport>();
            net = gameObject.AddComponent<NetworkManager>();
            // Scene management is off and approval is on. The "SW2|" prefix in ConnectionData is
            // what Approve requires before it reads the nickname.
            net.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = transport,
                EnableSceneManagement = false,
                ConnectionApproval = true,
                TickRate = 20,
                ConnectionData = System.Text.Encoding.UTF8.GetBytes("SW2|" + Nickname)
            };
            net.ConnectionApprovalCallback = Approve;
            net.OnServerStarted += Register;
            net.OnClientStarted += Register;
            net.OnClientConnectedCallback += OnConnected;
            net.OnClientDisconnectCallback += OnDisconnected;
        }

        /// <summary>
        /// Decides on each connection request from its payload. Payload without the "SW2|" prefix
        /// yields an empty nickname and is refused.
        /// </summary>
        void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            var data = System.Text.Encoding.UTF8.GetString(request.Payload ?? Array.Empty<byte>());
            var nick = data.StartsWith("SW2|") ? CleanName(data.Substring(4)) : "";
            // Needs fewer than four peers, a non-empty cleaned nickname and no case-insensitive
            // duplicate. Example: with "Ann" present, a request from "ann" is refused.
            var allowed = peers.Count < 4 && nick.Length > 0 && !peers.Values.Any(p => string.Equals(p.nick, nick, StringComparison.OrdinalIgnoreCase));
            Debug.Log("Co-op approval " + request.ClientNetworkId + " nick=" + nick + " allowed=" + allowed + " count=" + peers.Count);
            response.Approved = allowed;
            // No player object is spawned; avatars are built locally in Update from the peer
            // table.
            response.CreatePlayerObject = false;
            response.Pending = false;
            response.Reason = allowed ? "" : "Game full, incompatible build, or nickname already in use.";
            // The peer is recorded at approval time, so later approvals already count it before
            // its connection completes.
            if (allowed) peers[request.ClientNetworkId] = new CoopPeer { id = request.ClientNetworkId, nick = nick };
        }

        /// <summary>
        /// Can be triggered by the server start, the client start and OnConnected; the flag keeps
        /// it to one registration. The start methods and Leave reset the flag so the next start
        /// registers again.
        /// </summary>
        void Register()
        {
            if (handlersRegistered) return;
            handlersRegistered = true;
            net.CustomMessagingManager.RegisterNamedMessageHandler("sw.world", ReceiveWorld);
            net.CustomMessagingManager.RegisterNamedMessageHandler("sw.pose", ReceivePose);
            net.CustomMessagingManager.RegisterNamedMessageHandler("sw.cmd", ReceiveCommand);
            net.CustomMessagingManager.RegisterNamedMessageHandler("sw.chat", ReceiveChat);
        }

        /// <summary>
        /// Silently drops the message when not connected. The writer starts at 256 bytes and may
        /// grow to 1 &lt;&lt; 18 = 262144 bytes, enough for large world snapshots.
        /// </summary>
        void Send(ulong target, string channel, string value, NetworkDelivery delivery = NetworkDelivery.ReliableFragmentedSequenced)
        {
            if (!Connected) return;
            using (var writer = new FastBufferWriter(256, Allocator.Temp, 1 << 18))
            {
                writer.WriteValueSafe(value);
                net.CustomMessagingManager.SendNamedMessage(channel, target, writer, delivery);
            }
        }

        static string Read(FastBufferReader reader)
        {
            // Throws for buffers over 250000 bytes before reading, so an oversized message aborts
            // its handler instead of being parsed.
            if (reader.Length > 250000) throw new InvalidOperationException("Network payload too large.");
            reader.ReadValueSafe(out string value);
            return value;
        }

        /// <summary>
        /// On the host this runs for every client that connects; on a guest it marks that its own
        /// join has completed.
        /// </summary>
        void OnConnected(ulong id)
        {
            // Forces normal time, so a game that was paused in a menu keeps running once the
            // shared session is live.
            Time.timeScale = 1f;
            Debug.Log("Co-op connected " + id + " host=" + net.IsHost);
            Register();
            if (net.IsHost)
            {
                // The host's own id gets the local nickname; any other id not recorded at approval
                // is named "Nomad".
                if (!peers.ContainsKey(id)) peers[id] = new CoopPeer { id = id, nick = id == NetworkManager.ServerClientId ? Nickname : "Nomad" };
                // Every new peer, guests included, starts at the host pilot's position until its
                // first pose arrives. It has no lastPose entry yet, so the jump check skips that
                // first pose.
                if (Session != null && Session.IsReady) peers[id].position = Session.Player.transform.position;
                Status = GameText.T("Co-op players: {0}/4", peers.Count);
            }
            else
            {
                joining = false;
                Status = GameText.T("Connected. Loading host world...");
            }
        }
        void OnDisconnected(ulong id)
        {
            // Every side drops the peer and its avatar. Only a guest's own disconnect resets its
            // UI and freezes its replica.
            Debug.Log("Co-op disconnected " + id + " reason=" + net.DisconnectReason);
            peers.Remove(id);
            if (avatars.TryGetValue(id, out var avatar)) { Destroy(avatar); avatars.Remove(id); }
            if (!net.IsHost && id == net.LocalClientId)
            {
                joining = false;
                typing = false;
                if (chatInput != null) chatInput.gameObject.SetActive(false);
                Status = GameText.T("Disconnected. Your solo save is unchanged.") + " " + net.DisconnectReason;
                // A replica world stays on screen but frozen behind the pause menu until the
                // player leaves or reconnects.
                if (Session != null && Session.IsReplica) { Session.Frontend.OpenPause(); Session.ActivePilot.ControlsEnabled = false; }
            }
        }

        /// <summary>
        /// An optional "-callaro-auth-profile &lt;name&gt;" command-line pair selects an
        /// authentication profile, so several instances on one machine can sign in as separate
        /// anonymous players. Sign-in is skipped if already signed in.
        /// </summary>
        async Task InitializeServices()
        {
            var arguments = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(arguments, "-callaro-auth-profile");
            var options = new InitializationOptions();
            if (index >= 0 && index + 1 < arguments.Length) options.SetProfile(arguments[index + 1]);
            await UnityServices.InitializeAsync(options);
            if (!AuthenticationService.Instance.IsSignedIn) await AuthenticationService.Instance.SignInAnonymouslyAsync();
        }
        /// <summary>
        /// Returns at once while another attempt is running or a connection exists. A running
        /// replica must leave first, because hosting from it would share a copied world.
        /// </summary>
        public async Task StartOnline(bool host, string code = "")
        {
            if (busy || Connected) return;
            if (Session != null && Session.IsReplica) { Status = GameText.T("Leave co-op before creating another session."); return; }
            busy = true; joining = !host; Status = GameText.T("Connecting...");
            try
            {
                // A guest saves its solo game before joining, because the replica built from the
                // host's world replaces it on screen.
                if (!host && Session != null && Session.IsReady && !Session.IsReplica) Session.Saves.SaveNow();
                Configure();
                // Handlers must be registered again for the new start, and ConnectionData is
                // refreshed because Configure sets it only the first time.
                handlersRegistered = false;
                net.NetworkConfig.ConnectionData = System.Text.Encoding.UTF8.GetBytes("SW2|" + Nickname);
                await InitializeServices();
                if (host)
                {
                    // A private session for four players over a DTLS relay; its join code is what
                    // guests type into the panel.
                    online = await MultiplayerService.Instance.CreateSessionAsync(new SessionOptions
                    {
                        MaxPlayers = 4,
                        IsPrivate = true,
                        Name = "Callaro co-op"
                    }.WithNetworkOptions(new NetworkOptions { RelayProtocol = RelayProtocol.DTLS }).WithRelayNetwork());
                    JoinCode = online.Code;
                }
                else online = await MultiplayerService.Instance.JoinSessionByCodeAsync(code.Trim().ToUpperInvariant(), new JoinSessionOptions());
                Status = host ? GameText.T("Join code: {0}", JoinCode) : GameText.T("Connected. Loading host world...");
                // A host with no running game starts one, so there is a world to capture and
                // share.
                if (host && Session != null && !Session.IsReady) Session.Frontend.StartGame();
            }
            catch (Exception exception) { joining = false; Status = GameText.T("Connection failed: {0}", exception.Message); if (net != null && net.IsListening) net.Shutdown(); }
            finally { busy = false; }
        }
        public bool StartLocal(bool host, ushort port = 7777)
        {
            if (Connected) return false;
            Configure(); handlersRegistered = false; joining = !host;
            net.NetworkConfig.ConnectionData = System.Text.Encoding.UTF8.GetBytes("SW2|" + Nickname);
            transport.SetConnectionData("127.0.0.1", port, "127.0.0.1");
            bool ok = host ? net.StartHost() : net.StartClient();
            if (!ok) joining = false;
            if (host && Session != null && !Session.IsReady) Session.Frontend.StartGame();
            return ok;
        }
        /// <summary>
        /// async void, so callers cannot await it. The host saves first, then the session is left,
        /// the manager is shut down and all peer, snapshot and avatar state is cleared.
        /// </summary>
        public async void Leave()
        {
            bool replica = Session != null && Session.IsReplica;
            if (Host && Session != null && Session.IsReady) Session.Saves.SaveNow();
            if (online != null) { try { await online.LeaveAsync(); } catch (Exception exception) { Status = exception.Message; } online = null; }
            if (net != null && net.IsListening) net.Shutdown();
            joining = false; handlersRegistered = false; latest = null; layout = null; peers.Clear();
            foreach (var avatar in avatars.Values) Destroy(avatar); avatars.Clear();
            JoinCode = "";
            // A guest's replica session is restarted so the player is back in their own game.
            if (replica && Session != null) Session.Restart(false);
        }

        /// <summary>
        /// Runs only on a connected guest; the host acts on its own world directly.
        /// </summary>
        public void Command(string kind, int number = 0, float seconds = 0f, Vector2Int cell = default, Vector2Int end = default, bool flag = false, string text = null)
        {
            if (!Guest || !Connected) return;
            // Mining input is summed per deposit and sent at most every 0.1 s, with at most 0.2 s
            // per message. Example: seven 0.016 s frames send 0.112; a 0.5 s hitch sends 0.2 and
            // the rest is lost. Switching deposit restarts the sum.
            if (kind == "mine") { if (mineNode != number) { mineNode = number; mineTime = 0f; } mineTime += seconds; if (Time.unscaledTime - lastMine < .1f) return; seconds = Mathf.Min(.2f, mineTime); mineTime = 0f; lastMine = Time.unscaledTime; }
            Send(NetworkManager.ServerClientId, "sw.cmd", JsonUtility.ToJson(new CoopCommand { kind = kind, number = number, seconds = seconds, cell = cell, end = end, flag = flag, text = text }), NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>
        /// Host only, for peers in the table. Poses that are malformed, non-finite or for the other
        /// mode (island or remote) than the host's expedition are dropped.
        /// </summary>
        void ReceivePose(ulong sender, FastBufferReader reader)
        {
            if (!net.IsHost || !peers.TryGetValue(sender, out var peer) || Session == null || !Session.IsReady) return;
            var pose = JsonUtility.FromJson<CoopPeer>(Read(reader));
            if (pose == null || !float.IsFinite(pose.position.x) || !float.IsFinite(pose.position.y) || !float.IsFinite(pose.position.z) || pose.remote != Session.Expedition.Remote) return;
            float current = Time.unscaledTime;
            // Rejects a jump larger than 12 units per second of elapsed time plus 3 units of
            // slack, with elapsed time capped at 10 seconds. After 0.5 s the limit is 12 * 0.5 + 3
            // = 9 units. A guest who falls off and respawns is accepted again within a few
            // seconds, and after a 10 s gap the limit stays at 123. The check is skipped on the
            // first pose and whenever the peer switches between island and remote, so a teleport
            // through a mode change is accepted.
            if (lastPose.TryGetValue(sender, out float previous) && peer.remote == pose.remote && Vector3.Distance(peer.position, pose.position) > 12f * Mathf.Clamp(current - previous, 0f, 10f) + 3f) return;
            // A remote pose more than 15 units beyond the equipment signal range is dropped; an
            // island pose more than 100 units from the island is dropped.
            if (pose.remote && Session.Expedition.SignalDistance(pose.position) > Session.Expedition.Equipment.SignalRange + 15f) return;
            if (!pose.remote && Vector3.Distance(pose.position, Session.Island.transform.position) > 100f) return;
            // Only motion fields are copied; id and nickname stay as set at approval, so a guest
            // cannot rename itself through poses.
            peer.position = pose.position; peer.yaw = pose.yaw; peer.remote = pose.remote; peer.sprint = pose.sprint;
            lastPose[sender] = current;
        }

        void ReceiveCommand(ulong sender, FastBufferReader reader)
        {
            // Host only, for known peers with a ready session.
            if (!Host || Session == null || !Session.IsReady || !peers.TryGetValue(sender, out var peer)) return;
            var command = JsonUtility.FromJson<CoopCommand>(Read(reader));
            if (command == null) return;
            float current = Time.unscaledTime;
            // A sender's first command counts as 1 s since the previous one. Commands under 0.06 s
            // after the last accepted one are dropped rather than queued.
            float delta = lastCommand.TryGetValue(sender, out float previous) ? current - previous : 1f;
            if (delta < 0.06f) return;
            lastCommand[sender] = current;
            PrototypeSession session = Session;
            ExpeditionSystem expedition = session.Expedition;
            IslandConstruction construction = session.Construction;
            // Commands from a peer in the other mode than the host's expedition are ignored.
            if (peer.remote != expedition.Remote) return;
            if (expedition.Remote)
            {
                // Mining time is capped at the smaller of 0.2 and the gap plus 0.02. Example:
                // commands 0.1 s apart allow at most 0.12 s each. "return" needs this peer near
                // the ship and the whole team there.
                if (command.kind == "mine" && command.number >= 0 && command.number < expedition.Deposits.Count) expedition.MineFor(expedition.Deposits[command.number], Mathf.Clamp(command.seconds, 0f, Mathf.Min(.2f, delta + .02f)), sender, peer.position);
                else if (command.kind == "return" && expedition.NearShip(peer.position) && TeamAtShip()) expedition.EmergencyReturn();
                else if (command.kind == "battery") expedition.SwapBattery();
                else if (command.kind == "antenna") expedition.RecoverNetworkPickup(command.number, peer.position, false);
                else if (command.kind == "clue") expedition.RecoverNetworkPickup(0, peer.position, true);
            }
            else
            {
                // Island commands work only while docked and within 7 units of the construction
                // position.
                if (expedition.Phase != ExpeditionPhase.Docked || Vector3.Distance(peer.position, construction.IcrPosition) > 7f) return;
                // Blueprint and robot slot numbers must be defined enum values, and cancel indexes
                // must fall inside the order list.
                if (command.kind == "queue" && Enum.IsDefined(typeof(BlueprintKind), command.number)) construction.Queue(command.cell, (BlueprintKind)command.number);
                else if (command.kind == "paint" && Enum.IsDefined(typeof(BlueprintKind), command.number)) construction.QueueRectangle(command.cell, command.end, (BlueprintKind)command.number);
                else if (command.kind == "dismantle") construction.QueueNetworkDismantle(command.cell);
                else if (command.kind == "cancel" && command.number >= 0 && command.number < construction.Orders.Count) construction.Cancel(construction.Orders[command.number]);
                else if (command.kind == "upgrade" && Enum.IsDefined(typeof(RobotSlot), command.number)) expedition.UpgradeRobot(command.flag, (RobotSlot)command.number);
                else if (command.kind == "launch" && command.number >= 0 && command.number < ExpeditionSystem.CampaignCount) expedition.BeginMission(command.flag ? MissionKind.Campaign : MissionKind.Procgen, command.number, Environment.TickCount);
                else if (command.kind == "charcoal") session.Survival.Model.MakeCharcoal();
                else if (command.kind == "service") session.Survival.Model.ServiceBalloons();
                else if (command.kind == "automation") construction.AutomationEnabled = !construction.AutomationEnabled;
                else if (command.kind == "boiler") session.Survival.Model.BoilerEnabled = !session.Survival.Model.BoilerEnabled;
                else if (command.kind == "unload") expedition.Unload();
                else if (command.kind == "retain") expedition.ToggleCargoRetention();
                else if (command.kind == "pack") expedition.PrepareBattery();
                else if (command.kind == "parts") expedition.CraftSparePart();
            }
        }
        /// <summary>
        /// The host's entry is judged by the automaton's position; every other peer must be remote
        /// and near the ship. Other modes make the result false.
        /// </summary>
        public bool TeamAtShip()
        {
            return Session != null && peers.Values.All(p => p.id == NetworkManager.ServerClientId ? Session.Expedition.NearShip(Session.Expedition.Automaton.transform.position) : p.remote && Session.Expedition.NearShip(p.position));
        }

        /// <summary>
        /// Strips control characters, keeps 240 characters and trims. The host broadcasts directly;
        /// a guest sends to the host and sees its own line only when the host echoes it back.
        /// </summary>
        public void Chat(string message)
        {
            message = new string((message ?? "").Where(c => !char.IsControl(c)).Take(240).ToArray()).Trim();
            if (message.Length == 0) return;
            if (Host) BroadcastChat(NetworkManager.ServerClientId, message);
            else if (Connected) Send(NetworkManager.ServerClientId, "sw.chat", message, NetworkDelivery.ReliableFragmentedSequenced);
        }
        /// <summary>
        /// The host accepts at most one line per sender every 0.4 s and cleans it again before
        /// prefixing the nickname. Guests show host lines as received.
        /// </summary>
        void ReceiveChat(ulong sender, FastBufferReader reader)
        {
            string text = Read(reader);
            if (Host)
            {
                float now = Time.unscaledTime;
                if (lastChat.TryGetValue(sender, out float previous) && now - previous < .4f) return;
                lastChat[sender] = now;
                BroadcastChat(sender, new string((text ?? "").Where(c => !char.IsControl(c)).Take(240).ToArray()));
            }
            else AddChat(text);
        }
        /// <summary>
        /// Lines from senders missing from the peer table are dropped. The line is shown locally
        /// and sent to every non-host client, the sender included.
        /// </summary>
        void BroadcastChat(ulong sender, string text)
        {
            if (!peers.TryGetValue(sender, out CoopPeer peer)) return;
            string line = peer.nick + ": " + text;
            AddChat(line);
            foreach (ulong id in net.ConnectedClientsIds) if (id != NetworkManager.ServerClientId) Send(id, "sw.chat", line, NetworkDelivery.ReliableFragmentedSequenced);
        }

        void ReceiveWorld(ulong sender, FastBufferReader reader)
        {
            // Guests accept snapshots only from the host.
            if (net.IsHost || sender != NetworkManager.ServerClientId) return;
            latest = JsonUtility.FromJson<CoopWorld>(Read(reader));
            if (latest?.world == null) return;
            // The world is validated before the peer table or the session sees it.
            GameSave.Validate(latest.world);
            // The peer list is replaced wholesale by the host's list, including positions used for
            // avatars. Avatars of peers no longer in it are removed, since a guest hears of no
            // other peer's disconnect.
            peers.Clear(); foreach (var peer in latest.peers) peers[peer.id] = peer;
            foreach (var gone in avatars.Keys.Where(id => !peers.ContainsKey(id)).ToList()) { Destroy(avatars[gone]); avatars.Remove(gone); }
            // A session that Restart has switched off is on its way out; its replacement builds
            // from the latest world, so later snapshots in the same frame restart nothing.
            if (Session == null || !Session.gameObject.activeSelf) return;
            // With no game running the session starts one; a solo session is restarted; either way
            // the snapshot waits in latest for the new session.
            if (!Session.IsReady) { Session.Frontend.StartGame(); return; }
            if (!Session.IsReplica) { Session.Restart(false); return; }
            // A structural signature of frames, buildings and orders. ApplyReplica is told to
            // rebuild layout only when it changes, for example when an order's reserved count
            // changes.
            string next = string.Join(";", latest.world.frames.Select(f => f.x + "," + f.z + ":" + f.surface + f.foundation + f.soil)) + "|" + string.Join(";", latest.world.buildings.Select(b => b.id + ":" + b.kind + ":" + string.Join(",", b.cells))) + "|" + string.Join(";", latest.world.orders.Select(o => o.cell + ":" + o.kind + ":" + o.dismantle + ":" + o.reserved.Length));
            Session.ApplyReplica(latest.world, next != layout);
            layout = next;
            Session.Trash.transform.position = latest.trash;
        }

        /// <summary>
        /// UI runs every frame; networking only while connected with a ready session.
        /// </summary>
        void Update()
        {
            UpdateUi();
            if (!Connected || Session == null || !Session.IsReady) return;
            IslandPlayer pilot = Session.ActivePilot;
            if (Host)
            {
                // The host refreshes its own peer entry every frame, so snapshots and TeamAtShip
                // see its current pilot state.
                peers[NetworkManager.ServerClientId] = new CoopPeer { id = NetworkManager.ServerClientId, nick = Nickname, position = pilot.transform.position, yaw = pilot.transform.eulerAngles.y, remote = Session.Expedition.Remote, sprint = pilot.IsSprinting };
                // While remote, any sprinting guest drains extra expedition activity at the host's
                // frame rate.
                if (Session.Expedition.Remote && peers.Values.Any(p => p.id != NetworkManager.ServerClientId && p.sprint)) Session.Expedition.DrainActivity(Time.deltaTime, true);
                if (Time.unscaledTime >= nextWorld)
                {
                    // Every 0.35 s a full save capture, the peer table and the trash position go
                    // to every client except the host.
                    nextWorld = Time.unscaledTime + 0.35f;
                    string value = JsonUtility.ToJson(new CoopWorld { world = Session.Saves.Capture(), peers = peers.Values.ToArray(), trash = Session.Trash.transform.position });
                    foreach (ulong id in net.ConnectedClientsIds) if (id != NetworkManager.ServerClientId) Send(id, "sw.world", value, NetworkDelivery.ReliableFragmentedSequenced);
                }
            }
            else if (Time.unscaledTime >= nextPose)
            {
                // Guests send a pose every 0.08 s, unreliable but sequenced; no id is set, because
                // the host keys poses by sender.
                nextPose = Time.unscaledTime + 0.08f;
                Send(NetworkManager.ServerClientId, "sw.pose", JsonUtility.ToJson(new CoopPeer { position = pilot.transform.position, yaw = pilot.transform.eulerAngles.y, remote = Session.Expedition.Remote, sprint = pilot.IsSprinting }), NetworkDelivery.UnreliableSequenced);
            }
            // Every peer except the local one gets an avatar, created once and placed at its first
            // known position.
            foreach (var peer in peers.Values)
            {
                if (peer.id == net.LocalClientId) continue;
                if (!avatars.TryGetValue(peer.id, out var avatar))
                {
                    avatar = new GameObject("Co-op " + peer.nick);
                    avatar.transform.SetParent(transform, false);
                    PrototypeGeometry.Shape(avatar.transform, "Crew body", PrimitiveType.Capsule, new Vector3(0, 0.9f, 0), new Vector3(0.6f, 0.9f, 0.6f), PrototypeGeometry.Teal);
                    PrototypeGeometry.Label(avatar.transform, peer.nick, new Vector3(0, 2.1f, 0));
                    avatars[peer.id] = avatar;
                    avatar.transform.position = peer.position;
                }
                // Avatars are hidden while their peer is in the other mode than the local
                // expedition.
                avatar.SetActive(peer.remote == Session.Expedition.Remote);
                // Eases toward the latest position; at 60 fps the factor is 14 / 60 ≈ 0.23 of the
                // gap per frame.
                avatar.transform.position = Vector3.Lerp(avatar.transform.position, peer.position, Time.unscaledDeltaTime * 14f);
                avatar.transform.rotation = Quaternion.Euler(0, peer.yaw, 0);
            }
        }
        /// <summary>
        /// Shuts down a listening manager and clears Instance only if it still points here.
        /// </summary>
        void OnDestroy() { if (net != null && net.IsListening) net.Shutdown(); if (Instance == this) Instance = null; }

        Canvas networkUi, chatUi;
        GameObject networkPanel, chatPanel;
        TMP_InputField nickInput, codeInput, chatInput;
        TextMeshProUGUI networkStatus, roster, chatText;
        readonly Queue<string> chatLines = new Queue<string>();
        /// <summary>
        /// Starts far in the past so the chat panel, shown for 12 s after a line, is hidden at
        /// first.
        /// </summary>
        float lastChatAt = -100f;
        bool typing;
        /// <summary>
        /// True while the connection panel is shown or chat is being typed.
        /// </summary>
        public bool InputOpen => (networkPanel != null && networkPanel.activeSelf) || typing;
        public string ChatLog => string.Join("\n", chatLines);
        /// <summary>
        /// Builds a plain-text input box with a 240-character limit; callers narrow the limit where
        /// needed.
        /// </summary>
        TMP_InputField Field(Transform parent, string value, Vector2 position, Vector2 size)
        {
            var box = PrototypeUi.Panel(parent, "Input", new Vector2(0, 1), new Vector2(0, 1), position, size, new Color(.09f, .16f, .18f), true);
            var text = PrototypeUi.Label(box.transform, value, new Vector2(10, -6), size - new Vector2(20, 10), 17);
            text.richText = false;
            var input = box.AddComponent<TMP_InputField>();
            input.textViewport = (RectTransform)box.transform;
            input.textComponent = text;
            input.text = value;
            input.characterLimit = 240;
            return input;
        }
        /// <summary>
        /// Builds the connection panel once, then only shows it and holds player input.
        /// </summary>
        public void OpenNetwork()
        {
            if (networkUi == null)
            {
                networkUi = PrototypeUi.Canvas(transform, "Co-op connection", 120);
                var shade = (RectTransform)PrototypeUi.Panel(networkUi.transform, "Connection background", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, new Color(.02f, .04f, .055f, .99f), true).transform;
                shade.anchorMin = Vector2.zero; shade.anchorMax = Vector2.one; shade.offsetMin = shade.offsetMax = Vector2.zero;
                networkPanel = PrototypeUi.Panel(networkUi.transform, "Network panel", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(620, 470), new Color(.02f, .045f, .06f, .99f), true);
                PrototypeUi.Label(networkPanel.transform, "CO-OP / 4 PLAYERS", new Vector2(24, -20), new Vector2(570, 40), 26);
                PrototypeUi.Label(networkPanel.transform, "Nickname", new Vector2(24, -82), new Vector2(170, 30), 17, true);
                nickInput = Field(networkPanel.transform, Nickname, new Vector2(202, -76), new Vector2(390, 40));
                nickInput.characterLimit = 20;
                PrototypeUi.Label(networkPanel.transform, "Join code", new Vector2(24, -135), new Vector2(170, 30), 17, true);
                codeInput = Field(networkPanel.transform, "", new Vector2(202, -129), new Vector2(390, 40));
                codeInput.characterLimit = 12;
                // Saves the typed nickname, then closes the panel only if the attempt ended
                // connected; failures stay visible in the status text.
                PrototypeUi.Button(networkPanel.transform, "Host game", new Vector2(24, -191), new Vector2(275, 42), async () => { SetNickname(nickInput.text); await StartOnline(true); if (Connected) CloseNetwork(); }, localized: true);
                PrototypeUi.Button(networkPanel.transform, "Join game", new Vector2(317, -191), new Vector2(275, 42), async () => { SetNickname(nickInput.text); await StartOnline(false, codeInput.text); if (Connected) CloseNetwork(); }, localized: true);
                networkStatus = PrototypeUi.Label(networkPanel.transform, "", new Vector2(24, -252), new Vector2(570, 115), 16);
                networkStatus.richText = false;
                // Closes the panel first, because Leave awaits the session service and may finish
                // later.
                PrototypeUi.Button(networkPanel.transform, "Leave co-op", new Vector2(24, -390), new Vector2(275, 42), () => { CloseNetwork(); Leave(); }, localized: true);
                PrototypeUi.Button(networkPanel.transform, "Back", new Vector2(317, -390), new Vector2(275, 42), CloseNetwork, localized: true);
            }
            networkUi.gameObject.SetActive(true);
            networkPanel.SetActive(true);
            HoldInput(true);
        }
        public void CloseNetwork() { if (networkPanel != null) networkPanel.SetActive(false); if (networkUi != null) networkUi.gameObject.SetActive(false); HoldInput(false); }
        void HoldInput(bool held)
        {
            // Controls stay off while any menu is open, on a disconnected replica, and while
            // remote without signal. InputResumeFrame records the current frame.
            if (Session != null && Session.IsReady) { Session.ActivePilot.MenuOpen = held || Session.Frontend.IsOpen; Session.ActivePilot.ControlsEnabled = !Session.ActivePilot.MenuOpen && (!Session.IsReplica || Connected) && (Session.Expedition.Remote ? Session.Expedition.SignalAvailable : true); Session.ActivePilot.InputResumeFrame = Time.frameCount; }
            // The cursor is freed when input is held, no session is ready or the frontend is open;
            // it is visible exactly when free.
            Cursor.lockState = held || Session == null || !Session.IsReady || Session.Frontend.IsOpen ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = Cursor.lockState == CursorLockMode.None;
        }
        /// <summary>
        /// Builds the chat canvas once, with its input hidden until Return opens it.
        /// </summary>
        void EnsureChat()
        {
            if (chatUi != null) return;
            chatUi = PrototypeUi.Canvas(transform, "Crew chat", 90);
            roster = PrototypeUi.Label(chatUi.transform, "", new Vector2(580, -8), new Vector2(580, 30), 15);
            roster.richText = false;
            chatPanel = PrototypeUi.Panel(chatUi.transform, "Chat", new Vector2(0f, 0f), new Vector2(0f, 0f), new Vector2(12, 18), new Vector2(420, 150), new Color(.02f, .04f, .055f, .60f), false);
            chatText = PrototypeUi.Label(chatPanel.transform, "", new Vector2(10, -8), new Vector2(400, 105), 13);
            chatText.richText = false;
            chatInput = Field(chatPanel.transform, "", new Vector2(8, -112), new Vector2(404, 32));
            chatInput.pointSize = 14f;
            chatInput.gameObject.SetActive(false);
        }
        /// <summary>
        /// Keeps only the last five lines and restarts the 12 s visibility window.
        /// </summary>
        public void AddChat(string line)
        {
            lastChatAt = Time.unscaledTime; chatLines.Enqueue(line);
            while (chatLines.Count > 5) chatLines.Dequeue();
            if (chatText != null) chatText.text = ChatLog;
        }
        void UpdateUi()
        {
            if (networkStatus != null) networkStatus.text = Status + (JoinCode.Length > 0 ? "\nJoin code: " + JoinCode : "");
            // When not connected the chat overlay is hidden and nothing else runs.
            if (!Connected) { if (chatUi != null) chatUi.gameObject.SetActive(false); return; }
            EnsureChat();
            chatUi.gameObject.SetActive(Session != null && Session.IsReady);
            // The panel shows while typing or within 12 s of the last line.
            chatPanel.SetActive(typing || Time.unscaledTime - lastChatAt < 12f);
            // While typing, the pilot is held every frame, overriding other code that might
            // re-enable controls.
            if (typing) { Session.ActivePilot.MenuOpen = true; Session.ActivePilot.ControlsEnabled = false; }
            roster.text = "Co-op " + PlayerCount + "/4" + (JoinCode.Length > 0 ? " | Code: " + JoinCode : "") + " | Enter: chat";
            chatText.text = ChatLog;
            // Chat keys are ignored while the frontend or connection panel is open.
            if (Session == null || !Session.IsReady || Session.Frontend.IsOpen || (networkPanel != null && networkPanel.activeSelf)) return;
            if (typing)
            {
                // Return sends and Escape discards; both clear the field, hide it and release
                // input.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Escape))
                {
                    if (Input.GetKeyDown(KeyCode.Return)) Chat(chatInput.text);
                    chatInput.text = ""; typing = false; chatInput.gameObject.SetActive(false); HoldInput(false);
                }
            }
            else if (!Session.ActivePilot.MenuOpen && Input.GetKeyDown(KeyCode.Return))
            {
                typing = true; HoldInput(true); chatInput.gameObject.SetActive(true); chatInput.ActivateInputField();
            }
        }
    }
}
