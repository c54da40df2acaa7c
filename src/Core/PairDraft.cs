using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterCoop.Core
{
    /// <summary>
    /// The host's board while a pairing is being agreed — the laid-out form, not the committed
    /// one. It holds rows of carrier and rider seats and the players left unpaired, and always
    /// keeps one empty row at the end so there is somewhere to move a player to.
    /// </summary>
    internal sealed class PairDraft
    {
        /// <summary>
        /// A row may be half filled, with one seat empty; only full rows count as pairs.
        /// </summary>
        private readonly List<(int? Carrier, int? Rider)> rows = new List<(int? Carrier, int? Rider)>();
        private readonly List<int> unpaired = new List<int>();
        /// <summary>
        /// The pairs in place at the last Reset; Changed and Follow compare against them.
        /// </summary>
        private List<Pair> basis = new List<Pair>();

        public PairDraft(IReadOnlyList<Pair> pairs, IReadOnlyList<int> players) { Reset(pairs, players); }

        /// <summary>A row's two seats and who sits there — nobody, for the empty one.</summary>
        public IReadOnlyList<(int? Carrier, int? Rider)> Rows => rows;

        /// <summary>Who is left, in order.</summary>
        public IReadOnlyList<int> Unpaired => unpaired;

        /// <summary>The form as it stands — full rows only, which is what the commit sends.</summary>
        public IReadOnlyList<Pair> Pairs => rows.Where(r => r.Carrier.HasValue && r.Rider.HasValue)
                                                .Select(r => new Pair(r.Carrier.Value, r.Rider.Value)).ToList();

        /// <summary>Whether the form has been touched since it was reset to what is actually in place.</summary>
        public bool Changed => !Same(Pairs, basis);

        public void Reset(IReadOnlyList<Pair> pairs, IReadOnlyList<int> players)
        {
            // Copied, so later changes to the caller's list do not alter the basis.
            basis = pairs.ToList();
            Lay(pairs, players);
        }

        /// <summary>
        /// Lays the pairs out as they stand, with the players no pair holds left unpaired.
        /// </summary>
        public void Lay(IReadOnlyList<Pair> pairs, IReadOnlyList<int> players)
        {
            rows.Clear();
            rows.AddRange(pairs.Select(p => ((int?)p.Carrier, (int?)p.Rider)));
            unpaired.Clear();
            // Pair members are seated even when absent from players; only players with no pair are
            // added to the waiting list, in the given order.
            unpaired.AddRange(players.Where(a => !pairs.Any(p => p.Contains(a))));
            Tidy();
        }

        /// <summary>
        /// Carries the form through a change that arrived on its own — somebody dropped or
        /// joined — without unseating anyone who is still there. If the pairs differ from the
        /// ones the form was reset to, the form is reset to the new ones instead.
        /// </summary>
        public void Follow(IReadOnlyList<Pair> pairs, IReadOnlyList<int> players)
        {
            // When the pairs in place have changed, the host's unsaved edits are discarded.
            if (!Same(pairs, basis)) { Reset(pairs, players); return; }

            for (int i = 0; i < rows.Count; i++)
            {
                var (carrier, rider) = rows[i];
                // A departed player's seat is emptied but the row is kept, so the partner stays
                // seated; Tidy then drops rows left fully empty.
                rows[i] = (Present(carrier), Present(rider));
            }
            unpaired.RemoveAll(a => !players.Contains(a));
            // Newcomers go to the end of the waiting list, and only if not already seated or
            // waiting.
            unpaired.AddRange(players.Where(a => !rows.Any(r => r.Carrier == a || r.Rider == a) && !unpaired.Contains(a)));

            int? Present(int? actor) => actor.HasValue && players.Contains(actor.Value) ? actor.Value : null;
            Tidy();
        }

        /// <summary>Who holds a slot — nobody for a position not there, or an empty seat.</summary>
        public int? At(Slot slot)
        {
            switch (slot.Kind)
            {
                // An out-of-range index gives nobody rather than throwing.
                case SlotKind.Carrier: return slot.Index >= 0 && slot.Index < rows.Count ? rows[slot.Index].Carrier : null;
                case SlotKind.Rider: return slot.Index >= 0 && slot.Index < rows.Count ? rows[slot.Index].Rider : null;
                case SlotKind.Unpaired: return slot.Index >= 0 && slot.Index < unpaired.Count ? unpaired[slot.Index] : null;
                default: return null;
            }
        }

        /// <summary>Where somebody sits, or nowhere.</summary>
        public Slot? Find(int actor)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                // The carrier seat is checked before the rider seat, and the first match wins.
                if (rows[i].Carrier == actor) return new Slot(SlotKind.Carrier, i);
                if (rows[i].Rider == actor) return new Slot(SlotKind.Rider, i);
            }
            int w = unpaired.IndexOf(actor);
            return w >= 0 ? new Slot(SlotKind.Unpaired, w) : null;
        }

        /// <summary>
        /// Puts whatever is in one slot into the other, moving it or swapping with what is there.
        /// Rows left empty are then removed, keeping one empty row at the end.
        /// </summary>
        public bool Move(Slot from, Slot to)
        {
            int? atFrom = At(from);
            // The source must hold somebody; the destination may be empty, and a move onto itself
            // does nothing.
            if (atFrom == null || !OnBoard(to) || from == to) return false;
            int actor = atFrom.Value;
            int? atTo = At(to);

            if (from.Kind == SlotKind.Unpaired && to.Kind == SlotKind.Unpaired)
            {
                // A reorder inside the waiting row — the destination lands where it is shown.
                unpaired.RemoveAt(from.Index);
                // Removing first shifts later places down by one; the clamp puts a move past the
                // end last. With A, B, C waiting, moving A to place 3 gives B, C, A.
                unpaired.Insert(Math.Min(to.Index, unpaired.Count), actor);
                return true;
            }

            if (to.Kind == SlotKind.Unpaired)
            {
                // What used to sit in the seat is waiting instead, so nobody is lost from reach.
                Put(from, atTo);
                // A place past the end of the waiting list is always empty, so the player is
                // appended and the seat cleared; an occupied place swaps the two.
                if (atTo.HasValue) unpaired[to.Index] = actor; else unpaired.Add(actor);
            }
            else if (from.Kind == SlotKind.Unpaired)
            {
                Put(to, actor);
                // A seated player is sent to the place in the waiting list the mover left.
                if (atTo.HasValue) unpaired[from.Index] = atTo.Value; else unpaired.RemoveAt(from.Index);
            }
            else
            {
                // Swaps two seats, or empties the source when the target was empty; within one row
                // this swaps roles.
                Put(to, actor);
                Put(from, atTo);
            }
            Tidy();
            return true;
        }

        private bool OnBoard(Slot slot)
        {
            // The position just past the waiting list is where a move to its end lands.
            return slot.Kind == SlotKind.Unpaired ? slot.Index >= 0 && slot.Index <= unpaired.Count : slot.Index >= 0 && slot.Index < rows.Count;
        }

        private void Put(Slot slot, int? actor)
        {
            // Only called with a carrier or rider slot whose row exists.
            var (carrier, rider) = rows[slot.Index];
            rows[slot.Index] = slot.Kind == SlotKind.Carrier ? (actor, rider) : (carrier, actor);
        }

        /// <summary>Rows left fully empty are dropped — but one empty row is kept at the bottom,
        /// so there is always somewhere to move a player to and a pair can always be broken
        /// apart.</summary>
        private void Tidy()
        {
            // Removing all empty rows and adding one leaves exactly one fully empty row, always
            // last.
            rows.RemoveAll(r => !r.Carrier.HasValue && !r.Rider.HasValue);
            rows.Add((null, null));
        }

        private static bool Same(IReadOnlyList<Pair> a, IReadOnlyList<Pair> b) =>
            a.Count == b.Count && a.All(p => b.Any(q => q.Carrier == p.Carrier && q.Rider == p.Rider));
    }
}
