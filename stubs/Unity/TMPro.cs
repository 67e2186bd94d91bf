// A plain stand-in for Unity's TextMeshPro package, written for this game: texts and input fields
// as plain state.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public sealed class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; } = new TMP_FontAsset { name = "Default font" };
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36;
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18;
        public float fontSizeMax { get; set; } = 72;
    }

    /// <summary>Screen-space text on a canvas.</summary>
    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>World-space text.</summary>
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        string value = "";
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public int characterLimit { get; set; }
        public float pointSize { get; set; }
        public bool isFocused { get; private set; }
        /// <summary>Typed or set text, cut to characterLimit and shown in textComponent.</summary>
        public string text
        {
            get => value;
            set
            {
                this.value = value ?? "";
                if (characterLimit > 0 && this.value.Length > characterLimit) this.value = this.value.Substring(0, characterLimit);
                if (textComponent != null) textComponent.text = this.value;
            }
        }
        public void ActivateInputField() => isFocused = true;
        void OnDisable() => isFocused = false;
    }
}
