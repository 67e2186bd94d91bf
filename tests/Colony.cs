using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Callaro.Prototype;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The stand-in's world, input and time are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Callaro.Tests
{
    /// <summary>Starts the colony scene in-process, as the example does, and drives its frames.</summary>
    public static class Colony
    {
        /// <summary>An empty world with its own home, temp and save folders.</summary>
        public static string Fresh()
        {
            EngineLoop.Reset();
            string folder = Path.Combine(Path.GetTempPath(), "callaro-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("HOME", folder);
            GameSave.DirectoryOverride = Path.Combine(folder, "saves");
            return folder;
        }

        /// <summary>Opens the colony scene and steps until the main menu is built.</summary>
        public static PrototypeSession Open(bool fresh = true)
        {
            if (fresh) Fresh();
            var session = new GameObject("The Callaro - Colony").AddComponent<PrototypeSession>();
            session.SetUnifiedScene();
            Until(() => session.Frontend != null);
            Step(2);
            return session;
        }

        /// <summary>A new colony, started from the main menu's Start Game button.</summary>
        public static PrototypeSession Start()
        {
            var session = Open();
            Click(FindButton("Start Game"));
            Until(() => session.IsReady);
            Step();
            return session;
        }

        /// <summary>Opens the colony scene again over the saves on disk and clicks Continue.</summary>
        public static PrototypeSession Continue()
        {
            EngineLoop.Reset();
            var session = Open(fresh: false);
            Click(FindButton("Continue"));
            Until(() => session.IsReady || !session.Frontend.IsLoading);
            Step();
            return session;
        }

        /// <summary>Writes a save file as the game writes it.</summary>
        public static void Write(ColonySave data, string path = null) =>
            File.WriteAllText(path ?? GameSave.FilePath, JsonUtility.ToJson(data, true));

        /// <summary>The amount of a resource in the save file on disk.</summary>
        public static float Stored(Resource resource) =>
            JsonUtility.FromJson<ColonySave>(File.ReadAllText(GameSave.FilePath)).resources[(int)resource];

        /// <summary>The session that Restart put in place of the old one, once it is ready.</summary>
        public static PrototypeSession Replacement(PrototypeSession old)
        {
            PrototypeSession next = null;
            Until(() => (next = UnityEngine.Object.FindAnyObjectByType<PrototypeSession>()) != null && next != old && next.IsReady);
            Step();
            return next;
        }

        /// <summary>The active text labels under a component, as shown on screen.</summary>
        public static string[] Texts(Component root) =>
            root.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Select(t => t.text).ToArray();

        public static void Step(int frames = 1) { for (int i = 0; i < frames; i++) EngineLoop.Step(); }

        public static void Until(Func<bool> condition, int frames = 600)
        {
            for (int i = 0; i < frames && !condition(); i++) EngineLoop.Step();
            Assert.True(condition(), "the condition was not met within " + frames + " frames");
        }

        /// <summary>The active button whose object carries this name (PrototypeUi names buttons by key).</summary>
        public static Button FindButton(string name) =>
            UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()
                .SelectMany(r => r.GetComponentsInChildren<Button>()).First(b => b.name == name);

        /// <summary>Moves the mouse onto the button and clicks it through the EventSystem.</summary>
        public static void Click(Button button)
        {
            InputDriver.PointAt((RectTransform)button.transform);
            InputDriver.Click();
            Step(2);
        }

        /// <summary>Ends the ship's flight at once, as the game's own checks do.</summary>
        public static void Flight(PrototypeSession session)
        {
            typeof(ExpeditionSystem).GetField("travel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(session.Expedition, 1f);
            session.Expedition.SendMessage("Update");
        }

        public static void Press(KeyCode key) { InputDriver.Tap(key); Step(2); }

        /// <summary>Starts the built game as its own process with the given switches.</summary>
        public static Process Launch(params string[] switches)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Callaro.dll"));
            foreach (var s in switches) start.ArgumentList.Add(s);
            var process = Process.Start(start);
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            return process;
        }

        /// <summary>Runs one of the game's validation runs as a process, which must exit 0, and reads its result.</summary>
        public static PlayerBuildScenario.Result Validate(string folder, params string[] switches)
        {
            Assert.Equal(0, Run(180, new[] { "-callaro-validation", "-callaro-validation-dir", folder }.Concat(switches).ToArray()));
            return JsonUtility.FromJson<PlayerBuildScenario.Result>(File.ReadAllText(Path.Combine(folder, "result.json")));
        }

        /// <summary>Runs the built game with the given switches and returns its exit code.</summary>
        public static int Run(int timeoutSeconds, params string[] switches)
        {
            using var process = Launch(switches);
            if (!process.WaitForExit(timeoutSeconds * 1000)) { process.Kill(true); return -1; }
            return process.ExitCode;
        }
    }
}
