/*
 * Saves and loads the single-player colony as pretty-printed JSON in one file plus a backup, using
 * the serializable Saved types and ColonySave as the on-disk shape. Capture gathers live session
 * state, and Validate checks both freshly captured data and loaded data against the same
 * structural rules. SaveNow writes a temporary file and swaps it in while keeping the previous
 * file as the backup. Read falls back to that backup when the main file cannot be read. Update
 * autosaves every 60 unscaled seconds while the menu is closed, and quitting saves once more.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Callaro.Prototype
{
    [Serializable] public sealed class SavedCell { public int x, z; public bool surface, foundation, soil; public Vector2Int Cell => new Vector2Int(x, z); }
    [Serializable] public sealed class SavedStructure { public string id; public int kind; public Vector2Int anchor; public Vector2Int[] cells; public bool concept; public string name; }
    [Serializable] public sealed class SavedOrder { public Vector2Int cell; public int kind, priority, salvage; public bool dismantle; public float progress; public string target; public Vector2Int[] reserved; }
    [Serializable] public sealed class SavedSurvival { public float health, energy, gas; public bool boiler; }
    /// <summary>
    /// The trashBattery of 100 and spareBatteries of 2 are the values a newly constructed
    /// expedition record starts with.
    /// </summary>
    [Serializable] public sealed class SavedExpedition { public int phase, type, mission, seed, completed, layout, progression, antennas; public float travel, battery, yaw, trashBattery = 100f; public bool clue, success, autopilot, keepCargo, signalLost; public float[] cargo, totals; public int[] deposits; public Vector3 home, automaton; public Quaternion view; public int spareBatteries = 2; public int[] automatonModules, trashModules; }
    [Serializable] public sealed class ColonySave
    {
        /// <summary>
        /// Read rejects version 2 or higher as coming from a newer build; Validate accepts only
        /// exactly 1.
        /// </summary>
        public int version = 1; public bool automation = true;
        public string savedUtc; public float islandY, capacity; public Vector3 player; public Quaternion view; public float yaw;
        public float[] resources;
        public SavedCell[] frames; public SavedStructure[] buildings; public SavedOrder[] orders;
        public SavedSurvival survival; public SavedExpedition expedition;
    }
    public sealed class GameSave : MonoBehaviour
    {
        /// <summary>
        /// When set, saves go to this directory instead of Application.persistentDataPath.
        /// </summary>
        public static string DirectoryOverride;
        public string LastError { get; private set; } = "";
        private PrototypeSession session;
        private float nextSave;
        public static string FilePath => Path.Combine(string.IsNullOrEmpty(DirectoryOverride) ? Application.persistentDataPath : DirectoryOverride, "colony-v1.json");
        /// <summary>
        /// True if either the main file or its backup exists, so the menu offers Continue even when
        /// only the backup survives.
        /// </summary>
        public bool Exists => File.Exists(FilePath) || File.Exists(FilePath + ".bak");
        public void Initialize(PrototypeSession owner) { session = owner; nextSave = Time.unscaledTime + 60; }
        /// <summary>
        /// Tries the main file, then the backup, and returns the first that parses and validates. A
        /// newer-version save stops the search at once without touching the backup. Other failures
        /// are remembered, and only the first one is reported if neither file loads. Null means
        /// neither file exists.
        /// </summary>
        public ColonySave Read()
        {
            Exception firstError = null;
            foreach (string path in new[] { FilePath, FilePath + ".bak" })
                if (File.Exists(path))
                    try
                    {
                        var loaded = JsonUtility.FromJson<ColonySave>(File.ReadAllText(path, Encoding.UTF8));
                        if (loaded != null && loaded.version > 1) throw new NotSupportedException("This save was created by a newer version. It has not been changed.");
                        Validate(loaded);
                        return loaded;
                    }
                    catch (NotSupportedException) { throw; }
                    catch (Exception e) { firstError = firstError ?? e; }
            if (firstError != null) throw new InvalidDataException("Saved progress could not be read. It has been preserved. " + firstError.Message, firstError);
            return null;
        }
        public static void Validate(ColonySave data)
        {
            if (data == null || data.version != 1) throw new InvalidDataException("Unsupported save version.");
            // Frames are limited to 289 because cells range from -8 to 8 on both axes, giving 17
            // by 17 cells. Orders are capped at 16, and resources must have at least 6 entries and
            // no more than there are Resource values.
            if (data.frames == null || data.frames.Length < 1 || data.frames.Length > 289 || data.buildings == null || data.orders == null || data.orders.Length > 16 ||
                data.resources == null || data.resources.Length < 6 || data.resources.Length > Enum.GetValues(typeof(Resource)).Length) throw new InvalidDataException("Incomplete save.");
            if (!Finite(data.capacity) || data.capacity <= 0 || !Finite(data.islandY) || data.resources.Any(v => !Finite(v) || v < 0)) throw new InvalidDataException("Invalid economy.");
            var frameCells = new System.Collections.Generic.HashSet<Vector2Int>();
            foreach (SavedCell c in data.frames)
                if (Mathf.Abs(c.x) > 8 || Mathf.Abs(c.z) > 8 || !frameCells.Add(c.Cell)) throw new InvalidDataException("Invalid frame grid.");
            if (!IslandConstruction.Connected(frameCells)) throw new InvalidDataException("Disconnected island.");
            var occupied = new System.Collections.Generic.HashSet<Vector2Int>(); var ids = new System.Collections.Generic.HashSet<string>(); int consoles = 0;
            foreach (SavedStructure s in data.buildings)
            {
                // Buildings need kind values above Terrain, a unique non-empty id, and at least one
                // cell.
                if (!Enum.IsDefined(typeof(BlueprintKind), s.kind) || s.kind <= (int)BlueprintKind.Terrain || string.IsNullOrEmpty(s.id) || !ids.Add(s.id) || s.cells == null || s.cells.Length == 0) throw new InvalidDataException("Invalid building.");
                if (s.kind == (int)BlueprintKind.ICR) consoles++;
                // Each building cell must lie on a frame cell and belong to no other building; the
                // shared set catches overlaps between different buildings.
                foreach (Vector2Int cell in s.cells) if (!frameCells.Contains(cell) || !occupied.Add(cell)) throw new InvalidDataException("Overlapping building grid.");
                if (!IslandConstruction.Connected(new System.Collections.Generic.HashSet<Vector2Int>(s.cells))) throw new InvalidDataException("Disconnected building.");
            }
            // Exactly one ICR building must exist.
            if (consoles != 1 || data.survival == null || data.expedition == null) throw new InvalidDataException("Missing colony systems.");
            foreach (SavedOrder o in data.orders)
                if (!Enum.IsDefined(typeof(BlueprintKind), o.kind) || !Finite(o.progress) || o.progress < 0 || o.reserved == null || (o.dismantle && !string.IsNullOrEmpty(o.target) && !ids.Contains(o.target))) throw new InvalidDataException("Invalid work order.");
        }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Resources are stored in Resource enum order. Frames, buildings and orders are left unset
        /// here and are filled by Construction.Export.
        /// </summary>
        public ColonySave Capture()
        {
            var data = new ColonySave {
                savedUtc = DateTime.UtcNow.ToString("O"), islandY = session.Island.transform.position.y, capacity = session.Economy.Capacity,
                player = session.Player.transform.position, view = session.Player.View.transform.localRotation, yaw = session.Player.transform.eulerAngles.y,
                resources = Enum.GetValues(typeof(Resource)).Cast<Resource>().Select(session.Economy.Get).ToArray(), survival = session.Survival.Model.Capture(),
                expedition = session.Expedition.Capture() };
            session.Construction.Export(data);
            return data;
        }
        public bool SaveNow()
        {
            // Only the host or a solo player saves, and only once the session is ready.
            if (session == null || !session.IsReady || session.IsReplica) return false;
            try
            {
                // Validating the capture stops a save that could never be loaded again from
                // replacing a good file.
                ColonySave data = Capture(); Validate(data);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                byte[] bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(data, true));
                // The bytes are written to a .tmp file and flushed through to disk before the real
                // file is touched.
                using (var stream = new FileStream(FilePath + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                // File.Replace swaps the new data in and keeps the previous save as .bak. The very
                // first save has nothing to replace, so it simply renames the temp file.
                if (File.Exists(FilePath)) File.Replace(FilePath + ".tmp", FilePath, FilePath + ".bak", true); else File.Move(FilePath + ".tmp", FilePath);
                // The autosave timer restarts only after a successful save.
                LastError = ""; nextSave = Time.unscaledTime + 60; return true;
            }
            catch (Exception e) { LastError = e.Message; Debug.LogError("Saving colony failed: " + e); return false; }
        }
        public void DeleteProgress()
        {
            // Deletion is blocked in co-op and on replicas. The main file, backup and any leftover
            // temp file are all removed.
            if (session != null && (session.IsReplica || CoopRuntime.Connected)) return;
            foreach (string suffix in new[] { "", ".bak", ".tmp" })
                if (File.Exists(FilePath + suffix)) File.Delete(FilePath + suffix);
            LastError = "";
        }
        /// <summary>
        /// Autosaving waits while any front-end window is open, including the pause menu.
        /// </summary>
        private void Update() { if (session != null && !session.IsReplica && session.IsReady && !session.Frontend.IsOpen && Time.unscaledTime >= nextSave) SaveNow(); }
        private void OnApplicationQuit() { if (session != null && session.IsReady) SaveNow(); }
    }
}
