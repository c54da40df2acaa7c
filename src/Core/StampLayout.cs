/*
 * Names the kinds of inked stamp and carries one stamp's six measurements as an immutable value,
 * each set once by the constructor.
 */
namespace BetterCoop.Core
{
    /// <summary>The look of an inked stamp or seal; Bandeau is the rectangular rubber stamp.</summary>
    internal enum StampShape
    {
        /// <summary>
        /// As the first member, Bandeau has value zero, so an unset StampShape reads as Bandeau.
        /// </summary>
        Bandeau,
        DateRing,
        DoubleRing,
        Duplex,
        MuteOval,
        Target,
        Star,
        Inspection,
        Notary,
    }

    /// <summary>
    /// A readonly struct: copied on assignment, unchangeable after construction, and
    /// default(StampLayout) holds six zeros.
    /// </summary>
    internal readonly struct StampLayout
    {
        public StampLayout(float width, float height, float ringX, float ring, float letters, float word)
        {
            Width = width;
            Height = height;
            RingX = ringX;
            Ring = ring;
            Letters = letters;
            Word = word;
        }

        public float Width { get; }
        public float Height { get; }
        public float RingX { get; }
        public float Ring { get; }
        public float Letters { get; }
        public float Word { get; }
    }
}
