// Stand-in for TextMeshPro (TMPro), which cannot be had here: a UI text component that keeps
// the values set on it, its font asset, and the two enums the plug-in uses.
using UnityEngine;

namespace TMPro
{
    public enum FontStyles
    {
        Bold = 1
    }

    public enum TextAlignmentOptions
    {
        Center
    }

    public sealed class TMP_FontAsset : Object
    {
    }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public Color color = Color.white;
        public Color outlineColor;
        public float outlineWidth;
        public bool raycastTarget = true;
    }
}
