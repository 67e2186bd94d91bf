/*
 * Builds the prototype's sounds in code and plays them, including spoken lines. PrototypeSounds
 * creates three mono clips the first time each is read and caches them. UnitFoley gives its unit
 * one AudioSource per clip; the drill and construction loops run only while Mine or Build keeps
 * being called, and footsteps follow the unit's IslandPlayer. PrototypeAudio keeps one enabled
 * AudioListener on the session's active camera. WindowsTrashVoice speaks text through a hidden
 * PowerShell process that uses System.Speech, one line at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace Callaro.Prototype
{
    public static class PrototypeSounds
    {
        private static AudioClip step, drill, work;
        public static AudioClip Step => step ?? (step = Create("Soft deck footstep", .13f, 0));
        public static AudioClip Drill => drill ?? (drill = Create("Quiet mining motor", .4f, 1));
        public static AudioClip Work => work ?? (work = Create("TRASH construction", .5f, 2));
        /// <summary>
        /// Renders duration seconds at 22050 Hz, so Step has 2866 samples, Drill 8820 and Work
        /// 11025; type 0 mixes a footstep, 1 the drill, and any other value the construction tone.
        /// </summary>
        private static AudioClip Create(string name, float duration, int type)
        {
            int rate = 22050;
            float[] data = new float[(int)(duration * rate)];
            // Seeding from type gives each clip the same noise on every run, and different noise
            // from the other two clips.
            System.Random noise = new System.Random(912 + type);
            float filtered = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float time = (float)i / rate;
                // One-pole low-pass over white noise in [-1, 1): each sample keeps 82% of the
                // previous output, which softens the hiss.
                filtered = .82f * filtered + .18f * ((float)noise.NextDouble() * 2f - 1f);
                // Only footsteps get an envelope: an exponential decay that falls to 1/e after
                // about 36 ms, times a half-sine that is zero at both ends; the other two clips
                // stay at constant level so they loop evenly.
                float envelope = type == 0 ? Mathf.Exp(-time * 28f) * Mathf.Sin(Mathf.PI * i / data.Length) : 1f;
                // Adds a sine hum under the noise: 95 Hz at .15 under .8 noise for steps, and 165
                // Hz for the drill or 115 Hz for construction at .07 under .22 noise.
                data[i] = envelope * (filtered * (type == 0 ? .8f : .22f) + Mathf.Sin(time * Mathf.PI * 2f * (type == 0 ? 95 : type == 1 ? 165 : 115)) * (type == 0 ? .15f : .07f));
            }
            AudioClip clip = AudioClip.Create(name, data.Length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
    public sealed class UnitFoley : MonoBehaviour
    {
        /// <summary>
        /// Stays empty until RefreshTools runs, so no drill model spins before then.
        /// </summary>
        private readonly List<Transform> tools = new List<Transform>();
        private AudioSource steps, drilling, building;
        private IslandPlayer pilot;
        private float nextStep, miningUntil, workUntil;
        private void Awake()
        {
            pilot = GetComponent<IslandPlayer>();
            steps = Source(PrototypeSounds.Step, .12f, false);
            drilling = Source(PrototypeSounds.Drill, .07f, true);
            building = Source(PrototypeSounds.Work, .09f, true);
        }
        private AudioSource Source(AudioClip clip, float volume, bool loop)
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            // Mostly 3D with linear falloff from 1 to 15 units; playOnAwake is off, so nothing
            // plays until Update starts it.
            source.clip = clip; source.volume = volume; source.loop = loop; source.playOnAwake = false; source.spatialBlend = .85f; source.minDistance = 1f; source.maxDistance = 15f; source.rolloffMode = AudioRolloffMode.Linear;
            return source;
        }
        public void RefreshTools()
        {
            tools.Clear();
            foreach (Transform item in GetComponentsInChildren<Transform>()) if (item.name == "Modular drill") tools.Add(item);
        }
        /// <summary>
        /// Each call keeps the drill loop alive for .08 s, so callers repeat it every frame while
        /// mining; Build works the same way for construction.
        /// </summary>
        public void Mine() => miningUntil = Time.time + .08f;
        public void Build() => workUntil = Time.time + .08f;
        private static void Loop(AudioSource source, bool active)
        {
            if (active && !source.isPlaying) source.Play();
            else if (!active && source.isPlaying) source.Stop();
        }
        private void Update()
        {
            // With timeScale at 0, Time.time stops advancing, so both loops are switched off here
            // instead of running on through a pause.
            bool running = Time.timeScale > 0f;
            bool mining = running && Time.time < miningUntil, constructing = running && Time.time < workUntil;
            Loop(drilling, mining); Loop(building, constructing);
            if (running && pilot != null && pilot.Moving && pilot.ControlsEnabled && !pilot.MenuOpen && Time.time >= nextStep)
            {
                // One step every .28 s when sprinting and every .46 s when walking, about 3.6 and
                // 2.2 per second.
                nextStep = Time.time + (pilot.IsSprinting ? .28f : .46f);
                steps.pitch = UnityEngine.Random.Range(.94f, 1.06f); steps.PlayOneShot(PrototypeSounds.Step);
            }
            if (mining)
            {
                // Each drill is tilted 90° about X and then spun 900° per second (2.5 turns) about
                // its local up; destroyed entries are skipped.
                foreach (Transform tool in tools) if (tool != null) tool.localRotation = Quaternion.Euler(90f, 0f, 0f) * Quaternion.AngleAxis(Time.time * 900f, Vector3.up);
            }
        }
    }
    public sealed class PrototypeAudio : MonoBehaviour
    {
        private PrototypeSession session;
        private Camera active;
        private AudioListener listener;
        /// <summary>
        /// Must be called before the first LateUpdate, which reads session without a null check.
        /// </summary>
        public void Initialize(PrototypeSession owner) => session = owner;
        private void LateUpdate()
        {
            if (!session.IsReady) return;
            Camera camera = session.ActiveCamera;
            if (active == camera) return;
            // The old listener is disabled before the new one is enabled, so only one listener is
            // ever enabled.
            if (listener != null) listener.enabled = false;
            active = camera;
            listener = camera.GetComponent<AudioListener>();
            if (listener == null) listener = camera.gameObject.AddComponent<AudioListener>();
            listener.enabled = true;
        }
    }
    public sealed class WindowsTrashVoice : MonoBehaviour
    {
        private Process speaking;
        public static bool Enabled { get => PlayerPrefs.GetInt("Callaro.TrashVoice", 1) == 1; set { PlayerPrefs.SetInt("Callaro.TrashVoice", value ? 1 : 0); PlayerPrefs.Save(); } }
        public bool Speak(string text)
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-callaro-validation") >= 0) return false;
            if (!Enabled || (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor)) return false;
            // A new line that arrives while the previous one is still being spoken is dropped, not
            // queued.
            if (speaking != null)
            {
                if (!speaking.HasExited) return false;
                speaking.Dispose(); speaking = null;
            }
            // The text is encoded as UTF-16 and then Base64, and the script decodes it again, so
            // quote characters in text never reach the quoted literal; null becomes empty. Czech
            // selects cs-CZ, and any other language selects en-US.
            string safeText = Convert.ToBase64String(Encoding.Unicode.GetBytes(text ?? "")), culture = GameText.Language == "cs" ? "cs-CZ" : "en-US";
            // Scales the saved volume by 85, so 1 gives 85 and .4 gives 34.
            int volume = Mathf.RoundToInt(PlayerPrefs.GetFloat("Callaro.Volume", 1f) * 85f);
            string command = "Add-Type -AssemblyName System.Speech; $v=New-Object System.Speech.Synthesis.SpeechSynthesizer; try {$voice=$v.GetInstalledVoices() | Where-Object {$_.VoiceInfo.Culture.Name -eq '" + culture + "'} | Select-Object -First 1; if($voice){$v.SelectVoice($voice.VoiceInfo.Name)}; $v.Volume=" + volume + "; $v.Rate=0; $v.Speak([System.Text.Encoding]::Unicode.GetString([System.Convert]::FromBase64String('" + safeText + "')))} finally {$v.Dispose()}";
            try
            {
                // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces.
                ProcessStartInfo startInfo = new ProcessStartInfo("powershell.exe", "-NoLogo -NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(command)))
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                };
                speaking = Process.Start(startInfo);
                // True means the process started, not that the speech succeeded.
                return speaking != null;
            }
            catch (Exception error) { UnityEngine.Debug.LogWarning("Windows speech unavailable: " + error.Message); return false; }
        }

        /// <summary>
        /// Kills a speech process that is still running; InvalidOperationException covers a process
        /// that exits between the check and Kill, and the handle is disposed either way.
        /// </summary>
        private void OnDestroy()
        {
            if (speaking == null) return;
            try { if (!speaking.HasExited) speaking.Kill(); } catch (InvalidOperationException) { } finally { speaking.Dispose(); }
        }
    }
}
