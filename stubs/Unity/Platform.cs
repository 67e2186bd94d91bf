// A plain stand-in for Unity's engine, written for this game: input (set through InputDriver, as
// there is no device), scenes, Application, PlayerPrefs, JsonUtility, Resources, Debug and the
// plain state of Cursor, Screen and SystemInfo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        UpArrow, DownArrow, RightArrow, LeftArrow, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Tab2, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();
        internal static readonly bool[] mouse = new bool[3], mouseDown = new bool[3], mouseUp = new bool[3];
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButton(int button) => mouse[button];
        public static bool GetMouseButtonDown(int button) => mouseDown[button];
        public static bool GetMouseButtonUp(int button) => mouseUp[button];
        public static Vector3 mousePosition => InputDriver.MousePosition;
        public static Vector2 mouseScrollDelta => InputDriver.Scroll;
        public static float GetAxisRaw(string axis)
        {
            if (InputDriver.Axes.TryGetValue(axis, out float value)) return value;
            if (axis == "Horizontal") return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1 : 0) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1 : 0);
            if (axis == "Vertical") return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1 : 0) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1 : 0);
            // Any other axis name, including "Mouse X" or "Mouse Y" when SetAxis has not set it,
            // gives 0 in this stub, unlike Unity, which throws an ArgumentException for an axis
            // that is not set up.
            return 0;
        }
        /// <summary>
        /// GetAxis returns the raw value here, so a key moves the axis straight between -1, 0 and
        /// 1; Unity smooths keyboard axes toward that target by the axis's sensitivity and gravity.
        /// </summary>
        public static float GetAxis(string axis) => GetAxisRaw(axis);

        internal static void BeginFrame()
        {
            down.Clear();
            foreach (var key in InputDriver.Keys) if (held.Add(key)) down.Add(key);
            foreach (var key in held.ToArray()) if (!InputDriver.Keys.Contains(key)) held.Remove(key);
            for (int i = 0; i < 3; i++)
            {
                bool now = InputDriver.Buttons[i];
                mouseDown[i] = now && !mouse[i]; mouseUp[i] = !now && mouse[i]; mouse[i] = now;
            }
            foreach (var key in InputDriver.TapKeys) InputDriver.Keys.Remove(key);
            InputDriver.TapKeys.Clear();
            for (int i = 0; i < 3; i++) if (InputDriver.TapButtons[i]) { InputDriver.Buttons[i] = InputDriver.TapButtons[i] = false; }
        }

        static Input() => EngineLoop.Resetting += () =>
        {
            held.Clear(); down.Clear();
            Array.Clear(mouse); Array.Clear(mouseDown); Array.Clear(mouseUp);
            InputDriver.Clear();
        };
    }

    /// <summary>
    /// The stand-in's input device: what a test presses shows in Input from the next frame on,
    /// with Down and Up lasting one frame. Tap holds a key or button for exactly one frame.
    /// </summary>
    public static class InputDriver
    {
        internal static readonly HashSet<KeyCode> Keys = new HashSet<KeyCode>(), TapKeys = new HashSet<KeyCode>();
        internal static readonly bool[] Buttons = new bool[3], TapButtons = new bool[3];
        internal static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();
        public static Vector3 MousePosition { get; set; }
        public static Vector2 Scroll { get; set; }
        public static void Press(KeyCode key) => Keys.Add(key);
        public static void Release(KeyCode key) => Keys.Remove(key);
        public static void Tap(KeyCode key) { Keys.Add(key); TapKeys.Add(key); }
        public static void SetMouseButton(int button, bool pressed) => Buttons[button] = pressed;
        public static void Click(int button = 0) { Buttons[button] = true; TapButtons[button] = true; }
        /// <summary>Puts the mouse on the middle of a UI element's screen rectangle.</summary>
        public static void PointAt(RectTransform target) => MousePosition = target.ScreenRect().center;
        /// <summary>Sets an axis ("Horizontal", "Vertical", "Mouse X", "Mouse Y"); null gives it back to the keys.</summary>
        public static void SetAxis(string axis, float? value) { if (value.HasValue) Axes[axis] = value.Value; else Axes.Remove(axis); }
        internal static void Clear()
        {
            Keys.Clear(); TapKeys.Clear(); Axes.Clear(); Array.Clear(Buttons); Array.Clear(TapButtons);
            MousePosition = Vector3.zero; Scroll = Vector2.zero;
        }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is a fixed 1600 by 900 in this stub, and setting fullScreen changes neither
        /// size; Unity reports the actual window or display size.
        /// </summary>
        public static int width => 1600;
        public static int height => 900;
        public static bool fullScreen { get; set; }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }

    public static class Application
    {
        public static bool isEditor => false;
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        /// <summary>Under the user's home folder, so a run with another HOME is isolated.</summary>
        public static string persistentDataPath => Folder(Path.Combine(
            Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "Callaro", "The Callaro"));
        /// <summary>Under the temp folder, which follows TMPDIR.</summary>
        public static string temporaryCachePath => Folder(Path.Combine(Path.GetTempPath(), "Callaro", "The Callaro"));
        static string Folder(string path) { Directory.CreateDirectory(path); return path; }
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => EngineLoop.Quit(exitCode);
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go only to the process's standard output or error, with no stack trace, unlike
        /// Unity, which also writes them to its console and log file with the calling stack.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Random
    {
        static System.Random source = new System.Random();
        public static float value => (float)source.NextDouble();
        /// <summary>
        /// This float range never reaches max, because NextDouble stays below 1; Unity's float
        /// Range can return max itself.
        /// </summary>
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : source.Next(min, max);
    }

    /// <summary>Kept in a JSON file under persistentDataPath, written by Save.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> values;
        static string loadedFrom;
        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");
        static Dictionary<string, JsonElement> Values
        {
            get
            {
                if (values == null || loadedFrom != FilePath)
                {
                    loadedFrom = FilePath;
                    try { values = File.Exists(loadedFrom) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(loadedFrom)) : null; }
                    catch (JsonException) { values = null; }
                    values ??= new Dictionary<string, JsonElement>();
                }
                return values;
            }
        }
        static void Set<T>(string key, T value) => Values[key] = JsonSerializer.SerializeToElement(value);
        public static void SetString(string key, string value) => Set(key, value);
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static string GetString(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0) =>
            Values.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void Save()
        {
            if (values == null) return;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }
        static PlayerPrefs() => EngineLoop.Resetting += () => values = null;
    }

    /// <summary>Public fields only, as Unity's serializer reads them; properties are left out.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions compact = Options(false), pretty = Options(true);
        static JsonSerializerOptions Options(bool indented) => new JsonSerializerOptions
        {
            IncludeFields = true,
            WriteIndented = indented,
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        if (info.Kind != JsonTypeInfoKind.Object) return;
                        for (int i = info.Properties.Count - 1; i >= 0; i--)
                            if (!(info.Properties[i].AttributeProvider is System.Reflection.FieldInfo field) || field.IsInitOnly)
                                info.Properties.RemoveAt(i);
                    }
                }
            }
        };
        public static string ToJson(object obj, bool prettyPrint = false) =>
            obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : compact);
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            try { return JsonSerializer.Deserialize<T>(json, compact); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }
    }

    /// <summary>Loads assets by name from the Resources folder beside the program.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object
        {
            string key = typeof(T).Name + ":" + path;
            if (loaded.TryGetValue(key, out var cached) && cached != null) return (T)cached;
            string folder = Path.Combine(AppContext.BaseDirectory, "Resources");
            Object asset = null;
            // Only Material and Texture2D can load, so any other type gives null here, and a
            // Material is a new default one named after the path, with its .mat file checked for
            // existence but never read; Unity loads any asset type with its saved contents.
            if (typeof(T) == typeof(Material) && File.Exists(Path.Combine(folder, path + ".mat"))) asset = new Material(path);
            else if (typeof(T) == typeof(Texture2D) && File.Exists(Path.Combine(folder, path + ".png"))) asset = Texture2D.FromPng(path, File.ReadAllBytes(Path.Combine(folder, path + ".png")));
            if (asset != null) loaded[key] = asset;
            return (T)asset;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        public int Handle; public string Name; public bool Loaded = true, Unloading;
        public readonly List<GameObject> Roots = new List<GameObject>();
        public Scene Scene => new Scene { handle = Handle };
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        SceneData Data => SceneManager.Get(handle);
        public string name => Data?.Name;
        public bool isLoaded => Data != null && Data.Loaded && !Data.Unloading;
        public bool IsValid() => Data != null;
        public GameObject[] GetRootGameObjects() => Data == null ? new GameObject[0] : Data.Roots.Where(r => !r.destroyed).ToArray();
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static readonly List<SceneData> scenes = new List<SceneData>();
        static int nextHandle;
        static SceneData active, persistent;

        static SceneManager() { Start(); EngineLoop.Resetting += () => { scenes.Clear(); Start(); }; }
        static void Start() { active = Create("Colony"); persistent = null; }
        static SceneData Create(string name) { var data = new SceneData { Handle = ++nextHandle, Name = name }; scenes.Add(data); return data; }
        internal static SceneData Get(int handle) => handle == 0 ? null : scenes.FirstOrDefault(s => s.Handle == handle);
        internal static IEnumerable<GameObject> AllRoots(bool includeUnloading = false) =>
            scenes.Where(s => includeUnloading || !s.Unloading).SelectMany(s => s.Roots).Where(r => !r.destroyed).ToArray();

        internal static void AddRoot(GameObject go, SceneData scene)
        {
            go.sceneData = scene != null && scenes.Contains(scene) ? scene : active;
            go.sceneData.Roots.Add(go);
        }
        internal static void RemoveRoot(GameObject go) { go.sceneData?.Roots.RemoveAll(r => ReferenceEquals(r, go)); }
        internal static void MoveToPersistent(GameObject root)
        {
            persistent ??= Create("DontDestroyOnLoad");
            MoveGameObjectToScene(root, persistent.Scene);
        }

        public static Scene GetActiveScene() => active.Scene;
        public static Scene CreateScene(string sceneName) => Create(sceneName).Scene;
        public static Scene GetSceneByName(string name) => scenes.FirstOrDefault(s => s.Name == name && !s.Unloading)?.Scene ?? default;
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            var target = Get(scene.handle);
            if (target == null || go.transform.parent != null) throw new ArgumentException("Only a root object can move to a loaded scene.");
            RemoveRoot(go);
            go.sceneData = target;
            target.Roots.Add(go);
        }
        /// <summary>Destroys the scene's roots at the end of the frame, when the operation is done.</summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var data = Get(scene.handle);
            var operation = new AsyncOperation();
            if (data == null) { operation.isDone = true; return operation; }
            data.Unloading = true;
            foreach (var root in data.Roots.ToArray()) Object.Destroy(root);
            pending.Add((data, operation));
            return operation;
        }
        static readonly List<(SceneData, AsyncOperation)> pending = new List<(SceneData, AsyncOperation)>();
        internal static void FinishUnloads()
        {
            foreach (var (data, operation) in pending) { data.Loaded = false; scenes.Remove(data); operation.isDone = true; }
            pending.Clear();
        }
    }
}
