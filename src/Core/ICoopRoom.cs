using System.Collections.Generic;

namespace BetterCoop.Core
{
    /// <summary>
    /// The result of an order given from the page: started, held back until the pending change
    /// lands, refused while a change runs, given again too soon, or refused.
    /// </summary>
    internal enum OrderOutcome
    {
        Done,
        Queued,
        Busy,
        TooSoon,
        Refused,
    }

    /// <summary>
    /// The room as the co-op page reads and orders it: its players, pairs, plan, record and report,
    /// and the troop leader's orders. Every surface reads this one source (see CoopRooms).
    /// </summary>
    internal interface ICoopRoom
    {
        bool InRoom { get; }
        bool IsTroopLeader { get; }

        /// <summary>-1 when there is none.</summary>
        int TroopLeader { get; }
        bool Formed { get; }
        bool Planning { get; }
        IReadOnlyList<Pair> Plan { get; }
        IReadOnlyList<Pair> LastRunPairs { get; }
        CarryRecord Record { get; }
        RunReport Report { get; }
        double RunSeconds { get; }
        bool Present(string id);
        int Me { get; }
        IReadOnlyList<int> Players { get; }
        IReadOnlyList<int> Unmodded { get; }
        bool Resting { get; }

        /// <summary>Null for a player without the mod.</summary>
        string ModVersionOf(int actor);
        IReadOnlyList<Pair> Pairs { get; }
        RolePreference Preference { get; set; }
        bool SwapPending { get; }
        bool CanAskSwap { get; }
        bool PartnerAsksSwap { get; }
        bool Busy { get; }
        double? SecondsToTimedShuffle { get; }
        int ShuffleMinutes { get; set; }
        string NameOf(int actor);
        void ToggleSwap();
        OrderOutcome Shuffle();
        OrderOutcome Recover();
        bool CanCallOffShuffle { get; }
        OrderOutcome CallOffShuffle();
        bool CanArrange(IReadOnlyList<Pair> pairs);
        OrderOutcome Arrange(IReadOnlyList<Pair> pairs);
        OrderOutcome SetPlan(IReadOnlyList<Pair> plan);
        IReadOnlyList<Pair> DrawPlan();
        bool Rule(RunRule rule);
        void SetRule(RunRule rule, bool on);

        /// <summary>Advances the room by the frame's unscaled seconds.</summary>
        void Tick(float seconds);
    }
}
