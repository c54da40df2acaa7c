using System;

namespace BetterCoop.Core
{
    internal enum SlotKind
    {
        Carrier,
        Rider,
        Unpaired,
    }

    /// <summary>A position on the pairing form: a carrier or rider seat in a row, or a place among the unpaired.</summary>
    internal readonly struct Slot : IEquatable<Slot>
    {
        /// <summary>
        /// Compared by value, so a slot rebuilt from the same kind and index finds the same
        /// position.
        /// </summary>
        public Slot(SlotKind kind, int index)
        {
            Kind = kind;
            Index = index;
        }

        public SlotKind Kind { get; }
        public int Index { get; }

        public static bool operator ==(Slot a, Slot b) => a.Equals(b);
        public static bool operator !=(Slot a, Slot b) => !a.Equals(b);

        public bool Equals(Slot other) => Kind == other.Kind && Index == other.Index;

        public override bool Equals(object obj) => obj is Slot other && Equals(other);

        /// <summary>
        /// Uses the same two fields as Equals, so equal slots always hash alike.
        /// </summary>
        public override int GetHashCode() => (int)Kind * 397 ^ Index;

        public override string ToString() => $"{Kind} {Index}";
    }
}
