using BetterCoop.Core;
using BetterCoop.Net;
using BetterCoop.Ui;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace BetterCoop.Features;

// Swapping who is carried and who is doing the carrying, on request.
//
// A player sets a request naming their partner in their own custom properties. When both players
// of a pair ask for each other, the master client starts a RoleSwap operation and clears both
// requests. A request expires after a while and is withdrawn when it no longer makes sense.
[HarmonyPatch]
[HarmonyWrapSafe]
internal static class RoleSwap
{
    /// <summary>
    /// A request older than 30 s is ignored by every reader and withdrawn by its owner in Tick.
    /// </summary>
    private const double RequestSeconds = 30;

    // This client's own request: the partner's actor number and when it was made, or null.
    private static (int Partner, double At)? pending;

    // Whether the partner's request for us was last seen as set, so its withdrawal can be announced.
    private static bool partnerOffered;

    internal static bool Pending => pending.HasValue;

    // Whether the partner's own properties currently ask to swap with us.
    internal static bool PartnerAsks
    {
        get
        {
            Character you = Character.localCharacter;
            return you != null
                   && PairRoster.TryGetPartner(you, out Character partner)
                   && partner.photonView?.Owner is Photon.Realtime.Player theirs
                   && Asks(theirs, PairRoster.ActorOf(you), PhotonNetwork.Time);
        }
    }

    // Whether a request can be made at all - the shared gates for the request and the menu.
    internal static bool CanRequest(out Character partner)
    {
        partner = null;
        Character you = Character.localCharacter;
        return RunRules.AllowSwapRequests
            && you != null && !you.data.dead && GameHandler.IsOnIsland
            && !PairShuffle.Busy
            && PairRoster.TryGetPartner(you, out partner) && !partner.data.dead;
    }

