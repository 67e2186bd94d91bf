/*
 * Shared enums for blueprint kinds, expedition phases, HUD modes, mission and room kinds, and
 * resources, plus a struct of utility tallies.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Callaro.Prototype
{
    public enum BlueprintKind
    {
        Frame, Surface, Foundation, Terrain, Residential, Storage, Greenhouse, Garage, Dock,
        WaterProcessor, AirProcessor, Boiler, LiftBalloon, ICR
    }
    public struct UtilityCounts
    {
        /// <summary>
        /// Greenhouses and ExtraMass are floats; the other tallies are whole counts.
        /// </summary>
        public float Greenhouses; public int WaterProcessors, AirProcessors, Boilers, Balloons, Buildings, Tiles; public float ExtraMass;
    }
    public enum ExpeditionPhase { Docked, Outbound, Exploring, Returning }
    public enum HudMode { MiniMap, MiniMapAndDetails, Hidden }
    public enum MissionKind { Procgen, Campaign }
    public enum MissionRoomKind { Entry, CargoBay, Workshop, Botany, Power, Corridor, Quarters, Collapsed, Communications }
    public enum Resource { Metal, CharredWood, Charcoal, Food, Water, Oxygen, SpareParts }
}
