namespace BetterCoop.Core
{
    internal enum RescueStanding
    {
        Unpaired,
        Carrier,
        Rider,
    }

    /// <summary>
    /// The pairs a rescue was held with: the rescuer's and the rescued one's.
    /// </summary>
    internal readonly struct RescueHold
    {
        public RescueHold((int Owner, int Item)? rescuerPair, (int Owner, int Item)? rescuedPair)
        {
            RescuerPair = rescuerPair;
            RescuedPair = rescuedPair;
        }

        public (int Owner, int Item)? RescuerPair { get; }
        public (int Owner, int Item)? RescuedPair { get; }

        /// <summary>
        /// Nullable tuple equality: two missing pairs compare equal, so a hold begun without a pair
        /// stays the same while it still has none.
        /// </summary>
        public bool Same(RescueHold other) =>
            RescuerPair == other.RescuerPair && RescuedPair == other.RescuedPair;
    }

    internal static class RescueRules
    {
        /// <summary>The weight share of a rescued rider.</summary>
        public const float RescuedWeight = 1f / 5f;

        /// <summary>
        /// A rider is never rescued. Neither is anyone dead, carried, or not fully passed out.
        /// </summary>
        public static bool CanBeRescued(bool fullyPassedOut, bool dead, bool carried, RescueStanding standing) =>
            fullyPassedOut && !dead && !carried && standing != RescueStanding.Rider;

        /// <summary>
        /// A hold lasts only while the rule is on, the shared body is up, the pairs are
        /// not changing and both pairs are still the ones it began with.
        /// </summary>
        public static bool Keeps(RescueHold began, RescueHold now, bool ruleOn, bool sharedBodyUp, bool pairsChanging) =>
            ruleOn && sharedBodyUp && !pairsChanging && began.Same(now);
    }
}
