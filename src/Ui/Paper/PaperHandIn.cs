using System;
using UnityEngine;
using UnityEngine.UI;
using BetterCoop.Core;

namespace BetterCoop.Ui.Paper;

/// A hand that comes down from above the panel, takes hold of the page's top edge,
/// and carries the page up and out of the top.
///
/// The hand is the arm art whenever there is one, and is drawn only when there is not.
internal sealed class PaperHandIn : MonoBehaviour
{
    // The reach down, the hold, and the lift out.
    private const float ReachSeconds = 0.42f;
    private const float HoldSeconds = 0.16f;
    private const float LiftSeconds = 0.55f;

    /// How much of the page's width the art takes.
    private const float HandShare = 0.5f;

    // How far below the wrist the grip sits, as a share of the drawn width.
    private const float GripShare = 0.22f;

    // What the hand is drawn by when there is no arm art.
    private const float DrawnWidth = 210f;
    private const float DrawnGrip = 34f;

    private RectTransform paper;
    private RectTransform hand;
    private Texture2D shot;
    private Action gone;
    private float age;
    private float handHeight;
    private float grip;
    private float above;
    private float sway;
    private float handX;

    public void Begin(Texture2D picture, Texture arm, Color skin, Action done)
    {
        shot = picture;
        gone = done;

        RectTransform holder = (RectTransform)transform;
        Vector2 size = holder.rect.size;

        // The page's rectangle, anchored at the panel's top centre.
        paper = PaperList.NewRect("Paper", holder);
        paper.anchorMin = paper.anchorMax = new Vector2(0.5f, 1f);
        paper.pivot = new Vector2(0.5f, 1f);
        paper.sizeDelta = size;
        var surface = paper.gameObject.AddComponent<RawImage>();
        surface.texture = picture;
        surface.raycastTarget = false;

        float drawn = HandShare * size.x;
        // The art is scaled so that HandPixels of it span half the page. On a 600-wide page, drawn
        // is 300, and the grip for the art is 0.22 * 300 = 66.
        float scale = drawn / ScoutmasterHand.HandPixels;
        float handWidth = arm != null ? arm.width * scale : DrawnWidth;
        handHeight = arm != null ? arm.height * scale : 420f;
        grip = arm != null ? GripShare * drawn : DrawnGrip;
        handX = UnityEngine.Random.Range(-0.18f, 0.18f) * size.x;

        // Pivot at the wrist, anchored at the page's top edge.
        hand = PaperList.NewRect("Hand", holder);
        hand.anchorMin = hand.anchorMax = new Vector2(0.5f, 1f);
        hand.pivot = new Vector2(0.5f, 0f);
        hand.sizeDelta = new Vector2(handWidth, handHeight);

        if (arm != null)
        {
            var image = hand.gameObject.AddComponent<RawImage>();
            image.texture = arm;
            image.raycastTarget = false;
        }
        else
        {
            var ink = new Ink(skin.r, skin.g, skin.b, 1f);
            VectorView.Add(hand, s => FormDrawing.Hand(s.x, s.y, ink), Color.clear, false);
            VectorView.DrawAll(hand);
        }

        // The hand waits off the top of the panel.
        above = Screen.height;

        // Measured from the panel's top edge up to the top of the root canvas.
        Canvas overlay = holder.GetComponentInParent<Canvas>();
        if (overlay != null && overlay.rootCanvas.transform is RectTransform screen)
            above = Mathf.Max(0f, screen.rect.height / 2f - holder.localPosition.y -
                size.y / 2f) + 40f;
        sway = UnityEngine.Random.Range(-4f, 4f);
        Pose();
    }

    private void OnDestroy()
    {
        if (shot != null) Destroy(shot);
    }

    private void Update()
    {
        // This is read before age moves on, so the sound plays once, on the frame the reach ends.
        bool reaching = age < ReachSeconds;
        age += Time.unscaledDeltaTime;
        if (reaching && age >= ReachSeconds)
            PaperSounds.Play(PaperSounds.Kind.HandIn);
        Pose();

        if (age > ReachSeconds + HoldSeconds + LiftSeconds)
        {
            // The callback is cleared before it runs, so it runs at most once. Destroy waits for
            // the end of the frame, so the objects still exist while it runs.
            var done = gone;
            gone = null;
            Destroy(gameObject);
            done?.Invoke();
        }
    }

    /// Three stages on one curve: the hand comes down to the page's top edge; it holds
    /// a beat, squeezing; then it carries the page up out of the top.
    private void Pose()
    {
        // The wrist sits grip below the page's top edge, so the hand overlaps the page there.
        float gripY = -grip;
        float carried;
        float squashY = 1f;

        if (age < ReachSeconds)
        {
            carried = 0f;
            float t = Easing.Out(age / ReachSeconds);
            hand.anchoredPosition = new Vector2(handX, Mathf.Lerp(above, gripY, t));
        }
        else if (age < ReachSeconds + HoldSeconds)
        {
            carried = 0f;
            hand.anchoredPosition = new Vector2(handX, gripY);
            // The hand sinks 6% at the middle of the hold and is back to full height as the hold
            // ends.
            squashY = 1f - 0.06f * Mathf.Sin((age - ReachSeconds) / HoldSeconds * Mathf.PI);
        }
        else
        {
            float t = (age - ReachSeconds - HoldSeconds) / LiftSeconds;
            float rise = Mathf.Clamp01(t);
            // The lift eases in: halfway through, 0.5^2.2 ≈ 0.22 of the distance is covered. At
            // full rise, the page's bottom is above + 80 over the panel's top.
            carried = Mathf.Pow(rise, 2.2f) * (above + paper.sizeDelta.y + 80f);
            hand.anchoredPosition = new Vector2(handX, gripY + carried);
        }

        hand.localScale = new Vector3(1f, squashY, 1f);
        paper.anchoredPosition = new Vector2(0f, carried);

        // It swings most while it is being carried and is level again by the time it
        // is travelling out of the top.
        float wobble = carried > 0f
            ? sway * Mathf.Sin(Mathf.Min(1f, carried / 400f) * Mathf.PI) : 0f;
        paper.localRotation = Quaternion.Euler(0f, 0f, wobble);
    }
}
