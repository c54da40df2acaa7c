using System;

namespace BetterCoop.Core
{
    /// <summary>
    /// Text typed in a character at a time, as on a typewriter or teleprinter, each character struck
    /// a little off true.
    /// </summary>
    internal static class Typewriter
    {
        /// <summary>One character's time, shortened so that no text takes longer than its longest.</summary>
        public const float CharSeconds = 0.035f;

        // How far a struck character sits off true: sink and drift as fractions of the font size,
        // tilt in degrees, and how much of its ink it can miss.
        private const float MostSink = 0.04f;
        private const float MostDrift = 0.02f;
        private const float MostTilt = 2f;
        private const float MostFade = 0.2f;

        /// <summary>
        /// How many characters are shown <paramref name="elapsed"/> seconds in: none before the start,
        /// the first at once, and int.MaxValue once all of them are typed.
        /// </summary>
        public static int Typed(float elapsed, int total, float longest)
        {
            if (elapsed < 0f) return 0;
            float each = total > 0 ? Math.Min(CharSeconds, longest / total) : 0f;
            if (!(each > 0f)) return int.MaxValue;
            float steps = elapsed / each;
            return steps >= total ? int.MaxValue : 1 + (int)steps;
        }

        /// <summary>
        /// True when the new text is the old one with only its numerals changed, as a clock ticking
        /// down: it is shown whole rather than typed again.
        /// </summary>
        public static bool Ticks(string before, string after) => NumberingMachine.SameLayout(before, after);

        /// <summary>
        /// How the character at <paramref name="index"/> is struck. The same character at the same
        /// place is always struck the same, so rebuilding the mesh does not make it jitter.
        /// </summary>
        public static (float Sink, float Drift, float Tilt, float Strength) Strike(int index, char character)
        {
            float Jitter(int seed) => InkDrying.Hash(index, character, seed) * 2f - 1f;
            return (Jitter(1) * MostSink, Jitter(2) * MostDrift, Jitter(3) * MostTilt,
                    1f - InkDrying.Hash(index, character, 4) * MostFade);
        }
    }
}
