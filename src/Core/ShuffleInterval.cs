using System;

namespace BetterCoop.Core
{
    /// <summary>The minutes between shuffles, kept between one minute and an hour.</summary>
    internal static class ShuffleInterval
    {
        public const int MinMinutes = 1;
        public const int MaxMinutes = 60;
        public const int DefaultMinutes = 10;

        /// <summary>
        /// Example: 0 gives 1, 90 gives 60, and 10 stays 10.
        /// </summary>
        public static int Clamp(int minutes) => Math.Min(MaxMinutes, Math.Max(MinMinutes, minutes));
    }
}
