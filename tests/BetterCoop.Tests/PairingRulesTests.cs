/*
 * Checks the pairing rules on their own, without a room: forming pairs from candidates' wishes,
 * keeping a leader's plan, dropping the pairs of absent members, arranging pairs by hand and
 * choosing who holds a seat. Candidates are small actor numbers and each Random is seeded, so the
 * results are repeatable from run to run.
 */
using System;
using System.Linq;
using BetterCoop.Core;

namespace BetterCoop.Tests;

public class PairingRulesTests
{
    /// <summary>
    /// A candidate whose wish defaults to Random.
    /// </summary>
    static PairCandidate C(int actor, RolePreference wish = RolePreference.Random) => new(actor, wish);

    [Fact]
    public void Form_honours_opposite_wishes()
    {
        // Riders are odd and carriers even, so honouring every wish gives pairs with an even
        // carrier and an odd rider.
        var formed = PairingRules.Form([C(1, RolePreference.Rider), C(2, RolePreference.Carrier),
            C(3, RolePreference.Rider), C(4, RolePreference.Carrier)], new Random(1));

        Assert.Equal(2, formed.Pairs.Count);
        Assert.All(formed.Pairs, p => Assert.True(p.Carrier % 2 == 0 && p.Rider % 2 == 1));
        Assert.Empty(formed.PreferenceOverridden);
    }

    [Fact]
    public void Form_leaves_the_odd_one_unpaired_and_lists_a_wish_not_met()
    {
        // All three wish to carry, so one is left alone, and the member who has to ride is listed
        // as overridden.
        var formed = PairingRules.Form([C(1, RolePreference.Carrier), C(2, RolePreference.Carrier),
            C(3, RolePreference.Carrier)], new Random(2));

        var pair = Assert.Single(formed.Pairs);
        int alone = Assert.Single(formed.Unpaired);
        Assert.False(pair.Contains(alone));
        Assert.Equal([pair.Rider], formed.PreferenceOverridden);
    }

    [Fact]
    public void FormWithPlan_keeps_the_planned_pairs_of_those_present()
    {
        // Actor 9 is absent, so only the planned pair (3, 1) is kept. Actor 3 wished to ride and
        // carries, so it is listed as overridden. The five actors make two pairs and one unpaired.
        var formed = PairingRules.FormWithPlan([C(1), C(2), C(3, RolePreference.Rider), C(4), C(5)],
            [new Pair(3, 1), new Pair(4, 9)], new Random(3));

        Assert.Contains(formed.Pairs, p => p.Carrier == 3 && p.Rider == 1);
        Assert.Equal(2, formed.Pairs.Count);
        Assert.Equal(5, formed.Pairs.SelectMany(p => new[] { p.Carrier, p.Rider }).Concat(formed.Unpaired).Distinct().Count());
        Assert.Contains(3, formed.PreferenceOverridden);
    }

    [Fact]
    public void TryDissolveAbsent_drops_the_absent_members_pair_and_keeps_the_other_objects()
    {
        Pair gone = new(1, 2), stays = new(3, 4);
        // The three lists are the pairs, the unpaired actors and the overridden actors.
        var current = new PairingResult([gone, stays], [5], [1, 3]);

        Assert.False(PairingRules.TryDissolveAbsent(current, _ => true, out _));
        // Actors 2 and 5 are absent. The pair (1, 2) goes and 1 becomes unpaired in place of 5.
        // Actor 1 also leaves the overridden list, while 3 stays, and the surviving Pair object is
        // reused.
        Assert.True(PairingRules.TryDissolveAbsent(current, a => a != 2 && a != 5, out var reconciled));

        Assert.Same(stays, Assert.Single(reconciled.Pairs));
        Assert.Equal([gone], current.Pairs.Except(reconciled.Pairs));
        Assert.Equal([1], reconciled.Unpaired);
        Assert.Equal([3], reconciled.PreferenceOverridden);
    }

    [Fact]
    public void Arrange_refuses_to_break_a_dead_members_pair_or_seat_a_sleeping_carrier()
    {
        var before = new PairingResult([new Pair(1, 2), new Pair(3, 4)], [5], []);
        int[] players = [1, 2, 3, 4, 5];
        PairingResult Arrange(Func<int, bool> alive, Func<int, bool> walking, params Pair[] wanted) =>
            PairingRules.Arrange(before, wanted, players, _ => true, alive, walking);

        var turned = Arrange(_ => true, _ => true, new Pair(2, 1), new Pair(3, 4));
        Assert.NotNull(turned);
        // The untouched pair is the same object, and TurnedRound reports only the first pair, as
        // its old and new form.
        Assert.Same(before.Pairs[1], turned.Pairs[1]);
        Assert.Equal((before.Pairs[0], turned.Pairs[0]), Assert.Single(PairingRules.TurnedRound(before.Pairs, turned.Pairs)));

        // Actor 4 is dead, so the pair (3, 4) cannot be broken.
        Assert.Null(Arrange(a => a != 4, a => a != 4, new Pair(1, 2), new Pair(3, 5)));
        // Actor 5 is not walking, so it cannot be seated as a carrier.
        Assert.Null(Arrange(_ => true, a => a != 5, new Pair(1, 2), new Pair(5, 3)));
        // Actor 2 in two pairs makes the arrangement refused.
        Assert.Null(Arrange(_ => true, _ => true, new Pair(1, 2), new Pair(2, 3)));
    }

    [Fact]
    public void Seated_takes_the_lowest_actors_whatever_the_order()
    {
        // With two seats, 9, 3, 2, 3 yields 2 and 3; the repeated 3 takes one seat. The result is
        // sorted before comparing.
        Assert.Equal([2, 3], PairSeats.Seated([9, 3, 2, 3], 2).Order());
    }
}
