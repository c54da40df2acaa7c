using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using BetterCoop.Core;
using BetterCoop.Net;

namespace BetterCoop.Features;

// A character's role in the current pairing; None is 0, so a default reads as unpaired.
internal enum PairRole
{
    None,
    Carrier,
    Rider,
}

// Who is paired with whom on the Island, read from the pairing the room
// publishes.
internal static class PairRoster
{
    // Actors whose scout the game lost, so the scene fallback logs once each.
    private static readonly HashSet<int> LostToGame = new();

    /// <summary>
    /// Set only by Reload.
    /// </summary>
    private static PairingResult? published;

    /// <summary>
    /// Off the Island every lookup reports no Pair, even while a pairing is stored.
    /// </summary>
    public static bool Formed => published is not null && GameHandler.IsOnIsland;
    public static IReadOnlyList<Pair> Pairs => Formed ? published!.Pairs : System.Array.Empty<Pair>();

    public static PairRole RoleOf(Character? character)
    {
        if (!TryGetPair(character, out var pair)) return PairRole.None;
        // Any paired actor who is not the Carrier is the Rider.
        return pair!.Carrier == ActorOf(character!) ? PairRole.Carrier : PairRole.Rider;
    }

    public static bool TryGetPair(Character? character, out Pair? pair)
    {
        pair = null;
        // Bots are never paired.
        if (character == null || character.isBot || !Formed) return false;
        return ByActor.TryGetValue(ActorOf(character), out pair);
    }

    public static bool TryGetPartner(Character? character, out Character? partner)
    {
        partner = null;
        return TryGetPair(character, out var pair) && TryGetCharacter(pair!.PartnerOf(ActorOf(character!)), out partner);
    }

    // PlayerHandler can lose track of a scout the scene still holds; then the
    // scene is searched for the actor's character.
    public static bool TryGetCharacter(int actor, out Character? character)
    {
        // PlayerHandler is tried first; the scene search is the fallback.
        if (PlayerHandler.TryGetCharacter(actor, out character) && character != null) return true;
        foreach (var c in Character.AllCharacters)
        {
            if (c == null || c.isBot || c.photonView == null) continue;
            if (c.photonView.Owner?.ActorNumber != actor) continue;

            // HashSet.Add is true only the first time, so each actor is logged once.
            if (LostToGame.Add(actor))
                Plugin.Verbose($"The game lost the scout of player {actor}; found {c.characterName} in the scene.");
            character = c;
            return true;
        }
        character = null;
        return false;
    }

    public static bool TryGetLocalPair(out Character? carrier, out Character? rider)
    {
        carrier = rider = null;
        return TryGetPair(Character.localCharacter, out var pair) &&
            TryGetCharacter(pair!.Carrier, out carrier) &&
            TryGetCharacter(pair.Rider, out rider);
    }

    /// <summary>
    /// Requires a photonView with an Owner.
    /// </summary>
    public static int ActorOf(Character character) => character.photonView.Owner.ActorNumber;

    public static PairingResult? Read()
    {
        // No published value reads as null.
        if (!RoomProtocol.TryGet("BetterCoop.Pairs", out var raw)) return null;
        return PairingResult.Decode(raw);
    }

    // The leader reads its own pending write first, else the room's value.
    public static PairingResult? ReadLeading() =>
        RoomWrites.TryOwn("BetterCoop.Pairs", out var raw) ? PairingResult.Decode(raw) : Read();

    public static object? Encode(PairingResult? result) => result?.Encode();

    /// <summary>
    /// Returns the previous pairing so the caller can compare it with the new one.
    /// </summary>
    public static PairingResult? Reload()
    {
        var before = published;
        published = Read();
        ByActor.Clear();
        if (published is not null)
        {
            // Each Pair is indexed under both actors; a later Pair naming the same actor
            // overwrites the earlier entry.
            foreach (var pair in published.Pairs) { ByActor[pair.Carrier] = pair; ByActor[pair.Rider] = pair; }
        }
        return before;
    }

    private static readonly Dictionary<int, Pair> ByActor = new();
}

// Active players who run BetterCoop and hold a seat under the limit,
// refreshed at most once per frame.
internal static class Seats
{
    /// <summary>
    /// Frame of the last refresh; the cached seats serve the rest of that frame.
    /// </summary>
    private static int frame = -1;
    private static int pairable;
    private static HashSet<int> seated = new();

    public static bool Has(Photon.Realtime.Player player)
    {
        Refresh();
        return !player.IsInactive && RoomProtocol.Speaks(player) && seated.Contains(player.ActorNumber);
    }

    /// <summary>
    /// More than 64 pairable players; Seated is capped at the same 64.
    /// </summary>
    public static bool Overfull { get { Refresh(); return pairable > 64; } }

    private static void Refresh()
    {
        if (UnityEngine.Time.frameCount == frame) return;
        frame = UnityEngine.Time.frameCount;
        // Outside a room nobody holds a seat.
        var actors = PhotonNetwork.InRoom
            ? PhotonNetwork.PlayerList.Where(p => !p.IsInactive && RoomProtocol.Speaks(p)).Select(p => p.ActorNumber).ToList()
            : new List<int>();
        pairable = actors.Count;
        seated = PairSeats.Seated(actors, 64);
    }
}

