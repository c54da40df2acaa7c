using System;
using System.Collections.Generic;
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Net;
using BetterCoop.Ui;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace BetterCoop.Features;

// Mid-run pair changes, orchestrated by the host.
//
// The host decides what changes: it re-pairs, swaps, assigns or extends the pairing and announces the
// operation through the room properties. Once the operation's time has come it carries it out and
// publishes the new pairing together with a handover plan. Every machine then shows the countdown,
// puts away what its hiker holds while locked, takes over the carried body's statuses and stamina,
// and the host moves the bodies.
[HarmonyPatch]
[HarmonyWrapSafe]
internal static class PairShuffle
{
    // How long an operation may keep someone locked.
    private const double LockTimeoutSeconds = 5.0;

    // How close a rider has to be to their carrier not to need moving.
    private const float RiderReach = 3f;

    private static readonly OperationQueue Queue = new();
    private static readonly ArrivalClock Arrivals = new();

    // The operation this machine has announced as host, used until the room echoes it back.
    private static Operation published;

    // The new arrangement as the host wrote it, kept so it can be read before its echo arrives.
    private static object[] publishedAssignment;

    // The last operation this machine has carried out as host, and the last handover it has acted on.
    private static int executedId;

    private static int appliedHandoverId;

    // The operation whose countdown is being shown.
    private static int countdownId;

    // The countdown that has been shown last, so the notice is posted once a second and not every frame.
    private static int countdownShown;

    // The operation the local hiker's hands have already been emptied for.
    private static int emptiedHandsId;

    // When the host next looks for hikers outside the pairing.
    private static float nextLatePairingCheck;

    // The operations the other mods have been told have started and finished.
    private static int startedId;
    private static int finishedId;

    // The last handover that was decoded, so it is not decoded again every frame.
    private static object decodedHandoverFrom;
    private static HandoverPlan decodedHandover;

    // The last operation that was decoded off the room's properties, for the same reason.
    private static object decodedOperationFrom;
    private static Operation decodedOperation;

    // The operation whose call-off has been announced on this machine.
    private static int calledOffShown;

    // The shuffle clock this host last set, in server time.
    private static double? hostClock;

    // The operation the room is running: the host's own announcement counts until the room's
    // properties have caught up with it.
    internal static Operation Current
    {
        get
        {
            var fromRoom = RoomOperation();
            // The host's own announcement wins while the room is behind it: either the room holds
            // an older id, or it holds the same id but not yet the finished state. Once the room
            // reports a newer id, or the same id already finished, the room's value is used.
            if (published is not null && (fromRoom is null || published.Id > fromRoom.Id
                || (published.Id == fromRoom.Id && published.Done)))
            {
                return published;
            }

            return fromRoom;
        }
    }

    private static Operation RoomOperation()
    {
        var raw = RoomProtocol.Get("BetterCoop.Operation");
        // The decode is cached on the identity of the raw room value, not on its contents. A new
        // decode happens only when the room hands back a different object.
        if (!ReferenceEquals(raw, decodedOperationFrom))
        {
            decodedOperationFrom = raw;
            decodedOperation = raw is null ? null : Operation.Decode(raw);
        }

        return decodedOperation;
    }

    /// <summary>
    /// This is true when nothing has been announced, or when the room has reached the announced id
    /// with the same done state, or gone past it.
    /// </summary>
    private static bool Echoed => published is null
        || (RoomOperation() is { } reported && (reported.Id > published.Id
            || (reported.Id == published.Id && reported.Done == published.Done)));

    // Whether any operation is running.
    internal static bool Busy => Current is { Done: false };

    // Whether the operation involving `actor` has just been carried out and its handover is still under way.
    internal static bool HandingOver(int actor)
    {
        var operation = Current;
        return operation is { Done: true, CalledOff: false } && operation.Involves(actor)
            && ServerClock.Since(PhotonNetwork.Time, operation.At) < LockTimeoutSeconds;
    }

    // Whether this hiker must stand still right now.
    internal static bool Locked(int actor) => IsLocked(Current, actor, PhotonNetwork.Time);

    // Whether the local hiker is locked right now.
    internal static bool LocalLocked
    {
        get
        {
            var local = Character.localCharacter;
            return local != null && IsLocked(Current, PairRoster.ActorOf(local), PhotonNetwork.Time);
        }
    }

