/*
 * Update runs Check at most once a second while in a room, and Check waits until SettleSeconds
 * have passed since this client joined. The resting notice, when due, returns before the overfull
 * and per-player checks. The room callbacks clear the bookkeeping, so each room starts with nobody
 * told.
 */
using System.Collections.Generic;
using BetterCoop.Net;
using Photon.Pun;
using Photon.Realtime;

namespace BetterCoop.Features;

// Tells the player, once each, about others in the room that do not speak the
// mod's protocol; a player is judged only after being there for a few seconds.
// Also says when the mod is resting in the room, and when more players than
// can be paired are in it.
sealed class UnmoddedPlayers : MonoBehaviourPunCallbacks
{
    const float SettleSeconds = 5f;
    const int MaxSeats = 64;

    /// <summary>
    /// Per actor, when they were first seen with a character; the clock restarts if the character
    /// goes away.
    /// </summary>
    readonly Dictionary<int, float> firstSeen = new();
    readonly HashSet<int> told = new();
    /// <summary>
    /// Actor number of the leader the resting notice was given under; 0 means none, so a new leader
    /// brings a new notice.
    /// </summary>
    int restingToldUnder;
    float joinedAt;
    /// <summary>
    /// Follows Seats.Overfull; a notice goes out only on the change to overfull.
    /// </summary>
    bool toldOverfull;
    float nextCheck;

    public override void OnJoinedRoom()
    {
        joinedAt = UnityEngine.Time.unscaledTime;
        firstSeen.Clear();
        told.Clear();
        restingToldUnder = 0;
        toldOverfull = false;
    }

    public override void OnLeftRoom()
    {
        firstSeen.Clear();
        told.Clear();
        restingToldUnder = 0;
        toldOverfull = false;
    }

    public override void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
    {
        firstSeen.Remove(otherPlayer.ActorNumber);
        told.Remove(otherPlayer.ActorNumber);
    }

    void Update()
    {
        float now = UnityEngine.Time.unscaledTime;
        // nextCheck is not reset between rooms; it only spaces the checks.
        if (now < nextCheck || !PhotonNetwork.InRoom) return;
        nextCheck = now + 1f;

        try { Check(now); }
        catch (System.Exception e) { Guard.Report(nameof(UnmoddedPlayers) + "." + nameof(Update), e); }
    }

    void Check(float now)
    {
        if (now - joinedAt < SettleSeconds) return;

        Photon.Realtime.Player leader = PhotonNetwork.MasterClient;

        if (RoomProtocol.Resting)
        {
            if (leader != null && restingToldUnder != leader.ActorNumber)
            {
                restingToldUnder = leader.ActorNumber;
                string leaderName = KnownPlayers.NameOf(leader, leader.ActorNumber);
                Plugin.Log.LogInfo(
                    $"Resting in the room: the Troop Leader {leaderName} speaks protocol {RoomProtocol.Of(leader)?.ToString() ?? "none"} (the room's is {RoomProtocol.OfRoom()?.ToString() ?? "none"}), version {ModPresence.VersionOf(leader) ?? "none"}.");
                Ui.CoopNotice.Warning(Ui.Strings.Resting(
                    leaderName, ModPresence.VersionOf(leader), "0.7.1"));
            }
            return;
        }

        // Cleared so that resting again later warns once more, even under the same leader.
        restingToldUnder = 0;

        if (Seats.Overfull != toldOverfull)
        {
            toldOverfull = !toldOverfull;
            if (toldOverfull)
            {
                Plugin.Log.LogInfo($"More than {MaxSeats} players who can pair are in the room; the first {MaxSeats} to join are paired.");
                Ui.CoopNotice.Warning(Ui.Strings.Overfull(MaxSeats));
            }
        }

        foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerListOthers)
        {
            int actor = player.ActorNumber;
            // A player without a character is not judged, and loses any time already counted.
            if (!PairRoster.TryGetCharacter(actor, out _))
            {
                firstSeen.Remove(actor);
                continue;
            }

            // The first sighting only starts the clock: seen at 10 seconds, judged at 15 or later.
            if (!firstSeen.TryGetValue(actor, out float seen))
            {
                firstSeen[actor] = now;
                continue;
            }

            if (now - seen < SettleSeconds) continue;
            if (told.Contains(actor)) continue;

            // A player who speaks the protocol is not added to told, so they are checked again
            // each second.
            if (RoomProtocol.Speaks(player)) continue;

            told.Add(actor);
            string name = KnownPlayers.NameOf(player, actor);
            string version = ModPresence.VersionOf(player);
            Plugin.Log.LogInfo($"{name} is an Unmodded Player: version {version ?? "none"}, protocol {RoomProtocol.Of(player)?.ToString() ?? "none"}.");
            Ui.CoopNotice.Info(Ui.Strings.UnmoddedPlayer(
                name, version, leader != null ? ModPresence.VersionOf(leader) : null));
        }
    }
}
