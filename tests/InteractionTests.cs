/*
 * This test checks that F uses whatever the pilot is facing: the ICR's planner console, its
 * missions console, a mission antenna and the docked ship. UseFrom places a pilot, sets its yaw
 * and pitch, runs ten frames and then presses F. ICR positions go through TransformPoint, so the
 * offsets follow the building's placement and rotation.
 */
using System.Linq;
using Callaro.Prototype;
using UnityEngine;
using Xunit;

namespace Callaro.Tests
{
    public class InteractionTests
    {
        /// <summary>Puts the pilot at a point, facing along yaw with the view pitched down, and presses F.</summary>
        static void UseFrom(IslandPlayer pilot, Vector3 position, float yaw, float pitch)
        {
            pilot.Teleport(position);
            pilot.RestoreView(yaw, Quaternion.Euler(pitch, 0, 0));
            Colony.Step(10);
            Colony.Press(KeyCode.F);
        }

        [Fact]
        public void TheFKeyUsesConsolesAntennasAndTheShip()
        {
            var session = Colony.Start();
            var icr = session.Construction.BuildingRoot(BlueprintKind.ICR);
            // Facing along yaw 0 and pitched 30 degrees down from this spot, F reaches the planner
            // console.
            UseFrom(session.Player, icr.TransformPoint(new Vector3(0, .52f, .7f)), 0, 30);
            Assert.True(session.Planner.Active);
            Colony.Press(KeyCode.Escape);
            Assert.False(session.Planner.Active);

            // Turned to yaw 90 from a point one unit to the side, F opens the missions console
            // instead.
            UseFrom(session.Player, icr.TransformPoint(new Vector3(1, .52f, .2f)), 90, 0);
            Assert.True(session.Missions.IsOpen);
            Colony.Press(KeyCode.Escape);

            var expedition = session.Expedition;
            Assert.True(expedition.BeginMission(MissionKind.Campaign, 0, 0));
            Colony.Flight(session);
            var antenna = expedition.MissionScene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<AutopilotAntenna>()).First();
            UseFrom(expedition.Automaton, antenna.transform.position + new Vector3(0, -.2f, -2.3f), 0, 0);
            // AntennasRecovered is a bit mask: recovering the antenna with Index 2 sets the value
            // 4. The used antenna is then deactivated.
            Assert.Equal(1 << antenna.Index, expedition.AntennasRecovered);
            Assert.False(antenna.gameObject.activeSelf);

            // Using the ship near the destination sets the mission to Returning and ends remote
            // control.
            UseFrom(expedition.Automaton, expedition.Destination + new Vector3(2.5f, .7f, -8), 0, 0);
            Assert.Equal(ExpeditionPhase.Returning, expedition.Phase);
            Assert.False(expedition.Remote);
        }
    }
}
