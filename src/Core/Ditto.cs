namespace BetterCoop.Core {
    // The ditto rule as a function of how far down the screen a point is and how long the turn
    // has been under way: a violet film sweeps top to bottom over TurnSeconds, the picture
    // repainting behind a soft edge with a tinted tail. The part that must not be wrong, so pure.
    internal static class Ditto {
        public const float TurnSeconds = 0.8f;
        public static readonly Ink Violet = new Ink(0.42f, 0.26f, 0.62f, 1f);
        private const float Edge = 0.18f;
        private const float Wet = 0.3f;

        // 0 ahead of the comb, 1 once it has passed; the extra is how much of the tint
        // remains where a passed point is still inside the tail.
        public static (float comb, float ghost) At(float depth, float elapsed) {
            // The front runs from -0.18 to 1.48 over the turn, so nothing has started at 0 s and
            // the bottom row's tail has fully cleared at 0.8 s.
            float front = -Edge + (1 + 2 * Edge + Wet) * Clamp(elapsed / TurnSeconds);
            float comb = Smooth((front - depth) / Edge);
            float tail = 1 - Smooth((front - depth - Edge) / Wet);
            // Multiplying by comb keeps points ahead of the comb free of tint.
            return (comb, comb * tail);
        }

        public static bool Done(float elapsed) => elapsed >= TurnSeconds;

        private static float Smooth(float t) { t = Clamp(t); return t * t * (3 - 2 * t); }

        private static float Clamp(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
    }
}
