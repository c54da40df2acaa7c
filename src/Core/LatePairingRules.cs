using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterCoop.Core
{
    /// <summary>A joined client, by actor, with how it wants to pair.</summary>
    internal sealed class LateCandidate
    {
        public LateCandidate(int actor, RolePreference preference, bool awake, float height)
        {
            Actor = actor;
            Preference = preference;
            Awake = awake;
            Height = height;
        }

        public int Actor { get; }
        public RolePreference Preference { get; }

        /// <summary>Whether the client is awake; a pair needs at least one awake member.</summary>
        public bool Awake { get; }
        public float Height { get; }
    }

    /// <summary>A formed pair, by actor, with who moves and whose wish was not met.</summary>
    internal sealed class LatePairing
    {
        public LatePairing(Pair pair, bool carrierMovesToRider, IReadOnlyList<int> preferenceOverridden)
        {
            Pair = pair;
            CarrierMovesToRider = carrierMovesToRider;
            PreferenceOverridden = preferenceOverridden;
        }

        public Pair Pair { get; }

        /// <summary><c>true</c> when the rider is awake and the taller one.</summary>
        public bool CarrierMovesToRider { get; }

        /// <summary>Players given the role other than the one they asked for.</summary>
        public IReadOnlyList<int> PreferenceOverridden { get; }
    }

    /// <summary>
    /// Pair-making for latecomers, apart from Unity. Former pairs are kept first, each sleeping candidate is
    /// joined with an awake one, and the rest are matched by their wishes.
    /// </summary>
    internal static class LatePairingRules
    {
        public static IReadOnlyList<LatePairing> FormAll(IReadOnlyList<LateCandidate> candidates, Random random,
            IReadOnlyList<Pair> former = null)
        {
            // Duplicate actors keep their first entry. Sorting by actor makes the result depend
            // only on the set and the random draws.
            List<LateCandidate> left = candidates.GroupBy(c => c.Actor).Select(g => g.First()).OrderBy(c => c.Actor).ToList();
            List<LatePairing> formed = new List<LatePairing>();
            bool Take(LateCandidate first, LateCandidate second)
            {
                LatePairing pairing = Form(first, second, random, former);
                if (pairing == null) return false;
                formed.Add(pairing);
                left.Remove(first);
                left.Remove(second);
                return true;
            }
            // Only awake candidates are matched by wish, so Take never fails inside Match.
            List<LateCandidate> Wishing(RolePreference preference) =>
                left.Where(c => c.Awake && c.Preference == preference).ToList();
            // Heads of the two lists are paired. When both arguments are one list, as with
            // awakeLeft, the head would meet itself, so the second head is used. Removing from
            // both lists covers that shared case.
            void Match(List<LateCandidate> ones, List<LateCandidate> others)
            {
                while (ones.Count > 0 && others.Count > 0)
                {
                    LateCandidate first = ones[0];
                    LateCandidate second = others[0];
                    if (ReferenceEquals(first, second))
                    {
                        if (ones.Count < 2) break;
                        second = ones[1];
                    }
                    if (!Take(first, second)) break;
                    ones.Remove(first);
                    ones.Remove(second);
                    others.Remove(first);
                    others.Remove(second);
                }
            }
            // Former pairs go first, and only when both members are here and at least one is
            // awake.
            foreach (Pair pair in former ?? System.Array.Empty<Pair>())
            {
                LateCandidate carrier = left.FirstOrDefault(c => c.Actor == pair.Carrier);
                LateCandidate rider = left.FirstOrDefault(c => c.Actor == pair.Rider);
                if (carrier != null && rider != null && (carrier.Awake || rider.Awake)) Take(carrier, rider);
            }
            // Each sleeper takes the lowest-numbered awake candidate left. Sleepers are never
            // paired together, and with no awake one left a sleeper stays unpaired.
            foreach (LateCandidate waiting in left.Where(c => !c.Awake).ToList())
            {
                LateCandidate awake = left.FirstOrDefault(c => c.Awake);
                if (awake != null) Take(waiting, awake);
            }
            // Opposite wishes first, then each firm wish with an open one. Last, any awake
            // candidates left pair whatever they wished, so Carrier–Carrier and Random–Random end
            // up here. An odd one out stays unpaired.
            Match(Wishing(RolePreference.Carrier), Wishing(RolePreference.Rider));
            Match(Wishing(RolePreference.Carrier), Wishing(RolePreference.Random));
            Match(Wishing(RolePreference.Random), Wishing(RolePreference.Rider));
            List<LateCandidate> awakeLeft = left.Where(c => c.Awake).ToList();
            Match(awakeLeft, awakeLeft);
            return formed;
        }

        /// <summary>Forms an announced pair again, keeping its carrier; <c>null</c> when either member is
        /// missing or the pair names one actor twice.</summary>
        public static LatePairing Confirm(Pair announced, IReadOnlyList<LateCandidate> candidates)
        {
            LateCandidate first = candidates.FirstOrDefault(c => c.Actor == announced.Carrier);
            LateCandidate second = candidates.FirstOrDefault(c => c.Actor == announced.Rider);
            // The seeded Random is never drawn from: the announced pair is passed as former, so
            // either an awake member carries a sleeper or the former carrier is kept.
            return first == null || second == null || announced.Carrier == announced.Rider
                ? null : Form(first, second, new System.Random(0), new[] { new Pair(announced.Carrier, announced.Rider) });
        }

        /// <summary>Pairs two candidates; <c>null</c> when neither is awake. An awake member carries a
        /// sleeping one, then a former pair keeps its carrier, then wishes decide, then chance.</summary>
        /// <param name="former">Earlier pairs; one the two already formed keeps its carrier.</param>
        public static LatePairing Form(LateCandidate first, LateCandidate second, Random random,
            IReadOnlyList<Pair> former = null)
        {
            // A former pair matches the two in either order.
            Pair earlier = (former ?? Array.Empty<Pair>()).FirstOrDefault(p => p.Contains(first.Actor) && p.Contains(second.Actor));
            if (!first.Awake && !second.Awake) return null;
            // Order of precedence: awake over asleep, then the former carrier, then the stronger
            // carrier wish (Carrier 1, Random 0, Rider -1), then a coin flip.
            bool firstCarries = first.Awake != second.Awake ? first.Awake : earlier != null ? earlier.Carrier == first.Actor
                : CarrierWish(first) != CarrierWish(second) ? CarrierWish(first) > CarrierWish(second)
                : random.Next(2) == 0;
            LateCandidate carrier = firstCarries ? first : second;
            LateCandidate rider = firstCarries ? second : first;
            List<int> overridden = new List<int>();
            // Only firm wishes can be overridden; a Random wish never appears here.
            if (carrier.Preference == RolePreference.Rider) overridden.Add(carrier.Actor);
            if (rider.Preference == RolePreference.Carrier) overridden.Add(rider.Actor);
            // Only an awake rider who is strictly taller makes the carrier move; equal heights do
            // not.
            bool carrierMoves = rider.Awake && rider.Height > carrier.Height;
            return new LatePairing(new Pair(carrier.Actor, rider.Actor), carrierMoves, overridden);
        }

        private static int CarrierWish(LateCandidate candidate)
        {
            switch (candidate.Preference)
            {
                case RolePreference.Carrier: return 1;
                case RolePreference.Rider: return -1;
                default: return 0;
            }
        }
    }
}
