using System;
using BetterCoop.Core;
using BetterCoop.Ui;
using BetterCoop.Ui.Paper;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BetterCoop.Features;

/// <summary>
/// The pairing rows of the co-op page: the heading and notes, the board itself (see
/// <see cref="PairBoard"/>), and the troop leader's hand-in and reset stamps.
/// </summary>
internal static class PairRows
{
    /// <summary>
    /// The pairing board with its heading and notes. Before the group forms it edits the plan; once
    /// formed, the pairs themselves. Only the troop leader can move tiles and hand the draft in.
    /// </summary>
    public static PairBoard Add(
        PaperList list,
        ICoopRoom room,
        PairDraft draft,
        IPortraits portraits,
        bool leads,
        Action<int> moved,
        Action startOver,
        Action<Action> handIn,
        out RectTransform heading,
        Func<bool> fromLastRun = null)
    {
        // Read once, so the heading and the hand-in agree on what the board edits.
        var planning = !room.Formed;
        // Reads the captured flag, so the heading never switches mid-page if the group forms.
        heading = list.Header(() => planning ? Strings.MenuPairPlan : Strings.MenuPairs);

        // Before the group forms: how to plan, for the leader; that no plan exists yet, for the rest.
        if (planning)
        {
            // The leader always sees the planning help; the others see the no-plan note only while
            // the plan is empty.
            list.Note(() => leads ? Strings.MenuPlanHelp : Strings.MenuPlanNone, () => leads || room.Plan.Count == 0);
        }

        if (leads)
        {
            list.Note(() => Strings.MenuBoardHelp);

            // Shown while the draft holds changes not yet handed in.
            list.Note(() => Strings.MenuDraft, () => draft.Changed);

            // Shown while the draft was laid from the last run's pairings.
            list.Note(() => Strings.MenuPlanFromLastRun, () => fromLastRun?.Invoke() ?? false);
        }

        // Declared before the custom row so its selection lambda can capture it; that lambda
        // yields null until Build returns.
        PairBoard board = null;

        // The board sits in a custom row; its first tile takes the selection.
        var row = list.Custom("Board", () => { }, () => board?.First);

        // Built after the row exists, since the board is placed inside it.
        board = PairBoard.Build(
            row,
            list.Template,
            draft,
            portraits,
            room.NameOf,
            leads,
            moved);

        // Back is offered to the board first.
        list.OnBack(board.PutBack);

        if (leads)
        {
            // Enabled only for a changed draft that the rules accept. Plan and Approve check again
            // because the state may change between drawing and pressing.
            list.Stamp(() => Strings.MenuAssign, () => Strings.StampNotify,
                () =>
                {
                    if (planning)
                    {
                        Plan(room, draft, handIn);
                    }
                    else
                    {
                        Approve(room, draft, handIn);
                    }
                },
                () => draft.Changed && (planning ? PairingRules.IsPlan(draft.Pairs, room.Players) : !room.Busy && room.CanArrange(draft.Pairs)),
                () => planning ? Strings.AboutPlan : Strings.AboutAssign,

                // A dated postmark for the pairing being handed in.
                face: new PostmarkFace(() => Strings.PostmarkOffice, () => Strings.PostmarkDate(DateTime.Now)));

            // Throw the draft's changes away; shown only while there are any.
            list.Stamp(() => Strings.MenuAssignReset, () => Strings.StampCancel, startOver, null, null, () => draft.Changed);
        }

        return board;
    }

    /// <summary>Hand the draft in as the group's plan, once the rules accept it.</summary>
    private static void Plan(ICoopRoom room, PairDraft draft, Action<Action> handIn)
    {
        // Nothing changed: there is nothing to hand in.
        if (!draft.Changed)
        {
            return;
        }

        // Checked before handing in, so a refused plan changes nothing.
        if (!PairingRules.IsPlan(draft.Pairs, room.Players))
        {
            CoopNotice.Info(Strings.MenuAssignUnavailable);
            return;
        }

        // The order runs inside handIn; its outcome is reported by Order, with the plan's own
        // refusal text.
        handIn(() => TroopLeaderRows.Order(
            room.SetPlan(draft.Pairs),
            Strings.PlanUnavailable));
    }

    /// <summary>Hand the draft in as the group's pairs, once the room can arrange them.</summary>
    private static void Approve(ICoopRoom room, PairDraft draft, Action<Action> handIn)
    {
        // Nothing changed: there is nothing to hand in.
        if (!draft.Changed)
        {
            return;
        }

        // Checked before handing in, so a refusal leaves the pairs as they were.
        if (!room.CanArrange(draft.Pairs))
        {
            CoopNotice.Info(Strings.MenuAssignUnavailable);
            return;
        }

        // A refusal from Arrange reports the same text as a refusal from CanArrange.
        handIn(() => TroopLeaderRows.Order(room.Arrange(draft.Pairs), Strings.MenuAssignUnavailable));
    }
}
