/*
 * Builds uGUI elements from code: overlay canvases, coloured panels, text labels, buttons and an
 * event system. Each element is a new GameObject parented with worldPositionStays false, so its
 * layout comes only from the rect values set here. Labels and buttons are anchored and pivoted at
 * the parent's top-left, so positions are offsets from that corner and y grows more negative going
 * down. Localized labels get their first text from GameText, then stay linked to the "Callaro"
 * string table so they update when the locale changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

namespace Callaro.Prototype
{
    public static class PrototypeUi
    {
        /// <summary>
        /// Anchor min and max are set to the same point, so the size stays fixed instead of
        /// stretching with the parent. Only panels with blocks set take raycasts and so catch
        /// clicks.
        /// </summary>
        public static GameObject Panel(Transform parent, string name,
            Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size,
            Color color, bool blocks = false)
        {
            var root = new GameObject(name, typeof(RectTransform));
            root.transform.SetParent(parent, false);
            var rect = (RectTransform)root.transform;
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = pivot;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            var image = root.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = blocks;
            return root;
        }

        /// <summary>
        /// All sizes are designed for 1600x900. A match value of .5 scales by width and height
        /// equally when the screen's aspect ratio differs.
        /// </summary>
        public static Canvas Canvas(Transform parent, string name, int order)
        {
            var root = new GameObject(name, typeof(RectTransform));
            root.transform.SetParent(parent, false);
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1600, 900);
            scaler.matchWidthOrHeight = .5f;
            root.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        public static TextMeshProUGUI Label(Transform parent, string key,
            Vector2 position, Vector2 size, int font = 16,
            bool localized = true)
        {
            var root = new GameObject("Label", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            var rect = (RectTransform)root.transform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.anchoredPosition = position; rect.sizeDelta = size;
            var text = root.AddComponent<TextMeshProUGUI>();
            text.font = TMP_Settings.defaultFontAsset;
            text.fontSize = font;
            text.color = new Color(.91f, .94f, .91f);
            text.raycastTarget = false;
            // An empty key, or localized set to false, shows the key text exactly as given and
            // adds no localization component.
            text.text = localized && key.Length > 0 ? GameText.T(key) : key;
            if (localized && key.Length > 0)
            {
                var localizeEvent =
                    root.AddComponent<LocalizeStringEvent>();
                // Subscribing to the Callaro table makes the label follow locale changes;
                // RefreshString fills it at once.
                localizeEvent.StringReference =
                    new UnityEngine.Localization.LocalizedString(
                        "Callaro", key);
                localizeEvent.OnUpdateString.AddListener(value =>
                    text.text = value);
                localizeEvent.RefreshString();
            }
            return text;
        }

        /// <summary>
        /// The panel is created with raycasts on so the button can be clicked. The label is inset
        /// 10 px and shrunk by 20x8, e.g. a 200x40 button gets a 180x32 label.
        /// </summary>
        public static Button Button(Transform parent, string key,
            Vector2 position, Vector2 size, UnityAction action,
            bool localized = true)
        {
            var panel = Panel(parent, key, new Vector2(0, 1), new Vector2(0, 1),
                position, size, new Color(.12f, .24f, .27f), true);
            var button = panel.AddComponent<Button>();
            button.targetGraphic = panel.GetComponent<Image>();
            button.onClick.AddListener(action);
            Label(panel.transform, key, new Vector2(10, -7),
                size - new Vector2(20, 8), 16, localized);
            return button;
        }

        /// <summary>
        /// Searches the whole loaded world and creates an EventSystem only if none exists, so
        /// repeated calls never add a second one.
        /// </summary>
        public static void EnsureEvents(Transform parent)
        {
            if (Object.FindAnyObjectByType<EventSystem>() != null) return;
            var root = new GameObject("UI EventSystem");
            root.transform.SetParent(parent, false);
            root.AddComponent<EventSystem>();
            root.AddComponent<StandaloneInputModule>();
        }
    }
}
