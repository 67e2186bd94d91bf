/*
 * Holds placed-structure records and builds storage and greenhouse buildings from one 4-by-4
 * module per grid cell. Create centres the root on the mean of the cells, and gives each module a
 * floor, a roof and fixtures. Walls go only on sides with no neighbouring cell, and one of those
 * sides becomes a door. ChooseEntrance picks the door. It prefers sides that open onto free ground
 * reachable by flood fill from the ICR entrance, and keeps an existing same-kind door when
 * rebuilding over overlapping cells. Otherwise it falls back to a fixed side of the first cell in
 * order.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Callaro.Prototype
{
    public sealed class StructureRecord
    {
        /// <summary>
        /// A fresh GUID in "N" format, 32 hex digits with no dashes, for each record.
        /// </summary>
        public string Id = System.Guid.NewGuid().ToString("N");
        public BlueprintKind Kind;
        public GameObject Root;
        public readonly HashSet<Vector2Int> Cells = new HashSet<Vector2Int>();
        public Vector2Int Anchor;
        public bool Concept;
        /// <summary>
        /// Concept records are never modular, even when their kind is Storage or Greenhouse.
        /// </summary>
        public bool Modular => !Concept && IsModular(Kind);
        /// <summary>
        /// For a concept, the name is the root object's name up to its first '/', trimmed and then
        /// localized.
        /// </summary>
        public string Name => Concept ? GameText.T(Root.name.Split('/')[0].Trim()) : PrototypeHud.NameFor(Kind);
        public static bool IsModular(BlueprintKind kind) => kind == BlueprintKind.Storage || kind == BlueprintKind.Greenhouse;
    }

    public static class ModularBuilding
    {
        public static GameObject Create(Transform parent, BlueprintKind kind, IEnumerable<Vector2Int> source)
        {
            // Duplicate cells collapse here. The source must not be empty, because Average throws
            // on an empty sequence.
            var cells = new HashSet<Vector2Int>(source);
            var root = new GameObject(kind.ToString());
            root.transform.SetParent(parent, false);
            // The mean cell scaled by CellSize; cells (0,0) and (1,0) centre at x = 0.5 ×
            // CellSize.
            var centre = new Vector3(cells.Average(c => (float)c.x), 0, cells.Average(c => (float)c.y)) * IslandWorld.CellSize;
            root.transform.localPosition = centre;
            bool storage = kind == BlueprintKind.Storage;
            var entrance = ChooseEntrance(parent, kind, cells);
            foreach (var cell in cells)
            {
                var module = new GameObject("Module " + cell).transform;
                module.SetParent(root.transform, false);
                // Offsets are taken relative to the centre, so each module lands on its own cell
                // in parent space.
                module.localPosition = new Vector3(cell.x * IslandWorld.CellSize, 0, cell.y * IslandWorld.CellSize) - centre;
                Part(module, "Module floor", new(0, .36f, 0), new(4, .2f, 4), PrototypeGeometry.Deck);
                Part(module, "Module roof", new(0, 3.76f, 0), new(4, .2f, 4), storage ? PrototypeGeometry.Metal : new Color(.35f, .68f, .64f, .23f));
                foreach (var direction in new[] { Vector2Int.down, Vector2Int.left, Vector2Int.up, Vector2Int.right })
                {
                    // Sides shared with another module of this building get no wall, so adjoining
                    // modules open into each other.
                    if (cells.Contains(cell + direction)) continue;
                    var edge = new GameObject("Exterior edge").transform;
                    edge.SetParent(module, false);
                    // With these angles the edge's local -z points out through that side: 0° for
                    // down, and 90° turns local -z to (-1,0) for left. Parts placed at z = -2
                    // therefore sit on the module's boundary.
                    float angle = direction == Vector2Int.down ? 0 : direction == Vector2Int.left ? 90 : direction == Vector2Int.up ? 180 : 270;
                    edge.localRotation = Quaternion.Euler(0, angle, 0);
                    bool exteriorDoor = cell == entrance.Cell && direction == entrance.Direction;
                    var wallColour = storage ? new Color(.24f, .31f, .32f) : new Color(.35f, .68f, .64f, .23f);
                    if (exteriorDoor)
                    {
                        // The two 0.8-wide pieces at ±1.6 cover from ±1.2 to ±2, leaving a
                        // 2.4-wide opening in the middle.
                        foreach (float side in new[] { -1f, 1f })
                            Part(edge, "Door wall", new(side * 1.6f, 2.06f, -2), new(.8f, 3.2f, .18f), wallColour);
                        Part(edge, "Door lintel", new(0, 3.36f, -2), new(BuildingArchitecture.DoorWidth, .6f, .18f), wallColour);
                        Part(edge, "Door step", new(0, .28f, -2.3f), new(BuildingArchitecture.DoorWidth, .18f, .8f), PrototypeGeometry.Deck);
                        var gate = edge.gameObject.AddComponent<BuildingEntrance>();
                        // The edge is renamed to the building kind.
                        gate.Depth = 4; gate.Width = 4; edge.name = kind.ToString();
                    }
                    else Part(edge, "Exterior wall", new(0, 2.06f, -2), new(4, 3.2f, .18f), wallColour);
                }
                foreach (float x in new[] { -1.25f, 1.25f })
                    foreach (float z in new[] { -1.25f, 1.25f })
                        if (storage) Part(module, "Modular rack", new(x, 1.05f, z), new(.75f, 1.15f, .75f), PrototypeGeometry.Brass);
                        else
                        {
                            Part(module, "Growing bed", new(x, .72f, z), new(.7f, .55f, .7f), PrototypeGeometry.Metal);
                            BuildingArchitecture.Part(module, "Crops", PrimitiveType.Sphere, new(x, 1.2f, z), new(.65f, .5f, .65f), new Color(.18f, .49f, .24f), false);
                        }
            }
            return root;
        }

        private struct EntranceChoice
        {
            public Vector2Int Cell;
            public Vector2Int Direction;
        }

        private static EntranceChoice ChooseEntrance(Transform parent, BlueprintKind kind, HashSet<Vector2Int> cells)
        {
            bool storage = kind == BlueprintKind.Storage;
            // Storage cells sort by x then y, and greenhouse cells by y then x, so the first cell
            // has the lowest x or the lowest y respectively.
            var cellOrder = cells.OrderBy(c => storage ? c.x : c.y).ThenBy(c => storage ? c.y : c.x).ToArray();
            // The first cell has no neighbour on the left (storage) or below (greenhouse) within
            // the set, so the fallback always faces outward.
            var fallback = new EntranceChoice { Cell = cellOrder[0], Direction = storage ? Vector2Int.left : Vector2Int.down };
            var island = parent.GetComponentInParent<IslandWorld>();
            var plan = parent.GetComponentInParent<PrototypeSession>()?.Construction;
            if (island == null || plan == null) return fallback;

            var choices = new List<EntranceChoice>();
            // Choices are collected direction first and cell order second, so this array sets the
            // priority; choices[0] is the first cell with a valid side in the highest-priority
            // direction.
            var directions = storage
                ? new[] { Vector2Int.left, Vector2Int.down, Vector2Int.right, Vector2Int.up }
                : new[] { Vector2Int.down, Vector2Int.left, Vector2Int.right, Vector2Int.up };
            foreach (var direction in directions)
                foreach (var cell in cellOrder)
                {
                    var outside = cell + direction;
                    // The outside cell must be off the building, an island tile with a surface,
                    // and either empty or a modular structure of the same kind.
                    if (!cells.Contains(outside) && island.HasTile(outside) && plan.HasSurface(outside))
                    {
                        var occupant = plan.At(outside);
                        if (occupant == null || (occupant.Modular && occupant.Kind == kind))
                            choices.Add(new EntranceChoice { Cell = cell, Direction = direction });
                    }
                }

            var free = new HashSet<Vector2Int>(island.Cells.Where(c =>
                plan.HasSurface(c) && !cells.Contains(c) && plan.At(c) == null));
            var reached = new HashSet<Vector2Int>();
            var queue = new Queue<Vector2Int>();
            var icr = plan.BuildingRoot(BlueprintKind.ICR)?.GetComponentInChildren<BuildingEntrance>();
            if (icr != null)
            {
                // Starts one unit beyond half the ICR entrance's depth along its local -z, which
                // is the ground in front of the door.
                var start = island.CellAt(icr.transform.TransformPoint(new(0, 0, -icr.Depth / 2 - 1)));
                if (free.Contains(start)) { reached.Add(start); queue.Enqueue(start); }
            }
            // Breadth-first flood over four-neighbour steps through free cells.
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                foreach (var step in new[] { Vector2Int.left, Vector2Int.right, Vector2Int.up, Vector2Int.down })
                {
                    var next = current + step;
                    if (free.Contains(next) && reached.Add(next)) queue.Enqueue(next);
                }
            }
            // A side that faces a same-kind module is never free, so it drops out whenever some
            // reachable side exists. If none is reachable, every candidate is kept.
            var withPath = choices.Where(choice => reached.Contains(choice.Cell + choice.Direction)).ToList();
            if (withPath.Count > 0) choices = withPath;

            // When rebuilding over overlapping same-kind modules, an old door that matches a
            // candidate's cell and outward step is reused, so the entrance stays where it was.
            foreach (var old in plan.Structures.Where(r => r.Kind == kind && r.Modular && r.Cells.Overlaps(cells)))
                foreach (var gate in old.Root.GetComponentsInChildren<BuildingEntrance>(true))
                {
                    var cell = island.CellAt(gate.transform.position);
                    // Create's rotation makes -forward point out of the building; rounding turns
                    // it into a grid step such as (-1,0).
                    var outward = -gate.transform.forward;
                    var step = new Vector2Int(Mathf.RoundToInt(outward.x), Mathf.RoundToInt(outward.z));
                    foreach (var choice in choices)
                        if (choice.Cell == cell && choice.Direction == step) return choice;
                }
            return choices.Count > 0 ? choices[0] : fallback;
        }
        /// <summary>
        /// Cube part, passing true as BuildingArchitecture.Part's final argument.
        /// </summary>
        private static void Part(Transform root, string name, Vector3 p, Vector3 scale, Color color) =>
            BuildingArchitecture.Part(root, name, PrimitiveType.Cube, p, scale, color, true);
    }
}
