using System;
using BetterCoop.Core;
using BetterCoop.Ui;
using BetterCoop.Ui.Paper;

namespace BetterCoop.Features;

/// <summary>
/// The player's own rows: partner, role, the swap request, role preference and the next timed
/// shuffle; and the troop leader's signature at the foot of the page.
/// </summary>
internal static class PlayerRows
{
    /// <summary>The player's own rows at the top of the page.</summary>
    public static void Add(PaperList list, ICoopRoom room)
    {
        list.Header(() => Strings.MenuYou);

        // Evaluated on each read, so the partner and role rows follow pairing changes without a
        // refill.
        Func<bool> paired = () => room.PairOf(room.Me) != null;
        list.Field(() => Strings.MenuPartner, () => PartnerName(room), null, paired);
        // True marks the carrier. When unpaired the row is hidden, so the false from a null pair
        // is never shown.
        list.Field(
            () => Strings.MenuYourRole,
            () => Strings.RoleOf(room.PairOf(room.Me)?.Carrier == room.Me),
            null,
            paired);

        // Shown only once formed and unpaired, so it never appears next to the paired partner row.
        list.Field(() => Strings.MenuPartner, () => Strings.None, () => Strings.Sentences(Strings.MenuNoPartner, Strings.AboutNoPartner), () => room.Formed && !paired());

        // The swap request: one stamp to ask (or withdraw the request), one to agree once the
        // partner has asked.
        Func<bool> answering = () => room.PartnerAsksSwap && !room.SwapPending;
        // Enabled while a request is pending so it can be withdrawn; hidden while answering, when
        // the agree stamp takes its place.
        list.Stamp(() => Strings.SwapPlaces, () => room.SwapPending ? Strings.StampAsked : Strings.StampAsk, room.ToggleSwap,
            () => room.SwapPending || room.CanAskSwap,
            () => room.SwapPending ? Strings.AboutSwapWaiting : room.Rule(RunRule.AllowSwapRequests) ? Strings.AboutSwapPlaces : Strings.AboutSwapNotAllowed,

            // A blue double ring.
            () => paired() && !answering(), null, new SealFace(StampShape.DoubleRing, FormDrawing.StampBlue, () => Strings.SealNotary, () => Strings.SealTroop, 14), false, () => room.SwapPending);
        // Agreeing goes through the same ToggleSwap as asking; this stamp shows only when the
        // partner asked and no request of our own is pending.
        list.Stamp(() => Strings.SwapPlaces, () => Strings.StampAgree, room.ToggleSwap, () => room.CanAskSwap, () => Strings.AboutSwapOffered(PartnerName(room)),

            // The answering half wears a blue star.
            () => paired() && answering(), face: new SealFace(StampShape.Star, FormDrawing.StampBlue, null, null, 11));

        // The role preference, marked as ignored while the run does not follow preferences.
        // The choice stays editable while preferences are ignored; only the help text changes.
        list.Choice(
            () => Strings.MenuRolePreference,
            () => room.Preference,
            value => room.Preference = value,
            () => Preferences,
            Strings.RoleName,
            () => room.Rule(RunRule.FollowRolePreferences) ? Strings.AboutRolePreference : Strings.AboutRolePreferenceIgnored);

        // The time to the next shuffle, once formed and while one is running or timed.
        list.Field(
            () => Strings.MenuNextShuffle,
            () => NextShuffle(room),
            () => Strings.AboutNextShuffle,
            () => room.Formed && (room.Busy || room.Rule(RunRule.TimedShuffle)));

        // Before the group forms, how the pairs come about.
        list.Note(() => Strings.MenuPairsForm, () => !room.Formed);
    }

    /// <summary>The troop leader's signature at the foot of the page.</summary>
    public static void Sign(PaperList list, ICoopRoom room) => list.Signature(() => Strings.MenuTroopLeaderSign, () => room.TroopLeader >= 0 ? room.NameOf(room.TroopLeader) : string.Empty);

    /// <summary>The name of the local player's partner, or empty when unpaired.</summary>
    private static string PartnerName(ICoopRoom room)
    {
        var pair = room.PairOf(room.Me);
        // An empty string when unpaired, never a lookup of a missing partner.
        return pair == null ? string.Empty : room.NameOf(pair.PartnerOf(room.Me));
    }

    /// <summary>The time to the next timed shuffle; "now" while one runs, "off" when none is due.</summary>
    private static string NextShuffle(ICoopRoom room)
    {
        // A running shuffle reads "now" even when a timed one is also due.
        if (room.Busy)
        {
            return Strings.MenuShuffleNow;
        }
        if (room.SecondsToTimedShuffle is not { } left)
        {
            return Strings.MenuShuffleOff;
        }

        return Strings.Clock(left);
    }

    /// <summary>The role preferences on offer, in order.</summary>
    private static readonly RolePreference[] Preferences =
    [
        RolePreference.Random,
        RolePreference.Carrier,
        RolePreference.Rider]
;
}