    internal static void OnJoinedRoom()
    {
        published = null;
        publishedAssignment = null;
        executedId = 0;
        Queue.Clear();
        // A joining machine treats everything already in the room as seen. It does not replay an
        // old handover, countdown, call-off notice or other-mod event.
        appliedHandoverId = ReadHandover()?.Id ?? 0;
        countdownId = Current?.Id ?? 0;
        calledOffShown = countdownId;
        emptiedHandsId = countdownId;
        startedId = countdownId;
        finishedId = countdownId;
        hostClock = null;
        RoleSwap.OnJoinedRoom();
    }

    internal static void Tick()
    {
        if (!PhotonNetwork.InRoom) return;

        var operation = Current;
        TellOtherMods(operation);
        ShowCountdown(operation);
        EmptyHandsBeforeRun(operation);
        ApplyHandover();
        RoleSwap.Tick();

        if (PhotonNetwork.IsMasterClient) HostTick(operation);
    }

    // The seconds left on the host's shuffle schedule, or null when the Run Rule is off, the run has no
    // pairing yet, or there is no clock yet.
    internal static double? SecondsToTimedShuffle()
    {
        if (!PhotonNetwork.InRoom || !RunRules.TimedShuffle || !PairRoster.Formed || ReadClock() is not { } start)
        {
            return null;
        }

        // The value is clamped at zero when the shuffle is overdue. For example, with 300 seconds
        // set and 310 already gone, it returns 0.
        return Math.Max(0, RunRules.TimedShuffleSeconds - ServerClock.Since(PhotonNetwork.Time, start));
    }

    // Asks the host's queue for an operation. Returns false on a Client, before the run has a pairing,
    // or when the queue does not start it now.
    internal static bool Request(OperationKind kind, int swapCarrier = -1, int swapRider = -1, IReadOnlyList<Pair> joining = null)
    {
        if (!PhotonNetwork.IsMasterClient || !PairRoster.Formed) return false;

        var operation = Queue.Request(Current, kind, PhotonNetwork.Time, swapCarrier, swapRider, joining);
        if (operation is null) return false;

        Publish(operation);
        return true;
    }

    // What an order for `kind` comes to: started, queued, turned away while busy, or refused.
    internal static OrderOutcome Order(OperationKind kind)
    {
        if (!PhotonNetwork.IsMasterClient || !PairRoster.Formed) return OrderOutcome.Refused;

        if (Request(kind)) return OrderOutcome.Done;
        // Once a request has not started, something left waiting in the queue counts as queued. An
        // empty queue means it was turned away as busy.
        return Queue.Waiting == OperationKind.None ? OrderOutcome.Busy : OrderOutcome.Queued;
    }

    // The Pair Assignment operation, with the exact pairing already decided. The announcement carries
    // the pairing itself.
    internal static bool RequestAssignment(IReadOnlyList<Pair> pairs)
    {
        if (!PhotonNetwork.IsMasterClient || !PairRoster.Formed) return false;

        var operation = Queue.Request(Current, OperationKind.PairAssignment, PhotonNetwork.Time);
        if (operation is null) return false;

        // This is kept locally, so Assign can read the pairing before the room echoes it.
        publishedAssignment = Arrangement.Encode(operation.Id, pairs);
        Publish(operation, new ExitGames.Client.Photon.Hashtable { ["BetterCoop.Assignment"] = publishedAssignment });
        return true;
    }

    // Whether the host could call something off right now.
    internal static bool CanCallOff => PhotonNetwork.IsMasterClient && PairRoster.Formed
        && Operation.CallOff(Current, timedComing: SecondsToTimedShuffle().HasValue,
            now: PhotonNetwork.Time) is not null;

    // Whether `pairs` could be made the run's arrangement.
    internal static bool CanArrange(IReadOnlyList<Pair> pairs)
    {
        if (!PairRoster.Formed) return false;
        var current = PairRoster.ReadLeading();
        return current is not null && Arranged(current, pairs) is not null;
    }

    // Calls off what is running or scheduled, clears the queue and restarts the shuffle clock.
    internal static bool CallOff()
    {
        if (!PhotonNetwork.IsMasterClient || !PairRoster.Formed) return false;

        var operation = Operation.CallOff(Current, timedComing: SecondsToTimedShuffle().HasValue,
            now: PhotonNetwork.Time);
        if (operation is null) return false;

        Queue.Clear();
        published = operation;
        // A call-off restarts the shuffle clock, so the next Timed Shuffle is a full interval
        // away.
        hostClock = PhotonNetwork.Time;

        RoomWrites.Set(new ExitGames.Client.Photon.Hashtable
        {
            ["BetterCoop.Operation"] = operation.Encode(),
            ["BetterCoop.ShuffleClock"] = hostClock,
        });

        Plugin.Verbose($"Called off {operation.Kind} #{operation.Id}.");
        return true;
    }

