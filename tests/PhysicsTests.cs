/*
 * These tests cover validation runs, building refusal, and how the player collides with the deck
 * and its railing. BlockedSave writes a colony whose docked ship holds more cargo than storage
 * takes, and passes it to the recovery validation run. The movement tests hold keys through
 * InputDriver for a fixed number of frames and then check the player's position against the
 * island's deck height.
 */
using System.IO;
using System.Linq;
using Callaro.Prototype;
using UnityEngine;
using Xunit;

namespace Callaro.Tests
{
    public class PhysicsTests
    {
        /// <summary>A new colony's save with its docked ship holding more cargo than storage takes.</summary>
        static string BlockedSave(string folder)
        {
            // The save starts from a new colony. 300 is set in the first cargo slot and the frame
            // at (0, -3) is marked as a foundation.
            var save = Colony.Start().Saves.Capture();
            save.expedition.cargo = new[] { 300f, 0, 0, 0, 0, 0, 0 };
            save.frames.Single(f => f.x == 0 && f.z == -3).foundation = true;
            // Unpowered utilities keep stock from moving while the run reloads it.
            save.survival.energy = 0; save.survival.boiler = false;
            string file = Path.Combine(folder, "blocked.json");
            // JsonUtility writes the save to a file whose path is handed to the run after
            // "-callaro-validation-save".
            File.WriteAllText(file, JsonUtility.ToJson(save));
            return file;
        }

        [Fact]
        public void ValidationRunsPass()
        {
            string folder = Colony.Fresh();
            // All three runs use separate folders under one fresh directory. Only the plain build
            // run is called without an extra flag.
            Assert.True(Colony.Validate(Path.Combine(folder, "build")).success);
            Assert.Contains("Greenhouse overlay matches soil support and access", Colony.Validate(Path.Combine(folder, "planner"), "-callaro-planner-validation").checks);
            var recovery = Colony.Validate(Path.Combine(folder, "recovery"), "-callaro-validation-save", BlockedSave(folder));
            Assert.True(recovery.success);
            Assert.Contains("Storage expansion completes", recovery.checks);
        }

        [Fact]
        public void ABuildingAcrossTheOnlyWayToAnEntranceIsRefused()
        {
            var session = Colony.Start();
            var construction = session.Construction;
            // The rectangle from (0, -1) to (1, 0) is built as foundation. A Residential building
            // on (0, -1) would then cut off the only walkable route.
            Assert.True(construction.QueueRectangle(new Vector2Int(0, -1), new Vector2Int(1, 0), BlueprintKind.Foundation));
            construction.Work(100);
            Assert.False(construction.Queue(new Vector2Int(0, -1), BlueprintKind.Residential));
            Assert.Equal("This plan blocks an entrance. Leave a walkable route.", construction.Notice);
            // A refused plan leaves no order behind.
            Assert.Empty(construction.Orders);
        }

        [Fact]
        public void AColonistWalkingIntoTheRailingStaysOnTheDeckAndSlidesAlongIt()
        {
            var session = Colony.Start();
            var player = session.Player.transform;
            // Holding S for 90 frames walks the player into the south railing. Adding D for 30
            // frames must slide it more than one unit east along the railing.
            InputDriver.Press(KeyCode.S);
            Colony.Step(90);
            float x = player.position.x;
            InputDriver.Press(KeyCode.D);
            Colony.Step(30);
            InputDriver.Release(KeyCode.S); InputDriver.Release(KeyCode.D);
            // The spawn cell's south edge is at z = -14, its railing just inside it.
            Assert.InRange(player.position.z, -14f, -13.5f);
            // The player stays at deck height while pushing against the railing, instead of
            // climbing over it or sinking.
            Assert.Equal(session.Island.DeckHeight, player.position.y, 2);
            Assert.True(player.position.x > x + 1);
        }

        [Fact]
        public void APlayerDroppedAboveTheDeckStandsOnIt()
        {
            var session = Colony.Start();
            // Dropped 1.5 units above a cell centre, the player must settle at deck height within
            // 90 frames with the CharacterController grounded.
            session.Player.Teleport(session.Island.CellCenter(new Vector2Int(0, -3)) + Vector3.up * 1.5f);
            Colony.Step(90);
            Assert.Equal(session.Island.DeckHeight, session.Player.transform.position.y, 2);
            Assert.True(session.Player.GetComponent<CharacterController>().isGrounded);
        }
    }
}
