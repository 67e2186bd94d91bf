/*
 * Checks the survival rules against fixed numbers. SurvivalModel is stepped by hand over an
 * IslandEconomy with chosen UtilityCounts, then whole sessions from Colony.Start show overload,
 * empty supplies and death reaching the island, T.R.A.S.H. and the player. The model reads and
 * spends the economy's stock on each Step. Stock spent or refunded between steps therefore steers
 * the next step's warnings and health. Expected values are written as sums of separate terms so
 * each rate can be read off.
 */
using Callaro.Prototype;
using UnityEngine;
using Xunit;

namespace Callaro.Tests
{
    public class SurvivalTests
    {
        [Fact]
        public void BoilerOrStoredEnergyPowersTheUtilities()
        {
            // A new IslandEconomy starts with 12 charcoal, 120 metal and 227 units used of 400,
            // figures the other tests rely on.
            var stock = new IslandEconomy();
            var model = new SurvivalModel(stock);
            var counts = new UtilityCounts { Boilers = 1, AirProcessors = 1 };
            model.Step(1, counts);
            // With one boiler and one air processor, the boiler gives 30 against a demand of 10.
            // One second burns .035 charcoal, and the lift is 120 above the 900 seen with the
            // boiler off.
            Assert.Equal(30, model.PowerOutput);
            Assert.Equal(10, model.PowerDemand);
            Assert.Equal(80, model.Energy, 3);
            Assert.Equal(12 - .035, stock.Get(Resource.Charcoal), 4);
            Assert.Equal(1020, model.LiftCapacity, 0);

            // Switched off, the boiler burns nothing and lends no lift; the store runs dry.
            model.BoilerEnabled = false;
            model.Step(2, counts);
            Assert.Equal(0, model.PowerOutput);
            // Energy falls from 80 to 60 over two seconds, 10 per second of demand with no output.
            // Seven more seconds need 70, so the store empties.
            Assert.Equal(60, model.Energy, 3);
            Assert.Equal(900, model.LiftCapacity, 0);
            Assert.Equal(12 - .035, stock.Get(Resource.Charcoal), 4);
            model.Step(7, counts);
            Assert.False(model.UtilitiesPowered);
            Assert.Equal("Utilities offline: no power.", model.Warning);
            float oxygen = stock.Get(Resource.Oxygen);
            model.Step(1, counts);
            // Oxygen falls only by .05, the same colony rate the long step in the next test shows.
            Assert.Equal(oxygen - .05, stock.Get(Resource.Oxygen), 4);

            // Enabled again but without charcoal it cannot run.
            model.BoilerEnabled = true;
            // Spending exactly the held amount empties charcoal, leaving the enabled boiler
            // nothing to burn.
            stock.Spend(Resource.Charcoal, stock.Get(Resource.Charcoal));
            model.Step(1, counts);
            Assert.Equal(0, model.PowerOutput);
            Assert.False(model.UtilitiesPowered);
        }

        [Fact]
        public void UtilitiesProduceAndTheColonyConsumes()
        {
            var stock = new IslandEconomy();
            var model = new SurvivalModel(stock);
            // With no boiler, energy ends at 39. Water gains .7 and loses .12 beside the colony's
            // .04, oxygen gains .65 and .06 against .05 used, and food gains .2 against .025.
            model.Step(1, new UtilityCounts { WaterProcessors = 1, AirProcessors = 1, Greenhouses = 1 });
            Assert.Equal(39, model.Energy, 3);
            Assert.Equal(25 + .7 - .12 - .04, stock.Get(Resource.Water), 4);
            Assert.Equal(25 + .65 + .06 - .05, stock.Get(Resource.Oxygen), 4);
            Assert.Equal(20 + .2 - .025, stock.Get(Resource.Food), 4);

            // Bad steps do nothing; a long gap counts for one hour at most.
            stock.Restore(400, new[] { 0f, 0, 12, 200, 200, 200 });
            // NaN, negative, infinite and zero steps all leave food at 200.
            foreach (float bad in new[] { float.NaN, -1, float.PositiveInfinity, 0 }) model.Step(bad, default);
            Assert.Equal(200, stock.Get(Resource.Food));
            // The 7200-second step is cut to 3600, so food loses 90, water 144 and oxygen 180
            // rather than twice that.
            model.Step(7200, default);
            Assert.Equal(200 - .025 * 3600, stock.Get(Resource.Food), .5);
            Assert.Equal(200 - .04 * 3600, stock.Get(Resource.Water), .5);
            Assert.Equal(200 - .05 * 3600, stock.Get(Resource.Oxygen), .5);
        }