    private static void Publish(Operation op, ExitGames.Client.Photon.Hashtable with = null)
    {
        published = op;
        var values = with ?? new ExitGames.Client.Photon.Hashtable();
        values["BetterCoop.Operation"] = op.Encode();
        RoomWrites.Set(values);
        Plugin.Verbose($"Announced {op.Kind} #{op.Id} at server time {op.At:F2}.");
    }

    // The Campfire Shuffle: asked for whenever a segment is completed and the Run Rule is on.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(MountainProgressHandler), nameof(MountainProgressHandler.SetSegmentComplete))]
    private static void ShuffleAtCampfire()
    {
        if (PhotonNetwork.IsMasterClient && RunRules.CampfireShuffle) Request(OperationKind.CampfireShuffle);
    }

    // The host's side each frame.
    private static void HostTick(Operation op)
    {
        // Off the island the queue and the schedule are dropped, and an unfinished operation is ended.
        if (!GameHandler.IsOnIsland)
        {
            // The operation is finished rather than left running, so the locks on every machine
            // end.
            Queue.Clear();
            hostClock = null;

            if (op is { Done: false })
            {
                published = op.Finished();
                RoomWrites.Set(new ExitGames.Client.Photon.Hashtable { ["BetterCoop.Operation"] = published.Encode() });
            }

            return;
        }

        var now = PhotonNetwork.Time;
        // Only an operation this machine announced, or whose room value it wrote itself, is
        // cancelled or carried out here.
        var mine = op is not null && (ReferenceEquals(op, published) || RoomWrites.IsOwn("BetterCoop.Operation"));

        // An operation not carried out yet is cancelled when the rule that started it has been turned off.
        if (op is { Done: false } && mine && op.Id > executedId
            && Operation.StartedBy(op.Kind) is { } rule && !RunRules.Is(rule))
        {
            var cancelled = op.Cancelled();
            published = cancelled;
            RoomWrites.Set(new ExitGames.Client.Photon.Hashtable { ["BetterCoop.Operation"] = cancelled.Encode() });
            Plugin.Verbose($"Called off {op.Kind} #{op.Id}: {rule} was turned off.");
            // The one the queue was holding behind it runs on a later frame rather than being
            // dropped, and nothing else runs this frame.
            return;
        }

        // What the queue holds behind a finished or called-off operation is published once the
        // room has that state, so every machine sees the operation end before its successor.
        if (op is { Done: true } && mine && Queue.Waiting != OperationKind.None)
        {
            if (Echoed) Publish(Queue.After(op, now));
            return;
        }

        // The operation runs once its announced server time has come. Requiring its id to be above
        // executedId keeps it from being carried out twice while the room still shows it
        // unfinished.
        if (op is { Done: false } && mine && ServerClock.Since(now, op.At) >= 0 && op.Id > executedId)
        {
            Execute(op);
            // Only one change is written per frame, so the schedule and the late-pairing check
            // wait for the next frame.
            return;
        }

        // The schedule: the clock is started when there is none, and a Timed Shuffle is asked for once it
        // is nearly due - unless a shuffle is already running.
        if (RunRules.TimedShuffle && PairRoster.Formed && !(Busy && op.IsShuffle))
        {
            if (ReadClock() is not { } begun)
            {
                StartClock();
            }
            else if (ServerClock.Since(now, begun) >= RunRules.TimedShuffleSeconds - Operation.CountdownSeconds)
            {
                // This is asked for 3 seconds early: with 300 seconds set, at 297. It is asked
                // again every frame until it starts.
                Request(OperationKind.TimedShuffle);
            }
        }

        // Hikers outside the pairing are looked for at most once a second, and only while nothing else
        // is running.
        if (!Busy && Echoed && UnityEngine.Time.unscaledTime >= nextLatePairingCheck)
        {
            // Unscaled time keeps this once-a-second pace independent of the game's time scale.
            nextLatePairingCheck = UnityEngine.Time.unscaledTime + 1f;
            RequestLatePairing();
        }

        RoleSwap.HostTick();
    }

    // Asks for a Late Pairing if anyone is in the room and outside the pairing.
    private static void RequestLatePairing()
    {
        if (!RunRules.LatePairing || !PairRoster.Formed) return;
        if (PairRoster.ReadLeading() is not { } current) return;

        var formed = LatePairingRules.FormAll(LateCandidates(current), new System.Random(), FormerPairs.InRoom());
        if (formed is null || formed.Count == 0) return;

        Request(OperationKind.LatePairing, joining: formed.Select(f => f.Pair).ToList());
    }

