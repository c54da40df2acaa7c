using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterCoop.Core
{
    /// <summary>
    /// A token bucket: up to <c>burst</c> takes at once, then <c>perSecond</c> more each second.
    /// A take beyond that is refused, and the caller drops it rather than queue it.
    /// </summary>
    internal sealed class RateGate
    {
        private readonly double burst;
        private readonly double perSecond;
        private double tokens;
        private double last = double.NegativeInfinity;

        public RateGate(double burst, double perSecond)
        {
            this.burst = burst;
            this.perSecond = perSecond;
            tokens = burst;
        }

        /// <summary>
        /// A time earlier than the last one, as after a clock reset, refills the bucket rather than
        /// blocking until the clock catches up.
        /// </summary>
        public bool Take(double now)
        {
            tokens = now < last ? burst : Math.Min(burst, tokens + (now - last) * perSecond);
            last = now;
            if (tokens < 1) return false;
            tokens -= 1;
            return true;
        }
    }

    /// <summary>
    /// Holds back a notice whose text was shown less than <see cref="Seconds"/> ago, so a repeat of
    /// one message does not stack up slips.
    /// </summary>
    internal sealed class NoticeGate
    {
        public const double Seconds = 3.0;

        private readonly Dictionary<string, double> last = new Dictionary<string, double>();

        /// <summary>
        /// As in OrderPace, a time earlier than the last one is let through. Only shown texts are
        /// stamped, and stamps that have run out are dropped so different texts do not pile up.
        /// </summary>
        public bool Allow(string message, double now)
        {
            if (last.TryGetValue(message, out double at) && now - at < Seconds && now >= at) return false;
            foreach (var old in last.Where(e => now - e.Value >= Seconds).Select(e => e.Key).ToList()) last.Remove(old);
            last[message] = now;
            return true;
        }
    }

    /// <summary>
    /// Holds back notices caused by one player beyond a few at once and one every few seconds
    /// after, each player on a gate of its own.
    /// </summary>
    internal sealed class SourceGate
    {
        public const double Burst = 3;
        public const double PerSecond = 1d / 3;

        private readonly Dictionary<int, RateGate> gates = new Dictionary<int, RateGate>();

        public bool Allow(int player, double now)
        {
            if (!gates.TryGetValue(player, out var gate)) gates[player] = gate = new RateGate(Burst, PerSecond);
            return gate.Take(now);
        }
    }
}
