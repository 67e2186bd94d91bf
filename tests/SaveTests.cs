/*
 * These tests cover the save files: autosave timing, falling back to the .bak backup, refusing
 * newer versions, recovering from unreadable files, reloading concept buildings and the checks
 * GameSave.Validate makes. Seconds advances EngineLoop in quarter-second steps so the timers see
 * game time pass. Broken copies a valid save, breaks one rule and expects that rule's exact
 * message. Colony.Stored reads the saved amount, so it can differ from the live economy until a
 * save runs.
 */
using System;
using System.IO;
using System.Linq;
using Callaro.Prototype;
using UnityEngine;
using Xunit;

namespace Callaro.Tests
{
    public class SaveTests
    {
        /// <summary>
        /// Steps of .25 are exact in binary floating point, so Seconds(55) runs exactly 220 steps.
        /// </summary>
        static void Seconds(float seconds) { for (float t = 0; t < seconds; t += .25f) EngineLoop.Step(.25f); }

        [Fact]
        public void AutosaveRunsEveryMinuteWhileTheMenuIsClosed()
        {
            var session = Colony.Start();
            session.Economy.Refund(Resource.SpareParts, 7);
            // After 55 seconds no autosave has run yet, so the disk still holds 12. By 61 seconds
            // the one-minute autosave has written 19.
            Seconds(55);
            Assert.Equal(12, Colony.Stored(Resource.SpareParts), 3);
            Seconds(6);
            Assert.Equal(19, Colony.Stored(Resource.SpareParts), 3);

            // Paused, nothing is written however long the menu stays open.
            Colony.Press(KeyCode.Escape);
            session.Economy.Refund(Resource.SpareParts, 1);
            // Seventy paused seconds pass without a write. Closing the menu then stores 20 at
            // once.
            Seconds(70);
            Assert.Equal(19, Colony.Stored(Resource.SpareParts), 3);
            Colony.Press(KeyCode.Escape);
            Assert.Equal(20, Colony.Stored(Resource.SpareParts), 3);
        }

        [Fact]
        public void BrokenMainFileLoadsTheBackup()
        {
            var session = Colony.Start();
            session.Economy.Refund(Resource.SpareParts, 7);
            Assert.True(session.Saves.SaveNow());
            session.Economy.Refund(Resource.SpareParts, 1);
            Assert.True(session.Saves.SaveNow());
            // Two saves leave the main file at 20 and the backup at 19. The main file is then cut
            // short so it no longer parses.
            File.WriteAllText(GameSave.FilePath, "{ \"version\": 1, \"frames\": [");

            session = Colony.Continue();
            Assert.True(session.IsReady);
            // Continuing loads the backup's 19 when the main file cannot be read.
            Assert.Equal(19, session.Economy.Get(Resource.SpareParts), 3);

            // The backup alone still counts as a save to continue.
            File.Move(GameSave.FilePath, GameSave.FilePath + ".bak", true);
            session = Colony.Continue();
            Assert.True(session.IsReady);
            Assert.Equal(19, session.Economy.Get(Resource.SpareParts), 3);
        }

        [Fact]
        public void NewerSaveIsRefusedAndLeftUntouched()
        {
            var session = Colony.Start();
            Assert.True(session.Saves.SaveNow());
            var data = session.Saves.Capture();
            // The copy is marked version 2 and written over the main file, while the backup keeps
            // the older good save.
            data.version = 2;
            Colony.Write(data);
            byte[] main = File.ReadAllBytes(GameSave.FilePath), backup = File.ReadAllBytes(GameSave.FilePath + ".bak");

            // The good backup is not used in its place either.
            session = Colony.Continue();
            // A newer version is refused with a message and the good backup is not tried. After
            // ten more frames both files are still byte for byte the same.
            Assert.False(session.IsReady);
            Assert.Contains("Loading failed: This save was created by a newer version. It has not been changed.", Colony.Texts(session.Frontend));
            Colony.Step(10);
            Assert.Equal(main, File.ReadAllBytes(GameSave.FilePath));
            Assert.Equal(backup, File.ReadAllBytes(GameSave.FilePath + ".bak"));
        }

        [Fact]
        public void UnreadableSaveShowsALoadErrorAndResetRecovers()
        {
            Colony.Fresh();
            Directory.CreateDirectory(Path.GetDirectoryName(GameSave.FilePath));
            // Text that is not a save makes Continue show a load error and keep the file exactly
            // as it was.
            File.WriteAllText(GameSave.FilePath, "not a colony");
            var session = Colony.Continue();
            Assert.False(session.IsReady);
            Assert.Contains(Colony.Texts(session.Frontend), t => t.StartsWith("Loading failed: Saved progress could not be read. It has been preserved."));
            Assert.Equal("not a colony", File.ReadAllText(GameSave.FilePath));

            // Confirming a reset recovers from the unreadable file: the replacement colony starts
            // fresh with 12 parts, and 12 is on disk.
            Colony.Click(Colony.FindButton("Reset progress"));
            Colony.Click(Colony.FindButton("Delete progress and restart"));
            Assert.Equal(12, Colony.Replacement(session).Economy.Get(Resource.SpareParts), 3);
            Assert.Equal(12, Colony.Stored(Resource.SpareParts), 3);
        }

