// Stand-in for Unity's UI (UnityEngine.UIModule and UnityEngine.UI): plain objects holding what a HUD sets (anchors,
// position, size, colour, text, font), nothing drawn; the host's screen command prints them.
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Components here only store the values set on them; Graphic.rectTransform casts the
    /// transform, giving null when it is a plain Transform.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }
        /// <summary>
        /// The size is dropped and only the name kept, unlike Unity, which builds the font at that
        /// size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname);
    }

    public static class ColorUtility
    {
        /// <summary>#RGB, #RRGGBB or #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.white;
            // Unlike Unity, the '#' is optional here and colour names such as red are not
            // recognised.
            string s = (htmlString ?? string.Empty).Trim().TrimStart('#');
            if (s.Length == 3) s = $"{s[0]}{s[0]}{s[1]}{s[1]}{s[2]}{s[2]}";
            if (s.Length == 6) s += "FF";
            if (s.Length != 8 || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            color = new Color((v >> 24 & 0xFF) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic { }

    public class Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
    }
}
