/*
 * Exercises game start-up through the Colony helpers. It opens the front end and starts a game,
 * loads a core chunk scene as a separate session, and runs the activity check as its own run with
 * command-line flags. Each test waits on a condition through Colony.Until rather than on a fixed
 * time.
 */
using System.IO;
using System.Linq;
using Callaro.Prototype;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Callaro.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainMenuStartGameBuildsTheSixStarterBuildings()
        {
            var session = Colony.Open();
            // Single fails unless exactly one canvas is named "Front End", so a duplicated menu
            // fails the test too.
            var menu = session.Frontend.GetComponentsInChildren<Canvas>().Single(c => c.name == "Front End");
            var buttons = menu.GetComponentsInChildren<Button>().Select(b => b.name).ToArray();
            foreach (var name in new[] { "Start Game", "Co-op", "Settings", "Reset progress", "Quit" }) Assert.Contains(name, buttons);
            Assert.Contains("THE CALLARO", menu.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text));
            Colony.Click(Colony.FindButton("Start Game"));
            Colony.Until(() => session.IsReady);
            Colony.Step();
            Assert.False(session.Frontend.IsOpen);
            var kinds = session.Construction.Structures.Select(s => s.Kind).OrderBy(k => k).ToArray();
            // Both sides are sorted, so only the set of six kinds is compared and build order does
            // not matter; a missing or extra building fails.
            Assert.Equal(new[] { BlueprintKind.Storage, BlueprintKind.Garage, BlueprintKind.Dock, BlueprintKind.AirProcessor, BlueprintKind.Boiler, BlueprintKind.ICR }.OrderBy(k => k), kinds);
        }

        [Fact]
        public void ACoreChunkSceneLeavesTheColonySaveAloneAndItsRobotCharges()
        {
            Colony.Start();
            Assert.True(File.Exists(GameSave.FilePath));
            EngineLoop.Reset();
            // The chunk session is built by hand on a reset engine loop, after Colony.Start has
            // written the colony save.
            var session = new GameObject("The Callaro - Core Chunk 2").AddComponent<PrototypeSession>();
            session.SetChunk(2);
            Colony.Until(() => session.IsReady);
            Assert.Null(session.Survival);
            Assert.NotNull(session.Construction.At(Vector2Int.zero));
            // Without survival there is no power to wait for: T.R.A.S.H. charges at the garage.
            session.Trash.RestoreBattery(50);
            // Here 900 is the limit passed to Until, so the battery must fill from 50 to capacity
            // within it.
            Colony.Until(() => session.Trash.Battery >= session.Trash.Equipment.BatteryCapacity, 900);
        }

        [Fact]
        public void ActivityCheckPasses()
        {
            string folder = Path.Combine(Colony.Fresh(), "activity");
            // Both the exit code 0 and a result file starting with PASS are required.
            Assert.Equal(0, Colony.Run(120, "-callaro-activity-check", "-callaro-check-dir", folder));
            Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(folder, "activity.result")));
        }
    }
}
