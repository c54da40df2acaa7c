using System;

namespace BetterCoop.Core
{
    internal readonly struct ButtonFrame
    {
        public ButtonFrame(bool wasPressed, bool isPressed, bool wasReleased)
        {
            WasPressed = wasPressed;
            IsPressed = isPressed;
            WasReleased = wasReleased;
        }

        public bool WasPressed { get; }
        public bool IsPressed { get; }
        public bool WasReleased { get; }

        public override string ToString() => $"pressed={WasPressed} held={IsPressed} released={WasReleased}";
    }

    /// <summary>
    /// Presents one relayed button, one edge per frame and in order. Up to
    /// <see cref="MostWaiting"/> presses that have not been shown yet are remembered;
    /// beyond that the oldest are dropped together with their releases. When nothing is
    /// waiting, the button follows the held state it was sent with.
    /// </summary>
    internal sealed class RelayedButton
    {
        public const int MostWaiting = 2;
        private ButtonCounters latest;
        private ushort appliedPresses;
        private ushort appliedReleases;
        private bool held;
        private bool initialized;

        /// <summary>
        /// The first counters received are the baseline, so edges from before joining are never
        /// replayed.
        /// </summary>
        public void Receive(ButtonCounters counters)
        {
            if (!initialized)
            {
                appliedPresses = counters.Presses;
                appliedReleases = counters.Releases;
                initialized = true;
            }
            latest = counters;
            // The ushort subtraction follows a wrap. For example, going from 65535 to 1 gives 2.
            var missed = (ushort)(latest.Presses - appliedPresses);
            if (missed <= MostWaiting) return;
            // The oldest extra presses are dropped, together with at most as many releases as are
            // waiting. A release that follows a kept press is therefore not lost.
            var skipped = missed - MostWaiting;
            appliedPresses = (ushort)(appliedPresses + skipped);
            appliedReleases = (ushort)(appliedReleases + Math.Min(skipped, (ushort)(latest.Releases - appliedReleases)));
        }

        public void Reset()
        {
            latest = default;
            appliedPresses = 0;
            appliedReleases = 0;
            held = false;
            initialized = false;
        }

        /// <summary>The carrier came back: what is waiting is not the button.</summary>
        public void Discard()
        {
            // Held takes the sent state without producing an edge for this change.
            appliedPresses = latest.Presses;
            appliedReleases = latest.Releases;
            held = latest.Down;
        }

        public ButtonFrame Step()
        {
            var presses = (ushort)(latest.Presses - appliedPresses);
            var releases = (ushort)(latest.Releases - appliedReleases);
            // A waiting press is shown before a waiting release, one per call. A press and release
            // that arrived together therefore take two frames.
            if (!held && presses > 0)
            {
                appliedPresses++;
                held = true;
                return new ButtonFrame(true, true, false);
            }
            if (held && releases > 0)
            {
                appliedReleases++;
                held = false;
                return new ButtonFrame(false, false, true);
            }
            // With no counted edge left, the counters catch up. A change in the held bit alone
            // still yields one press or release edge.
            appliedPresses = latest.Presses;
            appliedReleases = latest.Releases;
            if (held != latest.Down)
            {
                held = latest.Down;
                return held ? new ButtonFrame(true, true, false) : new ButtonFrame(false, false, true);
            }
            return new ButtonFrame(false, held, false);
        }
    }
}
