using System;
using System.Linq;

namespace BetterCoop.Core {
    /// <summary>How a run ended. Underway never travels.</summary>
    internal enum RunEnding : byte {
        Underway,
        Summit,
        Lost,
        Returned,
    }

    // The run's measured shape as one value a player can read: how the hike ended, how long it
    // took, and the rescues. Built as the run ends and then frozen; until it is frozen, whoever
    // is supposed to show it builds one on the spot from the field kept as it goes.
    internal sealed class RunReport {
        /// <summary>
        /// Example: measured 100 s and a scout with 60 carried plus 50 ridden gives Seconds 110;
        /// with no scouts it is just the measured seconds.
        /// </summary>
        public RunReport(RunEnding ending, double seconds, CarryRecord record) {
            Ending = ending;
            // Never under the measured seconds, nor under any scout's own total.
            Seconds = record.Scouts.Select(s => Math.Max(s.Carried + s.Ridden, s.Rescuing)).Append(seconds).Max();
            Record = record;
        }

        public RunEnding Ending { get; }

        public double Seconds { get; }

        public CarryRecord Record { get; }

        // Packs into a small array of plain values; Decode refuses anything it cannot prove.
        public object[] Encode() => new object[] { (byte)Ending, Seconds, Record.Encode() };

        // The written report when there is one; otherwise one built from the record so far,
        // rebuilt only when that record changes, and nothing at all without one.
        public static RunReport Now(RunReport written, CarryRecord sofar, ref RunReport live) {
            if (written != null) return written;
            if (sofar == null) return null;
            // The live report is keyed on the record's identity, so a record changed in place
            // without being replaced is not picked up; it is built with zero seconds, so Seconds
            // comes only from scout totals.
            if (live == null || !ReferenceEquals(live.Record, sofar)) live = new RunReport(RunEnding.Underway, 0, sofar);
            return live;
        }

        public static RunReport Decode(object value) {
            // An Underway ending never decodes, so only finished runs arrive from the wire;
            // negative seconds are raised to zero.
            if (value is object[] a && a.Length == 3
                && a[0] is byte end && Enum.IsDefined(typeof(RunEnding), end) && end != (byte)RunEnding.Underway
                && a[1] is double seconds && ServerClock.IsTime(seconds)
                && CarryRecord.Decode(a[2]) is { } record) return new RunReport((RunEnding)end, Math.Max(0, seconds), record);
            return null;
        }
    }
}
