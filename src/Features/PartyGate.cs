/*
 * Harmony prefixes on BoardingPass.StartGame and AirportCheckInKiosk.LoadIslandMaster return
 * AllowDeparture's answer, and a false answer skips the game's method. AllowDeparture lets every
 * departure through while RoomProtocol.Resting is set. Otherwise it builds a member list from the
 * room, asks PartyGateRules for a verdict, logs any unmodded players, and warns only when an odd
 * player count is the reason for the block.
 */
using System.Collections.Generic;
using BetterCoop.Core;
using BetterCoop.Net;
using BetterCoop.Ui;
using HarmonyLib;
using Photon.Pun;

namespace BetterCoop.Features
{
    [HarmonyPatch]
    [HarmonyWrapSafe]
    internal static class PartyGate
    {
        /// <summary>
        /// Outside a room the list stays empty and goes to PartyGateRules as is. A player is listed
        /// when they are remote without the protocol, when they hold a seat, or when seats are not
        /// overfull. So once Seats.Overfull is true, unseated local or modded players are left out.
        /// The bool marks the local player and protocol speakers as modded.
        /// </summary>
        private static PartyGateVerdict Evaluate()
        {
            var members = new List<PartyMember>();
            if (PhotonNetwork.InRoom)
            {
                foreach (var player in PhotonNetwork.PlayerList)
                {
                    if ((!player.IsLocal && !RoomProtocol.Speaks(player))
                        || Seats.Has(player) || !Seats.Overfull)
                    {
                        members.Add(new PartyMember(
                            KnownPlayers.NameOf(player, player.ActorNumber),
                            player.IsLocal || RoomProtocol.Speaks(player)));
                    }
                }
            }
            return PartyGateRules.Evaluate(members, RunRules.AllowOddPlayerCount);
        }

        private static bool AllowDeparture(string source)
        {
            if (RoomProtocol.Resting)
            {
                return true;
            }

            var verdict = Evaluate();
            if (verdict.Unmodded.Count > 0)
            {
                Plugin.Log.LogInfo("Unmodded Player(s) in the party: " + string.Join(", ", verdict.Unmodded) + ".");
            }

            if (verdict.CanDepart)
            {
                return true;
            }

            // A block is always logged with the pairable count, but the on-screen warning appears
            // only in the odd-count case.
            Plugin.Log.LogInfo($"Departure blocked at {source} with {verdict.PairableCount} players who can pair.");
            if (verdict.OddCountBlocked)
            {
                CoopNotice.Warning(Strings.OddPlayerCount(verdict.PairableCount, verdict.Unmodded.Count));
            }
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BoardingPass), nameof(BoardingPass.StartGame))]
        private static bool BeforeBoardingPassStart()
        {
            return AllowDeparture("boarding pass");
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(AirportCheckInKiosk), nameof(AirportCheckInKiosk.LoadIslandMaster))]
        private static bool BeforeHostLoadsIsland()
        {
            return AllowDeparture("host island load");
        }
    }
}
