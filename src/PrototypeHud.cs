using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Callaro.Prototype
{
    /// <summary>
    /// Heads-up display built in code: a minimap, the colony's stock, survival, construction,
    /// T.R.A.S.H. and expedition status, and the island controls while the ICR planner is open.
    /// It is hidden while the frontend is open and follows live state every frame.
    /// </summary>
    public sealed class PrototypeHud : MonoBehaviour
    {
        /// <summary>
        /// The minimap shows five cells each way from its centre, an 11 by 11 window of 18-pixel
        /// squares. The scanner reaches at most four rooms (Sensors tier 2), so rooms stay inside.
        /// </summary>
        private const int MapRadius = 5;
        private const float MapPitch = 18;
        private static readonly Resource[] resources = (Resource[])Enum.GetValues(typeof(Resource));
        /// <summary>
        /// Every kind but the ICR, which the colony starts with and can only have one of.
        /// </summary>
        private static readonly BlueprintKind[] buildable = ((BlueprintKind[])Enum.GetValues(typeof(BlueprintKind))).Where(k => k != BlueprintKind.ICR).ToArray();
        private readonly TextMeshProUGUI[] kindLabels = new TextMeshProUGUI[buildable.Length];
        private PrototypeSession session;
        private Canvas canvas;
        private GameObject status, minimap, details, controls;
        private TextMeshProUGUI mode, stock, survival, work, trash, expedition, selected, priority, automation, boiler;
        private int controlRow;
        /// <summary>
        /// What the minimap cells were last built from. A change to any of these rebuilds them.
        /// </summary>
        private bool mapRemote;
        private Vector2Int mapCentre;
        private int mapRadius, mapRevision = -1, mapCount;
        /// <summary>
        /// A new game starts with the details shown, so the colony's figures are visible at once.
        /// </summary>
        public HudMode Mode { get; private set; } = HudMode.MiniMapAndDetails;

        /// <summary>
        /// The player-facing name of a blueprint kind. Terrain shows as Soil, as the construction
        /// messages call it, and Residential as Habitat; the other one-word kinds are their own keys.
        /// </summary>
        public static string NameFor(BlueprintKind kind) => GameText.T(kind switch
        {
            BlueprintKind.Terrain => "Soil",
            BlueprintKind.Residential => "Habitat",
            BlueprintKind.Dock => "Expedition dock",
            BlueprintKind.WaterProcessor => "Water processor",
            BlueprintKind.AirProcessor => "Air processor",
            BlueprintKind.LiftBalloon => "Lift balloon",
            BlueprintKind.ICR => "Island control room",
            _ => kind.ToString()
        });

        /// <summary>
        /// Runs after every system the HUD reads has been created. The canvas starts hidden and
        /// LateUpdate shows it once the session is ready and the frontend has closed.
        /// </summary>
        public void Initialize(PrototypeSession owner)
        {
            session = owner;
            // Order 40 keeps the HUD under mission control (60) and the frontend (100).
            canvas = PrototypeUi.Canvas(transform, "HUD", 40);
            // The status column runs down the right edge: the minimap, its mode, then the details.
            // None of it takes raycasts, so clicks pass through to the island.
            status = PrototypeUi.Panel(canvas.transform, "HUD status", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-16, -16), new Vector2(340, 868), Color.clear);
            minimap = PrototypeUi.Panel(status.transform, "Minimap", new Vector2(1, 1), new Vector2(1, 1), Vector2.zero, Vector2.one * (MapRadius * 2 + 1) * MapPitch, new Color(.02f, .045f, .06f, .85f));
            mode = PrototypeUi.Label(status.transform, "", new Vector2(142, -202), new Vector2(198, 22), 14, false);
            details = PrototypeUi.Panel(status.transform, "HUD details", new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, -230), new Vector2(340, 638), new Color(.02f, .045f, .06f, .85f));
            stock = PrototypeUi.Label(details.transform, "", new Vector2(12, -10), new Vector2(316, 160), 14, false);
            survival = PrototypeUi.Label(details.transform, "", new Vector2(12, -176), new Vector2(316, 76), 14, false);
            work = PrototypeUi.Label(details.transform, "", new Vector2(12, -258), new Vector2(316, 76), 14, false);
            trash = PrototypeUi.Label(details.transform, "", new Vector2(12, -340), new Vector2(316, 76), 14, false);
            expedition = PrototypeUi.Label(details.transform, "", new Vector2(12, -422), new Vector2(316, 206), 14, false);
            // The island controls are a narrow column at the top left, clear of the island in the
            // middle of the planner view. Only the buttons take raycasts.
            controls = PrototypeUi.Panel(canvas.transform, "Island controls", new Vector2(0, 1), new Vector2(0, 1), new Vector2(16, -16), new Vector2(212, 868), new Color(.02f, .045f, .06f, .85f));
            for (int i = 0; i < buildable.Length; i++)
            {
                // The kind is copied per iteration so each button selects its own kind. Names come
                // from NameFor, already localized, so they are not looked up again.
                BlueprintKind kind = buildable[i];
                kindLabels[i] = Control(NameFor(kind), () => session.Construction.Select(kind), false);
            }
            Control("Inspect", () => session.Construction.Inspect());
            Control("Dismantle", () => session.Construction.QueueDismantle());
            Control("Cancel", () => { if (session.Construction.Current != null) session.Construction.Cancel(session.Construction.Current); });
            // Priority cycles 0 to 3 and applies to the orders queued after it changes.
            priority = Control("Priority {0}", () => session.Construction.SelectedPriority = (session.Construction.SelectedPriority + 1) % 4, false);
            automation = Control("Automation: ON", () => Host("automation", () => session.Construction.AutomationEnabled = !session.Construction.AutomationEnabled), false);
            // The boiler, charcoal, balloon and load-map controls need survival, which only chunk
            // 3 builds.
            if (session.Survival != null)
            {
                boiler = Control("Boiler: ON", () => Host("boiler", () => session.Survival.Model.BoilerEnabled = !session.Survival.Model.BoilerEnabled), false);
                Control("Make charcoal", () => Host("charcoal", () => session.Survival.Model.MakeCharcoal()));
                Control("Service balloons", () => Host("service", () => session.Survival.Model.ServiceBalloons()));
                Control("Load map", () => session.LoadMap.Toggle());
            }
            Control("Close", () => session.Planner.End());
            selected = PrototypeUi.Label(controls.transform, "", new Vector2(6, -10 - controlRow * 29), new Vector2(200, 852 - controlRow * 29), 13, false);
            controls.SetActive(false);
            canvas.gameObject.SetActive(false);
        }

        /// <summary>
        /// Adds the next button to the island controls and returns its label, so labels that show
        /// state can be refreshed.
        /// </summary>
        private TextMeshProUGUI Control(string key, UnityAction action, bool localized = true)
        {
            Button button = PrototypeUi.Button(controls.transform, key, new Vector2(6, -6 - controlRow++ * 29), new Vector2(200, 26), action, localized);
            return button.GetComponentInChildren<TextMeshProUGUI>();
        }

        /// <summary>
        /// Applies an island action here, or on a replica sends it to the host as the named
        /// command, which CoopRuntime applies there and syncs back.
        /// </summary>
        private void Host(string command, Action local)
        {
            if (session.IsReplica) CoopRuntime.Instance.Command(command);
            else local();
        }

        /// <summary>
        /// Joins the non-empty parts one per line, so missing notices leave no blank lines.
        /// </summary>
        private static string Lines(params string[] parts) => string.Join("\n", parts.Where(p => !string.IsNullOrEmpty(p)));

        private void RefreshDetails()
        {
            IslandEconomy economy = session.Economy;
            // Overflow is listed only once unloading has pushed stock past capacity.
            stock.text = Lines(string.Join("\n", resources.Select(r => GameText.T("{0}: {1:0}", GameText.T(r.ToString()), economy.Get(r)))),
                GameText.T("Storage {0:0}/{1:0}", economy.Used, economy.Capacity),
                economy.DockOverflow > .01f ? GameText.T("Dock overflow {0:0}", economy.DockOverflow) : null);
            if (session.Survival != null)
            {
                SurvivalModel model = session.Survival.Model;
                survival.text = Lines(GameText.T("Health {0:0}", model.Health) + " | " + GameText.T("Energy {0:0}", model.Energy) + " | " + GameText.T("Power {0:0}/{1:0}", model.PowerOutput, model.PowerDemand),
                    GameText.T("Lift {0:0}/{1:0} kg", model.LiftCapacity, model.Mass) + " | " + GameText.T("Lift gas {0:0}%", model.LiftGasFill * 100),
                    model.Warning);
            }
            if (session.Construction != null)
            {
                IslandConstruction construction = session.Construction;
                WorkOrder order = construction.Current;
                // Progress 1.5 of a 3-second order reads 50%.
                work.text = Lines(construction.Notice, order == null ? GameText.T("No work queued.") :
                    GameText.T("Current: {0} {1:0}%", NameFor(order.Kind), order.Progress / order.Duration * 100) + "\n" + GameText.T("Queue: {0}", construction.Orders.Count));
            }
            if (session.Trash != null)
            {
                TrashWorker robot = session.Trash;
                // A line stays up until SpeechUntil on unscaled time, the clock Say sets it by.
                trash.text = Lines(GameText.T("T.R.A.S.H. battery {0:0}%", 100 * robot.Battery / robot.Equipment.BatteryCapacity) + (robot.State.Length > 0 ? " | " + robot.State : ""),
                    Time.unscaledTime < robot.SpeechUntil ? "\"" + GameText.T(robot.SpeechKey) + "\"" : null);
            }
            if (session.Expedition != null)
            {
                ExpeditionSystem exp = session.Expedition;
                // The objective and mining figures only mean something while the automaton is in
                // the field.
                expedition.text = Lines(GameText.T("Expedition: {0}", GameText.T(exp.Phase.ToString())), exp.Notice,
                    exp.Remote ? exp.Objective : null, exp.Remote ? exp.MiningSummary : null,
                    exp.Remote && exp.MiningActive ? GameText.T("Mining {0:0}%", exp.MiningProgress * 100) : null);
            }
        }

        private void RefreshControls()
        {
            IslandConstruction construction = session.Construction;
            // Kind names are set again each time, so they follow a language change.
            for (int i = 0; i < buildable.Length; i++) kindLabels[i].text = NameFor(buildable[i]);
            priority.text = GameText.T("Priority {0}", construction.SelectedPriority);
            automation.text = GameText.T(construction.AutomationEnabled ? "Automation: ON" : "Automation: OFF");
            if (boiler != null) boiler.text = GameText.T(session.Survival.Model.BoilerEnabled ? "Boiler: ON" : "Boiler: OFF");
            StructureRecord structure = construction.SelectedStructure;
            // Inspection reads survival, the expedition and the helper robot, which all exist
            // whenever survival does.
            selected.text = structure == null || session.Survival == null ? "" : GameText.T("Selected: {0}", BuildingInspection.Describe(session, structure));
        }

        /// <summary>
        /// At home the minimap shows the island's tiles around the player's cell, buildings in
        /// brass. On an expedition it shows only the mission rooms within the scanner radius of
        /// the automaton's room.
        /// </summary>
        private void RefreshMap()
        {
            ExpeditionSystem exp = session.Expedition;
            bool remote = exp != null && exp.Remote;
            Vector2Int centre;
            int radius, revision, count;
            if (remote)
            {
                // The automaton's room is the one whose centre is nearest to it on the ground plane.
                Vector3 robot = exp.Automaton.transform.position;
                MissionRoom room = exp.Rooms.OrderBy(r => new Vector2(r.transform.position.x - robot.x, r.transform.position.z - robot.z).sqrMagnitude).FirstOrDefault();
                centre = room == null ? Vector2Int.zero : room.Cell;
                radius = exp.Equipment.ScannerRadius; revision = exp.Seed; count = exp.Rooms.Count;
            }
            else
            {
                centre = session.Island.CellAt(session.Player.transform.position);
                radius = MapRadius; revision = session.Construction != null ? session.Construction.LayoutRevision : 0; count = session.Island.TileCount;
            }
            if (remote == mapRemote && centre == mapCentre && radius == mapRadius && revision == mapRevision && count == mapCount) return;
            mapRemote = remote; mapCentre = centre; mapRadius = radius; mapRevision = revision; mapCount = count;
            for (int i = minimap.transform.childCount - 1; i >= 0; i--)
            {
                // Old cells are deactivated at once, because Destroy only takes effect at the end
                // of the frame.
                GameObject old = minimap.transform.GetChild(i).gameObject;
                old.SetActive(false); Destroy(old);
            }
            if (remote)
            {
                // Chebyshev distance, so the base radius of 2 reveals a 5 by 5 window of rooms.
                foreach (MissionRoom room in exp.Rooms)
                    if (Mathf.Max(Mathf.Abs(room.Cell.x - centre.x), Mathf.Abs(room.Cell.y - centre.y)) <= radius)
                        MapCell("Room " + room.Cell, room.Cell - centre, PrototypeGeometry.Teal);
                return;
            }
            for (int x = -radius; x <= radius; x++)
                for (int y = -radius; y <= radius; y++)
                {
                    Vector2Int cell = centre + new Vector2Int(x, y);
                    if (!session.Island.HasTile(cell)) continue;
                    bool building = session.Construction != null && session.Construction.At(cell) != null;
                    MapCell("Tile " + cell, new Vector2Int(x, y), building ? PrototypeGeometry.Brass : PrototypeGeometry.Deck);
                }
        }

        /// <summary>
        /// The offset counts from the centre cell, which lands in the middle square. Grid +y is up
        /// the screen, as in the planner's view down onto the island.
        /// </summary>
        private void MapCell(string name, Vector2Int offset, Color color)
        {
            PrototypeUi.Panel(minimap.transform, name, Vector2.zero, Vector2.zero, new Vector2((offset.x + MapRadius) * MapPitch + 1, (offset.y + MapRadius) * MapPitch + 1), new Vector2(MapPitch - 2, MapPitch - 2), color);
        }

        private void LateUpdate()
        {
            if (session == null) return;
            // LateUpdate runs after every system's Update, so the figures shown are this frame's.
            bool shown = session.IsReady && !session.Frontend.IsOpen;
            if (canvas.gameObject.activeSelf != shown) canvas.gameObject.SetActive(shown);
            if (!shown) return;
            // H cycles MiniMap, MiniMapAndDetails, Hidden, then MiniMap again. It is ignored while
            // co-op text input has focus, so typing an H does not change the HUD.
            if (Input.GetKeyDown(KeyCode.H) && (CoopRuntime.Instance == null || !CoopRuntime.Instance.InputOpen))
                Mode = Mode == HudMode.MiniMap ? HudMode.MiniMapAndDetails : Mode == HudMode.MiniMapAndDetails ? HudMode.Hidden : HudMode.MiniMap;
            status.SetActive(Mode != HudMode.Hidden);
            details.SetActive(Mode == HudMode.MiniMapAndDetails);
            // The controls follow the planner whatever the mode, so the island can always be
            // worked on and the planner closed.
            controls.SetActive(session.Planner != null && session.Planner.Active);
            if (status.activeSelf)
            {
                mode.text = GameText.T("HUD: {0}", GameText.T(Mode.ToString()));
                RefreshMap();
            }
            if (details.activeSelf) RefreshDetails();
            if (controls.activeSelf) RefreshControls();
        }
    }
}
