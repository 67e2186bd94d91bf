/*
 * These tests read the HUD's labels and minimap straight from the session's transform hierarchy
 * and compare them with the economy, island and expedition state. Text joins every non-empty
 * TextMeshPro label under "HUD". Minimap lists the names of the active child cells of the minimap.
 * ScreenPoint turns a world point into a mouse position through the planner's top-down camera, so
 * a click can aim at a chosen cell. Expected strings go through GameText.T, so they use the same
 * wording and number formats as the game.
 */
using System;
using System.Linq;
using System.Reflection;
using Callaro.Prototype;
using TMPro;
using UnityEngine;
using Xunit;

namespace Callaro.Tests
{
    public class HudTests
    {
        [Fact]
        public void HudShowsStatusCyclesModesAndScansNearbyRooms()
        {
            var session = Colony.Start();
            // The starting amounts are indexed by (int)r, so their order must follow the Resource
            // enum. Metal is 120, as the later check shows.
            var starter = new[] { 120f, 25, 60, 35, 50, 35, 12 };
            foreach (Resource r in Enum.GetValues<Resource>())
                Assert.Contains(GameText.T("{0}: {1:0}", GameText.T(r.ToString()), starter[(int)r]), Text(session));
            Assert.Contains(GameText.T("Storage {0:0}/{1:0}", session.Economy.Used, session.Economy.Capacity), Text(session));
            // The minimap names the cell the player is standing on as "Tile " followed by the
            // cell.
            Assert.Contains("Tile " + session.Island.CellAt(session.Player.transform.position), Minimap(session));

            // H cycles the HUD: the first press hides everything, the second shows only the
            // minimap, and the third brings back the status text.
            Colony.Press(KeyCode.H);
            Assert.Equal(HudMode.Hidden, session.Hud.Mode);
            Assert.Equal("", Text(session));
            Assert.Empty(Minimap(session));
            Colony.Press(KeyCode.H);
            Assert.Equal(HudMode.MiniMap, session.Hud.Mode);
            Assert.NotEmpty(Minimap(session));
            Colony.Press(KeyCode.H);
            Assert.Contains(GameText.T("{0}: {1:0}", GameText.T("Metal"), 120), Text(session));

            var expedition = session.Expedition;
            // Flight and two more frames carry the mission to the point where the automaton is
            // under remote control.
            Assert.True(expedition.BeginMission(MissionKind.Procgen, 0, 42));
            Colony.Flight(session);
            Colony.Step(2);
            Assert.True(expedition.Remote);
            var robot = expedition.Automaton.transform.position;
            // The room nearest the automaton is taken as the current cell for the scanner.
            var here = expedition.Rooms.OrderBy(r => Vector3.Distance(r.transform.position, robot)).First().Cell;
            // Distance here is the larger of the two axis differences. With radius 2, a room at an
            // offset of (2, -1) is scanned and one at (3, 0) is not.
            var near = expedition.Rooms.Where(r => Math.Max(Math.Abs(r.Cell.x - here.x), Math.Abs(r.Cell.y - here.y)) <= expedition.Equipment.ScannerRadius)
                .Select(r => "Room " + r.Cell).OrderBy(n => n).ToArray();
            Assert.Equal(2, expedition.Equipment.ScannerRadius);
            // Expecting at least one room but fewer than all of them proves the scan filters
            // rather than showing every room.
            Assert.InRange(near.Length, 1, expedition.Rooms.Count - 1);
            // Both lists are sorted, so only which cells are shown matters, not their order.
            Assert.Equal(near, Minimap(session).OrderBy(n => n).ToArray());
        }

