/*
 * Fills a session's island with a showcase layout: eight blueprint buildings seeded through the
 * construction system, then concept rooms, a grove, two figures and under-island supports built
 * from primitives. Each concept room and the grove reserve a footprint, build their GameObjects
 * under the island's Structures, then register them with the same anchor and size.
 */
using UnityEngine;
namespace Callaro.Prototype
{
 public static class ColonyShowcase
 {
  public static void Populate(PrototypeSession session)
  {
   var construction=session.Construction;
   construction.SeedBuilding(new Vector2Int(1,-3),BlueprintKind.Greenhouse);
   construction.SeedBuilding(new Vector2Int(-3,2),BlueprintKind.Garage);
   construction.SeedBuilding(new Vector2Int(2,3),BlueprintKind.Dock);
   construction.SeedBuilding(new Vector2Int(-1,2),BlueprintKind.Residential);
   construction.SeedBuilding(new Vector2Int(2,0),BlueprintKind.Storage);
   construction.SeedBuilding(new Vector2Int(-4,2),BlueprintKind.Boiler);
   construction.SeedBuilding(new Vector2Int(4,-3),BlueprintKind.WaterProcessor);
   construction.SeedBuilding(new Vector2Int(4,0),BlueprintKind.AirProcessor);
   // ConceptRoom returns the room transform, so the furniture below is added as its children at
   // room-local positions.
   var school=ConceptRoom(session,"School / Archive (concept)",new Vector2Int(-1,-3));
   // Two x values by two z values give four desks. Taking sizes as full extents, each support's
   // top at .77+.275=1.045 meets the desk underside at 1.12-.075.
   foreach(float x in new[]{-2f,2f}) foreach(float z in new[]{-0.8f,1.3f})
    {
     Part(school,"Learning desk",new Vector3(x,1.12f,z),new Vector3(1.5f,.15f,.8f),PrototypeGeometry.Brass);
     Part(school,"Desk supports",new Vector3(x,.77f,z),new Vector3(.7f,.55f,.45f),PrototypeGeometry.Metal);
    }
   Part(school,"Archive display",new Vector3(0,2.0f,3.5f),new Vector3(4.2f,1.5f,.1f),PrototypeGeometry.Teal);
   var clinic=ConceptRoom(session,"Clinic / Continuity (concept)",new Vector2Int(-3,-1));
   // Rotating the room half a turn about the vertical axis turns every child of this transform
   // with it, including parts added afterwards.
   clinic.localRotation=Quaternion.Euler(0,180,0);
   Part(clinic,"Medical bed",new Vector3(-2,.9f,0),new Vector3(1.2f,.7f,2.1f),new Color(.7f,.76f,.68f));
   BuildingArchitecture.Part(clinic,"Continuity pod concept",PrimitiveType.Cylinder,new Vector3(2.4f,1.75f,1.8f),new Vector3(1.3f,1.25f,1.3f),new Color(.33f,.66f,.7f,.24f),true);
   Part(clinic,"Pod base",new Vector3(2.4f,.66f,1.8f),new Vector3(1.5f,.4f,1.5f),PrototypeGeometry.Metal);
   Part(clinic,"Biological research console",new Vector3(-2.5f,1.2f,2.6f),new Vector3(1.1f,1.4f,1),PrototypeGeometry.Teal);
   // The grove has no ConceptRoom shell, so its one-cell footprint at the origin is reserved and
   // later registered by hand, around the GameObject construction.
   construction.ReserveConcept(Vector2Int.zero,Vector2Int.one);
   var grove=new GameObject("Memory Grove (concept)").transform;grove.SetParent(session.Island.Structures,false);
   BuildingArchitecture.Part(grove,"Cultivated soil",PrimitiveType.Cylinder,new Vector3(0,.24f,0),new Vector3(3,.06f,3),new Color(.24f,.21f,.14f),true);
   BuildingArchitecture.Part(grove,"Young tree trunk",PrimitiveType.Cylinder,new Vector3(0,1.4f,0),new Vector3(.35f,1.1f,.35f),new Color(.28f,.2f,.13f),true);
   BuildingArchitecture.Part(grove,"Young tree canopy",PrimitiveType.Sphere,new Vector3(0,3.1f,0),new Vector3(2.7f,2.8f,2.7f),new Color(.21f,.46f,.29f),false);
   Part(grove,"Memory pedestal concept",new Vector3(1.1f,.75f,.8f),new Vector3(.45f,.9f,.45f),PrototypeGeometry.Metal);
   // The crystal is tilted through the returned object's transform after it is created.
   BuildingArchitecture.Part(grove,"Memory crystal concept",PrimitiveType.Cube,new Vector3(1.1f,1.45f,.8f),new Vector3(.3f,.5f,.3f),new Color(.49f,.45f,.8f),false).transform.localRotation=Quaternion.Euler(15,35,10);
   construction.RegisterConcept(Vector2Int.zero,Vector2Int.one,grove.gameObject);
   // These figures are placed directly under Structures and are not registered with the
   // construction system.
   Human(session.Island.Structures,"Colonist - concept",new Vector3(-3.8f,.4f,-3.8f),new Color(.35f,.54f,.6f));
   Human(session.Island.Structures,"Gardener - concept",new Vector3(-2.5f,.4f,.5f),new Color(.4f,.54f,.34f));
   // Three support-and-core pairs at x = -8, 0 and 8 sit below the island, parented to the island
   // root rather than Structures, with no footprint reserved.
   foreach(float x in new[]{-8f,0f,8f})
    {
     BuildingArchitecture.Part(session.Island.transform,"Gravitic support concept",PrimitiveType.Cylinder,new Vector3(x,-2.2f,0),new Vector3(2.7f,.8f,2.7f),PrototypeGeometry.Metal,false);
     BuildingArchitecture.Part(session.Island.transform,"Gravitic core concept",PrimitiveType.Sphere,new Vector3(x,-3.1f,0),new Vector3(1.8f,.7f,1.8f),new Color(.49f,.46f,.75f),false);
    }
  }
  /// <summary>
  /// Every concept room has a 2x2 footprint: reserved first, centred on it, given a 7.6 by 7.6
  /// shell, registered with the same anchor and size, then labelled.
  /// </summary>
  static Transform ConceptRoom(PrototypeSession session,string name,Vector2Int anchor)
  {
   var size=new Vector2Int(2,2);session.Construction.ReserveConcept(anchor,size);
   var room=new GameObject(name).transform;room.SetParent(session.Island.Structures,false);
   room.localPosition=BuildingArchitecture.Center(anchor,size);
   BuildingArchitecture.Shell(room,7.6f,7.6f,false,false);
   session.Construction.RegisterConcept(anchor,size,room.gameObject);
   PrototypeGeometry.Label(room,name,new Vector3(0,3.65f,-3.95f));
   return room;
  }
  /// <summary>
  /// Body, head and the two legs at x = ±0.13 are placed relative to root, so position moves the
  /// whole figure.
  /// </summary>
  static void Human(Transform parent,string name,Vector3 position,Color clothing)
  {
   var root=new GameObject(name).transform;root.SetParent(parent,false);root.localPosition=position;
   BuildingArchitecture.Part(root,"Body",PrimitiveType.Capsule,new Vector3(0,.9f,0),new Vector3(.45f,.55f,.45f),clothing,false);
   BuildingArchitecture.Part(root,"Head",PrimitiveType.Sphere,new Vector3(0,1.62f,0),Vector3.one*.3f,new Color(.66f,.51f,.37f),false);
   foreach(float x in new[]{-.13f,.13f})BuildingArchitecture.Part(root,"Leg",PrimitiveType.Cylinder,new Vector3(x,.42f,0),new Vector3(.15f,.37f,.15f),PrototypeGeometry.Metal,false);
  }
  /// <summary>
  /// Shorthand for a cube part with the final flag set to true.
  /// </summary>
  static void Part(Transform root,string name,Vector3 position,Vector3 size,Color color)=>BuildingArchitecture.Part(root,name,PrimitiveType.Cube,position,size,color,true);
 }
}
