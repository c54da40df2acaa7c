using System;

namespace BetterCoop.Core {
    // The small curves the interface moves with, kept as pure functions so the feel can be argued out directly.
    internal static class Easing {
        public static float Out(float t) { t = Clamp(t); float f = 1 - t; return 1 - f * f * f; }
        public static float InOut(float t) {
            t = Clamp(t);
            return t < 0.5f ? 4 * t * t * t : 1 - (float)Math.Pow(-2 * t + 2, 3) / 2;
        }
        // A short overshoot for a card arriving.
        public static float Pop(float t) {
            t = Clamp(t) - 1;
            // Starts at 0, peaks near 1.1 around t 0.58, and lands on exactly 1.
            return 1 + 2.70158f * t * t * t + 1.70158f * t * t;
        }
        // An exponential approach that covers about 99% of the way in the given seconds, so a card has the same weight at sixty hertz and at nine.
        public static float Towards(float value, float target, float seconds, float elapsed) =>
            target + (value - target) * (float)Math.Exp(-elapsed * 4.6f / Math.Max(0.0001f, seconds));

        private static float Clamp(float t) => t < 0 ? 0 : t > 1 ? 1 : t;
    }
}
