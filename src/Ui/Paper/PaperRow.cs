using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BetterCoop.Core;

namespace BetterCoop.Ui.Paper;

/// <summary>One listed item: its root object and the refreshers it repeats.</summary>
internal sealed class PaperRow
{
    private readonly Func<bool> visible;
    private CanvasGroup? fade;
    private float appear = 1;

    public PaperRow(GameObject root, Func<bool> visible)
    {
        Root = root;
        this.visible = visible;
    }

    /// <summary>Everything the row repeats when its item changes.</summary>
    public List<Action> Refreshers { get; } = new List<Action>();

    public GameObject Root { get; }
    public Selectable? First { get; set; }

    /// <summary>The first selectable to focus, chosen at the moment the page is read rather than built.</summary>
    public Func<Selectable>? FirstOf { get; set; }

    public void Refresh()
    {
        // A null visibility test counts as always shown.
        bool shown = visible?.Invoke() ?? true;
        if (Root.activeSelf != shown)
        {
            Root.SetActive(shown);
            if (shown)
            {
                // The canvas group is added only the first time the row appears and then reused.
                // Each later reappearance restarts the fade from zero.
                if (fade is null)
                    fade = Root.AddComponent<CanvasGroup>();
                appear = 0;
            }
        }
        // Hidden rows skip their refreshers.
        if (!shown)
            return;
        if (fade != null && appear < 1)
        {
            // The fade-in takes 0.22 s of unscaled time, so it also runs while the game is paused.
            // At 60 fps each frame adds about 0.076.
            appear = Mathf.Min(1, appear + Time.unscaledDeltaTime / 0.22f);
            fade.alpha = Easing.Out(appear);
        }
        foreach (Action refresh in Refreshers)
            refresh();
    }
}
