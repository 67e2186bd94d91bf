/*
 * Runs scripted self-checks when launched with special command-line arguments, writes a PASS or
 * FAIL result file and then quits with exit code 0 or 1. Configure reads the arguments, gives each
 * process its own save folder and attaches the checker to the session's object, whose Start
 * coroutine then drives the game. One mode runs single-process activity checks on mining, battery,
 * return, upgrades and saving. The other has four processes, a host and three guests, coordinate
 * only through marker files in one shared folder: each writes its own marker and waits until four
 * exist before the next stage.
 */
using System;
using System.IO;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Callaro.Prototype
{
    // Conclusive multi-process validation is enabled only by explicit command-line arguments.
    public sealed class CoopValidationScenario : MonoBehaviour
    {
        private PrototypeSession session;
        /// <summary>
        /// Value after -callaro-coop-check. "host" selects the host branches, and any other
        /// non-empty value acts as a guest. It is empty in an activity-only run.
        /// </summary>
        private string role;
        /// <summary>
        /// Names every per-process file. The "1" peer does the mining, and guest ids are parsed
        /// with int.Parse when queueing, so co-op guests need numeric ids.
        /// </summary>
        private string id;
        private string directory;
        private bool activity;
        /// <summary>
        /// Set when -callaro-network is "online". Peers then exchange a join code through code.txt
        /// instead of connecting locally on port 7789.
        /// </summary>
        private bool online;

        /// <summary>
        /// Uses the first occurrence of the key and returns the token after it. For
        /// "-callaro-coop-check host" it returns "host". If the key is absent or is the last
        /// argument, the fallback is returned instead.
        /// </summary>
        private static string Arg(string key, string fallback = "")
        {
            string[] args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, key);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
        }

        /// <summary>
        /// Returns without adding anything unless a co-op role was given or the activity flag is
        /// present. The fields set here must be in place before Unity runs Start.
        /// </summary>
        public static void Configure(PrototypeSession owner)
        {
            string peer = Arg("-callaro-coop-check");
            bool activityCheck = Environment.GetCommandLineArgs().Contains("-callaro-activity-check");
            if (peer.Length == 0 && !activityCheck) return;
            // Peers meet only through files in this folder, so every process in one run needs the
            // same folder.
            string directory = Arg("-callaro-check-dir", Path.Combine(Application.temporaryCachePath, "CallaroCoop"));
            Directory.CreateDirectory(directory);
            // Guests pass their own id with -callaro-peer. Otherwise the role name, or
            // "activity", is used, and that value names every marker and result file.
            string id = Arg("-callaro-peer", peer.Length > 0 ? peer : "activity");
            // Isolate this process's saves.
            GameSave.DirectoryOverride = Path.Combine(directory, "save-" + id);
            CoopValidationScenario scenario = owner.gameObject.AddComponent<CoopValidationScenario>();
            scenario.session = owner;
            scenario.role = peer;
            scenario.id = id;
            scenario.directory = directory;
            scenario.activity = activityCheck;
            scenario.online = Arg("-callaro-network") == "online";
        }

        /// <summary>
        /// Throws before writing, so the .checks file lists only the checks that passed, in order.
        /// Every caller catches the exception and reports it through Finish.
        /// </summary>
        private void Require(bool condition, string text)
        {
            if (!condition) throw new InvalidOperationException(text);
            File.AppendAllText(Path.Combine(directory, id + ".checks"), text + "\n");
        }

        /// <summary>
        /// Sets ExpeditionSystem's private travel field to 1 and sends Update so the flight stage
        /// is processed at once. If that field is renamed, GetField returns null and this call
        /// throws.
        /// </summary>
        private void AdvanceFlight()
        {
            typeof(ExpeditionSystem).GetField("travel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(session.Expedition, 1f);
            session.Expedition.SendMessage("Update");
        }

        /// <summary>
        /// Unity runs this as a coroutine. Networking starts only after the frontend exists, and
        /// the activity mode starts a solo game instead.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            while (session.Frontend == null) yield return null;
            if (activity) session.Frontend.StartGame();
            else
            {
                var runtime = CoopRuntime.Instance;
                runtime.SetTestNickname("Check-" + id);
                if (online)
                {
                    // Guests block until the host has published its join code.
                    if (role != "host")
                        while (!File.Exists(Path.Combine(directory, "code.txt"))) yield return null;
                    var code = role != "host" ? File.ReadAllText(Path.Combine(directory, "code.txt")) : "";
                    var task = runtime.StartOnline(role == "host", code);
                    while (!task.IsCompleted) yield return null;
                    if (!CoopRuntime.Connected) { Finish(false, runtime.Status); yield break; }
                    if (role == "host")
                    {
                        // The code is written to code.tmp first and then moved into place. A guest
                        // polling for code.txt therefore never reads a half-written file.
                        File.WriteAllText(Path.Combine(directory, "code.tmp"), runtime.JoinCode);
                        // A code left by an earlier run in the same folder is replaced.
                        File.Delete(Path.Combine(directory, "code.txt"));
                        File.Move(Path.Combine(directory, "code.tmp"), Path.Combine(directory, "code.txt"));
                    }
                }
                else
                {
                    // Local guests wait for a host.ready marker in the folder before connecting.
                    if (role != "host") while (!File.Exists(Path.Combine(directory, "host.ready"))) yield return null;
                    bool started = runtime.StartLocal(role == "host", 7789);
                    // Records the start outcome and runtime status for diagnosis, whether or not
                    // the start succeeded.
                    File.WriteAllText(Path.Combine(directory, id + ".network"), "Started=" + started + " Connected=" + CoopRuntime.Connected + " " + runtime.Status);
                    if (!started) { Finish(false, "StartLocal returned false"); yield break; }
                }
            }

            // Every later wait loop uses this same 100-second realtime deadline rather than a
            // fresh one.
            float deadline = Time.realtimeSinceStartup + 100f;
            while (!session.IsReady && Time.realtimeSinceStartup < deadline) yield return null;
            if (!session.IsReady) { Finish(false, "World did not load: " + CoopRuntime.Instance.Status); yield break; }
            if (activity)
            {
                try { Activity(); Finish(true, ""); }
                catch (Exception exception) { Finish(false, exception.ToString()); }
                yield break;
            }
            // Automation is turned off before any orders are queued and then counted.
            session.Player.Teleport(session.Construction.IcrPosition + Vector3.back * 1.5f);
            session.Construction.AutomationEnabled = false;
            // Barrier: each peer writes its own .ready marker, then waits until four exist or the
            // deadline passes.
            File.WriteAllText(Path.Combine(directory, id + ".ready"), "ready");
            while (Directory.GetFiles(directory, "*.ready").Length < 4 && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSecondsRealtime(2f);

            CoopRuntime.Instance.Chat("hello-" + id);
            // Guest ids 1, 2 and 3 give rows -1, 0 and 1, so three distinct cells are queued. The
            // host queues none, which is why three orders are expected.
            if (role != "host") session.Construction.Queue(new Vector2Int(4, int.Parse(id) - 2), BlueprintKind.Frame, 1);
            yield return new WaitForSecondsRealtime(4f);
            try
            {
                Require(CoopRuntime.Instance.PlayerCount == 4, "Four independent processes share the roster");
                Require(CoopRuntime.Instance.ChatLog.Contains("Check-host") && CoopRuntime.Instance.ChatLog.Contains("Check-1") && CoopRuntime.Instance.ChatLog.Contains("Check-2") && CoopRuntime.Instance.ChatLog.Contains("Check-3"), "All four named chat messages arrived");
                Require(session.Construction.Orders.Count == 3, "Guest construction requests are authoritative and replicated");
                // The check starts from 120 metal and takes off 8 per frame. Three frames are
                // queued, so getting 96 relies on economy behaviour that the roster checks alone
                // do not cover.
                Require(Mathf.Abs(session.Economy.Get(Resource.Metal) - (120f - 3 * IslandConstruction.Cost(BlueprintKind.Frame))) < .01f, "Each frame charged once on all peers");
                // Each process saves into its own save-<id> folder, so no file at FilePath shows
                // the guest's save was refused.
                if (role != "host") Require(session.IsReplica && !session.Saves.SaveNow() && !File.Exists(GameSave.FilePath), "Guest world cannot overwrite solo save");
                File.WriteAllText(Path.Combine(directory, id + ".passed"), "passed");
            }
            catch (Exception exception) { Finish(false, exception.ToString()); yield break; }
            while (Directory.GetFiles(directory, "*.passed").Length < 4 && Time.realtimeSinceStartup < deadline) yield return null;
            if (Directory.GetFiles(directory, "*.passed").Length != 4) { Finish(false, "All peers must pass"); yield break; }
            // Only the host launches the mission and forces the flight to finish. Guests wait for
            // the replicated Remote state.
            if (role == "host") { session.Expedition.BeginMission(MissionKind.Procgen, 0, 42); AdvanceFlight(); }
            while (!session.Expedition.Remote && Time.realtimeSinceStartup < deadline) yield return null;
            if (!session.Expedition.Remote) { Finish(false, "Expedition not replicated"); yield break; }
            File.WriteAllText(Path.Combine(directory, id + ".remote"), "remote");
            while (Directory.GetFiles(directory, "*.remote").Length < 4 && Time.realtimeSinceStartup < deadline) yield return null;

            // Only peer "1" walks to the first deposit. It moves 5 units per second of unscaled
            // time until it is within 0.1 of a point offset from the node.
            if (id == "1")
            {
                var node = session.Expedition.Deposits.First();
                var target = node.transform.position + new Vector3(0, -.2f, -2.3f);
                while (Vector3.Distance(session.Expedition.Automaton.transform.position, target) > .1f)
                {
                    session.Expedition.Automaton.Teleport(Vector3.MoveTowards(session.Expedition.Automaton.transform.position, target, Time.unscaledDeltaTime * 5f));
                    yield return null;
                }
                yield return new WaitForSecondsRealtime(.5f);
                // Fifteen calls of 0.1 s add up to 1.5 s of mining. At one unit per second, as the
                // activity check requires, that yields at least one unit, which matches CargoUsed
                // >= 1.
                for (int tick = 0; tick < 15; tick++) { session.Expedition.MineFor(node, .1f); yield return new WaitForSecondsRealtime(.1f); }
                File.WriteAllText(Path.Combine(directory, "mined"), "mined");
            }
            while (!File.Exists(Path.Combine(directory, "mined")) && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSecondsRealtime(1f);
            try
            {
                Require(session.Expedition.CargoUsed >= 1f, "Guest timed mining updates shared cargo");
                // Peer 1 is still away from the ship here, so the host's return request must be
                // refused.
                if (role == "host") Require(!session.Expedition.RequestReturn() && session.Expedition.Remote, "Host cannot leave a teammate behind");
            }
            catch (Exception exception) { Finish(false, exception.ToString()); yield break; }
            if (role == "host") File.WriteAllText(Path.Combine(directory, "return-team"), "return");
            while (!File.Exists(Path.Combine(directory, "return-team")) && Time.realtimeSinceStartup < deadline) yield return null;
            // Peer 1 walks to the same spot beside the ship where the activity check expects a
            // return to be accepted.
            if (id == "1")
            {
                var target = session.Expedition.Destination + new Vector3(0, .7f, -8f);
                while (Vector3.Distance(session.Expedition.Automaton.transform.position, target) > .1f)
                {
                    session.Expedition.Automaton.Teleport(Vector3.MoveTowards(session.Expedition.Automaton.transform.position, target, Time.unscaledDeltaTime * 5f));
                    yield return null;
                }
            }
            if (role == "host")
            {
                while (!CoopRuntime.Instance.TeamAtShip() && Time.realtimeSinceStartup < deadline) yield return null;
                session.Expedition.RequestReturn();
                AdvanceFlight();
            }
            while (session.Expedition.Phase != ExpeditionPhase.Docked && Time.realtimeSinceStartup < deadline) yield return null;
            try
            {
                // Cargo must be 0 after docking, showing the load was unloaded.
                Require(session.Expedition.Phase == ExpeditionPhase.Docked && !session.Expedition.Remote && session.Expedition.CargoUsed == 0f, "Whole team returns and unloads once");
                File.WriteAllText(Path.Combine(directory, id + ".mission-pass"), "pass");
            }
            catch (Exception exception) { Finish(false, exception.ToString()); yield break; }
            while (Directory.GetFiles(directory, "*.mission-pass").Length < 4 && Time.realtimeSinceStartup < deadline) yield return null;
            Finish(Directory.GetFiles(directory, "*.mission-pass").Length == 4, "All peers must finish the expedition");
        }

        /// <summary>
        /// Runs in a fixed order on one process: launch, mining, return, then upgrades and saving.
        /// Each later step depends on the state left by the earlier ones. Any failed Require throws
        /// out to Start.
        /// </summary>
        private void Activity()
        {
            var expedition = session.Expedition; session.Construction.AutomationEnabled = false;
            Require(expedition.Equipment.ScannerRadius == 2, "Base scanner reveals only a 5 by 5 local window");
            // Keeps only the first six resource entries to mimic an older save before validating
            // it. Reaching the next line counts as the pass.
            var save = session.Saves.Capture(); save.resources = save.resources.Take(6).ToArray(); GameSave.Validate(save);
            Require(true, "Existing six-resource saves remain readable");
            Require(expedition.BeginMission(MissionKind.Procgen, 0, 42), "Expedition launch"); AdvanceFlight();
            var node = expedition.Deposits.First();
            expedition.Automaton.Teleport(node.transform.position + Vector3.back * 2f);
            Physics.SyncTransforms();
            int before = node.Remaining; float energy = expedition.Battery;
            // Two half-second calls must give 0 and then 1 unit, so mining progress carries over
            // between calls.
            Require(expedition.MineFor(node, .5f) == 0 && node.Remaining == before, "Half second cannot mine one unit");
            Require(expedition.MineFor(node, .5f) == 1 && node.Remaining == before - 1, "One material takes one second");
            // The 0.9 battery drop is measured over the full second spent mining.
            Require(Mathf.Abs(energy - expedition.Battery - .9f) < .01f, "Mining consumes additional battery");
            // Mining is stopped first so that only movement drain is measured. One second of
            // sprinting must cost more than four times one second of walking.
            expedition.StopMining(); energy = expedition.Battery; expedition.DrainActivity(1, false); float walk = energy - expedition.Battery; energy = expedition.Battery; expedition.DrainActivity(1, true);
            Require(energy - expedition.Battery > walk * 4, "Sprint drains battery faster than walking");
            // Twenty units to the side of the destination is far enough that return must be
            // refused.
            expedition.Automaton.Teleport(expedition.Destination + Vector3.right * 20f);
            Require(!expedition.RequestReturn() && expedition.Remote, "Manual return blocked away from ship");
            expedition.Automaton.Teleport(expedition.Destination + new Vector3(0, .7f, -8f));
            Require(expedition.RequestReturn(), "Manual return accepted beside ship"); AdvanceFlight();
            float metal = session.Economy.Get(Resource.Metal), parts = session.Economy.Get(Resource.SpareParts);
            // Radius goes from 2 to 3, as the start of this method showed radius 2.
            Require(expedition.UpgradeRobot(false, RobotSlot.Sensors) && expedition.Equipment.ScannerRadius == 3, "Scanner upgrade increases visible radius");
            Require(session.Economy.Get(Resource.Metal) == metal - 3 && session.Economy.Get(Resource.SpareParts) == parts - 1, "Upgrade costs three metal and one spare part");
            Require(expedition.CraftSparePart(), "Spare parts can be crafted without restarting an old save");
            var cableMaterial = Resources.Load<Material>("CallaroCable");
            // The ZTest check is skipped when there is no graphics device, as in a headless run.
            Require(cableMaterial != null && cableMaterial.renderQueue == 2000 && (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || cableMaterial.GetInt("_ZTest") == (int)UnityEngine.Rendering.CompareFunction.LessEqual), "Balloon cables obey depth testing");
            Require(expedition.Automaton.GetComponents<AudioSource>().Length >= 3 && session.Trash.GetComponents<AudioSource>().Length >= 3, "Quiet procedural footsteps, drills and work sounds exist");
            Require(session.Saves.SaveNow(), "Extended economy and equipment save successfully");
        }

        /// <summary>
        /// Writes &lt;id&gt;.result with PASS or FAIL on the first line and the message after it.
        /// Failures are also logged as errors before the process quits with code 1.
        /// </summary>
        private void Finish(bool success, string message)
        {
            File.WriteAllText(Path.Combine(directory, id + ".result"), (success ? "PASS" : "FAIL") + "\n" + message);
            if (!success) Debug.LogError(message);
            Application.Quit(success ? 0 : 1);
        }
    }

    public sealed class ShipBoardingTerminal : MonoBehaviour { }

    public sealed class SalvageDeposit : MonoBehaviour
    {
        public Resource Resource { get; private set; }
        public int Remaining { get; private set; }
        /// <summary>
        /// Negative amounts are clamped to 0, and an empty deposit is deactivated at once.
        /// </summary>
        public void Initialize(Resource resource, int amount) { Resource = resource; Remaining = Mathf.Max(0, amount); gameObject.SetActive(Remaining > 0); }
        /// <summary>
        /// Grants at most what remains. With 2 remaining, Take(5) returns 2, leaves 0 and
        /// deactivates the object.
        /// </summary>
        public int Take(int amount) { int granted = Mathf.Min(amount, Remaining); Remaining -= granted; if (Remaining == 0) gameObject.SetActive(false); return granted; }
    }
}
