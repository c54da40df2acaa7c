using System.Linq;

namespace BetterCoop.Core;

// The pairing for the whole room, carried as an operation id and a flat list of
// carrier and rider actor numbers.
static class Arrangement
{
    /// <summary>
    /// For example, id 7 with pairs (1,2) and (3,4) encodes as [7, {1,2,3,4}].
    /// </summary>
    public static object[] Encode(int id, System.Collections.Generic.IReadOnlyList<Pair> pairs) =>
        new object[] { id, pairs.SelectMany(p => new[] { p.Carrier, p.Rider }).ToArray() };

    // 0 when the value carries no id.
    public static int IdOf(object value)
    {
        // Any value that does not have the shape gives 0.
        return value is object[] data && data.Length == 2 && data[0] is int id ? id : 0;
    }

    public static System.Collections.Generic.IReadOnlyList<Pair> Decode(object value, int id)
    {
        if (value is not object[] data || data.Length != 2) return null;
        // A value carrying a different id than the one asked for gives null.
        if (data[0] is not int carriedId || carriedId != id) return null;
        if (data[1] is not int[] flat) return null;
        if (flat.Length % 2 != 0) return null;
        // At most 128 actor numbers, that is 64 pairs. The actor numbers themselves are not
        // checked.
        if (flat.Length > 128) return null;
        var pairs = new System.Collections.Generic.List<Pair>();
        for (int i = 0; i < flat.Length; i += 2) pairs.Add(new Pair(flat[i], flat[i + 1]));
        return pairs;
    }
}

// Whether a player's body has settled: the same body number reported for the
// actor for SettleSeconds on end. A new or changed number starts the clock again.
sealed class ArrivalClock
{
    public const float SettleSeconds = 5f;

    // The body last reported for each actor and when it was first seen with it.
    readonly System.Collections.Generic.Dictionary<int, (int Body, float At)> seen = new();

    public bool Settled(int actor, int body, float now)
    {
        // A first report or a changed body records now and is not settled yet.
        if (!seen.TryGetValue(actor, out var previous) || previous.Body != body)
        {
            seen[actor] = (body, now);
            return false;
        }

        // A body first seen at 10.0 counts as settled from 15.0 on.
        return now - previous.At >= SettleSeconds;
    }

    public void Clear() => seen.Clear();
}
