using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using BetterCoop.Core;
using BepInEx;
using Unity.VectorGraphics;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// Shows one of PaperDrawing's shapes and redraws it at the size it is shown.
/// </summary>
[RequireComponent(typeof(RawImage))]
internal sealed class VectorView : MonoBehaviour
{
    private const Int32 Samples = 8;
    private const Int32 MaxSide = 4096;
    /// <summary>
    /// Shared by every view and keyed by pixel size plus drawing text, so two views showing the
    /// same drawing at the same size use one texture, counted in Users.
    /// </summary>
    private static readonly Dictionary<String, Shared> Textures = new();
    private static Material? material;
    /// <summary>
    /// Keys this view counts itself a user of. A non-boiling view holds at most one. A boiling one
    /// keeps one per distinct frame drawing, so frames that come round again reuse theirs until the
    /// size or scale changes.
    /// </summary>
    private readonly HashSet<String> held = new();
    private RawImage image = null!;
    private String? key;
    private Vector2 drawnSize;
    private Single drawnScale;
    private Boolean stale;
    private Boolean failed;
    /// <summary>
    /// -1 matches no Boil.Frame, so a boiling view is marked stale on its first LateUpdate.
    /// </summary>
    private Int32 drawnFrame = -1;

    /// <summary>
    /// Whether the drawing wobbles, so it redraws whenever Boil.Frame turns.
    /// </summary>
    public Boolean Boiling { get; set; }

    public Func<Vector2, String> Drawing { get; set; } = _ => String.Empty;
    public Color Fallback { get; set; } = Color.clear;

    public static VectorView Add(RectTransform rect, Func<Vector2, String> drawing, Color fallback,
        Boolean boil = false)
    {
        RawImage image = rect.gameObject.AddComponent<RawImage>();
        image.raycastTarget = false;
        image.color = fallback;

        VectorView view = rect.gameObject.AddComponent<VectorView>();
        view.Drawing = drawing;
        view.Fallback = fallback;
        view.Boiling = boil;
        return view;
    }

    /// <summary>
    /// Draws every shape beneath a sheet.
    /// </summary>
    public static void DrawAll(Transform root)
    {
        foreach (VectorView view in root.GetComponentsInChildren<VectorView>())
        {
            view.DrawNow();
        }
    }

    /// <summary>
    /// Redraws at once, for shapes whose drawing has changed.
    /// </summary>
    public void Redraw()
    {
        // Textures held for earlier frames show the old drawing, so they are dropped now rather
        // than held until the size next changes.
        if (this.Boiling)
        {
            this.ReleaseAll();
        }

        this.stale = true;
        this.DrawNow();
    }

    /// <summary>
    /// Redraws if the size or the scale has changed.
    /// </summary>
    public void DrawNow()
    {
        try
        {
            this.image ??= this.GetComponent<RawImage>();
            Canvas canvas = this.image.canvas;
            // After one failure the view stays on its fallback colour for good, with no further
            // attempt.
            if (this.failed || canvas == null || !this.isActiveAndEnabled)
            {
                return;
            }

            Vector2 size = ((RectTransform)this.transform).rect.size;
            Single scale = canvas.rootCanvas.scaleFactor;
            // The texture is only given back when the last shape that shows it lets go,
            // so a drawing that is asked for again on its own time gets it back fresh
            // rather than blank.
            Boolean cached = this.key != null && Textures.TryGetValue(this.key, out Shared? entry)
                && entry.Texture.IsCreated();
            // Less than one unit either way is taken as not laid out yet.
            if (size.x < 1f || size.y < 1f
                || !this.stale && cached && this.key != null && size == this.drawnSize
                && Mathf.Approximately(scale, this.drawnScale))
            {
                return;
            }

            // A stale redraw at the same size keeps what is held, so a boiling view's earlier
            // frames stay available.
            if (size != this.drawnSize || !Mathf.Approximately(scale, this.drawnScale))
            {
                this.ReleaseAll();
            }
            this.Show(size, scale);
            this.drawnSize = size;
            this.drawnScale = scale;
            this.stale = false;
        }
        catch (Exception caught)
        {
            // Reported once. Retried every frame, a drawing that cannot be made would
            // flood the console for as long as the jotter is around.
            this.failed = true;
            this.ReleaseAll();
            if (this.image != null)
            {
                this.image.texture = null;
                this.image.color = this.Fallback;
            }

            Guard.Report("VectorView.Draw", caught);
        }
    }

    private void LateUpdate()
    {
        if (this.Boiling && Boil.Frame != this.drawnFrame)
        {
            this.stale = true;
        }
        this.DrawNow();
    }

    private void OnDestroy()
    {
        this.ReleaseAll();
    }

    private void Show(Vector2 size, Single scale)
    {
        this.drawnFrame = Boil.Frame;
        String svg = this.Drawing(size);
        // The pixel size is the layout size times the root canvas scale, clamped to 1..4096. For
        // example, 480x120 at 1.5 gives 720x180.
        Int32 width = Mathf.Clamp(Mathf.CeilToInt(size.x * scale), 1, MaxSide);
        Int32 height = Mathf.Clamp(Mathf.CeilToInt(size.y * scale), 1, MaxSide);
        String textureKey = $"{width}x{height}:{svg}";
        if (textureKey != this.key)
        {
            // A boiling view keeps its previous frame's texture held for when that frame comes
            // round again.
            if (!this.Boiling)
            {
                this.ReleaseAll();
            }
            // Painted only when first made; a texture found here was painted by whichever view
            // made it.
            if (!Textures.TryGetValue(textureKey, out Shared? entry))
            {
                entry = new Shared(NewTexture(width, height));
                Textures[textureKey] = entry;
                // Held before painting, so a drawing that throws is released with this view's.
                if (this.held.Add(textureKey)) entry.Users++;
                Paint(entry.Texture, svg, size);
            }
            // Counted once per view, however often the view comes back to the same key.
            if (this.held.Add(textureKey))
            {
                entry.Users++;
            }

            this.key = textureKey;
        }

        Shared current = Textures[this.key!];
        // A render texture can lose its GPU resource, so it is made again and repainted from this
        // view's drawing.
        if (!current.Texture.IsCreated())
        {
            current.Texture.Create();
            Paint(current.Texture, svg, size);
        }
        this.image.texture = current.Texture;
        // White leaves the texture's colours as painted.
        this.image.color = Color.white;
    }

