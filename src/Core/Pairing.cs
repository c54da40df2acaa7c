/*
 * Holds the data a pairing works with: a carrier and rider pair, a player with a role wish, and
 * the result of a pairing, which lists its pairs, who stayed unpaired and whose wish was
 * overridden. PairingResult flattens its pairs into plain int arrays for sending, and Decode
 * rebuilds them, returning null for any other shape.
 */
using System.Collections.Generic;
using System.Linq;

namespace BetterCoop.Core
{
    /// <summary>The role a player asks for; Random is no wish.</summary>
    internal enum RolePreference : byte
    {
        Random,
        Carrier,
        Rider,
    }

    internal sealed class Pair
    {
        public Pair(int carrier, int rider)
        {
            Carrier = carrier;
            Rider = rider;
        }

        public int Carrier { get; }
        public int Rider { get; }

        public bool Contains(int actor) => actor == Carrier || actor == Rider;

        /// <summary>
        /// Any actor who is not the carrier gets the carrier back, even an actor who is outside the
        /// pair.
        /// </summary>
        public int PartnerOf(int actor) => actor == Carrier ? Rider : Carrier;
    }

    internal sealed class PairCandidate
    {
        public PairCandidate(int actor, RolePreference preference)
        {
            Actor = actor;
            Preference = preference;
        }

        public int Actor { get; }
        public RolePreference Preference { get; }
    }

    internal sealed class PairingResult
    {
        public PairingResult(IReadOnlyList<Pair> pairs, IReadOnlyList<int> unpaired,
                             IReadOnlyList<int> preferenceOverridden)
        {
            Pairs = pairs;
            Unpaired = unpaired;
            PreferenceOverridden = preferenceOverridden;
        }

        public IReadOnlyList<Pair> Pairs { get; }
        public IReadOnlyList<int> Unpaired { get; }
        public IReadOnlyList<int> PreferenceOverridden { get; }

        /// <summary>
        /// Each list is capped at 64 entries. Pairs flatten to carrier, rider, carrier, rider, so
        /// 64 pairs give 128 ints, which is the most Decode accepts.
        /// </summary>
        public object[] Encode() => new object[]
        {
            Pairs.Take(64).SelectMany(p => new[] { p.Carrier, p.Rider }).ToArray(),
            Unpaired.Take(64).ToArray(),
            PreferenceOverridden.Take(64).ToArray()
        };

        public static PairingResult Decode(object value)
        {
            if (!(value is object[] a) || a.Length != 3 ||
                !(a[0] is int[] p) || !(a[1] is int[] u) || !(a[2] is int[] o) ||
                p.Length > 128 ||
                u.Length > 64 || o.Length > 64)
            {
                return null;
            }

            var pairs = new List<Pair>();
            // Ints are read two at a time, so an odd trailing one is dropped: five ints give two
            // pairs.
            for (int i = 0; i + 1 < p.Length; i += 2) pairs.Add(new Pair(p[i], p[i + 1]));

            return new PairingResult(PairingRules.Distinct(pairs), u, o);
        }
    }
}