    // Everyone in the running game who has a settled character and is not already in the pairing: the
    // candidates for a Late Pairing.
    private static List<LateCandidate> LateCandidates(PairingResult current)
    {
        var candidates = new List<LateCandidate>();
        foreach (var player in PhotonNetwork.PlayerList)
        {
            if (player.IsInactive || !Seats.Has(player)) continue;
            if (current.Pairs.Any(p => p.Contains(player.ActorNumber))) continue;

            var character = CharacterOf(player.ActorNumber);
            // Both the actor and the character's instance id are passed, so a new character for
            // the same actor is checked on its own.
            if (character is null || !Arrivals.Settled(player.ActorNumber, character.GetInstanceID(),
                UnityEngine.Time.unscaledTime)) continue;

            var walking = !character.data.dead && !character.data.passedOut && !character.data.fullyPassedOut;
            candidates.Add(new LateCandidate(player.ActorNumber, ModPresence.PairingRoleOf(player), walking,
                character.Center.y));
        }

        return candidates;
    }

    // Carries out one announced operation; HostTick starts whatever the queue holds behind it.
    private static void Execute(Operation op)
    {
        // This is recorded first, so an operation that changes nothing is still never carried out
        // again.
        executedId = op.Id;

        var before = PairRoster.ReadLeading();
        PairingResult after = null;
        HandoverPlan plan = null;
        if (before is not null && op.Kind == OperationKind.LatePairing)
            after = LatePair(before, op, out plan);
        else if (before is not null && op.Kind == OperationKind.PairAssignment)
            after = Assign(before, op, out plan);
        else if (before is not null)
        {
            after = op.IsShuffle ? Shuffle(before) : Swap(before, op);
            plan = after is null ? null : PlanHandover(op.Id, before.Pairs, after.Pairs);
        }

        // The finished state is written even when nothing changed, so every machine's lock ends.
        var hashtable = new ExitGames.Client.Photon.Hashtable { ["BetterCoop.Operation"] = op.Finished().Encode() };
        if (op.IsShuffle)
        {
            // Every shuffle restarts the shuffle clock from now.
            hostClock = PhotonNetwork.Time;
            hashtable["BetterCoop.ShuffleClock"] = hostClock;
        }

        // The pairing and its handover plan go out in the same write.
        if (after is not null && plan is not null)
        {
            hashtable["BetterCoop.Pairs"] = PairRoster.Encode(after);
            hashtable["BetterCoop.Handover"] = plan.Encode();
            if (op.Kind == OperationKind.LatePairing)
            {
                // Reunited former pairs have been removed from the host's copy.
                hashtable["BetterCoop.Parted"] = FormerPairs.HostCopy().Encode();
            }

            Plugin.Verbose($"{op.Kind} #{op.Id}: " + string.Join(", ", after.Pairs.Select(p => $"{p.Carrier}>{p.Rider}"))
                + $"; {plan.Entries.Count} handover(s).");
        }
        else
            Plugin.Verbose($"{op.Kind} #{op.Id} changed nothing.");

        // The finished state is kept as published before the write, so Current does not fall back
        // to the room's unfinished copy. A queued operation published later replaces it.
        published = op.Finished();
        RoomWrites.Set(hashtable);
    }

    // A fresh pairing of the living hikers. Pairs with a dead member are kept as they are.
    private static PairingResult Shuffle(PairingResult before)
    {
        // Pairs with a dead member are taken over unchanged, and their members are left out of the
        // reshuffle.
        var pairs = before.Pairs.Where(p => !IsAlive(p.Carrier) || !IsAlive(p.Rider)).ToList();

        var candidates = PhotonNetwork.PlayerList
            .Where(p => !p.IsInactive && Seats.Has(p) && IsAlive(p.ActorNumber) && !pairs.Any(k => k.Contains(p.ActorNumber)))
            .Select(p => new PairCandidate(p.ActorNumber, ModPresence.PairingRoleOf(p))).ToList();

        var shuffled = PairingRules.Reshuffle(candidates, new System.Random(), before.Pairs, before.Unpaired);
        pairs.AddRange(shuffled.Pairs);

        // Unpaired counts everyone in the player list outside the pairs, inactive players
        // included.
        var unpaired = PhotonNetwork.PlayerList.Select(p => p.ActorNumber)
            .Where(a => !pairs.Any(p => p.Contains(a))).ToList();
        return new PairingResult(pairs, unpaired, shuffled.PreferenceOverridden);
    }

