/*
 * Runs the island's survival simulation. Each frame it feeds building, tile and mass counts into
 * SurvivalModel and watches for resources running out. When the model's lift reserve goes negative
 * it sinks the island, and when the model reports death it stops the player. It also places two or
 * four lift balloon rigs on the island cells nearest fixed target cells, and moves them again
 * whenever the tile count changes. The rigs are hidden while the planner is open.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Callaro.Prototype
{
    public sealed class IslandSurvival : MonoBehaviour
    {
        PrototypeSession session; int missingSupplies;
        public SurvivalModel Model { get; private set; }
        readonly List<Transform> rigs=new List<Transform>();
        public IReadOnlyList<Vector2Int> SupportCells => supportCells;
        readonly List<Vector2Int> supportCells=new List<Vector2Int>();
        int rigTileCount=-1;

        public void Initialize(PrototypeSession owner)
        {
            session=owner;
            // The second argument to the model depends on whether the session uses the unified
            // scene.
            Model=new SurvivalModel(session.Economy,session.UnifiedScene ? 5400 : 900);
            int rigCount=session.UnifiedScene ? 4 : 2;
            for(int i=0;i<rigCount;i++)
            {
                var rig=new GameObject("Main lift rig "+(i+1)).transform; rig.SetParent(session.Island.transform,false);
                // A placeholder support cell is added for each rig, so supportCells has the same
                // indices as rigs before RefreshRigs fills them in.
                LiftEnvelope.Create(rig); rigs.Add(rig); supportCells.Add(default);
            }
            RefreshRigs();
        }


        void RefreshRigs()
        {
            rigTileCount=session.Island.TileCount;
            // Only the first rigs.Count targets are used, so two rigs take the first two.
            var targets=new[]{new Vector2Int(-2,-1),new Vector2Int(2,-1),new Vector2Int(-1,2),new Vector2Int(2,2)};
            var assigned=new HashSet<Vector2Int>();
            for(int i=0;i<rigs.Count;i++)
            {
                // Each rig takes the free cell nearest its target, with ties broken by x and then
                // y, so placement does not depend on dictionary order. For example, on a 3×3
                // island from -1 to 1, target (-2,-1) gets (-1,-1) and then (2,-1) gets (1,-1).
                var candidates=session.Island.Cells.Where(c=>!assigned.Contains(c)).OrderBy(c=>(c-targets[i]).sqrMagnitude).ThenBy(c=>c.x).ThenBy(c=>c.y).ToArray();
                // An island with no cells left puts the rig at (0,0).
                var support=candidates.Length==0 ? default : candidates[0]; assigned.Add(support); supportCells[i]=support;
                rigs[i].localPosition=new Vector3(support.x*IslandWorld.CellSize,0,support.y*IslandWorld.CellSize);
            }
        }
        void LateUpdate()
        {
            if(session==null) return;
            // Rigs are placed again only when the number of tiles changes.
            if(rigTileCount!=session.Island.TileCount) RefreshRigs();
            // Lift rigs are hidden while the planner view is active.
            foreach(var rig in rigs) rig.gameObject.SetActive(session.Planner==null || !session.Planner.Active);
        }
        public UtilityCounts Counts()
        {
            var construction=session.Construction;
            // Every six greenhouse modules count as one greenhouse. For example, 9 modules give
            // 1.5.
            float greenhouses=construction.ModuleCount(BlueprintKind.Greenhouse)/6f;
            return new UtilityCounts{Greenhouses=greenhouses,WaterProcessors=construction.Count(BlueprintKind.WaterProcessor),AirProcessors=construction.Count(BlueprintKind.AirProcessor),
                Boilers=construction.Count(BlueprintKind.Boiler),Balloons=construction.Count(BlueprintKind.LiftBalloon),Buildings=construction.BuildingCount,Tiles=session.Island.TileCount,
                ExtraMass=session.Expedition==null?0:
                    // Docked cargo, the expedition's equipment while docked, the salvage equipment and extra modular cells add mass.
                    session.Expedition.DockedCargoMass+(session.Expedition.Phase==ExpeditionPhase.Docked?session.Expedition.Equipment.Mass:0)+session.Trash.Equipment.Mass
                    +65*construction.Structures.Where(r=>r.Modular).Sum(r=>r.Cells.Count-1)};
        }
        void Update()
        {
            // The simulation does not run on a replica, before the session is ready, or while the
            // frontend is open outside a co-op connection.
            if(Model==null || !session.IsReady || session.IsReplica || (session.Frontend.IsOpen && !CoopRuntime.Connected)) return;
            Model.Step(Time.deltaTime,Counts());
            // Each bit marks an empty resource: 1 food, 2 water, 4 oxygen, 8 charcoal.
            int now = (session.Economy.Get(Resource.Food)<=0 ? 1 : 0) | (session.Economy.Get(Resource.Water)<=0 ? 2 : 0) |
                      (session.Economy.Get(Resource.Oxygen)<=0 ? 4 : 0) | (session.Economy.Get(Resource.Charcoal)<=0 ? 8 : 0);
            // Emergency supply calls only on the transition into deficiency.
            if((now&~missingSupplies)!=0) session.Trash?.SayResourcesLow();
            missingSupplies=now;
            if(Model.LiftReserve<0 && !Model.Dead)
            {
                // The island sinks at -reserve/1500 per second, capped at 0.35. For example, a
                // reserve of -300 sinks 0.2 per second, and any reserve of -525 or below hits the
                // cap.
                float down=Time.deltaTime*Mathf.Min(.35f,-Model.LiftReserve/1500f); session.Island.transform.position-=Vector3.up*down;
                // A player with controls enabled is moved down by the same amount so they stay on
                // the deck.
                if(session.Player.ControlsEnabled) session.Player.Teleport(session.Player.transform.position-Vector3.up*down);
            }
            if(Model.Dead)
            {
                // Once the model reports death, a remote expedition is recalled and the player is
                // stopped with the cursor freed.
                if(session.Expedition!=null && session.Expedition.Remote) session.Expedition.EmergencyReturn();
                session.Player.ControlsEnabled=false; session.Player.MenuOpen=true; Cursor.lockState=CursorLockMode.None;Cursor.visible=true;
            }
        }
    }
}
