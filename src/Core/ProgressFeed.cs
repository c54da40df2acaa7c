namespace BetterCoop.Core
{
    /// <summary>
    /// The carrier's side of a timed interaction's progress. Positive values are sent at
    /// most once per <see cref="SendInterval"/>; a zero is only sent once, reliably, after
    /// a positive value.
    /// </summary>
    internal sealed class ProgressFeed
    {
        public const float SendInterval = 1f / 30f;
        private float lastSent;
        private float nextSend;

        /// <summary>
        /// Progress at or below zero goes out once, reliably, and only after something positive was
        /// sent. The first positive value after a zero is sent at once; later ones wait at least
        /// 1/30 s.
        /// </summary>
        public bool ShouldSend(float progress, float now, out bool reliable)
        {
            reliable = false;
            if (progress <= 0f)
            {
                if (lastSent <= 0f) return false;
                lastSent = 0f;
                reliable = true;
                return true;
            }
            // Values that arrive inside the interval are dropped rather than queued. The next send
            // carries whatever is current then.
            if (lastSent > 0f && now < nextSend) return false;
            lastSent = progress;
            nextSend = now + SendInterval;
            return true;
        }

        public void Reset()
        {
            lastSent = 0f;
            nextSend = 0f;
        }
    }
}
