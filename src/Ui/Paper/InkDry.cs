using System.Collections.Generic;
using BetterCoop.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// "The ink has dried." A <see cref="BaseMeshEffect"/> that re-meshes a quad as a grid of cells and
/// thins its ink (its opacity) as the drying advances.
/// </summary>
[RequireComponent(typeof(Graphic))]
internal sealed class InkDry : BaseMeshEffect
{
    /// <summary>
    /// A 100 by 20 quad becomes 40 by 8 cells, 41 by 9 vertices.
    /// </summary>
    private const float Cell = 2.5f;

    private int seed = 1;
    private float dried;
    private readonly List<UIVertex> quad = new();

    public int Seed
    {
        get => seed;
        set
        {
            if (value != seed)
            {
                seed = value;
                graphic.SetVerticesDirty();
            }
        }
    }

    /// <summary>How far the drying has come (0 undried, 1 finished); repaints when it moves.</summary>
    public float Dried
    {
        get => dried;
        set
        {
            // Clamped before comparing, so values past either end repaint only once.
            value = Mathf.Clamp01(value);
            if (!Mathf.Approximately(value, dried))
            {
                dried = value;
                graphic.SetVerticesDirty();
            }
        }
    }

    /// <summary>The untouched-ness at a point of the rect: 1 undried, 0 finished.</summary>
    public static float LeftAt(Rect area, Vector2 local, float dried, int seed)
    {
        if (dried <= 0)
        {
            return 1;
        }

        if (dried >= 1)
        {
            return 0;
        }

        // Wetness takes x from the left edge and y down from the top.
        float wet = InkDrying.Wetness(local.x - area.xMin, area.yMax - local.y, area.width, area.height, seed);
        return InkDrying.Left(dried, wet);
    }

    public override void ModifyMesh(VertexHelper mesh)
    {
        // Only plain four-vertex quads are re-meshed; others, and undried ink, pass through
        // unchanged.
        if (!IsActive() || dried <= 0 || mesh.currentVertCount != 4)
        {
            return;
        }

        quad.Clear();
        mesh.GetUIVertexStream(quad);
        UIVertex a = quad[0]; // the first corner carries the quad's colour and its UVs
        UIVertex c = quad[2];
        // Cleared before the finished check, so fully dried ink draws nothing.
        mesh.Clear();

        if (dried >= 1)
        {
            return;
        }

        Rect area = graphic.rectTransform.rect;
        Vector2 min = a.position; // Local space: x right, y up.
        Vector2 max = c.position;
        // Capped at 240 cells a side: at most 241 by 241, 58081 vertices.
        int wide = Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(max.x - min.x) / Cell), 1, 240);
        int tall = Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(max.y - min.y) / Cell), 1, 240);
        Color32 ink = a.color;

        for (int row = 0; row <= tall; row++)
        {
            float v = row / (float)tall;
            for (int col = 0; col <= wide; col++)
            {
                float u = col / (float)wide;
                Vector2 at = new(Mathf.Lerp(min.x, max.x, u), Mathf.Lerp(min.y, max.y, v));
                Color32 touched = ink;
                touched.a = (byte)Mathf.RoundToInt(ink.a * LeftAt(area, at, dried, seed));
                mesh.AddVert(at, touched, new Vector4(Mathf.Lerp(a.uv0.x, c.uv0.x, u), Mathf.Lerp(a.uv0.y, c.uv0.y, v)));
            }
        }

        // Vertices run row by row, wide + 1 to a row; n + stride is the same column in the next
        // row.
        int stride = wide + 1;
        for (int row = 0; row < tall; row++)
        {
            for (int col = 0; col < wide; col++)
            {
                int n = row * stride + col;
                mesh.AddTriangle(n, n + stride, n + stride + 1);
                mesh.AddTriangle(n, n + stride + 1, n + 1);
            }
        }
    }
}
