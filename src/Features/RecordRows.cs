using System;
using System.Collections.Generic;
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Ui;
using BetterCoop.Ui.Paper;

namespace BetterCoop.Features;

/// <summary>
/// The carry record beneath the pairing: a formed group's running tally per player of time carried,
/// time ridden, metres climbed and time spent rescuing, set out as a ranked table.
/// </summary>
internal static class RecordRows
{
    /// <summary>The record behind its description line.</summary>
    public static void Add(PaperList list, Func<CarryRecord> record, Func<string, bool> present)
    {
        list.Header(() => Strings.MenuCarryRecord);
        list.Note(() => Strings.AboutCarryRecord);
        Table(list, record, present);
    }

    /// <summary>
    /// The record as a ranked table, one row per player; players who have left are marked as such.
    /// The rows are rebuilt only when the record itself changes.
    /// </summary>
    public static void Table(PaperList list, Func<CarryRecord> record, Func<string, bool> present)
    {
        // The cache lives in the closure, so it lasts as long as this table and is shared by every
        // refresh.
        CarryRecord ranked = null;
        IReadOnlyList<TableEntry> entries = Array.Empty<TableEntry>();
        list.Table(
            () => [Strings.HeadScout, Strings.HeadCarried, Strings.HeadRidden, Strings.HeadClimbed, Strings.HeadRescuing],
            () =>
            {
                var current = record();
                if (current == null)
                {
                    // A null record gives an empty table and leaves the cache as it was.
                    return Array.Empty<TableEntry>();
                }

                // Change is detected by reference only: a record edited in place keeps its old
                // rows until a new record object arrives.
                if (!ReferenceEquals(current, ranked))
                {
                    ranked = current;
                    entries = current.Ranked()
                        .Select(s => new TableEntry(
                            [present(s.Id) ? s.Name : Strings.Left(s.Name),
                             Strings.Duration(s.Carried), Strings.Duration(s.Ridden),
                             Strings.Metres(s.Climbed), Strings.Duration(s.Rescuing)],
                            faint: !present(s.Id)))
                        .ToList();
                }

                return entries;
            },
            () => Strings.CarryRecordEmpty);
    }
}
