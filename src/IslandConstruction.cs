/*
 * Manages building on a grid island. It tracks four per-cell layers (frame, surface, foundation,
 * soil), the placed structures and a work queue ordered by priority. Input in Update leads to
 * single-site placement (CanPlan then Queue), rectangle painting (CanQueueRectangle then
 * QueueRectangle) or dismantling (CanDismantle inside QueueDismantle); each accepted request
 * becomes a WorkOrder through AddOrder, and Work advances the front order until Complete or Remove
 * applies it. On a replica session the queue methods send a CoopRuntime command and change no
 * local state. Export and Import serialize this state, and Project builds a disposable preview of
 * the queued result. Initialize must run first, because it sets the session, the access helper and
 * the preview object that the other members use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Callaro.Prototype
{
    public sealed class IslandConstruction : MonoBehaviour
    {
        /// <summary>
        /// Set only by Initialize; almost every member reads it without a null check, except
        /// Update, which returns early while it is null.
        /// </summary>
        private PrototypeSession session;
        private IslandAccess access;
        /// <summary>
        /// The kind the build tool places or paints; read by Update and UpdatePaint only while
        /// BuildTool is true.
        /// </summary>
        public BlueprintKind SelectedKind { get; set; }
        /// <summary>
        /// QueueDismantle refuses to run unless this is true, which is why QueueNetworkDismantle
        /// forces it on for the duration of its call.
        /// </summary>
        public bool Planning { get; set; }
        public bool BuildTool { get; private set; }
        /// <summary>
        /// Queue clamps the priority it is given to 0..3; higher values sort earlier in the queue.
        /// </summary>
        public int SelectedPriority { get; set; } = 1;
        public bool AutomationEnabled { get; set; } = true;
        /// <summary>
        /// Status text for the player, overwritten by most actions and by Update on every frame
        /// that the placement preview is shown.
        /// </summary>
        public string Notice { get; private set; } = "";
        /// <summary>
        /// Cells with a surface layer; Initialize seeds it with every cell the island already has.
        /// </summary>
        private readonly HashSet<Vector2Int> surfaces = new HashSet<Vector2Int>();
        /// <summary>
        /// Cells with a foundation; every building kind after Terrain except Greenhouse needs one
        /// under its whole footprint.
        /// </summary>
        private readonly HashSet<Vector2Int> foundations = new HashSet<Vector2Int>();
        /// <summary>
        /// Cells with soil; each greenhouse module needs one.
        /// </summary>
        private readonly HashSet<Vector2Int> terrains = new HashSet<Vector2Int>();
        /// <summary>
        /// Cells held by concept structures, which block placement and frame dismantling until that
        /// structure is removed.
        /// </summary>
        private readonly HashSet<Vector2Int> conceptCells = new HashSet<Vector2Int>();
        /// <summary>
        /// Foundation and soil visuals for each cell; removing a frame retires and drops the whole
        /// list for that cell.
        /// </summary>
        private readonly Dictionary<Vector2Int, List<GameObject>> layers = new Dictionary<Vector2Int, List<GameObject>>();
        private readonly List<StructureRecord> structures = new List<StructureRecord>();
        /// <summary>
        /// Kept sorted by descending priority through AddOrder, so index 0 is always the order that
        /// Work advances.
        /// </summary>
        private readonly List<WorkOrder> orders = new List<WorkOrder>();
        /// <summary>
        /// Highlight objects for the selected cells; rebuilt on each SelectAt and destroyed by
        /// ClearHighlights.
        /// </summary>
        private readonly List<GameObject> selection = new List<GameObject>();
        private GameObject preview;
        /// <summary>
        /// The grid cell where the current paint drag began; null when no drag is active.
        /// </summary>
        private Vector2Int? dragStart;

        /// <summary>
        /// Destroys all structure roots, layer visuals, order ghosts and island tiles, clears every
        /// set and the queue, and then loads the given save. Tiles are removed from a copied array,
        /// because RemoveTile changes the collection being read.
        /// </summary>
        public void ReplaceReplica(ColonySave data)
        {
            ClearSelection();
            foreach (var r in structures) Retire(r.Root);
            foreach (var l in layers.Values) foreach (var o in l) Retire(o);
            foreach (var o in orders) Retire(o.Ghost);
            foreach (var cell in session.Island.Cells.ToArray()) session.Island.RemoveTile(cell);
            structures.Clear(); layers.Clear(); orders.Clear(); surfaces.Clear();
            foundations.Clear(); terrains.Clear(); conceptCells.Clear();
            Import(data);
            InvalidateAccessGeometry();
        }

        /// <summary>
        /// Runs a dismantle for a cell other than the current selection. It forces Planning on and
        /// selects the cell so that QueueDismantle passes its selection guard, then restores the
        /// previous Planning flag and selection; if nothing was selected before, the selection is
        /// cleared.
        /// </summary>
        public bool QueueNetworkDismantle(Vector2Int cell)
        {
            var previous = SelectedCell;
            var wasPlanning = Planning;
            Planning = true;
            SelectAt(cell);
            var result = QueueDismantle();
            Planning = wasPlanning;
            if (previous.HasValue) SelectAt(previous.Value);
            else ClearSelection();
            return result;
        }

        /// <summary>
        /// Both counters only ever increase. LayoutRevision moves on any change to structures,
        /// orders or layers, while AccessRevision moves only through InvalidateAccessGeometry.
        /// </summary>
        public int LayoutRevision { get; private set; }
        public int AccessRevision { get; private set; }
        public void InvalidateAccessGeometry()
        {
            AccessRevision++;
            access?.Invalidate();
        }

        public IReadOnlyList<StructureRecord> Structures => structures;
        public IReadOnlyList<WorkOrder> Orders => orders;
        /// <summary>
        /// Null when the queue is empty; otherwise the highest-priority and earliest-queued order.
        /// </summary>
        public WorkOrder Current => orders.Count <= 0 ? null : orders[0];
        public Vector2Int? SelectedCell { get; private set; }
        public StructureRecord SelectedStructure => SelectedCell.HasValue ? At(SelectedCell.Value) : null;
        /// <summary>
        /// A point 2.2 units along z from the first non-concept ICR's root; if there is no ICR, the
        /// offset is applied to the island's own position.
        /// </summary>
        public Vector3 IcrPosition => BuildingCenter(BlueprintKind.ICR) + new Vector3(0f, 0f, 2.2f);
        /// <summary>
        /// Counts records, so a merged modular building counts once; ModuleCount below counts its
        /// cells instead. Both skip concept records.
        /// </summary>
        public int Count(BlueprintKind kind) => structures.Count(r => !r.Concept && r.Kind == kind);
        public int ModuleCount(BlueprintKind kind) => structures.Where(r => !r.Concept && r.Kind == kind).Sum(r => r.Cells.Count);
        /// <summary>
        /// Counts every record, concepts included.
        /// </summary>
        public int BuildingCount => structures.Count;
        /// <summary>
        /// A linear scan over all structures; returns null for empty cells and frame-only cells.
        /// </summary>
        public StructureRecord At(Vector2Int cell) => structures.FirstOrDefault(r => r.Cells.Contains(cell));

        public bool FindBuilding(BlueprintKind kind, out Vector2Int cell)
        {
            var record = First(kind);
            // When no structure matches, cell is set to the default (0,0) and the method returns
            // false.
            cell = record?.Anchor ?? default;
            return record != null;
        }

        private StructureRecord First(BlueprintKind kind) => structures.FirstOrDefault(r => !r.Concept && r.Kind == kind);
        public Vector3 BuildingCenter(BlueprintKind kind) => First(kind)?.Root.transform.position ?? session.Island.transform.position;
        public Transform BuildingRoot(BlueprintKind kind) => First(kind)?.Root.transform;
        public bool ValidateAccess(Vector2Int cell, BlueprintKind kind, out string reason) => access.Validate(cell, kind, out reason);

        /// <summary>
        /// Enumerates the footprint rectangle from the anchor toward positive x and z. For example,
        /// a 2×3 footprint at (1,1) yields (1,1),(1,2),(1,3),(2,1),(2,2),(2,3).
        /// </summary>
        public IEnumerable<Vector2Int> FootprintCells(Vector2Int cell, BlueprintKind kind)
        {
            var size = BuildingArchitecture.Footprint(kind);
            for (var x = 0; x < size.x; x++)
            for (var z = 0; z < size.y; z++) yield return cell + new Vector2Int(x, z);
        }

        /// <summary>
        /// Paint and dismantle orders carry an explicit Reserved list; all other orders reserve
        /// their kind's footprint from their Cell.
        /// </summary>
        public IEnumerable<Vector2Int> OrderCells(WorkOrder order) =>
            order.Reserved.Count > 0 ? order.Reserved : FootprintCells(order.Cell, order.Kind);

        /// <summary>
        /// Turns on the build tool only while the planner is active. It closes a visible load map
        /// and drops the current selection so that the tool and the inspector do not both act on
        /// one click.
        /// </summary>
        public bool Select(BlueprintKind kind)
        {
            if (session.Planner == null || !session.Planner.Active)
            {
                Notice = GameText.T("Use F at the ICR console to edit the island.");
                return false;
            }
            if (session.LoadMap != null && session.LoadMap.Visible) session.LoadMap.Toggle();
            SelectedKind = kind; BuildTool = true; ClearSelection();
            return true;
        }

        public void Inspect()
        {
            // Leaves build mode and cancels any paint drag; assumes Initialize has already created
            // the preview.
            dragStart = null; BuildTool = false; preview.SetActive(false);
        }

        /// <summary>
        /// Highlights are created visible only when the planner is active; Update keeps their
        /// visibility in step later. A modular building is reported as one module because
        /// SelectedCells highlights only the clicked module.
        /// </summary>
        public void SelectAt(Vector2Int cell)
        {
            SelectedCell = cell; ClearHighlights();
            foreach (var h in SelectedCells())
            {
                var obj = PrototypeGeometry.Shape(session.Island.Structures, "Selected grid cell",
                    PrimitiveType.Cube, new Vector3(h.x * IslandWorld.CellSize, 13.45f, h.y * IslandWorld.CellSize), new Vector3(3.6f, 0.03f, 3.6f),
                    new Color(0.3f, 0.65f, 0.95f, 0.38f), false);
                obj.SetActive(session.Planner.Active); selection.Add(obj);
            }
            var structure = At(cell);
            Notice = structure == null ? GameText.T("Selected frame {0}", cell) :
                GameText.T("Selected: {0} ({1} modules)", structure.Name, structure.Modular ? 1 : structure.Cells.Count);
        }

        /// <summary>
        /// For an empty cell or a modular building this yields just the selected cell; for any
        /// other structure it yields the whole footprint. QueueDismantle reserves exactly these
        /// cells, so a dismantle removes one module or the whole building.
        /// </summary>
        public IEnumerable<Vector2Int> SelectedCells()
        {
            if (!SelectedCell.HasValue) yield break;
            var structure = At(SelectedCell.Value);
            if (structure == null || structure.Modular) { yield return SelectedCell.Value; yield break; }
            foreach (var cell in structure.Cells) yield return cell;
        }

        private void ClearHighlights()
        {
            // Each highlight is deactivated before Destroy because Destroy takes effect only at
            // the end of the frame.
            foreach (var obj in selection) if (obj != null) { obj.SetActive(false); Destroy(obj); }
            selection.Clear();
        }

        public void ClearSelection() { SelectedCell = null; ClearHighlights(); }
        public bool HasFoundation(Vector2Int cell) => foundations.Contains(cell);
        public bool HasSoil(Vector2Int cell) => terrains.Contains(cell);
        public bool HasSurface(Vector2Int cell) => surfaces.Contains(cell);

        /// <summary>
        /// Metal cost of a single placement. Building kinds not listed cost 10 per footprint cell;
        /// for example, a 2×3 footprint costs 10×2×3 = 60. Painted orders pay this cost once per
        /// cell.
        /// </summary>
        public static int Cost(BlueprintKind kind) => kind switch
        {
            BlueprintKind.Frame => 8,
            BlueprintKind.Surface => 3,
            BlueprintKind.Foundation => 3,
            BlueprintKind.Terrain => 3,
            BlueprintKind.LiftBalloon => 8,
            _ => 10 * BuildingArchitecture.Footprint(kind).x * BuildingArchitecture.Footprint(kind).y
        };

        /// <summary>
        /// The core chunk level a kind needs. The fallback relies on enum order: any kind declared
        /// before Greenhouse needs 1, while Greenhouse and everything after it need 3.
        /// </summary>
        public static int RequiredChunk(BlueprintKind kind) => kind switch
        {
            BlueprintKind.Frame or BlueprintKind.ICR => 1,
            BlueprintKind.Dock or BlueprintKind.Garage => 2,
            _ => kind < BlueprintKind.Greenhouse ? 1 : 3
        };

        public void Initialize(PrototypeSession owner, bool seed = true)
        {
            session = owner;
            access = new IslandAccess(owner);
            foreach (var cell in session.Island.Cells) surfaces.Add(cell);
            // Seeds the ICR before the preview exists. SeedBuilding calls Complete, which does not
            // touch the preview.
            if (seed) SeedBuilding(session.UnifiedScene ? new Vector2Int(-2, -2) : new Vector2Int(-1, -1), BlueprintKind.ICR);
            preview = PrototypeGeometry.Shape(session.Island.Structures, "Placement preview", PrimitiveType.Cube,
                Vector3.zero, new Vector3(3.6f, 0.08f, 3.6f), PrototypeGeometry.Teal, false);
            preview.SetActive(false);
        }

        /// <summary>
        /// Helper that writes the translated message to reason and returns false, so each check can
        /// be written as one return statement.
        /// </summary>
        private bool Fail(string key, out string reason) { reason = GameText.T(key); return false; }

        public bool CanPlan(Vector2Int cell, BlueprintKind kind, out string reason) =>
            CanPlanSite(cell, kind, true, out reason);

        /// <summary>
        /// The checks run in a fixed order and the first failure is the reason shown. A pending
        /// dismantle blocks all new construction, just as CanDismantle blocks dismantling while any
        /// construction is queued. The metal check comes before the access check, and the access
        /// check runs only for kinds after Terrain and only when checkAccess is true.
        /// </summary>
        public bool CanPlanSite(Vector2Int cell, BlueprintKind kind, bool checkAccess, out string reason)
        {
            reason = "";
            // Construction and dismantling never share the queue.
            if (orders.Any(o => o.Dismantle)) return Fail("Finish dismantling before adding construction.", out reason);
            if (RequiredChunk(kind) > session.CoreChunk) return Fail("This system is not available yet.", out reason);
            // The queue holds at most 16 orders; CanDismantle and CanQueueRectangle use the same
            // limit.
            if (orders.Count >= 16) return Fail("The work queue is full.", out reason);
            if (kind == BlueprintKind.ICR && Count(kind) > 0) return Fail("The ICR already exists.", out reason);
            // Any overlap between this footprint and the cells of any queued order blocks
            // placement.
            if (orders.Any(o => OrderCells(o).Intersect(FootprintCells(cell, kind)).Any()))
                return Fail("This footprint is reserved by a work order.", out reason);
            if (kind == BlueprintKind.Frame)
            {
                // A frame cell only needs to pass the island's expansion rule; the layer checks
                // below apply to every other kind.
                if (!session.Island.CanExpand(cell)) return Fail("Frame must connect to the island inside the grid limit.", out reason);
            }
            else
            {
                foreach (var fc in FootprintCells(cell, kind))
                {
                    if (!session.Island.HasTile(fc)) return Fail("The whole footprint needs frame.", out reason);
                    // Concept cells count as occupied even before RegisterConcept has added a
                    // record for them.
                    if (At(fc) != null || conceptCells.Contains(fc)) return Fail("This footprint is occupied.", out reason);
                    if (kind == BlueprintKind.Surface && surfaces.Contains(fc)) return Fail("Surface already exists.", out reason);
                    // Every non-surface kind, including Foundation and Terrain, needs a surface
                    // under each cell.
                    if (kind != BlueprintKind.Surface && !surfaces.Contains(fc)) return Fail("Surface is missing.", out reason);
                    if (kind == BlueprintKind.Foundation && foundations.Contains(fc)) return Fail("Foundation already exists.", out reason);
                    if (kind == BlueprintKind.Terrain && terrains.Contains(fc)) return Fail("Terrain already exists.", out reason);
                    if (kind > BlueprintKind.Terrain && kind != BlueprintKind.Greenhouse && !foundations.Contains(fc))
                        return Fail("Foundation must cover the whole footprint.", out reason);
                    if (kind == BlueprintKind.Greenhouse && !terrains.Contains(fc))
                        return Fail("Each greenhouse module needs soil.", out reason);
                }
            }
            if (session.Economy.Available(Resource.Metal) < Cost(kind))
                return Fail("Not enough metal.", out reason);
            if (checkAccess && kind > BlueprintKind.Terrain && !access.Validate(cell, kind, out reason)) return false;
            return true;
        }

        public bool Queue(Vector2Int cell, BlueprintKind kind, int priority = 1)
        {
            // A replica only forwards the request, then reports success without validating or
            // spending anything locally.
            if (session.IsReplica)
            {
                CoopRuntime.Instance.Command("queue", (int)kind, 0f, cell, default);
                return true;
            }
            if (!CanPlan(cell, kind, out var reason))
            {
                Notice = reason;
                // The translated reason text is compared so that a lack of metal gets a different
                // voice line from other blocks.
                if (reason == GameText.T("Not enough metal.")) session.Trash?.SayResourcesLow();
                else session.Trash?.SayBlocked();
                return false;
            }
            // Spending can still fail after CanPlan has passed; in that case no order is added and
            // Notice keeps its previous text.
            if (!session.Economy.SpendConstruction(Resource.Metal, Cost(kind))) return false;
            AddOrder(new WorkOrder(cell, kind, Mathf.Clamp(priority, 0, 3)));
            Notice = GameText.T("Queued: {0} {1}", PrototypeHud.NameFor(kind), cell);
            return true;
        }

        /// <summary>
        /// Builds one ghost tile per reserved cell, red for dismantling and amber for construction,
        /// under a parent object that is later destroyed with the order. Announce is false when
        /// orders are restored from a save.
        /// </summary>
        private void AddOrder(WorkOrder order, bool announce = true)
        {
            var cells = OrderCells(order).ToList();
            var ghost = new GameObject(order.Dismantle ? "Dismantling order" : "Construction order");
            ghost.transform.SetParent(session.Island.Structures, false);
            foreach (var cell in cells)
                PrototypeGeometry.Shape(ghost.transform, "Reserved tile", PrimitiveType.Cube,
                    new Vector3(cell.x * IslandWorld.CellSize, 13.05f, cell.y * IslandWorld.CellSize), new Vector3(3.6f, 0.03f, 3.6f),
                    order.Dismantle ? new Color(0.8f, 0.25f, 0.15f, 0.5f) : new Color(0.8f, 0.65f, 0.3f, 0.4f), false);
            order.Ghost = ghost;
            ghost.SetActive(session.Planner != null && session.Planner.Active);
            // The order goes before the first order of strictly lower priority, so equal
            // priorities stay first-in first-out. For example, with queued priorities [3,1,1], a
            // new 2 lands at index 1, while a new 1 finds no index and is appended.
            var index = orders.FindIndex(o => o.Priority < order.Priority);
            if (index < 0) orders.Add(order); else orders.Insert(index, order);
            LayoutRevision++;
            access.Invalidate();
            if (announce) session.Trash?.SayAssigned();
        }

        public void Cancel(WorkOrder order)
        {
            if (session.IsReplica)
            {
                // The order is identified to the host by its index in this replica's queue.
                CoopRuntime.Instance.Command("cancel", orders.IndexOf(order), 0f, default, default);
                return;
            }
            // Nothing happens if the order is no longer queued, so a second cancel does not refund
            // twice.
            if (!orders.Remove(order)) return;
            // OrderCost is zero for dismantles, and construction refunds what was spent. For
            // example, five painted surface tiles return 3×5 = 15.
            if (!order.Dismantle) session.Economy.Refund(Resource.Metal, OrderCost(order));
            if (order.Ghost != null) { order.Ghost.SetActive(false); Destroy(order.Ghost); }
            LayoutRevision++; access.Invalidate();
            Notice = GameText.T("Work canceled. Reserved metal returned.");
        }

        /// <summary>
        /// Only the front order makes progress. Once Progress reaches Duration, a construction
        /// order completes. A dismantle first re-checks the player position, the ship and the
        /// storage space, because these can change while the order runs.
        /// </summary>
        public void Work(float seconds)
        {
            if (session.IsReplica || Current == null || seconds <= 0f) return;
            var order = Current;
            order.Progress += seconds;
            if (order.Progress < order.Duration) return;
            if (order.Dismantle)
            {
                string failure = null;
                if (order.Reserved.Contains(session.Island.CellAt(session.Player.transform.position)))
                    failure = "Move the player away from the selected footprint first.";
                else if (order.Target != null && !order.Target.Concept && order.Kind == BlueprintKind.Dock &&
                         session.Expedition != null && (session.Expedition.Phase != ExpeditionPhase.Docked || session.Expedition.CargoUsed > 0f))
                    failure = "Return the ship and unload its cargo first.";
                else if (session.Economy.Capacity - (order.Target != null && order.Target.Modular && order.Kind == BlueprintKind.Storage ? 37.5f : 0f)
                         - session.Economy.Used < order.Salvage) failure = "Make storage room for reclaimed metal first.";
                if (failure != null)
                {
                    // Holding progress just below Duration means that the next tick of at least
                    // 0.05 seconds retries the blocked checks, instead of starting the work over.
                    order.Progress = order.Duration - 0.05f;
                    Notice = GameText.T(failure);
                    return;
                }
                Remove(order);
            }
            else Complete(order);
            // The order leaves the queue only after Remove or Complete has applied it, so its
            // cells stay reserved up to that point.
            orders.Remove(order);
            if (order.Ghost != null) { order.Ghost.SetActive(false); Destroy(order.Ghost); }
            LayoutRevision++; access.Invalidate();
            Notice = GameText.T(order.Dismantle ? "Dismantled: {0}" : "Completed: {0}", PrototypeHud.NameFor(order.Kind));
            session.Trash?.SayCompleted(order.Dismantle);
            // Every finished order triggers an immediate save.
            session.Saves?.SaveNow();
        }

        private void Layer(Vector2Int cell, GameObject obj)
        {
            if (!layers.TryGetValue(cell, out var list)) layers[cell] = list = new List<GameObject>();
            list.Add(obj);
        }

        private void Complete(WorkOrder order)
        {
            // A painted order for a layer kind covering several cells is split into one
            // single-cell completion per reserved cell.
            if (!order.Dismantle && order.Reserved.Count > 1 && order.Kind <= BlueprintKind.Terrain)
            {
                foreach (var reserved in order.Reserved) Complete(new WorkOrder(reserved, order.Kind, order.Priority));
                return;
            }
            LayoutRevision++;
            // The cell's local position on the island grid; the y offsets for the layer shapes are
            // added below.
            var cell = order.Cell; var pos = new Vector3(cell.x * IslandWorld.CellSize, 0f, cell.y * IslandWorld.CellSize);
            switch (order.Kind)
            {
                case BlueprintKind.Frame: session.Island.AddTile(cell, false); break;
                case BlueprintKind.Surface: surfaces.Add(cell); session.Island.AddSurface(cell); break;
                case BlueprintKind.Foundation:
                    foundations.Add(cell);
                    Layer(cell, PrototypeGeometry.Shape(session.Island.Structures, "Foundation", PrimitiveType.Cube,
                        pos + Vector3.up * 0.23f, new Vector3(3.7f, 0.1f, 3.7f), PrototypeGeometry.Metal, true));
                    break;
                case BlueprintKind.Terrain:
                    terrains.Add(cell);
                    Layer(cell, PrototypeGeometry.Shape(session.Island.Structures, "Living soil", PrimitiveType.Cube,
                        pos + Vector3.up * 0.29f, new Vector3(3.4f, 0.1f, 3.4f), new Color(0.3f, 0.25f, 0.18f), true));
                    break;
                default:
                    // A new module merges with every same-kind modular record that shares an edge
                    // with it. For example, storage at (0,0) and (2,0) plus a new module at (1,0)
                    // yields one record of three cells; both old roots are retired and one root is
                    // rebuilt for the union.
                    if (StructureRecord.IsModular(order.Kind))
                    {
                        var neighbors = structures.Where(r => r.Modular && r.Kind == order.Kind &&
                            Adjacent(r.Cells, cell)).ToList();
                        var consolidated = new StructureRecord { Kind = order.Kind, Anchor = cell };
                        // The merged record keeps the first neighbour's Id, so a saved order that
                        // targets that Id can still find the building.
                        if (neighbors.Count > 0) consolidated.Id = neighbors[0].Id;
                        consolidated.Cells.Add(cell);
                        foreach (var neighbor in neighbors)
                        {
                            consolidated.Cells.UnionWith(neighbor.Cells);
                            Retire(neighbor.Root);
                            structures.Remove(neighbor);
                        }
                        consolidated.Root = ModularBuilding.Create(session.Island.Structures, consolidated.Kind, consolidated.Cells);
                        structures.Add(consolidated);
                        // Each storage module adds 37.5 capacity; Remove and the dismantle checks
                        // subtract the same amount per module.
                        if (order.Kind == BlueprintKind.Storage) session.Economy.Capacity += 37.5f;
                        break;
                    }
                    var structure = new StructureRecord
                    {
                        Kind = order.Kind, Anchor = cell,
                        Root = BuildingArchitecture.Create(session.Island.Structures, order.Kind, cell)
                    };
                    // A non-modular building occupies its full footprint from the anchor, matching
                    // FootprintCells as used by CanPlanSite.
                    structure.Cells.UnionWith(FootprintCells(cell, order.Kind));
                    structures.Add(structure);
                    break;
            }
        }

        /// <summary>
        /// Tests the four edge neighbours only; cells that touch only at a corner do not merge.
        /// </summary>
        private static bool Adjacent(HashSet<Vector2Int> cells, Vector2Int cell) =>
            cells.Contains(cell + Vector2Int.left) || cells.Contains(cell + Vector2Int.right) ||
            cells.Contains(cell + Vector2Int.up) || cells.Contains(cell + Vector2Int.down);

        /// <summary>
        /// Places a module without cost or checks, first adding the foundation and, for
        /// greenhouses, the soil it would need.
        /// </summary>
        public void SeedModule(Vector2Int cell, BlueprintKind kind)
        {
            if (!foundations.Contains(cell)) Complete(new WorkOrder(cell, BlueprintKind.Foundation, 1));
            if (kind == BlueprintKind.Greenhouse && !terrains.Contains(cell)) Complete(new WorkOrder(cell, BlueprintKind.Terrain, 1));
            Complete(new WorkOrder(cell, kind, 1));
        }

        /// <summary>
        /// Greenhouse and Storage are seeded over 2×3 and 2×2 areas, with one module per cell, and
        /// the adjacency merge in Complete joins them into one record. A blocked cell throws, so a
        /// seed layout that overlaps fails loudly instead of placing a partial building.
        /// </summary>
        public void SeedBuilding(Vector2Int anchor, BlueprintKind kind)
        {
            var size = kind == BlueprintKind.Greenhouse ? new Vector2Int(2, 3) :
                kind == BlueprintKind.Storage ? new Vector2Int(2, 2) : BuildingArchitecture.Footprint(kind);
            for (var x = 0; x < size.x; x++) for (var z = 0; z < size.y; z++)
            {
                var cell = anchor + new Vector2Int(x, z);
                if (!session.Island.HasTile(cell) || At(cell) != null || conceptCells.Contains(cell))
                    throw new InvalidOperationException("Seed footprint overlap: " + cell);
                if (!foundations.Contains(cell)) Complete(new WorkOrder(cell, BlueprintKind.Foundation, 1));
                if (kind == BlueprintKind.Greenhouse && !terrains.Contains(cell)) Complete(new WorkOrder(cell, BlueprintKind.Terrain, 1));
                if (StructureRecord.IsModular(kind)) Complete(new WorkOrder(cell, kind, 1));
            }
            if (!StructureRecord.IsModular(kind)) Complete(new WorkOrder(anchor, kind, 1));
        }

        /// <summary>
        /// Marks each cell of the area as held by a concept and throws on the first overlap; cells
        /// already added before the throw stay reserved.
        /// </summary>
        public void ReserveConcept(Vector2Int anchor, Vector2Int size)
        {
            for (var x = 0; x < size.x; x++) for (var z = 0; z < size.y; z++)
            {
                var cell = anchor + new Vector2Int(x, z);
                if (At(cell) != null || conceptCells.Contains(cell)) throw new InvalidOperationException("Concept overlap");
                conceptCells.Add(cell);
            }
            LayoutRevision++;
        }

        /// <summary>
        /// Adds the concept as a Residential record flagged Concept over the given area; this
        /// method does not check the area for overlaps.
        /// </summary>
        public void RegisterConcept(Vector2Int anchor, Vector2Int size, GameObject root)
        {
            var record = new StructureRecord { Kind = BlueprintKind.Residential, Anchor = anchor, Root = root, Concept = true };
            for (var x = 0; x < size.x; x++) for (var z = 0; z < size.y; z++) record.Cells.Add(anchor + new Vector2Int(x, z));
            structures.Add(record);
            LayoutRevision++;
        }

        /// <summary>
        /// Builds a dismantle order for the selected cell. An empty frame gives a frame order with
        /// a null Target; otherwise the order uses the structure's kind and reserves the cells from
        /// SelectedCells.
        /// </summary>
        public bool QueueDismantle()
        {
            if (!Planning || !SelectedCell.HasValue)
            {
                Notice = GameText.T("Select a building or frame on the map first."); return false;
            }
            if (session.IsReplica)
            {
                CoopRuntime.Instance.Command("dismantle", 0, 0f, SelectedCell.Value, default);
                return true;
            }
            var cell = SelectedCell.Value; var structure = At(cell);
            var kind = structure == null ? BlueprintKind.Frame : structure.Kind;
            var order = new WorkOrder(cell, kind, SelectedPriority) { Dismantle = true, Target = structure };
            order.Reserved.AddRange(SelectedCells());
            if (!CanDismantle(order, out var reason))
            {
                Notice = reason;
                session.Trash?.SayBlocked();
                return false;
            }
            // Metal returned: 4 for a frame, 0 for a concept, 5 for a module and half the cost for
            // other buildings (integer division, so a 60-cost building returns 30). CanDismantle
            // repeats this formula to check storage space first.
            order.Salvage = structure == null ? 4 : structure.Concept ? 0 : structure.Modular ? 5 : Cost(kind) / 2;
            AddOrder(order);
            Notice = GameText.T("Dismantling queued. Reclaimed metal: {0}", order.Salvage);
            return true;
        }

        private bool CanDismantle(WorkOrder order, out string reason)
        {
            reason = "";
            if (orders.Count >= 16) return Fail("The work queue is full.", out reason);
            if (orders.Any(o => !o.Dismantle)) return Fail("Finish construction before dismantling.", out reason);
            if (!session.Island.HasTile(order.Cell)) return Fail("No frame at this location.", out reason);
            if (order.Target != null && order.Target.Kind == BlueprintKind.ICR && !order.Target.Concept)
                return Fail("The ICR is the island anchor and cannot be dismantled.", out reason);
            // Blocks the order if it overlaps the cells of any queued order.
            if (orders.Any(o => OrderCells(o).Intersect(order.Reserved).Any()))
                return Fail("This footprint is reserved by a work order.", out reason);
            // When one module leaves a multi-module building, it removes that module and every
            // module already queued for dismantling from the same record, then requires what
            // remains to stay one edge-connected group.
            if (order.Target != null && order.Target.Modular && order.Target.Cells.Count > 1)
            {
                var remaining = new HashSet<Vector2Int>(order.Target.Cells);
                remaining.Remove(order.Cell);
                foreach (var queued in orders.Where(o => o.Dismantle && ReferenceEquals(o.Target, order.Target)))
                    remaining.Remove(queued.Cell);
                if (remaining.Count > 0 && !Connected(remaining))
                    return Fail("Removing this module would split the building.", out reason);
            }
            var playerCell = session.Island.CellAt(session.Player.transform.position);
            if (order.Reserved.Contains(playerCell)) return Fail("Move the player away from the selected footprint first.", out reason);
            if (order.Target == null && conceptCells.Contains(order.Cell))
                return Fail("This frame supports a structure.", out reason);
            // Only a structure can have the Dock kind here, so Target is non-null in this branch.
            if (order.Kind == BlueprintKind.Dock && !order.Target.Concept && session.Expedition != null &&
                (session.Expedition.Phase != ExpeditionPhase.Docked || session.Expedition.CargoUsed > 0f))
                return Fail("Return the ship and unload its cargo first.", out reason);
            // Frames already queued for removal and the candidate frame are taken out together,
            // and the rest of the island must stay edge-connected. If no cells remain, Connected
            // returns false and the dismantle is refused.
            var removedFrames = new HashSet<Vector2Int>(orders.Where(o => o.Dismantle && o.Target == null).Select(o => o.Cell));
            if (order.Target == null) removedFrames.Add(order.Cell);
            if (!Connected(new HashSet<Vector2Int>(session.Island.Cells.Where(c => !removedFrames.Contains(c)))))
                return Fail("Removing this frame would split the island.", out reason);
            // Capacity lost by every queued storage-module dismantle, plus this one, weighed
            // against the total salvage of the queue plus this order. For example, capacity 100,
            // 80 used and one queued storage module (salvage 5) with a new frame (salvage 4): 100
            // − 37.5 − 80 = −17.5 is less than 9, so the order is refused.
            var capacityLoss = orders.Count(o => o.Dismantle && o.Target != null && o.Target.Modular && o.Kind == BlueprintKind.Storage) * 37.5f +
                (order.Target != null && order.Target.Modular && order.Kind == BlueprintKind.Storage ? 37.5f : 0f);
            var salvage = orders.Sum(o => o.Salvage) + (order.Target == null ? 4 :
                order.Target.Concept ? 0 : order.Target.Modular ? 5 : Cost(order.Kind) / 2);
            if (session.Economy.Capacity - capacityLoss - session.Economy.Used < salvage)
                return Fail("Make storage room for reclaimed metal first.", out reason);
            return access.ValidateProjection(order, out reason);
        }

        /// <summary>
        /// Breadth-first search from an arbitrary cell over edge neighbours; the set is connected
        /// exactly when the search reaches every cell. An empty set counts as not connected.
        /// </summary>
        public static bool Connected(HashSet<Vector2Int> cells)
        {
            if (cells.Count == 0) return false;
            var seen = new HashSet<Vector2Int>(); var queue = new Queue<Vector2Int>();
            queue.Enqueue(cells.First());
            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                if (!seen.Add(cell)) continue;
                foreach (var offset in new[] { Vector2Int.left, Vector2Int.right, Vector2Int.up, Vector2Int.down })
                    if (cells.Contains(cell + offset) && !seen.Contains(cell + offset)) queue.Enqueue(cell + offset);
            }
            return seen.Count == cells.Count;
        }

        /// <summary>
        /// Deactivates the object at once, since Destroy is deferred to the end of the frame; null
        /// objects are ignored.
        /// </summary>
        private static void Retire(GameObject obj)
        {
            if (obj == null) return;
            obj.SetActive(false); Destroy(obj);
        }

        private void Remove(WorkOrder order)
        {
            var structure = order.Target;
            if (structure == null)
            {
                // Removing a frame also drops all three layers on that cell and their visuals.
                session.Island.RemoveTile(order.Cell);
                surfaces.Remove(order.Cell); foundations.Remove(order.Cell); terrains.Remove(order.Cell);
                if (layers.TryGetValue(order.Cell, out var layer))
                {
                    foreach (var o in layer) Retire(o);
                    layers.Remove(order.Cell);
                }
            }
            else if (structure.Modular)
            {
                structure.Cells.Remove(order.Cell);
                Retire(structure.Root);
                if (structure.Cells.Count == 0) structures.Remove(structure);
                else
                {
                    // The new anchor is the first cell the HashSet enumerates, which is not
                    // necessarily the lowest cell; the root is rebuilt for the remaining modules.
                    structure.Anchor = structure.Cells.First();
                    structure.Root = ModularBuilding.Create(session.Island.Structures, structure.Kind, structure.Cells);
                }
                if (structure.Kind == BlueprintKind.Storage) session.Economy.Capacity -= 37.5f;
            }
            else
            {
                Retire(structure.Root); structures.Remove(structure);
                // Releases any concept reservations under the removed building, so the frame
                // beneath it can be dismantled afterwards.
                foreach (var cell in structure.Cells) conceptCells.Remove(cell);
            }
            session.Economy.Refund(Resource.Metal, order.Salvage);
            ClearSelection();
        }

        /// <summary>
        /// Temporarily shows the layout as if every queued order, plus the optional extra one, were
        /// done. It hides the affected objects and builds temporary modular roots. The caller must
        /// dispose the result, which destroys those roots and shows the hidden objects again.
        /// </summary>
        public IDisposable Project(WorkOrder extra = null)
        {
            var virtualOrders = orders.Concat(extra == null ? Enumerable.Empty<WorkOrder>() : new[] { extra }).ToList();
            var projection = new Projection();
            var groups = structures.Where(r => r.Modular)
                .Select(r => new ModuleGroup { Kind = r.Kind, Cells = new HashSet<Vector2Int>(r.Cells) }).ToList();
            // If any order touches a non-concept modular kind, all modular roots are hidden and
            // rebuilt from the projected groups, because a merge or split can change any of them.
            var modularChanged = virtualOrders.Any(o => StructureRecord.IsModular(o.Kind) && o.Target?.Concept != true);
            if (modularChanged) foreach (var structure in structures.Where(r => r.Modular)) projection.Hide(structure.Root);
            foreach (var order in virtualOrders)
            {
                if (order.Dismantle)
                {
                    if (order.Target == null)
                    {
                        projection.Hide(session.Island.TileObject(order.Cell));
                        if (layers.TryGetValue(order.Cell, out var layer)) foreach (var obj in layer) projection.Hide(obj);
                    }
                    else if (!order.Target.Modular) projection.Hide(order.Target.Root);
                    else foreach (var group in groups.Where(g => g.Kind == order.Kind)) group.Cells.Remove(order.Cell);
                }
                else if (StructureRecord.IsModular(order.Kind))
                {
                    // Mirrors the merge in Complete: the new module joins every same-kind group it
                    // shares an edge with.
                    var connected = groups.Where(g => g.Kind == order.Kind && Adjacent(g.Cells, order.Cell)).ToList();
                    var merged = new ModuleGroup { Kind = order.Kind, Cells = new HashSet<Vector2Int> { order.Cell } };
                    foreach (var group in connected) { merged.Cells.UnionWith(group.Cells); groups.Remove(group); }
                    groups.Add(merged);
                }
            }
            if (modularChanged)
                foreach (var group in groups.Where(g => g.Cells.Count > 0))
                    projection.Created.Add(ModularBuilding.Create(session.Island.Structures, group.Kind, group.Cells));
            return projection;
        }

        private sealed class ModuleGroup { public BlueprintKind Kind; public HashSet<Vector2Int> Cells; }
        private sealed class Projection : IDisposable
        {
            private readonly List<GameObject> hidden = new List<GameObject>();
            public readonly List<GameObject> Created = new List<GameObject>();
            public void Hide(GameObject obj)
            {
                // Only objects that were active are recorded, so Dispose does not show objects
                // that were already hidden.
                if (obj != null && obj.activeSelf) { hidden.Add(obj); obj.SetActive(false); }
            }
            public void Dispose()
            {
                foreach (var obj in Created) IslandConstruction.Retire(obj);
                foreach (var obj in hidden) if (obj != null) obj.SetActive(true);
                // Pushes the restored transforms to the physics engine at once, so physics queries
                // made after disposal see the real layout.
                Physics.SyncTransforms();
            }
        }

        private void Update()
        {
            // Nothing runs until the session reports ready, which also keeps Update from touching
            // a null session before Initialize.
            if (session == null || !session.IsReady) return;
            var available = session.Planner.Active;
            // Ghosts and highlights follow the planner state every frame, so closing the planner
            // hides them all.
            foreach (var order in orders) if (order.Ghost != null) order.Ghost.SetActive(available);
            foreach (var obj in selection) if (obj != null) obj.SetActive(available);
            var pointerOverUi = session.Planner.PointerOverUi(Input.mousePosition);
            if (!available || pointerOverUi)
            {
                preview.SetActive(false);
                // When the planner closes, or the mouse is released over the UI, any pending paint
                // drag is dropped.
                if (!available || Input.GetMouseButtonUp(0)) dragStart = null;
            }
            else if (session.Planner.CellAtScreen(Input.mousePosition, out var cell))
            {
                if (Input.GetMouseButtonDown(1)) Inspect();
                // Clicking an existing structure with the build tool leaves build mode, so the
                // branch below selects it in the same frame.
                if (BuildTool && Input.GetMouseButtonDown(0) && At(cell) != null) Inspect();
                if (!BuildTool)
                {
                    preview.SetActive(false);
                    if (Input.GetMouseButtonDown(0)) SelectAt(cell);
                }
                else if (Paintable(SelectedKind)) UpdatePaint(cell);
                else
                {
                    var footprint = BuildingArchitecture.Footprint(SelectedKind);
                    preview.SetActive(true);
                    // The preview is lifted 13.1 units to sit above the structures; its scale is
                    // reduced by 0.4 so neighbouring footprints show a gap.
                    preview.transform.position = session.Island.transform.TransformPoint(BuildingArchitecture.Center(cell, footprint)) + Vector3.up * 13.1f;
                    preview.transform.localScale = new Vector3(footprint.x * IslandWorld.CellSize - 0.4f, 0.08f, footprint.y * IslandWorld.CellSize - 0.4f);
                    var valid = CanPlan(cell, SelectedKind, out var reason);
                    preview.GetComponent<Renderer>().sharedMaterial.color = valid ? PrototypeGeometry.Teal : new Color(0.8f, 0.2f, 0.15f);
                    Notice = valid ? GameText.T("Click to build {0}: {1} metal", PrototypeHud.NameFor(SelectedKind), Cost(SelectedKind)) : reason;
                    if (Input.GetMouseButtonDown(0)) Queue(cell, SelectedKind, SelectedPriority);
                }
                // Delete queues a dismantle of the current selection; QueueDismantle shows a
                // notice when not in planning mode.
                if (Input.GetKeyDown(KeyCode.Delete)) QueueDismantle();
            }
            // Manual work applies only before core chunk 2 or when automation is off. The player
            // must hold E within 5 units of the current order's cell, and each frame adds
            // Time.deltaTime of progress.
            if (session.CoreChunk < 2 || !AutomationEnabled)
                if (Current != null && session.Player.ControlsEnabled && !session.Player.MenuOpen &&
                    Input.GetKey(KeyCode.E) && Vector3.Distance(session.Player.transform.position, session.Island.CellCenter(Current.Cell)) < 5f)
                    Work(Time.deltaTime);
        }

        public static bool Paintable(BlueprintKind kind) => kind == BlueprintKind.Frame || kind == BlueprintKind.Surface ||
                                                            kind == BlueprintKind.Foundation || kind == BlueprintKind.Terrain;

        /// <summary>
        /// Construction cost is paid once per reserved cell, with at least one; dismantles cost
        /// nothing.
        /// </summary>
        public static int OrderCost(WorkOrder order) => Cost(order.Kind) * (order.Dismantle ? 0 : Mathf.Max(1, order.Reserved.Count));

        /// <summary>
        /// Checks a painted rectangle cell by cell and returns the cells that still lack the layer.
        /// Cells that already have it are skipped, not counted as errors. The first reserved or
        /// unplannable cell fails the whole rectangle.
        /// </summary>
        public bool CanQueueRectangle(Vector2Int from, Vector2Int to, BlueprintKind kind, out List<Vector2Int> cells, out string reason)
        {
            cells = new List<Vector2Int>(); reason = "";
            if (!Paintable(kind)) return Fail("Only frame, surface, soil and foundation can be painted.", out reason);
            // The grid limit of ±8 is checked only on the two corners, which bounds every cell in
            // between.
            if (Mathf.Abs(from.x) > 8 || Mathf.Abs(from.y) > 8 || Mathf.Abs(to.x) > 8 || Mathf.Abs(to.y) > 8)
                return Fail("Frame must connect to the island inside the grid limit.", out reason);
            if (orders.Count >= 16) return Fail("The work queue is full.", out reason);
            if (orders.Any(o => o.Dismantle)) return Fail("Finish dismantling before adding construction.", out reason);
            for (var x = Mathf.Min(from.x, to.x); x <= Mathf.Max(from.x, to.x); x++)
            for (var z = Mathf.Min(from.y, to.y); z <= Mathf.Max(from.y, to.y); z++)
            {
                var cell = new Vector2Int(x, z);
                if (kind == BlueprintKind.Frame && session.Island.HasTile(cell)) continue;
                if (kind == BlueprintKind.Surface && surfaces.Contains(cell)) continue;
                if (kind == BlueprintKind.Foundation && foundations.Contains(cell)) continue;
                if (kind == BlueprintKind.Terrain && terrains.Contains(cell)) continue;
                if (orders.Any(o => OrderCells(o).Contains(cell))) return Fail("This footprint is reserved by a work order.", out reason);
                // Non-frame cells go through the full single-cell check, metal included; the total
                // cost for all cells is checked after the loop.
                if (kind != BlueprintKind.Frame && !CanPlan(cell, kind, out reason)) return false;
                cells.Add(cell);
            }
            if (cells.Count == 0) return Fail("No new tiles in this selection.", out reason);
            if (session.Economy.Available(Resource.Metal) < Cost(kind) * cells.Count)
                return Fail("Not enough metal.", out reason);
            if (kind == BlueprintKind.Frame)
            {
                // Preserve the exact order used by execution: nearest to existing frame first.
                var available = new HashSet<Vector2Int>(session.Island.Cells);
                var remaining = new HashSet<Vector2Int>(cells);
                var ordered = new List<Vector2Int>();
                while (remaining.Count > 0)
                {
                    // Each pass takes every remaining cell that touches the island or an already
                    // accepted cell, in x-then-y order. For example, with island {(0,0)} and cells
                    // (1,0),(2,0), the first pass takes (1,0) and the second (2,0). A pass with no
                    // such cell means part of the rectangle cannot connect.
                    var frontier = remaining.Where(c => new[] { Vector2Int.left, Vector2Int.right, Vector2Int.up, Vector2Int.down }
                        .Any(d => available.Contains(c + d))).OrderBy(c => c.x).ThenBy(c => c.y).ToArray();
                    if (frontier.Length == 0) return Fail("Frame must connect to the island inside the grid limit.", out reason);
                    foreach (var cell in frontier) { remaining.Remove(cell); available.Add(cell); ordered.Add(cell); }
                }
                cells = ordered;
            }
            return true;
        }

        public bool QueueRectangle(Vector2Int from, Vector2Int to, BlueprintKind kind)
        {
            if (session.IsReplica)
            {
                CoopRuntime.Instance.Command("paint", (int)kind, 0f, from, to);
                return true;
            }
            if (!CanQueueRectangle(from, to, kind, out var cells, out var reason))
            {
                Notice = reason;
                if (reason == GameText.T("Not enough metal.")) session.Trash?.SayResourcesLow();
                else session.Trash?.SayBlocked();
                return false;
            }
            var cost = Cost(kind) * cells.Count;
            if (!session.Economy.SpendConstruction(Resource.Metal, cost)) return false;
            // After frame ordering, the first cell touches the existing island, and it becomes the
            // order's Cell used for distance checks during manual work.
            var order = new WorkOrder(cells[0], kind, SelectedPriority);
            order.Reserved.AddRange(cells);
            AddOrder(order);
            Notice = GameText.T("Queued {0} tiles for {1} metal.", cells.Count, cost);
            return true;
        }

        private void UpdatePaint(Vector2Int cell)
        {
            // The drag begins on press; until then the preview covers only the hovered cell.
            if (Input.GetMouseButtonDown(0)) dragStart = cell;
            var start = dragStart ?? cell;
            var x = Mathf.Min(start.x, cell.x); var z = Mathf.Min(start.y, cell.y);
            var width = Mathf.Abs(start.x - cell.x) + 1; var depth = Mathf.Abs(start.y - cell.y) + 1;
            preview.SetActive(true);
            // Centres the preview on the rectangle. For example, start (0,0) and hover (2,1) give
            // width 3 and depth 2, centred at (1, 0.5) cells.
            preview.transform.position = session.Island.transform.TransformPoint(new Vector3((x + (width - 1) * .5f) * IslandWorld.CellSize, 13.1f, (z + (depth - 1) * .5f) * IslandWorld.CellSize));
            preview.transform.localScale = new Vector3(width * IslandWorld.CellSize - 0.3f, 0.08f, depth * IslandWorld.CellSize - 0.3f);
            var valid = CanQueueRectangle(start, cell, SelectedKind, out var cells, out var reason);
            preview.GetComponent<Renderer>().sharedMaterial.color = valid ? PrototypeGeometry.Teal : new Color(0.8f, 0.2f, 0.15f);
            Notice = valid ? GameText.T("{0} tiles / {1} metal / available {2:0}", cells.Count, cells.Count * Cost(SelectedKind), session.Economy.Available(Resource.Metal)) : reason;
            // Releasing the button queues the rectangle and ends the drag.
            if (Input.GetMouseButtonUp(0) && dragStart.HasValue) { QueueRectangle(dragStart.Value, cell, SelectedKind); dragStart = null; }
        }

        public void Export(ColonySave data)
        {
            data.automation = AutomationEnabled;
            // Each frame cell is saved with its three layer flags; Import rebuilds the layers from
            // these flags.
            data.frames = session.Island.Cells.Select(c => new SavedCell
            {
                x = c.x, z = c.y, surface = surfaces.Contains(c), foundation = foundations.Contains(c), soil = terrains.Contains(c)
            }).ToArray();
            data.buildings = structures.Select(r => new SavedStructure
            {
                id = r.Id, kind = (int)r.Kind, anchor = r.Anchor, cells = r.Cells.ToArray(), concept = r.Concept, name = r.Concept ? r.Root.name : null
            }).ToArray();
            data.orders = orders.Select(o => new SavedOrder
            {
                cell = o.Cell, kind = (int)o.Kind, priority = o.Priority, salvage = o.Salvage, dismantle = o.Dismantle,
                progress = o.Progress, target = o.Target?.Id, reserved = o.Reserved.ToArray()
            }).ToArray();
        }

        /// <summary>
        /// Rebuilds the state in dependency order, without spending metal: frames and layers first,
        /// then buildings, then orders whose targets are looked up among the rebuilt buildings.
        /// </summary>
        public void Import(ColonySave data)
        {
            AutomationEnabled = data.automation;
            foreach (var saved in data.frames)
            {
                session.Island.AddTile(saved.Cell, false);
                // Going through Complete also rebuilds the layer sets and their visuals for each
                // restored cell.
                if (saved.surface) Complete(new WorkOrder(saved.Cell, BlueprintKind.Surface, 1));
                if (saved.foundation) Complete(new WorkOrder(saved.Cell, BlueprintKind.Foundation, 1));
                if (saved.soil) Complete(new WorkOrder(saved.Cell, BlueprintKind.Terrain, 1));
            }
            foreach (var saved in data.buildings)
            {
                var kind = (BlueprintKind)saved.kind;
                var structure = new StructureRecord { Id = saved.id, Kind = kind, Anchor = saved.anchor, Concept = saved.concept };
                structure.Cells.UnionWith(saved.cells);
                // A concept gets back its reserved cells and an empty root under its name, placed
                // on its cells; the save holds none of its parts.
                if (structure.Concept) conceptCells.UnionWith(structure.Cells);
                structure.Root = structure.Concept ? ConceptRoot(saved.name, structure.Cells)
                    : structure.Modular
                    ? ModularBuilding.Create(session.Island.Structures, kind, structure.Cells)
                    : BuildingArchitecture.Create(session.Island.Structures, kind, saved.anchor);
                structures.Add(structure);
            }
            foreach (var saved in data.orders)
            {
                var order = new WorkOrder(saved.cell, (BlueprintKind)saved.kind, saved.priority)
                { Dismantle = saved.dismantle, Progress = saved.progress, Salvage = saved.salvage,
                  Target = structures.FirstOrDefault(r => r.Id == saved.target) };
                order.Reserved.AddRange(saved.reserved);
                // Orders pass through AddOrder again, which restores ghosts and priority order
                // without a voice line.
                AddOrder(order, false);
            }
            LayoutRevision++;
            access.Invalidate();
        }

        private GameObject ConceptRoot(string name, HashSet<Vector2Int> cells)
        {
            var root = new GameObject(name);
            root.transform.SetParent(session.Island.Structures, false);
            // The empty root is placed at the average position of the concept's cells.
            root.transform.localPosition = new Vector3(cells.Average(c => (float)c.x), 0, cells.Average(c => (float)c.y)) * IslandWorld.CellSize;
            return root;
        }
    }
}
