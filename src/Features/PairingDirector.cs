/*
 * Runs on every machine in the room. Photon callbacks reload the Pair roster from room properties,
 * keep a cache of player names and user ids, and announce roster changes through the Letter or
 * notices. The master client alone also polls from Update every half second. On the island it
 * forms Pairs once all active players have spawned, or after a timeout, and drops Pairs whose
 * members are gone; back at the Airport it clears the pairing keys. Roster changes travel as room
 * property writes: the Host writes "BetterCoop.Pairs", every machine receives
 * OnRoomPropertiesUpdate, then Reload and Announce run in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BetterCoop.Core;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace BetterCoop.Features;

/// <summary>
/// This machine's side of the two-Player rule. The Host forms the Pairs once everyone has
/// spawned on the island, dissolves those whose members leave, and clears them back at the
/// Airport; everyone learns the roster from the room's properties and announces changes.
/// </summary>
internal sealed class PairingDirector : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Upper bound on waiting for spawns. Once it passes, Pairs are formed from whoever has a
    /// character, and the rest are listed as unpaired.
    /// </summary>
    const float SpawnWaitSeconds = 30f;
    /// <summary>
    /// Minimum gap between Plan notices on a Client. Plan writes at 100 s and 104 s of unscaled
    /// time show one notice, because the next is allowed from 110 s.
    /// </summary>
    const float PlanNoticeSeconds = 10f;

    /// <summary>
    /// Static, so the throttle is shared by every instance of the component.
    /// </summary>
    static float nextPlanNotice;

    /// <summary>
    /// When the Host first found itself on the island with no roster. It is reset to null off the
    /// island or when not Host, so the 30 second wait restarts on each island.
    /// </summary>
    float? windowOpenedAt;
    float nextTick;
    /// <summary>
    /// Once set, Tick never forms again on this island, even if the roster later becomes empty.
    /// </summary>
    bool formedOnThisIsland;

    public override void OnJoinedRoom()
    {
        try
        {
            PairRoster.Reload();
            Api.RaisePairsChanged();
            // Joining starts with no memory of parted Pairs; everyone already present is cached so
            // their names resolve later.
            FormerPairs.Forget();
            foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList)
            {
                Net.KnownPlayers.Remember(player);
            }
        }
        catch (Exception ex)
        {
            Guard.Report($"{nameof(PairingDirector)}.{nameof(OnJoinedRoom)}", ex);
        }
    }

    public override void OnLeftRoom()
    {
        try
        {
            PairRoster.Reload();
            Api.RaisePairsChanged();
            FormerPairs.Forget();
            // The player cache is emptied only here, on leaving the room.
            Net.KnownPlayers.Clear();
            CarryRecords.OnLeftRoom();
        }
        catch (Exception ex)
        {
            Guard.Report($"{nameof(PairingDirector)}.{nameof(OnLeftRoom)}", ex);
        }
    }

    public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        try
        {
            Net.KnownPlayers.Remember(newPlayer);
        }
        catch (Exception ex)
        {
            Guard.Report($"{nameof(PairingDirector)}.{nameof(OnPlayerEnteredRoom)}", ex);
        }
    }

    public override void OnRoomPropertiesUpdate(Hashtable changed)
    {
        try
        {
            CarryRecords.OnRoomPropertiesChanged(changed);
            RoomPropertiesChanged(changed);
        }
        catch (Exception ex)
        {
            Guard.Report($"{nameof(PairingDirector)}.{nameof(OnRoomPropertiesUpdate)}", ex);
        }
    }

    static void RoomPropertiesChanged(Hashtable changed)
    {
        // A protocol change reloads and returns at once, so a Plan or Pairs change batched in the
        // same update is neither noticed nor announced.
        if (changed.ContainsKey("BetterCoop.Protocol"))
        {
            PairRoster.Reload();
            Api.RaisePairsChanged();
            return;
        }

        if (!Net.RoomProtocol.Readable)
        {
            return;
        }

        // The Host just wrote a Plan onto the room; this is a Client hearing about it.
        if (changed.ContainsKey("BetterCoop.Plan") && changed["BetterCoop.Plan"] != null
            && !GameHandler.IsOnIsland && !PhotonNetwork.IsMasterClient
            && Time.unscaledTime >= nextPlanNotice)
        {
            nextPlanNotice = Time.unscaledTime + PlanNoticeSeconds;
            Ui.CoopNotice.Show(NoticeKind.Telegram, Ui.Strings.PlanAnnounced);
        }

        if (!changed.ContainsKey("BetterCoop.Pairs"))
        {
            return;
        }

        // Reload hands back the roster it replaced, while Read afterwards gives the new one;
        // Announce needs both.
        PairingResult previous = PairRoster.Reload();

        // For example, the Host clears Pairs at the Airport: previous held Pairs and the new
        // roster is null, so that roster is kept as the last run.
        if (previous?.Pairs is { Count: > 0 } && PairRoster.Read() == null)
        {
            PairPlans.RememberLastRun(previous);
        }

        Announce(previous, PairRoster.Read());
        Api.RaisePairsChanged();
    }

    public override void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
    {
        try
        {
            CarryRecords.OnLeaderChanged();
            PairRoster.Reload();
            Api.RaisePairsChanged();
        }
        catch (Exception ex)
        {
            Guard.Report($"{nameof(PairingDirector)}.{nameof(OnMasterClientSwitched)}", ex);
        }
    }

    public override void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
    {
        try
        {
            PlayerLeft(otherPlayer);
        }
        catch (Exception ex)
        {
            Guard.Report($"{nameof(PairingDirector)}.{nameof(OnPlayerLeftRoom)}", ex);
        }
    }

    static void PlayerLeft(Photon.Realtime.Player otherPlayer)
    {
        // The leaving player is cached again, so their name and user id still resolve when the
        // dissolution is announced.
        Net.KnownPlayers.Remember(otherPlayer);

        // Only the master client rewrites the roster; Clients learn of the change from the
        // resulting property update.
        if (PhotonNetwork.IsMasterClient)
        {
            PairingResult current = PairRoster.ReadLeading();
            if (current is not null)
            {
                DissolveAbsent(current, otherPlayer.ActorNumber);
            }
        }
    }

    /// <summary>
    /// Drops Pairs down to its members still in the room.
    /// </summary>
    /// <param name="leavingActor">
    /// The member who just left, if that is what this is. Their <c>Player</c> object may still be
    /// on <see cref="Room.Players"/> at the moment this arrives, so they are excluded by number.
    /// </param>
    static void DissolveAbsent(PairingResult current, int leavingActor = -1)
    {
        Dictionary<int, Photon.Realtime.Player> inRoom = PhotonNetwork.CurrentRoom.Players;
        // A member counts as present only if they are not the leaving actor and are a key of the
        // room's player table. A false return means nothing changed, and nothing is written.
        if (!PairingRules.TryDissolveAbsent(current,
                actor => actor != leavingActor && inRoom.ContainsKey(actor),
                out PairingResult reconciled))
        {
            return;
        }

        Plugin.Verbose($"Dissolving {current.Pairs.Count - reconciled.Pairs.Count} Pair(s) "
            + $"with a member gone; {current.Unpaired.Count(a => !reconciled.Unpaired.Contains(a))} "
            + "who left no longer listed as unpaired.");

        // Dissolved Pairs are remembered by their members' user ids.
        PartedPairs parted = FormerPairs.HostCopy();
        // A dissolved Pair is recorded as parted only when both user ids are known; otherwise it
        // is skipped.
        foreach (Pair dissolved in current.Pairs.Except(reconciled.Pairs))
        {
            string carrier = Net.KnownPlayers.UserIdOf(dissolved.Carrier);
            if (carrier is not null)
            {
                string rider = Net.KnownPlayers.UserIdOf(dissolved.Rider);
                if (rider is not null)
                {
                    parted.Add(carrier, rider);
                }
            }
        }

        // Pairs and Parted go out in one write, so Clients receive both in the same update.
        Net.RoomWrites.Set(new Hashtable
        {
            ["BetterCoop.Pairs"] = PairRoster.Encode(reconciled),
            ["BetterCoop.Parted"] = parted.Encode(),
        });
    }

    // === When the roster is settled ============================================================

    void Update()
    {
        try
        {
            // CarryRecords ticks every frame, while Tick below throttles itself.
            CarryRecords.Tick();
            Tick();
        }
        catch (Exception ex)
        {
            Guard.Report($"{nameof(PairingDirector)}.{nameof(Update)}", ex);
        }
    }

    void Tick()
    {
        if (Time.unscaledTime < nextTick)
        {
            return;
        }

        // Host work runs at most twice a second.
        nextTick = Time.unscaledTime + 0.5f;

        // Losing the Host role resets the island state, so a new Host starts its own spawn wait.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
        {
            windowOpenedAt = null;
            formedOnThisIsland = false;
            FormerPairs.Forget();
            return;
        }

        if (!GameHandler.IsOnIsland)
        {
            windowOpenedAt = null;
            formedOnThisIsland = false;
            Hashtable stale = PhotonNetwork.CurrentRoom.CustomProperties;
            FormerPairs.Forget();
            // The keys are written only while something remains to clear, so the Airport does not
            // cause a write every half second.
            if (PairRoster.Read() != null
                || stale.ContainsKey("BetterCoop.ShuffleClock")
                || stale.ContainsKey("BetterCoop.Handover")
                || stale.ContainsKey("BetterCoop.Parted"))
            {
                Plugin.Verbose("Back at the Airport; clearing Pairs.");

                // Null values remove these keys from the room's custom properties.
                var tidied = new Hashtable
                {
                    ["BetterCoop.Pairs"] = null,
                    ["BetterCoop.ShuffleClock"] = null,
                    ["BetterCoop.Handover"] = null,
                    ["BetterCoop.Parted"] = null,

                    // An unread Plan from a Run that never loaded must not read as this one's.
                    ["BetterCoop.Plan"] = null,
                };
                CarryRecords.EndIfUnreported(tidied);
                Net.RoomWrites.Set(tidied);
            }

            return;
        }

        // While carrying, and between rolls: if somebody walks out this Run simply has fewer
        // Players, and one Player plays alone.
        PairingResult leading = PairRoster.ReadLeading();
        // With a roster in place the Host only samples carrying and drops absent members; it never
        // re-forms.
        if (leading is not null)
        {
            CarryRecords.Sample(leading);
            DissolveAbsent(leading);
            return;
        }

        if (formedOnThisIsland)
        {
            return;
        }

        windowOpenedAt ??= Time.unscaledTime;

        // Inactive players are excluded from both the wait and the pairing.
        Photon.Realtime.Player[] players = PhotonNetwork.PlayerList.Where(p => !p.IsInactive).ToArray();
        List<Photon.Realtime.Player> spawned = players.Where(p => PairRoster.TryGetCharacter(p.ActorNumber, out _)).ToList();
        bool gaveUpWaiting = Time.unscaledTime - windowOpenedAt.Value >= SpawnWaitSeconds;
        // For example, with 4 players, 3 spawned and 12 seconds elapsed, it keeps waiting; at 30
        // seconds it forms with the 3 spawned players.
        if (spawned.Count < players.Length && !gaveUpWaiting)
        {
            return;
        }

        FormPairs(players, spawned);
        formedOnThisIsland = true;
    }

    /// <summary>
    /// Candidates must be spawned and pass Seats.Has; everyone else in players ends up unpaired.
    /// </summary>
    static void FormPairs(Photon.Realtime.Player[] players, List<Photon.Realtime.Player> spawned)
    {
        // A Player who has not spawned is left out of this pass and listed as unpaired.
        List<PairCandidate> candidates = spawned
            .Where(Features.Seats.Has)
            .Select(p => new PairCandidate(p.ActorNumber, Net.ModPresence.PairingRoleOf(p)))
            .ToList();

        // A plan the Host left on this Run's board commands the pairing.
        PairingResult formed = PairingRules.FormWithPlan(candidates, PairPlans.Read(), new System.Random());

        // For example, players 1 to 4 with candidates 1, 2 and 3 give leftOut = {4}, which is
        // added after the rules' own unpaired list.
        IEnumerable<int> leftOut =
            from player in players.Select(p => p.ActorNumber)
            where candidates.All(c => c.Actor != player)
            select player;

        PairingResult result = new(
            formed.Pairs,
            formed.Unpaired.Concat(leftOut).ToList(),
            formed.PreferenceOverridden);

        Plugin.Verbose(
            $"Formed {result.Pairs.Count} Pairs: "
            + string.Join(", ", result.Pairs.Select(p => $"{p.Carrier}>{p.Rider}"))
            + $"; unpaired [{string.Join(", ", result.Unpaired)}].");

        // PhotonNetwork.Time is the shared server clock, so every machine reads the same shuffle
        // start.
        var forming = new Hashtable
        {
            ["BetterCoop.Pairs"] = PairRoster.Encode(result),
            ["BetterCoop.ShuffleClock"] = PhotonNetwork.Time,

            // The Plan is consumed by forming.
            ["BetterCoop.Plan"] = null,
        };
        CarryRecords.Begin(forming);
        Net.RoomWrites.Set(forming);
    }

    // === Reading the result ====================================================================

    static void Announce(PairingResult previous, PairingResult current)
    {
        // Off the island nothing is announced, so the Airport clearing stays silent.
        if (current is null || !GameHandler.IsOnIsland)
        {
            return;
        }

        // A null previous roster means this is the first roster of the Run, and every Pair in it
        // is new.
        if (previous is null)
        {
            // The first roll of the Run. A Pair the Letter shows gets no separate notice.
            foreach (Pair pair in current.Pairs)
            {
                // Formed returns false when there is no board or the Pair does not include the
                // local player, so other players' Pairs get a memo instead.
                if (!PairLetters.Formed(pair))
                {
                    Ui.CoopNotice.Show(NoticeKind.Memo,
                        Ui.Strings.PairFormed(NameOf(pair.Carrier), NameOf(pair.Rider)));
                }
            }

            // Asked for a role and declined for the shape.
            foreach (int actor in current.PreferenceOverridden)
            {
                Ui.CoopNotice.Show(NoticeKind.Memo, Ui.Strings.PreferenceOverridden(NameOf(actor)));
            }

            // An unpaired actor is announced when absent from the room or when they speak the
            // protocol; players present without it stay quiet.
            foreach (int alone in current.Unpaired.Where(a =>
                PhotonNetwork.CurrentRoom?.GetPlayer(a) is not { } player
                || Net.RoomProtocol.Speaks(player)))
            {
                Ui.CoopNotice.Show(NoticeKind.Memo, Ui.Strings.Unpaired(NameOf(alone)));
            }

            return;
        }

        // A Pair is fresh unless the same carrier and rider were paired before, so a swapped
        // carrier counts as fresh.
        foreach (Pair fresh in current.Pairs.Where(c =>
            !previous.Pairs.Any(p => p.Carrier == c.Carrier && p.Rider == c.Rider)))
        {
            if (!PairLetters.Formed(fresh))
            {
                Ui.CoopNotice.Show(NoticeKind.Memo,
                    Ui.Strings.PairFormed(NameOf(fresh.Carrier), NameOf(fresh.Rider)));
            }
        }

        // A previous Pair counts as dissolved only when neither member appears in any current
        // Pair; members who were re-paired elsewhere produce no warning.
        foreach (Pair gone in previous.Pairs.Where(p => !current.Pairs.Any(
            c => c.Contains(p.Carrier) || c.Contains(p.Rider))))
        {
            Ui.CoopNotice.Warning(Ui.Strings.PairDissolved(NameOf(gone.Carrier), NameOf(gone.Rider)));
        }
    }

    /// <summary>
    /// Goes through the cache, which keeps players who have left, so departed members still
    /// resolve.
    /// </summary>
    static string NameOf(int actor) => Net.KnownPlayers.NameOf(actor);
}
