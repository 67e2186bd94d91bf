/*
 * Tests the automaton expedition: launching from mission control, the Outbound, Exploring,
 * Returning and Docked phases, signal loss and reconnect, battery drain and charge, mining, cargo
 * handling, upgrades and dock crafting. Most tests start a fresh colony with Colony.Start and move
 * time forward with Colony.Step, where 60 steps make one second of battery use, as the chassis
 * test shows. Away additionally launches a mission and flies until the expedition is remote.
 * Several tests capture save data, edit it and reload it through Colony.Write and Continue to
 * reach a state directly.
 */
using System.Linq;
using System.Reflection;
using Callaro.Prototype;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Callaro.Tests
{
    public class ExpeditionTests
    {
        /// <summary>
        /// A point 8 units on the negative z side of the destination, raised 0.7. Return requests
        /// succeed here, whereas 10 units on the positive side they are refused.
        /// </summary>
        static Vector3 Landing(ExpeditionSystem e) => e.Destination + new Vector3(0, .7f, -8);

        /// <summary>
        /// Keeps only buttons whose direct parent has the given panel name, so the caller can index
        /// a panel's buttons in order.
        /// </summary>
        static Button[] Buttons(PrototypeSession session, string panel) =>
            session.Missions.GetComponentsInChildren<Button>().Where(b => b.transform.parent.name == panel).ToArray();

        /// <summary>
        /// Defaults to the procedural mission at index 0. Flight must end with the automaton
        /// remote, or the caller's test fails here.
        /// </summary>
        static PrototypeSession Away(MissionKind kind = MissionKind.Procgen, int index = 0)
        {
            var session = Colony.Start();
            Assert.True(session.Missions.Launch(kind, index));
            Colony.Flight(session);
            Assert.True(session.Expedition.Remote);
            return session;
        }

        [Fact]
        public void MissionControlLaunchesAFlightThatReturnsFromTheShip()
        {
            var session = Colony.Start();
            var e = session.Expedition;
            Assert.True(session.Missions.Open());
            Colony.Click(Colony.FindButton("Procedural run - resources and loot"));
            // Clicking launches at once: the phase becomes Outbound, the menu closes and the
            // player loses control until the automaton lands.
            Assert.Equal(ExpeditionPhase.Outbound, e.Phase);
            Assert.False(session.Missions.IsOpen);
            Assert.False(session.Player.ControlsEnabled);
            // Gives the flight up to 400 steps to arrive.
            Colony.Until(() => e.Remote, 400);
            Assert.Equal(ExpeditionPhase.Exploring, e.Phase);
            Assert.Same(e.Automaton, session.ActivePilot);
            Assert.True(e.Automaton.ControlsEnabled);

            // Ten units on the positive z side of the destination is away from the landing point,
            // so the return is refused and the automaton stays remote.
            e.Automaton.Teleport(e.Destination + new Vector3(0, .7f, 10));
            Assert.False(e.RequestReturn());
            Assert.Equal("Return to the ship to leave this mission.", e.Notice);
            Assert.True(e.Remote);
            e.Automaton.Teleport(Landing(e));
            // Pressing R at the landing point starts the return and hands control back to the
            // player at once.
            Colony.Press(KeyCode.R);
            Assert.Equal(ExpeditionPhase.Returning, e.Phase);
            Assert.Same(session.Player, session.ActivePilot);
            Assert.True(session.Player.ControlsEnabled);
            Colony.Until(() => e.Phase == ExpeditionPhase.Docked, 400);
            // A procedural run never counts toward campaign progress.
            Assert.Equal(0, e.CompletedCampaignMissions);
        }

        [Fact]
        public void LaunchIsRefusedWhenTheExpeditionCannotGo()
        {
            var session = Colony.Start();
            var e = session.Expedition;
            // Campaign mission 1 is locked before mission 0 is done, and -1 is refused as an
            // index.
            Assert.False(session.Missions.Launch(MissionKind.Campaign, 1));
            Assert.False(session.Missions.Launch(MissionKind.Campaign, -1));
            session.Player.Teleport(session.Construction.IcrPosition);
            // An open planner blocks a launch.
            Assert.True(session.Planner.Begin());
            Assert.False(e.Launch());
            session.Planner.End();
            // Sprinting costs 1.25 a second, as the swap test shows, so 100 seconds empties the
            // battery.
            e.DrainActivity(100, true);
            Assert.False(session.Missions.Launch(MissionKind.Procgen, 0));
            Assert.Equal("Automaton is charging at the dock.", e.Notice);
            Assert.Equal(ExpeditionPhase.Docked, e.Phase);

            // Charging at 5 a second, it may go after four seconds; then it is away.
            Colony.Step(250);
            // 250 steps are about 4.2 seconds, which at 5 a second charges about 21.
            Assert.True(session.Missions.Launch(MissionKind.Procgen, 0));
            // While away, starting another mission, launching again or opening mission control is
            // refused.
            Assert.False(e.BeginMission(MissionKind.Procgen, 0, 1));
            Assert.False(e.Launch());
            Assert.False(session.Missions.Open());

            // A dock queued for dismantling counts as missing, and so does a missing garage.
            session = Colony.Start();
            var data = session.Saves.Capture();
            var dock = data.buildings.First(b => b.kind == (int)BlueprintKind.Dock);
            // Replaces the save's orders with a single dismantle order that targets the dock and
            // reserves its cells.
            data.orders = new[] { new SavedOrder { cell = dock.anchor, kind = dock.kind, priority = 1, dismantle = true, target = dock.id, reserved = dock.cells } };
            Colony.Write(data);
            session = Colony.Continue();
            Assert.False(session.Expedition.Launch());
            Assert.Equal("Expedition needs a dock and garage.", session.Expedition.Notice);
            // Cancelling the dismantle order brings the dock back into use without a reload.
            session.Construction.Cancel(session.Construction.Orders[0]);
            Assert.True(session.Expedition.Launch());

            data.orders = new SavedOrder[0];
            // Reuses the captured data with no orders and without any garage building.
            data.buildings = data.buildings.Where(b => b.kind != (int)BlueprintKind.Garage).ToArray();
            Colony.Write(data);
            session = Colony.Continue();
            Assert.False(session.Expedition.Launch());
            Assert.Equal("Expedition needs a dock and garage.", session.Expedition.Notice);
        }

        [Fact]
        public void CampaignMissionsUnlockInOrderAndTheAutopilotFliesHome()
        {
            var session = Colony.Start();
            var e = session.Expedition;
            Assert.True(session.Missions.Open());
            // Campaign entries are the buttons with an empty name in the "Mission choices" panel;
            // the second stays locked until the first is done.
            var campaign = Buttons(session, "Mission choices").Where(b => b.name == "").ToArray();
            Assert.False(campaign[1].interactable);
            Colony.Click(campaign[0]);
            Colony.Flight(session);
            Assert.Equal(MissionKind.Campaign, e.MissionType);
            // Recovering every autopilot antenna in the mission scene meets the objective.
            foreach (var antenna in e.MissionScene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<AutopilotAntenna>()))
                Assert.True(e.RecoverNetworkPickup(antenna.Index, antenna.transform.position, false));
            Assert.True(e.ObjectiveMet);
            Assert.True(e.RequestReturn());
            Colony.Flight(session);
            Assert.Equal(1, e.CompletedCampaignMissions);
            Assert.True(e.AutopilotUnlocked);

            // Completing mission 0 unlocks index 1 only.
            Assert.False(session.Missions.Launch(MissionKind.Campaign, 2));
            Assert.True(session.Missions.Launch(MissionKind.Campaign, 1));
            Colony.Flight(session);
            // With autopilot unlocked, losing the signal turns the robot home with its cargo
            // instead of stranding it.
            e.LoseSignal();
            Assert.Equal(ExpeditionPhase.Returning, e.Phase);
            Assert.Equal("Autopilot: signal lost. Returning with cargo.", e.Notice);
            Colony.Flight(session);
            // Mission 2 needed 15 metal, so it does not count.
            Assert.Equal(1, e.CompletedCampaignMissions);
        }

        [Fact]
        public void ARecoveredFlightRecorderStaysGoneWhenTheSaveIsLoaded()
        {
            var session = Colony.Start();
            var data = session.Saves.Capture();
            var saved = data.expedition;
            // Puts the save in the middle of campaign mission 3, exploring, with the clue already
            // recovered and the automaton at the landing point.
            saved.type = (int)MissionKind.Campaign; saved.mission = 3; saved.completed = 3; saved.seed = 4103;
            saved.phase = (int)ExpeditionPhase.Exploring; saved.travel = 1; saved.clue = true;
            saved.automaton = Landing(session.Expedition);
            Colony.Write(data);
            var e = Colony.Continue().Expedition;
            Assert.True(e.Remote && e.ClueRecovered);
            // Loading must not spawn the beacon again once the clue has been taken.
            Assert.Empty(e.MissionScene.GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<MissionBeacon>()));
        }

        [Fact]
        public void ARobotThatWalksOutOfTheEntranceIsPutBackAtItsLandingPoint()
        {
            var e = Away().Expedition;
            InputDriver.Press(KeyCode.S);
            // Holds S for 150 steps, about 2.5 seconds, walking backward past the entrance, then
            // lets 90 steps pass for the robot to be reset.
            Colony.Step(150);
            InputDriver.Release(KeyCode.S);
            Colony.Step(90);
            Assert.True(e.SignalAvailable && e.Automaton.ControlsEnabled);
            // The robot must end up within one unit of the landing point.
            Assert.True(Vector3.Distance(Landing(e), e.Automaton.transform.position) < 1);
        }

        [Fact]
        public void LostSignalIsReconnectedOnlyInRangeWithCharge()
        {
            var session = Away();
            var e = session.Expedition;
            var deposit = e.Deposits.First(d => d.gameObject.activeInHierarchy);
            Colony.Press(KeyCode.L);
            Assert.False(e.SignalAvailable);
            Assert.True(e.Remote);
            Assert.False(e.Automaton.ControlsEnabled);
            Assert.Equal("Signal lost. F: reconnect / B: battery / return at ship.", e.Notice);
            // Without a signal, mining yields nothing even on the deposit.
            Assert.Equal(0, e.MineFor(deposit, 2, 0, deposit.transform.position));

            // One hundred units on the negative z side of the destination is out of reconnect
            // range.
            e.Automaton.Teleport(e.Destination + new Vector3(0, 0, -100));
            Assert.False(e.Reconnect());
            e.Automaton.Teleport(Landing(e));
            Colony.Press(KeyCode.F);
            Assert.True(e.SignalAvailable);
            Assert.True(e.Automaton.ControlsEnabled);

            // An empty battery drops the link and keeps it down.
            e.DrainActivity(1000, true);
            Colony.Step();
            Assert.False(e.SignalAvailable);
            Assert.False(e.Reconnect());
            // Returning at the ship works with the link down.
            Colony.Press(KeyCode.R);
            Assert.Equal(ExpeditionPhase.Returning, e.Phase);
        }

        [Fact]
        public void MiningNeedsReachAndCarriesWorkOverOnOneDeposit()
        {
            var session = Away(MissionKind.Campaign, 0);
            var e = session.Expedition;
            var metal = e.Deposits.First(d => d.Resource == Resource.Metal);
            var wood = e.Deposits.First(d => d.Resource == Resource.CharredWood);
            Vector3 at = metal.transform.position, atWood = wood.transform.position;
            // Standing 0.1 beyond reach yields nothing and costs no battery.
            Assert.Equal(0, e.MineFor(metal, 2, 0, at + Vector3.right * (e.Equipment.Reach + .1f)));
            Assert.Equal(100, e.Battery);
            Assert.Equal(0, e.MineFor(metal, .5f, 0, at));
            Assert.Equal(0, e.MineFor(wood, .5f, 0, atWood));
            // Work on the wood deposit carries over: 0.5 then 0.6 seconds give the first unit, and
            // 0.9 more gives the second.
            Assert.Equal(1, e.MineFor(wood, .6f, 0, atWood));
            Assert.Equal(1, e.MineFor(wood, .9f, 0, atWood));
            Assert.Equal(2, e.CargoAmount(Resource.CharredWood));
            // Two units mined leave 3, so the deposit held 5 wood.
            Assert.Equal(3, wood.Remaining);
            // The battery ends at 97.75.
            Assert.Equal(100 - .9 * 2.5, e.Battery, 3);
            // Thirty seconds on metal is capped by the deposit: it yields 5 and empties it.
            Assert.Equal(5, e.MineFor(metal, 30, 0, at));
            Assert.Equal(0, metal.Remaining);

            // Mining stops where the battery does.
            e.DrainActivity((e.Battery - 2.25f) / .25f, false);
            // The remaining charge is enough for two more wood units before the battery reaches
            // zero.
            Assert.Equal(2, e.MineFor(wood, 30, 0, atWood));
            Assert.Equal(0, e.Battery, 3);
            Assert.Equal(0, e.MineFor(wood, 30, 0, atWood));

            // A hold with less than one unit free is full.
            Assert.True(e.RequestReturn());
            Colony.Flight(session);
            var saved = e.Capture();
            saved.phase = (int)ExpeditionPhase.Exploring; saved.battery = 100;
            // Re-imports the expedition as exploring with a full battery and the hold filled to
            // 3.5 below capacity.
            saved.cargo[(int)Resource.Food] = e.CargoCapacity - 3.5f;
            e.Import(saved);
            var food = e.Deposits.First(d => d.Resource == Resource.Food);
            // Three units fit into the 3.5 free; the 0.5 left is under one unit, so the next
            // attempt yields 0 and reports a full hold.
            Assert.Equal(3, e.MineFor(food, 30, 0, food.transform.position));
            Assert.Equal(0, e.MineFor(food, 30, 0, food.transform.position));
            Assert.Equal("Cargo full. Return to the ship.", e.Notice);
        }

        [Fact]
        public void BatteryDrainsAwayFasterWhenSprintingAndChargesDocked()
        {
            var session = Colony.Start();
            var e = session.Expedition;
            // The chassis upgrade divides drain by 1.2, so one second of walking costs 0.25 / 1.2.
            Assert.True(e.UpgradeRobot(false, RobotSlot.Chassis));
            Assert.True(session.Missions.Launch(MissionKind.Procgen, 0));
            Colony.Flight(session);
            Colony.Step(60);
            Assert.Equal(100 - .25 / 1.2, e.Battery, .01);
            // Sprinting costs five times as much; the robot's own walk needs the floor under it.
            float battery = e.Battery;
            // Two seconds of sprinting cost 2.5 / 1.2, five times the walking rate.
            e.DrainActivity(2, true);
            Assert.Equal(battery - 2.5 / 1.2, e.Battery, .001);
            // Draining far past empty leaves the battery at exactly 0.
            e.DrainActivity(1000, false);
            Assert.Equal(0, e.Battery);
            e.Automaton.Teleport(Landing(e));
            Assert.True(e.RequestReturn());
            Colony.Flight(session);
            Colony.Step(60);
            // One second (60 steps) docked charges 5 from empty.
            Assert.Equal(5, e.Battery, .1);
        }

        [Fact]
        public void CargoIsUnloadedOnArrivalUnlessKeptAboard()
        {
            var session = Away();
            var e = session.Expedition;
            var economy = session.Economy;
            var deposit = e.Deposits.First(d => d.Resource == Resource.Metal);
            float metal = economy.Get(Resource.Metal);
            Assert.Equal(3, e.MineFor(deposit, 3, 0, deposit.transform.position));
            // Adds 200 water before the return, and it is spent again after the notice check.
            economy.Refund(Resource.Water, 200);
            Assert.True(e.RequestReturn());
            Colony.Flight(session);
            Assert.Equal(0, e.CargoUsed);
            // The three mined metal are added to the island stock on arrival, and the hold is
            // emptied.
            Assert.Equal(metal + 3, economy.Get(Resource.Metal));
            Assert.StartsWith("Cargo unloaded. Dock overflow:", e.Notice);
            economy.Spend(Resource.Water, 200);

            // With retention on, the next trip's cargo stays aboard at the dock.
            e.ToggleCargoRetention();
            Assert.True(e.KeepCargoAboard);
            Assert.True(session.Missions.Launch(MissionKind.Procgen, 0));
            Colony.Flight(session);
            deposit = e.Deposits.First(d => d.Resource == Resource.Metal);
            Assert.Equal(3, e.MineFor(deposit, 3, 0, deposit.transform.position));
            Assert.True(e.RequestReturn());
            Colony.Flight(session);
            Assert.Equal(3, e.DockedCargo(Resource.Metal));
            // Available counts the 3 unloaded on the first trip plus the 3 aboard.
            Assert.Equal(metal + 6, economy.Available(Resource.Metal));
            // Three metal kept aboard adds 0.45 extra mass.
            Assert.Equal(.45, session.Survival.Counts().ExtraMass, 3);

            // Building takes the island's stock first, then the docked cargo.
            Assert.True(economy.SpendConstruction(Resource.Metal, metal + 4));
            Assert.Equal(0, economy.Get(Resource.Metal));
            Assert.Equal(2, e.CargoAmount(Resource.Metal));
            // Turning retention off unloads the 2 remaining metal into the island stock.
            e.ToggleCargoRetention();
            Assert.Equal(0, e.CargoUsed);
            Assert.Equal(2, economy.Get(Resource.Metal));
        }

        [Fact]
        public void UpgradesCostMetalAndPartsUpToTierTwo()
        {
            var session = Colony.Start();
            var e = session.Expedition;
            var economy = session.Economy;
            Assert.True(session.Missions.Open());
            Colony.Click(Colony.FindButton("Automaton equipment"));
            var slots = Buttons(session, "Robot modules");
            Colony.Click(slots[(int)RobotSlot.Backpack]);
            // Starting from 120 metal and 12 parts, level 1 costs 3 metal and 1 part and raises
            // capacity to 300.
            Assert.Equal(1, e.Equipment.Level(RobotSlot.Backpack));
            Assert.Equal(300, e.CargoCapacity);
            Assert.Equal(117, economy.Get(Resource.Metal));
            Assert.Equal(11, economy.Get(Resource.SpareParts));
            Colony.Click(slots[(int)RobotSlot.Backpack]);
            // Level 2 costs 6 metal and 2 parts. After it the button is disabled and further
            // upgrades are refused without spending anything.
            Assert.Equal(2, e.Equipment.Level(RobotSlot.Backpack));
            Assert.Equal(111, economy.Get(Resource.Metal));
            Assert.Equal(9, economy.Get(Resource.SpareParts));
            Assert.False(slots[(int)RobotSlot.Backpack].interactable);
            Assert.False(e.UpgradeRobot(false, RobotSlot.Backpack));
            Assert.Equal(111, economy.Get(Resource.Metal));

            // Switching to the T.R.A.S.H. tab makes the same slot buttons upgrade T.R.A.S.H.'s
            // equipment, not the automaton's, for 3 metal (111 to 108).
            Colony.Click(Colony.FindButton("T.R.A.S.H. equipment"));
            Colony.Click(slots[(int)RobotSlot.Battery]);
            Assert.Equal(1, session.Trash.Equipment.Level(RobotSlot.Battery));
            Assert.Equal(0, e.Equipment.Level(RobotSlot.Battery));

            // Short of parts, nothing at all is spent.
            float parts = economy.Get(Resource.SpareParts);
            economy.Spend(Resource.SpareParts, parts);
            Assert.False(e.UpgradeRobot(false, RobotSlot.Chassis));
            // The refused upgrade leaves the metal at 108.
            Assert.Equal(108, economy.Get(Resource.Metal));
            economy.Refund(Resource.SpareParts, parts);
            session.Missions.Close();
            Assert.True(session.Missions.Launch(MissionKind.Procgen, 0));
            // Upgrades are refused while the automaton is away.
            Assert.False(e.UpgradeRobot(false, RobotSlot.Chassis));
            Assert.Equal(0, e.Equipment.Level(RobotSlot.Chassis));
        }

        [Fact]
        public void BatteryPacksAndSparePartsAreMadeAtTheDockAndSwappedAway()
        {
            var session = Colony.Start();
            var e = session.Expedition;
            var economy = session.Economy;
            float charcoal = economy.Get(Resource.Charcoal);
            Assert.True(session.Missions.Open());
            Colony.Click(Colony.FindButton("Prepare battery (2 charcoal)"));
            // Each battery pack costs 2 charcoal, so the click and one more call cost 4 charcoal
            // for two packs. Another call with four held is refused.
            Assert.Equal(3, e.SpareBatteries);
            Assert.True(e.PrepareBattery());
            Assert.False(e.PrepareBattery());
            Assert.Equal(4, e.SpareBatteries);
            Assert.Equal(charcoal - 4, economy.Get(Resource.Charcoal), .05);
            Colony.Click(Colony.FindButton("Part (2 metal)"));
            Assert.Equal(13, economy.Get(Resource.SpareParts));
            // One part costs 2 metal, taking 120 metal and 12 parts to 118 and 13.
            Assert.Equal(118, economy.Get(Resource.Metal));
            economy.Spend(Resource.Metal, 117);
            // With 1 metal left, crafting is refused and no part is made.
            Assert.False(e.CraftSparePart());
            Assert.Equal(13, economy.Get(Resource.SpareParts));
            economy.Refund(Resource.Metal, 117);
            // Swapping is refused while docked.
            Assert.False(e.SwapBattery());

            session.Missions.Close();
            Assert.True(session.Missions.Launch(MissionKind.Procgen, 0));
            Colony.Flight(session);
            Assert.False(e.SwapBattery());
            Assert.False(e.PrepareBattery());
            // Away, only swapping works; preparing batteries and crafting parts are dock jobs.
            Assert.False(e.CraftSparePart());
            for (int spare = 3; spare >= 0; spare--)
            {
                // Forty seconds of sprinting drain 50. Each press of B at the landing point
                // refills to 100 and uses one spare, counting down from 3 to 0.
                e.DrainActivity(40, true);
                e.Automaton.Teleport(Landing(e));
                Colony.Press(KeyCode.B);
                Assert.Equal(100, e.Battery, 1);
                Assert.Equal(spare, e.SpareBatteries);
            }
            e.DrainActivity(40, true);
            // With no spares left the swap is refused and the battery stays at 50.
            Assert.False(e.SwapBattery());
            Assert.Equal(50, e.Battery, 1);
        }
    }
}
