namespace BetterCoop.Core
{
    /// <summary>
    /// What the rider's body must do to follow the carrier's: die with a dead carrier,
    /// revive while the carrier lives, or wake up when unwell.
    /// </summary>
    internal enum RiderLifeAction
    {
        None,
        Die,
        Revive,
        Wake
    }

    internal static class SharedLifeRules
    {
        public const float RevivalGraceSeconds = 3f;

        public static RiderLifeAction Decide(bool carrierDead, bool riderDead, bool riderUnwell, float sinceRiderRevived)
        {
            if (carrierDead)
            {
                // Written as !(>=) so that a NaN time also waits. A rider revived less than 3 s
                // ago is not killed again.
                if (riderDead || !(sinceRiderRevived >= RevivalGraceSeconds)) return RiderLifeAction.None;
                return RiderLifeAction.Die;
            }
            // While the carrier lives, reviving the rider comes before waking it.
            if (riderDead) return RiderLifeAction.Revive;
            if (!riderUnwell) return RiderLifeAction.None;
            return RiderLifeAction.Wake;
        }
    }
}
