namespace BetterCoop.Core
{
    // The paper page rising into view like a ticket from a machine, and sinking away again. Offsets
    // are fractions of the page's travel (-1 is fully below, 0 in place), tilts are in degrees and
    // alphas run from 0 to 1.
    internal static class TicketMotion
    {
        public const float RiseSeconds = 0.57f;
        public const float SinkSeconds = 0.3f;

        // How far the page leans as it comes up, and as it goes.
        private const float RiseLean = 6f;
        private const float SinkLean = -4f;

        // Overshoots a little above its place and settles back.
        public static float RiseOffset(float seconds) => Easing.Pop(seconds / RiseSeconds) - 1;
        public static float RiseTilt(float seconds) => RiseLean * (1 - Easing.Out(seconds / RiseSeconds));
        // Fully there within the first third of the rise.
        public static float RiseAlpha(float seconds) => Easing.Out(seconds / (RiseSeconds / 3));

        public static float SinkOffset(float seconds) => -Easing.InOut(seconds / SinkSeconds);
        public static float SinkTilt(float seconds) => SinkLean * Easing.InOut(seconds / SinkSeconds);
        // Holds until halfway down, then fades out.
        public static float SinkAlpha(float seconds) => 1 - Easing.InOut(seconds / SinkSeconds * 2 - 1);
    }
}
