using System;

namespace BetterCoop.Core
{
    /// <summary>What watching crew is shown, up to the sendings.</summary>
    internal readonly struct CarrierHud : IEquatable<CarrierHud>
    {
        /// <summary>
        /// Reticle is an sbyte, so -1 can stand for "none" beside the non-negative values.
        /// </summary>
        public const sbyte NoReticle = -1;

        public CarrierHud(sbyte reticle, bool highlighted, float throwCharge, short ropeSegments)
        {
            Reticle = reticle;
            Highlighted = highlighted;
            ThrowCharge = throwCharge;
            RopeSegments = ropeSegments;
        }

        public sbyte Reticle { get; }
        public bool Highlighted { get; }
        public float ThrowCharge { get; }
        public short RopeSegments { get; }

        /// <summary>
        /// ThrowCharge is left out, so a change in charge alone goes on the paced, unreliable path.
        /// </summary>
        public bool SameShape(CarrierHud other) =>
            Reticle == other.Reticle && Highlighted == other.Highlighted && RopeSegments == other.RopeSegments;

        public bool Equals(CarrierHud other) => SameShape(other) && ThrowCharge.Equals(other.ThrowCharge);
        public override bool Equals(object obj) => obj is CarrierHud other && Equals(other);
        public override int GetHashCode() => (Reticle, Highlighted, ThrowCharge, RopeSegments).GetHashCode();

        /// <summary>
        /// Reticle is widened to int for the wire, and Decode checks that it fits an sbyte again.
        /// RopeSegments must arrive as a short exactly.
        /// </summary>
        public object[] Encode() => new object[] { (int)Reticle, Highlighted, ThrowCharge, RopeSegments };

        public static CarrierHud? Decode(object value)
        {
            if (!(value is object[] p) || p.Length != 4) return null;
            if (!(p[0] is int reticle) || reticle < sbyte.MinValue || reticle > sbyte.MaxValue) return null;
            if (!(p[1] is bool highlighted) || !(p[2] is float charge) || !WireLimits.IsFinite(charge))
            {
                return null;
            }
            if (!(p[3] is short ropeSegments)) return null;
            return new CarrierHud((sbyte)reticle, highlighted, charge, ropeSegments);
        }
    }

    /// <summary>
    /// The pacing of crew's updates: a reliable one when the shape changes or a throw charge ends,
    /// otherwise at most one per send interval.
    /// </summary>
    internal sealed class HudFeed
    {
        public const float SendInterval = 1f / 30f;

        private CarrierHud? lastSent;
        private float nextSend;
        private float nextReliable;

        /// <param name="reliable"><c>true</c> when it is worth delivering as well as possible — a cue.</param>
        public bool ShouldSend(CarrierHud hud, float now, out bool reliable)
        {
            // The first send after construction or Reset is always reliable.
            reliable = false;
            if (lastSent is CarrierHud sent)
            {
                // An identical state is sent again only while a charge is held, on the paced path,
                // so that the rider's copy of it does not go stale.
                if (sent.Equals(hud) && hud.ThrowCharge <= 0f) return false;
                // A charge falling from above zero to zero or below counts as a cue, like a change
                // of shape.
                if (!sent.SameShape(hud) || (hud.ThrowCharge <= 0f && sent.ThrowCharge > 0f))
                {
                    // A cue that arrives too soon returns false without recording lastSent, so the
                    // next call still sees the difference and retries.
                    if (now < nextReliable) return false;
                    reliable = true;
                }
                else if (now < nextSend)
                {
                    return false;
                }
            }
            else
            {
                reliable = true;
            }

            lastSent = hud;
            // Every send, reliable or not, pushes back the next plain send. A send at 1.0 s holds
            // plain sends until about 1.033 s.
            nextSend = now + SendInterval;
            if (reliable) nextReliable = now + SendInterval;
            return true;
        }

        public void Reset()
        {
            lastSent = null;
            nextSend = 0f;
            nextReliable = 0f;
        }
    }
}
