using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace BetterCoop.Core
{
    /// <summary>
    /// Remembers the room values this side wrote or trusted and judges arrivals against
    /// them. A value counts as our own when it matches one written within
    /// <see cref="EchoSeconds"/>, or the last value accepted for the key.
    /// </summary>
    internal sealed class RoomWard
    {
        public const double EchoSeconds = 10d;
        private readonly Dictionary<string, List<(string Print, double At)>> recent = new Dictionary<string, List<(string, double)>>();
        private readonly Dictionary<string, object> latest = new Dictionary<string, object>();

        public void Wrote(string key, object value, double now)
        {
            if (!recent.TryGetValue(key, out var prints)) recent[key] = prints = new List<(string, double)>();
            // Entries older than the window are dropped, and so are entries stamped after now,
            // which can only appear if the clock went back.
            prints.RemoveAll(p => now - p.At > EchoSeconds || p.At > now);
            prints.Add((Print(value), now));
            // The value itself is kept, not its print, so Restore can write it back unchanged.
            latest[key] = value;
        }

        public void Trust(IEnumerable<KeyValuePair<string, object>> values, double now)
        {
            foreach (var item in values) Wrote(item.Key, item.Value, now);
        }

        public void Clear()
        {
            recent.Clear();
            latest.Clear();
        }

        public bool IsOwn(string key, object value, double now)
        {
            var print = Print(value);
            // Any print written inside the window counts as ours, not only the newest one.
            if (recent.TryGetValue(key, out var prints) && prints.Any(p => p.Print == print && now - p.At <= EchoSeconds))
                return true;
            // With nothing accepted for the key, only null counts as ours.
            if (!latest.TryGetValue(key, out var agreed)) return value == null;
            return Print(agreed) == print;
        }

        /// <summary>What to write back to refuse a remembered value.</summary>
        public object Restore(string key) => latest.TryGetValue(key, out var value) ? value : null;

        public bool TryLatest(string key, out object value) => latest.TryGetValue(key, out value);

        /// <summary>
        /// Prints a value for comparison. Each element keeps its kind and its value, so
        /// values of different kinds do not print alike.
        /// </summary>
        public static string Print(object value)
        {
            var text = new StringBuilder();
            Append(text, value);
            return text.ToString();
        }

        private static void Append(StringBuilder text, object value)
        {
            switch (value)
            {
                case null:
                    text.Append('_');
                    return;
                // This must come before the enumerable case, or a string would print as a list of
                // characters.
                case string s:
                    // Quotes are doubled, so a"b prints as "a""b" and cannot close the quote
                    // early.
                    text.Append('"').Append(s.Replace("\"", "\"\"")).Append('"');
                    return;
                case IFormattable f when !(f is System.Collections.IEnumerable):
                    // Round-trip format keeps distinct floats and doubles apart, and the invariant
                    // culture makes one value print the same everywhere. Example: an int 5 prints
                    // as I5.
                    text.Append(value.GetType().Name[0]).Append(f.ToString((value is double || value is float) ? "R" : null, CultureInfo.InvariantCulture));
                    return;
                case System.Collections.IEnumerable all:
                    text.Append('[');
                    foreach (var item in all)
                    {
                        Append(text, item);
                        // Each element is followed by a comma, so [] and [null] print differently,
                        // as [] and [_,].
                        text.Append(',');
                    }
                    text.Append(']');
                    return;
                default:
                    text.Append(value.GetType().Name).Append(':').Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                    return;
            }
        }
    }
}