// The Pair Plan the master client shares before the Island, and the Pairs a
// Run ended with.
internal static class PairPlans
{
    // Decoded once per distinct array, so repeated reads return the same list.
    private static int[]? readPlanFrom;
    private static IReadOnlyList<Pair> readPlan = System.Array.Empty<Pair>();

    public static IReadOnlyList<Pair> Read()
    {
        // Anything not an int[], or over 128 entries, reads as no plan.
        if (!RoomProtocol.TryGet("BetterCoop.Plan", out var raw) ||
            raw is not int[] plan || plan.Length > 128) return System.Array.Empty<Pair>();
        // Compared by reference, so a new array with equal contents is decoded again.
        if (plan != readPlanFrom)
        {
            var pairs = new List<Pair>();
            // An odd trailing actor is ignored: [3, 7, 5] gives the one Pair (3, 7).
            for (int i = 0; i + 1 < plan.Length; i += 2) pairs.Add(new Pair(plan[i], plan[i + 1]));
            readPlanFrom = plan;
            readPlan = pairs;
        }
        return readPlan;
    }

    public static bool Announce(IReadOnlyList<Pair> plan)
    {
        // Only the master client in a room, before the Island, with a plan valid for the current
        // players.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || GameHandler.IsOnIsland ||
            !PairingRules.IsPlan(plan, PhotonNetwork.PlayerList.Select(p => p.ActorNumber))) return false;
        // Flattened as carrier, rider, carrier, rider, matching Read; an empty plan is written as
        // null, which Read returns as empty.
        object? data = plan.Count == 0 ? null : plan.SelectMany(p => new[] { p.Carrier, p.Rider }).ToArray();
        RoomWrites.Set(new ExitGames.Client.Photon.Hashtable { ["BetterCoop.Plan"] = data });
        Plugin.Verbose("Announced a Pair Plan: " + string.Join(", ", plan.Select(p => $"{p.Carrier}>{p.Rider}")) + ".");
        return true;
    }

    // Kept in a local file, since the room's properties do not outlive the room.
    private static string LastRunFile => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "in.welnolio.bettercoop.last-pairs.txt");

    public static void RememberLastRun(PairingResult ended)
    {
        // Pairs with a player whose user ID is unknown are left out.
        var pairs = ended.Pairs.Select(p => (KnownPlayers.UserIdOf(p.Carrier), KnownPlayers.UserIdOf(p.Rider)))
            .Where(p => p.Item1 is not null && p.Item2 is not null).Select(p => (p.Item1!, p.Item2!)).ToList();
        // With nothing to keep, the existing file is left as it is.
        if (pairs.Count == 0) return;
        try
        {
            System.IO.File.WriteAllText(LastRunFile, LastRunPairs.Encode(pairs));
            Plugin.Verbose($"Kept the {pairs.Count} Pair(s) this Run ended with.");
        }
        catch (System.Exception e) { Guard.Report("PairPlans.RememberLastRun", e); }
    }

    // Mapped onto the players present in the room now.
    public static IReadOnlyList<Pair> LastRun()
    {
        if (!PhotonNetwork.InRoom || !System.IO.File.Exists(LastRunFile)) return System.Array.Empty<Pair>();
        try
        {
            // Each user ID maps to the first active player with it; absent players map to null.
            return LastRunPairs.Map(LastRunPairs.Decode(System.IO.File.ReadAllText(LastRunFile)),
                id => PhotonNetwork.PlayerList.FirstOrDefault(p => !p.IsInactive && KnownPlayers.IdOf(p) == id)?.ActorNumber);
        }
        catch (System.Exception e) { Guard.Report("PairPlans.LastRun", e); return System.Array.Empty<Pair>(); }
    }

    /// <summary>
    /// Only seated players are drawn, with a fresh Random each call.
    /// </summary>
    public static IReadOnlyList<Pair> Draw() => PairingRules.Form(
        PhotonNetwork.PlayerList.Where(Seats.Has)
            .Select(p => new PairCandidate(p.ActorNumber, ModPresence.PairingRoleOf(p))).ToList(),
        new System.Random()).Pairs;
}

// Pairs that parted, as the host keeps them in the room, resolved to the
// players present.
internal static class FormerPairs
{
    // Cached until Forget.
    private static PartedPairs? hostCopy;

    /// <summary>
    /// Decoded on first use; later room changes are not seen until Forget.
    /// </summary>
    public static PartedPairs HostCopy() =>
        hostCopy ??= PartedPairs.Decode(RoomProtocol.Get("BetterCoop.Parted"));

    public static void Forget() => hostCopy = null;

    public static IReadOnlyList<Pair> InRoom() =>
        HostCopy().Resolve(userId => PhotonNetwork.PlayerList.FirstOrDefault(p => !p.IsInactive && KnownPlayers.IdOf(p) == userId)?.ActorNumber);
}
