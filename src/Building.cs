/*
 * Builds the 3D building for each blueprint kind out of primitive shapes, and produces the status
 * text shown when a building is inspected. Create sizes and places a root object from the kind's
 * footprint, calls Shell for the common room (floor, walls, entrance, roof, light), and then adds
 * a kind-specific interior. Every shape goes through Part, which switches translucent colours to
 * alpha blending. Shell attaches a BuildingEntrance holding the room's width and depth, so Inside
 * can later return a point just inside the front or rear opening. Describe reads the session's
 * economy, survival model, expedition, T.R.A.S.H. and construction orders to build one multi-line
 * report.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Callaro.Prototype
{
    public static class BuildingArchitecture
    {
        /// <summary>
        /// Equals the top face of the interior floor cube, which is centred at .36 with height .2,
        /// so .36 + .1 = .46. Walls, jambs and lintel are all stacked from this height.
        /// </summary>
        public const float FloorTop = .46f;
        public const float DoorHeight = 2.6f;
        public const float DoorWidth = 2.4f;

        /// <summary>
        /// Size in grid cells (x by y) that a blueprint kind occupies. LiftBalloon and any kind not
        /// listed fall to the default of one cell.
        /// </summary>
        public static Vector2Int Footprint(BlueprintKind kind)
        {
            switch (kind)
            {
                case BlueprintKind.Residential:
                case BlueprintKind.Garage:
                case BlueprintKind.Dock:
                case BlueprintKind.ICR: return new Vector2Int(2, 2);
                case BlueprintKind.Storage:
                case BlueprintKind.Greenhouse: return Vector2Int.one;
                case BlueprintKind.WaterProcessor:
                case BlueprintKind.AirProcessor:
                case BlueprintKind.Boiler: return new Vector2Int(1, 2);
                default: return Vector2Int.one;
            }
        }
        /// <summary>
        /// Puts the root at the middle of the covered cells rather than on the anchor cell.
        /// Example: anchor (3,5) with size (2,2) gives x = 3.5 and z = 5.5 cells, each multiplied
        /// by CellSize; a 1x1 footprint stays on the anchor itself.
        /// </summary>
        public static Vector3 Center(Vector2Int anchor, Vector2Int size) =>
            new Vector3((anchor.x + (size.x - 1) * .5f) * IslandWorld.CellSize, 0f,
                        (anchor.y + (size.y - 1) * .5f) * IslandWorld.CellSize);

        public static GameObject Create(Transform parent, BlueprintKind kind, Vector2Int anchor)
        {
            var size = Footprint(kind);
            var root = new GameObject(kind.ToString());
            root.transform.SetParent(parent, false);
            root.transform.localPosition = Center(anchor, size);
            // The .4 inset keeps the walls of buildings in neighbouring cells from touching. A
            // 2-cell side becomes 2 * CellSize - .4.
            float width = size.x * IslandWorld.CellSize - .4f;
            float depth = size.y * IslandWorld.CellSize - .4f;
            // LiftBalloon returns before Shell runs, so it gets no room, no label and no
            // BuildingEntrance component.
            if (kind == BlueprintKind.LiftBalloon)
            {
                LiftEnvelope.Create(root.transform);
                return root;
            }
            bool glass = kind == BlueprintKind.Greenhouse;
            bool hangar = kind == BlueprintKind.Dock;
            Shell(root.transform, width, depth, glass, hangar);
            // The rotation is applied after the shell is built, so the entrance, built on local
            // -Z, ends up facing world -X.
            if (kind == BlueprintKind.Storage) root.transform.localRotation = Quaternion.Euler(0, 90, 0);
            switch (kind)
            {
                case BlueprintKind.ICR: ControlRoom(root.transform, depth); break;
                case BlueprintKind.Greenhouse: Greenhouse(root.transform); break;
                case BlueprintKind.Residential: Housing(root.transform); break;
                case BlueprintKind.Storage: Storage(root.transform); break;
                case BlueprintKind.Garage: Garage(root.transform); break;
                case BlueprintKind.Boiler: Boiler(root.transform, depth); break;
                case BlueprintKind.WaterProcessor: Processor(root.transform, depth, new Color(.20f,.49f,.65f)); break;
                case BlueprintKind.AirProcessor: Processor(root.transform, depth, PrototypeGeometry.Teal); break;
                case BlueprintKind.Dock:
                    // The gangway sits beyond depth/2 on +Z, which is the rear side that Shell
                    // leaves open for a hangar.
                    Part(root.transform, "Boarding gangway", PrimitiveType.Cube, new Vector3(0f,.34f,depth/2+2f), new Vector3(DoorWidth,.22f,4.4f), PrototypeGeometry.Deck);
                    break;
            }
            // The sign is placed .14 in front of the entrance wall (at -depth/2), so it is not
            // hidden inside the wall.
            PrototypeGeometry.Label(root.transform, DisplayName(kind), new Vector3(0,3.6f,-depth/2-.14f));
            return root;
        }
        /// <summary>
        /// Unlisted kinds show the enum name in upper case, e.g. Boiler gives "BOILER".
        /// </summary>
        public static string DisplayName(BlueprintKind kind)
        {
            switch (kind)
            {
                case BlueprintKind.ICR: return "ISLAND CONTROL ROOM";
                case BlueprintKind.Greenhouse: return "GREENHOUSE";
                case BlueprintKind.Residential: return "HABITAT";
                case BlueprintKind.Storage: return "STORAGE / LOGISTICS";
                case BlueprintKind.Garage: return "GARAGE / AUTOMATONS";
                case BlueprintKind.Dock: return "EXPEDITION DOCK";
                case BlueprintKind.WaterProcessor: return "WATER";
                case BlueprintKind.AirProcessor: return "AIR";
                default: return kind.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Builds the room with its entrance on local -Z. With hangar set, the opening and the
        /// walls are taller and the back wall is left out. Each call adds another BuildingEntrance
        /// to the root.
        /// </summary>
        public static void Shell(Transform root, float width, float depth, bool glass = false, bool hangar = false)
        {
            var entrance = root.gameObject.AddComponent<BuildingEntrance>();
            entrance.Width = width; entrance.Depth = depth; entrance.RearOpening = hangar;
            var wall = glass ? new Color(.35f,.68f,.64f,.25f) : new Color(.24f,.31f,.32f);
            float opening = hangar ? 4.2f : DoorWidth;
            float wallHeight = hangar ? 4.2f : 3.2f;
            Part(root, "Walkable interior floor", PrimitiveType.Cube, new Vector3(0,.36f,0), new Vector3(width,.2f,depth), PrototypeGeometry.Deck);
            foreach (float side in new[] {-1f,1f})
            {
                // Each entrance-wall segment is (width-opening)/2 wide and centred at
                // side*(width+opening)/4, so it runs from the door edge to the corner. Example:
                // width 8 and opening 2.4 give 2.8-wide segments centred at ±2.6, covering 1.2 to
                // 4.0.
                Part(root, "Entrance wall", PrimitiveType.Cube, new Vector3(side*(width+opening)/4,FloorTop+wallHeight/2,-depth/2), new Vector3((width-opening)/2,wallHeight,.18f), wall);
                Part(root, "Side wall", PrimitiveType.Cube, new Vector3(side*width/2,FloorTop+wallHeight/2,0), new Vector3(.18f,wallHeight,depth), wall);
                // The jambs are centred at 1.76 and 2.6 tall, so they span 0.46 to 3.06, which is
                // FloorTop to FloorTop+DoorHeight. They sit .04 outside the opening and .08 in
                // front of the wall.
                Part(root, "Entrance jamb", PrimitiveType.Cube, new Vector3(side*(opening/2+.04f),1.76f,-depth/2-.08f), new Vector3(.12f,DoorHeight,.25f), PrototypeGeometry.Brass);
            }
            // Fills the wall above the door, from 3.06 up to FloorTop+wallHeight. A normal wall
            // gives a .6-tall lintel ending at 3.66; a hangar gives a 1.6-tall lintel ending at
            // 4.66.
            Part(root, "Entrance lintel", PrimitiveType.Cube, new Vector3(0,3.06f+(wallHeight-DoorHeight)/2,-depth/2), new Vector3(opening,wallHeight-DoorHeight,.18f), wall);
            // Leaving out the back wall matches the RearOpening flag set above, which lets
            // Inside(true) be used for hangars.
            if (!hangar) Part(root, "Back wall", PrimitiveType.Cube, new Vector3(0,FloorTop+wallHeight/2,depth/2), new Vector3(width,wallHeight,.18f), wall);
            // The roof overhangs the walls by .15 on every side. A greenhouse reuses the
            // translucent wall colour, so its roof is glass too.
            Part(root, "Roof", PrimitiveType.Cube, new Vector3(0,FloorTop+wallHeight+.1f,0), new Vector3(width+.3f,.2f,depth+.3f), glass?wall:PrototypeGeometry.Metal);
            foreach (float side in new[] {-1f,1f})
                Part(root, "Roof rim", PrimitiveType.Cube, new Vector3(side*width/2,FloorTop+wallHeight+.24f,0), new Vector3(.14f,.12f,depth), PrototypeGeometry.Brass);
            Part(root, "Entrance threshold", PrimitiveType.Cube, new Vector3(0,.28f,-depth/2-.3f), new Vector3(opening,.18f,.8f), PrototypeGeometry.Metal);
            Part(root, "Threshold step", PrimitiveType.Cube, new Vector3(0,.22f,-depth/2-.65f), new Vector3(opening,.08f,.5f), PrototypeGeometry.Deck);
            var light = new GameObject("Interior lighting").AddComponent<Light>();
            light.transform.SetParent(root, false);
            light.transform.localPosition = new Vector3(0, 3f, 0);
            light.type = LightType.Point;
            light.color = glass ? new Color(.80f,1f,.85f) : new Color(1f,.86f,.65f);
            // The light's range follows the larger room dimension, so bigger footprints stay lit
            // edge to edge.
            light.range = Mathf.Max(width, depth); light.intensity = 1.3f;
            if (glass)
            {
                // Adds six mullions: at z = -depth/3, 0 and depth/3 on both side walls.
                for (int z=-1;z<=1;z++) foreach (float side in new[] {-1f,1f})
                        Part(root,"Greenhouse mullion",PrimitiveType.Cube,new Vector3(side*width/2,2.1f,z*depth/3),new Vector3(.12f,3.3f,.12f),PrototypeGeometry.Metal);
            }
        }
        /// <summary>
        /// The planning console gets IcrTerminal. MissionTerminal goes on both the mission console
        /// and its display, so either object carries the component. The "F :" labels sit next to
        /// these objects.
        /// </summary>
        static void ControlRoom(Transform root, float depth)
        {
            var board = Part(root, "Planning console", PrimitiveType.Cube, new Vector3(0,1f,depth/2-1.1f), new Vector3(4f,1f,1.1f), PrototypeGeometry.Metal);
            board.AddComponent<IcrTerminal>();
            for (int i=-1;i<=1;i++)
            {
                Part(root, "Control screen", PrimitiveType.Cube, new Vector3(i*1.2f,1.8f,depth/2-1.65f), new Vector3(1,.75f,.1f), PrototypeGeometry.Teal);
                Part(root, "Console keys", PrimitiveType.Cube, new Vector3(i*1.2f,1.54f,depth/2-1.6f), new Vector3(1,.07f,.45f), PrototypeGeometry.Brass);
            }
            Part(root, "Wall systems cabinet", PrimitiveType.Cube, new Vector3(-2.7f,1.4f,1.5f), new Vector3(.6f,1.9f,1.6f), PrototypeGeometry.Metal);
            PrototypeGeometry.Label(root, "F : ISLAND PLANNING", new Vector3(0, 2.8f, depth/2-1.7f));
            var missions = Part(root, "Automaton mission console", PrimitiveType.Cube, new Vector3(2.8f,1.2f,.2f), new Vector3(.7f,1.5f,2.1f), PrototypeGeometry.Metal);
            missions.AddComponent<MissionTerminal>();
            var display = Part(root, "Mission display", PrimitiveType.Cube, new Vector3(2.4f,1.9f,.2f), new Vector3(.12f,.8f,1.6f), PrototypeGeometry.Teal);
            display.AddComponent<MissionTerminal>();
            PrototypeGeometry.Label(root, "F : AUTOMATON MISSIONS", new Vector3(2.2f,2.25f,.2f));
        }
        /// <summary>
        /// Lays out six raised beds (two rows of three), each with soil and three foliage spheres.
        /// The spheres are created without collision.
        /// </summary>
        static void Greenhouse(Transform root)
        {
            foreach (float x in new[] {-2.2f,2.2f}) foreach (float z in new[] {-3.4f,0f,3.4f})
            {
                Part(root,"Raised growing bed",PrimitiveType.Cube,new Vector3(x,.72f,z),new Vector3(1.6f,.55f,2.6f),PrototypeGeometry.Metal);
                Part(root,"Living topsoil",PrimitiveType.Cube,new Vector3(x,1.0f,z),new Vector3(1.45f,.1f,2.45f),new Color(.20f,.16f,.11f));
                for (int j=0;j<3;j++) Part(root,"Crop foliage",PrimitiveType.Sphere,new Vector3(x,1.28f,z-.8f+j*.8f),new Vector3(.65f,.45f,.7f),new Color(.18f,.49f,.24f),false);
            }
            Part(root,"Irrigation reservoir",PrimitiveType.Cylinder,new Vector3(2.8f,1,4.7f),new Vector3(.75f,.5f,.75f),PrototypeGeometry.Teal);
        }
        static void Housing(Transform root)
        {
            foreach (float x in new[] {-2.1f,2.1f})
            {
                Part(root,"Bed frame",PrimitiveType.Cube,new Vector3(x,.65f,1.2f),new Vector3(1.1f,.4f,2.1f),PrototypeGeometry.Metal);
                Part(root,"Mattress",PrimitiveType.Cube,new Vector3(x,.94f,1.2f),new Vector3(1.05f,.22f,2f),new Color(.66f,.65f,.53f));
                Part(root,"Personal locker",PrimitiveType.Cube,new Vector3(x,1.45f,-1.8f),new Vector3(.7f,2,.7f),PrototypeGeometry.Brass);
            }
        }
        /// <summary>
        /// Six crates: two rows along x, three positions along z at -2.1, 0 and 2.1.
        /// </summary>
        static void Storage(Transform root)
        {
            foreach (float x in new[] {-2.4f,2.4f}) for (int z=-1;z<=1;z++)
                Part(root,"Cargo crate",PrimitiveType.Cube,new Vector3(x,1,z*2.1f),new Vector3(1.3f,1.1f,1.5f),PrototypeGeometry.Brass);
        }
        static void Garage(Transform root)
        {
            Part(root,"Repair workbench",PrimitiveType.Cube,new Vector3(-2.6f,.95f,0),new Vector3(1f,1f,3.5f),PrototypeGeometry.Metal);
            Part(root,"Spare parts shelf",PrimitiveType.Cube,new Vector3(2.7f,1.5f,1.1f),new Vector3(.6f,2,2.2f),PrototypeGeometry.Brass);
            Part(root,"Automaton service cradle",PrimitiveType.Cube,new Vector3(0,.62f,1.7f),new Vector3(1.1f,.3f,2f),PrototypeGeometry.Teal);
        }
        static void Boiler(Transform root,float depth)
        {
            Part(root,"Pressure vessel",PrimitiveType.Cylinder,new Vector3(0,1.45f,depth/2-1.6f),new Vector3(1.5f,1f,1.5f),PrototypeGeometry.Brass);
            Part(root,"Charcoal hopper",PrimitiveType.Cube,new Vector3(-.95f,1f,.3f),new Vector3(.75f,1f,1.2f),PrototypeGeometry.Metal);
            // The stack is centred at 4.8, above the 3.66 roof line, and has no collider.
            Part(root,"Steam stack",PrimitiveType.Cylinder,new Vector3(0,4.8f,depth/2-1.6f),new Vector3(.35f,1.4f,.35f),PrototypeGeometry.Metal,false);
        }
        static void Processor(Transform root,float depth,Color color)
        {
            // Two tanks in the given colour, at z 0 and 2.1.
            foreach (float z in new[] {0f,2.1f})
                Part(root,"Processing tank",PrimitiveType.Cylinder,new Vector3(.9f,1.4f,z),new Vector3(.8f,.9f,.8f),color);
            Part(root,"Filter cabinet",PrimitiveType.Cube,new Vector3(-1.2f,1.3f,1.2f),new Vector3(.7f,1.7f,1.4f),PrototypeGeometry.Metal);
        }
        /// <summary>
        /// Wraps PrototypeGeometry.Shape. When alpha is below .99, it reconfigures the renderer's
        /// material as alpha-blended: source-alpha blending, no depth writes, transparent queue
        /// 3000 and no shadows. Because sharedMaterial is edited, any other renderer using that
        /// same material changes too.
        /// </summary>
        public static GameObject Part(Transform root,string name,PrimitiveType type,Vector3 position,Vector3 scale,Color color,bool collision=true)
        {
            var part = PrototypeGeometry.Shape(root, name, type, position, scale, color, collision);
            if (color.a < .99f)
            {
                var renderer = part.GetComponent<Renderer>();
                var material = renderer.sharedMaterial;
                material.SetFloat("_Mode", 3);
                material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.EnableKeyword("_ALPHABLEND_ON");
                material.renderQueue = 3000;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            return part;
        }
    }

    /// <summary>
    /// Set by Shell. Depth and Width are in the root's local units, before the root's rotation.
    /// </summary>
    public sealed class BuildingEntrance : MonoBehaviour
    {
        public float Depth;
        public float Width;
        public bool RearOpening;
        /// <summary>
        /// Returns a world point .7 inside the front wall (or the rear wall when rear is true), at
        /// height .52, just above FloorTop. Example: depth 7.6 gives local z = -(3.8 - .7) = -3.1.
        /// TransformPoint applies the root's position and rotation, including Storage's 90-degree
        /// turn.
        /// </summary>
        public Vector3 Inside(bool rear=false) => transform.TransformPoint(new Vector3(0, .52f, (rear?1:-1) * (Depth/2-.7f)));
    }

    public static class BuildingInspection
    {
        /// <summary>
        /// Starts with the record's name and module count (cell count for modular records,
        /// otherwise 1), then adds kind-specific lines and any construction progress.
        /// </summary>
        public static string Describe(PrototypeSession s, StructureRecord record)
        {
            var e = s.Economy; var m = s.Survival.Model;
            string text = record.Name + "\n" + GameText.T("Modules: {0}", record.Modular ? record.Cells.Count : 1);
            // Free space needs Used strictly below Capacity, so a storage that is exactly full
            // counts as having no space.
            bool space = e.Used < e.Capacity;
            bool power = m.UtilitiesPowered; bool ready = space && power;
            switch (record.Kind)
            {
                case BlueprintKind.Storage:
                    // Each storage cell is reported as adding 37.5 capacity, e.g. 2 cells gives
                    // 75.
                    text += "\n" + GameText.T("Shared storage {0:0}/{1:0}", e.Used, e.Capacity) + "\n" + GameText.T("This building adds {0:0} capacity", record.Cells.Count*37.5f);
                    text += "\n" + GameText.T("Metal {0:0} / wood {1:0} / charcoal {2:0}", e.Get(Resource.Metal), e.Get(Resource.CharredWood), e.Get(Resource.Charcoal));
                    text += "\n" + GameText.T("Food {0:0} / water {1:0} / oxygen {2:0}", e.Get(Resource.Food), e.Get(Resource.Water), e.Get(Resource.Oxygen));
                    break;
                case BlueprintKind.Greenhouse:
                    // A greenhouse also needs some water in stock to count as ready.
                    ready &= e.Get(Resource.Water)>0;
                    // Rates scale with cell count. Example: 3 cells show food +6.0, oxygen +1.8
                    // and water -3.6, with power 2.5 (3*5/6). The power figure is shown even when
                    // not ready.
                    text += "\n" + GameText.T("Food +{0:0.0}/min / oxygen +{1:0.0}/min", ready?record.Cells.Count*2f:0f, ready?record.Cells.Count*.6f:0);
                    text += "\n" + GameText.T("Water -{0:0.0}/min / power {1:0.0}", ready?record.Cells.Count*1.2f:0, record.Cells.Count*5f/6);
                    // Status is checked in order: power first, then storage space, then water.
                    text += "\n" + GameText.T(!power ? "Offline: no power" : !space ? "Waiting for storage" : !ready ? "Waiting for water" : "Producing");
                    break;
                case BlueprintKind.WaterProcessor: case BlueprintKind.AirProcessor:
                    // These rates are fixed at 42 for water and 39 for air and do not scale with
                    // cell count.
                    text += "\n" + GameText.T(record.Kind==BlueprintKind.AirProcessor?"Oxygen +{0:0.0}/min / power 8":"Water +{0:0.0}/min / power 6", ready?(record.Kind==BlueprintKind.AirProcessor?39:42):0);
                    text += "\n" + GameText.T(!power ? "Offline: no power" : !space ? "Waiting for storage" : "Producing");
                    break;
                case BlueprintKind.Boiler:
                    // The boiler's status depends only on the model's BoilerEnabled flag and a
                    // positive PowerOutput, not on storage space.
                    bool boiling = m.BoilerEnabled && m.PowerOutput>0; text += "\n" + GameText.T("Power {0:0} / charcoal -{1:0.0}/min", boiling?30:0, boiling?2.1f:0) + "\n" + GameText.T(boiling?"Producing":"Offline");
                    break;
                case BlueprintKind.Dock:
                    text += "\n" + GameText.T("Cargo {0:0}/{1:0}", s.Expedition.CargoUsed, s.Expedition.CargoCapacity) + "\n" + GameText.T(s.Expedition.Phase.ToString());
                    text += "\n" + GameText.T("Dock overflow {0:0} (available)", s.Economy.DockOverflow);
                    break;
                case BlueprintKind.Garage:
                    // The T.R.A.S.H. percentage is 100 * Battery / BatteryCapacity.
                    text += "\n" + GameText.T("Automaton battery {0:0}%", s.Expedition.BatteryPercent) + "\n" + GameText.T("T.R.A.S.H. battery {0:0}%", 100*s.Trash.Battery/s.Trash.Equipment.BatteryCapacity);
                    break;
                case BlueprintKind.LiftBalloon:
                    // A full fill is shown as 450 kg. Example: a fill of .5 shows 225 kg and 50%.
                    text += "\n" + GameText.T("Lift {0:0} kg / gas {1:0}%", 450*m.LiftGasFill, m.LiftGasFill*100);
                    break;
                case BlueprintKind.ICR: text += "\n" + GameText.T("Load map: {0:0} kg / lift {1:0} kg", m.Mass, m.LiftCapacity) + "\n" + m.Warning; break;
                default: text += "\n" + GameText.T("No active production."); break;
            }
            // Takes the first order whose target has this record's Id. Orders with a null Target
            // are skipped by the ?. check.
            var work = s.Construction.Orders.FirstOrDefault(o => o.Target?.Id==record.Id);
            // Progress is shown as Progress/Duration as a percentage, e.g. 3 of 12 shows 25%.
            if (work != null) text += "\n" + GameText.T("Work: {0} {1:0}%", PrototypeHud.NameFor(work.Kind), work.Progress/work.Duration*100);
            return text;
        }
    }
}
