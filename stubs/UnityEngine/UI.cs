// Stand-in for Unity's UI (UnityEngine.UI) and TextMeshPro (TMPro): graphics that keep their sprite,
// colour and text. Nothing is drawn. Written from the plug-in's calls.
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// CanvasRenderer is empty here, unlike Unity's, which holds the mesh and materials a canvas
    /// draws.
    /// </summary>
    public sealed class CanvasRenderer : Component { }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextAlignmentOptions { Center = 514 }
    public enum TextOverflowModes { Overflow = 0 }

    public sealed class TMP_FontAsset : ScriptableObject { }
    /// <summary>
    /// VertexGradient holds no colours here, unlike TextMesh Pro's, which has four corner colours.
    /// </summary>
    public struct VertexGradient { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float outlineWidth { get; set; }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}