        [Fact]
        public void PlannerControlsQueueFrameAndMakeCharcoal()
        {
            var session = Colony.Start();
            var construction = session.Construction;
            // This offset from the ICR puts the player where Planner.Begin succeeds.
            session.Player.Teleport(construction.IcrPosition + new Vector3(0, .52f, -1.5f));
            Assert.True(session.Planner.Begin());
            Colony.Step();
            Colony.Click(Colony.FindButton("Frame"));
            Assert.True(construction.BuildTool && construction.SelectedKind == BlueprintKind.Frame);

            // The target is the cell one column past SideColumn(0, 1) on row 0.
            var cell = new Vector2Int(session.Island.SideColumn(0, 1) + 1, 0);
            InputDriver.MousePosition = ScreenPoint(session.Planner.View, session.Island.CellCenter(cell));
            // CellAtScreen must map the computed screen point back to the same cell, which checks
            // ScreenPoint before the click relies on it.
            Assert.True(session.Planner.CellAtScreen(InputDriver.MousePosition, out var aimed) && aimed == cell);
            InputDriver.Click();
            Colony.Step(2);
            // Resting the pointer on the controls stops the planner's preview from replacing the notice.
            InputDriver.PointAt((RectTransform)Colony.FindButton("Inspect").transform);
            Colony.Step();
            var order = construction.Current;
            // A single click queues one Frame order that reserves only the aimed cell.
            Assert.True(order != null && order.Kind == BlueprintKind.Frame && order.Reserved.SequenceEqual(new[] { cell }));
            Assert.Contains(GameText.T("Queued {0} tiles for {1} metal.", 1, 8), Text(session));
            // The progress percentage is Progress / Duration * 100. At the start of the order it
            // rounds to 0%.
            Assert.Contains(GameText.T("Current: {0} {1:0}%", PrototypeHud.NameFor(BlueprintKind.Frame), order.Progress / order.Duration * 100), Text(session));

            var economy = session.Economy;
            float wood = economy.Get(Resource.CharredWood), charcoal = economy.Get(Resource.Charcoal);
            // One batch of charcoal costs 2 charred wood and yields close to 1 charcoal. The range
            // allows up to 0.01 below exactly 1.
            Colony.Click(Colony.FindButton("Make charcoal"));
            Assert.Equal(wood - 2, economy.Get(Resource.CharredWood));
            Assert.InRange(economy.Get(Resource.Charcoal), charcoal + .99f, charcoal + 1);
            // The HUD shows 23 charred wood. With the 2 just spent, the colony began with 25.
            Assert.Contains(GameText.T("{0}: {1:0}", GameText.T("CharredWood"), 23), Text(session));
            Assert.Contains(GameText.T("{0}: {1:0}", GameText.T("Charcoal"), economy.Get(Resource.Charcoal)), Text(session));
        }

        /// <summary>Every text the HUD canvas shows right now, one per line.</summary>
        static string Text(PrototypeSession session) =>
            string.Join("\n", session.transform.Find("HUD").GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).Where(t => t.Length > 0));

        /// <summary>The names of the minimap's shown cells, none while it is hidden.</summary>
        static string[] Minimap(PrototypeSession session)
        {
            // The path follows the HUD hierarchy. A hidden minimap gives an empty array, and only
            // active child cells count as shown.
            var map = session.transform.Find("HUD/HUD status/Minimap");
            return map.gameObject.activeInHierarchy ? map.Cast<Transform>().Where(c => c.gameObject.activeSelf).Select(c => c.name).ToArray() : new string[0];
        }

        /// <summary>Where a world point shows on screen through the planner's orthographic top-down camera.</summary>
        static Vector2 ScreenPoint(Camera view, Vector3 world)
        {
            // The camera is orthographic, so there is no perspective divide. Each axis is the
            // offset along the camera's right or up vector over half the view size, which gives -1
            // to 1.
            var offset = world - view.transform.position;
            float x = Vector3.Dot(offset, view.transform.right) / (view.orthographicSize * view.aspect);
            float y = Vector3.Dot(offset, view.transform.up) / view.orthographicSize;
            // -1..1 is mapped to pixels. A point at the camera's centre lands at the screen
            // centre, and one orthographicSize above it lands at Screen.height.
            return new Vector2((x + 1) / 2 * Screen.width, (y + 1) / 2 * Screen.height);
        }
    }
}
