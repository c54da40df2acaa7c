using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterCoop.Core
{
    /// <summary>
    /// Who pairs with whom, apart from Unity and Photon. The wishes are matched by
    /// <see cref="LatePairingRules"/>, with every candidate counted awake.
    /// </summary>
    internal static class PairingRules
    {
        /// <summary>How many draws a reshuffle makes at most to find new partners.</summary>
        private const int Draws = 8;

        /// <summary>
        /// The pairs in order, without a pair that names one actor twice or an actor an earlier
        /// pair holds. The pairs kept are the same objects.
        /// </summary>
        public static List<Pair> Distinct(IEnumerable<Pair> pairs)
        {
            HashSet<int> used = new HashSet<int>();
            List<Pair> kept = new List<Pair>();
            foreach (Pair pair in pairs)
            {
                if (pair.Carrier == pair.Rider || used.Contains(pair.Carrier) || used.Contains(pair.Rider)) continue;
                used.Add(pair.Carrier);
                used.Add(pair.Rider);
                kept.Add(pair);
            }
            return kept;
        }

        /// <summary>Pairs the candidates by their wishes, in an order drawn from <paramref name="random"/>;
        /// an odd one out stays unpaired.</summary>
        public static PairingResult Form(IReadOnlyList<PairCandidate> candidates, Random random) =>
            FormInOrder(Once(candidates).OrderBy(_ => random.Next()).ToList(), random);

        /// <summary>Keeps the plan's pairs whose two members are both candidates, as planned, and forms
        /// the rest.</summary>
        public static PairingResult FormWithPlan(IReadOnlyList<PairCandidate> candidates, IReadOnlyList<Pair> plan,
            Random random)
        {
            List<Pair> kept = Distinct(plan).Where(p => candidates.Any(c => c.Actor == p.Carrier)
                && candidates.Any(c => c.Actor == p.Rider)).ToList();
            PairingResult rest = Form(candidates.Where(c => !kept.Any(p => p.Contains(c.Actor))).ToList(), random);
            // A planned role against a firm wish counts as overridden, as in LatePairingRules.Form.
            IEnumerable<int> overridden = Once(candidates).Where(c => kept.Any(p =>
                    p.Carrier == c.Actor && c.Preference == RolePreference.Rider
                    || p.Rider == c.Actor && c.Preference == RolePreference.Carrier))
                .Select(c => c.Actor);
            return new PairingResult(kept.Concat(rest.Pairs).ToList(), rest.Unpaired,
                overridden.Concat(rest.PreferenceOverridden).ToList());
        }

        /// <summary>A plan names only players here, each at most once, and pairs nobody with
        /// themselves. An empty plan is a plan.</summary>
        public static bool IsPlan(IReadOnlyList<Pair> plan, IEnumerable<int> players)
        {
            List<int> here = players.ToList();
            return Distinct(plan).Count == plan.Count && plan.All(p => here.Contains(p.Carrier) && here.Contains(p.Rider));
        }

        /// <summary>
        /// A fresh pairing. Those unpaired last time are met first, so they are the likelier to be
        /// seated, and of a few draws the one that puts the fewest former partners together wins.
        /// </summary>
        public static PairingResult Reshuffle(IReadOnlyList<PairCandidate> candidates, Random random,
            IReadOnlyList<Pair> before, IReadOnlyList<int> unpairedBefore)
        {
            PairingResult best = null;
            int fewest = int.MaxValue;
            for (int draw = 0; draw < Draws && fewest > 0; draw++)
            {
                PairingResult drawn = FormInOrder(Once(candidates)
                    .OrderBy(c => unpairedBefore.Contains(c.Actor) ? 0 : 1).ThenBy(_ => random.Next()).ToList(), random);
                // Former partners count in either role.
                int again = drawn.Pairs.Count(p => before.Any(b => b.Contains(p.Carrier) && b.Contains(p.Rider)));
                if (again < fewest)
                {
                    best = drawn;
                    fewest = again;
                }
            }
            return best;
        }

        /// <summary>
        /// Drops the pairs with a member who is not <paramref name="present"/>; their partners become
        /// unpaired and the absent leave the unpaired. The other pairs keep their objects.
        /// </summary>
        /// <returns><c>false</c> when nobody absent is listed, and nothing is dropped.</returns>
        public static bool TryDissolveAbsent(PairingResult current, Func<int, bool> present, out PairingResult reconciled)
        {
            List<Pair> kept = current.Pairs.Where(p => present(p.Carrier) && present(p.Rider)).ToList();
            reconciled = current;
            if (kept.Count == current.Pairs.Count && current.Unpaired.All(present)) return false;

            List<int> unpaired = current.Unpaired
                .Concat(current.Pairs.Except(kept).SelectMany(p => new[] { p.Carrier, p.Rider }))
                .Where(present).Distinct().ToList();
            // Only members of a pair still standing can have had their wish overridden.
            reconciled = new PairingResult(kept, unpaired,
                current.PreferenceOverridden.Where(a => kept.Any(p => p.Contains(a))).ToList());
            return true;
        }

        /// <summary>The pairs of <paramref name="after"/> that are a pair of <paramref name="before"/>
        /// with carrier and rider swapped.</summary>
        public static IReadOnlyList<(Pair Before, Pair After)> TurnedRound(IReadOnlyList<Pair> before,
            IReadOnlyList<Pair> after) =>
            (from a in after
             from b in before
             where a.Carrier == b.Rider && a.Rider == b.Carrier && a.Carrier != a.Rider
             select (b, a)).ToList();

        /// <summary>
        /// The pairing <paramref name="wanted"/> in place of <paramref name="before"/>, with every
        /// player outside it unpaired; <c>null</c> when it cannot be arranged.
        /// </summary>
        public static PairingResult Arrange(PairingResult before, IReadOnlyList<Pair> wanted, IEnumerable<int> players,
            Func<int, bool> eligible, Func<int, bool> alive, Func<int, bool> walking)
        {
            if (Distinct(wanted).Count != wanted.Count) return null;
            // A wanted pair already in place keeps its object and asks nothing more.
            List<Pair> pairs = wanted.Select(w => before.Pairs.FirstOrDefault(p => p.Carrier == w.Carrier && p.Rider == w.Rider) ?? w)
                .ToList();
            List<Pair> changed = pairs.Where(p => !before.Pairs.Contains(p)).ToList();
            // Pairs with a dead member stay as they are, as in a shuffle. A changed pair needs two
            // eligible, living members and a walking carrier, since an awake member carries a
            // sleeping one, as in a late pairing.
            if (before.Pairs.Any(p => (!alive(p.Carrier) || !alive(p.Rider)) && !pairs.Contains(p))
                || changed.Any(p => !eligible(p.Carrier) || !eligible(p.Rider) || !alive(p.Carrier) || !alive(p.Rider)
                    || !walking(p.Carrier)))
            {
                return null;
            }

            // Members of changed pairs, and those left unpaired, no longer count as overridden.
            return new PairingResult(pairs, players.Where(a => !pairs.Any(p => p.Contains(a))).ToList(),
                before.PreferenceOverridden.Where(a => pairs.Except(changed).Any(p => p.Contains(a))).ToList());
        }

        /// <summary>
        /// FormAll orders by actor, so each candidate goes in under its place in
        /// <paramref name="order"/>; the wishes are then met in that order, and the places turned
        /// back into actors.
        /// </summary>
        private static PairingResult FormInOrder(List<PairCandidate> order, Random random)
        {
            IReadOnlyList<LatePairing> formed = LatePairingRules.FormAll(
                order.Select((c, place) => new LateCandidate(place, c.Preference, true, 0f)).ToList(), random);
            List<Pair> pairs = formed.Select(f => new Pair(order[f.Pair.Carrier].Actor, order[f.Pair.Rider].Actor)).ToList();
            return new PairingResult(pairs,
                order.Select(c => c.Actor).Where(a => !pairs.Any(p => p.Contains(a))).ToList(),
                formed.SelectMany(f => f.PreferenceOverridden).Select(place => order[place].Actor).ToList());
        }

        /// <summary>Each actor's first entry.</summary>
        private static IEnumerable<PairCandidate> Once(IReadOnlyList<PairCandidate> candidates) =>
            candidates.GroupBy(c => c.Actor).Select(g => g.First());
    }

    /// <summary>Which players hold the pairing seats.</summary>
    internal static class PairSeats
    {
        /// <summary>The lowest actor numbers, the earliest to join, up to <paramref name="limit"/>, so
        /// every machine seats the same players.</summary>
        public static HashSet<int> Seated(IReadOnlyList<int> actors, int limit) =>
            new HashSet<int>(actors.Distinct().OrderBy(a => a).Take(limit));
    }
}
