/*
 * Provides the pieces every field and table uses: named RectTransforms, text cloned from the
 * list's template, fixed or flexible layout elements, drawings and rows. NewRow and FieldRow each
 * produce a PaperRow under the content root, and FieldRow adds refreshers that re-read the label
 * and explanation text. Add stores a row in rows and refreshes it straight away. Typed staggers
 * its typing delay by how many rows came before, so answers further down type in later.
 */
using System;
using BetterCoop.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper;

// The shared pieces behind PaperList's fields and tables: text, drawings and the invisible
// rows that lay out, refresh and hand their first control to the gamepad path.
internal sealed partial class PaperList
{
    internal static RectTransform NewRect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        // Setting the parent without keeping world position leaves the new rect's local values at
        // their defaults under the parent.
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    /// <summary>
    /// Only alpha changes, by multiplication: Faded on ink of alpha 1 with 0.7 gives 0.7, and on
    /// ink already at 0.5 gives 0.35.
    /// </summary>
    internal static Color Faded(Color color, float alpha) =>
        new Color(color.r, color.g, color.b, color.a * alpha);

    // An answer that types itself in, a little later for each row further down the page.
    private TMP_Text Typed(Transform parent, string name, float size,
        TextAlignmentOptions alignment = TextAlignmentOptions.BottomRight, bool flexible = false)
    {
        var text = AddText(parent, name, size, alignment, flexible);
        text.color = PaperText.Ink;
        // fills counts Clears, so this is true for the list's first build and for its build after
        // the first Clear.
        bool opening = fills <= 1;
        // rows.Count is the number of rows added before this one, since Add runs after the field
        // is built: the tenth row waits 0.25 + 9 × 0.05 = 0.70, and from the nineteenth row on the
        // wait holds at 0.25 + 0.9 = 1.15.
        Typewritten.Add(text, opening, TypeInDelay + Mathf.Min(rows.Count * TypeInStep, TypeInLongest));
        return text;
    }

    internal TMP_Text AddText(Transform parent, string name, float size, TextAlignmentOptions alignment,
        bool flexible)
    {
        var rect = NewRect(name, parent);
        var text = PaperText.Make(rect.gameObject, template, size, alignment);
        // Flexible text takes the spare width of its line; otherwise it keeps its preferred width.
        rect.gameObject.AddComponent<LayoutElement>().flexibleWidth = flexible ? 1f : 0f;
        return text;
    }

    private static Color ToColor(Ink ink) => new Color(ink.R, ink.G, ink.B, ink.A);

    private static void Wrap(TMP_Text text)
    {
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Overflow;
    }

    private static RectTransform Line(Transform parent)
    {
        var line = NewRect("Line", parent);
        var layout = line.gameObject.AddComponent<HorizontalLayoutGroup>();
        // Children are aligned by their bottom edges, so label, leader and answer share one base.
        layout.childAlignment = TextAnchor.LowerLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        layout.spacing = TableGap;
        return line;
    }

    private static RectTransform Fill(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        return rect;
    }

    private static RectTransform Fixed(Transform parent, string name, float width, float height)
    {
        var rect = NewRect(name, parent);
        var layout = rect.gameObject.AddComponent<LayoutElement>();
        layout.minWidth = layout.preferredWidth = width;
        layout.minHeight = layout.preferredHeight = height;
        // Width is not flexible, so the rect keeps exactly the given width in a line.
        layout.flexibleWidth = 0f;
        return rect;
    }

    private static VectorView AddDrawing(Transform parent, string name, float height,
        Func<Vector2, string> drawing)
    {
        var rect = NewRect(name, parent);
        var layout = rect.gameObject.AddComponent<LayoutElement>();
        layout.minHeight = layout.preferredHeight = height;
        layout.flexibleWidth = 1f;
        return VectorView.Add(rect, drawing, PaperText.Dash, false);
    }

    // A paper row: a transparent, invisible row under the content root; visible
    // decides on every refresh.
    private PaperRow NewRow(string name, float minHeight, Func<bool> visible = null,
        TextAnchor alignment = TextAnchor.UpperLeft)
    {
        // Rows get the BetterCoop prefix and are parented straight under the content root, so the
        // menu's own vertical group lays them out.
        var rect = NewRect("BetterCoop." + name, content);
        var layout = rect.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.childAlignment = alignment;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        layout.spacing = 4f;
        layout.padding = new RectOffset(12, 12, 6, 6);
        // minHeight keeps short rows at the given height, and zero lets the content decide.
        rect.gameObject.AddComponent<LayoutElement>().minHeight = minHeight;
        return new PaperRow(rect.gameObject, visible);
    }

    // A field's row: the label, an optional dotted leader, and an optional small
    // explanation under the line.
    private (PaperRow Row, RectTransform Line) FieldRow(Func<string> label, Func<string> about,
        Func<bool> visible, bool leader)
    {
        var row = NewRow("Field", FieldHeight, visible, TextAnchor.UpperLeft);
        var line = Line(row.Root.transform);
        var printed = AddText(line, "Label", 28f, TextAlignmentOptions.BottomLeft, false);
        if (leader)
        {
            var dots = NewRect("Leader", line);
            var layout = dots.gameObject.AddComponent<LayoutElement>();
            // The leader is at least 24 wide and takes all spare width between the label and
            // whatever follows it on the line.
            layout.minWidth = StepperPadding;
            layout.flexibleWidth = 1f;
            layout.minHeight = layout.preferredHeight = LeaderHeight;
            LeaderDots.Add(dots);
        }
        row.Refreshers.Add(() => PaperText.Set(printed, label()));
        if (about != null)
        {
            // The explanation is a second child of the row, so it sits under the line rather than
            // on it.
            var small = AddText(row.Root.transform, "About", 20f, TextAlignmentOptions.TopLeft, true);
            small.color = Faded(PaperText.Ink, 0.7f);
            Wrap(small);
            row.Refreshers.Add(() => PaperText.Set(small, about()));
        }
        return (row, line);
    }

    private void Add(PaperRow row)
    {
        rows.Add(row);
        // Refreshing at once fills the row's text before it is first drawn.
        row.Refresh();
    }
}
