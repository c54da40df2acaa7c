using System;
using System.Collections.Generic;
using UnityEngine;
using BetterCoop.Core;

namespace BetterCoop.Ui.Paper;

/// One pencil line on a sheet, drawn and erased along its own axis.
///
/// The path is a function of the size it is laid out in, so a size change lays it
/// out again from the same seed.
internal sealed class PenMark : MonoBehaviour
{
    private const float EraseSeconds = 0.16f;

    /// Where the line is between hidden and shown.
    private enum Phase { Hidden, Shown, Drawing, Erasing }

    public static PenMark Add(RectTransform rect,
        Func<Vector2, System.Random, IReadOnlyList<(float X, float Y)>> path, float width,
        float drawSeconds, bool shown)
    {
        var stroke = rect.gameObject.AddComponent<PenStroke>();
        stroke.color = PaperList.Pen;
        stroke.raycastTarget = false;
        stroke.Width = width;

        var mark = rect.gameObject.AddComponent<PenMark>();
        mark.stroke = stroke;
        mark.path = path;
        mark.drawSeconds = drawSeconds;
        mark.wanted = shown;
        mark.phase = shown ? Phase.Shown : Phase.Hidden;

        // Resting, with the path made once the size is known.
        stroke.Drawn = shown ? 1f : 0f;
        mark.pending = shown;
        return mark;
    }

    private readonly System.Random hand = new();
    private PenStroke stroke = null!;
    private Func<Vector2, System.Random, IReadOnlyList<(float X, float Y)>>? path;
    private int strokeSeed;
    private Vector2 madeFor;
    private bool wanted;
    private float drawSeconds;
    private float wait;
    private Phase phase = Phase.Hidden;
    private float progress;

    /// The path builds its points off the size it is drawn to, and a panel that has
    /// not been laid out yet has none - so a line shown from the start is made when
    /// the size arrives.
    private bool pending;

    /// What is wanted now. A line asked for waits a moment before it is drawn.
    public bool Shown
    {
        get => wanted;
        set
        {
            if (wanted == value) return;
            wanted = value;
            // The delay counts down only once the line is Hidden, so a line turned off and on
            // again waits for its erase and then 0.16 s more.
            wait = value ? EraseSeconds : 0f;
        }
    }

    private void Make(Vector2 size, bool fresh)
    {
        // The path the line was drawn in is kept while the size moves, so resizing
        // the sheet redraws the same line rather than a fresh one.
        if (fresh) strokeSeed = hand.Next();
        madeFor = size;
        stroke.Points = path!(size, new System.Random(strokeSeed));
    }

    private void LateUpdate()
    {
        try { Step(Time.unscaledDeltaTime); }
        catch (Exception error)
        {
            Guard.Report("PenMark", error);
            // A single failure turns the mark off for good.
            enabled = false;
        }
    }

    private void Step(float seconds)
    {
        Vector2 size = stroke.rectTransform.rect.size;
        // A width of 1 or less is taken as not laid out yet.
        if (pending && size.x > 1f)
        {
            pending = false;
            Make(size, fresh: true);
        }
        else if (phase != Phase.Hidden && size.x > 1f && (size - madeFor).sqrMagnitude > 0.25f)
        {
            Make(size, fresh: false);
        }

        switch (phase)
        {
            case Phase.Hidden:
                if (!wanted) return;
                wait -= seconds;
                if (wait > 0f) return;
                // A new seed each time means every showing draws a new line.
                Make(size, fresh: true);
                stroke.Erased = 0f;
                stroke.Drawn = 0f;
                progress = 0f;
                phase = Phase.Drawing;
                return;
            case Phase.Shown:
                if (wanted) return;
                progress = 0f;
                phase = Phase.Erasing;
                return;
            case Phase.Drawing:
                // Turned off mid-draw, the mark erases only the part drawn so far.
                if (!wanted)
                {
                    progress = 0f;
                    phase = Phase.Erasing;
                    return;
                }
                progress = Mathf.Min(1f, progress + seconds / drawSeconds);
                stroke.Drawn = Easing.InOut(progress);
                if (progress >= 1f) phase = Phase.Shown;
                return;
            case Phase.Erasing:
                progress = Mathf.Min(1f, progress + seconds / EraseSeconds);
                stroke.Erased = Mathf.Min(stroke.Drawn, Easing.Out(progress) * stroke.Drawn);
                if (progress >= 1f)
                {
                    stroke.Drawn = 0f;
                    stroke.Erased = 0f;
                    phase = Phase.Hidden;
                }
                return;
        }
    }
}
