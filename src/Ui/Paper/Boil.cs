using UnityEngine;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// One shared four-frame clock, stepped at PaperSheet.WiggleTime, so everything that wobbles on the
/// page wobbles together.
/// </summary>
internal static class Boil
{
    public const int Frames = 4;

    /// <summary>
    /// Counts from level load, so all wobbling restarts in step after a load.
    /// </summary>
    public static int Frame => (int)(Mathf.Round(Time.timeSinceLevelLoad * PaperSheet.WiggleTime) % Frames);
}