    // Adds every announced late pair that can still be formed. A pair that can no longer form is left
    // out; former pairs that are reunited are removed from the host's list.
    private static PairingResult LatePair(PairingResult before, Operation op, out HandoverPlan plan)
    {
        plan = null;
        var candidates = LateCandidates(before);
        var parted = FormerPairs.InRoom();

        var formed = new List<LatePairing>();
        foreach (var announced in op.Joining)
        {
            var pairing = LatePairingRules.Confirm(announced, candidates);
            if (pairing is null)
            {
                Plugin.Verbose($"Late Pairing #{op.Id}: {announced.Carrier} and {announced.Rider} can no longer pair.");
                continue;
            }

            formed.Add(pairing);
            candidates.RemoveAll(c => pairing.Pair.Contains(c.Actor));

            if (parted.Any(p => p.Contains(announced.Carrier) && p.Contains(announced.Rider))
                && KnownPlayers.UserIdOf(announced.Carrier) is { } carrierId
                && KnownPlayers.UserIdOf(announced.Rider) is { } riderId)
            {
                Plugin.Verbose($"Late Pairing reunites {announced.Carrier} and {announced.Rider}.");
                FormerPairs.HostCopy().Remove(carrierId, riderId);
            }
        }

        // When no announced pair can form, nothing but the finished operation is written.
        if (formed.Count == 0) return null;

        var pairs = before.Pairs.Concat(formed.Select(f => f.Pair)).ToList();
        var unpaired = PhotonNetwork.PlayerList.Select(p => p.ActorNumber)
            .Where(a => !pairs.Any(p => p.Contains(a))).ToList();
        // Members of the new pairs leave the overridden list, and those the late pairing overrode
        // are added to it.
        var overridden = before.PreferenceOverridden.Where(a => !formed.Any(f => f.Pair.Contains(a)))
            .Concat(formed.SelectMany(f => f.PreferenceOverridden)).ToList();

        // Where a carrier that moves to its rider goes: the rider's position, with no statuses to hand over.
        var entries = new List<HandoverEntry>();
        foreach (var f in formed)
        {
            if (!f.CarrierMovesToRider) continue;
            var rider = CharacterOf(f.Pair.Rider);
            if (rider is null) continue;

            var place = rider.Center;
            // Only the place is handed over: the status array is empty and both stamina values are
            // zero.
            entries.Add(new HandoverEntry(f.Pair.Carrier, f.Pair.Rider, [place.x, place.y, place.z],
                [], 0f, 0f));
        }

        // A late pairing always moves bodies, whether or not the Run Rule for handing over places
        // is on.
        plan = new HandoverPlan(op.Id, movesPlaces: true, entries);
        return new PairingResult(pairs, unpaired, overridden);
    }

    // A chosen arrangement, applied as announced. Only pairs that were turned round are handed over.
    private static PairingResult Assign(PairingResult before, Operation op, out HandoverPlan plan)
    {
        plan = null;
        // The local copy is used when it belongs to this operation, since the room's value may not
        // have echoed yet.
        var encoded = op.Id == Arrangement.IdOf(publishedAssignment) ? publishedAssignment : RoomProtocol.Get("BetterCoop.Assignment");
        if (Arrangement.Decode(encoded, op.Id) is not { } wanted) return null;
        if (Arranged(before, wanted) is not { } after) return null;

        var turned = PairingRules.TurnedRound(before.Pairs, after.Pairs);
        // When no pair was turned round, a plan is still returned, empty and without moving
        // bodies, so Execute still writes the new pairing.
        plan = turned.Count == 0
            ? new HandoverPlan(op.Id, movesPlaces: false, [])
            : PlanHandover(op.Id, turned.Select(t => t.Before).ToList(), turned.Select(t => t.After).ToList());
        return after;
    }

    // Lays `wanted` over `before`, judged by who is eligible, alive and walking right now.
    private static PairingResult Arranged(PairingResult before, IReadOnlyList<Pair> wanted) =>
        PairingRules.Arrange(before, wanted, PhotonNetwork.PlayerList.Select(p => p.ActorNumber),
            IsEligible, IsAlive, actor => CharacterOf(actor) is { } body && !body.data.dead
                && !body.data.passedOut && !body.data.fullyPassedOut);

    private static bool IsEligible(int actor)
    {
        var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        return player is not null && !player.IsInactive && Seats.Has(player) && CharacterOf(actor) != null;
    }

