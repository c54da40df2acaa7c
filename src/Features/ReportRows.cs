using System;
using BetterCoop.Core;
using BetterCoop.Ui;
using BetterCoop.Ui.Paper;

namespace BetterCoop.Features;

/// <summary>
/// The run report row: a stamp that opens the last run's report on a page of its own.
/// </summary>
internal static class ReportRows
{
    /// <summary>
    /// The run report behind a stamp, labelled with how the run ended and how long it took (or, while
    /// no report is filed, that it is underway and its running time).
    /// </summary>
    public static void Add(PaperList list, ICoopRoom room, Action open)
    {
        list.Header(() => Strings.MenuRunReport);
        // With no report on file the label falls back to an underway ending and the run's running
        // seconds, so the stamp always has a label.
        list.Stamp(() => Strings.MenuReadReport, () => Strings.StampRead, open, null, () => Strings.AboutRunReport,

            // A muted violet oval.
            value: () => room.Report is { } report
                ? Strings.Then(Strings.EndingName(report.Ending), Strings.Duration(report.Seconds))
                : Strings.Then(Strings.EndingName(RunEnding.Underway), Strings.Duration(room.RunSeconds)),
            face: new SealFace(StampShape.MuteOval, FormDrawing.StampViolet, null, null, 9));
    }
}
