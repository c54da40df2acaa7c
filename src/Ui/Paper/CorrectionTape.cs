using System.Collections.Generic;
using BetterCoop.Core;
using UnityEngine;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// The way the page says "no": a correction-tape stroke laid along the line and torn off again.
/// </summary>
internal sealed class CorrectionTape : MonoBehaviour
{
    private const float DrawSeconds = 0.3f;
    /// <summary>Struck-through: still there to read.</summary>
    private const float HoldSeconds = 0.35f;
    private const float FadeSeconds = 0.25f;

    private RectTransform line;
    private RectTransform drawn;
    private RectTransform strip;
    private CanvasGroup faint;
    private readonly List<GameObject> covered = new();
    private readonly List<CanvasGroup> under = new();
    private float startedAt;
    private float alpha = 1;

    public bool Striking => enabled;

    /// <summary>
    /// Builds the tape hidden and disabled; nothing shows until Strike. The seed shapes the drawn
    /// stroke.
    /// </summary>
    public static CorrectionTape Add(RectTransform target, CanvasGroup fade, int seed)
    {
        // The stroke sits in its own rect, clipped to the tape's drawn length.
        var drawn = PaperList.NewRect("Tape", target);
        // Outside the layout group, so adding the tape never moves the line's other children.
        drawn.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        drawn.anchorMin = Vector2.zero;
        drawn.anchorMax = new Vector2(0, 1);
        drawn.pivot = new Vector2(0, 0.5f);
        // Reaches 4 units left of the line and 3 beyond its top and bottom.
        drawn.offsetMin = new Vector2(-4, -3);
        drawn.offsetMax = new Vector2(0, 3);
        drawn.gameObject.AddComponent<RectMask2D>();

        // Its strip runs the line's full length whatever the drawn edge.
        var strip = PaperList.NewRect("Strip", drawn);
        strip.anchorMin = Vector2.zero;
        strip.anchorMax = new Vector2(0, 1);
        strip.pivot = new Vector2(0, 0.5f);
        strip.offsetMin = strip.offsetMax = Vector2.zero;
        VectorView.Add(strip, size => FormDrawing.CorrectionTape(size.x, size.y, seed), Color.clear, false);

        // Laid over a sheet that must not change size when the line appears.
        drawn.gameObject.SetActive(false);
        var tape = target.gameObject.AddComponent<CorrectionTape>();
        tape.line = target;
        tape.drawn = drawn;
        tape.strip = strip;
        tape.faint = fade;
        tape.enabled = false;
        return tape;
    }

    /// <summary>
    /// The stroke goes down over the line the instant it is called for.
    /// </summary>
    public void Strike()
    {
        // A strike already running is left alone, keeping its start time and saved alpha.
        if (enabled)
        {
            return;
        }

        // Lift puts this alpha back on the fade group.
        alpha = faint.alpha;
        foreach (Transform r in line)
        {
            if (r != drawn)
            {
                // Lift resets these to 1, not to any alpha they held before.
                var group = r.TryGetComponent(out CanvasGroup had) ? had : r.gameObject.AddComponent<CanvasGroup>();
                group.alpha = alpha;
                under.Add(group);
            }
        }

        startedAt = Time.unscaledTime;
        // Last sibling, so the stroke draws over everything else in the line.
        drawn.SetAsLastSibling();
        drawn.gameObject.SetActive(true);
        enabled = true;
        Pose();
    }

    /// <summary>
    /// The stroke comes off and the other parts of the line are back as they were.
    /// </summary>
    public void Lift()
    {
        foreach (GameObject pasted in covered)
        {
            pasted.SetActive(true);
        }

        covered.Clear();
        foreach (CanvasGroup group in under)
        {
            group.alpha = 1;
        }

        under.Clear();
        enabled = false;
        drawn.gameObject.SetActive(false);
        faint.alpha = alpha;
    }

    private void LateUpdate() => Pose();

    private void Pose()
    {
        // The strip never shrinks to the drawn length: the curl has no line to attach to then.
        float length = line.rect.width + 8;
        float t = Time.unscaledTime - startedAt;
        strip.sizeDelta = new Vector2(length, 0);
        drawn.sizeDelta = new Vector2(length * Easing.InOut(t / DrawSeconds), drawn.sizeDelta.y);

        // Once the stroke is down, everything under it but the ruling is hidden.
        if (t >= DrawSeconds && covered.Count == 0)
        {
            foreach (Transform r in line)
            {
                // Children already inactive are skipped so Lift does not switch them on.
                if (r != drawn && r.name != "Ruled" && r.gameObject.activeSelf)
                {
                    covered.Add(r.gameObject);
                    r.gameObject.SetActive(false);
                }
            }
        }

        // Fading spans 0.65 s to 0.9 s after the strike and is negative before that.
        float fading = (t - DrawSeconds - HoldSeconds) / FadeSeconds;
        faint.alpha = 1 - Easing.Out(fading);
        if (fading >= 1)
        {
            // Out of the layout entirely once the line has faded.
            Lift();
            // Lift restores the fade alpha, so the line is hidden by deactivation instead.
            line.gameObject.SetActive(false);
        }
    }
}