    // A swap: exactly one pair, the two of them switching places.
    private static PairingResult Swap(PairingResult before, Operation op)
    {
        var pair = before.Pairs.FirstOrDefault(p => p.Carrier == op.SwapCarrier && p.Rider == op.SwapRider);
        if (pair is null || !IsAlive(pair.Carrier) || !IsAlive(pair.Rider)) return null;

        var pairs = before.Pairs.Select(p => p == pair ? new Pair(p.Rider, p.Carrier) : p).ToList();

        // The two who swapped no longer count as having their preference overridden.
        var overridden = before.PreferenceOverridden.Where(a => !pair.Contains(a)).ToList();
        return new PairingResult(pairs, before.Unpaired, overridden);
    }

    // Every body that changes hands: where its source stands, and the statuses and stamina it carries.
    private static HandoverPlan PlanHandover(int id, IReadOnlyList<Pair> before, IReadOnlyList<Pair> after)
    {
        // Bodies that stay with the same hiker are dropped, and so are bodies with no character on
        // either side.
        var sources = BodyHandover.Sources(before, after)
            .Where(s => s.Key != s.Value && CharacterOf(s.Key) != null && CharacterOf(s.Value) != null)
            .ToDictionary(s => s.Key, s => s.Value);

        var entries = new List<HandoverEntry>();
        foreach (var (dest, source) in sources)
        {
            var body = CharacterOf(source);
            var place = body.Center;
            // The statuses are copied, so later changes on the source body do not alter the plan.
            entries.Add(new HandoverEntry(dest, source, [place.x, place.y, place.z],
                (float[])body.refs.afflictions.currentStatuses.Clone(), body.data.currentStamina, body.data.extraStamina));
        }

        // Inventories are sent by the host when the handover is planned, before the plan reaches
        // the room.
        if (RunRules.HandOverItems) MoveInventories(BodyHandover.InventoryMoves(sources));

        return new HandoverPlan(id, RunRules.HandOverPlace, entries);
    }

    // Sends the inventory of every traded body to its new owner. All inventories are read first, so a
    // loop of moves sends everyone what they had before.
    private static void MoveInventories(IReadOnlyDictionary<int, int> moves)
    {
        var sent = new Dictionary<int, byte[]>();
        foreach (var source in moves.Values)
        {
            var inventory = CharacterOf(source).player;
            sent[source] = IBinarySerializable.ToManagedArray(new InventorySyncData(inventory.itemSlots,
                inventory.backpackSlot, inventory.tempFullSlot));
        }

        // With moves {1: 2, 2: 1}, actor 1 receives what 2 held and actor 2 what 1 held, because
        // both were read before either was sent.
        foreach (var (dest, source) in moves)
        {
            Plugin.Verbose($"Handing the inventory of {source} to {dest}.");
            // A forced sync is what PutAwayAfterHandover reacts to on the receiving owner's
            // machine.
            CharacterOf(dest).player.photonView.RPC("SyncInventoryRPC", RpcTarget.All, sent[source], true);
        }
    }

    // Raises `Api.RaisePairChangeStarting` once when an operation is announced and
    // `Api.RaisePairChangeFinished` once when it is done. A called-off operation raises neither.
    private static void TellOtherMods(Operation op)
    {
        if (op is null) return;

        // A called-off operation is marked as both started and finished, so neither event is
        // raised for its id later.
        if (op.CalledOff && op.Id > startedId)
        {
            startedId = finishedId = op.Id;
            return;
        }

        // Events are raised only for ids above the last one seen, so each fires once per
        // operation.
        if (op.Id > startedId)
        {
            startedId = op.Id;
            Api.RaisePairChangeStarting(op.Kind);
        }

        if (op.Done && op.Id > finishedId)
        {
            finishedId = op.Id;
            Api.RaisePairChangeFinished(op.Kind);
        }
    }

