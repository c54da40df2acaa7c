using System;
using System.Collections.Generic;
using BetterCoop.Core;
using BetterCoop.Ui;
using BetterCoop.Ui.Paper;
using UnityEngine;
using Zorro.ControllerSupport;

namespace BetterCoop.Features;

/// <summary>
/// The co-op menu page: the player's own rows, the pairing board and the troop leader's controls.
/// </summary>
internal sealed class RosterPage : PaperPage
{
    /// <summary>
    /// Live defaults give Fill and Tick a room and portraits before Show is first called.
    /// </summary>
    private ICoopRoom room = new LiveRoom();
    private IPortraits portraits = new LivePortraits();
    private PairDraft draft;
    private PairBoard board;
    private RectTransform pairsHeading;
    private IReadOnlyDictionary<int, Vector3> places;

    // The run's report is a page of its own, one level below this form.
    private RunReportPage reportPage;

    // Whether the last run's pairings have already been offered for the plan being made.
    private bool offeredLastRun;

    /// <summary>Arm this page for a room and its crew, and lay the board out afresh.</summary>
    public void Show(ICoopRoom shown, IPortraits faces)
    {
        // Show swaps in the room and portraits the page reads from; nothing here keeps state from
        // the previous room except the last-run flags.
        room = shown;
        portraits = faces;
        // Dropping the draft makes the next Fill seed a new one from this room's pairs or plan, so
        // edits made for another room never carry over.
        draft = null;

        Refill();
    }

    protected override string Shape() => room.Shape();

    /// <summary>
    /// Only the troop leader's own changed draft counts, and only while in the room and no shuffle
    /// is running.
    /// </summary>
    protected override bool HasDraft => draft is { Changed: true } && room.InRoom && room.IsTroopLeader && !room.Busy;

    protected override string FormNumber() => Strings.FormTitle;

    protected override string FormNote() => room.InRoom ? Strings.FormMembers(room.Players.Count + room.Unmodded.Count) : string.Empty;

    /// <summary>
    /// The serial is the leader's name hash taken modulo 10,000,000, so it always fits seven digits
    /// and the cast to int cannot overflow; without a troop leader (a negative actor) it stays
    /// empty.
    /// </summary>
    protected override string FormSerial() =>
        room.InRoom && room.TroopLeader >= 0
            ? Strings.Serial((int)(FormDrawing.Hash(room.NameOf(room.TroopLeader)) % 10_000_000U))
            : string.Empty;

    protected override void Fill(PaperList list)
    {
        // While resting the page stops after the header, the note and the makers; no board, record
        // or controls are built.
        if (room.InRoom && room.Resting)
        {
            list.Header(() => Strings.MenuYou);
            list.Note(() => Strings.Resting(room.NameOf(room.TroopLeader), room.ModVersionOf(room.TroopLeader), "0.7.1"));
            Makers.Add(list);
            return;
        }

        var leads = room.InRoom && room.IsTroopLeader;

        PlayerRows.Add(list, room);

        // The last run's report, while it is still on hand.
        if (room.HasReport())
        {
            ReportRows.Add(list, room, OpenReport);
        }

        // The pairing board: the room's own pairs once the group is formed, the plan until then. The
        // troop leader edits a draft of his own; everyone else reads a fresh one.
        board = null;
        // Cleared on every fill so a page without the board holds no stale references; ShowPairs
        // and AfterRefill test for null.
        pairsHeading = null;
        if (room.Formed || room.Planning)
        {
            PairDraft shown;
            if (leads)
            {
                // The leader's draft survives refills so edits are kept; Follow is called on every
                // fill with the current basis and players.
                draft ??= new PairDraft(Basis(), room.Players);
                draft.Follow(Basis(), room.Players);
                // Runs after Follow, so the last-run offer sees the draft as it stands this fill.
                StartFromLastRun(draft);
                shown = draft;
            }
            else
            {
                // Everyone else gets a throwaway draft each fill, so they always see the current
                // pairs or plan.
                shown = new PairDraft(Basis(), room.Players);
            }

            board = PairRows.Add(
                list,
                room,
                shown,
                portraits,
                leads,
                Moved,
                StartOver,
                HandIn,
                out pairsHeading,
                () => fromLastRun && shown.Changed);
        }

        // Players without the mod are listed on their own, never paired.
        UnmoddedRows.Add(list, room);

        if (room.Formed)
        {
            RecordRows.Add(list, () => room.Record, room.Present);
        }

        if (leads)
        {
            TroopLeaderRows.Add(list, room, DrawPlan, ShowPairs);
        }

        if (room.InRoom)
        {
            RunRuleRows.Add(list, room, leads);
        }

        PlayerRows.Sign(list, room);
        Makers.Add(list);
    }

