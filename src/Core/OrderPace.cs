using System.Collections.Generic;

namespace BetterCoop.Core
{
    /// <summary>
    /// Spaces out repeats of the same order so each goes at most once a second.
    /// </summary>
    internal sealed class OrderPace
    {
        public const double Seconds = 1.0;

        private readonly Dictionary<string, double> last = new Dictionary<string, double>();

        /// <summary>
        /// A time earlier than the last one, as after a clock reset, is let through rather than
        /// blocking until the clock catches up; Ready records nothing, so the caller must call
        /// Went.
        /// </summary>
        public bool Ready(string order, double now) => !last.TryGetValue(order, out double at) || now - at >= Seconds || now < at;
        public void Went(string order, double now) => last[order] = now;
    }
}
