// Stand-in for the Unity engine's UI: rect transforms, graphics, TextMeshPro texts and fonts.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public class Material : Object
    {
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        private void Awake() => gameObject.UseRectTransform();
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class Image : Graphic
    {
    }

    /// <summary>A UI element: the engine gives its object a RectTransform.</summary>
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;

        private void Awake() => gameObject.UseRectTransform();
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center }

    public class TMP_FontAsset : ScriptableObject
    {
        /// <summary>The letters the font has glyphs for; the game's asset (a test or the example) sets them.</summary>
        public string characters = "";

        /// <summary>
        /// Only the font's own characters string is searched. searchFallbacks and tryAddCharacter
        /// are ignored, where TextMesh Pro would also look through fallback fonts or add a glyph to
        /// a dynamic font.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            characters.IndexOf(character) >= 0;
    }

    public static class TMP_Settings
    {
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; }
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSize { get; set; } = 36;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; } = 72;
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