    /// <summary>
    /// Tessellates an SVG drawing and draws its triangles into the target texture.
    /// </summary>
    private void Paint(RenderTexture target, String svg, Vector2 size)
    {
        Stopwatch timer = Stopwatch.StartNew();
        // Coordinates come out in layout units, the same units as size.
        SVGParser.SceneInfo document = SVGParser.ImportSVG(new StringReader(svg), 0.0f, 1.0f);
        VectorUtils.TessellationOptions options = new()
        {
            StepDistance = float.MaxValue,
            MaxCordDeviation = 0.05f,
            MaxTanAngleDeviation = 0.05f,
            SamplingStepSize = 0.05f,
        };
        List<VectorUtils.Geometry> geometry = VectorUtils.TessellateScene(document.Scene, options);

        // In a linear project the target is sRGB and converts on write, so colours go in as linear
        // to come out as written in the drawing.
        bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
        RenderTexture? previous = RenderTexture.active;
        RenderTexture.active = target;
        try
        {
            GL.Clear(true, true, Color.clear);
            Material().SetPass(0);
            GL.PushMatrix();
            GL.LoadOrtho();
            GL.Begin(GL.TRIANGLES);
            foreach (VectorUtils.Geometry shape in geometry)
            {
                GL.Color(linear ? shape.Color.linear : shape.Color);
                foreach (UInt16 index in shape.Indices)
                {
                    // Dividing by the layout size, not the pixel size, fits the drawing to the
                    // texture at any resolution. At size 480x120 the point (240, 30) lands at
                    // (0.5, 0.75).
                    Vector2 p = shape.WorldTransform * shape.Vertices[index];
                    // 0..1 across the quad, with the rows flipped.
                    GL.Vertex3(p.x / size.x, 1f - p.y / size.y, 0f);
                }
            }
            GL.End();
            GL.PopMatrix();
        }
        finally
        {
            // Restored even when drawing throws, so the game's own rendering keeps its target.
            RenderTexture.active = previous;
        }

        Plugin.Verbose(
            $"Drew {this.name} at {target.width}x{target.height} from {geometry.Count} shapes in {timer.Elapsed.TotalMilliseconds:F1} ms.");
    }

    /// <summary>
    /// A texture to draw a shape onto.
    /// </summary>
    private static RenderTexture NewTexture(Int32 width, Int32 height)
    {
        RenderTextureDescriptor descriptor = new(width, height, RenderTextureFormat.ARGB32, 0)
        {
            msaaSamples = Samples,
            sRGB = QualitySettings.activeColorSpace == ColorSpace.Linear,
            // A backdrop is no reason to ship a mip chain too.
            useMipMap = false,
            autoGenerateMips = false,
        };
        // Lowered to what the device supports for this format, and never below 1, which means no
        // multisampling.
        descriptor.msaaSamples = Mathf.Clamp(SystemInfo.GetRenderTextureSupportedMSAASampleCount(descriptor), 1, Samples);
        RenderTexture texture = new(descriptor)
        {
            name = "BetterCoop.Vector",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        texture.Create();
        return texture;
    }

    private void ReleaseAll()
    {
        foreach (String textureKey in this.held)
        {
            if (!Textures.TryGetValue(textureKey, out Shared? entry))
            {
                continue;
            }
            // Other views still show it; only the last user releases and destroys it.
            if (--entry.Users > 0)
            {
                continue;
            }
            Textures.Remove(textureKey);
            // Cleared so the image is not left pointing at a destroyed texture.
            if (this.image != null && this.image.texture == entry.Texture)
            {
                this.image.texture = null;
            }
            entry.Texture.Release();
            Destroy(entry.Texture);
        }
        this.held.Clear();
        // A null key makes Show take a texture again on the next draw.
        this.key = null;
    }

    private static Material Material()
    {
        if (material != null)
        {
            return material;
        }

        // The stock UI material set up the way a Canvas sets them up: the sprite atlas
        // it would sample, a colour that leaves what is drawn in it alone, and a clip
        // rect it keeps out of the way.
        material = new Material(Canvas.GetDefaultCanvasMaterial())
        {
            name = "BetterCoop.VectorInk",
            hideFlags = HideFlags.HideAndDontSave,
        };
        material.mainTexture = Texture2D.whiteTexture;
        material.SetColor("_Color", Color.white);
        material.SetVector("_TextureSampleAdd", Vector4.zero);
        material.SetVector("_ClipRect", new Vector4(-1000000.0f, -1000000.0f, 1000000.0f, 1000000.0f));
        material.DisableKeyword("UNITY_UI_CLIP_RECT");
        material.DisableKeyword("UNITY_UI_ALPHACLIP");
        return material;
    }

    /// <summary>
    /// One shared texture and the shapes holding it.
    /// </summary>
    private sealed class Shared
    {
        public Shared(RenderTexture texture)
        {
            this.Texture = texture;
        }

        public RenderTexture Texture { get; }

        public Int32 Users { get; set; }
    }
}
