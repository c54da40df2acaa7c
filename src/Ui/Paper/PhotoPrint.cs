using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper;

/// A player's photograph on a card, developed like an instant print: a white print
/// settling over the image and rinsing away, while the image's warm tint cools.
///
/// Each photograph develops once, remembered in a shared log, until DevelopAgain
/// clears the log and starts every card developing again.
internal sealed class PhotoPrint : MonoBehaviour
{
    /// <summary>
    /// The log is shared by every card. It is keyed by the texture, or by (portraits, actor) while
    /// there is none, so each player's silhouette also develops once.
    /// </summary>
    private static readonly HashSet<object> Printed = new();
    /// <summary>
    /// Negative infinity leaves a card that never developed at rest.
    /// </summary>
    private float developedAt = float.NegativeInfinity;

    /// <summary>
    /// Counting rounds lets each card notice DevelopAgain on its own, without a list of cards.
    /// </summary>
    private static int round;
    private UnityEngine.UI.Image developer;
    private int seenRound;

    /// How long between checks of which photograph the card should show.
    private const float LookSeconds = 0.5f;

    private IPortraits portraits;
    private int actor;
    private RawImage taken;
    private GameObject silhouette;
    private float next;

    public static void Add(RectTransform photo, IPortraits portraits, int actor)
    {
        var print = photo.gameObject.AddComponent<PhotoPrint>();
        print.portraits = portraits;
        print.actor = actor;
        // A new card starts at the current round, so an earlier DevelopAgain does not restart it.
        print.seenRound = round;

        RectTransform holder = PaperList.NewRect("Developer", photo);
        holder.anchorMin = Vector2.zero;
        holder.anchorMax = Vector2.one;
        holder.offsetMin = holder.offsetMax = Vector2.zero;
        print.developer = holder.gameObject.AddComponent<UnityEngine.UI.Image>();
        print.developer.raycastTarget = false;
        print.developer.color = Color.clear;

        // Whatever the player's photograph is now.
        print.Show(portraits.Photo(actor));
        print.next = Time.unscaledTime + LookSeconds;
    }

    /// Forgets every print, so every card develops again.
    public static void DevelopAgain()
    {
        Printed.Clear();
        round++;
    }

    private void Update()
    {
        if (seenRound != round)
        {
            seenRound = round;
            developedAt = Time.unscaledTime;
        }
        Develop();

        // The portrait is read every LookSeconds rather than every frame.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + LookSeconds;
        try
        {
            Texture taken = portraits.Photo(actor);
            // A hidden photo counts as null, so while there is still no portrait, Show is not run
            // again.
            Texture shown = this.taken != null && this.taken.enabled
                ? this.taken.texture : null;
            if (taken != shown) Show(taken);
        }
        catch (Exception error)
        {
            Guard.Report("PhotoPrint", error);
            enabled = false;
        }
    }

    /// Instant white opacity over the warm image, then the white rinsing away and the
    /// image cooling. The timings and the pigment cooling both live in Darkroom.
    private void Develop()
    {
        float age = Time.unscaledTime - developedAt;
        // After one second the white is cleared and the tint set back to white once; later frames
        // do nothing here.
        if (age > 1f)
        {
            if (developer.color.a > 0f)
            {
                developer.color = Color.clear;
                Tint(Color.white);
            }
            return;
        }

        Color print = PaperText.ToColor(Core.FormDrawing.PrintWhite);
        print.a = Core.Darkroom.Blank(age);
        developer.color = print;
        Color wet = PaperText.ToColor(Core.Darkroom.Wet);
        Tint(Color.Lerp(Color.white, wet, Core.Darkroom.Warmth(age)));
    }

    /// Only the photograph is tinted.
    private void Tint(Color colour)
    {
        if (taken != null) taken.color = colour;
    }

    private void Show(Texture photo)
    {
        // Add is true only the first time, so a photograph already seen on any card does not
        // develop again.
        if (Printed.Add(photo != null ? (object)photo : (portraits, actor)))
        {
            developedAt = Time.unscaledTime;
            Develop();
        }

        var holder = (RectTransform)transform;

        // A player's portrait when the game has taken one for them.
        if (photo != null)
        {
            if (taken == null)
            {
                taken = ScoutPhoto.Layer("Taken", holder).gameObject.AddComponent<RawImage>();
                taken.raycastTarget = false;
            }
            taken.texture = photo;
            taken.enabled = true;
            if (silhouette != null) silhouette.SetActive(false);
            return;
        }

        // No portrait: back to the drawn silhouette in the player's colour.
        if (taken != null)
        {
            taken.enabled = false;
            taken.texture = null;
        }
        if (silhouette == null)
        {
            // The skin colour is read only when the silhouette is first made.
            Color skin = portraits.Skin(actor);
            var ink = new Core.Ink(skin.r, skin.g, skin.b, 1f);
            silhouette = VectorView.Add(ScoutPhoto.Layer("Silhouette", holder),
                s => Core.FormDrawing.Silhouette(s.x, s.y, ink, false),
                skin, false).gameObject;
        }
        silhouette.SetActive(true);
    }
}
