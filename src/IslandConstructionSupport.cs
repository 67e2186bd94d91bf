/*
 * Decides whether planned construction still leaves every building entrance walkable, keeps
 * perimeter railings and a per-cell placement overlay in step with the island layout, and tracks
 * stored resources. IslandAccess samples the island on a fine point grid with physics queries,
 * stamps planned building walls and door goals into a copy of that grid, then flood-fills from a
 * fixed point in front of the ICR building and checks that each goal point is reached. Its
 * snapshots and answers are cached against the construction layout revision, so callers must bump
 * that revision, or call Invalidate, whenever geometry changes. IslandBoundary and
 * IslandBuildOverlay poll the layout revision each frame and rebuild themselves, with the overlay
 * spreading its expensive per-cell checks over frames. IslandEconomy spends local stock first and
 * draws any shortfall from docked cargo through delegates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Callaro.Prototype
{
    public sealed class IslandAccess
    {
        /// <summary>
        /// The grid is Width by Width points Spacing apart, starting at -34.8 in island-local x and
        /// z, so the last point sits at -34.8 + 348 × 0.2 = 34.8; 349 × 349 = 121801 is the length
        /// of ground and clear.
        /// </summary>
        public const float Spacing=.2f,Clearance=.35f;const int Width=349;
        private readonly PrototypeSession session;
        private Vector2Int cachedCell;private BlueprintKind cachedKind;private string cachedReason;private bool cachedResult;
        /// <summary>
        /// ground marks points over an upward-facing island surface; clear additionally requires
        /// standing room free of island colliders.
        /// </summary>
        private readonly bool[] ground=new bool[121801],clear=new bool[121801];
        private readonly RaycastHit[] floorHits=new RaycastHit[16];private readonly Collider[] overlaps=new Collider[32];
        private readonly List<Vector3> doors=new List<Vector3>();
        /// <summary>
        /// Revision the ground and clear arrays were sampled at; -1 forces a new Snapshot.
        /// </summary>
        private int snapshotRevision=-1;
        private int cachedRevision=-1;
        public IslandAccess(PrototypeSession owner){session=owner;}
        private Vector3 Point(int index){return session.Island.transform.TransformPoint(new Vector3(-34.8f+index%Width*Spacing,.52f,-34.8f+index/Width*Spacing));}
        /// <summary>
        /// Rounds to the nearest grid point and returns -1 when that point falls off the grid,
        /// which Validate treats as an unreachable goal.
        /// </summary>
        private int Index(Vector3 point){Vector3 local=session.Island.transform.InverseTransformPoint(point);int x=Mathf.RoundToInt((local.x+34.8f)/Spacing),z=Mathf.RoundToInt((local.z+34.8f)/Spacing);return x>=0 && z>=0 && x<Width && z<Width?x+z*Width:-1;}
        private void Snapshot(int revision,WorkOrder extra=null)
        {
            // Project(extra) temporarily places the optional extra order in the scene for the
            // duration of the using block; SyncTransforms makes the physics queries below see it.
            using(session.Construction.Project(extra)){Physics.SyncTransforms();
            // Bounds start inverted and are widened around each island cell, 4 units on three
            // sides and 8 to the north; points outside them are skipped as neither ground nor
            // clear.
            doors.Clear();float west=34,south=34,east=-34,north=-34;
            foreach(Vector2Int cell in session.Island.Cells){west=Mathf.Min(west,cell.x*IslandWorld.CellSize-4);east=Mathf.Max(east,cell.x*IslandWorld.CellSize+4);south=Mathf.Min(south,cell.y*IslandWorld.CellSize-4);north=Mathf.Max(north,cell.y*IslandWorld.CellSize+8);}
            foreach(BuildingEntrance entrance in session.Island.GetComponentsInChildren<BuildingEntrance>())
            {AddDoor(doors,entrance.transform,entrance.Depth,false);if(entrance.RearOpening)AddDoor(doors,entrance.transform,entrance.Depth,true);}
            for(int n=0;n<clear.Length;n++)
            {float x=-34.8f+n%Width*Spacing,z=-34.8f+n/Width*Spacing;if(x<west||x>east||z<south||z>north){ground[n]=clear[n]=false;continue;}
                // A short downward sphere cast from 0.15 above the sample height finds the floor;
                // only island children whose hit normal is mostly upward (y above 0.8) count as
                // ground.
                Vector3 p=Point(n);ground[n]=false;int found=Physics.SphereCastNonAlloc(p+Vector3.up*.15f,.09f,Vector3.down,floorHits,.8f,~0,QueryTriggerInteraction.Ignore);
                for(int i=0;i<found;i++)if(floorHits[i].transform.IsChildOf(session.Island.transform)&&floorHits[i].normal.y>.8f){ground[n]=true;break;}
                clear[n]=ground[n];if(!ground[n])continue;
                // A capsule of radius Clearance standing up to 1.8 high tests headroom; a
                // completely full overlap buffer may have missed colliders, so the point is
                // treated as blocked.
                int count=Physics.OverlapCapsuleNonAlloc(p+Vector3.up*Clearance,p+Vector3.up*(1.8f-Clearance),Clearance,overlaps,~0,QueryTriggerInteraction.Ignore);if(count==overlaps.Length){clear[n]=false;continue;}
                for(int i=0;i<count;i++)if(overlaps[i].transform.IsChildOf(session.Island.transform)){clear[n]=false;break;}}
            snapshotRevision=revision;}
        }
        private static void AddDoor(List<Vector3> list,Transform root,float depth,bool rear)
        {float side=rear?1:-1;foreach(float across in new[]{-.7f,0,.7f})list.Add(root.TransformPoint(new Vector3(0,.52f,side*(depth/2+across))));}
        public bool Validate(Vector2Int cell,BlueprintKind kind,out string reason)
        {
            int revision=session.Construction.LayoutRevision;
            // The cached answer is reused only for the same cell, kind and layout revision.
            if(cachedRevision==revision && cachedCell==cell && cachedKind==kind){reason=cachedReason;return cachedResult;}
            bool modular=StructureRecord.IsModular(kind);
            // A modular kind changes real geometry, so the scene is resampled with the candidate
            // projected in; such a snapshot is discarded afterwards by resetting snapshotRevision.
            if(modular)Snapshot(revision,new WorkOrder(cell,kind,1));
            else if(snapshotRevision!=revision)Snapshot(revision);
            // Planned walls are stamped into a copy so the sampled clear array stays reusable for
            // later candidates.
            bool[] allowed=(bool[])clear.Clone();
            var goals=new List<Vector3>(doors);
            foreach(WorkOrder order in session.Construction.Orders)if(!order.Dismantle)Apply(allowed,goals,order.Cell,order.Kind);
            Apply(allowed,goals,cell,kind);
            // The flood starts from the grid point 2.8 units in front of the ICR building; if that
            // point is off the grid or blocked, nothing is reached and every goal fails.
            int start=Index(session.Construction.BuildingRoot(BlueprintKind.ICR).TransformPoint(new Vector3(0,.52f,-2.8f)));
            bool[] reached=Flood(allowed,Width,start);
            reason="";
            // An empty reason means success; the first unreachable goal stops the check.
            foreach(Vector3 goal in goals){int index=Index(goal);if(index<0||!reached[index]){reason=GameText.T("This plan blocks an entrance. Leave a walkable route.");break;}}
            cachedCell=cell;cachedKind=kind;cachedRevision=revision;cachedReason=reason;cachedResult=reason.Length==0;
            if(modular)snapshotRevision=-1;return cachedResult;
        }
        public void Invalidate(){snapshotRevision=cachedRevision=-1;}

        public bool ValidateProjection(WorkOrder extra,out string reason)
        {
            // The extra order is only projected into physics and is not stamped by Apply;
            // afterwards Invalidate drops the snapshot and cached answer because they include the
            // projection.
            Snapshot(session.Construction.LayoutRevision,extra);
            bool[] allowed=(bool[])clear.Clone();var goals=new List<Vector3>(doors);
            foreach(WorkOrder order in session.Construction.Orders)if(!order.Dismantle)Apply(allowed,goals,order.Cell,order.Kind);
            int start=Index(session.Construction.BuildingRoot(BlueprintKind.ICR).TransformPoint(new Vector3(0,.52f,-2.8f)));
            bool[] reached=Flood(allowed,Width,start);reason="";
            foreach(Vector3 goal in goals){int index=Index(goal);if(index<0||!reached[index]){reason=GameText.T("This plan blocks an entrance. Leave a walkable route.");break;}}
            Invalidate();return reason.Length==0;
        }
        private void Apply(bool[] allowed,List<Vector3> goals,Vector2Int cell,BlueprintKind kind)
        {
            // Ground layers, lift balloons and modular kinds add no walls and no doors here.
            if(kind<=BlueprintKind.Terrain||kind==BlueprintKind.LiftBalloon||StructureRecord.IsModular(kind))return;
            // Walls are inset 0.4 from the footprint; gap is the door opening in the front wall,
            // wider for a dock.
            Vector2Int size=BuildingArchitecture.Footprint(kind);float footprintWidth=size.x*IslandWorld.CellSize-.4f,depth=size.y*IslandWorld.CellSize-.4f;
            bool dock=kind==BlueprintKind.Dock;float gap=dock?4.2f:BuildingArchitecture.DoorWidth;
            Vector3 bottomCenter=BuildingArchitecture.Center(cell,size);
            // Storage is turned 90 degrees, so sample points are rotated into the building's frame
            // with inverseYaw before testing against its walls.
            Quaternion yaw=Quaternion.Euler(0,kind==BlueprintKind.Storage?90:0,0),inverseYaw=Quaternion.Inverse(yaw);
            // The scanned index range covers the footprint plus Clearance, clamped to the grid; a
            // dock extends 4.4 further north to cover its walkway.
            int western=Mathf.Clamp(Mathf.FloorToInt((bottomCenter.x-footprintWidth/2-Clearance+34.8f)/Spacing),0,Width-1),eastern=Mathf.Clamp(Mathf.CeilToInt((bottomCenter.x+footprintWidth/2+Clearance+34.8f)/Spacing),0,Width-1),southern=Mathf.Clamp(Mathf.FloorToInt((bottomCenter.z-depth/2-Clearance+34.8f)/Spacing),0,Width-1),northern=Mathf.Clamp(Mathf.CeilToInt((bottomCenter.z+depth/2+(dock?4.4f:Clearance)+34.8f)/Spacing),0,Width-1);
            for(int row=southern;row<=northern;row++)for(int column=western;column<=eastern;column++)
            {int index=column+row*Width;Vector3 bottom=new Vector3(-34.8f+column*Spacing,.52f,-34.8f+row*Spacing),local=inverseYaw*(bottom-bottomCenter);
                // For a dock, off-ground points in a strip under 0.85 from its axis and reaching
                // about 4.2 past its far edge are opened when the capsule finds no island
                // collider, giving the rear dock goals a walkable deck.
                if(dock && !ground[index]&&Mathf.Abs(local.x)<.85f&&local.z>=depth/2-Spacing&&local.z<=depth/2+4.2f-Clearance){Vector3 point=Point(index);int count=Physics.OverlapCapsuleNonAlloc(point+Vector3.up*Clearance,point+Vector3.up*(1.8f-Clearance),Clearance,overlaps,~0,QueryTriggerInteraction.Ignore);bool solid=count==overlaps.Length;for(int i=0;i<count;i++)solid|=overlaps[i].transform.IsChildOf(session.Island.transform);if(!solid)allowed[index]=true;}
                if(!allowed[index])continue;
                // Side walls run the full depth; the far wall at +depth/2 is left out for a dock
                // so its rear stays open.
                bool barrier=Box(local,-footprintWidth/2,0,.18f,depth)||Box(local,footprintWidth/2,0,.18f,depth)||!dock&&Box(local,0,depth/2,footprintWidth,.18f);
                // The front wall is split into two segments beside the gap, e.g. footprintWidth
                // 7.6 with a 4.2 gap gives segments centred at ±2.95, 1.7 wide, spanning 2.1 to
                // 3.8; small jamb pieces sit just outside each side of the opening.
                foreach(float side in new[]{-1f,1f})barrier|=Box(local,side*(footprintWidth+gap)/4,-depth/2,(footprintWidth-gap)/2,.18f)||Box(local,side*(gap/2+.04f),-depth/2-.08f,.12f,.25f);
                if(barrier)allowed[index]=false;}
            // Goals are three points in front of the door, and for a dock also three behind it,
            // mapped through the island transform so Index can convert them back.
            foreach(float side in dock?new[]{-1f,1f}:new[]{-1f})foreach(float across in new[]{-.7f,0,.7f})goals.Add(session.Island.transform.TransformPoint(bottomCenter+yaw*new Vector3(0,.52f,side*(depth/2+across))));
        }
        /// <summary>
        /// True when p lies within Clearance of the axis-aligned rectangle centred at (x, z); e.g.
        /// a point 0.3 beyond a wall's face is blocked, one 0.4 beyond is not.
        /// </summary>
        private static bool Box(Vector3 p,float x,float z,float width,float depth){float dx=Mathf.Max(Mathf.Abs(p.x-x)-width/2,0),dz=Mathf.Max(Mathf.Abs(p.z-z)-depth/2,0);return dx*dx+dz*dz<Clearance*Clearance;}
        /// <summary>
        /// Breadth-first flood over four neighbours; the column checks keep left and right steps
        /// from wrapping onto the adjacent row.
        /// </summary>
        public static bool[] Flood(bool[] allowed,int width,int start)
        {bool[] reached=new bool[allowed.Length];if(start<0||start>=allowed.Length||!allowed[start])return reached;var queue=new Queue<int>();reached[start]=true;queue.Enqueue(start);
            while(queue.Count>0){int at=queue.Dequeue(),column=at%width;
                if(column>0)Visit(at-1,allowed,reached,queue);if(column<width-1)Visit(at+1,allowed,reached,queue);if(at>=width)Visit(at-width,allowed,reached,queue);if(at+width<allowed.Length)Visit(at+width,allowed,reached,queue);}return reached;}
        private static void Visit(int at,bool[] allowed,bool[] reached,Queue<int> queue){if(allowed[at]&&!reached[at]){reached[at]=true;queue.Enqueue(at);}}
    }

    public sealed class IslandBoundary:MonoBehaviour
    {
        private PrototypeSession session;GameObject rails;
        public int EdgeCount{get;private set;}
        public void Initialize(PrototypeSession owner){session=owner;Rebuild();}
        public void Rebuild()
        {
            // The old railings are deactivated before Destroy because Destroy takes effect only at
            // the end of the frame.
            if(rails!=null){rails.SetActive(false);Destroy(rails);} rails=new GameObject("Perimeter railings");rails.transform.SetParent(session.Island.transform,false);EdgeCount=0;
            foreach(Vector2Int cell in session.Island.Cells)foreach(Vector2Int side in new[]{Vector2Int.left,Vector2Int.right,Vector2Int.up,Vector2Int.down})
            {
                // No railing where a neighbouring tile continues the island or where a dock opens
                // northward off its own cells.
                if(session.Island.HasTile(cell+side)||DockExit(cell,side))continue;
                // Each edge sits 1.96 from the cell centre toward the open side and is turned 90
                // degrees for east and west sides so its bars run along the edge.
                Transform edge=new GameObject("Boundary edge").transform;edge.SetParent(rails.transform,false);edge.localPosition=new Vector3(cell.x*IslandWorld.CellSize+side.x*1.96f,0,cell.y*IslandWorld.CellSize+side.y*1.96f);edge.localRotation=Quaternion.Euler(0f,side.x!=0?90:0,0);
                foreach(float x in new[]{-1.8f,1.8f})PrototypeGeometry.Shape(edge,"Railing post",PrimitiveType.Cube,new Vector3(x,.8f,0),new Vector3(.1f,1.25f,.1f),PrototypeGeometry.Metal,true);
                foreach(float y in new[]{.65f,1.35f})PrototypeGeometry.Shape(edge,"Railing bar",PrimitiveType.Cube,new Vector3(0,y,0),new Vector3(3.7f,.1f,.1f),PrototypeGeometry.Brass,true);
                EdgeCount++;
            }
            // Recording the revision stops LateUpdate from rebuilding again, and access geometry
            // is invalidated after the railings change.
            revision=session.Construction.LayoutRevision;session.Construction.InvalidateAccessGeometry();
        }
        /// <summary>
        /// A dock exit is only the up side of a cell whose dock record does not also cover the cell
        /// above it.
        /// </summary>
        private bool DockExit(Vector2Int cell,Vector2Int direction){if(direction!=Vector2Int.up)return false;StructureRecord record=session.Construction.At(cell);return record!=null&&record.Kind==BlueprintKind.Dock&&!record.Cells.Contains(cell+Vector2Int.up);}
        private int revision=-1;
        private void LateUpdate(){if(session!=null&&session.IsReady&&revision!=session.Construction.LayoutRevision)Rebuild();}
    }

    public sealed class IslandBuildOverlay:MonoBehaviour
    {
        /// <summary>
        /// revision, accessRevision, kind and budget hold the inputs of the last Rebuild; Update
        /// rebuilds when any of them differs.
        /// </summary>
        private PrototypeSession session;GameObject root;Mesh mesh;int revision=-1,budget=-1,accessRevision=-1;BlueprintKind kind;
        /// <summary>
        /// 17 × 17 cells from −8 to 8 with four vertices each gives 1156 colours, one per vertex.
        /// </summary>
        private readonly Queue<Vector2Int> pending=new Queue<Vector2Int>();private readonly Dictionary<Vector2Int,int> states=new Dictionary<Vector2Int,int>();private readonly Color[] colors=new Color[1156];
        public int PendingCount{get{return pending.Count;}}
        public bool IsAllowed(Vector2Int cell){int value;return states.TryGetValue(cell,out value)&&value==1;}
        public void Initialize(PrototypeSession owner)
        {
            session=owner;root=new GameObject("Construction availability overlay");root.transform.SetParent(session.Island.transform,false);mesh=new Mesh{name="Construction anchor validity"};root.AddComponent<MeshFilter>().sharedMesh=mesh;root.AddComponent<MeshRenderer>().sharedMaterial=Resources.Load<Material>("CallaroGrid");
            var vertices=new List<Vector3>();var triangles=new List<int>();
            // Vertices are added row by row, y outer and x inner, matching the offset formula in
            // Tint.
            for(int cellY=-8;cellY<=8;cellY++)for(int cellX=-8;cellX<=8;cellX++){int offset=vertices.Count;vertices.Add(new Vector3(cellX*IslandWorld.CellSize-1.94f,12.94f,cellY*IslandWorld.CellSize-1.94f));vertices.Add(new Vector3(cellX*IslandWorld.CellSize-1.94f,12.94f,cellY*IslandWorld.CellSize+1.94f));vertices.Add(new Vector3(cellX*IslandWorld.CellSize+1.94f,12.94f,cellY*IslandWorld.CellSize+1.94f));vertices.Add(new Vector3(cellX*IslandWorld.CellSize+1.94f,12.94f,cellY*IslandWorld.CellSize-1.94f));triangles.AddRange(new[]{offset,offset+1,offset+2,offset,offset+2,offset+3});}
            mesh.SetVertices(vertices);mesh.SetTriangles(triangles,0);root.SetActive(false);
        }
        public void Rebuild()
        {
            // budget is how many of the selected kind the available metal pays for, with cost
            // floored at 1 to avoid dividing by zero.
            kind=session.Construction.SelectedKind;revision=session.Construction.LayoutRevision;accessRevision=session.Construction.AccessRevision;budget=(int)(session.Economy.Available(Resource.Metal)/Mathf.Max(1,IslandConstruction.Cost(kind)));pending.Clear();states.Clear();
            for(int y=-8;y<=8;y++)for(int x=-8;x<=8;x++)
            {Vector2Int cell=new Vector2Int(x,y);string message;bool possible=session.Construction.CanPlanSite(cell,kind,false,out message);
                // States: 1 allowed, 0 pending, -1 refused. Kinds above Terrain pass only a cheap check
                // here and are queued for the full check.
                if(possible&&kind>BlueprintKind.Terrain){states[cell]=0;pending.Enqueue(cell);}
                else states[cell]=possible?1:-1;Tint(cell);}
            mesh.colors=colors;
        }
        private void Tint(Vector2Int cell)
        {int state=states[cell],offset=((cell.y+8)*17+(cell.x+8))*4;Color color=state==1?new Color(.12f,.8f,.36f,.50f):state==0?new Color(.8f,.65f,.22f,.4f):new Color(.8f,.12f,.1f,session.Island.HasTile(cell)?.38f:.13f);for(int i=0;i<4;i++)colors[offset+i]=color;}
        public bool ProcessOne()
        {if(pending.Count==0)return false;Vector2Int cell=pending.Dequeue();string message;states[cell]=session.Construction.CanPlan(cell,kind,out message)?1:-1;Tint(cell);mesh.colors=colors;return true;}
        private void Update()
        {bool active=session.Planner.Active&&session.Construction.BuildTool;root.SetActive(active);if(!active)return;int affordable=(int)(session.Economy.Available(Resource.Metal)/Mathf.Max(1,IslandConstruction.Cost(session.Construction.SelectedKind)));if(revision!=session.Construction.LayoutRevision||accessRevision!=session.Construction.AccessRevision||kind!=session.Construction.SelectedKind||budget!=affordable)Rebuild();ProcessOne();}
        private void OnDestroy(){if(mesh!=null)Destroy(mesh);}
    }
    public sealed class WorkOrder
    {
        public Vector2Int Cell{get;}public BlueprintKind Kind{get;}public int Priority{get;}
        public float Progress{get;internal set;}
        /// <summary>
        /// Dismantle orders are skipped by IslandAccess; Target and Salvage are set from within the
        /// assembly.
        /// </summary>
        public bool Dismantle{get;internal set;}public StructureRecord Target{get;internal set;}public int Salvage{get;internal set;}
        /// <summary>
        /// A frame takes 4, other kinds 3, multiplied by reserved cells (at least 1) unless dismantling;
        /// e.g. a foundation with 3 cells takes 9.
        /// </summary>
        public float Duration{get{return(Kind==BlueprintKind.Frame?4:3)*(Dismantle?1:Mathf.Max(1,Reserved.Count));}}
        public GameObject Ghost{get;internal set;}
        /// <summary>
        /// Reserved cells scale Duration unless the order is a dismantle.
        /// </summary>
        public readonly List<Vector2Int> Reserved=new List<Vector2Int>();
        public WorkOrder(Vector2Int cell,BlueprintKind kind,int priority){Cell=cell;Kind=kind;Priority=priority;}
    }
    public sealed class IslandEconomy
    {
        public Func<Resource,float> DockedCargo;public Func<Resource,float,bool> SpendDockedCargo;
        /// <summary>
        /// Docked cargo counts toward availability only when a DockedCargo delegate is set.
        /// </summary>
        public float Available(Resource resource){return Get(resource)+(DockedCargo==null?0:DockedCargo(resource));}
        public bool SpendConstruction(Resource resource,float amount)
        {
            // A 0.0001 tolerance absorbs float rounding when the request equals what is available.
            if(amount<0||float.IsNaN(amount)||float.IsInfinity(amount)||Available(resource)+.0001f<amount)return false;
            // Local stock is used first and only the shortfall is taken from docked cargo, e.g. 30
            // local for a 50 request spends 20 docked then 30 local; a failed docked spend returns
            // false before local stock is touched.
            float local=Math.Min(Get(resource),amount),docked=amount-local;
            if(docked>0&&(SpendDockedCargo==null||!SpendDockedCargo(resource,docked)))return false;
            return Spend(resource,local);
        }
        private readonly Dictionary<Resource,float> amounts=new Dictionary<Resource,float>();
        public float Capacity{get;set;}=400f;public float Used{get{float total=0;foreach(float value in amounts.Values)total+=value;return total;}}
        /// <summary>
        /// Used can exceed Capacity because Refund and Restore bypass the capacity limit; this is
        /// the excess.
        /// </summary>
        public float DockOverflow{get{return Math.Max(0,Used-Capacity);}}
        public float Get(Resource resource){float value;return amounts.TryGetValue(resource,out value)?value:0;}
        /// <summary>
        /// The result is clamped at zero since the tolerance can admit a request slightly above the
        /// stock.
        /// </summary>
        public bool Spend(Resource resource,float amount){if(amount<0||float.IsNaN(amount)||float.IsInfinity(amount)||Get(resource)+.0001f<amount)return false;amounts[resource]=Math.Max(0,Get(resource)-amount);return true;}
        /// <summary>
        /// Stores only what fits under Capacity and returns that amount, so callers must handle the
        /// remainder.
        /// </summary>
        public float Add(Resource resource,float amount){if(amount<=0||float.IsNaN(amount)||float.IsInfinity(amount))return 0;float stored=Math.Min(amount,Math.Max(0,Capacity-Used));amounts[resource]=Get(resource)+stored;return stored;}
        public void Refund(Resource resource,float amount){if(amount>0&&!float.IsNaN(amount)&&!float.IsInfinity(amount))amounts[resource]=Get(resource)+amount;}
        /// <summary>
        /// Values are read by each resource's numeric enum value; resources beyond the array length
        /// start at zero.
        /// </summary>
        public void Restore(float capacity,float[] resources){Capacity=capacity;amounts.Clear();foreach(Resource resource in Enum.GetValues(typeof(Resource)))amounts[resource]=(int)resource<resources.Length?resources[(int)resource]:0;}
        /// <summary>
        /// Starting stock totals 227, within the default capacity of 400, so each Add stores the
        /// full amount.
        /// </summary>
        public IslandEconomy(){Add(Resource.Metal,120);Add(Resource.CharredWood,25);Add(Resource.Charcoal,12);Add(Resource.Food,20);Add(Resource.Water,25);Add(Resource.Oxygen,25);}
    }
}
