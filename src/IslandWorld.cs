/*
 * Keeps the island's deck as a dictionary from grid cell to a tile GameObject placed at cell times
 * CellSize in the island's local space. Tiles are added by Initialize or AddTile and taken away by
 * RemoveTile. CanExpand allows growth only next to an existing tile, within ±8 cells. CellAt and
 * CellCenter convert between world positions and cells.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Callaro.Prototype
{
    using static PrototypeGeometry;

    /// <summary>Grid of deck tiles that the island grows from.</summary>
    public sealed class IslandWorld : MonoBehaviour
    {
        public const float CellSize=4;
        readonly Dictionary<Vector2Int,GameObject> tiles=new Dictionary<Vector2Int,GameObject>();
        public int TileCount => tiles.Count;
        public IEnumerable<Vector2Int> Cells => tiles.Keys;
        /// <summary>
        /// The surface cube is 0.36 tall and centered on the tile, so its top is 0.18 above the
        /// island origin.
        /// </summary>
        public float DeckHeight => transform.position.y+.18f;
        public Transform Structures { get; private set; }

        public void Initialize(int radius=1)
        {
            Structures=new GameObject("Structures").transform; Structures.SetParent(transform,false);
            // The default radius of 1 gives a 3×3 block of 9 tiles.
            for(int x=-radius;x<=radius;x++) for(int z=-radius;z<=radius;z++) AddTile(new Vector2Int(x,z));
        }
        public bool HasTile(Vector2Int cell) => tiles.ContainsKey(cell);
        public GameObject TileObject(Vector2Int cell) => tiles.TryGetValue(cell,out var tile) ? tile : null;
        public void RemoveTile(Vector2Int cell)
        {
            if(!tiles.TryGetValue(cell,out var tile)) return;
            // The tile is hidden at once because Destroy only takes effect at the end of the
            // frame.
            tiles.Remove(cell); tile.SetActive(false); Destroy(tile);
        }
        /// <summary>
        /// Returns the largest x in the row when side is positive, and the smallest otherwise. For
        /// example, a row covering -1 to 2 gives 2 for side 1. A row with no tiles gives side*4.
        /// </summary>
        public int SideColumn(int row,int side)
        {
            int best=side>0 ? int.MinValue : int.MaxValue;
            foreach(var cell in tiles.Keys) if(cell.y==row) best=side>0?Mathf.Max(best,cell.x):Mathf.Min(best,cell.x);
            return best==int.MinValue || best==int.MaxValue ? side*4 : best;
        }
        public Vector3 CellCenter(Vector2Int cell) => transform.TransformPoint(new Vector3(cell.x*CellSize,0,cell.y*CellSize));
        /// <summary>
        /// Rounding picks the nearest cell center. For example, a local x of 5.9 gives 5.9/4=1.475,
        /// which is cell 1.
        /// </summary>
        public Vector2Int CellAt(Vector3 world) { var p=transform.InverseTransformPoint(world); return new Vector2Int(Mathf.RoundToInt(p.x/CellSize),Mathf.RoundToInt(p.z/CellSize)); }
        public bool CanExpand(Vector2Int cell)
        {
            // The ±8 limit matches the planner grid, whose outer lines at ±34 are the edges of
            // cells -8 and 8.
            if(HasTile(cell) || Mathf.Abs(cell.x)>8 || Mathf.Abs(cell.y)>8) return false;
            return HasTile(cell+Vector2Int.left)||HasTile(cell+Vector2Int.right)||HasTile(cell+Vector2Int.up)||HasTile(cell+Vector2Int.down);
        }
        public void AddSurface(Vector2Int cell)
        {
            // Calling this again does nothing, because the "Surface" child is looked for first.
            if(!tiles.TryGetValue(cell,out var tile) || tile.transform.Find("Surface")!=null) return;
            // A 3.94 width leaves a 0.06 seam between neighbouring surfaces.
            Shape(tile.transform,"Surface",PrimitiveType.Cube,Vector3.zero,new Vector3(3.94f,.36f,3.94f),Deck,true);
        }
        public void AddTile(Vector2Int cell,bool surface=true)
        {
            if(HasTile(cell)) return;
            var tile=new GameObject("Frame "+cell); tile.transform.SetParent(transform,false); tile.transform.localPosition=new Vector3(cell.x*CellSize,0,cell.y*CellSize); tiles.Add(cell,tile);
            if(surface) AddSurface(cell);
            // Beams at ±1.8 frame each tile on all four sides, with cross beams along x and frame
            // beams along z.
            foreach(float offset in new[]{-1.8f,1.8f})
            {
                Shape(tile.transform,"Frame beam",PrimitiveType.Cube,new Vector3(offset,-.5f,0),new Vector3(.18f,.65f,CellSize),Metal,true);
                Shape(tile.transform,"Cross beam",PrimitiveType.Cube,new Vector3(0,-.5f,offset),new Vector3(CellSize,.65f,.18f),Metal,true);
            }
            // A brass conduit runs below the deck of every tile.
            Shape(tile.transform,"Utility conduit",PrimitiveType.Cylinder,new Vector3(0,-.6f,0),new Vector3(.13f,1.8f,.13f),Brass,false).transform.localRotation=Quaternion.Euler(90,0,0);
        }
    }
}
