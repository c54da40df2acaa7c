#nullable enable
using System;
using System.Collections.Generic;
using BetterCoop.Core;
using UnityEngine;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper;

/// A pencil line laid down by its points and shown a length at a time, with a
/// feathered edge and tapered ends.
internal sealed class PenStroke : MaskableGraphic
{
    /// The line's width.
    public float Width { get; set; } = 3f;

    private const float Feather = 1.2f;

    private IReadOnlyList<(float X, float Y)> points = Array.Empty<(float, float)>();

    /// Page pixels, measured right and down from the top left.
    public IReadOnlyList<(float X, float Y)> Points
    {
        get => points;
        set
        {
            points = value;
            SetVerticesDirty();
        }
    }

    private float drawn;

    /// How much of the line is drawn: 1 is the whole line, 0 is none of it.
    public float Drawn
    {
        get => drawn;
        set
        {
            // Assigned every frame by the tween even while it is standing still.
            if (Mathf.Approximately(drawn, value)) return;
            drawn = value;
            SetVerticesDirty();
        }
    }

    /// How much of the line is cut back from its start.
    private float erased;

    public float Erased
    {
        get => erased;
        set
        {
            if (Mathf.Approximately(erased, value)) return;
            erased = value;
            SetVerticesDirty();
        }
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        float length = PenPaths.Length(points);
        float start = erased * length;
        float end = drawn * length;
        // Nothing is drawn for fewer than two points, or when Erased has caught up with or passed
        // Drawn.
        if (points.Count < 2 || end - start < 0.01f) return;

        // The part between the two positions along the line: whole segments where
        // they are wholly inside it, and the two segments it cuts through shortened
        // at that place.
        var shown = new List<(Vector2 Point, float Along)>();
        float walked = 0f;
        for (var index = 0; index < points.Count; index++)
        {
            if (index > 0)
            {
                float step = PenPaths.Distance(points[index - 1], points[index]);
                float next = walked + step;
                // Zero-length steps are skipped so the division is never by zero. The strict
                // comparisons keep a cut from repeating a point that lies exactly on it.
                if (step > 0 && walked < start && next > start)
                    shown.Add((Lerp(points[index - 1], points[index], (start - walked) / step),
                        start));
                if (step > 0 && walked < end && next > end)
                {
                    shown.Add((Lerp(points[index - 1], points[index], (end - walked) / step),
                        end));
                    // Nothing past the end is needed.
                    break;
                }
                walked = next;
            }

            if (walked >= start && walked <= end)
                shown.Add((Place(points[index]), walked));
        }
        if (shown.Count < 2) return;

        var main = (Color32)color;
        var clear = main;
        clear.a = 0;
        for (var index = 0; index < shown.Count; index++)
        {
            // The first and last points take their tangent from a single neighbour.
            Vector2 before = shown[Math.Max(0, index - 1)].Point;
            Vector2 after = shown[Math.Min(shown.Count - 1, index + 1)].Point;
            // Coincident neighbours give a zero tangent, which collapses that point's width to
            // nothing.
            var tangent = (after - before).normalized;
            var normal = new Vector2(-tangent.y, tangent.x);

            // Tapered towards both ends of the whole line.
            float fraction = shown[index].Along / length;
            float taper = Mathf.Min(1f, 0.45f + fraction * 6f) *
                          Mathf.Min(1f, 0.45f + (1f - fraction) * 6f);
            float reach = Width * 0.5f * taper;
            // With Width 3 at full taper, reach is 1.5, solid out to 0.9 and clear at 2.1.
            float inner = Mathf.Max(0f, reach - Feather / 2f);
            float outer = reach + Feather / 2f;
            Vector2 middle = shown[index].Point;
            // Each point gets four vertices in this order, and the triangles below count on index
            // * 4.
            mesh.AddVert(middle - normal * outer, clear, Vector4.zero);
            mesh.AddVert(middle - normal * inner, main, Vector4.zero);
            mesh.AddVert(middle + normal * inner, main, Vector4.zero);
            mesh.AddVert(middle + normal * outer, clear, Vector4.zero);

            // Each point's four vertices joined to the previous point's: the feathered
            // edge, the solid middle and the other feathered edge.
            if (index > 0)
            {
                int previous = (index - 1) * 4, current = index * 4;
                for (var facet = 0; facet < 3; facet++)
                {
                    mesh.AddTriangle(previous + facet, current + facet, current + facet + 1);
                    mesh.AddTriangle(previous + facet, current + facet + 1, previous + facet + 1);
                }
            }
        }
    }

    private Vector2 Place((float X, float Y) point)
    {
        Rect area = rectTransform.rect;
        // The y axis flips here: the rect runs upward, while the points run down from the top.
        return new Vector2(area.xMin + point.X, area.yMax - point.Y);
    }

    private Vector2 Lerp((float X, float Y) a, (float X, float Y) b, float t) =>
        Vector2.Lerp(Place(a), Place(b), t);
}