        [Fact]
        public void MassLiftHealthAndWarningsFollowTheColony()
        {
            var stock = new IslandEconomy();
            var model = new SurvivalModel(stock);
            var counts = new UtilityCounts { Tiles = 10, Buildings = 2, ExtraMass = 5 };
            model.Step(1, counts);
            // The .115 is one second of food, water and oxygen use (.025 + .04 + .05) taken off
            // the starting 227 before stock is weighed at .15 per unit. The 5 is ExtraMass.
            Assert.Equal(400 + 130 + 60 + (227 - .115) * .15 + 5, model.Mass, 2);
            Assert.Equal("Systems stable.", model.Warning);
            // Spending 11 of 12 leaves just under 1 charcoal, enough for the low-charcoal warning.
            stock.Spend(Resource.Charcoal, 11);
            model.Step(1, counts);
            Assert.Equal("Charcoal running low. Process charred wood.", model.Warning);
            model.Step(30, counts);
            Assert.Equal("Utilities offline: no power.", model.Warning);
            // After 30 more seconds the power is out, yet health is still 100, so lost power alone
            // does no harm here.
            Assert.Equal(100, model.Health, 3);

            counts.Tiles = 25;
            // With 25 tiles the island is overloaded, and five seconds cost 3 health, .6 per
            // second.
            model.Step(5, counts);
            Assert.True(model.LiftReserve < 0);
            Assert.Equal("OVERLOADED: losing altitude. Add lift.", model.Warning);
            Assert.Equal(97, model.Health, 3);
            counts.Balloons = 1;
            // One balloon brings the reserve back above zero, and five seconds return .4 health.
            model.Step(5, counts);
            Assert.True(model.LiftReserve > 0);
            Assert.Equal(97.4, model.Health, 3);

            // Each missing supply hurts more and takes the warning over.
            stock.Spend(Resource.Food, stock.Get(Resource.Food));
            // Over ten seconds each, health falls by 3 with food gone, 9 with water also gone and
            // 29 with oxygen also gone.
            model.Step(10, counts);
            Assert.Equal("Food depleted.", model.Warning);
            Assert.Equal(94.4, model.Health, 3);
            stock.Spend(Resource.Water, stock.Get(Resource.Water));
            model.Step(10, counts);
            Assert.Equal("CRITICAL: water depleted.", model.Warning);
            Assert.Equal(85.4, model.Health, 3);
            stock.Spend(Resource.Oxygen, stock.Get(Resource.Oxygen));
            model.Step(10, counts);
            Assert.Equal("CRITICAL: mask oxygen depleted.", model.Warning);
            Assert.Equal(56.4, model.Health, 3);
            // At 29 per ten seconds, 100 seconds take the remaining 56.4 well below zero.
            model.Step(100, counts);
            Assert.True(model.Dead);

            // A dead colony no longer steps.
            stock.Refund(Resource.Oxygen, 10);
            model.Step(10, counts);
            // The refunded oxygen stays at 10 and health at 0, so a dead model neither consumes
            // nor heals.
            Assert.Equal(10, stock.Get(Resource.Oxygen));
            Assert.Equal(0, model.Health);
        }

        [Fact]
        public void CharcoalAndBalloonServiceSpendTheirStock()
        {
            var stock = new IslandEconomy();
            var model = new SurvivalModel(stock);
            // A fresh model refuses service and spends no metal.
            Assert.False(model.ServiceBalloons());
            Assert.Equal(120, stock.Get(Resource.Metal));
            stock.Restore(400, new[] { 120f, 3, 0, 200, 200, 200 });
            // One balloon loses .036 of its gas over an hour, so lift is its full 1350 scaled by
            // the .964 fill.
            model.Step(3600, new UtilityCounts { Balloons = 1 });
            Assert.Equal(.964, model.LiftGasFill, 4);
            Assert.Equal(1350 * .964, model.LiftCapacity, 0);
            // Servicing refills the gas to 1 and costs one metal.
            Assert.True(model.ServiceBalloons());
            Assert.Equal(1, model.LiftGasFill);
            Assert.Equal(119, stock.Get(Resource.Metal));

            // Two charred wood make one charcoal. With one left, the second call is refused and
            // charcoal stays at 1.
            Assert.True(model.MakeCharcoal());
            Assert.Equal(1, stock.Get(Resource.CharredWood));
            Assert.Equal(1, stock.Get(Resource.Charcoal));
            Assert.False(model.MakeCharcoal());
            Assert.Equal(1, stock.Get(Resource.Charcoal));
        }

