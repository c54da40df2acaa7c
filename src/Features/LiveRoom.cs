/*
 * Implements ICoopRoom by forwarding reads and orders to Photon's room state and to static helpers
 * for pairs, plans, shuffles, swaps, rules and carry records. Every order goes through Paced,
 * which gates it with a single static OrderPace keyed by the order's name. Rules and the shuffle
 * interval come from local config on the master client and from the synced rules elsewhere. Writes
 * to them only take effect on the master client.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Net;
using BetterCoop.Ui.Paper;
using UnityEngine;
using Zorro.Core;

namespace BetterCoop.Features
{
    /// <summary>
    /// Reads the live room.
    /// </summary>
    internal sealed class LiveRoom : ICoopRoom
    {
        /// <summary>
        /// Static, so all LiveRoom instances share one pace per order name.
        /// </summary>
        private static readonly OrderPace Pace = new OrderPace();

        public bool InRoom => PhotonNetwork.InRoom;
        public bool IsTroopLeader => PhotonNetwork.IsMasterClient;

        /// <summary>
        /// -1 when there is no master client.
        /// </summary>
        public int TroopLeader => PhotonNetwork.MasterClient?.ActorNumber ?? -1;
        public bool Formed => PairRoster.Formed;

        /// <summary>
        /// True while in a room but not on the island.
        /// </summary>
        public bool Planning => PhotonNetwork.InRoom && !GameHandler.IsOnIsland;
        public IReadOnlyList<Pair> Plan => PairPlans.Read();
        public IReadOnlyList<Pair> LastRunPairs => PairPlans.LastRun();
        public CarryRecord Record => CarryRecords.Shared;
        public RunReport Report => CarryRecords.Report;
        /// <summary>
        /// 0 when there is no RunManager.
        /// </summary>
        public double RunSeconds => RunManager.Instance != null ? RunManager.Instance.TimeSinceRunStarted : 0d;

        public bool Present(string id)
        {
            // An id matches either the known player id or "#" plus the actor number, so actor 3
            // also matches "#3". Inactive players never count, and the result is false outside a
            // room.
            return PhotonNetwork.InRoom && PhotonNetwork.PlayerList.Any(p => !p.IsInactive && (KnownPlayers.IdOf(p) == id || ("#" + p.ActorNumber) == id));
        }

        public int Me
        {
            get
            {
                var p = Character.localCharacter;
                // Without a local character this falls back to Photon's local actor number, or -1
                // if there is none.
                return p is null ? (PhotonNetwork.LocalPlayer?.ActorNumber ?? -1) : PairRoster.ActorOf(p);
            }
        }

        /// <summary>
        /// Players and Unmodded split PlayerList: the local player is always in Players, and any
        /// other player goes to Players only if RoomProtocol.Speaks is true for them.
        /// </summary>
        public IReadOnlyList<int> Players => PhotonNetwork.PlayerList.Where(p => p.IsLocal || RoomProtocol.Speaks(p)).Select(p => p.ActorNumber).ToList();
        public IReadOnlyList<int> Unmodded => PhotonNetwork.PlayerList.Where(p => !p.IsLocal && !RoomProtocol.Speaks(p)).Select(p => p.ActorNumber).ToList();
        public bool Resting => RoomProtocol.Resting;

        public string ModVersionOf(int actor)
        {
            var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            // Null when there is no current room or the actor is not in it.
            return player == null ? null : ModPresence.VersionOf(player);
        }

        public IReadOnlyList<Pair> Pairs => PairRoster.Pairs;

        public RolePreference Preference
        {
            get { return CoopConfig.RolePreference.Value; }
            set { CoopConfig.RolePreference.Value = value; }
        }

        public bool SwapPending => RoleSwap.Pending;
        public bool CanAskSwap => RoleSwap.CanRequest(out _);
        public bool PartnerAsksSwap => RoleSwap.PartnerAsks;

        public bool Busy => PairShuffle.Busy;
        public double? SecondsToTimedShuffle => PairShuffle.SecondsToTimedShuffle();

        public int ShuffleMinutes
        {
            // A client reads it off the synced rule. Shown in minutes.
            get
            {
                // Seconds are rounded to whole minutes, so 300 seconds shows as 5.
                if (!IsTroopLeader) return (int)System.Math.Round(RunRules.TimedShuffleSeconds / 60d);
                // The leader reads its own config, clamped by ShuffleInterval.
                return ShuffleInterval.Clamp(CoopConfig.TimedShuffleInterval.Value);
            }
            set
            {
                // Writes from a non-leader are dropped without notice.
                if (IsTroopLeader) CoopConfig.TimedShuffleInterval.Value = value;
            }
        }

        public string NameOf(int actor) { return KnownPlayers.NameOf(actor); }

        public void ToggleSwap() { RoleSwap.Toggle(); }

        /// <summary>
        /// Returns TooSoon without running the order when the pace for that name is not ready.
        /// </summary>
        private static OrderOutcome Paced(string order, System.Func<OrderOutcome> run)
        {
            var now = Time.unscaledTimeAsDouble;
            if (!Pace.Ready(order, now)) return OrderOutcome.TooSoon;
            var outcome = run();
            // Only Done or Busy start the wait, so a Refused order can be retried at once.
            if (outcome == OrderOutcome.Done || outcome == OrderOutcome.Busy) Pace.Went(order, now);
            return outcome;
        }

        private static OrderOutcome DoneIf(bool done) { return done ? OrderOutcome.Done : OrderOutcome.Refused; }

        public OrderOutcome Shuffle()
        {
            return Paced("Shuffle", () => PairShuffle.Order(OperationKind.OrderedShuffle));
        }

        public OrderOutcome Recover()
        {
            return Paced("Recover", () => DoneIf(CarryKeeper.RequestRecovery()));
        }

        public bool CanCallOffShuffle => PairShuffle.CanCallOff;

        public OrderOutcome CallOffShuffle()
        {
            return Paced("CallOffShuffle", () => DoneIf(PairShuffle.CallOff()));
        }

        public bool CanArrange(IReadOnlyList<Pair> pairs) { return PairShuffle.CanArrange(pairs); }

        public OrderOutcome Arrange(IReadOnlyList<Pair> pairs)
        {
            // A failed request reads as Busy while a shuffle is running, and as Refused otherwise.
            return Paced("Arrange", () => PairShuffle.RequestAssignment(pairs) ? OrderOutcome.Done
                : PairShuffle.Busy ? OrderOutcome.Busy
                : OrderOutcome.Refused);
        }

        public OrderOutcome SetPlan(IReadOnlyList<Pair> plan)
        {
            return Paced("SetPlan", () => DoneIf(PairPlans.Announce(plan)));
        }

        public IReadOnlyList<Pair> DrawPlan() { return PairPlans.Draw(); }

        // A client cannot change a rule.
        public bool Rule(RunRule rule)
        {
            // The leader reads its local entry, and others read the synced value.
            return IsTroopLeader ? RunRules.Entry(rule).Value : RunRules.Is(rule);
        }

        public void SetRule(RunRule rule, bool on)
        {
            if (IsTroopLeader) RunRules.Entry(rule).Value = on;
        }

        /// <summary>
        /// Does nothing here.
        /// </summary>
        public void Tick(float seconds)
        {
        }
    }
}
