// Stand-in for TextMeshPro (TMPro) and Unity's UI scaler: text components that hold their text and settings.
using UnityEngine;

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { Top = 258, TopRight = 260, Center = 514, Bottom = 1026 }

    public sealed class TMP_FontAsset : ScriptableObject { }

    /// <summary>
    /// Text and its settings are only stored in this stub; TextMeshPro also rebuilds and draws the
    /// text mesh from them.
    /// </summary>
    public abstract class TMP_Text : MonoBehaviour, IRectTransformUser
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Top;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    /// <summary>Text in the world.</summary>
    public sealed class TextMeshPro : TMP_Text { }

    /// <summary>Text on a canvas.</summary>
    public sealed class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : MonoBehaviour, IRectTransformUser
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }
}
