using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Callaro.Prototype
{
    /// <summary>
    /// Splits the colony's mass among the lift rigs: every tile belongs to the nearest support cell
    /// (a Voronoi region), and each rig carries the mass standing on its region.
    /// </summary>
    public sealed class IslandLoadMap : MonoBehaviour
    {
        private static readonly Color[] tints = { new Color(.85f, .35f, .25f, .45f), new Color(.25f, .6f, .9f, .45f), new Color(.35f, .8f, .35f, .45f), new Color(.9f, .75f, .25f, .45f) };
        private PrototypeSession session; private GameObject root; private int revision = -1, tiles = -1;
        private readonly List<float> loads = new List<float>();
        public bool Visible { get; private set; }
        public float TotalMass { get; private set; }
        /// <summary>One load a rig, in the order of Survival.SupportCells.</summary>
        public IReadOnlyList<float> Loads => loads;

        public void Initialize(PrototypeSession owner) { session = owner; Rebuild(); }

        public void Toggle() { Visible = !Visible; Rebuild(); }

        public void Rebuild()
        {
            revision = session.Construction.LayoutRevision; tiles = session.Island.TileCount;
            UtilityCounts counts = session.Survival.Counts();
            float shared = 60 + session.Economy.Used * .15f + counts.ExtraMass;
            // The same rule as SurvivalModel's mass: 40 a tile, 65 a building, then the shared part.
            TotalMass = counts.Tiles * 40 + counts.Buildings * 65 + shared;
            IReadOnlyList<Vector2Int> supports = session.Survival.SupportCells;
            loads.Clear(); loads.AddRange(supports.Select(_ => 0f));
            var region = new Dictionary<Vector2Int, int>();
            foreach (Vector2Int cell in session.Island.Cells)
            {
                region[cell] = Nearest(cell, supports);
                // Each tile carries its own 40 and an even share of the base, stored and extra mass.
                loads[region[cell]] += 40 + shared / counts.Tiles;
            }
            // A building's 65 is split over its cells, each part on the rig of its cell.
            foreach (StructureRecord structure in session.Construction.Structures)
                foreach (Vector2Int cell in structure.Cells)
                    loads[Nearest(cell, supports)] += 65f / structure.Cells.Count;
            if (root != null) { root.SetActive(false); Destroy(root); root = null; }
            if (!Visible) return;
            root = new GameObject("Lift load map");
            root.transform.SetParent(session.Island.transform, false);
            foreach (KeyValuePair<Vector2Int, int> pair in region)
                PrototypeGeometry.Shape(root.transform, "Load region", PrimitiveType.Cube, new Vector3(pair.Key.x * IslandWorld.CellSize, 13.15f, pair.Key.y * IslandWorld.CellSize),
                    new Vector3(3.8f, .03f, 3.8f), tints[pair.Value % tints.Length], false);
            for (int i = 0; i < supports.Count; i++)
                PrototypeGeometry.Label(root.transform, GameText.T("Lift rig {0}: {1:0} kg", i + 1, loads[i]), new Vector3(supports[i].x * IslandWorld.CellSize, 13.6f, supports[i].y * IslandWorld.CellSize));
        }

        /// <summary>Ties go to the earlier support cell.</summary>
        private static int Nearest(Vector2Int cell, IReadOnlyList<Vector2Int> supports)
        {
            int best = 0;
            for (int i = 1; i < supports.Count; i++)
                if ((cell - supports[i]).sqrMagnitude < (cell - supports[best]).sqrMagnitude) best = i;
            return best;
        }

        private void LateUpdate()
        {
            if (Visible && (revision != session.Construction.LayoutRevision || tiles != session.Island.TileCount)) Rebuild();
        }

        private void OnDestroy() { if (root != null) Destroy(root); }
    }
}
