using System.IO;
using System.Linq;
using Callaro.Prototype;
using UnityEngine;
using Xunit;

namespace Callaro.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartGameBuildsTheSixStarterBuildings()
        {
            var session = Colony.Start();
            Assert.False(session.Frontend.IsOpen);
            var kinds = session.Construction.Structures.Select(s => s.Kind).OrderBy(k => k).ToArray();
            Assert.Equal(new[] { BlueprintKind.Storage, BlueprintKind.Garage, BlueprintKind.Dock, BlueprintKind.AirProcessor, BlueprintKind.Boiler, BlueprintKind.ICR }.OrderBy(k => k), kinds);
        }

        [Fact]
        public void ActivityCheckPasses()
        {
            string folder = Path.Combine(Colony.Fresh(), "activity");
            Assert.Equal(0, Colony.Run(120, "-callaro-activity-check", "-callaro-check-dir", folder));
            Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(folder, "activity.result")));
        }
    }
}
