/*
 * Each test opens a new colony through Colony.Start and drives its construction system directly,
 * through queueing, painting rectangles, cancelling, priorities, dismantling and merging storage.
 * Most tests turn automation off, so only Work calls, the E key or the test itself advance the
 * orders. The private helpers give each test the same moves: C builds cells, Refusal reads
 * CanPlanSite's reason, Dismantle selects and queues, Stand places the player and Metal reads the
 * stock. The metal figures trace from 120 at the start, which is the amount the cancelling test
 * returns to once every order is refunded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Callaro.Prototype;
using UnityEngine;
using Xunit;

namespace Callaro.Tests
{
    public class ConstructionTests
    {
        /// <summary>
        /// The second coordinate is the island's z axis, kept in Vector2Int.y, which is why
        /// footprints below are ordered by c.y.
        /// </summary>
        static Vector2Int C(int x, int z) => new Vector2Int(x, z);

        /// <summary>The reason CanPlanSite gives without the physics access check ("" when allowed).</summary>
        static string Refusal(IslandConstruction construction, Vector2Int cell, BlueprintKind kind) =>
            construction.CanPlanSite(cell, kind, false, out var reason) ? "" : reason;

        /// <summary>Selects the cell in planning mode and asks for its dismantling, as the Delete key does.</summary>
        static bool Dismantle(IslandConstruction construction, Vector2Int cell)
        {
            // Planning must be on before the selection and the request, because QueueDismantle
            // fails outside planning mode, as the dismantling test shows.
            construction.Planning = true;
            construction.SelectAt(cell);
            return construction.QueueDismantle();
        }

        /// <summary>Puts the player on the deck, east units from a cell's centre.</summary>
        static void Stand(PrototypeSession session, Vector2Int cell, float east = 0) =>
            session.Player.Teleport(session.Island.CellCenter(cell) + new Vector3(east, .18f, 0));

        /// <summary>
        /// One foundation costs 3 and one frame cell costs 8, both charged when the order is
        /// queued.
        /// </summary>
        static float Metal(PrototypeSession session) => session.Economy.Get(Resource.Metal);

        [Fact]
        public void TrashFliesToTheHeadOrderWorksItAndRechargesWhenAutomationIsOff()
        {
            var session = Colony.Start();
            var construction = session.Construction;
            var trash = session.Trash;
            Assert.True(construction.Queue(C(0, -3), BlueprintKind.Foundation));
            Colony.Step();
            string name = PrototypeHud.NameFor(BlueprintKind.Foundation);
            Assert.Equal(GameText.T("Flying to work: {0}", name), trash.State);
            Colony.Until(() => trash.State == GameText.T("Working: {0}", name), 900);
            // Being within 4 units of the cell centre counts as reaching the site, and this is
            // checked only once the state has turned to working.
            Assert.True(Vector3.Distance(trash.transform.position, session.Island.CellCenter(C(0, -3))) < 4);
            Colony.Until(() => construction.HasFoundation(C(0, -3)), 300);
            Assert.Empty(construction.Orders);

            // With automation off and an order waiting, the robot heads for the garage to charge
            // instead of going to the order.
            construction.AutomationEnabled = false;
            Assert.True(construction.Queue(C(1, -3), BlueprintKind.Foundation));
            Colony.Step();
            Assert.Equal(GameText.T("Charging at garage."), trash.State);
            Colony.Until(() => trash.Battery >= trash.Equipment.BatteryCapacity, 900);
            // The charging spot lies 1.2 up and 5 back along z from the garage's building centre,
            // and the robot must sit within .15 of it.
            var garage = construction.BuildingCenter(BlueprintKind.Garage) + new Vector3(0, 1.2f, -5f);
            Assert.True(Vector3.Distance(trash.transform.position, garage) < .15f);
            Colony.Step();
            Assert.Equal(GameText.T("Manual mode."), trash.State);
            // One frame after charging, the state reads manual mode and the new head order still
            // has no progress.
            Assert.Equal(0, construction.Current.Progress);
        }

        [Fact]
        public void HoldingENearTheHeadOrderWorksItOnlyWhileAutomationIsOff()
        {
            var session = Colony.Start();
            var construction = session.Construction;
            // Automation is turned off before queueing, so at first only the player's E key can
            // work the head order.
            construction.AutomationEnabled = false;
            Assert.True(construction.Queue(C(0, -3), BlueprintKind.Foundation));
            Assert.True(construction.Queue(C(3, 3), BlueprintKind.Foundation));
            var head = construction.Current;

            // Standing 4 units east of the head's cell is near enough, and 30 frames of holding E
            // bring its progress to about .5.
            Stand(session, C(0, -3), 4);
            InputDriver.Press(KeyCode.E);
            Colony.Step(30);
            Assert.InRange(head.Progress, .45f, .55f);

            float progress = head.Progress;
            // Six units west is out of reach, so the progress holds.
            Stand(session, C(0, -3), -6);
            Colony.Step(30);
            Assert.Equal(progress, head.Progress);
            // Beside a later order, neither it nor the head moves.
            Stand(session, C(3, 3), -1);
            Colony.Step(30);
            Assert.Equal(progress, head.Progress);
            Assert.Equal(0, construction.Orders[1].Progress);

            construction.AutomationEnabled = true;
            Stand(session, C(0, -3), -1);
            Colony.Step(30);
            InputDriver.Release(KeyCode.E);
            // T.R.A.S.H. is still climbing from its pad, so only E could have moved the order.
            Assert.Equal(progress, head.Progress);
        }

        [Fact]
        public void PlanningASiteRefusesEachBrokenRuleWithItsReason()
        {
            var session = Colony.Start();
            var construction = session.Construction;
            construction.AutomationEnabled = false;
            var economy = session.Economy;

            // A queued dismantle order at (3,3) blocks planning new construction until it is
            // cancelled.
            Assert.True(Dismantle(construction, C(3, 3)));
            Assert.Equal("Finish dismantling before adding construction.", Refusal(construction, C(0, -3), BlueprintKind.Foundation));
            construction.Cancel(construction.Current);

            Assert.Equal("", Refusal(construction, C(0, -3), BlueprintKind.Foundation));
            Assert.Equal("The ICR already exists.", Refusal(construction, C(0, -3), BlueprintKind.ICR));
            Assert.Equal("Frame must connect to the island inside the grid limit.", Refusal(construction, C(5, 0), BlueprintKind.Frame));
            Assert.Equal("", Refusal(construction, C(4, 0), BlueprintKind.Frame));
            Assert.Equal("The whole footprint needs frame.", Refusal(construction, C(4, 0), BlueprintKind.Foundation));
            Assert.Equal("This footprint is occupied.", Refusal(construction, C(-1, -1), BlueprintKind.Foundation));
            Assert.Equal("Surface already exists.", Refusal(construction, C(0, 0), BlueprintKind.Surface));
            Assert.Equal("Each greenhouse module needs soil.", Refusal(construction, C(0, 0), BlueprintKind.Greenhouse));

            // Each Work(100) below finishes only the head order, so the two calls complete the
            // frame and then the foundation.
            Assert.True(construction.Queue(C(4, 0), BlueprintKind.Frame));
            Assert.True(construction.Queue(C(0, -3), BlueprintKind.Foundation));
            Assert.Equal("This footprint is reserved by a work order.", Refusal(construction, C(0, -3), BlueprintKind.Foundation));
            // A 2x2 that meets the reserved cell with its far corner only.
            Assert.Equal("This footprint is reserved by a work order.", Refusal(construction, C(-1, -4), BlueprintKind.Residential));
            construction.Work(100); construction.Work(100);
            // New frame has no surface yet.
            Assert.Equal("Surface is missing.", Refusal(construction, C(4, 0), BlueprintKind.Foundation));
            Assert.Equal("", Refusal(construction, C(4, 0), BlueprintKind.Surface));
            Assert.Equal("Foundation already exists.", Refusal(construction, C(0, -3), BlueprintKind.Foundation));
            // Foundation under the anchor alone does not carry a 2x2.
            Assert.Equal("Foundation must cover the whole footprint.", Refusal(construction, C(0, -3), BlueprintKind.Residential));

            // Spending down to 3 metal leaves exactly one foundation's cost, while a frame cell at
            // 8 is refused.
            economy.Spend(Resource.Metal, economy.Get(Resource.Metal) - 3);
            Assert.Equal("", Refusal(construction, C(0, -2), BlueprintKind.Foundation));
            Assert.Equal("Not enough metal.", Refusal(construction, C(5, 0), BlueprintKind.Frame));
            economy.Refund(Resource.Metal, 100);

            // 103 metal covers these sixteen foundations at 3 each (48), and with sixteen orders
            // queued the seventeenth is refused.
            var free = new[] { C(-3, 0), C(-2, 0), C(-1, 0), C(0, 0), C(1, 0), C(2, 0), C(-3, -1), C(0, -1), C(1, -1), C(2, -1),
                C(0, 1), C(1, 1), C(2, 1), C(3, 1), C(-3, 3), C(-2, 3) };
            foreach (var cell in free) Assert.True(construction.Queue(cell, BlueprintKind.Foundation));
            Assert.Equal("The work queue is full.", Refusal(construction, C(-1, 3), BlueprintKind.Foundation));
        }

        [Fact]
        public void PaintingARectangleChargesNewCellsOnlyAndCompletesEveryCell()
        {
            var session = Colony.Start();
            var construction = session.Construction;
            construction.AutomationEnabled = false;
            Assert.True(construction.Queue(C(2, -3), BlueprintKind.Foundation));
            construction.Work(100);
            // Queueing and working one foundation takes 120 to 117.
            Assert.Equal(117, Metal(session));

            // Corners in either order; the cell with foundation is skipped and not charged.
            Assert.True(construction.QueueRectangle(C(3, -2), C(2, -3), BlueprintKind.Foundation));
            // The reserved cells come out ordered by x and then by the second coordinate, and
            // three new cells at 3 each take 117 to 108.
            Assert.Equal(new[] { C(2, -2), C(3, -3), C(3, -2) }, construction.Current.Reserved);
            Assert.Equal(108, Metal(session));
            // The rectangle is a single order, so one Work(100) completes all three of its cells.
            construction.Work(100);
            Assert.Empty(construction.Orders);
            Assert.All(new[] { C(2, -3), C(2, -2), C(3, -3), C(3, -2) }, c => Assert.True(construction.HasFoundation(c)));
            // Repainting the finished square finds no new cell, so it is refused and charges
            // nothing.
            Assert.False(construction.QueueRectangle(C(2, -3), C(3, -2), BlueprintKind.Foundation));
            Assert.Equal("No new tiles in this selection.", construction.Notice);
            Assert.Equal(108, Metal(session));

            Assert.False(construction.QueueRectangle(C(0, 0), C(0, 0), BlueprintKind.Storage));
            Assert.Equal("Only frame, surface, soil and foundation can be painted.", construction.Notice);

            // Frame is laid nearest the island first, whichever corner the drag began at.
            Assert.True(construction.QueueRectangle(C(-6, 0), C(-4, 0), BlueprintKind.Frame));
            Assert.Equal(new[] { C(-4, 0), C(-5, 0), C(-6, 0) }, construction.Current.Reserved);
            // Three frame cells at 8 each take 108 to 84.
            Assert.Equal(84, Metal(session));
            construction.Work(100);
            Assert.True(new[] { C(-4, 0), C(-5, 0), C(-6, 0) }.All(session.Island.HasTile));

            Assert.False(construction.QueueRectangle(C(5, 5), C(6, 6), BlueprintKind.Frame));
            Assert.Equal("Frame must connect to the island inside the grid limit.", construction.Notice);
            // Both of these frame rectangles are refused with the same message that the
            // single-cell frame check gives.
            Assert.False(construction.QueueRectangle(C(4, 0), C(9, 0), BlueprintKind.Frame));
            Assert.Equal("Frame must connect to the island inside the grid limit.", construction.Notice);

            // Each cell alone is affordable, the two together are not.
            session.Economy.Spend(Resource.Metal, Metal(session) - 5);
            Assert.False(construction.QueueRectangle(C(2, -3), C(3, -3), BlueprintKind.Terrain));
            Assert.Equal("Not enough metal.", construction.Notice);
            // The refused rectangle queues no order at all, not even for its affordable first
            // cell.
            Assert.Empty(construction.Orders);
        }

        [Fact]
        public void CancellingRefundsTheOrderCostOnce()
        {
            var session = Colony.Start();
            var construction = session.Construction;
            construction.AutomationEnabled = false;
            Assert.True(construction.Queue(C(4, 0), BlueprintKind.Frame));
            Assert.True(construction.QueueRectangle(C(0, -3), C(2, -3), BlueprintKind.Foundation));
            // The frame's 8 plus the three painted foundations' 9 take 120 to 103.
            Assert.Equal(103, Metal(session));
            var painted = construction.Orders[1];
            // Cancelling the painted order refunds its 9, taking 103 to 112, and a second cancel
            // of the same order returns nothing more.
            construction.Cancel(painted);
            Assert.Equal(112, Metal(session));
            Assert.Equal("Work canceled. Reserved metal returned.", construction.Notice);
            construction.Cancel(painted);
            Assert.Equal(112, Metal(session));
            construction.Cancel(construction.Current);
            // Cancelling the frame returns its 8, back to the starting 120.
            Assert.Equal(120, Metal(session));
            Assert.Empty(construction.Orders);
            // The cancelled cells are free to plan again.
            Assert.Equal("", Refusal(construction, C(1, -3), BlueprintKind.Foundation));
        }

        [Fact]
        public void HigherPriorityRunsFirstAndEqualPrioritiesKeepArrivalOrder()
        {
            var session = Colony.Start();
            var construction = session.Construction;
            construction.AutomationEnabled = false;
            var cells = new[] { C(0, -3), C(1, -3), C(2, -3), C(3, -3), C(-3, -3), C(-3, 0), C(-2, 0) };
            // The priorities 5 and -1 come back below as 3 and 0.
            var priorities = new[] { 1, 3, 1, 2, 3, 5, -1 };
            for (int i = 0; i < cells.Length; i++) Assert.True(construction.Queue(cells[i], BlueprintKind.Foundation, priorities[i]));
            // The painted rectangle takes SelectedPriority 2 and becomes one order listed under
            // its cell (0,0).
            construction.SelectedPriority = 2;
            Assert.True(construction.QueueRectangle(C(0, 0), C(1, 0), BlueprintKind.Foundation));
            // Orders sort highest priority first and keep their queueing order within a priority:
            // (1,-3), (-3,-3) and (-3,0) at 3, then (3,-3) and the rectangle at 2, then (0,-3) and
            // (2,-3) at 1, then (-2,0) at 0.
            Assert.Equal(new[] { C(1, -3), C(-3, -3), C(-3, 0), C(3, -3), C(0, 0), C(0, -3), C(2, -3), C(-2, 0) },
                construction.Orders.Select(o => o.Cell));
            Assert.Equal(new[] { 3, 3, 3, 2, 2, 1, 1, 0 }, construction.Orders.Select(o => o.Priority));
            // Work(100) finishes only the head order, so (1,-3) gets its foundation and (0,-3),
            // queued first, does not.
            construction.Work(100);
            Assert.True(construction.HasFoundation(C(1, -3)));
            Assert.False(construction.HasFoundation(C(0, -3)));
        }

        [Fact]
        public void DismantlingRefundsSalvageAndRefusesUnsafeRemovals()
        {
            var session = Colony.Start();
            var construction = session.Construction;
            construction.AutomationEnabled = false;
            var economy = session.Economy;
            Stand(session, C(-3, 0));

            // Planning mode and a selection are both needed.
            construction.SelectAt(C(3, 3));
            // Outside planning mode a selection gives nothing to dismantle, and in planning mode a
            // cleared selection is refused with its own notice.
            Assert.False(construction.QueueDismantle());
            construction.Planning = true;
            construction.ClearSelection();
            Assert.False(construction.QueueDismantle());
            Assert.Equal("Select a building or frame on the map first.", construction.Notice);

            Assert.False(Dismantle(construction, C(-1, -1)));
            Assert.Equal("The ICR is the island anchor and cannot be dismantled.", construction.Notice);
            Stand(session, C(3, 3));
            Assert.False(Dismantle(construction, C(3, 3)));
            Assert.Equal("Move the player away from the selected footprint first.", construction.Notice);
            Stand(session, C(-3, 0));
            Assert.True(construction.Queue(C(0, -3), BlueprintKind.Foundation));
            // A queued construction order blocks dismantling until it is cancelled.
            Assert.False(Dismantle(construction, C(3, 3)));
            Assert.Equal("Finish construction before dismantling.", construction.Notice);
            construction.Cancel(construction.Current);

            // With (2,-3) queued, taking (3,-2) too would leave the corner (3,-3) cut off.
            Assert.True(Dismantle(construction, C(2, -3)));
            Assert.False(Dismantle(construction, C(3, -2)));
            Assert.Equal("Removing this frame would split the island.", construction.Notice);
            // A player who walks onto the footprint holds the finished work until they leave.
            var order = construction.Current;
            Stand(session, C(2, -3));
            construction.Work(100);
            Assert.True(session.Island.HasTile(C(2, -3)));
            // While the player stands on the footprint, Work(100) stops .05 short of the duration
            // and the frame at (2,-3) stays.
            Assert.Equal(order.Duration - .05f, order.Progress, 3);
            Assert.Equal("Move the player away from the selected footprint first.", construction.Notice);
            Stand(session, C(-3, 0));
            // Once the player has left, the remaining .05 is finished by Work(.1f), and the
            // frame's salvage of 4 takes 120 to 124.
            construction.Work(.1f);
            Assert.False(session.Island.HasTile(C(2, -3)));
            Assert.Equal(124, Metal(session));

            // Selecting (-1,2) takes in the whole boiler over (-1,1) and (-1,2), and its salvage
            // of 10 takes 124 to 134.
            Assert.True(Dismantle(construction, C(-1, 2)));
            Assert.Equal(new[] { C(-1, 1), C(-1, 2) }, construction.Current.Reserved.OrderBy(c => c.y));
            construction.Work(100);
            Assert.Equal(0, construction.Count(BlueprintKind.Boiler));
            Assert.Equal(134, Metal(session));

            // Room for 40 more: enough for a frame's 4, not for a module's 5 once its 37.5 capacity goes.
            economy.Refund(Resource.Water, economy.Capacity - economy.Used - 40);
            Assert.False(Dismantle(construction, C(1, -2)));
            Assert.Equal("Make storage room for reclaimed metal first.", construction.Notice);
            // A frame at (3,3) reclaims only 4, which fits in the 40 of room, and its order is
            // cancelled at once so that the later checks start with an empty queue.
            Assert.True(Dismantle(construction, C(3, 3)));
            construction.Cancel(construction.Current);

            // The dock stays while the docked ship holds cargo, and while the ship is away.
            var expedition = session.Expedition;
            // The private cargo dictionary is reached by reflection, so one unit of food can be
            // set without making a voyage.
            var cargo = (Dictionary<Resource, float>)typeof(ExpeditionSystem)
                .GetField("cargo", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(expedition);
            cargo[Resource.Food] = 1;
            Assert.False(Dismantle(construction, C(1, 2)));
            Assert.Equal("Return the ship and unload its cargo first.", construction.Notice);
            cargo[Resource.Food] = 0;
            // Starting a mission sends the ship away, and that refuses the dock at (1,2) as well.
            Assert.True(expedition.BeginMission(MissionKind.Procgen, 0, 42));
            Assert.False(Dismantle(construction, C(1, 2)));
            Assert.Equal("Return the ship and unload its cargo first.", construction.Notice);
            Assert.Empty(construction.Orders);
        }

        [Fact]
        public void StorageModulesMergeIntoOneRecordAndRefuseASplit()
        {
            var session = Colony.Start();
            var construction = session.Construction;
            construction.AutomationEnabled = false;
            var economy = session.Economy;
            Stand(session, C(-3, 0));
            // The colony starts with a storage module at (1,-2), and the merged building keeps the
            // Id of that module's record.
            var seeded = construction.At(C(1, -2));
            float capacity = economy.Capacity;
            Assert.True(construction.QueueRectangle(C(1, -1), C(1, 0), BlueprintKind.Foundation));
            construction.Work(100);

            // A module at (1,0) does not touch (1,-2), so it makes a second storage record.
            Assert.True(construction.Queue(C(1, 0), BlueprintKind.Storage));
            construction.Work(100);
            Assert.Equal(2, construction.Count(BlueprintKind.Storage));
            // The middle module joins both records under the first neighbour's Id.
            Assert.True(construction.Queue(C(1, -1), BlueprintKind.Storage));
            construction.Work(100);
            var merged = construction.At(C(1, 0));
            Assert.Equal(1, construction.Count(BlueprintKind.Storage));
            Assert.Same(merged, construction.At(C(1, -2)));
            Assert.Equal(seeded.Id, merged.Id);
            Assert.Equal(3, merged.Cells.Count);
            // The two new modules add 37.5 capacity each, 75 in all.
            Assert.Equal(capacity + 75, economy.Capacity);

            // Taking the middle module (1,-1) would leave (1,-2) and (1,0) apart, so it is
            // refused.
            Assert.False(Dismantle(construction, C(1, -1)));
            Assert.Equal("Removing this module would split the building.", construction.Notice);
            float metal = Metal(session);
            // Removing the end module (1,0) leaves one record with the seeded Id, 37.5 less
            // capacity and 5 more metal.
            Assert.True(Dismantle(construction, C(1, 0)));
            construction.Work(100);
            var left = construction.At(C(1, -2));
            Assert.Equal(1, construction.Count(BlueprintKind.Storage));
            Assert.Equal(seeded.Id, left.Id);
            Assert.Equal(new[] { C(1, -2), C(1, -1) }, left.Cells.OrderBy(c => c.y));
            Assert.Equal(capacity + 37.5f, economy.Capacity);
            Assert.Equal(metal + 5, Metal(session));
        }
    }
}