    // Asks to swap, or withdraws a pending request.
    internal static void Toggle()
    {
        if (Time.unscaledTime < nextToggle)
        {
            CoopNotice.Info(Strings.MenuTooSoon);
            return;
        }
        // The cooldown starts before any check, so even a refused attempt waits 1 s.
        nextToggle = Time.unscaledTime + ToggleSeconds;

        // Withdrawing comes before the allowance check, so a pending request can still be
        // cancelled after the host disallows swaps.
        if (pending.HasValue)
        {
            Withdraw(Strings.SwapCancelled);
            return;
        }

        if (!RunRules.AllowSwapRequests)
        {
            CoopNotice.Info(Strings.SwapNotAllowed); // this host doesn't allow swapping at all
            return;
        }

        if (!CanRequest(out Character partner))
        {
            CoopNotice.Info(Strings.SwapUnavailable);
            return;
        }

        int them = PairRoster.ActorOf(partner);
        pending = (them, PhotonNetwork.Time);
        // The value is {partner actor number, network time}. ReadRequest accepts only exactly this
        // shape.
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { ["BetterCoop.SwapRequest"] = new object[] { them, pending.Value.At } });
        Plugin.Verbose($"Asked {them} to swap places.");
        CoopNotice.Show(NoticeKind.Memo, Strings.SwapAsked(partner.characterName));
    }

    private static void Withdraw(string notice)
    {
        pending = null;
        // Setting a custom property to null removes it from the player's properties.
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { ["BetterCoop.SwapRequest"] = null });
        if (notice != null)
        {
            CoopNotice.Show(NoticeKind.Memo, notice);
        }
    }

    // This is a fresh session: a request means nothing across one.
    internal static void OnJoinedRoom()
    {
        pending = null;
        partnerOffered = false;
        // Only sends an update when a stale request is actually present.
        if (PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey("BetterCoop.SwapRequest"))
        {
            Withdraw(null);
        }
    }

    // Every frame: withdraw a request that no longer makes sense - swapping turned off, a shuffle
    // running, the request expired, or we died, left the island or are no longer paired with them.
    internal static void Tick()
    {
        if (pending is not (int partner, double at))
        {
            return;
        }

        Character you = Character.localCharacter;
        if (!RunRules.AllowSwapRequests)
        {
            // Host turning it off withdraws everything, not just starting new ones.
            Withdraw(Strings.SwapNotAllowed);
            return;
        }
        // Only a running shuffle cancels the request. Other running operations leave it pending.
        if (PairShuffle.Current is { Done: false } op && op.IsShuffle)
        {
            Withdraw(Strings.SwapCancelledByShuffle);
            return;
        }
        if (ServerClock.Since(PhotonNetwork.Time, at) > RequestSeconds)
        {
            Withdraw(Strings.SwapExpired);
            return;
        }
        if (you == null || you.data.dead || !GameHandler.IsOnIsland
            || !PairRoster.TryGetPair(you, out Core.Pair pair) || pair.PartnerOf(PairRoster.ActorOf(you)) != partner)
        {
            Withdraw(Strings.SwapCancelled);
        }
    }

    // Master client's turn to act on requests, at most one per tick - the next tick looks again.
    internal static void HostTick()
    {
        if (PairShuffle.Busy || !RunRules.AllowSwapRequests)
        {
            return;
        }

        double now = PhotonNetwork.Time;
        foreach (Core.Pair pair in PairRoster.Pairs)
        {
            Photon.Realtime.Player first = PhotonNetwork.CurrentRoom.GetPlayer(pair.Carrier);
            Photon.Realtime.Player second = PhotonNetwork.CurrentRoom.GetPlayer(pair.Rider);
            // Both sides must agree: the Carrier's request names the Rider and the Rider's names
            // the Carrier.
            if (first == null || second == null || !Asks(first, pair.Rider, now) || !Asks(second, pair.Carrier, now))
            {
                continue;
            }

            // If the operation is refused, both requests stay and the next tick tries again.
            if (!PairShuffle.Request(OperationKind.RoleSwap, pair.Carrier, pair.Rider))
            {
                continue;
            }
            // Clearing both requests reaches each owner through OnRequestChanged, which drops
            // their pending state.
            Hashtable none = new() { ["BetterCoop.SwapRequest"] = null };
            first.SetCustomProperties(none);
            second.SetCustomProperties(none);
            return;
        }
    }

    // Whether a player's own properties ask to swap with this partner (a valid value from them,
    // not expired).
    private static bool Asks(Photon.Realtime.Player player, int partner, double now)
    {
        return ReadRequest(player) is (int who, double at) && who == partner && ServerClock.IsRecent(now, at, RequestSeconds);
    }

    private static (int partner, double at)? ReadRequest(Photon.Realtime.Player player)
    {
        // Any other type, length or an invalid time counts as no request.
        if (player.CustomProperties.TryGetValue("BetterCoop.SwapRequest", out object value)
            && value is object[] pair && pair.Length == 2 && pair[0] is int partner && pair[1] is double at && ServerClock.IsTime(at))
        {
            return (partner, at);
        }
        return null;
    }

    // A player's request changed: our own clears the mirrored request; the partner's tells us when
    // they offer a swap or withdraw their offer.
    internal static void OnRequestChanged(Photon.Realtime.Player player, Hashtable changed)
    {
        if (!changed.ContainsKey("BetterCoop.SwapRequest"))
        {
            return;
        }
        if (player.IsLocal)
        {
            // Another client, such as the master, may clear our property. The local pending state
            // follows it.
            if (ReadRequest(player) == null)
            {
                pending = null;
            }
            return;
        }

        Character you = Character.localCharacter;
        if (you == null || !PairRoster.TryGetPair(you, out Core.Pair pair) || pair.PartnerOf(PairRoster.ActorOf(you)) != player.ActorNumber)
        {
            return;
        }
        int actor = PairRoster.ActorOf(you);
        if (ReadRequest(player) is (int partner, double at) && partner == actor && ServerClock.IsRecent(PhotonNetwork.Time, at, RequestSeconds))
        {
            partnerOffered = true;
            // No offer notice while our own request is pending, since both asking starts the swap.
            if (pending == null)
            {
                CoopNotice.From(player.ActorNumber, NoticeKind.Memo, Strings.SwapOffered(KnownPlayers.NameOf(player, player.ActorNumber)));
            }
        }
        else if (partnerOffered)
        {
            partnerOffered = false;
            // A request cleared because a swap involving us just started is not a withdrawal.
            if (PairShuffle.Current is { Kind: OperationKind.RoleSwap } op && op.Involves(actor)
                && ServerClock.Since(PhotonNetwork.Time, op.At) < 5)
            {
                return;
            }
            CoopNotice.From(player.ActorNumber, NoticeKind.Memo, Strings.SwapWithdrawn(KnownPlayers.NameOf(player, player.ActorNumber)));
        }
    }

    private const float ToggleSeconds = 1f;
    private static float nextToggle;
}
