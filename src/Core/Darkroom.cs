namespace BetterCoop.Core {
    // The photographic rule one verdict lands as, as a function of how long it has been so:
    // the paper goes into the developer blank and warm and develops in under a second,
    // the picture fading in underneath. Pure, because the part that must never be wrong is
    // the arithmetic.
    internal static class Darkroom {
        public const float DevelopSeconds = 0.9f;
        public static readonly Ink Wet = new Ink(1f, 0.84f, 0.64f, 1f);

        // 1 the instant of the verdict, easing to 0 over the first DevelopSeconds.
        public static float Blank(float elapsed) { float t = Clamp(elapsed / DevelopSeconds); return 1 - t * t * (3 - 2 * t); }

        // The warmth holds for the first third of the develop time and then clears by its end.
        public static float Warmth(float elapsed) { float t = Clamp((elapsed / DevelopSeconds - 0.35f) / 0.65f); return 1 - t * t * (3 - 2 * t); }

        private static float Clamp(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
    }
}
