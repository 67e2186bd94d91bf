/*
 * Boots an island session as a coroutine. It attaches save, co-op and frontend components, waits
 * for the frontend to request a start, then builds the world from a co-op snapshot, from a save,
 * or from scratch, and only then sets IsReady. The chunk level (0–3) decides which subsystems
 * exist, so Construction, Trash, Expedition and Survival stay null at lower levels, and BuildWorld
 * adds the components that depend on them only when they exist. A co-op guest afterwards receives
 * snapshots through ApplyReplica. Restart swaps the whole session for a new object.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Callaro.Prototype
{
    public sealed class PrototypeSession : MonoBehaviour
    {
        /// <summary>
        /// Each level adds subsystems in BuildWorld: 1 adds construction, 2 adds the T.R.A.S.H.
        /// worker and expeditions, and 3 adds survival and is the only level that reads a save.
        /// </summary>
        [SerializeField, Range(0, 3)] private int coreChunk;
        [SerializeField] private bool unifiedScene;
        public bool UnifiedScene => unifiedScene;
        public int CoreChunk => coreChunk;
        public IslandWorld Island { get; private set; }
        public IslandPlayer Player { get; private set; }
        public PrototypeHud Hud { get; private set; }
        public IslandEconomy Economy { get; private set; }
        public IslandConstruction Construction { get; private set; }
        public TrashWorker Trash { get; private set; }
        public ExpeditionSystem Expedition { get; private set; }
        public IslandPlanner Planner { get; private set; }
        /// <summary>
        /// Before IsReady, Player is still null, so the IsReady checks keep ActivePilot from being
        /// used and the frontend camera is returned instead.
        /// </summary>
        public Camera ActiveCamera => IsReady && Planner != null && Planner.Active
            ? Planner.View : (IsReady ? ActivePilot.View : Frontend.View);
        public IslandSurvival Survival { get; private set; }
        /// <summary>
        /// While an expedition is remote, its automaton takes the player's place as the controlled
        /// pilot.
        /// </summary>
        public IslandPlayer ActivePilot => Expedition != null && Expedition.Remote
            ? Expedition.Automaton : Player;

        /// <summary>
        /// Out-of-range requests are clamped, e.g. 5 becomes 3 and -1 becomes 0. Restart calls this
        /// on a new session before its Start runs.
        /// </summary>
        public void SetChunk(int chunk)
        {
            coreChunk = Mathf.Clamp(chunk, 0, 3);
        }

        /// <summary>
        /// A unified scene always runs at chunk 3, so every subsystem is built.
        /// </summary>
        public void SetUnifiedScene()
        {
            coreChunk = 3;
            unifiedScene = true;
        }

        public GameSave Saves { get; private set; }
        public MissionControl Missions { get; private set; }
        public IslandBoundary Boundary { get; private set; }
        public IslandLoadMap LoadMap { get; private set; }
        public IslandBuildOverlay BuildOverlay { get; private set; }
        public GameFrontend Frontend { get; private set; }
        public PlayerInteraction Interaction { get; private set; }
        public bool IsReady { get; private set; }
        public bool IsReplica { get; private set; }
        /// <summary>
        /// Start reads this, so it must be set before Start runs, as Restart does in the same frame
        /// as AddComponent.
        /// </summary>
        public bool SkipFrontend { get; set; }

        /// <summary>
        /// Runs over several frames, and each later step relies on the earlier ones: saves and
        /// frontend first, then text, then the wait for a start request, then the world.
        /// </summary>
        private IEnumerator Start()
        {
            PlayerBuildScenario.ConfigureSaveDirectory();
            CoopRuntime.Attach(this);
            CoopValidationScenario.Configure(this);
            Saves = gameObject.AddComponent<GameSave>();
            Saves.Initialize(this);
            Frontend = gameObject.AddComponent<GameFrontend>();
            // The second argument is true for restarts and for every core-chunk scene. Only a
            // unified scene entered for the first time passes false.
            Frontend.Initialize(this, SkipFrontend || !unifiedScene);
            // Localized text must be ready before the frontend shows stage messages or the world
            // builds labels.
            yield return GameText.Initialize();
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-callaro-validation") >= 0) Frontend.StartGame();
            // Polls once per frame until the frontend, or the validation flag above, asks to
            // start.
            while (!Frontend.StartRequested)
                yield return null;
            Frontend.SetStage("Assembling the island...");
            // Yields one frame after setting the stage text, before the synchronous world build.
            yield return null;
            var built = false;
            try
            {
                // A guest is a replica only when the host has already supplied a world snapshot.
                IsReplica = CoopRuntime.Guest &&
                            CoopRuntime.InitialWorld != null;
                // Picks the world source: the host snapshot for a replica, else the save when
                // loading is allowed at chunk 3, else null for a fresh world.
                var save = IsReplica
                    ? CoopRuntime.InitialWorld
                    : LoadSavedGame && coreChunk >= 3 ? Saves.Read() : null;
                BuildWorld(save);
                built = true;
            }
            catch (Exception error)
            {
                // On a build failure the error is logged and shown, the coroutine stops, and
                // IsReady stays false.
                Debug.LogException(error);
                Frontend.ShowLoadError(error.Message);
            }
            if (!built) yield break;
            // Controls start disabled for the player and, if there is one, the automaton.
            Player.ControlsEnabled = false;
            if (Expedition != null) Expedition.Automaton.ControlsEnabled = false;
            Frontend.SetStage("Checking colony systems...");
            yield return null;
            IsReady = true;
            Frontend.Finish();
            // Writes a save as soon as the session is ready.
            Saves.SaveNow();
            // The validation scenario is attached only after the world is ready.
            if (Array.IndexOf(Environment.GetCommandLineArgs(),
                    "-callaro-validation") >= 0)
                gameObject.AddComponent<PlayerBuildScenario>()
                    .Initialize(this);
        }

        /// <summary>
        /// A null save means a fresh world. Systems are created first, saved state is applied after
        /// all of them exist, and the HUD and interaction come last so they can read every
        /// subsystem.
        /// </summary>
        private void BuildWorld(ColonySave saved)
        {
            var root = new GameObject("Survival Frame");
            RenderSettings.ambientMode =
                UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(.25f, .3f, .33f);
            root.transform.SetParent(transform, false);
            // The island's saved height replaces this default height when a save is loaded.
            root.transform.position = new Vector3(0, 25, 0);
            Island = root.AddComponent<IslandWorld>();
            // -1 asks for no tiles because a save supplies them; otherwise the unified scene gets
            // radius 3 (7x7 tiles) and core chunks radius 1 (3x3).
            Island.Initialize(saved != null ? -1 : unifiedScene ? 3 : 1);
            if (saved != null)
                Island.transform.position = new Vector3(0, saved.islandY, 0);
            Economy = new IslandEconomy();
            // Starting stock for a fresh unified colony. A save overrides it again below through
            // Economy.Restore.
            if (unifiedScene)
                Economy.Restore(400, new[] { 120f, 25, 60, 35, 50, 35, 12 });
            var pilotObject = new GameObject("Player");
            pilotObject.transform.SetParent(transform, false);
            Player = pilotObject.AddComponent<IslandPlayer>();
            Player.Initialize(unifiedScene ? new Vector3(-6, 25.52f, -12) :
                Island.CellCenter(new Vector2Int(0, -1)) + Vector3.up * .4f);
            if (coreChunk >= 1)
            {
                Construction = gameObject.AddComponent<IslandConstruction>();
                // The second argument is true only for a fresh world. A save imports its
                // structures instead, a fresh unified scene is populated by the campaign setup,
                // and a fresh core chunk starts empty.
                Construction.Initialize(this, saved == null);
                if (saved != null) Construction.Import(saved);
                else if (unifiedScene) CampaignStart.Populate(this);
            }
            if (coreChunk >= 2)
            {
                var trashObject = new GameObject("T.R.A.S.H.");
                trashObject.transform.SetParent(transform, false);
                Trash = trashObject.AddComponent<TrashWorker>();
                Trash.Initialize(this);
                Expedition = gameObject.AddComponent<ExpeditionSystem>();
                Expedition.Initialize(this);
            }
            if (coreChunk >= 3)
            {
                Survival = gameObject.AddComponent<IslandSurvival>();
                Survival.Initialize(this);
            }
            var sunObject = new GameObject("Island Sun");
            sunObject.transform.SetParent(transform, false);
            var sun = sunObject.AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.color = new Color(1, .86f, .69f);
            sun.intensity = .75f;
            sun.shadows = LightShadows.Soft;
            sunObject.transform.rotation = Quaternion.Euler(38, -35, 0);
            // Places 12 decorative cubes around the island. Each step turns by about 2.4 radians
            // (the golden angle), and the radius grows from 65 (i = 0) to 131 (i = 11). Heights
            // cycle through 5, 15, 25 and 35.
            for (var i = 0; i < 12; i++)
            {
                var angle = i * 2.39996f;
                var shard = PrototypeGeometry.Shape(transform,
                    "Distant Viridia fragment", PrimitiveType.Cube,
                    new Vector3(Mathf.Sin(angle) * (65 + i * 6),
                        5 + (i % 4) * 10, Mathf.Cos(angle) * (65 + i * 6)),
                    new Vector3(12 + i % 3 * 5, 5, 9),
                    new Color(.25f, .34f, .35f));
                shard.transform.rotation =
                    Quaternion.Euler(15, i * 31, 12);
            }
            // A save is only read with chunk 3, so Survival and Expedition are there.
            if (saved != null)
            {
                // Saved values are applied only now, after every subsystem that receives them has
                // been created.
                Economy.Restore(saved.capacity, saved.resources);
                Player.Teleport(saved.player);
                Player.RestoreView(saved.yaw, saved.view);
                Survival.Model.Restore(saved.survival);
                Expedition.Import(saved.expedition);
            }
            if (Construction != null)
            {
                Boundary = gameObject.AddComponent<IslandBoundary>();
                Boundary.Initialize(this);
            }
            // Missions are always created. Boundary, Planner and BuildOverlay need construction,
            // and LoadMap needs survival.
            Missions = gameObject.AddComponent<MissionControl>();
            Missions.Initialize(this);
            if (Construction != null)
            {
                Planner = gameObject.AddComponent<IslandPlanner>();
                Planner.Initialize(this);
            }
            if (Survival != null)
            {
                LoadMap = gameObject.AddComponent<IslandLoadMap>();
                LoadMap.Initialize(this);
            }
            if (Construction != null)
            {
                BuildOverlay = gameObject.AddComponent<IslandBuildOverlay>();
                BuildOverlay.Initialize(this);
            }
            Hud = gameObject.AddComponent<PrototypeHud>();
            Hud.Initialize(this);
            Interaction = gameObject.AddComponent<PlayerInteraction>();
            Interaction.Initialize(this);
            gameObject.AddComponent<PrototypeAudio>().Initialize(this);
        }

        /// <summary>
        /// Copies a host snapshot into a guest's world and does nothing on a host. A layout change
        /// rebuilds structures and the boundary; otherwise only order progress is updated.
        /// </summary>
        public void ApplyReplica(ColonySave data, bool layoutChanged)
        {
            if (!IsReplica) return;
            Island.transform.position = new Vector3(0, data.islandY, 0);
            if (layoutChanged)
            {
                Construction.ReplaceReplica(data);
                Boundary.Rebuild();
            }
            else
            {
                // Orders are paired by index up to the shorter list. For example, 5 local orders
                // and 3 snapshot orders update only the first 3.
                for (var i = 0;
                     i < Construction.Orders.Count && i < data.orders.Length; i++)
                    Construction.Orders[i].Progress = data.orders[i].progress;
            }
            Construction.AutomationEnabled = data.automation;
            Economy.Restore(data.capacity, data.resources);
            Survival.Model.Restore(data.survival);
            Expedition.ApplyReplica(data.expedition);
            // The trash worker's battery travels inside the expedition section of the snapshot.
            Trash.RestoreBattery(data.expedition.trashBattery);
        }

        /// <summary>
        /// Restart sets this to the opposite of its fresh flag, so a non-fresh restart reloads the
        /// save (at chunk 3).
        /// </summary>
        public bool LoadSavedGame { get; set; } = true;

        /// <summary>
        /// Creates a replacement session in the same scene with the same chunk and scene mode,
        /// skipping the frontend. This object is deactivated at once so its behaviours stop, then
        /// destroyed, together with the island, player and other children parented under it.
        /// </summary>
        public void Restart(bool fresh = true)
        {
            var replacement = new GameObject(unifiedScene ?
                "The Callaro - Colony" :
                "The Callaro - Core Chunk " + coreChunk);
            // Keeps the replacement in this session's scene rather than in whichever scene is
            // active.
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(
                replacement, gameObject.scene);
            replacement.AddComponent<PrototypeSession>().SetChunk(coreChunk);
            replacement.GetComponent<PrototypeSession>().SkipFrontend = true;
            replacement.GetComponent<PrototypeSession>().LoadSavedGame = !fresh;
            // A unified scene sets chunk 3 again through SetUnifiedScene, which also restores the
            // unified flag.
            if (unifiedScene) replacement.GetComponent<PrototypeSession>()
                .SetUnifiedScene();
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
    }
}
