using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterCoop.Core
{
    /// <summary>
    /// One room-wide run-rule switch. The order is the order of the bits in Net/RunRules.cs.
    /// </summary>
    internal enum RunRule
    {
        AllowOddPlayerCount,
        CarryWeight,
        CampfireShuffle,
        TimedShuffle,
        HandOverPlace,
        HandOverItems,
        RiderPicksFromBackpack,
        FollowRolePreferences,
        AllowSwapRequests,
        LatePairing,
        RescueCarry,
    }

    /// <summary>The kind of a pending pair change; None is "nothing waiting".</summary>
    internal enum OperationKind : byte
    {
        None,
        CampfireShuffle,
        TimedShuffle,
        OrderedShuffle,
        RoleSwap,
        LatePairing,
        PairAssignment,
    }

    /// <summary>
    /// A pending change to the pairing — a shuffle, role swap, late pairing or pair assignment —
    /// that lands when its countdown runs out.
    /// </summary>
    internal sealed class Operation
    {
        /// <summary>
        /// Request sets At to now plus this, and SecondsLeft shows 0 for anything further off than
        /// this.
        /// </summary>
        public const double CountdownSeconds = 3.0;

        /// <summary>How long before it lands that an operation locks.</summary>
        public const double LockLeadSeconds = 0.5;

        public Operation(int id, OperationKind kind, double at, int swapCarrier, int swapRider,
                         bool done, bool calledOff = false, IReadOnlyList<Pair> joining = null)
        {
            Id = id;
            Kind = kind;
            At = at;
            SwapCarrier = swapCarrier;
            SwapRider = swapRider;
            Done = done;
            CalledOff = calledOff;
            // A null joining list becomes empty, so Involves, Encode and Finished never see null.
            Joining = joining ?? Array.Empty<Pair>();
        }

        public int Id { get; }
        public OperationKind Kind { get; }
        public double At { get; }
        public int SwapCarrier { get; }
        public int SwapRider { get; }
        /// <summary>Pairs carried along with the operation. Empty when there are none.</summary>
        public IReadOnlyList<Pair> Joining { get; }
        public bool Done { get; }

        /// <summary>Whether it finished by being called off rather than carried out.</summary>
        public bool CalledOff { get; }

        public bool IsShuffle =>
            Kind == OperationKind.CampfireShuffle || Kind == OperationKind.TimedShuffle || Kind == OperationKind.OrderedShuffle;

        /// <summary>
        /// Shuffles and pair assignments involve everyone. Anything else involves only the two
        /// swapped players and whoever is in a joining pair.
        /// </summary>
        public bool Involves(int actor) =>
            IsShuffle || Kind == OperationKind.PairAssignment
                || actor == SwapCarrier || actor == SwapRider || Joining.Any(p => p.Contains(actor));

        /// <summary>An unfinished operation locks once it is within the lock lead of landing.</summary>
        public bool Locks(double now) => !Done && ServerClock.Since(now, At) >= -LockLeadSeconds;

        /// <summary>The same operation, marked as carried out.</summary>
        public Operation Finished() =>
            new Operation(Id, Kind, At, SwapCarrier, SwapRider, done: true, calledOff: false, Joining);

        /// <summary>Which setting each kind answers to. Null means no setting.</summary>
        public static RunRule? StartedBy(OperationKind kind)
        {
            switch (kind)
            {
                case OperationKind.CampfireShuffle: return RunRule.CampfireShuffle;
                case OperationKind.TimedShuffle: return RunRule.TimedShuffle;
                case OperationKind.RoleSwap: return RunRule.AllowSwapRequests;
                case OperationKind.LatePairing: return RunRule.LatePairing;
                default: return null;
            }
        }

        /// <summary>
        /// Id and At are kept, so a receiver can match the cancellation to the operation it ends.
        /// </summary>
        public Operation Cancelled() =>
            new Operation(Id, Kind, At, SwapCarrier, SwapRider, done: true, calledOff: true, Joining);

        /// <summary>
        /// A pending shuffle that has not landed yet is cancelled; any other pending operation is
        /// left alone. With nothing pending and a timed shuffle coming, a called-off timed shuffle
        /// is recorded at the current time.
        /// </summary>
        public static Operation CallOff(Operation current, bool timedComing, double now)
        {
            // A pending operation whose moment has come is left to land, even when it is a
            // shuffle.
            if (current != null && !current.Done)
            {
                return current.IsShuffle && ServerClock.Since(now, current.At) < 0
                    ? current.Cancelled()
                    : null;
            }

            if (!timedComing) return null;

            // The record is already done and called off, so nothing counts down; its Id is one
            // past the last (1 when there was none), and -1 stands for no swapped player.
            return new Operation((current?.Id ?? 0) + 1, OperationKind.TimedShuffle, now, -1, -1, done: true, calledOff: true);
        }

        /// <summary>
        /// The slot order here must match the indices Decode checks; Kind travels as a byte.
        /// </summary>
        public object[] Encode()
        {
            // At most 32 pairs, so the array stays within what Decode accepts.
            return new object[] { Id, (byte)Kind, At, SwapCarrier, SwapRider, Done, CalledOff,
                Joining.Take(32).SelectMany(p => new[] { p.Carrier, p.Rider }).ToArray() };
        }

        public static Operation Decode(object value)
        {
            object[] a = value as object[];
            // Any other shape, type or length is rejected with null rather than an exception,
            // since the value comes off the network.
            if (a == null || a.Length != 8 || !(a[0] is int) || !(a[1] is byte) || !(a[2] is double)
                || !(a[3] is int) || !(a[4] is int) || !(a[5] is bool) || !(a[6] is bool)
                || !(a[7] is int[] flat) || flat.Length > 64 || !ServerClock.IsTime((double)a[2]) || !Enum.IsDefined(typeof(OperationKind), a[1]))
            {
                return null;
            }
            var joining = new System.Collections.Generic.List<Pair>();
            // An odd trailing number is ignored; only whole carrier and rider couples become
            // pairs.
            for (int k = 0; k + 1 < flat.Length; k += 2) joining.Add(new Pair(flat[k], flat[k + 1]));

            return new Operation((int)a[0], (OperationKind)a[1], (double)a[2], (int)a[3], (int)a[4],
                                 (bool)a[5], (bool)a[6], PairingRules.Distinct(joining));
        }

        /// <summary>Seconds left, rounded up, so '3' shows until the last valid instant.</summary>
        public int SecondsLeft(double now)
        {
            double left = -ServerClock.Since(now, At);
            // A left of 2.1 shows 3 and 0.2 shows 1; more than CountdownSeconds, such as after a
            // clock jump, shows 0.
            return Done || left <= 0 || left > CountdownSeconds ? 0 : (int)Math.Ceiling(left);
        }
    }

    /// <summary>
    /// Holds back one shuffle asked for while another operation is still pending, so it can
    /// start once that one finishes.
    /// </summary>
    internal sealed class OperationQueue
    {
        /// <summary>
        /// Only one kind is held; None means nothing is waiting.
        /// </summary>
        private OperationKind waiting = OperationKind.None;

        /// <summary>Starts a new operation when nothing is pending. While one is, a shuffle is held
        /// back unless a shuffle is already counting or another is waiting; anything else is dropped.</summary>
        public Operation Request(Operation current, OperationKind kind, double now,
            int swapCarrier = -1, int swapRider = -1, IReadOnlyList<Pair> joining = null)
        {
            if (current != null && !current.Done)
            {
                bool shuffle = kind == OperationKind.CampfireShuffle || kind == OperationKind.TimedShuffle
                    || kind == OperationKind.OrderedShuffle;
                // A counting shuffle already covers a new one, and the first held shuffle wins;
                // every other request made while one is pending is dropped, and null means nothing
                // started.
                if (shuffle && !current.IsShuffle && waiting == OperationKind.None) waiting = kind;
                return null;
            }

            // Ids rise by one over the last operation, and the countdown starts from now.
            return new Operation((current?.Id ?? 0) + 1, kind, now + Operation.CountdownSeconds, swapCarrier, swapRider, done: false, calledOff: false, joining);
        }

        /// <summary>What lands once the current one finishes, if anything was asked meanwhile.</summary>
        public Operation After(Operation finished, double now)
        {
            if (waiting == OperationKind.None) return null;
            var kind = waiting;
            // Cleared before building the operation, so a held shuffle starts once only.
            waiting = OperationKind.None;
            return new Operation(finished.Id + 1, kind, now + Operation.CountdownSeconds, -1, -1, done: false, calledOff: false, joining: null);
        }

        public OperationKind Waiting => waiting;

        /// <summary>A freshly started run owes nothing to the last one.</summary>
        public void Clear() => waiting = OperationKind.None;
    }
}
