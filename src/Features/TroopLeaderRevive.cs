using System.Collections.Generic;
using BetterCoop.Core;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace BetterCoop.Features;

// Revival is the master's doing. A revive or wake asked for by another client
// is sent to the master as an event, checked there, and carried out with the
// game's own RPC.
internal static class TroopLeaderRevive
{
    private const float RelaySeconds = 1.5f;
    /// <summary>
    /// Compared squared: a revive point must lie within 8 units of the Carrier's centre, a squared
    /// distance of 64.
    /// </summary>
    private const float NearCarrier = 8f;

    internal static void AtPosition(Character target, Vector3 position,
        bool applyStatus, int statueSegment)
    {
        Request(target, atPosition: true, position, applyStatus, statueSegment);
    }

    internal static void Wake(Character target)
    {
        // A zero position, no status and segment -1 pass Handle's checks.
        Request(target, atPosition: false, default, false, -1);
    }

    private static void Request(Character target, bool atPosition, Vector3 position,
        bool applyStatus, int statueSegment)
    {
        // On the master the game RPC goes out at once, without Handle's checks or repeat window.
        if (PhotonNetwork.IsMasterClient)
        {
            Send(target, atPosition, position, applyStatus, statueSegment);
            return;
        }
        // Code 192 goes reliably to the master only. The payload order must match the pattern in
        // Handle.
        PhotonNetwork.RaiseEvent(192, new object[]
        {
            target.photonView.ViewID, atPosition, position, applyStatus, statueSegment,
        }, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
    }

    // A positioned revival must be of the pair's Rider, at a finite point near
    // the pair's Carrier.
    private static bool NearOwnCarrier(Character target, Pair pair, Vector3 position)
    {
        if (PairRoster.ActorOf(target) != pair.Rider
            || !PairRoster.TryGetCharacter(pair.Carrier, out var carrier)
            || !WireLimits.IsFinite(position.x) || !WireLimits.IsFinite(position.y)
            || !WireLimits.IsFinite(position.z)) return false;
        return (position - carrier.Center).sqrMagnitude <= NearCarrier * NearCarrier;
    }

    internal static void Handle(EventData photonEvent)
    {
        if (photonEvent.Code != 192 || !PhotonNetwork.IsMasterClient) return;
        // A payload of any other shape or types is dropped without a log.
        if (photonEvent.CustomData is not object[] { Length: 5 } data
            || data[0] is not int view || data[1] is not bool atPosition
            || data[2] is not Vector3 position || data[3] is not bool applyStatus
            || data[4] is not int statueSegment) return;

        var photonView = PhotonView.Find(view);
        var target = photonView != null ? photonView.GetComponent<Character>() : null;
        // Only a member of the pair may ask, without status or statue, and a
        // positioned request must place the Rider near their Carrier.
        if (target == null || !PairRoster.TryGetPair(target, out var pair)
            || !pair.Contains(photonEvent.Sender)
            || applyStatus || statueSegment != -1
            || (atPosition && !NearOwnCarrier(target, pair, position)))
        {
            Plugin.Verbose($"Ignored a revive request from #{photonEvent.Sender} for view {view}.");
            return;
        }

        // A positioned revive needs a dead target. A wake needs a living one who is passed out or
        // fully passed out.
        bool needsRevival = atPosition ? target.data.dead
            : !target.data.dead && (target.data.passedOut || target.data.fullyPassedOut);
        float now = Time.unscaledTime;
        // A repeat within RelaySeconds is dropped, and the table is wiped
        // rather than grown without bound.
        if (!needsRevival || (Relayed.TryGetValue(view, out var sent) && now - sent < RelaySeconds)
            || !WireLimits.IsFinite(position.x) || !WireLimits.IsFinite(position.y)
            || !WireLimits.IsFinite(position.z)) return;
        // Wiping also forgets recent entries, so a repeat right after a wipe is not held back.
        if (Relayed.Count > 64) Relayed.Clear();
        // Only accepted requests are timed. Unscaled time keeps the time scale from stretching the
        // window.
        Relayed[view] = now;

        Send(target, atPosition, position, applyStatus, statueSegment);
    }

    // Sent by the master to everyone.
    private static void Send(Character target, bool atPosition, Vector3 position,
        bool applyStatus, int statueSegment)
    {
        Plugin.Verbose($"Troop Leader {(atPosition ? "revives" : "wakes")} {target.characterName}.");
        if (atPosition)
        {
            target.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All, position, applyStatus, statueSegment);
        }
        else
        {
            target.photonView.RPC("ReviveCharacter", RpcTarget.All, applyStatus);
        }
    }

    private static readonly Dictionary<int, float> Relayed = new();
}
