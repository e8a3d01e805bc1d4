// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI calls, styles and contents.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleCenter }

    public sealed class GUIContent
    {
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
        }

        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public int fontSize { get; set; }

        // A rough measure: half the font size per character, 1.2 font sizes high.
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 12f;
            return new Vector2((content.text ?? "").Length * size * .5f, size * 1.2f);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        /// <summary>
        /// These three draw nothing, unlike Unity, which draws them during OnGUI.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, string text) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    }
}
