using System;
using BetterCoop.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper;

/// <summary>
///     A rubber stamp button: its face is drawn by <see cref="StampFace" />, inked when struck and dried afterwards.
/// </summary>
internal sealed class StampMark
{
    // How long the mark stays fully inked after a strike, and how long it then takes to dry.
    private const float WetSeconds = 0.25f;
    private const float DrySeconds = 1.4f;
    /// <summary>How long a button stays armed for the second press before it stands down.</summary>
    private const float ArmedSeconds = 3;

    private readonly Func<bool> stamped;
    private readonly Func<float?>? pose;
    private readonly Func<string> word;
    private readonly CanvasGroup dimming;
    private readonly StampFace face;
    private readonly Action press;
    private readonly bool confirm;

    /// <summary>
    /// This is the shared use count at the moment of arming. Any change to it since then stands the
    /// button down.
    /// </summary>
    private int usesWhenArmed;

    /// <summary>
    /// Negative infinity keeps Armed false and the dried ink level at zero until the first strike.
    /// </summary>
    private float struckAt = float.NegativeInfinity;
    private int pattern = 1;
    private float armedAt = float.NegativeInfinity;

    /// <param name="pose">An inking level that overrides the strike; null to follow the strike.</param>
    public StampMark(Transform parent, TMP_Text template, Func<string> word, Action press, StampFace? face = null,
        bool confirm = false, Func<bool>? stamped = null, Func<float?>? pose = null)
    {
        this.word = word;
        this.press = press;
        this.confirm = confirm;
        this.stamped = stamped;
        this.pose = pose;
        this.face = face ?? new RubberFace();

        RectTransform rect = PaperList.NewRect("Stamp", parent);
        dimming = rect.gameObject.AddComponent<CanvasGroup>();
        this.face.Build(rect, template);
        // The clear image gives the stamp a raycast target across its whole rect, including where
        // the face draws nothing.
        rect.gameObject.AddComponent<Image>().color = Color.clear;
        Control = PaperControl.Add<StampControl>(rect.gameObject, Pressed);
        Control.Visual = rect;
    }

    public PaperControl Control { get; }

    /// <summary>Whether the button is waiting for its second press.</summary>
    private bool Armed => Time.unscaledTime - armedAt < ArmedSeconds;

    /// <summary>
    /// With confirm set, the first press only arms the button and shows the "really" word. A second
    /// press within three seconds acts.
    /// </summary>
    private void Pressed()
    {
        if (!confirm)
        {
            Act();
            return;
        }
        if (Armed)
        {
            Disarm();
            Act();
            return;
        }
        armedAt = Time.unscaledTime;
        usesWhenArmed = PaperControl.Uses;
        face.Show(Strings.StampReally);
        Control.Thump(1.3f);
    }

    private void Disarm() => armedAt = float.NegativeInfinity;

    private void Act()
    {
        struckAt = Time.unscaledTime;
        // Each strike draws a new pattern number from 1 to int.MaxValue - 1. It is passed to the
        // face along with the ink level.
        pattern = UnityEngine.Random.Range(1, int.MaxValue);
        PaperSounds.Play(PaperSounds.Kind.Stamp);
        press();
    }

    private float Struck()
    {
        float? posed = pose?.Invoke();
        // A posed level wins over both the stamped test and the last strike.
        if (posed.HasValue)
            return posed.Value;
        // While stamped holds, the strike time keeps being renewed. The mark only starts drying
        // once it stops holding.
        if (stamped?.Invoke() ?? false)
        {
            struckAt = Time.unscaledTime;
            return 1;
        }
        float age = Time.unscaledTime - struckAt;
        // The mark is fully inked for 0.25 s, then eases to zero over 1.4 s. For example, at 0.95
        // s the input is 0.5 and the level is 0.5.
        return age < WetSeconds ? 1 : 1 - Mathf.SmoothStep(0, 1, (age - WetSeconds) / DrySeconds);
    }

    private void KeepArmed()
    {
        if (!Armed)
            return;
        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        // A change in the use count, or selection moving to another object, stands the button
        // down. A null selection keeps it armed.
        if (PaperControl.Uses != usesWhenArmed
            || (selected != null && selected != Control.gameObject))
            Disarm();
    }

    public void Recolour(Color color) => face.Recolour(new Ink(color.r, color.g, color.b, 1));

    /// <summary>Renders the face, its ink and its dimming.</summary>
    public void Refresh(bool available)
    {
        // This is checked before the word is chosen, so a press elsewhere drops the "really" word
        // on the same frame.
        KeepArmed();
        face.Show(Armed ? Strings.StampReally : word());
        face.Strike(Struck(), pattern);
        // Unavailable stamps fade to 0.35 at 5 per second, so a full change from 1 takes about
        // 0.13 s.
        float target = available ? 1 : 0.35f;
        if (!Mathf.Approximately(dimming.alpha, target))
            dimming.alpha = Mathf.MoveTowards(dimming.alpha, target, Time.unscaledDeltaTime / 0.2f);
    }
}
