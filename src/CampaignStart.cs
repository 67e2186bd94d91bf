/*
 * Seeds a session's island with a starting set of five blueprint structures at fixed grid anchors,
 * using the session's construction system.
 */
using UnityEngine;

namespace Callaro.Prototype
{
    public static class CampaignStart
    {
        public static void Populate(PrototypeSession session)
        {
            IslandConstruction construction = session.Construction;
            // Only the storage goes through SeedModule; the other four use SeedBuilding.
            construction.SeedModule(new Vector2Int(1, -2), BlueprintKind.Storage);
            construction.SeedBuilding(new Vector2Int(-3, 1), BlueprintKind.Garage);
            construction.SeedBuilding(new Vector2Int(1, 2), BlueprintKind.Dock);
            construction.SeedBuilding(new Vector2Int(-1, 1), BlueprintKind.Boiler);
            construction.SeedBuilding(new Vector2Int(3, -1), BlueprintKind.AirProcessor);
        }
    }
}
