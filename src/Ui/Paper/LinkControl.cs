using TMPro;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// A sheet's link: its text is underlined while the control is highlighted or selected.
/// </summary>
internal sealed class LinkControl : PaperControl
{
    private TMP_Text text;

    public TMP_Text Text
    {
        get => text;
        set
        {
            text = value;
            // A new text starts without an underline.
            Underline(false);
        }
    }

    protected override void DoStateTransition(Selectable.SelectionState state, bool instant)
    {
        base.DoStateTransition(state, instant);
        // Pressed and Disabled drop the underline as well.
        Underline(state == SelectionState.Highlighted || state == SelectionState.Selected);
    }

    private void Underline(bool on)
    {
        if (text != null)
        {
            // Only the underline bit changes; other styles are kept.
            text.fontStyle = on ? text.fontStyle | FontStyles.Underline : text.fontStyle & ~FontStyles.Underline;
        }
    }
}
