using System;
using BetterCoop.Core;
using TMPro;
using UnityEngine;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// A counter shown as numbering-machine wheels (<see cref="NumberingMachine"/>): figures roll from
/// their old value to the new one, with a clunk when they come to rest.
/// </summary>
[RequireComponent(typeof(TMP_Text))]
internal sealed class NumberWheels : MonoBehaviour
{
    private TMP_Text text;
    /// <summary>
    /// Empty means no figures have been set yet.
    /// </summary>
    private string from = string.Empty;
    private string to = string.Empty;
    private bool fullTurn;
    private float setAt = float.NegativeInfinity;
    private bool resting = true;
    private float restsIn;
    private bool rollNext;
    private float rollDelay;
    private string open = string.Empty;

    /// <summary>
    /// Adds wheels to the text. <paramref name="advance"/> is one column in ems: the figures are set
    /// monospaced at that width.
    /// </summary>
    public static NumberWheels Add(TMP_Text text, float advance)
    {
        var counter = text.gameObject.AddComponent<NumberWheels>();
        counter.text = text;
        // Invariant, so 0.6 prints as 0.6 whatever the locale's decimal separator.
        counter.open = FormattableString.Invariant($"<mspace={advance}em>");
        return counter;
    }

    /// <summary>
    /// Turns to the given figures from what is shown now; the first figures are shown at once, unless
    /// a roll was asked for.
    /// </summary>
    public void Set(string figures)
    {
        // Setting the same figures again does not restart a roll.
        if (figures == to)
        {
            return;
        }

        bool first = to.Length == 0 && !rollNext;
        // Starts from noughts on a pending roll, from the figures themselves the first time, else
        // from what is shown mid-roll.
        Turn(rollNext ? NumberingMachine.Noughts(figures) : first ? figures : Now(), figures, rollNext, rollNext ? rollDelay : 0);
        rollNext = false;
    }

    /// <summary>
    /// Rolls the figures up from noughts after <paramref name="delay"/> seconds; with no figures yet,
    /// the next <see cref="Set"/> does so.
    /// </summary>
    public void Roll(float delay = 0)
    {
        // The roll is kept, with its delay, for the next Set.
        if (to.Length == 0)
        {
            rollNext = true;
            rollDelay = delay;
            return;
        }

        Turn(NumberingMachine.Noughts(to), to, true, delay);
    }

    private void Turn(string start, string figures, bool full, float delay = 0)
    {
        from = start;
        to = figures;
        fullTurn = full;
        // The roll's own clock, which may start after a delay.
        setAt = Time.unscaledTime + delay;
        restsIn = NumberingMachine.Seconds(from, to, fullTurn);
        // A zero-length turn rests at once and never clunks.
        resting = restsIn <= 0;
        Show();
    }

    private string Now() => NumberingMachine.Shown(from, to, Time.unscaledTime - setAt, fullTurn);

    private void LateUpdate()
    {
        if (resting)
        {
            return;
        }

        Show();
        if (Time.unscaledTime - setAt >= restsIn)
        {
            resting = true;
            if (text.isActiveAndEnabled)
            {
                PaperSounds.Play(PaperSounds.Kind.Clunk);
            }
        }
    }

    private void Show()
    {
        string now = Now();
        // The mspace tag goes in before the first digit with no closing tag: with advance 0.6,
        // "$012" becomes "$<mspace=0.6em>012".
        int first = now.IndexOfAny(Figures);
        PaperText.Set(text, first < 0 ? now : now[..first] + open + now[first..]);
    }

    private static readonly char[] Figures = "0123456789".ToCharArray();
}
