/*
 * Moves a scroll position towards a target each time Step is called. Push nudges the target and
 * may carry it up to Stretch past either end, GlideTo sets an in-range target, and Travel runs a
 * timed ease-out move that overrides the damping until it ends. Once HoldSeconds pass after the
 * last push, an overscrolled target is pulled back inside and the position springs to it. Push and
 * GlideTo cancel a travel under way.
 */
using System;

namespace BetterCoop.Core
{
    internal sealed class ScrollMotion
    {
        public const float Stretch = 140f;
        public const float HoldSeconds = .1f;
        private const float GlideSeconds = .09f;
        private const float SpringSeconds = .11f;
        /// <summary>
        /// Starting at MaxValue means no hold is active.
        /// </summary>
        private float sincePush = float.MaxValue;
        private float target;
        private float velocity;

        /// <summary>
        /// MaxValue means no travel is running, since Travelling needs it below travelSeconds.
        /// </summary>
        private float travelled = float.MaxValue;
        private float travelFrom;
        private float travelTo;
        private float travelSeconds;

        public float Position { get; private set; }
        public bool Travelling => travelled < travelSeconds;

        private float max;
        public float Max
        {
            get => max;
            set
            {
                max = Math.Max(0, value);
                // An overscrolled destination is kept until the hold after a push ends.
                if (sincePush >= HoldSeconds) target = Clamp(target, 0, max);
            }
        }

        public float Overscroll => Position < 0 ? Position : Position > max ? Position - max : 0;

        /// <summary>Adds to the destination, allowing it past either end by up to
        /// <see cref="Stretch"/>; it springs back once the hold has passed.</summary>
        public void Push(float amount)
        {
            var past = target < 0 ? -target : target > max ? target - max : 0;
            // Past the end, each push moves less the further out the destination already is.
            if ((amount < 0 && target <= 0) || (amount > 0 && target >= max))
            {
                // Example: 70 past the end with Stretch 140 gives left 0.5, so a push of 40 moves
                // the destination 40 × 0.25 × 0.5 = 5; right at the end half of a push goes
                // through.
                var left = 1 - past / Stretch;
                amount *= left * left * .5f;
            }
            travelled = float.MaxValue;
            target = Clamp(target + amount, -Stretch, max + Stretch);
            sincePush = 0;
        }

        /// <summary>Sets a destination within range, reached at the gliding pace.</summary>
        public void GlideTo(float position)
        {
            travelled = float.MaxValue;
            target = Clamp(position, 0, max);
        }

        public void Travel(float position, float seconds)
        {
            travelFrom = Position;
            travelTo = Clamp(position, 0, max);
            // The floor keeps Step from dividing by zero for a zero or negative duration.
            travelSeconds = Math.Max(seconds, .0001f);
            travelled = 0;
        }

        public void Reset(float position = 0)
        {
            // A reset also ends any travel under way.
            travelled = float.MaxValue;
            target = Clamp(position, 0, max);
            Position = target;
            velocity = 0;
            sincePush = float.MaxValue;
        }

        public void Step(float seconds)
        {
            if (seconds <= 0) return;
            sincePush += seconds;
            if (Travelling)
            {
                travelled += seconds;
                var progress = Math.Min(1, travelled / travelSeconds);
                // Ease-out cubic: half the time covers 87.5% of the way.
                var eased = 1f - (1f - progress) * (1f - progress) * (1f - progress);
                // travelTo is clamped again because Max may have changed during the travel;
                // setting target as well leaves the damping nothing to chase when the travel ends.
                Position = target = travelFrom + (Clamp(travelTo, 0, max) - travelFrom) * eased;
                velocity = 0;
                return;
            }
            var overscrolled = false;
            if (sincePush >= HoldSeconds && (target < 0 || target > max))
            {
                target = Clamp(target, 0, max);
                overscrolled = true;
            }
            // A position still outside the range, even with an in-range target, uses the slower
            // spring time.
            overscrolled |= Position < 0 || Position > max;
            Position = SmoothDamp(Position, target, ref velocity, overscrolled ? SpringSeconds : GlideSeconds, seconds);
            // Snaps once within 0.01 and nearly still, so the position settles exactly instead of
            // creeping.
            if (Math.Abs(Position - target) < .01f && Math.Abs(velocity) < .01f)
            {
                Position = target;
                velocity = 0;
            }
        }

        /// <summary>Unity's SmoothDamp, stateless.</summary>
        private static float SmoothDamp(float current, float goal, ref float speed, float smoothTime, float deltaTime)
        {
            var omega = 2 / smoothTime;
            var x = omega * deltaTime;
            // The polynomial approximates e^-x, so with omega = 2 / smoothTime the damping comes
            // out about the same whatever the frame length.
            var dampening = 1 / (1 + x + .48f * x * x + .235f * x * x * x);
            var change = current - goal;
            var temp = (speed + omega * change) * deltaTime;
            speed = (speed - omega * temp) * dampening;
            return goal + (change + temp) * dampening;
        }

        private static float Clamp(float value, float min, float maxValue) => Math.Max(min, Math.Min(maxValue, value));
    }
}
