using System.Collections.Generic;

namespace BetterCoop.Core
{
    /// <summary>
    /// One step along an ordered list of choices, wrapping at both ends. It takes the
    /// value and the distance, so a setting whose choices are not a contiguous count
    /// cannot reach a value that is not one of them. A value not in the list steps to
    /// the first or last choice.
    /// </summary>
    internal static class Steps
    {
        public static T Next<T>(IReadOnlyList<T> choices, T current, int by)
        {
            // With no choices, the current value comes back unchanged.
            if (choices.Count == 0) return current;
            var at = -1;
            for (var i = 0; i < choices.Count; i++)
                if (EqualityComparer<T>.Default.Equals(choices[i], current)) { at = i; break; }
            // The first equal entry is taken, so a later duplicate is never used as a starting
            // point.
            if (at < 0) return by < 0 ? choices[choices.Count - 1] : choices[0];
            // % can be negative, so Count is added before a second %. Example: 4 choices, at 0, by
            // -1 gives ((-1 % 4) + 4) % 4 = 3.
            return choices[(((at + by) % choices.Count) + choices.Count) % choices.Count];
        }
    }
}
