/*
 * Assigns each new carrier a former carrier's backpack, then turns that assignment into inventory
 * moves. Sources matches the before and after pair lists, and InventoryMoves consumes its result.
 */
using System.Collections.Generic;
using System.Linq;

namespace BetterCoop.Core;

/// <summary>Matches next-selection piggyback carriers to the reusable backpacks they leave.</summary>
internal static class BodyHandover
{
    public static IReadOnlyDictionary<int, int> Sources(IReadOnlyList<Pair> before, IReadOnlyList<Pair> after)
    {
        // Score 2 when the former pair contains the new carrier and 1 when it contains the new
        // rider. The greedy pass below then hands out the best-scoring matches first, with ties
        // broken by carrier id.
        var matches = from next in after
                      from former in before
                      let score = (former.Contains(next.Carrier) ? 2 : 0) + (former.Contains(next.Rider) ? 1 : 0)
                      where score > 0
                      orderby score descending, next.Carrier, former.Carrier
                      select (next.Carrier, former.Carrier);
        var sources = new Dictionary<int, int>();
        var taken = new HashSet<int>();
        foreach (var (carrier, former) in matches)
            if (!sources.ContainsKey(carrier) && taken.Add(former))
                sources[carrier] = former;
        // Carriers left unmatched take the unclaimed former backpacks in their original order,
        // until none remain.
        var freeBackpacks = new Queue<int>(before.Select(pair => pair.Carrier).Where(c => !taken.Contains(c)));
        foreach (var next in after.Where(p => !sources.ContainsKey(p.Carrier)))
        {
            if (freeBackpacks.Count == 0) break;
            sources[next.Carrier] = freeBackpacks.Dequeue();
        }
        return sources;
    }

    public static IReadOnlyDictionary<int, int> InventoryMoves(IReadOnlyDictionary<int, int> sources)
    {
        var receives = sources.Where(s => s.Key != s.Value).ToDictionary(s => s.Key, s => s.Value);
        var releaseTo = receives.ToDictionary(r => r.Value, r => r.Key);
        var chained = new Dictionary<int, int>(receives);
        // Self-matches are dropped. A former carrier that receives nothing follows the release
        // chain to its end; for example, {B:A, C:B} gains A:C.
        foreach (var release in releaseTo.Keys.Where(r => !receives.ContainsKey(r)).ToList())
        {
            var target = releaseTo[release];
            while (releaseTo.TryGetValue(target, out var next)) target = next;
            chained[release] = target;
        }
        return chained;
    }
}
