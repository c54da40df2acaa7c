using System.Collections.Generic;
using System.Linq;

namespace BetterCoop.Core
{
    /// <summary>What a pending change means for this client; Changes is the generic wording.</summary>
    internal enum PairChangeForMe
    {
        Changes,
        Gains,
        Loses,
        Swaps,
        Mixed,
    }

    /// <summary>
    /// What a pairing change means for this client: who the partner will be, whether they carry,
    /// and how that differs from now.
    /// </summary>
    internal static class PairLetterPlan
    {
        public static PairChangeForMe ChangeFor(int? partner, bool? carried, int? next, bool? carries, bool known)
        {
            // With the outcome unknown, anyone with a partner is told it changes.
            if (!known)
            {
                return partner.HasValue ? PairChangeForMe.Changes : PairChangeForMe.Mixed;
            }
            if (!next.HasValue)
            {
                return partner.HasValue ? PairChangeForMe.Loses : PairChangeForMe.Mixed;
            }
            if (!partner.HasValue) return PairChangeForMe.Gains;
            // Swaps needs the same partner and both roles known and different; everything else
            // with a partner, same role included, is Changes.
            if (partner == next && carries.HasValue && carried.HasValue && carries != carried)
            {
                return PairChangeForMe.Swaps;
            }
            return PairChangeForMe.Changes;
        }

        /// <summary>The partner and role this client will have after the operation; <c>null</c> where unknown.</summary>
        public static (int? partner, bool? carries) Preview(OperationKind kind, int me, int swapCarrier, int swapRider,
            IReadOnlyList<Pair> pairs)
        {
            switch (kind)
            {
                case OperationKind.RoleSwap:
                    if (me == swapCarrier) return (swapRider, false);
                    if (me == swapRider) return (swapCarrier, true);
                    // Anyone outside the swapped pair falls through to unknown.
                    break;
                case OperationKind.LatePairing:
                    Pair mine = pairs?.FirstOrDefault(p => p.Contains(me));
                    // A late pairing does not say who carries, so the role stays null.
                    return (mine?.PartnerOf(me), null);
                case OperationKind.PairAssignment:
                    if (pairs != null)
                    {
                        foreach (Pair pair in pairs)
                        {
                            if (pair.Contains(me)) return (pair.PartnerOf(me), pair.Carrier == me);
                        }
                        // Pairs known but not listing this client means no partner and not
                        // carrying, not unknown.
                        return (null, false);
                    }
                    break;
            }
            return (null, null);
        }
    }
}
