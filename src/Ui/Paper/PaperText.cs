using BetterCoop.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// The text on the papers: TextMeshPro texts that borrow the font of a game text.
/// </summary>
internal static class PaperText
{
    /// <summary>Font sizes used on the papers.</summary>
    public const float Title = 48f;
    public const float Heading = 32f;
    public const float Label = 28f;
    public const float Value = 24f;
    public const float Note = 20f;

    /// <summary>The paper's colour.</summary>
    public static Color Paper => ToColor(PaperDrawing.Paper);

    /// <summary>The near-black ink for body text.</summary>
    public static Color Ink => ToColor(PaperDrawing.InkBlack);

    /// <summary>The blue ink.</summary>
    public static Color Blue => ToColor(PaperDrawing.PassportBlue);

    /// <summary>The dash ink.</summary>
    public static Color Dash => ToColor(PaperDrawing.DashInk);

    /// <summary>
    /// Turns a drawing ink into a Unity colour, channel for channel.
    /// </summary>
    internal static Color ToColor(Ink ink) => new Color(ink.R, ink.G, ink.B, ink.A);

    /// <summary>
    /// A non-wrapping, non-clicking text in ink on the holder, with the template's font and that font's own
    /// material (the template's material when it has no font).
    /// </summary>
    public static TMP_Text Make(GameObject holder, TMP_Text template, float size, TextAlignmentOptions alignment)
    {
        TextMeshProUGUI text = holder.AddComponent<TextMeshProUGUI>();
        text.font = template.font;
        // The material has to match the font's atlas. When a font is set, the font's own material
        // matches; only with no font is the template's material used.
        text.fontSharedMaterial = template.font != null ? template.font.material : template.fontSharedMaterial;
        text.fontSize = size;
        text.color = Ink;
        text.alignment = alignment;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        // Texts take no clicks, so clicks reach the sheets and controls beneath them.
        text.raycastTarget = false;
        return text;
    }

    /// <summary>Lets a text shrink from its current size down to the smallest size before it overflows.</summary>
    public static void Fit(TMP_Text text, float smallest)
    {
        text.fontSizeMax = text.fontSize;
        text.fontSizeMin = smallest;
        text.enableAutoSizing = true;
    }

    /// <summary>Writes only when the string changes; a wrapping text keeps its words whole.</summary>
    public static void Set(TMP_Text text, string value)
    {
        // The comparison uses the string after KeepWhole, so writing the same value each frame
        // does not trigger a new text layout.
        if (text.textWrappingMode != TextWrappingModes.NoWrap) value = HangulWords.KeepWhole(value);
        if (text.text != value) text.text = value;
    }
}
