
namespace BetterCoop.Core
{
    /// <summary>
    /// Counts actions someone else took, in order, one per frame. The first count
    /// received is the starting point; the counter wraps.
    /// </summary>
    internal sealed class RelayedPresses
    {
        public const int MostWaiting = 3;
        private ushort latest;
        private ushort applied;
        private bool initialized;

        /// <summary>
        /// The first count is the baseline. Example: with 10 applied and 20 received, applied moves
        /// to 17, so three more steps return true. The ushort casts follow a wrap.
        /// </summary>
        public void Receive(ushort presses)
        {
            if (!initialized)
            {
                applied = presses;
                initialized = true;
            }
            latest = presses;
            // At most a few uses are kept waiting; older ones are skipped.
            if ((ushort)(latest - applied) > MostWaiting)
                applied = (ushort)(latest - MostWaiting);
        }

        public void Reset()
        {
            latest = 0;
            applied = 0;
            initialized = false;
        }

        /// <summary>Drops every use still waiting.</summary>
        public void Discard() => applied = latest;

        public bool Step()
        {
            // One use per call, so several waiting uses spread over frames.
            if (latest == applied) return false;
            applied++;
            return true;
        }
    }
}
