/*
 * Runs a staged self-check of a live session that covers construction, saving, expeditions and
 * cargo recovery, then writes the results to disk and quits with an exit code.
 * ConfigureSaveDirectory reads the command line once. It picks an output folder and a fresh save
 * folder, and it chooses the first stage. Start waits one frame and calls Run, which sends the
 * current stage to one of four scenario chains. Each chain checks state, saves, moves the static
 * stage forward and calls session.Restart, so the next Start picks up at the following stage with
 * the values kept in static fields. The last stage of a chain calls Finish(true), and any failed
 * Check ends the run through Finish(false).
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Callaro.Prototype
{
    /// <summary>
    /// Initialize must hand over the session before Start's first frame is over, because Run reads
    /// session at once.
    /// </summary>
    public sealed class PlayerBuildScenario : MonoBehaviour
    {
        /// <summary>
        /// JsonUtility only writes serializable types with public fields, so Result is marked and
        /// holds plain fields; Finish fills it with the names of the passed checks.
        /// </summary>
        [System.Serializable]
        public sealed class Result
        {
            public bool success;
            /// <summary>
            /// Empty on success; on failure it holds the full exception text, which includes the
            /// name of the check that failed.
            /// </summary>
            public string error;
            public string[] checks;
        }

        /// <summary>
        /// Static so the list keeps growing across every restart of a chain, and result.json lists
        /// the checks of all stages rather than only the last one.
        /// </summary>
        static readonly List<string> checks = new List<string>();
        /// <summary>
        /// retainedCargo, previousMission, roomSignature and roomDeposits hold values measured
        /// before a save, so the run after Restart can compare them with the reloaded state.
        /// </summary>
        static float retainedCargo;
        static string previousMission, roomSignature;
        static int[] roomDeposits;
        /// <summary>
        /// Selects the step: 0 to 2 for the starter colony, 100 and 101 for a supplied save, 200 to
        /// 203 for expedition upgrades, and 300 and 301 for planner rooms.
        /// </summary>
        static int stage;
        static float savedMetal;
        /// <summary>
        /// Folder for result.json and the screenshot; only ConfigureSaveDirectory sets it, and
        /// Finish writes into it.
        /// </summary>
        static string output;
        /// <summary>
        /// The parsed save from -callaro-validation-save, kept so stage 100 can compare the loaded
        /// colony and economy with what the file held.
        /// </summary>
        static ColonySave blockedSave;
        /// <summary>
        /// Stock per Resource in Enum.GetValues order, captured at stage 100 and read back by (int)
        /// value at stage 101.
        /// </summary>
        static float[] recoveredResources;
        PrototypeSession session;

        /// <summary>
        /// This runs only with "-callaro-validation" and only while no save directory override has
        /// been set yet, so the later restarts keep the first run directory and the stage they
        /// reached.
        /// </summary>
        public static void ConfigureSaveDirectory()
        {
            var args = System.Environment.GetCommandLineArgs();
            if (System.Array.IndexOf(args, "-callaro-validation") < 0 ||
                !string.IsNullOrEmpty(GameSave.DirectoryOverride))
                return;
            // If -callaro-validation-dir is the last argument, no value follows it, so the bounds
            // test below fails and the temporary cache path is used.
            int outputArgument = System.Array.IndexOf(args, "-callaro-validation-dir");
            // Results and the screenshot go into the directory named after
            // "-callaro-validation-dir" when a value follows it, otherwise into the temporary
            // cache. Each run saves into its own fresh "run-<guid>" subfolder, so progress left by
            // earlier runs is never loaded.
            output = outputArgument >= 0 && outputArgument + 1 < args.Length ?
                args[outputArgument + 1] :
                Path.Combine(Application.temporaryCachePath, "CallaroValidation");
            Directory.CreateDirectory(output);
            // The "N" Guid format gives 32 hex digits without hyphens, so the save folder becomes
            // something like output/run-<32 hex digits>. Only the path is set here; the folder is
            // created below only when a save file is copied in.
            GameSave.DirectoryOverride = Path.Combine(output, "run-" + System.Guid.NewGuid().ToString("N"));
            // The flags are applied in order, so with both flags the planner chain (300) wins, and
            // a save argument further down overrides either one with 100.
            if (System.Array.IndexOf(args, "-callaro-expedition-validation") >= 0) stage = 200;
            if (System.Array.IndexOf(args, "-callaro-planner-validation") >= 0) stage = 300;
            int saveArgument = System.Array.IndexOf(args, "-callaro-validation-save");
            // Without a path after -callaro-validation-save, the stage stays at 0, 200 or 300 and
            // no save is seeded.
            if (saveArgument < 0 || saveArgument + 1 >= args.Length) return;
            // The file is parsed and passed to GameSave.Validate before it is copied into the new
            // run folder at GameSave.FilePath; blockedSave keeps the parsed copy for the stage 100
            // comparisons.
            blockedSave = JsonUtility.FromJson<ColonySave>(File.ReadAllText(args[saveArgument + 1]));
            GameSave.Validate(blockedSave);
            // File.Copy needs the target folder to exist and throws if the target file already
            // exists; the fresh guid folder is empty.
            Directory.CreateDirectory(GameSave.DirectoryOverride);
            File.Copy(args[saveArgument + 1], GameSave.FilePath);
            stage = 100;
        }
        public void Initialize(PrototypeSession owner) { session = owner; }
        /// <summary>
        /// The one-frame wait lets the session finish its own startup before Run inspects it. Any
        /// exception, including a failed Check, is logged and ends the run with Finish(false).
        /// </summary>
        IEnumerator Start()
        {
            yield return null;
            try { Run(); }
            catch (System.Exception exception)
            {
                Debug.LogException(exception);
                Finish(false, exception.ToString());
            }
        }
        /// <summary>
        /// Writes the private "travel" field by reflection and then calls Update once through
        /// SendMessage, so the expedition acts on the new value within this call instead of on a
        /// later frame. This also matters because the scenario chains set Time.timeScale to 0.
        /// </summary>
        void AdvanceFlight()
        {
            typeof(ExpeditionSystem).GetField("travel", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(session.Expedition, 1f);
            session.Expedition.SendMessage("Update");
        }
        /// <summary>
        /// A check is recorded only when it passes. A failing check throws with its name, so the
        /// rest of the current stage is skipped and the name reaches result.json through the
        /// exception text.
        /// </summary>
        void Check(bool condition, string name)
        {
            if (!condition) throw new System.InvalidOperationException(name);
            checks.Add(name);
        }
        /// <summary>
        /// The stage tests use &gt;=, so their order matters: 300 comes before 200 and 200 before
        /// 100. For example, stage 301 reaches the planner chain and not the expedition chain.
        /// Stages 0, 1 and 2 fall through to the starter-colony steps below.
        /// </summary>
        void Run()
        {
            Check(session.IsReady && !session.Frontend.IsLoading, "World finished island assembly, stage " + stage);
            Check(Resources.Load<Material>("CallaroSurface") != null &&
                Resources.Load<Material>("CallaroGrid") != null,
                "Packaged materials exist, stage " + stage);
            if (stage >= 300)
            {
                RunPlannerRooms();
                return;
            }
            if (stage >= 200)
            {
                RunExpeditionUpgrade();
                return;
            }
            if (stage >= 100)
            {
                CheckCargoRecovery();
                return;
            }
            Check(session.Construction.Structures.Count == 6, "Campaign starts with six basic buildings, stage " + stage);
            if (stage == 0)
            {
                // Baseline for the stage 0 edits: a 49-tile island with one storage module and
                // connected entrances.
                Check(session.Island.TileCount == 49 && session.Construction.ModuleCount(BlueprintKind.Storage) == 1, "Small starter colony");
                Check(session.Construction.ValidateAccess(Vector2Int.zero, BlueprintKind.Frame, out _), "Starter entrances are connected");
                // Automation is off, so only the explicit Work calls below move construction
                // forward.
                session.Construction.AutomationEnabled = false;
                // Each layer is queued over the rectangle from (4,-1) to (5,0), which is 2x2 = 4
                // cells, and finished with Work(100f) before the next layer. That is why the tile
                // count is expected to go from 49 to 53.
                foreach (BlueprintKind kind in new[] { BlueprintKind.Frame, BlueprintKind.Surface, BlueprintKind.Foundation })
                {
                    Check(session.Construction.QueueRectangle(new Vector2Int(4, -1), new Vector2Int(5, 0), kind), "Rectangle " + kind);
                    session.Construction.Work(100f);
                }
                Check(session.Island.TileCount == 53, "Rectangle expands four frames");
                // An extra frame at (6,0) gets only one unit of work. It stays unfinished so stage
                // 1 can check that the order, its progress of 1 and its reserved cost come back
                // after reload.
                Check(session.Construction.Queue(new Vector2Int(6, 0), BlueprintKind.Frame), "Pending work queued");
                session.Construction.Work(1f);
                // Metal is read after the open order has reserved its cost, so stage 1 expects
                // exactly this amount; a reload that charged the order again would show less.
                savedMetal = session.Economy.Get(Resource.Metal);
                Check(session.Saves.SaveNow(), "Atomic save written");
                stage = 1;
                // The stage is set before Restart(false), and stage 1 then checks the state
                // restored from the save just written.
                session.Restart(false);
                return;
            }
            if (stage == 1)
            {
                Check(session.Island.TileCount == 53 && session.Construction.Orders.Count == 1 &&
                    Mathf.Abs(session.Construction.Current.Progress - 1f) < .01f, "Frame grid and unfinished work restored");
                Check(Mathf.Abs(session.Economy.Get(Resource.Metal) - savedMetal) < .01f, "Reserved inventory restored without duplicate spending");
                // Progress is deleted and Restart(true) is used, so stage 2 expects the initial
                // state: 49 tiles, no orders and 120 metal.
                session.Saves.DeleteProgress();
                stage = 2;
                session.Restart(true);
                return;
            }
            Check(session.Island.TileCount == 49 && session.Construction.Orders.Count == 0 &&
                session.Economy.Get(Resource.Metal) == 120f, "Reset restores initial progress");
            // The screenshot is skipped when the graphics device type is Null, as in runs without
            // a rendering device.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                // The camera renders once into a 640x360 texture, which is then made active
                // because ReadPixels copies from RenderTexture.active into the CPU texture.
                var camera = session.ActiveCamera;
                var texture = new RenderTexture(640, 360, 24);
                var old = camera.targetTexture;
                var previous = RenderTexture.active;
                try
                {
                    camera.targetTexture = texture;
                    camera.Render();
                    RenderTexture.active = texture;
                    var image = new Texture2D(640, 360, TextureFormat.RGB24, false);
                    image.ReadPixels(new Rect(0, 0, 640, 360), 0, 0);
                    image.Apply();
                    File.WriteAllBytes(Path.Combine(output, "loaded-island.png"), image.EncodeToPNG());
                    Object.Destroy(image);
                }
                finally { camera.targetTexture = old; RenderTexture.active = previous; texture.Release(); Object.Destroy(texture); }
            }
            Finish(true, "");
        }
        /// <summary>
        /// Builds Frame, Surface and Foundation at one cell, in the same order as the stage 0
        /// rectangle, finishing each layer before the next is queued.
        /// </summary>
        void AddSupport(Vector2Int cell)
        {
            foreach (var kind in new[] { BlueprintKind.Frame, BlueprintKind.Surface, BlueprintKind.Foundation })
            {
                Check(session.Construction.Queue(cell, kind), "Support tile " + cell + " / " + kind);
                session.Construction.Work(100f);
            }
        }
        /// <summary>
        /// Stage 300 tests soil painting, overlays, a warehouse extension and a procedural mission,
        /// then saves and restarts. Stage 301 compares the reloaded mission and buildings with what
        /// was recorded before the save.
        /// </summary>
        void RunPlannerRooms()
        {
            // Scaled time is stopped so frame updates between steps and across the restart do not
            // move the values that are compared exactly.
            Time.timeScale = 0;
            var p = session;
            var construction = p.Construction;
            var expedition = p.Expedition;
            if (stage == 300)
            {
                construction.AutomationEnabled = false;
                // The 100 metal refund lets the soil and the buildings below be paid for.
                p.Economy.Refund(Resource.Metal, 100f);
                Check(IslandConstruction.Paintable(BlueprintKind.Terrain), "Soil uses rectangle painting");
                float metal = p.Economy.Get(Resource.Metal);
                // The rectangle (0,0)-(1,1) covers 4 cells; the next check expects 4 reservations
                // and 12 metal taken when the order is queued, before any work.
                Check(construction.QueueRectangle(Vector2Int.zero, new Vector2Int(1, 1), BlueprintKind.Terrain), "Soil drag selects four tiles");
                Check(construction.Current.Reserved.Count == 4 && p.Economy.Get(Resource.Metal) == metal - 12f, "Soil batch reserves exact metal");
                construction.Work(100f);
                Check(new[] { Vector2Int.zero, Vector2Int.right, Vector2Int.up, Vector2Int.one }.All(construction.HasSoil), "All soil cells complete");
                metal = p.Economy.Get(Resource.Metal);
                // Painting the same finished cells again must return false and leave metal
                // unchanged.
                Check(!construction.QueueRectangle(Vector2Int.zero, Vector2Int.one, BlueprintKind.Terrain) &&
                    p.Economy.Get(Resource.Metal) == metal, "Repeated soil paint does not charge");
                // The wider rectangle (0,0)-(2,1) has 6 cells, but 4 already hold soil, so only 2
                // are reserved.
                Check(construction.QueueRectangle(Vector2Int.zero, new Vector2Int(2, 1), BlueprintKind.Terrain) &&
                    construction.Current.Reserved.Count == 2, "Soil paint skips existing cells");
                construction.Work(100f);
                Check(!construction.HasFoundation(Vector2Int.zero) && construction.CanPlan(Vector2Int.zero,
                    BlueprintKind.Greenhouse, out _), "Greenhouse can be placed on soil without foundation");
                Check(construction.Queue(Vector2Int.zero, BlueprintKind.Greenhouse), "Greenhouse queues on prepared soil");
                construction.Work(100f);
                p.Boundary.Rebuild();
                // The boundary is rebuilt and the survival model stepped by 0.1, so the greenhouse
                // description has current figures. It must contain the text GameText.T gives for
                // 2.0 food and 0.6 oxygen.
                p.Survival.Model.Step(0.1f, p.Survival.Counts());
                construction.SelectAt(Vector2Int.zero);
                Check(BuildingInspection.Describe(p, construction.SelectedStructure).Contains(
                    GameText.T("Food +{0:0.0}/min / oxygen +{1:0.0}/min", 2f, 0.6f)),
                    "Greenhouse inspection reports live production");
                // The player is moved next to IcrPosition before Planner.Begin, and the result of
                // Begin is checked.
                p.Player.Teleport(construction.IcrPosition + new Vector3(0, 0.52f, -1.5f));
                Check(p.Planner.Begin(), "ICR planner opens");
                // With Frame selected, (4,0) must be a valid anchor and (0,0), now holding the
                // greenhouse, must not.
                construction.Select(BlueprintKind.Frame);
                p.BuildOverlay.Rebuild();
                Check(p.BuildOverlay.IsAllowed(new Vector2Int(4, 0)) &&
                    !p.BuildOverlay.IsAllowed(Vector2Int.zero), "Frame overlay distinguishes valid and occupied anchors");
                construction.Select(BlueprintKind.Greenhouse);
                p.BuildOverlay.Rebuild();
                // ProcessOne is called until it returns false, so every overlay cell is evaluated
                // before the greenhouse results are read.
                while (p.BuildOverlay.ProcessOne()) { }
                Check(p.BuildOverlay.IsAllowed(Vector2Int.right) &&
                    !p.BuildOverlay.IsAllowed(new Vector2Int(3, 1)),
                    "Greenhouse overlay matches soil support and access");
                // Queueing a frame at (4,0) reserves that anchor, so a rebuilt frame overlay must
                // reject it. The order is then cancelled, which frees the cell for the later
                // support.
                Check(construction.Queue(new Vector2Int(4, 0), BlueprintKind.Frame), "Queue changes overlay reservation");
                construction.Select(BlueprintKind.Frame);
                p.BuildOverlay.Rebuild();
                Check(!p.BuildOverlay.IsAllowed(new Vector2Int(4, 0)), "Reserved anchor turns invalid");
                construction.Cancel(construction.Current);
                // Two support cells plus storage modules seeded at (0,3) and (0,4) form the layout
                // that a storage at (-1,4) extends; once built, that structure must span 3 cells.
                AddSupport(new Vector2Int(0, 4));
                AddSupport(new Vector2Int(-1, 4));
                construction.SeedModule(new Vector2Int(0, 3), BlueprintKind.Storage);
                construction.SeedModule(new Vector2Int(0, 4), BlueprintKind.Storage);
                p.Boundary.Rebuild();
                Check(construction.CanPlan(new Vector2Int(-1, 4), BlueprintKind.Storage, out _),
                    "Previously rejected protrusion storage extension is valid");
                Check(construction.Queue(new Vector2Int(-1, 4), BlueprintKind.Storage), "Protrusion extension queues");
                construction.Work(100f);
                p.Boundary.Rebuild();
                var extended = construction.At(new Vector2Int(-1, 4));
                var entrance = extended.Root.GetComponentInChildren<BuildingEntrance>();
                // The cell 4 units behind the entrance's forward direction must be an island tile,
                // and access from (0,0) must still validate.
                var outside = p.Island.CellAt(entrance.transform.position - entrance.transform.forward * 4f);
                Check(extended.Cells.Count == 3 && p.Island.HasTile(outside) &&
                    construction.ValidateAccess(Vector2Int.zero, BlueprintKind.Frame, out _),
                    "Extended warehouse keeps a reachable land-facing entrance");
                // Descriptions are taken before and after spending 1 metal. They must differ, and
                // the second must contain the current shared Used and Capacity.
                string summary = BuildingInspection.Describe(p, extended);
                p.Economy.Spend(Resource.Metal, 1f);
                string changed = BuildingInspection.Describe(p, extended);
                Check(summary != changed && changed.Contains(GameText.T("Shared storage {0:0}/{1:0}",
                    p.Economy.Used, p.Economy.Capacity)),
                    "Warehouse inspection follows shared fill levels");
                // (4,0) gets full support layers, yet storage there must still be rejected.
                AddSupport(new Vector2Int(4, 0));
                p.Boundary.Rebuild();
                Check(!construction.CanPlan(new Vector2Int(4, 0), BlueprintKind.Storage, out _),
                    "A genuinely wall-blocked warehouse is still rejected");
                p.Planner.End();
                // For seeds 0 to 255, a 16-room path must have 16 distinct cells and each step
                // must have a Manhattan distance of 1. In Skip(1).Select((c, index)), index points
                // at the previous element: c = path[1] pairs with path[0].
                for (int i = 0; i < 256; i++)
                {
                    var path = ExpeditionSystem.GenerateRoomPath(i, 16);
                    Check(path.Distinct().Count() == 16 && path.Skip(1).Select((c, index) =>
                        Mathf.Abs(c.x - path[index].x) + Mathf.Abs(c.y - path[index].y)).All(d => d == 1),
                        "Connected non-overlapping room seed " + i);
                }
                Check(expedition.BeginMission(MissionKind.Procgen, 0, 42), "Modular procgen launches");
                AdvanceFlight();
                Check(expedition.Rooms.Count >= 12 && expedition.Rooms.Select(r => r.Kind).Distinct().Count() >= 4,
                    "Long mission uses varied room modules");
                // Every deposit must hold 3 to 7 units, and all deposits together at most 224.
                Check(expedition.Deposits.All(d => d.Remaining >= 3 && d.Remaining <= 7) && expedition.Deposits.Sum(d => d.Remaining) <= 224,
                    "Mission nodes have lower resource yield");
                // The capsule runs from a+0.35 to a+1.45 with radius 0.32, so it covers 0.03 to
                // 1.77 above a, or 0.65 to 2.39 above the room origin. It is cast between
                // consecutive rooms against all layers (~0), ignoring triggers, and must hit
                // nothing.
                for (int i = 1; i < expedition.Rooms.Count; i++)
                {
                    Vector3 a = expedition.Rooms[i - 1].transform.position + Vector3.up * .62f;
                    Vector3 direction = expedition.Rooms[i].transform.position + Vector3.up * .62f - a;
                    Check(!Physics.CapsuleCast(a + Vector3.up * .35f, a + Vector3.up * 1.45f,
                        0.32f, direction.normalized, out _, direction.magnitude,
                        ~0, QueryTriggerInteraction.Ignore), "Human-sized passage between rooms " + (i - 1) + " and " + i);
                }
                // The signal is lost at the last room, and Reconnect must still succeed from
                // there.
                expedition.Automaton.Teleport(expedition.Rooms.Last().transform.position + Vector3.up * .7f);
                expedition.LoseSignal();
                Check(expedition.Reconnect(), "Deep mission rooms maintain datalink coverage");
                var deposit = expedition.Deposits.First();
                // The automaton is placed 2.3 units toward -z from the deposit and 0.2 below it,
                // the same offset used in CollectAntenna and the stage 202 mining.
                expedition.Automaton.Teleport(deposit.transform.position + new Vector3(0, -.2f, -2.3f));
                Check(expedition.MineFor(deposit, expedition.Equipment.MiningSecondsPerUnit) > 0, "Lower-yield salvage can be mined");
                // The cell:kind signature and the deposit amounts are taken after mining, so stage
                // 301 checks the depletion as well as the layout.
                roomSignature = string.Join(";", expedition.Rooms.Select(r => r.Cell + ":" + r.Kind));
                roomDeposits = expedition.Deposits.Select(d => d.Remaining).ToArray();
                Check(p.Saves.SaveNow(), "Save modular mission and soil buildings");
                stage = 301;
                p.Restart(false);
                return;
            }
            Check(expedition.Remote && expedition.MissionLayout == 1 &&
                string.Join(";", expedition.Rooms.Select(r => r.Cell + ":" + r.Kind)) == roomSignature,
                "Generated room layout survives reload");
            Check(expedition.Deposits.Select(d => d.Remaining).SequenceEqual(roomDeposits),
                "Depleted modular mission nodes survive reload");
            Check(construction.HasSoil(Vector2Int.zero) && !construction.HasFoundation(Vector2Int.zero) &&
                construction.At(Vector2Int.zero)?.Kind == BlueprintKind.Greenhouse, "Soil-only greenhouse survives reload");
            Check(construction.At(new Vector2Int(-1, 4)).Cells.Count == 3, "Extended warehouse survives reload");
            Finish(true, "");
        }
        /// <summary>
        /// Stage 200 checks modular geometry, cargo payment, load mass and upgrades, then starts an
        /// antenna mission. Stage 201 finishes that mission, stage 202 runs a procedural haul with
        /// cargo kept aboard, and stage 203 checks reload and unloading.
        /// </summary>
        void RunExpeditionUpgrade()
        {
            Time.timeScale = 0;
            var p = session;
            var expedition = p.Expedition;
            if (stage == 200)
            {
                Check(expedition.CargoCapacity == 180f &&
                    expedition.SpareBatteries == 2, "Larger starter cargo and two spare batteries");
                // A temporary two-cell storage is built directly. Its floor renderers are sorted
                // by x so floors[0] is the left one, whose right edge must meet the other's left
                // edge within 0.0001. The building is destroyed afterwards.
                var extension = ModularBuilding.Create(p.Island.transform, BlueprintKind.Storage,
                    new[] { new Vector2Int(5, 5), new Vector2Int(6, 5) });
                var floors = extension.GetComponentsInChildren<Renderer>().Where(r => r.name == "Module floor")
                    .OrderBy(r => r.bounds.center.x).ToArray();
                Check(floors.Length == 2 && Mathf.Abs(floors[0].bounds.max.x - floors[1].bounds.min.x) < .0001f,
                    "Modular floor edges meet without gaps");
                Check(extension.GetComponentsInChildren<Renderer>().Count(r => r.name == "Exterior wall") == 5,
                    "Joined modules omit the internal wall");
                Object.Destroy(extension);
                // A separate IslandEconomy with its metal spent to zero has docked-cargo delegates
                // that read and deduct a local counter starting at 20 metal.
                var spending = new IslandEconomy();
                spending.Spend(Resource.Metal, spending.Get(Resource.Metal));
                float aboard = 20f;
                spending.DockedCargo = r => r == Resource.Metal ? aboard : 0f;
                spending.SpendDockedCargo = (r, n) => {
                    if (n > aboard) return false;
                    aboard -= n;
                    return true;
                };
                // Spending 12 must come from cargo, taking 20 to 8 while the stock stays 0. A
                // second 12 exceeds 8, so SpendConstruction must fail, and the delegate leaves 8
                // untouched.
                Check(spending.SpendConstruction(Resource.Metal, 12f) && aboard == 8f &&
                    spending.Get(Resource.Metal) == 0f, "Construction can consume docked cargo");
                Check(!spending.SpendConstruction(Resource.Metal, 12f) && aboard == 8f,
                    "Insufficient cargo does not partially spend");
                p.LoadMap.Rebuild();
                // Example: 49 tiles, 6 buildings and 200 used give 1960 + 390 + 60 + 30 = 2440.
                // Both TotalMass and the sum of Loads must match it within 0.1.
                float expectedMass = p.Island.TileCount * 40f +
                    p.Construction.BuildingCount * 65f + 60f + p.Economy.Used * .15f;
                Check(p.Survival.SupportCells.Count == 4 && p.Survival.SupportCells.All(
                    c => Mathf.Abs(c.x) < 3 && Mathf.Abs(c.y) < 3),
                    "Four interior lift anchors replace the edge balloon rows");
                Check(Mathf.Abs(p.LoadMap.TotalMass - expectedMass) < .1f &&
                    Mathf.Abs(p.LoadMap.Loads.Sum() - expectedMass) < .1f,
                    "Voronoi regions conserve actual colony mass");
                Check(Resources.Load<Texture2D>("CallaroLiftFabric") != null,
                    "Detailed lift-envelope fabric packaged");
                // The refunds pay for the upgrades. The loop upgrades each RobotSlot once on the
                // automaton (false) and once on TRASH (true).
                p.Economy.Refund(Resource.Metal, 400f);
                p.Economy.Refund(Resource.SpareParts, 40f);
                foreach (RobotSlot slot in System.Enum.GetValues(typeof(RobotSlot)))
                {
                    Check(expedition.UpgradeRobot(false, slot), "Automaton module " + slot);
                    Check(expedition.UpgradeRobot(true, slot), "TRASH module " + slot);
                }
                Check(expedition.CargoCapacity == 300f && expedition.Equipment.BatteryCapacity == 150f &&
                    expedition.Equipment.MiningYield == 20 &&
                    p.Trash.Equipment.WorkSpeed > 1f, "Installed modules affect gameplay");
                // After AdvanceFlight, the campaign mission and the automaton must be in a scene
                // other than the session's.
                Check(expedition.BeginMission(MissionKind.Campaign, 0, 4100), "Antenna mission launches");
                AdvanceFlight();
                Check(expedition.Remote && expedition.MissionScene != p.gameObject.scene &&
                    expedition.Automaton.gameObject.scene == expedition.MissionScene,
                    "Mission and automaton are in a separate Unity scene");
                // The scene name is kept so stage 201 can confirm that the reload built a
                // different scene.
                previousMission = expedition.MissionScene.name;
                expedition.LoseSignal();
                Check(expedition.Remote && !expedition.SignalAvailable && !expedition.Automaton.ControlsEnabled,
                    "No automatic return before antenna unlock");
                Check(expedition.Reconnect(), "Manual uplink recovery avoids a softlock");
                // The first swap must succeed, leaving the upgraded 150 battery and one spare, and
                // an immediate second swap must fail.
                Check(expedition.SwapBattery() && expedition.Battery == 150f && expedition.SpareBatteries == 1 &&
                    !expedition.SwapBattery(), "Battery swap consumes one pack and fills upgraded capacity");
                // The antenna with Index 1 is looked up in the mission scene found by the recorded
                // name.
                CollectAntenna(UnityEngine.SceneManagement.SceneManager.GetSceneByName(previousMission).GetRootGameObjects()
                    .SelectMany(r => r.GetComponentsInChildren<AutopilotAntenna>()).First(a => a.Index == 1));
                Check(expedition.AntennasRecovered == 2 && !expedition.ObjectiveMet,
                    "Second antenna alone cannot complete the mission");
                Check(p.Saves.SaveNow(), "Save partial antenna mission");
                stage = 201;
                p.Restart(false);
                return;
            }
            if (stage == 201)
            {
                Check(expedition.Remote && expedition.AntennasRecovered == 2 && expedition.SpareBatteries == 1 &&
                    expedition.Equipment.CargoCapacity == 300f,
                    "Mission, pickups, battery packs and modules restore");
                Check(expedition.MissionScene.name != previousMission, "Reload recreates an isolated mission scene");
                var antennas = expedition.MissionScene.GetRootGameObjects().SelectMany(
                    r => r.GetComponentsInChildren<AutopilotAntenna>()).ToArray();
                // After reload only antenna 0 may remain; it is then collected to meet the
                // objective.
                Check(antennas.Length == 1 && antennas[0].Index == 0, "Collected antenna does not respawn");
                CollectAntenna(antennas[0]);
                Check(expedition.ObjectiveMet, "Both antennas complete the objective");
                // The automaton is moved near Destination before ReturnHome, and AdvanceFlight
                // completes the trip home.
                expedition.Automaton.Teleport(expedition.Destination + new Vector3(0f, .7f, -8f));
                expedition.ReturnHome();
                AdvanceFlight();
                Check(expedition.Phase == ExpeditionPhase.Docked && expedition.AutopilotUnlocked &&
                    expedition.CompletedCampaignMissions == 1, "Returning antennas unlocks autopilot and mission 2");
                Check(p.Saves.SaveNow(), "Save autopilot unlock");
                stage = 202;
                p.Restart(false);
                return;
            }
            if (stage == 202)
            {
                Check(expedition.AutopilotUnlocked && expedition.CompletedCampaignMissions == 1 &&
                    p.Trash.Equipment.Level(RobotSlot.LeftArm) == 1, "Unlock and TRASH loadout persist");
                // Cargo retention is toggled here; stage 203 expects KeepCargoAboard after reload.
                expedition.ToggleCargoRetention();
                Check(expedition.BeginMission(MissionKind.Procgen, 0, 42), "Procgen run launches");
                AdvanceFlight();
                float haul;
                // OrderByDescending on a bool puts true first, so metal deposits are mined first.
                // Each deposit is mined until it is empty or the cargo reaches 100.
                foreach (var deposit in expedition.Deposits.OrderByDescending(d => d.Resource == Resource.Metal))
                {
                    expedition.Automaton.Teleport(deposit.transform.position + new Vector3(0f, -.2f, -2.3f));
                    while (deposit.Remaining > 0 && expedition.CargoUsed < 100f)
                        Check(expedition.MineFor(deposit, expedition.Equipment.MiningSecondsPerUnit) > 0,
                            "Mine upgraded cargo");
                }
                Check(expedition.CargoUsed > 60f, "Mission haul exceeds old 60-unit limit");
                haul = expedition.CargoUsed;
                // With autopilot unlocked, losing the signal must switch to Returning and keep the
                // haul.
                expedition.LoseSignal();
                Check(!expedition.Remote && expedition.Phase == ExpeditionPhase.Returning &&
                    expedition.CargoUsed == haul, "Unlocked autopilot preserves cargo on signal loss");
                AdvanceFlight();
                Check(expedition.CargoUsed == haul, "Optional cargo retention keeps freight aboard at the dock");
                // Island metal is emptied, so the frame at (4,0) can be paid only from ship cargo;
                // the check expects cargo to drop by 8.
                p.Economy.Spend(Resource.Metal, p.Economy.Get(Resource.Metal));
                p.Construction.AutomationEnabled = false;
                Check(p.Construction.Queue(new Vector2Int(4, 0), BlueprintKind.Frame),
                    "Real island construction paid directly from ship cargo");
                Check(expedition.CargoUsed == haul - 8f && p.Economy.Get(Resource.Metal) == 0f,
                    "Ship pays exact construction cost");
                retainedCargo = expedition.CargoUsed;
                Check(p.Saves.SaveNow(), "Save retained cargo and unfinished construction");
                stage = 203;
                p.Restart(false);
                return;
            }
            Check(expedition.KeepCargoAboard && expedition.CargoUsed == retainedCargo &&
                p.Construction.Orders.Count == 1, "Retained cargo and work reservation survive reload");
            // Spendable metal is summed before unloading. Unloading twice must move it exactly
            // once: 0 on the island plus 50 aboard gives 50 on the island and 0 aboard.
            float spendableMetal = p.Economy.Get(Resource.Metal) + expedition.CargoAmount(Resource.Metal);
            expedition.Unload();
            expedition.Unload();
            Check(expedition.CargoUsed == 0f &&
                Mathf.Abs(p.Economy.Get(Resource.Metal) - spendableMetal) < .01f,
                "Explicit unloading conserves remaining resources without duplication");
            p.LoadMap.Rebuild();
            Check(Mathf.Abs(p.LoadMap.Loads.Sum() - p.LoadMap.TotalMass) < .1f,
                "Load map remains consistent after mission and reload");
            Finish(true, "");
        }
        void CheckCargoRecovery()
        {
            // Scaled time is stopped for the same reason as in the other chains.
            Time.timeScale = 0;
            Check(session.Expedition.Phase == ExpeditionPhase.Docked && session.Expedition.CargoUsed == 0f,
                "Blocked ship recovered and emptied");
            if (stage == 100)
            {
                Check(session.Island.TileCount == blockedSave.frames.Length && session.Construction.Structures.Count == blockedSave.buildings.Length,
                    "Existing colony preserved");
                // The expected stock for each resource is the saved stock plus the saved cargo,
                // each counted as 0 when its array is shorter than the enum value. For example, 50
                // stored and 30 aboard give 80, with a tolerance of 0.25.
                foreach (Resource r in System.Enum.GetValues(typeof(Resource)))
                    Check(Mathf.Abs(session.Economy.Get(r) - (r < (Resource)blockedSave.resources.Length ? blockedSave.resources[(int)r] : 0f)
                        - (r < (Resource)blockedSave.expedition.cargo.Length ? blockedSave.expedition.cargo[(int)r] : 0f)) < .25f, "All saved cargo preserved: " + r);
                Check(session.Economy.DockOverflow > 0f, "Emergency dock overflow is visible");
                float used = session.Economy.Used;
                // While in overflow, adding 10 oxygen must accept 0 and leave Used unchanged.
                Check(session.Economy.Add(Resource.Oxygen, 10f) == 0f && session.Economy.Used == used,
                    "Automatic production cannot expand overflow");
                session.Expedition.Unload();
                session.Expedition.Unload();
                Check(session.Economy.Used == used, "Repeated unloading cannot duplicate cargo");
                float wood = session.Economy.Get(Resource.CharredWood), charcoal = session.Economy.Get(Resource.Charcoal);
                // MakeCharcoal must turn exactly 2 charred wood into 1 charcoal while storage is
                // over capacity.
                Check(session.Survival.Model.MakeCharcoal() &&
                    Mathf.Abs(session.Economy.Get(Resource.CharredWood) - (wood - 2f)) < .01f &&
                    Mathf.Abs(session.Economy.Get(Resource.Charcoal) - (charcoal + 1f)) < .01f, "Charcoal conversion works during overflow without loss");
                session.Construction.AutomationEnabled = false;
                // If no cell can take storage, FirstOrDefault yields Vector2Int (0,0), and the
                // Queue check below reports the outcome.
                var free = session.Island.Cells.FirstOrDefault(c => session.Construction.CanPlan(c, BlueprintKind.Storage, out _));
                Check(session.Construction.Queue(free, BlueprintKind.Storage), "Recovered metal can pay for a storage module");
                float oldCapacity = session.Economy.Capacity;
                session.Construction.Work(100f);
                Check(session.Economy.Capacity > oldCapacity, "Storage expansion completes");
                // A snapshot of every resource, taken after the storage expansion, for stage 101
                // to compare after reload.
                recoveredResources = ((Resource[])System.Enum.GetValues(typeof(Resource))).Select(session.Economy.Get).ToArray();
                Check(session.Saves.SaveNow(), "Recovered progress saved");
                stage = 101;
                session.Restart(false);
                return;
            }
            foreach (Resource r in System.Enum.GetValues(typeof(Resource)))
                Check(Mathf.Abs(session.Economy.Get(r) - recoveredResources[(int)r]) < .01f, "Recovered stock persists: " + r);
            Check(session.Expedition.BeginMission(MissionKind.Procgen, 0, 42), "Next mission launches from recovered save");
            Finish(true, "");
        }
        /// <summary>
        /// Moves the automaton just in front of the antenna and turns its view toward it.
        /// Physics.SyncTransforms pushes the moved transforms to physics before RecoverAntenna,
        /// whose result is checked.
        /// </summary>
        void CollectAntenna(AutopilotAntenna antenna)
        {
            var expedition = session.Expedition;
            expedition.Automaton.Teleport(antenna.transform.position + new Vector3(0f, -.2f, -2.3f));
            expedition.Automaton.View.transform.LookAt(antenna.transform.position);
            Physics.SyncTransforms();
            Check(expedition.RecoverAntenna(), "Antenna pickup " + antenna.Index);
        }
        /// <summary>
        /// Writes pretty-printed JSON with the passed checks and any error, then quits with exit
        /// code 0 on success or 1 on failure.
        /// </summary>
        void Finish(bool success, string error)
        {
            File.WriteAllText(Path.Combine(output, "result.json"), JsonUtility.ToJson(new Result {
                success = success, error = error, checks = checks.ToArray()
            }, true));
            Application.Quit(success ? 0 : 1);
        }
    }
}
