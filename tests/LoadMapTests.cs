/*
 * The first test runs the expedition validation through Colony.Validate in its own folder and
 * expects success and a named mass check. The second test builds a foundation and then a lift
 * balloon on cell (0, -3), steps the survival model and rebuilds the load map. It then checks that
 * the per-cell loads add up to the model's mass, with one positive load for each support cell.
 */
using System.IO;
using System.Linq;
using Callaro.Prototype;
using UnityEngine;
using Xunit;

namespace Callaro.Tests
{
    public class LoadMapTests
    {
        [Fact]
        public void ExpeditionValidationRunPasses()
        {
            var result = Colony.Validate(Path.Combine(Colony.Fresh(), "expedition"), "-callaro-expedition-validation");
            Assert.True(result.success);
            Assert.Contains("Voronoi regions conserve actual colony mass", result.checks);
        }

        [Fact]
        public void LoadsAddUpToTheModelsMassAfterABuildingIsCompleted()
        {
            var session = Colony.Start();
            var construction = session.Construction;
            // With automation off, only the orders this test queues get built.
            construction.AutomationEnabled = false;
            Assert.True(construction.Queue(new Vector2Int(0, -3), BlueprintKind.Foundation));
            // Work(100) finishes the foundation before the balloon is queued on it, since the
            // balloon goes on the same cell.
            construction.Work(100);
            Assert.True(construction.Queue(new Vector2Int(0, -3), BlueprintKind.LiftBalloon));
            construction.Work(100);
            Assert.Equal(1, construction.Count(BlueprintKind.LiftBalloon));
            // One quarter-second step of the model brings its mass up to date with the new
            // building.
            session.Survival.Model.Step(.25f, session.Survival.Counts());
            session.LoadMap.Rebuild();
            // The load totals must match to two decimals: the map's total equals the model's mass
            // and the sum of its loads, with one load per support cell.
            Assert.Equal(session.Survival.Model.Mass, session.LoadMap.TotalMass, 2);
            Assert.Equal(session.LoadMap.TotalMass, session.LoadMap.Loads.Sum(), 2);
            Assert.Equal(session.Survival.SupportCells.Count, session.LoadMap.Loads.Count);
            Assert.All(session.LoadMap.Loads, load => Assert.True(load > 0));
        }
    }
}
