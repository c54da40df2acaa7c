using System;

namespace BetterCoop.Core
{
    /// <summary>
    /// Photon's server time in seconds wraps around, so the difference between two
    /// readings needs its wraparound. Only differences are meaningful: deadlines have to
    /// be compared through <see cref="Since"/> rather than as absolute stamps.
    /// </summary>
    internal static class ServerClock
    {
        /// <summary>Seconds in one wraparound window.</summary>
        public const double Span = 4_294_967.296d;

        /// <summary>Seconds a stamp may be ahead of the reader's clock and still count
        /// as recent.</summary>
        public const double Skew = 5d;

        /// <summary>Seconds from <paramref name="then"/> to <paramref name="now"/>,
        /// across a wraparound between the two readings. Negative when
        /// <paramref name="then"/> is ahead of <paramref name="now"/>.</summary>
        public static double Since(double now, double then)
        {
            // C# % keeps the sign of the left side. The result is then folded into (-Span/2,
            // Span/2]. Example: now 5 and then 4294960 give -4294955, which folds to 12.296.
            var delta = (now - then) % Span;
            if (delta > Span / 2) return delta - Span;
            if (delta <= -Span / 2) return delta + Span;
            return delta;
        }

        /// <summary>
        /// Compares through the wrapped difference. On a tie, a is returned.
        /// </summary>
        public static double Later(double a, double b) => Since(a, b) >= 0 ? a : b;

        /// <summary>
        /// If only one side has a value, that side is returned. Both null gives null.
        /// </summary>
        public static double? Later(double? a, double? b) =>
            a is double x && b is double y ? Later(x, y) : a ?? b;

        /// <summary>A stamp from no more than <paramref name="seconds"/> ago, allowing
        /// up to <see cref="Skew"/> ahead.</summary>
        public static bool IsRecent(double now, double then, double seconds)
        {
            var delta = Since(now, then);
            // Both bounds are inclusive. A stamp more than Skew ahead is never recent.
            return delta >= -Skew && delta <= seconds;
        }

        /// <summary>A stamp that is a real number: neither NaN nor infinite.</summary>
        public static bool IsTime(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
