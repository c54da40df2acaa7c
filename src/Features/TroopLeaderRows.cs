using System;
using BetterCoop.Core;
using BetterCoop.Ui;
using BetterCoop.Ui.Paper;

namespace BetterCoop.Features;

/// <summary>
/// The troop leader's block at the foot of the page: the shuffle, call-off and recover stamps.
/// </summary>
internal static class TroopLeaderRows
{
    /// <summary>
    /// The troop leader's stamps: shuffle the pairs (or draw a plan before the group forms), call off
    /// a pending shuffle, and recover the previous pairs.
    /// </summary>
    public static void Add(PaperList list, ICoopRoom room, Action drawPlan, Action showPairs)
    {
        list.Header(() => Strings.MenuTroopLeader);

        // Once formed the stamp orders a shuffle; before that it draws a plan into the draft.
        list.Stamp(() => room.Formed ? Strings.MenuShuffleNowLabel : Strings.MenuShufflePlanLabel, () => Strings.StampShuffle, () =>
        {
            // Once formed, the pairs are brought into view only when the shuffle is queued; busy,
            // too soon or refused end here after the notice.
            if (room.Formed)
            {
                if (Order(room.Shuffle(), Strings.MenuBusy) != OrderOutcome.Queued)
                {
                    return;
                }
            }
            else
            {
                // Before forming, the draw never fails, so the pairs are always brought into view.
                drawPlan();
            }

            // Bring the pairs into view after the draw.
            showPairs();
        }, () => !room.Busy, () => room.Formed ? Strings.AboutShuffleNow : Strings.AboutShufflePlan, () => room.Formed || room.Planning, null,

        // A postmark-ink double ring.
        face: new SealFace(StampShape.DoubleRing, FormDrawing.PostmarkInk, () => Strings.SealOrders, () => Strings.SealTroop, 7),

        true);

        // Call off a pending shuffle, shown while one is timed or running, with its time left.
        list.Stamp(() => Strings.MenuCallOffLabel, () => Strings.StampCallOff, () => Order(room.CallOffShuffle(), Strings.CallOffUnavailable),
            () => room.CanCallOffShuffle, () => Strings.AboutCallOff, () => room.Formed && (room.SecondsToTimedShuffle.HasValue || room.Busy),
            () => room.Busy ? Strings.MenuShuffleNow : room.SecondsToTimedShuffle is { } left ? Strings.Clock(left) : string.Empty,

            // A dated postmark-ink duplex.
            new SealFace(StampShape.Duplex, FormDrawing.PostmarkInk, () => Strings.PostmarkOffice, () => Strings.PostmarkDate(DateTime.Now), 8), true);

        // Recover the previous pairs, once the group is formed.
        list.Stamp(() => Strings.MenuRecover, () => Strings.StampRestore, () => Order(room.Recover(), Strings.MenuBusy),
            null, () => Strings.AboutRecover, () => room.Formed, null,

            // A violet inspection stamp.
            face: new SealFace(StampShape.Inspection, FormDrawing.StampViolet, () => Strings.SealInspected, () => Strings.SealTroop, 12), true);
    }

    /// <summary>
    /// Hand an order to the running game and tell the player how it went: queued, busy, too soon or
    /// refused (with the given text); any other outcome says nothing. Returns the outcome unchanged.
    /// </summary>
    internal static OrderOutcome Order(OrderOutcome outcome, string refused)
    {
        // Outcomes other than the four listed give no notice.
        var note = outcome switch
        {
            OrderOutcome.Queued => Strings.ShuffleQueued,
            OrderOutcome.Busy => Strings.MenuBusy,
            OrderOutcome.TooSoon => Strings.MenuTooSoon,
            OrderOutcome.Refused => refused,
            _ => null
        };

        if (note != null)
        {
            CoopNotice.Info(note);
        }

        // Returned as received, so callers can branch on it, as the shuffle stamp does with
        // Queued.
        return outcome;
    }
}
