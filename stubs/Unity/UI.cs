// A plain stand-in for Unity's UI package, written for this game: canvases, images, buttons and
// sliders as plain state with their events, and an EventSystem that hit-tests the raycast targets
// of screen-space canvases by their rectangles and clicks buttons from the mouse.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg0) { foreach (var call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        /// <summary>From the CanvasScaler: screen size against the reference resolution.</summary>
        public float scaleFactor
        {
            get
            {
                var scaler = GetComponent<CanvasScaler>();
                if (scaler == null || scaler.uiScaleMode != CanvasScaler.ScaleMode.ScaleWithScreenSize) return 1;
                double w = Math.Log2(Screen.width / scaler.referenceResolution.x), h = Math.Log2(Screen.height / scaler.referenceResolution.y);
                return (float)Math.Pow(2, w + (h - w) * scaler.matchWidthOrHeight);
            }
        }
    }

}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        void OnEnable() { if (current == null) current = this; }
        void OnDisable() { if (current == this) current = null; }

        /// <summary>Every raycast target under the position, topmost first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var hits = new List<(RaycastResult result, int order, int index)>();
            int index = 0;
            foreach (var root in SceneManagement.SceneManager.AllRoots())
                foreach (var canvas in root.GetComponentsInChildren<Canvas>())
                {
                    // This stub tests only active root canvases in ScreenSpaceOverlay mode that
                    // carry a GraphicRaycaster, and it tests each graphic only by its screen
                    // rectangle; Unity's graphic raycasting also reaches camera-space and
                    // world-space canvases.
                    if (!canvas.isActiveAndEnabled || !canvas.isRootCanvas || canvas.renderMode != RenderMode.ScreenSpaceOverlay || canvas.GetComponent<GraphicRaycaster>() == null) continue;
                    foreach (var graphic in canvas.GetComponentsInChildren<Graphic>())
                    {
                        index++;
                        if (!graphic.raycastTarget || !graphic.isActiveAndEnabled || !(graphic.transform is RectTransform rect)) continue;
                        if (rect.ScreenRect().Contains(eventData.position))
                            hits.Add((new RaycastResult { gameObject = graphic.gameObject, sortingOrder = canvas.sortingOrder, depth = index }, canvas.sortingOrder, index));
                    }
                }
            raycastResults.AddRange(hits.OrderByDescending(h => h.order).ThenByDescending(h => h.index).Select(h => h.result));
        }
    }

    public class BaseInputModule : UIBehaviour { }

    /// <summary>Clicks the button under the mouse when the left button goes down and up on it.</summary>
    public sealed class StandaloneInputModule : BaseInputModule
    {
        Button pressed;
        readonly List<RaycastResult> hits = new List<RaycastResult>();
        /// <summary>
        /// This stub handles only left-button presses and releases, and only to click buttons;
        /// Unity's StandaloneInputModule also sends hover, drag, scroll, selection and keyboard
        /// navigation events.
        /// </summary>
        void Update()
        {
            var system = EventSystem.current;
            if (system == null) return;
            if (Input.GetMouseButtonDown(0)) pressed = ButtonUnderMouse(system);
            if (Input.GetMouseButtonUp(0))
            {
                var released = ButtonUnderMouse(system);
                if (released != null && released == pressed && released.IsInteractable()) released.onClick.Invoke();
                pressed = null;
            }
        }
        Button ButtonUnderMouse(EventSystem system)
        {
            system.RaycastAll(new PointerEventData(system) { position = Input.mousePosition }, hits);
            return hits.Count == 0 ? null : hits[0].gameObject.GetComponentInParent<Button>();
        }
    }

    public class BaseEventData
    {
        /// <summary>
        /// This stub drops the event system argument, whereas Unity's BaseEventData keeps it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public int sortingOrder, depth;
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    public class BaseRaycaster : UIBehaviour { }
    public sealed class GraphicRaycaster : BaseRaycaster { }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic { }
    public class Image : MaskableGraphic { }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public bool IsInteractable() => interactable && isActiveAndEnabled;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        public class SliderEvent : Events.UnityEvent<float> { }
        float current;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public RectTransform handleRect { get; set; }
        /// <summary>
        /// Changing minValue or maxValue in this stub leaves the current value unclamped; Unity's
        /// Slider clamps its value again to the new range.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1;
        public float value
        {
            get => current;
            set
            {
                float clamped = Mathf.Clamp(value, minValue, maxValue);
                if (clamped == current) return;
                current = clamped;
                onValueChanged.Invoke(clamped);
            }
        }
    }
}