        [Fact]
        public void AConceptComesBackAsAConceptOnItsReservedCells()
        {
            var session = Colony.Start();
            var cell = new Vector2Int(0, -3);
            // The cell is reserved before the concept is registered with its root object.
            session.Construction.ReserveConcept(cell, Vector2Int.one);
            var root = new GameObject("Archive / records (concept)");
            root.transform.SetParent(session.Island.Structures, false);
            session.Construction.RegisterConcept(cell, Vector2Int.one, root);
            Assert.True(session.Saves.SaveNow());

            var construction = Colony.Continue().Construction;
            Assert.True(construction.At(cell).Concept);
            // The reloaded building is still a concept on the same cell, named "Archive" (the text
            // before " / "), and it does not count as a Residential building.
            Assert.Equal("Archive", construction.At(cell).Name);
            Assert.Equal(0, construction.Count(BlueprintKind.Residential));
        }

        static void Broken(ColonySave valid, string message, Action<ColonySave> edit)
        {
            // The JSON round trip makes a deep copy, so each edit changes only its own copy and
            // never the shared valid save.
            var data = JsonUtility.FromJson<ColonySave>(JsonUtility.ToJson(valid));
            edit(data);
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => GameSave.Validate(data)).Message);
        }

        [Fact]
        public void ValidateRefusesEachBrokenRule()
        {
            var session = Colony.Start();
            var valid = session.Saves.Capture();
            var icr = valid.buildings.First(b => b.kind == (int)BlueprintKind.ICR);
            var first = valid.buildings[0].cells[0];
            // The free cell has a frame, belongs to no building, and its squared distance from the
            // first building cell is above 1. A diagonal neighbour at 2 qualifies, but an
            // orthogonal one at 1 does not.
            var free = valid.frames.Select(f => f.Cell).First(c => valid.buildings.All(b => !b.cells.Contains(c)) && (c - first).sqrMagnitude > 1);
            // One Frame order on the free cell gives the order checks something to break. The
            // unchanged save must pass Validate before any broken copy is tried.
            valid.orders = new[] { new SavedOrder { cell = free, kind = (int)BlueprintKind.Frame, reserved = new[] { free } } };
            GameSave.Validate(valid);

            Broken(valid, "Unsupported save version.", d => d.version = 0);
            Broken(valid, "Incomplete save.", d => d.frames = null);
            // One order passes, but seventeen copies of it are refused as an incomplete save.
            Broken(valid, "Incomplete save.", d => d.orders = Enumerable.Repeat(d.orders[0], 17).ToArray());
            // A resources array shorter or longer than the captured one is refused.
            Broken(valid, "Incomplete save.", d => d.resources = new float[5]);
            Broken(valid, "Incomplete save.", d => d.resources = new float[8]);
            Broken(valid, "Invalid economy.", d => d.capacity = 0);
            // The economy check rejects infinite and NaN values as well as negative stock.
            Broken(valid, "Invalid economy.", d => d.islandY = float.PositiveInfinity);
            Broken(valid, "Invalid economy.", d => d.resources[2] = float.NaN);
            Broken(valid, "Invalid economy.", d => d.resources[2] = -1);
            // x = 9 fails the grid check, yet a frame added at (8, 8) passes it and fails
            // connectivity instead, so 8 is still inside the grid. A duplicated frame also fails
            // the grid check.
            Broken(valid, "Invalid frame grid.", d => d.frames[0].x = 9);
            Broken(valid, "Invalid frame grid.", d => d.frames = d.frames.Append(d.frames[0]).ToArray());
            Broken(valid, "Disconnected island.", d => d.frames = d.frames.Append(new SavedCell { x = 8, z = 8 }).ToArray());
            Broken(valid, "Invalid building.", d => d.buildings[0].kind = (int)BlueprintKind.Foundation);
            Broken(valid, "Invalid building.", d => d.buildings[0].kind = 99);
            Broken(valid, "Invalid building.", d => d.buildings[0].id = "");
            Broken(valid, "Invalid building.", d => d.buildings[1].id = d.buildings[0].id);
            // A building with no cells is invalid. A cell at (-8, -8) or a cell shared with
            // another building is reported as overlapping.
            Broken(valid, "Invalid building.", d => d.buildings[0].cells = new Vector2Int[0]);
            Broken(valid, "Overlapping building grid.", d => d.buildings[0].cells = d.buildings[0].cells.Append(new Vector2Int(-8, -8)).ToArray());
            Broken(valid, "Overlapping building grid.", d => d.buildings[1].cells = d.buildings[1].cells.Append(d.buildings[0].cells[0]).ToArray());
            // Pairing the first cell with the free cell, which is never an orthogonal neighbour,
            // splits the building into two parts.
            Broken(valid, "Disconnected building.", d => d.buildings[0].cells = new[] { d.buildings[0].cells[0], free });
            // Removing the ICR, adding a second ICR, or dropping the survival data all count as
            // missing colony systems.
            Broken(valid, "Missing colony systems.", d => d.buildings = d.buildings.Where(b => b.id != icr.id).ToArray());
            Broken(valid, "Missing colony systems.", d => d.buildings.First(b => b.id != icr.id).kind = icr.kind);
            Broken(valid, "Missing colony systems.", d => d.survival = null);
            Broken(valid, "Invalid work order.", d => d.orders[0].kind = 14);
            Broken(valid, "Invalid work order.", d => d.orders[0].progress = float.NaN);
            Broken(valid, "Invalid work order.", d => d.orders[0].progress = -1);
            Broken(valid, "Invalid work order.", d => d.orders[0].reserved = null);
            // An order is refused for an unknown kind, NaN or negative progress, a null
            // reservation, or a dismantle whose target id matches no building.
            Broken(valid, "Invalid work order.", d => { d.orders[0].dismantle = true; d.orders[0].target = "gone"; });
        }
    }
}
