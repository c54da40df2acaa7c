/*
 * Accumulates per-racer carrying, riding, climbing and rescuing time from repeated samples, plus
 * seconds per carrier/rider pair in each segment. Each Count call adds one sample interval.
 * Ranked, Segments and Badges read the totals. Encode flattens everything into eleven parallel
 * arrays, and Decode rebuilds a record from them, returning null on any malformed input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterCoop.Core;
internal enum MeritBadgeKind
{
    /// <summary>
    /// Awarded to the scout with the most Carried seconds.
    /// </summary>
    SteadyBack,
    ComfyPassenger,
    RescueRanger,
    BestBuddies,
}


/// <summary>Accumulates the physical stats racers produce just by moving.</summary>
internal sealed class CarryRecord
{
    /// <summary>
    /// A single-sample rise above this height is not counted as climbing, because it is treated as
    /// a jump rather than real progress.
    /// </summary>
    public const double MaxClimbPerSample = 10;

    private readonly List<Scout> scouts = new();
    private readonly List<Stretch> stretches = new();
    /// <summary>
    /// Last height per carrier/rider pair, used as the baseline for measuring climb. It is not
    /// encoded, so a decoded record starts with no baselines.
    /// </summary>
    private readonly Dictionary<(string Carrier, string Rider), double> heights = new();

    public IReadOnlyList<Scout> Scouts => scouts;
    public IReadOnlyList<Stretch> Stretches => stretches;
    public bool IsEmpty => scouts.Count == 0;

    public void Count(IEnumerable<PairSample> pairs, double seconds, int segment, string title)
        => Count(pairs, Array.Empty<(string Id, string Name)>(), seconds, segment, title);

    public void Count(IEnumerable<PairSample> pairs, IEnumerable<(string Id, string Name)> rescuers,
        double seconds, int segment, string title)
    {
        // Rescuers are deduplicated so that a repeated entry does not add the same interval twice.
        foreach (var (rescuerId, rescuerName) in rescuers.Distinct())
            ScoutOf(rescuerId, rescuerName).Rescuing += seconds;
        var sampled = new HashSet<(string, string)>();
        foreach (var pair in pairs)
        {
            var key = (pair.CarrierId, pair.RiderId);
            var carrier = ScoutOf(pair.CarrierId, pair.CarrierName);
            var rider = ScoutOf(pair.RiderId, pair.RiderName);
            // A dead pair counts no time, and dropping its baseline stops a later revival from
            // counting the height difference as a climb.
            if (!pair.Alive) { heights.Remove(key); continue; }
            sampled.Add(key);
            carrier.Carried += seconds;
            rider.Ridden += seconds;
            if (heights.TryGetValue(key, out var previous))
            {
                var climbed = pair.Height - previous;
                // With a baseline of 100, a sample at 104 adds 4, while a sample at 115 adds
                // nothing. Either way the new height becomes the baseline.
                if (climbed > 0 && climbed <= MaxClimbPerSample && !pair.PassedOut) carrier.Climbed += climbed;
            }
            heights[key] = pair.Height;
            StretchOf(segment, title, pair.CarrierId, pair.RiderId).Seconds += seconds;
        }
        // Pairs missing from this sample lose their baseline, so a gap in sampling never shows up
        // as a single large climb.
        foreach (var key in heights.Keys.Where(k => !sampled.Contains(k)).ToList()) heights.Remove(key);
    }

    /// <summary>
    /// Registers a racer who may have no stats yet, or renames one.
    /// </summary>
    public void Name(string id, string name) => ScoutOf(id, name);

    private Scout ScoutOf(string id, string name)
    {
        var scout = scouts.FirstOrDefault(s => s.Id == id);
        // Lookup is a linear scan by id. An empty name never overwrites a known one.
        if (scout == null) scouts.Add(scout = new Scout(id, name));
        else if (name.Length > 0) scout.Name = name;
        return scout;
    }

    private Stretch StretchOf(int segment, string title, string carrier, string rider)
    {
        var stretch = stretches.FirstOrDefault(s => s.Segment == segment && s.Carrier == carrier && s.Rider == rider);
        if (stretch == null) stretches.Add(stretch = new Stretch(segment, title, carrier, rider));
        return stretch;
    }

    public Scout Find(string id) => scouts.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// Most carried first, then most ridden, then by name in ordinal order.
    /// </summary>
    public IReadOnlyList<Scout> Ranked() => scouts
        .OrderByDescending(s => s.Carried).ThenByDescending(s => s.Ridden).ThenBy(s => s.Name, StringComparer.Ordinal).ToList();

    public IReadOnlyList<(int Segment, string Title, IReadOnlyList<Stretch> Stretches)> Segments() => stretches
        .GroupBy(s => s.Segment).OrderBy(g => g.Key)
        .Select(g => (g.Key, g.First().Title, (IReadOnlyList<Stretch>)g.OrderByDescending(s => s.Seconds).ToList())).ToList();

    public IReadOnlyList<MeritBadge> Badges()
    {
        var badges = new List<MeritBadge>();
        // Awards the top scout only if the score reaches the given minimum. Because
        // OrderByDescending is stable, ties go to the scout added earliest.
        void Best(MeritBadgeKind kind, Func<Scout, double> score, double least)
        {
            var winner = scouts.OrderByDescending(score).FirstOrDefault();
            if (winner != null && score(winner) >= least) badges.Add(new MeritBadge(kind, new[] { winner.Id }, score(winner)));
        }
        Best(MeritBadgeKind.SteadyBack, s => s.Carried, 1);
        Best(MeritBadgeKind.ComfyPassenger, s => s.Ridden, 1);
        Best(MeritBadgeKind.RescueRanger, s => s.Rescuing, 1);
        // Both carrying directions between two racers count toward one total. With no stretches,
        // the default tuple has 0 seconds and no badge is added.
        var pair = stretches.GroupBy(s => string.CompareOrdinal(s.Carrier, s.Rider) < 0 ? (s.Carrier, s.Rider) : (s.Rider, s.Carrier))
            .Select(g => (g.Key, Seconds: g.Sum(s => s.Seconds))).OrderByDescending(g => g.Seconds).FirstOrDefault();
        if (pair.Seconds >= 1) badges.Add(new MeritBadge(MeritBadgeKind.BestBuddies, new[] { pair.Key.Item1, pair.Key.Item2 }, pair.Seconds));
        return badges;
    }

    public object[] Encode()
    {
        // Above 64 scouts, the 64 with the largest total of carried, ridden and rescuing seconds
        // are kept, with ties going to the earlier scout. Insertion order is then restored.
        var encodedScouts = scouts.Count <= 64 ? scouts
            : scouts.Select((scout, order) => (scout, order)).OrderByDescending(s => s.scout.Carried + s.scout.Ridden + s.scout.Rescuing)
                .ThenBy(s => s.order).Take(64).OrderBy(s => s.order).Select(s => s.scout).ToList();
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < encodedScouts.Count; i++) index[encodedScouts[i].Id] = i;
        // Stretches involving a dropped scout are removed, because their carrier and rider are
        // encoded as indexes into the kept scouts.
        var keptStretches = stretches.Select((stretch, order) => (stretch, order))
            .Where(s => index.ContainsKey(s.stretch.Carrier) && index.ContainsKey(s.stretch.Rider)).ToList();
        // Above 2048 stretches, the longest are kept and their original order is restored.
        if (keptStretches.Count > 2048)
            keptStretches = keptStretches.OrderByDescending(s => s.stretch.Seconds).ThenBy(s => s.order)
                .Take(2048).OrderBy(s => s.order).ToList();
        var encodedStretches = keptStretches.Select(s => s.stretch).ToList();
        return new object[]
        {
            encodedScouts.Select(s => s.Id).ToArray(), encodedScouts.Select(s => s.Name).ToArray(),
            encodedScouts.Select(s => s.Carried).ToArray(), encodedScouts.Select(s => s.Ridden).ToArray(),
            encodedScouts.Select(s => s.Climbed).ToArray(), encodedScouts.Select(s => s.Rescuing).ToArray(),
            encodedStretches.Select(s => s.Segment).ToArray(), encodedStretches.Select(s => s.Title).ToArray(),
            encodedStretches.Select(s => index[s.Carrier]).ToArray(), encodedStretches.Select(s => index[s.Rider]).ToArray(),
            encodedStretches.Select(s => s.Seconds).ToArray()
        };
    }

    public static CarryRecord Decode(object value)
    {
        // Decode accepts only the exact shape Encode produces: eleven typed arrays whose lengths
        // match within the scout group and within the stretch group, with at most 64 scouts and
        // 2048 stretches.
        if (value is not object[] f || f.Length != 11 || f[0] is not string[] ids || f[1] is not string[] names
            || f[2] is not double[] carried || f[3] is not double[] ridden || f[4] is not double[] climbed || f[5] is not double[] rescuing
            || f[6] is not int[] segments || f[7] is not string[] titles || f[8] is not int[] carriers || f[9] is not int[] riders
            || f[10] is not double[] stretchSeconds || names.Length != ids.Length || carried.Length != ids.Length
            || ridden.Length != ids.Length || climbed.Length != ids.Length || rescuing.Length != ids.Length
            || titles.Length != segments.Length || carriers.Length != segments.Length || riders.Length != segments.Length
            || stretchSeconds.Length != segments.Length || ids.Length > 64 || segments.Length > 2048) return null;
        var record = new CarryRecord();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < ids.Length; i++)
        {
            // Each id must pass WireLimits.IsId and must not repeat.
            if (!WireLimits.IsId(ids[i]) || !seen.Add(ids[i])) return null;
            record.scouts.Add(new Scout(ids[i], WireLimits.Name(names[i], ids[i])) { Carried = Amount(carried[i]), Ridden = Amount(ridden[i]), Climbed = Amount(climbed[i]), Rescuing = Amount(rescuing[i]) });
        }
        for (var i = 0; i < segments.Length; i++)
        {
            // Each stretch needs in-range carrier and rider indexes that differ, a segment between
            // 0 and 255, and a title that passes WireLimits.IsId.
            if (carriers[i] < 0 || carriers[i] >= ids.Length || riders[i] < 0 || riders[i] >= ids.Length
                || carriers[i] == riders[i] || segments[i] is < 0 or > byte.MaxValue || !WireLimits.IsId(titles[i])) return null;
            record.stretches.Add(new Stretch(segments[i], titles[i], ids[carriers[i]], ids[riders[i]]) { Seconds = Amount(stretchSeconds[i]) });
        }
        return record;
    }

    /// <summary>
    /// NaN becomes 0, and other values are clamped to the range 0 to 86400. Positive infinity
    /// therefore becomes 86400 and negative infinity becomes 0.
    /// </summary>
    private static double Amount(double value) => double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(value, 86400));

    /// <summary>
    /// Running totals for one racer, all in seconds except Climbed, which is in height units.
    /// </summary>
    internal sealed class Scout
    {
        public Scout(string id, string name) { Id = id; Name = name; }

        public string Id { get; }
        public string Name { get; set; }
        public double Carried { get; set; }
        public double Ridden { get; set; }
        public double Climbed { get; set; }
        public double Rescuing { get; set; }
    }

    /// <summary>
    /// Seconds one carrier spent carrying one rider within one segment. The direction matters, so A
    /// carrying B and B carrying A are separate stretches.
    /// </summary>
    internal sealed class Stretch
    {
        public Stretch(int segment, string title, string carrier, string rider)
        {
            Segment = segment;
            Title = title;
            Carrier = carrier;
            Rider = rider;
        }
        public int Segment { get; }
        public string Title { get; }
        public string Carrier { get; }
        public string Rider { get; }
        public double Seconds { get; set; }
    }
}

/// <summary>One observation of a rider/carrier pairing.</summary>
internal readonly struct PairSample
{
    /// <summary>
    /// PassedOut defaults to false, so callers that omit it still count climbing.
    /// </summary>
    public PairSample(string carrierId, string carrierName, string riderId, string riderName,
        bool alive, double height, bool passedOut = false)
    {
        PassedOut = passedOut;
        CarrierId = carrierId;
        CarrierName = carrierName;
        RiderId = riderId;
        RiderName = riderName;
        Alive = alive;
        Height = height;
    }

    public string CarrierId { get; }
    public string CarrierName { get; }
    public string RiderId { get; }
    public string RiderName { get; }
    public bool Alive { get; }
    public double Height { get; }
    public bool PassedOut { get; }
}

/// <summary>
/// Ids holds one id for single-scout badges and both partners for BestBuddies. Amount is the
/// winning score.
/// </summary>
internal sealed class MeritBadge
{
    public MeritBadge(MeritBadgeKind kind, IReadOnlyList<string> ids, double amount)
    {
        Kind = kind;
        Ids = ids;
        Amount = amount;
    }

    public MeritBadgeKind Kind { get; }
    public IReadOnlyList<string> Ids { get; }
    public double Amount { get; }
}
