/*
 * Adds the Run rules section to a paper list: a header, a read-only note for non-leaders, and
 * grouped check rows for the run rules along with a choice of timed shuffle interval. Every row
 * reads and writes through ICoopRoom. The shared locked function gives the leader-only text to
 * non-leaders and null to the leader.
 */
using System;
using BetterCoop.Core;
using BetterCoop.Ui;
using BetterCoop.Ui.Paper;

namespace BetterCoop.Features
{
    /// <summary>
    /// The Run rules section.
    /// </summary>
    internal static class RunRuleRows
    {
        /// <summary>
        /// The minute values offered for the timed shuffle interval.
        /// </summary>
        private static readonly int[] Intervals = { 1, 2, 3, 5, 10, 15, 20, 30, 45, 60 };

        public static void Add(PaperList list, ICoopRoom room, bool leads)
        {
            // leads is captured when Add is called, so the lock text keeps that value for as long
            // as these rows exist.
            Func<string> locked = () => leads ? null : Strings.RuleLeaderOnly;
            list.Header(() => Strings.MenuRunRules);
            if (!leads) list.Note(() => Strings.MenuRulesRead);

            list.Subheading(() => Strings.RulesPairs);
            Rule(room, list, RunRule.FollowRolePreferences, () => Strings.RuleFollowRolePreferences, () => Strings.AboutFollowRolePreferences, locked);
            Rule(room, list, RunRule.AllowSwapRequests, () => Strings.RuleAllowSwapRequests, () => Strings.AboutAllowSwapRequests, locked);
            Rule(room, list, RunRule.LatePairing, () => Strings.RuleLatePairing, () => Strings.AboutLatePairing, locked);
            Rule(room, list, RunRule.AllowOddPlayerCount, () => Strings.RuleAllowOddPlayerCount, () => Strings.AboutAllowOddPlayerCount, locked);

            list.Subheading(() => Strings.RulesShuffles);
            Rule(room, list, RunRule.CampfireShuffle, () => Strings.RuleCampfireShuffle, () => Strings.AboutCampfireShuffle, locked);
            Rule(room, list, RunRule.TimedShuffle, () => Strings.RuleTimedShuffle, () => Strings.AboutTimedShuffle, locked);
            // Reads and writes go through ShuffleMinutes, whose setter ignores non-leaders.
            list.Choice(() => Strings.RuleTimedShuffleInterval,
                () => room.ShuffleMinutes,
                minutes => room.ShuffleMinutes = minutes,
                () => Intervals, Strings.Minutes,
                () => Strings.AboutTimedShuffleInterval, null, locked);

            list.Subheading(() => Strings.RulesHandover);
            Rule(room, list, RunRule.HandOverPlace, () => Strings.RuleHandOverPlace, () => Strings.AboutHandOverPlace, locked);
            Rule(room, list, RunRule.HandOverItems, () => Strings.RuleHandOverItems, () => Strings.AboutHandOverItems, locked);

            list.Subheading(() => Strings.RulesCarrying);
            Rule(room, list, RunRule.CarryWeight, () => Strings.RuleCarryWeight, () => Strings.AboutCarryWeight, locked);
            Rule(room, list, RunRule.RescueCarry, () => Strings.RuleRescueCarry, () => Strings.AboutRescueCarry, locked);
            Rule(room, list, RunRule.RiderPicksFromBackpack, () => Strings.RuleRiderPicksFromBackpack, () => Strings.AboutRiderPicksFromBackpack, locked);
        }

        /// <summary>
        /// Each check reads through room.Rule and writes through room.SetRule, which only changes
        /// the rule on the leader.
        /// </summary>
        private static void Rule(ICoopRoom room, PaperList list, RunRule rule, Func<string> label, Func<string> about, Func<string> locked = null)
        {
            list.Check(label, () => room.Rule(rule), on => room.SetRule(rule, on), about, null, locked);
        }
    }
}
