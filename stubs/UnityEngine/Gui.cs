// Stand-in for Unity's immediate-mode GUI, fonts and textures, with only the members that the plugin
// and the example host call. Nothing is rendered: GUI.Label and GUI.DrawTexture record what they draw,
// in screen pixels through GUI.matrix, so that the host can print it.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUIDrawing
    {
        public Rect screenRect;
        public string text;
    }

    public static class GUI
    {
        /// <summary>What was drawn since the host last cleared it; text is null for textures.</summary>
        public static readonly List<GUIDrawing> Drawn = new List<GUIDrawing>();

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// The style is ignored and the whole given rectangle is recorded, while Unity places the
        /// text inside it by the style's font, padding and alignment.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { Record(position, text); }

        public static void DrawTexture(Rect position, Texture image) { Record(position, null); }

        private static void Record(Rect position, string text)
        {
            Vector3 min = matrix.MultiplyPoint3x4(new Vector3(position.xMin, position.yMin, 0f));
            Vector3 max = matrix.MultiplyPoint3x4(new Vector3(position.xMax, position.yMax, 0f));
            Drawn.Add(new GUIDrawing { screenRect = new Rect(min.x, min.y, max.x - min.x, max.y - min.y), text = text });
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUIContent
    {
        public string text;

        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum TextClipping { Overflow, Clip }

    public sealed class GUIStyle
    {
        private const int DefaultFontSize = 13;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; clipping = other.clipping; padding = other.padding;
            normal.textColor = other.normal.textColor;
        }

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);

        /// <summary>Each character is taken as half the font size wide, plus the padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : DefaultFontSize;
            return new Vector2(content.text.Length * size * 0.5f + padding.left + padding.right, size * 1.25f + padding.top + padding.bottom);
        }
    }

    public sealed class Font : Object { }

    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 }
    public enum ScaleMode { StretchToFill, ScaleToFit }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;

        /// <summary>
        /// The format and mip-chain arguments are ignored and no pixels are stored, unlike Unity's
        /// Texture2D.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Reinitialize(width, height); }

        public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };

        /// <summary>
        /// Only the stored width and height change; Unity also reallocates the pixel data.
        /// </summary>
        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            return true;
        }
    }
}
