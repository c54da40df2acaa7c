using System;

namespace BetterCoop.Core
{
    /// <summary>The style and lifetime of one notice slip.</summary>
    internal enum NoticeKind
    {
        Telegram,
        Memo,
        Tag,
        Caution,
    }

    /// <summary>
    /// How long a notice stays, longer the more there is to read in it, capped, and how many are shown
    /// before the oldest make room.
    /// </summary>
    internal static class NoticeTiming
    {
        public const int MostShown = 3;

        public static float Seconds(NoticeKind kind, int length)
        {
            // 0.05 s per character up to 4 s, reached at 80 characters; a negative length counts
            // as zero. A 40-character Memo stays 7 s.
            float read = Math.Min(4f, Math.Max(0, length) * 0.05f);
            switch (kind)
            {
                case NoticeKind.Memo: return 5f + read;
                case NoticeKind.Caution: return 8f + read;
                default: return 4.5f + read;
            }
        }

        /// <summary>
        /// How many of the oldest must go before one more is shown; with 3 already shown, one.
        /// </summary>
        public static int Overflow(int shown) => Math.Max(0, shown + 1 - MostShown);
    }
}
