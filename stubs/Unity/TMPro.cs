// Stand-in for TextMeshPro (TMPro): a text graphic that keeps its text and settings, lays its
// characters out in plain fixed-width lines (half the font size a character, 1.2 times it a
// line), fills textInfo from them and measures preferred sizes the same way. No glyphs are drawn.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        UpperCase = 8,
        SmallCaps = 16,
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        MidlineLeft,
        Midline,
        MidlineRight,
        Center,
        BaselineLeft,
        BaselineRight,
        BottomLeft,
        Bottom,
        BottomRight,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
    }

    [Flags]
    public enum TMP_VertexDataUpdateFlags
    {
        Colors32 = 1,
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public Vector3 bottomLeft;
        public Vector3 topRight;
        public int materialReferenceIndex;
        public int vertexIndex;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
        public Color32[] colors32;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { vertices = Array.Empty<Vector3>(), colors32 = Array.Empty<Color32>() } };
    }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        /// <summary>Stand-in only: the characters the font has glyphs for, set by whoever makes it.</summary>
        public string characters = string.Empty;

        /// <summary>Whether the font has the character; the stand-in font has no fallbacks to search.</summary>
        public bool HasCharacter(char character, bool searchFallbacks = false) => characters.IndexOf(character) >= 0;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new("<[^<>]*>");
        private string m_text = string.Empty;

        /// <summary>Raised each time the text's mesh is built, with the text info it was built from.</summary>
        public event Action<TMP_TextInfo> OnPreRenderText;

        public string text
        {
            get => m_text;
            set
            {
                if (m_text != value)
                {
                    m_text = value;
                    SetVerticesDirty();
                }
            }
        }

        public TMP_FontAsset font { get; set; }

        public Material fontSharedMaterial { get; set; }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; }

        public float fontSizeMax { get; set; } = 72f;

        public bool enableAutoSizing { get; set; }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public TextAlignmentOptions alignment { get; set; }

        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public TextOverflowModes overflowMode { get; set; }

        public FontStyles fontStyle { get; set; }

        /// <summary>Extra space after each character, in hundredths of the font size.</summary>
        public float characterSpacing { get; set; }

        public Vector4 margin { get; set; }

        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        public float preferredWidth => GetPreferredValues(text).x;

        /// <summary>The height with the text wrapped within the rect's width.</summary>
        public float preferredHeight => GetPreferredValues(text, rectTransform.rect.width, 0f).y;

        private float Advance => fontSize * (0.5f + characterSpacing / 100f);

        private float LineHeight => fontSize * 1.2f;

        /// <summary>The size the text takes on one line a paragraph.</summary>
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        /// <summary>The size the text takes wrapped within the width (0 for no limit).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            List<(char Character, float X, int Line)> placed = Layout(Tags.Replace(text ?? string.Empty, string.Empty), width);
            float widest = 0f;
            foreach ((char character, float x, int _) in placed)
            {
                if (!char.IsWhiteSpace(character))
                {
                    widest = Math.Max(widest, x + Advance);
                }
            }
            int lines = placed.Count == 0 ? 0 : placed[^1].Line + 1;
            return new Vector2(widest, lines * LineHeight);
        }

        /// <summary>
        /// Lays the text out in the rect now: one character info a character (rich-text tags left
        /// out), a quad of four vertices for each visible one in the text's colour, then
        /// OnPreRenderText.
        /// </summary>
        public void ForceMeshUpdate()
        {
            Rect area = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            List<(char Character, float X, int Line)> placed = Layout(Tags.Replace(text ?? string.Empty, string.Empty), area.width);
            int visible = 0;
            foreach ((char character, float _, int _) in placed)
            {
                visible += char.IsWhiteSpace(character) ? 0 : 1;
            }

            var vertices = new Vector3[visible * 4];
            var colors = new Color32[visible * 4];
            var characters = new TMP_CharacterInfo[placed.Count];
            Color32 ink = color;
            int vertex = 0;
            for (int i = 0; i < placed.Count; i++)
            {
                (char character, float x, int line) = placed[i];
                float left = area.xMin + x;
                float bottom = area.yMax - (line + 1) * LineHeight;
                var info = new TMP_CharacterInfo
                {
                    character = character,
                    isVisible = !char.IsWhiteSpace(character),
                    bottomLeft = new Vector3(left, bottom, 0f),
                    topRight = new Vector3(left + fontSize * 0.5f, bottom + fontSize, 0f),
                    vertexIndex = vertex,
                };
                if (info.isVisible)
                {
                    // Bottom left, top left, top right, bottom right.
                    vertices[vertex] = info.bottomLeft;
                    vertices[vertex + 1] = new Vector3(info.bottomLeft.x, info.topRight.y, 0f);
                    vertices[vertex + 2] = info.topRight;
                    vertices[vertex + 3] = new Vector3(info.topRight.x, info.bottomLeft.y, 0f);
                    for (int v = 0; v < 4; v++)
                    {
                        colors[vertex + v] = ink;
                    }
                    vertex += 4;
                }
                characters[i] = info;
            }

            textInfo.characterCount = placed.Count;
            textInfo.characterInfo = characters;
            textInfo.meshInfo = new[] { new TMP_MeshInfo { vertices = vertices, colors32 = colors } };
            OnPreRenderText?.Invoke(textInfo);
        }

        /// <summary>Sends the edited mesh on; there is no renderer here to take it.</summary>
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags)
        {
        }

        protected override void UpdateGeometry() => ForceMeshUpdate();

        /// <summary>
        /// Places each character on a line, left to right: a new line after '\n' and, when
        /// wrapping within a width, before a word that would run past it.
        /// </summary>
        private List<(char Character, float X, int Line)> Layout(string shown, float width)
        {
            var placed = new List<(char, float, int)>(shown.Length);
            bool wrap = textWrappingMode == TextWrappingModes.Normal && width > 0f;
            float x = 0f;
            int line = 0;
            for (int i = 0; i < shown.Length; i++)
            {
                char character = shown[i];
                if (wrap && x > 0f && char.IsWhiteSpace(shown[i - 1]) && !char.IsWhiteSpace(character))
                {
                    int end = i;
                    while (end < shown.Length && !char.IsWhiteSpace(shown[end]))
                    {
                        end++;
                    }
                    if (x + (end - i) * Advance > width)
                    {
                        line++;
                        x = 0f;
                    }
                }
                placed.Add((character, x, line));
                if (character == '\n')
                {
                    line++;
                    x = 0f;
                }
                else
                {
                    x += Advance;
                }
            }
            return placed;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
