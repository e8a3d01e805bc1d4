// Stand-in for TextMeshPro (TMPro): text components, font assets and text options.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center, MidlineLeft, BottomLeft }
    public enum TextWrappingModes { NoWrap, Normal }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        private static TMP_FontAsset font;
        /// <summary>
        /// Builds a blank asset on first use, whereas TextMeshPro loads the default font asset
        /// named in its settings.
        /// </summary>
        public static TMP_FontAsset defaultFontAsset => font != null ? font : font = new TMP_FontAsset { name = "Default SDF" };
    }

    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public Vector2 GetPreferredValues(string value) => GetPreferredValues(value, float.PositiveInfinity, float.PositiveInfinity);

        // A rough measure: half the font size per character of the longest line, 1.2 font sizes per line.
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            string[] lines = (value ?? "").Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Mathf.Max(longest, line.Length);
            return new Vector2(Mathf.Min(width, longest * fontSize * .5f), Mathf.Min(height, lines.Length * fontSize * 1.2f));
        }

        /// <summary>
        /// Empty here, unlike TextMeshPro, which recomputes the mesh padding from the material.
        /// </summary>
        public void UpdateMeshPadding() { }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }

    public sealed class TextMeshPro : TMP_Text { }
}