        [Fact]
        public void OverloadedIslandSinksUntilRelieved()
        {
            var session = Colony.Start();
            var model = session.Survival.Model;
            Assert.True(model.LiftReserve > 0);
            float y = session.Island.transform.position.y;
            // Refund ignores capacity, so 30000 metal pushes the reserve below -600, and over 60
            // steps the island drops between .3 and .4.
            session.Economy.Refund(Resource.Metal, 30000);
            Colony.Step(60);
            Assert.True(model.LiftReserve < -600);
            Assert.Equal("OVERLOADED: losing altitude. Add lift.", model.Warning);
            Assert.InRange(y - session.Island.transform.position.y, .3f, .4f);

            session.Economy.Spend(Resource.Metal, 30000);
            Colony.Step();
            // Height is read only after one step with the metal gone, and it must not change over
            // the next 60.
            y = session.Island.transform.position.y;
            Colony.Step(60);
            Assert.Equal(y, session.Island.transform.position.y);
        }

        [Fact]
        public void EmptySuppliesAreCalledOutAndDeathStopsThePlayer()
        {
            var session = Colony.Start();
            session.Economy.Spend(Resource.Food, session.Economy.Get(Resource.Food));
            Colony.Step();
            // Emptying food alone is enough for T.R.A.S.H. to say the depletion line.
            Assert.Equal("Supplies depleted. Even I cannot recycle nothing.", session.Trash.SpeechKey);

            // A restored state with zero health takes one step to disable the controls and open
            // the menu.
            session.Survival.Model.Restore(new SavedSurvival { health = 0, energy = 50, gas = 1, boiler = true });
            Colony.Step();
            Assert.False(session.Player.ControlsEnabled);
            Assert.True(session.Player.MenuOpen);
        }

        [Fact]
        public void EconomySpendsStockThenDockedCargoAndReportsOverflow()
        {
            var stock = new IslandEconomy();
            Assert.Equal(227, stock.Used, 3);
            // With 227 of 400 used, adding 500 metal accepts 173 and a further unit accepts 0. NaN
            // adds nothing, and nothing overflows.
            Assert.Equal(173, stock.Add(Resource.Metal, 500), 3);
            Assert.Equal(0, stock.Add(Resource.Metal, 1));
            Assert.Equal(0, stock.Add(Resource.Water, float.NaN));
            Assert.Equal(0, stock.DockOverflow);
            // The refunded 50 goes past capacity, giving 450 used with 50 counted as dock
            // overflow.
            stock.Refund(Resource.Metal, 50);
            Assert.Equal(450, stock.Used, 3);
            Assert.Equal(50, stock.DockOverflow, 3);

            // With 12 charcoal, 12.01 and -1 are refused, while 12.00005 passes within tolerance
            // and empties the store.
            Assert.False(stock.Spend(Resource.Charcoal, 12.01f));
            Assert.False(stock.Spend(Resource.Charcoal, -1));
            Assert.True(stock.Spend(Resource.Charcoal, 12.00005f));
            Assert.Equal(0, stock.Get(Resource.Charcoal));

            float cargo = 10;
            stock.DockedCargo = r => r == Resource.Food ? cargo : 0;
            stock.SpendDockedCargo = (r, amount) => { if (amount > cargo) return false; cargo -= amount; return true; };
            // Available is 20 in stock plus 10 in cargo. Requests of 30.5 and NaN are refused
            // untouched, while 25 takes all 20 from stock and 5 from cargo.
            Assert.Equal(30, stock.Available(Resource.Food));
            Assert.False(stock.SpendConstruction(Resource.Food, 30.5f));
            Assert.False(stock.SpendConstruction(Resource.Food, float.NaN));
            Assert.Equal(20, stock.Get(Resource.Food));
            Assert.True(stock.SpendConstruction(Resource.Food, 25));
            Assert.Equal(0, stock.Get(Resource.Food));
            Assert.Equal(5, cargo);

            // A refused cargo spend leaves the stock untouched.
            stock.Refund(Resource.Food, 10);
            stock.SpendDockedCargo = (r, amount) => false;
            // The 12 exceeds the 10 in stock, so the refused cargo part fails the whole spend.
            Assert.False(stock.SpendConstruction(Resource.Food, 12));
            Assert.Equal(10, stock.Get(Resource.Food));
        }
    }
}