    // Announces a call-off once, and shows the countdown to the hikers an operation involves, once a second.
    private static void ShowCountdown(Operation op)
    {
        var local = Character.localCharacter;
        // A shuffle's call-off is announced to everyone. Any other call-off is announced only to
        // the hikers it involves.
        if (op is { CalledOff: true } && op.Id > calledOffShown)
        {
            calledOffShown = op.Id;
            if (op.IsShuffle)
            {
                CoopNotice.Info(SecondsToTimedShuffle() is { } left
                    ? Strings.ShuffleCalledOffUntil(Strings.Clock(left))
                    : Strings.ShuffleCalledOff);
            }
            else if (local != null && op.Involves(PairRoster.ActorOf(local)))
            {
                CoopNotice.Info(Strings.CalledOffByRule(op.Kind));
            }
        }

        if (op is null || local == null || !op.Involves(PairRoster.ActorOf(local))) return;

        if (op.Id != countdownId)
        {
            countdownId = op.Id;
            // A new operation resets the shown value, so its first second is posted even if it
            // matches the last one shown.
            countdownShown = 0;
        }

        var seconds = op.SecondsLeft(PhotonNetwork.Time);
        // While this returns true, no countdown notice is posted here.
        if (PairLetters.Follow(op, seconds)) return;
        // A countdown of 3, 2, 1 posts three notices, one per value, however many frames each
        // second lasts.
        if (seconds <= 0 || seconds == countdownShown) return;

        countdownShown = seconds;
        CoopNotice.Info(op.Kind switch
        {
            OperationKind.RoleSwap => Strings.RoleSwapCountdown(seconds),
            OperationKind.LatePairing => Strings.LatePairingCountdown(seconds),
            OperationKind.PairAssignment => Strings.AssignmentCountdown(seconds),
            _ => Strings.ShuffleCountdown(seconds),
        });
    }

    // Puts the held item of a locked local hiker away, once per operation.
    private static void EmptyHandsBeforeRun(Operation op)
    {
        var local = Character.localCharacter;
        // The id is recorded only once the hiker is locked, so the check repeats every frame until
        // the lock begins.
        if (op is null || local == null || op.Id == emptiedHandsId) return;
        if (!IsLocked(op, PairRoster.ActorOf(local), PhotonNetwork.Time)) return;

        emptiedHandsId = op.Id;
        if (local.data.currentItem != null)
        {
            Plugin.Verbose("Putting the held item away for the operation.");
            // An empty slot passes NoEquipWhileLocked, which lets through only equips with no
            // slot.
            local.refs.items.EquipSlot(Optionable<byte>.None);
        }
    }

    // Whether `actor` is locked by `op` right now: it involves them, it locks at this time, it has not
    // timed out, and its handover has not been applied yet.
    private static bool IsLocked(Operation op, int actor, double now) =>
        op is not null && op.Involves(actor) && op.Locks(now)
        && ServerClock.Since(now, op.At) < LockTimeoutSeconds && op.Id > appliedHandoverId;

    // A locked local hiker may put items away but not take one out.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.EquipSlot))]
    private static bool NoEquipWhileLocked(CharacterItems __instance, Optionable<byte> slotID) =>
        slotID.IsNone || !__instance.character.IsLocal || !LocalLocked;

    // The host refuses pickups by anyone an operation is locking.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Item), nameof(Item.RequestPickup))]
    private static bool NoPickupWhileLocked(Item __instance, PhotonView characterView)
    {
        // Only the host decides. Returning true lets the pickup go ahead as usual.
        if (!PhotonNetwork.IsMasterClient || Current is not { } op
            || !op.Involves(characterView.OwnerActorNr) || !op.Locks(PhotonNetwork.Time)) return true;

        Plugin.Verbose($"Refused a pickup by {characterView.OwnerActorNr} during {op.Kind} #{op.Id}.");
        // The refusal goes only to the requester, and returning false skips the pickup itself.
        __instance.view.RPC("DenyPickupRPC", characterView.Owner);
        return false;
    }

    // After a handed-over inventory arrives, an item still held that is no longer in the selected slot is
    // put away.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), "SyncInventoryRPC")]
    private static void PutAwayAfterHandover(Player __instance, bool forceSync)
    {
        var character = __instance.character;
        // Only the owner of the view reacts, and only to forced syncs.
        if (!forceSync || !__instance.view.IsMine || character == null || character.data.currentItem == null
            || StillHolds(__instance, character)) return;

        Plugin.Verbose("The inventory was handed over; putting the held item away.");
        character.refs.items.EquipSlot(Optionable<byte>.None);
    }

    // Whether the selected slot still holds the very item in the character's hands.
    private static bool StillHolds(Player player, Character character)
    {
        var selected = character.refs.items.currentSelectedSlot;
        var slot = selected.IsSome ? player.GetItemSlot(selected.Value) : null;
        var item = character.data.currentItem;
        // Items are compared by the guid of their data, not by reference.
        return slot is not null && !slot.IsEmpty() && slot.data is not null && item.data is not null
            && slot.data.guid == item.data.guid;
    }

