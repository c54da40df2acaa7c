using System;
using System.Linq;

namespace BetterCoop.Core
{
    /// <summary>
    /// The uses left in each of the carrier's five slots, 0 to 1, with -1 for a slot that has no
    /// figure, and how fast each was changing, per second.
    /// </summary>
    internal readonly struct SlotUses
    {
        public const int Slots = 5;
        public const float NoFigure = -1f;

        public SlotUses(float[] values, float[] rates)
        {
            Values = values;
            Rates = rates;
        }

        public float[] Values { get; }
        public float[] Rates { get; }

        public object[] Encode() => new object[] { Values, Rates };

        /// <summary>
        /// Exactly five figures and five rates; a figure is -1 or within 0 to 1, and rates must be
        /// finite. Anything else is refused with null.
        /// </summary>
        public static SlotUses? Decode(object value)
        {
            if (!(value is object[] p) || p.Length != 2) return null;
            if (!(p[0] is float[] values) || !(p[1] is float[] rates) || values.Length != Slots || rates.Length != Slots)
            {
                return null;
            }
            if (!WireLimits.AllFinite(rates) || values.Any(v => v != NoFigure && !(v >= 0f && v <= 1f))) return null;
            return new SlotUses(values, rates);
        }
    }

    /// <summary>
    /// The pacing of the carrier's slot uses: a change of which slots have a figure (an item
    /// change) goes at once, any other change at most once per send interval, with the rate it
    /// moved at since the last send.
    /// </summary>
    internal sealed class UsesFeed
    {
        public const float SendInterval = 0.25f;

        private float[] lastSent;
        private float lastAt;
        private float nextSend;

        /// <summary>
        /// <paramref name="figures"/> is copied, since the caller refills the same array every frame.
        /// </summary>
        public bool ShouldSend(float[] figures, float time, out SlotUses uses)
        {
            uses = default;
            if (lastSent != null)
            {
                // An identical set of figures is never sent again.
                if (figures.SequenceEqual(lastSent)) return false;
                bool itemChanged = figures.Where((v, i) => (v == SlotUses.NoFigure) != (lastSent[i] == SlotUses.NoFigure)).Any();
                if (!itemChanged && time < nextSend) return false;
            }
            var rates = new float[figures.Length];
            // A rate needs a figure at both ends and a clock that moved forward; otherwise it is 0.
            for (int i = 0; lastSent != null && time > lastAt && i < figures.Length; i++)
            {
                if (figures[i] != SlotUses.NoFigure && lastSent[i] != SlotUses.NoFigure) rates[i] = (figures[i] - lastSent[i]) / (time - lastAt);
            }
            lastSent = (float[])figures.Clone();
            lastAt = time;
            nextSend = time + SendInterval;
            uses = new SlotUses(lastSent, rates);
            return true;
        }

        public void Reset()
        {
            lastSent = null;
            lastAt = 0f;
            nextSend = 0f;
        }
    }

    /// <summary>
    /// Follows one slot's uses as the carrier sends them: between figures the value moves on at the
    /// sent rate for at most one send interval, and the shown value eases towards it. Null means no
    /// figure, and the rider's own fill stays.
    /// </summary>
    internal sealed class UsesSmoother
    {
        /// <summary>About how long the shown value takes to reach a new figure.</summary>
        public const float EaseSeconds = 0.3f;

        private float? lastValue;
        private float rate;
        private float lastAt;
        private float? shown;
        private float shownAt;

        public void Receive(float? value, float rate, float now)
        {
            lastValue = value;
            this.rate = value.HasValue ? rate : 0f;
            lastAt = now;
            if (value == null) shown = null;
        }

        /// <summary>The first figure shown after nothing starts where it is, without easing.</summary>
        public float? Display(float now)
        {
            if (!(Target(now) is float target)) return null;
            shown = shown is float from ? Easing.Towards(from, target, EaseSeconds, Math.Max(0f, now - shownAt)) : target;
            shownAt = now;
            return shown;
        }

        /// <summary>Puts the shown value on the figure at once, as after an item change.</summary>
        public void Snap(float now)
        {
            shown = Target(now);
            shownAt = now;
        }

        public void Reset()
        {
            lastValue = null;
            rate = 0f;
            shown = null;
        }

        private float? Target(float now)
        {
            if (!(lastValue is float value)) return null;
            float ahead = Math.Min(Math.Max(now - lastAt, 0f), UsesFeed.SendInterval);
            return Math.Min(1f, Math.Max(0f, value + rate * ahead));
        }
    }
}
