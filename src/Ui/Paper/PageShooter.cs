/*
 * Waits for the end of the frame, grabs the whole screen into a temporary texture, and copies the
 * pixels under the page's on-screen bounds into a new opaque texture that is handed to the
 * callback. Shoot only starts Take as a coroutine on this component, so the component must stay
 * alive until the frame ends. If any step throws, the error is reported, any partly built texture
 * is destroyed and the callback receives null instead.
 */
using System;
using System.Collections;
using UnityEngine;

namespace BetterCoop.Ui.Paper;

/// Photographs the paper's rectangle straight off the finished frame, so the page can
/// be handed on as a picture of exactly what was drawn there.
internal sealed class PageShooter : MonoBehaviour
{
    public void Shoot(RectTransform page, Canvas canvas, Action<Texture2D> done) =>
        StartCoroutine(Take(page, canvas, done));

    private static IEnumerator Take(RectTransform page, Canvas canvas,
        Action<Texture2D> done)
    {
        // Every canvas has finished drawing by the end of the frame.
        yield return new WaitForEndOfFrame();
        Texture2D shot = null;
        try
        {
            // Overlay canvases map world corners to the screen with no camera; the other render
            // modes need the canvas's camera.
            Camera worldCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : canvas.worldCamera;
            var corners = new Vector3[4];
            page.GetWorldCorners(corners);
            // The bounds start at opposite extremes so the first corner sets both, and taking the
            // min and max over all four corners gives an upright box even when the page is
            // rotated.
            var lowest = new Vector2(float.MaxValue, float.MaxValue);
            var highest = new Vector2(float.MinValue, float.MinValue);
            foreach (Vector3 corner in corners)
            {
                Vector2 point = RectTransformUtility.WorldToScreenPoint(worldCamera, corner);
                lowest = Vector2.Min(lowest, point);
                highest = Vector2.Max(highest, point);
            }

            Texture2D frame = ScreenCapture.CaptureScreenshotAsTexture();
            try
            {
                // The rectangle is clamped rather than trusted.
                int left = Mathf.Clamp(Mathf.RoundToInt(lowest.x), 0, frame.width - 1);
                // Screen points and the grabbed frame both count rows from the bottom, so these
                // values index the frame directly.
                int bottom = Mathf.Clamp(Mathf.RoundToInt(lowest.y), 0, frame.height - 1);
                // The width is at least one pixel and never runs past the right edge: with left at
                // 1900 in a 1920-wide frame, at most 20 columns are copied.
                int width = Mathf.Clamp(Mathf.RoundToInt(highest.x - lowest.x),
                    1, frame.width - left);
                int height = Mathf.Clamp(Mathf.RoundToInt(highest.y - lowest.y),
                    1, frame.height - bottom);
                Color32[] framePixels = frame.GetPixels32();
                var pixels = new Color32[width * height];
                for (var row = 0; row < height; row++)
                    for (var column = 0; column < width; column++)
                    {
                        // GetPixels32 is row-major from the bottom, so bottom 100 and row 0 read
                        // frame row 100.
                        Color32 colour = framePixels[(bottom + row) * frame.width + left + column];
                        // The grab leaves its alpha open; the print is solid.
                        colour.a = 255;
                        pixels[row * width + column] = colour;
                    }

                shot = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = "BetterCoop.PageShot",
                    wrapMode = TextureWrapMode.Clamp,
                    // Not saved with the scene.
                    hideFlags = HideFlags.HideAndDontSave,
                };
                shot.SetPixels32(pixels);
                shot.Apply(false);
            }
            finally
            {
                // The full-screen grab is freed even when copying fails.
                Destroy(frame);
            }
        }
        catch (Exception error)
        {
            Guard.Report("PageShooter.Take", error);
            if (shot != null) Destroy(shot);
            shot = null;
        }

        // The callback always runs, with the print or with null.
        done(shot);
    }
}
