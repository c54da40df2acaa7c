/*
 * Packs a rider's input snapshot into a fixed byte array and reads it back: a 4-byte sequence, yaw
 * and pitch floats, one byte of held flags, six 16-bit counters and the scroll total float. Encode
 * and TryDecode walk the same fields in the same order, so a field added to one must be added to
 * the other at the same position, with Size adjusted. ButtonCounters carries presses and releases
 * as wrapping counts; the scroll buttons send presses only.
 */
using System;

namespace BetterCoop.Core
{
    /// <summary>
    /// What a rider sends: a sequence number, the aim, and for each relayed button
    /// whether it is held and how many presses and releases it has had. Encoded into a
    /// fixed <see cref="Size"/> bytes.
    /// </summary>
    internal sealed class RiderActions
    {
        /// <summary>
        /// 4 + 4 + 4 + 1 + 6 × 2 + 4 = 29.
        /// </summary>
        public const int Size = 29;

        public int Sequence { get; set; }
        public float Yaw { get; set; }
        public float Pitch { get; set; }
        public ButtonCounters Primary { get; set; }
        public ButtonCounters Secondary { get; set; }
        public ButtonCounters ScrollForward { get; set; }
        public ButtonCounters ScrollBackward { get; set; }
        public float ScrollTotal { get; set; }

        /// <summary>Which buttons are held, one bit each.</summary>
        [Flags]
        private enum Held : byte
        {
            None = 0,
            Primary = 1 << 0,
            Secondary = 1 << 1,
            ScrollForward = 1 << 2,
            ScrollBackward = 1 << 3,
        }

        public byte[] Encode()
        {
            var bytes = new byte[Size];
            var at = 0;
            // BitConverter uses the machine's byte order, so both ends must share it.
            Write(bytes, ref at, BitConverter.GetBytes(Sequence));
            Write(bytes, ref at, BitConverter.GetBytes(Yaw));
            Write(bytes, ref at, BitConverter.GetBytes(Pitch));
            var held = Held.None;
            if (Primary.Down) held |= Held.Primary;
            if (Secondary.Down) held |= Held.Secondary;
            if (ScrollForward.Down) held |= Held.ScrollForward;
            if (ScrollBackward.Down) held |= Held.ScrollBackward;
            // The four held bits travel in one byte; the upper four bits stay zero.
            bytes[at++] = (byte)held;
            Write(bytes, ref at, BitConverter.GetBytes(Primary.Presses));
            Write(bytes, ref at, BitConverter.GetBytes(Primary.Releases));
            Write(bytes, ref at, BitConverter.GetBytes(Secondary.Presses));
            Write(bytes, ref at, BitConverter.GetBytes(Secondary.Releases));
            Write(bytes, ref at, BitConverter.GetBytes(ScrollForward.Presses));
            // Only presses go out for the scroll buttons; TryDecode rebuilds their releases as
            // zero.
            Write(bytes, ref at, BitConverter.GetBytes(ScrollBackward.Presses));
            Write(bytes, ref at, BitConverter.GetBytes(ScrollTotal));
            return bytes;
        }

        public static bool TryDecode(object payload, out RiderActions actions)
        {
            // actions is never null on return, even when the result is false.
            actions = new RiderActions();
            // Anything but a byte array of exactly Size bytes is refused before any reading.
            if (!(payload is byte[] b) || b.Length != Size) return false;
            var offset = 0;
            ushort Next()
            {
                // Each call reads the next 16-bit counter; C# evaluates constructor arguments left
                // to right, so each button's presses are read before its releases, matching
                // Encode.
                var value = BitConverter.ToUInt16(b, offset);
                offset += 2;
                return value;
            }
            actions.Sequence = BitConverter.ToInt32(b, offset);
            offset += 4;
            actions.Yaw = BitConverter.ToSingle(b, offset);
            offset += 4;
            actions.Pitch = BitConverter.ToSingle(b, offset);
            offset += 4;
            var held = (Held)b[offset++];
            actions.Primary = new ButtonCounters((held & Held.Primary) != 0, Next(), Next());
            actions.Secondary = new ButtonCounters((held & Held.Secondary) != 0, Next(), Next());
            actions.ScrollForward = new ButtonCounters((held & Held.ScrollForward) != 0, Next(), 0);
            actions.ScrollBackward = new ButtonCounters((held & Held.ScrollBackward) != 0, Next(), 0);
            actions.ScrollTotal = BitConverter.ToSingle(b, offset);
            // The actions are filled in before this check, so a false return can still leave
            // non-finite values in them; callers must go by the result.
            return WireLimits.IsFinite(actions.Yaw) && WireLimits.IsFinite(actions.Pitch) && WireLimits.IsFinite(actions.ScrollTotal);
        }

        private static void Write(byte[] buffer, ref int offset, byte[] bytes)
        {
            Buffer.BlockCopy(bytes, 0, buffer, offset, bytes.Length);
            offset += bytes.Length;
        }
    }

    /// <summary>One relayed button: whether it is held, and how many presses and releases
    /// have happened to it. Counts, not a bit, so a snapshot that skips over a press and
    /// finds the button already up again still shows it; the counts wrap.</summary>
    internal readonly struct ButtonCounters : IEquatable<ButtonCounters>
    {
        public ButtonCounters(bool down, ushort presses, ushort releases)
        {
            Down = down;
            Presses = presses;
            Releases = releases;
        }

        public bool Down { get; }
        public ushort Presses { get; }
        public ushort Releases { get; }

        /// <summary>
        /// Adds one to each count that saw an edge this frame; 65535 plus one wraps to 0.
        /// </summary>
        public ButtonCounters After(bool wasPressed, bool isPressed, bool wasReleased) =>
            new ButtonCounters(isPressed, (ushort)(Presses + (wasPressed ? 1 : 0)), (ushort)(Releases + (wasReleased ? 1 : 0)));

        public bool Equals(ButtonCounters other) => Down == other.Down && Presses == other.Presses && Releases == other.Releases;
        public override bool Equals(object obj) => obj is ButtonCounters other && Equals(other);
        /// <summary>
        /// Shifting the counts to different bits keeps equal presses and releases from cancelling
        /// each other out.
        /// </summary>
        public override int GetHashCode() => (Down ? 1 : 0) ^ (Presses << 1) ^ (Releases << 17);
    }
}
