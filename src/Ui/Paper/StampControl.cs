using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;

namespace BetterCoop.Ui.Paper;

/// <summary>A stamp's button, which thumps when pressed.</summary>
internal sealed class StampControl : PaperControl
{
    protected override void Press()
    {
        // The thump of 1.12 comes after the base press has run.
        base.Press();
        Thump(1.12f);
    }
}