    protected override void Tick() => room.Tick(Time.unscaledDeltaTime);

    /// <summary>Redraw the board; with a controller also select whoever has just been moved.</summary>
    private void Moved(int actor)
    {
        board?.Redraw();

        // Only the controller's selection follows a move; keyboard and mouse keep theirs.
        if (InputHandler.GetCurrentUsedInputScheme() == InputScheme.Gamepad)
        {
            board?.Select(actor);
        }
    }

    /// <summary>Forget the draft so it re-seeds from the current pairs or plan.</summary>
    protected override void DropDraft() => StartOver();

    /// <summary>The last run's report, one level down: built once, told the room it reads, then shown.</summary>
    private void OpenReport()
    {
        // The report page is created once and reused on later opens.
        reportPage ??= CreateChild<RunReportPage>(() => Strings.MenuRunReport);
        reportPage.Show(room);
        reportPage.Open();
    }

    /// <summary>
    /// Pre-fill an untouched draft from the pairings the previous run was played in, so handing the
    /// same couples out again is a single press. Offered once until the group forms again.
    /// </summary>
    private void StartFromLastRun(PairDraft planDraft)
    {
        if (room.Formed)
        {
            // Once formed, the next plan starts fresh.
            offeredLastRun = false;
            // Both flags clear together, so the note cannot outlive the offer it describes.
            fromLastRun = false;
            return;
        }

        // A plan already made, or a draft already changed, stands.
        if (offeredLastRun || room.Plan.Count > 0 || planDraft.Changed)
        {
            return;
        }

        // Marked before the count test, so an empty last run also uses up the offer.
        offeredLastRun = true;
        IReadOnlyList<Pair> lastRun = room.LastRunPairs;
        if (lastRun.Count > 0)
        {
            planDraft.Lay(lastRun, room.Players);
            fromLastRun = true;
        }
    }

    // Which pairing the draft starts from: the room's pairs once formed, its plan until then.
    private IReadOnlyList<Pair> Basis() => room.Formed ? room.Pairs : room.Plan;

    // Lay freshly drawn pairs into the draft, ready to be handed in.
    private void DrawPlan()
    {
        // There is no draft before the first fill as troop leader, or after Show until the next
        // fill.
        if (draft == null)
        {
            return;
        }

        // A drawn plan no longer comes from the last run.
        fromLastRun = false;
        draft.Lay(room.DrawPlan(), room.Players);
        board?.Redraw();
    }

    // After a draw, bring the pairing section into view.
    private void ShowPairs()
    {
        if (pairsHeading != null && board != null)
        {
            ShowPart(pairsHeading, (RectTransform)board.transform);
        }
    }

    /// <summary>
    /// Tile places are captured before the rebuild; without them the new tiles would appear in
    /// place with no glide.
    /// </summary>
    protected override void BeforeRefill() => places = board != null ? board.Places() : null;

    protected override void AfterRefill()
    {
        if (board != null && places != null)
        {
            // The rebuilt tiles glide from where they lay to their new places, so a change reads as
            // a motion rather than a flicker.
            board.GlideFrom(places);
        }

        // Cleared so places from one refill never carry into the next.
        places = null;
    }

    /// <summary>Throw the draft's changes away, back to the current pairs or plan.</summary>
    private void StartOver()
    {
        // Reset uses the same basis as seeding, so after it the draft reports no change.
        draft?.Reset(Basis(), room.Players);
        board?.Redraw();
    }

    // Whether the draft was laid from the last run's pairings.
    private bool fromLastRun;
}
