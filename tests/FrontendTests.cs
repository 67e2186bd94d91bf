/*
 * These tests drive the colony frontend menu by clicking buttons and pressing keys, then check
 * session state, Time.timeScale, the save files on disk and PlayerPrefs. Each test gets a session
 * from Colony.Start or Colony.Open. To test reloading, it either calls Colony.Continue, or calls
 * EngineLoop.Reset and then Colony.Open(fresh: false), so a new session reads what the previous
 * one stored. Spare-parts figures follow one pattern: a fresh colony holds 12, a refund of 7 makes
 * 19, and 19 on disk proves the refund was saved.
 */
using System.IO;
using System.Linq;
using Callaro.Prototype;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Callaro.Tests
{
    public class FrontendTests
    {
        [Fact]
        public void ContinueLoadsTheSavedColony()
        {
            // Before any colony runs, the main menu offers Start Game but has no Save Game entry.
            var session = Colony.Open();
            Assert.Contains("Start Game", Colony.Texts(session.Frontend));
            Assert.DoesNotContain("Save Game", Colony.Texts(session.Frontend));
            // Until waits until the session reports ready, so the colony exists before the save
            // file is checked.
            Colony.Click(Colony.FindButton("Start Game"));
            Colony.Until(() => session.IsReady);
            // A new colony is on disk from its first frame.
            Assert.True(File.Exists(GameSave.FilePath));
            // The extra 7 spare parts mark this save, so the reloaded value shows it came from
            // disk and not from a fresh start.
            session.Economy.Refund(Resource.SpareParts, 7);
            Assert.True(session.Saves.SaveNow());

            // Continue hands back a new session loaded from the save, not the one that was just
            // edited.
            session = Colony.Continue();
            Assert.True(session.IsReady);
            Assert.False(session.Frontend.IsOpen);
            // 12 starting parts plus the 7 refunded gives 19, compared to three decimal places.
            Assert.Equal(19, session.Economy.Get(Resource.SpareParts), 3);
            Assert.Equal(6, session.Construction.Structures.Count);
        }

        [Fact]
        public void PauseMenuSavesTheGameAndResumes()
        {
            // Escape on a running colony opens the pause menu: time is frozen at scale 0, the
            // player's menu flag is set and Resume is offered.
            var session = Colony.Start();
            Colony.Press(KeyCode.Escape);
            Assert.True(session.Frontend.IsOpen);
            Assert.Equal(0, Time.timeScale);
            Assert.True(session.Player.MenuOpen);
            Assert.Contains("Resume", Colony.Texts(session.Frontend));

            session.Economy.Refund(Resource.SpareParts, 7);
            // Save Game writes at once: Stored reads the amount held on disk, not the live
            // economy, so 19 there means the refund reached the file.
            Colony.Click(Colony.FindButton("Save Game"));
            Assert.Contains("Progress saved.", Colony.Texts(session.Frontend));
            Assert.Equal(19, Colony.Stored(Resource.SpareParts), 3);

            // A colony that would not pass validation is not written over the good save.
            byte[] before = File.ReadAllBytes(GameSave.FilePath);
            // Zero capacity makes the captured colony fail validation with the economy message, so
            // the save is refused before anything is written.
            session.Economy.Capacity = 0;
            Colony.Click(Colony.FindButton("Save Game"));
            Assert.Contains("Saving failed. Your previous save is preserved.", Colony.Texts(session.Frontend));
            Assert.Equal("Invalid economy.", session.Saves.LastError);
            // Comparing raw bytes proves the earlier good file was left exactly as it was.
            Assert.Equal(before, File.ReadAllBytes(GameSave.FilePath));
            // Capacity is made valid again so the rest of the test runs on a colony that can be
            // saved.
            session.Economy.Capacity = 400;

            // The first button now resumes the running colony.
            Colony.Click(Colony.FindButton("Start Game"));
            // Resuming undoes every pause effect: the menu closes, time runs at scale 1 again and
            // player controls come back.
            Assert.False(session.Frontend.IsOpen);
            Assert.Equal(1, Time.timeScale);
            Assert.False(session.Player.MenuOpen);
            Assert.True(session.Player.ControlsEnabled);
        }

        [Fact]
        public void ResetProgressRestartsFreshOnlyWhenConfirmed()
        {
            // The second save leaves a .bak file beside the main save.
            var session = Colony.Start();
            session.Economy.Refund(Resource.SpareParts, 7);
            Assert.True(session.Saves.SaveNow());
            Assert.True(File.Exists(GameSave.FilePath + ".bak"));
            Colony.Press(KeyCode.Escape);

            // While hosting co-op the reset is refused.
            Assert.True(CoopRuntime.Instance.StartLocal(true, 7790));
            Colony.Step(2);
            Colony.Click(Colony.FindButton("Reset progress"));
            Colony.Click(Colony.FindButton("Delete progress and restart"));
            Assert.Contains("Leave co-op before resetting progress.", Colony.Texts(session.Frontend));
            // After leaving co-op, two more frames run before the reset is tried again.
            CoopRuntime.Instance.Leave();
            Colony.Step(2);

            Colony.Click(Colony.FindButton("Reset progress"));
            // Reset progress only asks for confirmation. Cancel returns to the pause menu, and the
            // save still holds 19.
            Assert.Contains("Delete saved progress and start again?", Colony.Texts(session.Frontend));
            Colony.Click(Colony.FindButton("Cancel"));
            Assert.Contains("Save Game", Colony.Texts(session.Frontend));
            Assert.Equal(19, Colony.Stored(Resource.SpareParts), 3);

            Colony.Click(Colony.FindButton("Reset progress"));
            Colony.Click(Colony.FindButton("Delete progress and restart"));
            // Replacement gives the session that took over after the restart, since the old one no
            // longer holds the colony.
            session = Colony.Replacement(session);
            Assert.False(session.Frontend.IsOpen);
            // The fresh colony holds 12 both in memory and on disk, and the backup file is removed
            // with the old progress.
            Assert.Equal(12, session.Economy.Get(Resource.SpareParts), 3);
            Assert.Equal(12, Colony.Stored(Resource.SpareParts), 3);
            Assert.False(File.Exists(GameSave.FilePath + ".bak"));

            // From the main menu, before any colony runs, the same session starts the fresh game.
            session.Economy.Refund(Resource.SpareParts, 7);
            Assert.True(session.Saves.SaveNow());
            // EngineLoop.Reset followed by Open(fresh: false) brings up the main menu while the
            // saved colony with 19 stays on disk.
            EngineLoop.Reset();
            session = Colony.Open(fresh: false);
            Colony.Click(Colony.FindButton("Reset progress"));
            Colony.Click(Colony.FindButton("Delete progress and restart"));
            // Confirming the reset from the main menu starts the fresh colony in this session,
            // which must become ready with 12 parts.
            Colony.Until(() => session.IsReady);
            Assert.Equal(12, session.Economy.Get(Resource.SpareParts), 3);
        }

        [Fact]
        public void SettingsAreKeptInPlayerPrefs()
        {
            // Screen.fullScreen is shared engine state, so its starting value is kept and put back
            // at the end.
            bool fullscreen = Screen.fullScreen;
            var session = Colony.Open();
            Colony.Click(Colony.FindButton("Settings"));
            // The settings sliders come in a fixed order: the first sets AudioListener.volume and
            // the second sets look sensitivity, as the later checks show.
            var sliders = session.Frontend.GetComponentsInChildren<Slider>();
            sliders[0].value = .4f;
            sliders[1].value = 3.5f;
            Assert.Equal(.4f, AudioListener.volume);
            Colony.Click(Colony.FindButton("Toggle fullscreen"));
            Assert.Equal(!fullscreen, Screen.fullScreen);
            // The voice button's label shows the current state, so clicking "On" must relabel it
            // "Off".
            Colony.Click(Colony.FindButton("T.R.A.S.H. voice: On"));
            Assert.Contains("T.R.A.S.H. voice: Off", Colony.Texts(session.Frontend));
            Colony.Click(Colony.FindButton("Back"));

            // A new session reads them back from disk and applies them.
            Screen.fullScreen = fullscreen; AudioListener.volume = 1;
            EngineLoop.Reset();
            session = Colony.Open(fresh: false);
            Assert.Equal(.4f, AudioListener.volume);
            Assert.Equal(!fullscreen, Screen.fullScreen);
            // The fullscreen pref is stored as 1 or 0. Starting in fullscreen, the toggle stored
            // 0. The default of -1 makes a missing key fail.
            Assert.Equal(fullscreen ? 0 : 1, PlayerPrefs.GetInt("Callaro.Fullscreen", -1));
            // The voice pref is 0 once switched off. Its default of 1 makes a missing key fail.
            Assert.Equal(0, PlayerPrefs.GetInt("Callaro.TrashVoice", 1));
            // Passing true also collects sliders on the inactive settings panel, whose values were
            // loaded from prefs.
            Assert.Equal(new[] { .4f, 3.5f }, session.Frontend.GetComponentsInChildren<Slider>(true).Select(s => s.value));
            Colony.Click(Colony.FindButton("Start Game"));
            Colony.Until(() => session.IsReady);
            Assert.Equal(3.5f, session.Player.LookSensitivity);

            // Changed during play, the sensitivity reaches the player and the automaton at once.
            Colony.Press(KeyCode.Escape);
            Colony.Click(Colony.FindButton("Settings"));
            // A sensitivity change made in the pause menu reaches the player, the expedition
            // automaton and PlayerPrefs before any frame runs.
            session.Frontend.GetComponentsInChildren<Slider>()[1].value = 1;
            Assert.Equal(1, session.Player.LookSensitivity);
            Assert.Equal(1, session.Expedition.Automaton.LookSensitivity);
            Assert.Equal(1, PlayerPrefs.GetFloat("Callaro.Sensitivity"));
            Screen.fullScreen = fullscreen;
        }

        [Fact]
        public void EscapeClosesTheInnermostLayerBeforePausing()
        {
            var session = Colony.Start();
            // Escape closes the innermost open layer first. With the missions panel open, it
            // closes only that panel and leaves controls on.
            Assert.True(session.Missions.Open());
            Colony.Press(KeyCode.Escape);
            Assert.False(session.Missions.IsOpen);
            Assert.False(session.Frontend.IsOpen);
            Assert.True(session.Player.ControlsEnabled);

            // The player is moved to the ICR so that Planner.Begin succeeds. Escape then ends
            // planning without opening the menu.
            session.Player.Teleport(session.Construction.IcrPosition);
            Assert.True(session.Planner.Begin());
            Colony.Press(KeyCode.Escape);
            Assert.False(session.Planner.Active);
            Assert.False(session.Frontend.IsOpen);

            // With no layer left open, Escape opens the pause menu, and a second press closes it
            // and restores time scale 1.
            Colony.Press(KeyCode.Escape);
            Assert.True(session.Frontend.IsOpen);
            Colony.Press(KeyCode.Escape);
            Assert.False(session.Frontend.IsOpen);
            Assert.Equal(1, Time.timeScale);
        }

        [Fact]
        public void QuitFromThePauseMenuSavesAndExitsWithZero()
        {
            var session = Colony.Start();
            Colony.Press(KeyCode.Escape);
            session.Economy.Refund(Resource.SpareParts, 7);
            // Quit saves before it asks the engine loop to exit with code 0, and it sets time back
            // to scale 1. The stored 19 shows the save ran.
            Colony.Click(Colony.FindButton("Quit"));
            Assert.True(EngineLoop.QuitRequested);
            Assert.Equal(0, EngineLoop.ExitCode);
            Assert.Equal(1, Time.timeScale);
            Assert.Equal(19, Colony.Stored(Resource.SpareParts), 3);
        }
    }
}
