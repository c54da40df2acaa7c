using BetterCoop.Core;
using UnityEngine;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// A leader: the dotted line a menu's value hangs from.
///
/// One tile holding one dot, repeated by the UI machinery across whatever width the row has: not one
/// texture per row.
/// </summary>
[RequireComponent(typeof(RawImage))]
internal sealed class LeaderDots : MonoBehaviour
{
    /// <summary>Dot pitch on the page, in unscaled pixels.</summary>
    private const float Step = 7f;

    /// <summary>The tile, in pixels.</summary>
    private const int TileWidth = 14;
    /// <summary>
    /// Shown 7 units per tile across, so the 14-pixel tile is drawn at half width.
    /// </summary>
    private const int TileHeight = 20;
    private const float DotX = 7f;   // the dot's centre in the tile
    private const float DotY = 3.6f;
    private static Texture2D tile;

    private RawImage image;

    /// <summary>Fills its rect with equally spaced dots that line up across rows.</summary>
    public static void Add(RectTransform rect)
    {
        var image = rect.gameObject.AddComponent<RawImage>();
        image.raycastTarget = false;
        // Repeated across the rect; re-fitted once the rect's real width is known.
        image.texture = Tile();
        var dots = rect.gameObject.AddComponent<LeaderDots>();
        dots.image = image;
    }

    /// <summary>Refit the tiling whenever the rect changes size.</summary>
    private void OnRectTransformDimensionsChange()
    {
        // Can fire before Add has handed the image over.
        if (image == null)
        {
            return;
        }

        float reps = ((RectTransform)transform).rect.width / Step;
        // Width 52.5 gives 7.5 repeats and a shift of -0.5: the part dot falls at the left, so
        // rows end flush on the right.
        float extra = Mathf.Floor(reps) - reps; // negative phase shift for the fractional leftover
        image.uvRect = new Rect(extra, 0, reps, 1);
    }

    /// <summary>
    /// Fits once even if the size never changes after Add.
    /// </summary>
    private void Start() => OnRectTransformDimensionsChange();

    /// <summary>
    /// A round dot, antialiased at its edge, tinted to the marginalia ink. Shared by every leader.
    /// </summary>
    private static Texture2D Tile()
    {
        if (tile != null)
        {
            return tile;
        }

        var texture = new Texture2D(TileWidth, TileHeight, TextureFormat.RGBA32, false)
        {
            name = "BetterCoop.LeaderDot",
        };
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Bilinear;
        // Kept across scene loads, since every leader shares it.
        texture.hideFlags = HideFlags.HideAndDontSave;
        tile = texture;

        Ink dot = PaperDrawing.Paper.Mix(PaperDrawing.InkBlack, 0.45f);
        const float Radius = 2.9f;
        var pixels = new Color[TileWidth * TileHeight];
        for (int y = 0; y < TileHeight; y++)
        {
            for (int x = 0; x < TileWidth; x++)
            {
                float distance = Mathf.Sqrt((x + 0.5f - DotX) * (x + 0.5f - DotX) + (y + 0.5f - DotY) * (y + 0.5f - DotY));
                // Full within 1.9 pixels of the centre, fading to none at 2.9.
                float covered = Mathf.Clamp01(Radius - distance);
                pixels[y * TileWidth + x] = new Color(dot.R * covered, dot.G * covered, dot.B * covered, covered);
            }
        }

        tile.SetPixels(pixels);
        // No mips, and the CPU copy is freed: the pixels cannot be read or set again.
        tile.Apply(false, true);
        return tile;
    }
}