    // Decoded only when the room's value changes.
    private static HandoverPlan ReadHandover()
    {
        var raw = RoomProtocol.Get("BetterCoop.Handover");
        if (!ReferenceEquals(raw, decodedHandoverFrom))
        {
            decodedHandoverFrom = raw;
            decodedHandover = raw is null ? null : HandoverPlan.Decode(raw);
        }

        return decodedHandover;
    }

    // The shuffle clock: the later of the room's value, if it is a plausible time, and the host's own.
    private static double? ReadClock() => ServerClock.Later(
        RoomProtocol.TryGet("BetterCoop.ShuffleClock", out object raw) && raw is double start
            && ServerClock.IsTime(start) && ServerClock.Since(PhotonNetwork.Time, start) >= -5
            ? start
            : null,
        hostClock);

    private static void StartClock()
    {
        hostClock = PhotonNetwork.Time;
        RoomWrites.Set(new ExitGames.Client.Photon.Hashtable { ["BetterCoop.ShuffleClock"] = hostClock });
    }

    private static void ApplyHandover()
    {
        var plan = ReadHandover();
        var local = Character.localCharacter;
        // An older or already-applied plan is ignored. Without a local character the plan is not
        // marked as applied, so it is applied once a character exists.
        if (plan is null || plan.Id <= appliedHandoverId || local == null) return;

        appliedHandoverId = plan.Id; // a handover is applied only once

        // The body this machine's hiker takes over, if any.
        if (plan.For(PairRoster.ActorOf(local)) is { } mine)
        {
            Plugin.Verbose($"Taking over the Shared Body of {mine.Source}.");
            if (mine.TakesStatuses) TakeOverStatuses(local, mine);
        }

        // Bodies are moved by the host alone.
        if (PhotonNetwork.IsMasterClient) MoveBodies(plan);
    }

    // Moves every carrier to its planned place, when the plan moves places, and brings every living rider
    // that is out of reach to their carrier.
    private static void MoveBodies(HandoverPlan plan)
    {
        // Carriers are warped before riders are checked. A rider is measured against the carrier's
        // planned place rather than its current centre, because the carrier's own warp may not
        // have landed yet.
        if (plan.MovesPlaces)
        {
            foreach (var entry in plan.Entries)
            {
                if (CharacterOf(entry.Carrier) is { } carrier) MoveTo(carrier, ToVector(entry.Place));
            }
        }

        foreach (var pair in PairRoster.Read()?.Pairs ?? [])
        {
            if (CharacterOf(pair.Rider) is not { data.dead: false } rider) continue;
            if (CharacterOf(pair.Carrier) is not { } carrier) continue;

            var place = plan.MovesPlaces && plan.For(pair.Carrier) is { } there
                ? ToVector(there.Place) : carrier.Center;
            // For example, a rider 4 units from that place is past the 3-unit reach and is warped
            // to 1 unit above it. A rider 2 units away stays where it is.
            if (Vector3.Distance(rider.Center, place) > RiderReach) MoveTo(rider, place + Vector3.up);
        }
    }

    // Takes over the handed-over statuses, except those that are not handed over, and the stamina.
    private static void TakeOverStatuses(Character body, HandoverEntry entry)
    {
        var afflictions = body.refs.afflictions;
        // The shorter length guards against arrays of different sizes on the two ends.
        var count = Mathf.Min(entry.Statuses.Length, afflictions.currentStatuses.Length);
        for (var index = 0; index < count; index++)
        {
            var type = (CharacterAfflictions.STATUSTYPE)index;

            // These rows stay as the body has them.
            if (index is 7 or 9 or 11 or 12 or 13 or 14) continue;

            afflictions.SetStatus(type, entry.Statuses[index], false);
        }

        // The statuses are pushed once, after every row has been set.
        afflictions.PushStatuses(target: null);

        body.data.currentStamina = entry.Stamina;
        // The stamina is clamped after the raw value is written.
        body.ClampStamina();
        body.SetExtraStamina(entry.ExtraStamina);
    }

    // Warps the body to where it is meant to be, unless it is already there.
    private static void MoveTo(Character body, Vector3 place)
    {
        // A body already within 0.5 units is not warped, which saves a needless call.
        if (Vector3.Distance(body.Center, place) < 0.5f) return;

        body.photonView.RPC("WarpPlayerRPC", RpcTarget.All, place, true);
    }

    private static UnityEngine.Vector3 ToVector(float[] place) => new(place[0], place[1], place[2]);

    private static Character CharacterOf(int actor) =>
        PairRoster.TryGetCharacter(actor, out Character character) ? character : null;

    private static bool IsAlive(int actor) => CharacterOf(actor) is { data.dead: false };
}
