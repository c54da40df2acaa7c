using System;
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Ui;
using BetterCoop.Ui.Notices;

namespace BetterCoop.Features;

/// <summary>
/// Feeds the <see cref="PairLetter"/> from the Operation the Host is running and from the
/// roster once it lands.
/// </summary>
internal static class PairLetters
{
    /// <summary>
    /// These portraits are shared by every opening of the paper.
    /// </summary>
    static readonly Ui.Paper.LivePortraits Portraits = new();

    /// <summary>Seconds to hold the paper after the roster it showed has landed.</summary>
    const float AfterChange = 3f;

    /// <summary>Seconds to hold it after a Pair formed with no Operation behind it.</summary>
    const float AfterForming = 5f;

    /// <summary>
    /// A different Operation id reopens the paper and re-reads the preview and the before state.
    /// </summary>
    static int followedId;

    /// <summary>
    /// Who the roll has us with, read once when the paper opens.
    /// </summary>
    static (int? actor, bool? carrying)? preview;

    /// <summary>Who carries, as of when the paper opened.</summary>
    static (int? actor, bool? carrying) before;

    static bool closing;

    /// <summary>
    /// Fills the open paper with this Operation's reading. Returns <c>false</c> when there is
    /// no board to draw on.
    /// </summary>
    /// <param name="op">The current Operation.</param>
    /// <param name="secondsLeft">
    /// Whole seconds until the hand-off lands.
    /// </param>
    public static bool Follow(Operation op, int secondsLeft)
    {
        PairLetter letter = NoticeBoard.Letter;
        if (letter == null)
        {
            return false;
        }

        int me = Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber;

        if (op.Id != followedId)
        {
            // Returning true here means the board exists, even though nothing is drawn.
            if (op.Done)
            {
                // The previous Operation finished while the paper was away, and its successor
                // has not opened yet; say nothing rather than show the last one served.
                return true;
            }

            followedId = op.Id;
            // This clears the close guard left by the previous Operation.
            closing = false;
            preview = PairLetterPlan.Preview(
                op.Kind, me, op.SwapCarrier, op.SwapRider,
                // LatePairing carries its Joining list itself; PairAssignment's is read from
                // the room's Assignment.
                op.Kind == OperationKind.LatePairing
                    ? op.Joining
                    : op.Kind == OperationKind.PairAssignment
                        ? Arrangement.Decode(Net.RoomProtocol.Get("BetterCoop.Assignment"), op.Id)
                        : null);

            // The carrier is captured at opening so later readings can be compared against it.
            Pair mine = PairRoster.Pairs.FirstOrDefault(p => p.Contains(me));
            before = (
                mine?.PartnerOf(me),
                mine is null ? null : mine.Carrier == me);
            letter.Open(
                Strings.LetterHeading(op.Kind),
                Portraits,
                NameOf,
                me);

            NoticeBoard.Chime(bad: false);
        }

        // A called-off Operation shows the roster's current Pair, which is the one that stays.
        if (op.CalledOff)
        {
            Pair staying = PairRoster.Pairs.FirstOrDefault(p => p.Contains(me));
            letter.Show(
                staying?.PartnerOf(me), staying is null ? null : staying.Carrier == me,
                known: true,
                Strings.LetterCalledOff, Strings.LetterStays);

            // The close timer is scheduled only once, although this runs on every call.
            if (!closing)
            {
                closing = true;
                letter.CloseAfter(AfterChange);
            }

            return true;
        }

        if (op.Done)
        {
            // The write has landed: the paper holds the pairing it just served and closes
            // after the change pause.
            Pair now = PairRoster.Pairs.FirstOrDefault(p => p.Contains(me));
            int? actor = now?.PartnerOf(me);
            bool? carrying = now is null ? null : now.Carrier == me;
            PairChangeForMe served = PairLetterPlan.ChangeFor(
                before.actor, before.carrying, actor, carrying, known: true);

            letter.Show(actor, carrying, known: true, Strings.LetterArrived, Strings.LetterDoneFor(served));
            if (!closing)
            {
                closing = true;
                letter.CloseAfter(AfterChange);
            }

            return true;
        }

        (int? actor, bool? carrying) result = preview ?? (null, null);
        // A shuffle's outcome is not known before it lands.
        bool known = !op.IsShuffle && (result.actor is not null || preview is not null);
        // At zero or below, the heading reads as arrived instead of a count.
        string number = secondsLeft > 0 ? secondsLeft.ToString() : Strings.LetterArrived;
        PairChangeForMe change = PairLetterPlan.ChangeFor(
            before.actor, before.carrying, result.actor, result.carrying,
            known: known);
        string below = secondsLeft > 0 ? Strings.LetterSoon(change, secondsLeft) : Strings.LetterDoneFor(change);
        letter.Show(result.actor, result.carrying, known, number, below);
        return true;
    }

    /// <summary>
    /// Settles the paper on a roster the Host formed with no Operation behind it. Returns
    /// <c>false</c> when there is no board, or the Pair does not include this Player.
    /// </summary>
    public static bool Formed(Pair pair)
    {
        PairLetter letter = NoticeBoard.Letter;
        int me = Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber;
        // A false return makes the caller fall back to a memo notice.
        if (letter == null || !pair.Contains(me))
        {
            return false;
        }

        // The close timer is set only when the paper opens here. A paper already showing keeps
        // whatever timer it had.
        if (!letter.Showing)
        {
            letter.Open(
                Strings.LetterHeading(OperationKind.None),
                Portraits,
                NameOf,
                me);
            NoticeBoard.Chime(bad: false);
            letter.CloseAfter(AfterForming);
        }

        letter.Show(
            pair.PartnerOf(me), pair.Carrier == me, known: true,
            Strings.LetterArrived, Strings.LetterDone);
        return true;
    }

    static string NameOf(int actor) => Net.KnownPlayers.NameOf(actor);
}
