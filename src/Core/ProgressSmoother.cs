using System;

namespace BetterCoop.Core
{
    /// <summary>
    /// Follows progression someone else computes. The rate between received values is
    /// remembered, so between messages the bar keeps moving on that rate for a short
    /// while. A carrier that stops sending goes stale after <see cref="StaleSeconds"/>,
    /// and nothing is shown past that.
    ///
    /// The shown value rises towards the estimate gradually; a value lower than the
    /// last one starts the display over from there.
    /// </summary>
    internal sealed class ProgressSmoother
    {
        public const float StaleSeconds = 0.5f;
        private const float ExtrapolateSeconds = 0.15f;

        // How quickly the shown value closes on the estimate.
        private const float Sharpness = 18f;
        private float lastValue;
        private float lastAt = float.NegativeInfinity;
        private float rate;
        private float shown;
        private float shownAt = float.NegativeInfinity;

        public void Receive(float value, float now)
        {
            if (value <= 0f)
            {
                Reset();
                return;
            }
            // A rate is only learned from a value that did not fall and a clock that moved
            // forward. Example: 0.2 at 1.0 s, then 0.3 at 1.1 s, gives 1 per second.
            if (lastValue > 0f && value >= lastValue && now > lastAt)
            {
                var instant = (value - lastValue) / (now - lastAt);
                // Each new sample is averaged with the previous rate, so one late message only
                // half skews it.
                rate = rate <= 0f ? instant : (rate + instant) / 2f;
            }
            else
            {
                rate = 0f;
                // The previous estimate just finished; the next one starts here.
                shown = value;
                // A fallen value starts the display at that value without easing down to it.
                shownAt = now;
            }
            lastValue = value;
            lastAt = now;
        }

        public bool IsActive(float now) => lastValue > 0f && now - lastAt < StaleSeconds;

        public float Display(float now)
        {
            // Going stale hides the bar but keeps the state, so a late message resumes from it.
            if (lastValue <= 0f || now - lastAt >= StaleSeconds) return 0f;
            // At a rate of 1 per second, the target leads the last value by at most 0.15.
            var since = Math.Min(Math.Max(now - lastAt, 0f), ExtrapolateSeconds);
            var target = Math.Min(1f, lastValue + rate * since);
            var delta = Math.Max(now - shownAt, 0f);
            shownAt = now;
            if (target > shown)
                shown += (target - shown) * (1f - (float)Math.Exp(-Sharpness * delta));
            return shown;
        }

        public void Reset()
        {
            lastValue = 0f;
            lastAt = float.NegativeInfinity;
            rate = 0f;
            shown = 0f;
            shownAt = float.NegativeInfinity;
        }
    }
}
