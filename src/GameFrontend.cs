/*
 * Builds the whole front end in code: a dedicated menu camera, a full-screen canvas and four
 * windows (main, settings, loading, reset confirmation), switched by toggling which ones are
 * active. Initialize must run first, because every other method uses the session, canvas and
 * windows it creates. Starting a game only raises StartRequested and IsLoading and shows the
 * loading window. SetStage updates that window's text, and Finish or ShowLoadError end loading.
 * Once the session is ready, Escape reopens the main window as a pause menu, and Resume hands the
 * cursor, time scale and input back to the active pilot.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace Callaro.Prototype
{
    public sealed class GameFrontend : MonoBehaviour
    {
        private PrototypeSession session;
        private Canvas canvas;
        private GameObject main, settings, loading, confirmation;
        private Button startButton, saveButton, voiceButton;
        private TextMeshProUGUI message, loadingText;
        /// <summary>
        /// Set once a load has failed, so the start button restarts the session instead of
        /// requesting a second start on the same one.
        /// </summary>
        private bool failedLoad;
        public Camera View { get; private set; }
        public bool StartRequested { get; private set; }
        /// <summary>
        /// True whenever the front-end canvas is shown, whether for the title menu, loading or
        /// pause.
        /// </summary>
        public bool IsOpen => canvas != null && canvas.gameObject.activeSelf;
        public bool IsLoading { get; private set; }
        public void Initialize(PrototypeSession owner, bool immediate)
        {
            session = owner;
            PrototypeUi.EnsureEvents(transform);
            View = new GameObject("Menu Camera").AddComponent<Camera>();
            View.transform.SetParent(transform, false);
            View.backgroundColor = new Color(.025f, .055f, .075f);
            View.clearFlags = CameraClearFlags.SolidColor;
            // Depth 100 renders this camera over lower-depth cameras while the menu is up; Resume
            // disables it.
            View.depth = 100;
            canvas = PrototypeUi.Canvas(transform, "Front End", 100);
            // A stretched opaque backdrop that hides the scene behind every window.
            var bgPanel = PrototypeUi.Panel(canvas.transform, "Menu background", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero, new Color(.02f, .04f, .055f, 1), true);
            var bgRt = (RectTransform)bgPanel.transform;
            bgRt.anchorMin = Vector2.zero; bgRt.anchorMax = Vector2.one;
            bgRt.offsetMin = bgRt.offsetMax = Vector2.zero;
            main = Window("Main menu"); settings = Window("Settings"); loading = Window("Loading screen"); confirmation = Window("Reset confirmation");
            PrototypeUi.Label(main.transform, "THE CALLARO", new Vector2(0, -10), new Vector2(600, 64), 45);
            PrototypeUi.Label(main.transform, "HUMANITY CONTINUED", new Vector2(3, -82), new Vector2(590, 35), 21);
            PrototypeUi.Label(main.transform, "A small island. A second chance.", new Vector2(3, -140), new Vector2(590, 40), 19, true);
            // The label is picked once here from whether a save or its backup exists. Clicking
            // resumes a ready session, restarts after a failed load, or otherwise begins loading.
            startButton = PrototypeUi.Button(main.transform, session.Saves.Exists ? "Continue" : "Start Game", new Vector2(0, -228), new Vector2(400, 44), () =>
            {
                if (session.IsReady) Resume();
                else if (failedLoad) session.Restart(false);
                else StartGame();
            });
            PrototypeUi.Button(main.transform, "Co-op", new Vector2(420, -284), new Vector2(180, 44), () => CoopRuntime.Instance.OpenNetwork(), true);
            PrototypeUi.Button(main.transform, "Settings", new Vector2(0, -284), new Vector2(400, 44), () => { main.SetActive(false); settings.SetActive(true); });
            saveButton = PrototypeUi.Button(main.transform, "Save Game", new Vector2(0, -340), new Vector2(400, 44), () => message.text = GameText.T(session.Saves.SaveNow() ? "Progress saved." : "Saving failed. Your previous save is preserved."));
            // Saving is only offered from the pause menu, which OpenPause shows; on the title
            // screen no session is ready to save.
            saveButton.gameObject.SetActive(false);
            PrototypeUi.Button(main.transform, "Reset progress", new Vector2(0, -396), new Vector2(400, 44), () => { main.SetActive(false); confirmation.SetActive(true); });
            PrototypeUi.Button(main.transform, "Quit", new Vector2(0, -452), new Vector2(400, 44), Quit);
            message = PrototypeUi.Label(main.transform, "", new Vector2(0, -510), new Vector2(590, 70), 15, true);
            PrototypeUi.Label(confirmation.transform, "Delete saved progress and start again?", new Vector2(0, -100), new Vector2(600, 90), 25, true);
            PrototypeUi.Label(confirmation.transform, "This removes the colony save and its backup. Settings are kept.", new Vector2(0, -205), new Vector2(600, 70), 18, true);
            PrototypeUi.Button(confirmation.transform, "Delete progress and restart", new Vector2(0, -310), new Vector2(530, 44), ResetProgress);
            PrototypeUi.Button(confirmation.transform, "Cancel", new Vector2(0, -368), new Vector2(250, 42), () => { confirmation.SetActive(false); main.SetActive(true); });
            confirmation.SetActive(false);
            PrototypeUi.Label(settings.transform, "Settings", new Vector2(0, 0), new Vector2(550, 50), 32, true);
            PrototypeUi.Label(settings.transform, "Language", new Vector2(0, -72), new Vector2(500, 30), 20, true);
            PrototypeUi.Button(settings.transform, "English", new Vector2(0, -116), new Vector2(240, 40), () => GameText.SetLanguage("en"));
            PrototypeUi.Button(settings.transform, "Czech", new Vector2(252, -116), new Vector2(240, 40), () => GameText.SetLanguage("cs"));
            // The new fullscreen state is written to PlayerPrefs right away and restored on the
            // next launch further down in Initialize.
            PrototypeUi.Button(settings.transform, "Toggle fullscreen", new Vector2(0, -180), new Vector2(492, 40), () => { Screen.fullScreen = !Screen.fullScreen; PlayerPrefs.SetInt("Callaro.Fullscreen", Screen.fullScreen ? 1 : 0); });
            PrototypeUi.Label(settings.transform, "Master volume", new Vector2(0, -240), new Vector2(240, 30), 18, true);
            // Volume runs from 0 to 1, defaulting to 1, and is applied to the AudioListener
            // immediately while dragging.
            Slider(settings.transform, new Vector2(250, -240), 0, 1, PlayerPrefs.GetFloat("Callaro.Volume", 1), value => { AudioListener.volume = value; PlayerPrefs.SetFloat("Callaro.Volume", value); });
            PrototypeUi.Label(settings.transform, "Mouse sensitivity", new Vector2(0, -294), new Vector2(240, 30), 18, true);
            // Sensitivity runs from 0.3 to 5, defaulting to 2.2. Changes are pushed live to the
            // player and, when an expedition exists, to its automaton.
            Slider(settings.transform, new Vector2(250, -294), .3f, 5, PlayerPrefs.GetFloat("Callaro.Sensitivity", 2.2f), value =>
            {
                PlayerPrefs.SetFloat("Callaro.Sensitivity", value);
                if (session.Player != null) session.Player.LookSensitivity = value;
                if (session.Expedition != null) session.Expedition.Automaton.LookSensitivity = value;
            });
            voiceButton = PrototypeUi.Button(settings.transform, WindowsTrashVoice.Enabled ? "T.R.A.S.H. voice: On" : "T.R.A.S.H. voice: Off", new Vector2(0, -354), new Vector2(492, 40), () =>
            {
                WindowsTrashVoice.Enabled = !WindowsTrashVoice.Enabled;
                // The button text comes from a LocalizeStringEvent, so the toggle swaps its table
                // entry key and refreshes it rather than setting the text directly.
                var ls = voiceButton.GetComponentInChildren<LocalizeStringEvent>();
                ls.StringReference.TableEntryReference = WindowsTrashVoice.Enabled ? "T.R.A.S.H. voice: On" : "T.R.A.S.H. voice: Off";
                ls.RefreshString();
            });
            // PlayerPrefs are flushed on leaving settings, so slider and fullscreen changes
            // persist even if the game later exits abnormally.
            PrototypeUi.Button(settings.transform, "Back", new Vector2(0, -414), new Vector2(240, 40), () => { PlayerPrefs.Save(); settings.SetActive(false); main.SetActive(true); });
            PrototypeUi.Label(loading.transform, "Preparing your island", new Vector2(0, -130), new Vector2(580, 60), 32, true);
            loadingText = PrototypeUi.Label(loading.transform, "", new Vector2(0, -220), new Vector2(580, 75), 20, true);
            PrototypeUi.Panel(loading.transform, "Loading accent", new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, -310), new Vector2(480, 3), PrototypeGeometry.Teal, false);
            settings.SetActive(false); loading.SetActive(false);
            AudioListener.volume = PlayerPrefs.GetFloat("Callaro.Volume", 1);
            // Saved fullscreen is restored only in builds and only when a preference was ever
            // stored.
            if (!Application.isEditor && PlayerPrefs.HasKey("Callaro.Fullscreen")) Screen.fullScreen = PlayerPrefs.GetInt("Callaro.Fullscreen") == 1;
            // With immediate set, the title menu is skipped and loading begins at once; otherwise
            // the cursor is freed so the menu can be clicked.
            if (immediate) StartGame(); else { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        }
        /// <summary>
        /// Every window is a transparent 600 by 570 panel centred on the canvas, so they overlap
        /// and are distinguished only by which one is active.
        /// </summary>
        private GameObject Window(string name) => PrototypeUi.Panel(canvas.transform, name, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(600, 570), Color.clear, false);
        /// <summary>
        /// Builds a 240 by 26 track with a teal handle and wires onChange to every value change.
        /// The initial value is set before the listener is added, so building the slider does not
        /// fire onChange.
        /// </summary>
        private void Slider(Transform parent, Vector2 pos, float min, float max, float value, UnityEngine.Events.UnityAction<float> onChange)
        {
            var go = PrototypeUi.Panel(parent, "Slider", new Vector2(0, 1), new Vector2(0, 1), pos, new Vector2(240, 26), new Color(.15f, .25f, .28f), true);
            var handle = PrototypeUi.Panel(go.transform, "Handle", new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(14, 32), PrototypeGeometry.Teal, true);
            var slider = go.AddComponent<Slider>(); slider.handleRect = handle.transform as RectTransform; slider.targetGraphic = handle.GetComponent<Image>(); slider.minValue = min; slider.maxValue = max; slider.value = value; slider.onValueChanged.AddListener(onChange);
        }
        public void ResetProgress()
        {
            // Reset is refused during co-op or on a replica session; the confirmation closes and
            // the reason is shown on the main window.
            if (CoopRuntime.Connected || session.IsReplica) { confirmation.SetActive(false); main.SetActive(true); message.text = GameText.T("Leave co-op before resetting progress."); return; }
            // Clearing LoadSavedGame makes the next start build a fresh colony instead of looking
            // for the deleted files.
            session.Saves.DeleteProgress(); session.LoadSavedGame = false;
            // A running session or one stuck after a failed load is rebuilt through Restart(true);
            // on the title screen a new game is simply started.
            if (session.IsReady || failedLoad) session.Restart(true);
            else { confirmation.SetActive(false); StartGame(); }
        }
        public void ShowLoadError(string error)
        {
            // Clearing IsLoading lets OpenPause work again, and failedLoad changes what the start
            // button does next.
            failedLoad = true; IsLoading = false;
            loading.SetActive(false); main.SetActive(true); message.text = GameText.T("Loading failed: {0}", error);
        }
        public void StartGame()
        {
            // Hides main and settings and shows the loading window with its first stage text.
            StartRequested = true; IsLoading = true; main.SetActive(false); settings.SetActive(false); loading.SetActive(true); SetStage("Initializing systems...");
        }
        /// <summary>
        /// The null check lets callers report stages before Initialize has built the loading label.
        /// </summary>
        public void SetStage(string key) { if (loadingText != null) loadingText.text = GameText.T(key); }
        public void Finish()
        {
            IsLoading = false;
            // Resume clears IsLoading first, because OpenPause refuses to open while loading.
            Resume();
        }
        public void OpenPause()
        {
            // The pause menu is unavailable until the session is ready and while loading is still
            // in progress.
            if (!session.IsReady || IsLoading) return;
            canvas.gameObject.SetActive(true);
            main.SetActive(true); settings.SetActive(false); loading.SetActive(false); confirmation.SetActive(false);
            // Replicas see the save button but cannot use it, matching GameSave.SaveNow, which
            // refuses to save on a replica.
            saveButton.gameObject.SetActive(true); saveButton.interactable = !session.IsReplica;
            session.ActivePilot.MenuOpen = true;
            // Time freezes only in single player; in co-op the world keeps running behind the
            // menu.
            Time.timeScale = CoopRuntime.Connected ? 1 : 0;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            // This relies on the start button being the first Button found under main, since it is
            // created before the other buttons there. Its label becomes Resume.
            var ls = main.GetComponentInChildren<Button>().GetComponentInChildren<LocalizeStringEvent>();
            ls.StringReference.TableEntryReference = "Resume"; ls.RefreshString();
        }
        public void Resume()
        {
            // Resume also serves as the end of loading, so it hides the canvas and menu camera no
            // matter which window was open.
            canvas.gameObject.SetActive(false);
            View.enabled = false;
            Time.timeScale = 1;
            if (session.Player != null)
            {
                session.ActivePilot.MenuOpen = false;
                // Recording the frame lets the pilot ignore the click or key press that closed the
                // menu.
                session.ActivePilot.InputResumeFrame = Time.frameCount;
                // A replica only gets control while connected. During a remote expedition, control
                // also needs the signal to be available.
                session.ActivePilot.ControlsEnabled = (!session.IsReplica || CoopRuntime.Connected) && (session.Expedition == null || !session.Expedition.Remote || session.Expedition.SignalAvailable);
                session.ActivePilot.View.enabled = true;
            }
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
        public void Quit()
        {
            PlayerPrefs.Save();
            Time.timeScale = 1;
            Application.Quit();
        }
        private void Update()
        {
            // Reasserted every frame while open, since other code may lock the cursor in the
            // meantime.
            if (IsOpen) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
            // While co-op text input is open, Escape belongs to that input and is not handled
            // here.
            if (CoopRuntime.Instance != null && CoopRuntime.Instance.InputOpen) return;
            if (session.IsReady && Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape closes the innermost layer first: the missions window, then an active
                // planner, and only then toggles the pause menu.
                if (session.Missions != null && session.Missions.IsOpen) session.Missions.Close();
                else if (session.Planner != null && session.Planner.Active) session.Planner.End();
                else if (IsOpen) Resume();
                else OpenPause();
            }
        }
        /// <summary>
        /// Keeps a frozen time scale from outliving the menu that set it.
        /// </summary>
        private void OnDestroy() { Time.timeScale = 1; }
    }
}
