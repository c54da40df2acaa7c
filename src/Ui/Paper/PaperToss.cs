using UnityEngine;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// A page's exit motions, played on a snapshot of it: crumpling it into a wad, or handing it in.
/// </summary>
internal static class PaperToss
{
    /// <summary>Crumples a snapshot of the page into a wad.</summary>
    public static void Crumple(RectTransform page, System.Action taken)
    {
        // Crumple passes no failure callback, so when the motion cannot play only taken runs.
        Start(page, "BetterCoop.Crumple", taken,
            (holder, shot) => holder.gameObject.AddComponent<PaperWad>().Begin(shot));
    }

    /// <summary>Hands a snapshot of the page in with the given hand and skin colour; gone also runs when the motion cannot play.</summary>
    public static void HandIn(RectTransform page, Texture hand, Color skin, System.Action taken, System.Action gone)
    {
        Start(page, "BetterCoop.HandIn", taken,
            (holder, shot) => holder.gameObject.AddComponent<PaperHandIn>().Begin(shot, hand, skin, gone),
            gone);
    }

    /// <summary>
    /// Places a holder over the page on its root canvas, takes a snapshot of the page and plays the motion on it.
    /// taken runs once the snapshot is done (the caller then removes the real page); failed runs when there is no
    /// canvas, no snapshot, or the motion throws.
    /// </summary>
    private static void Start(RectTransform page, string name, System.Action taken, System.Action<RectTransform, Texture2D> play,
        System.Action? failed = null)
    {
        Canvas? source = page.GetComponentInParent<Canvas>();
        if (source == null)
        {
            // With no canvas, taken and then failed run at once, so the caller still removes the
            // page and HandIn's gone still runs.
            taken();
            failed?.Invoke();
            return;
        }

        // On the root canvas, the snapshot outlives the page and draws above everything else.
        Transform parent = source.rootCanvas.transform;
        RectTransform holder = PaperList.NewRect(name, parent);
        holder.SetAsLastSibling();
        holder.position = page.position;
        holder.rotation = page.rotation;
        // The page's own size, in the root canvas's scale.
        float relative = page.lossyScale.x / Mathf.Max(0.000001f, parent.lossyScale.x);
        holder.sizeDelta = page.rect.size * relative;

        PageShooter shooter = holder.gameObject.AddComponent<PageShooter>();
        shooter.Shoot(page, source.rootCanvas, shot =>
        {
            // Runs before the result is checked, so the caller removes the page even when no
            // snapshot was taken.
            taken();
            if (shot == null)
            {
                UnityEngine.Object.Destroy(holder.gameObject);
                failed?.Invoke();
                return;
            }

            try
            {
                play(holder, shot);
            }
            catch (System.Exception error)
            {
                Guard.Report(name, error);
                // Nothing else holds the snapshot once the motion fails, so it is destroyed here
                // along with the holder.
                UnityEngine.Object.Destroy(shot);
                UnityEngine.Object.Destroy(holder.gameObject);
                failed?.Invoke();
            }
        });
    }

}
