/*
 * Turns message keys into the text the player reads. Every accessor passes a fixed key to T, which
 * looks it up in a lazily loaded TextTable under the current language code and, when name and
 * value pairs are given, passes the result through TextTable.Fill. The table is read from the
 * embedded resource on the first lookup and then kept, while the language code is worked out again
 * on every lookup. Some accessors build on others: BadgeAmount reuses the column headings and
 * Duration, LetterDoneFor returns LetterAlone or LetterDone, and RuleName returns the Rule
 * properties. Numbers and times are formatted with the invariant culture so that separators do not
 * follow the machine's settings.
 */
using System;
using System.Globalization;
using System.IO;
using BetterCoop.Core;

namespace BetterCoop.Ui;

/// <summary>
/// Every piece of text the player reads. Every string follows the game's own language,
/// with an entry that is not there falling back to English.
/// </summary>
/// <remarks>
/// The text lives in one table, <c>BetterCoop.strings.json</c>. The lookup, the
/// fallback and the filling of a parameter are in <see cref="TextTable"/>. What this
/// file keeps is an accessor per message.
/// </remarks>
internal static class Strings
{
    /// <summary>The embedded table of text.</summary>
    internal const string Resource = "BetterCoop.strings.json";

    /// <summary>
    /// Null until the first lookup. After that it holds whatever Load returned, the empty table
    /// included, so a failed load is not retried on every string.
    /// </summary>
    private static TextTable? table;
    /// <summary>
    /// The ??= operator runs Load only while the field is still null, so the resource is opened and
    /// parsed on the first string asked for rather than at startup.
    /// </summary>
    private static TextTable Table => table ??= Load();

    /// <summary>
    /// The code of the language the player is playing in now, read every time rather
    /// than cached so that switching language while the plugin runs takes effect.
    /// </summary>
    internal static string LanguageCode => CodeOf(LocalizedText.CURRENT_LANGUAGE);

    /// <summary>
    /// Maps the game's language to the code the table is keyed by. Any value not listed here falls
    /// to "en", so a language with no arm reads English. The two Spanish variants get distinct
    /// codes, with Latin American Spanish using the region tag "es-419".
    /// </summary>
    private static string CodeOf(LocalizedText.Language language) => language switch
    {
        LocalizedText.Language.FR => "fr",
        LocalizedText.Language.IT => "it",
        LocalizedText.Language.DE => "de",
        LocalizedText.Language.ES_ES => "es-ES",
        LocalizedText.Language.ES_MX => "es-419",
        LocalizedText.Language.PT_BR => "pt-BR",
        LocalizedText.Language.RU => "ru",
        LocalizedText.Language.UK => "uk",
        LocalizedText.Language.CH_S => "zh-Hans",
        LocalizedText.Language.CH_T => "zh-Hant",
        LocalizedText.Language.JA => "ja",
        LocalizedText.Language.KO => "ko",
        LocalizedText.Language.PL => "pl",
        LocalizedText.Language.TR => "tr",
        _ => "en",
    };

    /// <summary>
    /// Reads the whole embedded table once and hands its text to TextTable.Parse. Both failure
    /// paths log an error and return TextTable.Empty rather than throwing, so every accessor still
    /// returns a string.
    /// </summary>
    private static TextTable Load()
    {
        // The try covers opening the resource, reading it and parsing it, so a malformed table
        // lands in the same catch as an unreadable stream.
        try
        {
            using Stream? resource = typeof(Strings).Assembly
                .GetManifestResourceStream(Resource);
            // GetManifestResourceStream returns null when no resource of that exact name is
            // embedded in the assembly, for example if the build's resource name differs from the
            // Resource constant.
            if (resource is null)
            {
                // Logged as an error, but the plugin keeps running.
                Plugin.Log.LogError("The plugin has no " + Resource + "; text shows as its keys.");
                // Returning the empty table instead of null keeps the Table property non-null, so
                // T never needs its own null check.
                return TextTable.Empty;
            }
            // StreamReader's default encoding is UTF-8, and it also honours a byte order mark, so
            // the table's non-Latin text reads correctly.
            using var reader = new StreamReader(resource);
            // The using declarations dispose the reader and the stream when the method returns,
            // after ReadToEnd has already pulled the entire text into memory.
            return TextTable.Parse(reader.ReadToEnd());
        }
        catch (Exception exception)
        {
            // Not a reason to take the run down: every key then shows as itself, which
            // is ugly but says exactly what is missing.
            Plugin.Log.LogError("Could not read " + Resource + "; text shows as its "
                + "keys. " + exception.Message);
            // Only the exception's message is logged, not its stack trace. As on the other path,
            // the empty table is what Table keeps from now on.
            return TextTable.Empty;
        }
    }

    /// <summary>
    /// Each call reads LanguageCode afresh and caches no result, so a string built after a language
    /// change comes out in the new language.
    /// </summary>
    private static string T(string key) => Table.Get(key, LanguageCode);

    /// <summary>
    /// Looks the text up first and fills it second. Each tuple's name must match a parameter name
    /// written in the table's text. For example, PairFormed passes ("carrier", …) and ("rider", …)
    /// for notice.pairFormed.
    /// </summary>
    private static string T(string key, params (string Name, object Value)[] values) =>
        TextTable.Fill(T(key), values);

    /// <summary>
    /// The same text in English, whatever the player is reading.
    /// </summary>
    internal static string English(string key, params (string Name, object Value)[] values) =>
        TextTable.Fill(Table.Get(key, "en"), values);

    // ------------------------------------------------------------------
    // Notices

    /// <summary>One place for the mod's own prefix, so it is one string to retranslate.</summary>
    public static string Prefixed(string message) => T("notice.prefix") + message;

    /// <summary>
    /// Like every property here, this is a getter, so reading it performs a fresh lookup each time
    /// rather than storing the text once.
    /// </summary>
    public static string ModDisabled => T("notice.modDisabled");

    public static string ModDisabledByCoopMod => T("notice.modDisabledByCoopMod");

    /// <summary>
    /// The carrier and the rider are passed by name, not by position, so a translation may put them
    /// in either order.
    /// </summary>
    public static string PairFormed(string carrier, string rider) => T(
        "notice.pairFormed", ("carrier", carrier), ("rider", rider));

    public static string PreferenceOverridden(string player) => T(
        "notice.preferenceOverridden", ("player", player));

    public static string Unpaired(string player) => T(
        "notice.unpaired", ("player", player));

    public static string PairDissolved(string carrier, string rider) => T(
        "notice.pairDissolved", ("carrier", carrier), ("rider", rider));

    /// <summary>
    /// The seconds go in as an int boxed to object. How they are printed is left to TextTable.Fill.
    /// </summary>
    public static string ShuffleCountdown(int seconds) => T(
        "notice.shuffleCountdown", ("seconds", seconds));

    public static string RoleSwapCountdown(int seconds) => T(
        "notice.roleSwapCountdown", ("seconds", seconds));

    public static string LatePairingCountdown(int seconds) => T(
        "notice.latePairingCountdown", ("seconds", seconds));

    // ------------------------------------------------------------------
    // Board page

    public static string Roster => T("roster.title");

    public static string MenuRolePreference => T("roster.rolePreference");

    /// <summary>
    /// The default arm covers the neutral preference and any other value, so it never throws on an
    /// unexpected enum value.
    /// </summary>
    public static string RoleName(RolePreference preference) => preference switch
    {
        RolePreference.Carrier => T("role.carrier"),
        RolePreference.Rider => T("role.rider"),
        _ => T("role.either"),
    };

    public static string FormTitle => T("roster.form");

    /// <summary>
    /// Only two plural forms are chosen here. A count of 1 takes the "one" key, while 0, 2 and
    /// every other count take "other", for example 0 gives roster.scouts.other.
    /// </summary>
    public static string FormMembers(int count) => T(
        count == 1 ? "roster.scouts.one" : "roster.scouts.other", ("count", count));

    public static string MenuYou => T("roster.yourPair");

    public static string MenuPartner => T("roster.partner");

    public static string MenuYourRole => T("roster.yourRole");

    /// <summary>
    /// Shares the role.carrier and role.rider keys with RoleName, so the board shows the same words
    /// for a role and for a preference.
    /// </summary>
    public static string RoleOf(bool carrying) => T(carrying ? "role.carrier" : "role.rider");

    public static string MenuNoPartner => T("roster.noPartner");

    public static string MenuNextShuffle => T("roster.nextShuffle");

    public static string MenuShuffleNow => T("roster.shuffleUnderway");

    public static string MenuShuffleOff => T("roster.shuffleOff");

    /// <summary>Minutes and seconds, for a countdown.</summary>
    public static string Clock(double seconds)
    {
        // Rounds up, so a countdown shows 0:00 only once no time at all is left. For example, 59.2
        // becomes 60 and shows "1:00", and 0.1 becomes 1 and shows "0:01".
        int whole = (int)Math.Ceiling(seconds);
        // Minutes are not wrapped into hours. For example, 3725 seconds shows as "62:05".
        return string.Format("{0}:{1:00}", whole / 60, whole % 60);
    }

    /// <summary>A run's length, for the ledger and its badges.</summary>
    public static string Duration(double seconds)
    {
        // Negative input is clamped to zero and the fraction is dropped, so a run is never shown
        // longer than it was.
        int whole = (int)Math.Floor(Math.Max(0, seconds));
        // Hours appear only from one hour up. For example, 3725.9 floors to 3725 and gives
        // "1:02:05", while 125 gives "2:05".
        return whole >= 3600
            ? string.Format("{0}:{1:00}:{2:00}", whole / 3600, whole / 60 % 60, whole % 60)
            : string.Format("{0}:{1:00}", whole / 60, whole % 60);
    }

    /// <summary>
    /// A gone-up height, in metres. Floor plus the invariant "0" format show 12.9 as "12", with no
    /// decimal separator, whatever the player's culture.
    /// </summary>
    public static string Metres(double metres) => T(
        "unit.metres",
        ("metres", Math.Floor(metres).ToString("0", CultureInfo.InvariantCulture)));

    /// <summary>
    /// The carry record's menu label. Its explanation and its empty-state text follow.
    /// </summary>
    public static string MenuCarryRecord => T("roster.carryRecord");

    public static string AboutCarryRecord => T("roster.aboutCarryRecord");

    public static string CarryRecordEmpty => T("roster.carryRecordEmpty");

    public static string HeadScout => T("head.scout");

    public static string HeadCarried => T("head.carried");

    public static string HeadRidden => T("head.ridden");

    public static string HeadClimbed => T("head.climbed");

    public static string HeadRescuing => T("head.rescuing");

    public static string MenuRunReport => T("roster.runReport");

    public static string ReportFormTitle => T("report.form");

    public static string MenuReadReport => T("roster.readReport");

    public static string StampRead => T("stamp.read");

    public static string AboutRunReport => T("roster.aboutRunReport");

    public static string ReportUnderway => T("report.underway");

    public static string ReportGone => T("report.gone");

    public static string ReportResult => T("report.result");

    public static string ReportEnding => T("report.ending");

    public static string ReportRunTime => T("report.runTime");

    /// <summary>
    /// Airport is the default arm, so any ending without its own arm reads as the airport.
    /// </summary>
    public static string EndingName(RunEnding ending) => ending switch
    {
        RunEnding.Summit => T("ending.summit"),
        RunEnding.Lost => T("ending.lost"),
        RunEnding.Underway => T("ending.underway"),
        _ => T("ending.airport"),
    };

    public static string MenuMeritBadges => T("report.meritBadges");

    public static string NoBadges => T("report.noBadges");

    /// <summary>
    /// Best buddies is the default arm, matching the default in BadgeAmount below.
    /// </summary>
    public static string BadgeName(MeritBadgeKind kind) => kind switch
    {
        MeritBadgeKind.SteadyBack => T("badge.steadyBack"),
        MeritBadgeKind.ComfyPassenger => T("badge.comfyPassenger"),
        MeritBadgeKind.RescueRanger => T("badge.rescueRanger"),
        _ => T("badge.bestBuddies"),
    };

    /// <summary>
    /// What a badge was earned for, with its time.
    /// </summary>
    public static string BadgeAmount(MeritBadgeKind kind, double amount)
    {
        // Reuses the column headings, so a badge's line names what it counts with the same word as
        // the matching ledger column. The default arm pairs best buddies with the time spent
        // together.
        string what = kind switch
        {
            MeritBadgeKind.SteadyBack => HeadCarried,
            MeritBadgeKind.ComfyPassenger => HeadRidden,
            MeritBadgeKind.RescueRanger => HeadRescuing,
            _ => HeadTogether,
        };
        // The amount is in seconds and goes through Duration, so it is floored and shown as m:ss
        // or h:mm:ss.
        return T("badge.amount", ("what", what), ("time", Duration(amount)));
    }

    public static string ReportBySegment => T("report.bySegment");

    public static string HeadPair => T("head.pair");

    public static string HeadTogether => T("head.together");

    /// <summary>
    /// The text for a player who left, naming them.
    /// </summary>
    public static string Left(string name) => T("report.left", ("name", name));

    /// <summary>
    /// The joining word is itself a table entry, so each language sets both the word and the order
    /// of the two parts. Carries and Then below work the same way.
    /// </summary>
    public static string Both(string first, string second) => T(
        "symbol.and", ("first", first), ("second", second));

    public static string Carries(string carrier, string rider) => T(
        "symbol.carries", ("carrier", carrier), ("rider", rider));

    public static string Then(string first, string second) => T(
        "symbol.then", ("first", first), ("second", second));

    /// <summary>
    /// Two whole clauses.
    /// </summary>
    public static string Sentences(string first, string second) => T(
        "symbol.sentences", ("first", first), ("second", second));

    /// <summary>
    /// The text shown where a list has nothing in it.
    /// </summary>
    public static string None => T("symbol.none");

    public static string MenuPairsForm => T("roster.pairsForm");

    public static string MenuPairs => T("roster.pairs");

    public static string MenuPairPlan => T("roster.pairPlan");

    public static string MenuPlanHelp => T("roster.planHelp");

    public static string MenuPlanFromLastRun => T("roster.planFromLastRun");

    public static string MenuPlanNone => T("roster.planNone");

    public static string AboutPlan => T("roster.aboutPlan");

    /// <summary>
    /// The notice posted once the pair plan has been announced.
    /// </summary>
    public static string PlanAnnounced => T("notice.planAnnounced");

    /// <summary>One numbered row of the plan.</summary>
    public static string MenuPairNumber(int number) => T("roster.pairNumber", ("number", number));

    public static string MenuTroopLeader => T("roster.troopLeaderOrders");

    public static string MenuTroopLeaderSign => T("roster.troopLeaderSign");

    public static string MenuShuffleNowLabel => T("roster.shuffleNow");

    public static string MenuShufflePlanLabel => T("roster.shufflePlan");

    public static string AboutShufflePlan => T("roster.aboutShufflePlan");

    public static string MenuRecover => T("roster.recover");

    public static string StampShuffle => T("stamp.shuffle");

    public static string StampRestore => T("stamp.restore");

    public static string StampReally => T("stamp.really");

    public static string ReportArrived => T("notice.reportArrived");

    public static string StampCallOff => T("stamp.callOff");

    public static string MenuCallOffLabel => T("roster.callOff");

    public static string AboutCallOff => T("roster.aboutCallOff");

    public static string CallOffUnavailable => T("notice.callOffUnavailable");

    public static string ShuffleCalledOff => T("notice.shuffleCalledOff");

    /// <summary>
    /// The line a vote leaves behind, by the kind of operation it cancelled: a role
    /// swap has its own line, every other kind reads as a late pairing.
    /// </summary>
    public static string CalledOffByRule(OperationKind kind) => T(kind == OperationKind.RoleSwap
        ? "notice.roleSwapCalledOffByRule"
        : "notice.latePairingCalledOffByRule");

    /// <summary>
    /// The clock arrives already formatted, for example the "m:ss" text Clock returns, and is
    /// inserted as it stands.
    /// </summary>
    public static string ShuffleCalledOffUntil(string clock) => T(
        "notice.shuffleCalledOffUntil", ("clock", clock));

    public static string LetterCalledOff => T("letter.calledOff");

    public static string LetterStays => T("letter.stays");

    /// <summary>
    /// The number a membership card is filed under, padded to seven places.
    /// </summary>
    public static string Serial(int number) => T(
        "roster.serial", ("number", number.ToString("D7", CultureInfo.InvariantCulture)));

    /// <summary>
    /// The telegram heading is the default arm, so any kind without its own arm gets it.
    /// </summary>
    public static string NoticeHeading(NoticeKind kind) => kind switch
    {
        NoticeKind.Memo => T("notice.kind.memo"),
        NoticeKind.Tag => T("notice.kind.tag"),
        NoticeKind.Caution => T("notice.kind.caution"),
        _ => T("notice.kind.telegram"),
    };

    public static string CautionStamp => T("notice.cautionStamp");

    /// <summary>
    /// OperationKind.None reads as the first formation of pairs. Every kind not listed, the shuffle
    /// included, gets the shuffle heading.
    /// </summary>
    public static string LetterHeading(OperationKind kind) => kind switch
    {
        OperationKind.RoleSwap => T("letter.heading.roleSwap"),
        OperationKind.LatePairing => T("letter.heading.latePairing"),
        OperationKind.PairAssignment => T("letter.heading.assignment"),
        OperationKind.None => T("letter.heading.formation"),
        _ => T("letter.heading.shuffle"),
    };

    /// <summary>
    /// The key is chosen first and the seconds are then filled into whichever text was picked, so
    /// every variant must accept a "seconds" parameter. Any change not listed uses
    /// letter.soon.changes.
    /// </summary>
    public static string LetterSoon(PairChangeForMe change, int seconds) => T(change switch
    {
        PairChangeForMe.Gains => "letter.soon.gains",
        PairChangeForMe.Swaps => "letter.soon.swaps",
        PairChangeForMe.Loses => "letter.soon.loses",
        PairChangeForMe.Mixed => "letter.soon.mixed",
        _ => "letter.soon.changes",
    }, ("seconds", seconds));

    /// <summary>
    /// Swaps gets its own text and Loses reuses LetterAlone. Gains, Mixed and any other change all
    /// share LetterDone.
    /// </summary>
    public static string LetterDoneFor(PairChangeForMe change) => change switch
    {
        PairChangeForMe.Swaps => T("letter.doneSwapped"),
        PairChangeForMe.Loses => LetterAlone,
        _ => LetterDone,
    };

    public static string LetterDone => T("letter.done");

    public static string LetterAlone => T("letter.alone");

    public static string LetterArrived => T("letter.arrived");

    public static string LetterUnknown => T("letter.unknown");

    public static string LetterYou => T("letter.you");

    public static string LetterTo(string player) => T("letter.to", ("player", player));

    public static string LetterRoleUnknown => T("letter.roleUnknown");

    public static string SlipQuery => T("slip.query");

    public static string StampNotify => T("stamp.notify");

    public static string PostmarkOffice => T("postmark.office");

    /// <summary>
    /// The date pattern comes from the table, so each language sets its own field order. Because
    /// the culture is invariant, month and day names come out in English whatever the player's
    /// language. The result is then upper-cased, so a pattern with MMM gives a capitalised English
    /// month abbreviation.
    /// </summary>
    public static string PostmarkDate(DateTime day) => day
        .ToString(T("postmark.date"), CultureInfo.InvariantCulture).ToUpperInvariant();

    /// <summary>
    /// The postmark's clock, in twelve hours rather than twenty-four.
    /// </summary>
    public static string PostmarkTime(DateTime time) => T(
        "postmark.time",
        ("hour", time.ToString("hh", CultureInfo.InvariantCulture)),
        ("minute", time.ToString("mm", CultureInfo.InvariantCulture)),
        ("half", T(time.Hour < 12 ? "postmark.am" : "postmark.pm")));

    public static string StampDiscard => T("stamp.discard");

    public static string StampKeep => T("stamp.keep");

    public static string DiscardDraft => T("roster.discardDraft");

    public static string DiscardDraftNote => T("roster.discardDraftNote");

    public static string MenuDraft => T("roster.draft");

    public static string StampAsk => T("stamp.ask");

    public static string StampAsked => T("stamp.asked");

    public static string StampAgree => T("stamp.agree");

    public static string SealNotary => T("seal.notary");

    public static string SealTroop => T("seal.troop");

    public static string SealOrders => T("seal.orders");

    public static string SealInspected => T("seal.inspected");

    public static string AboutSwapWaiting => T("roster.aboutSwapWaiting");

    public static string AboutSwapOffered(string partner) => T(
        "roster.aboutSwapOffered", ("partner", partner));

    public static string StampCancel => T("stamp.cancel");

    public static string MenuTooSoon => T("notice.tooSoon");

    public static string ShuffleQueued => T("notice.shuffleQueued");

    public static string PlanUnavailable => T("notice.planUnavailable");

    public static string MenuBusy => T("notice.busy");

    public static string MenuRunRules => T("roster.runRules");

    public static string MenuRulesRead => T("roster.rulesRead");

    /// <summary>
    /// Returns the same properties the rule table shows, so a rule's name in a notice matches its
    /// name on the page. A rule with no arm shows its enum name, untranslated.
    /// </summary>
    public static string RuleName(RunRule rule) => rule switch
    {
        RunRule.AllowOddPlayerCount => RuleAllowOddPlayerCount,
        RunRule.CarryWeight => RuleCarryWeight,
        RunRule.CampfireShuffle => RuleCampfireShuffle,
        RunRule.TimedShuffle => RuleTimedShuffle,
        RunRule.HandOverPlace => RuleHandOverPlace,
        RunRule.HandOverItems => RuleHandOverItems,
        RunRule.RiderPicksFromBackpack => RuleRiderPicksFromBackpack,
        RunRule.FollowRolePreferences => RuleFollowRolePreferences,
        RunRule.AllowSwapRequests => RuleAllowSwapRequests,
        RunRule.LatePairing => RuleLatePairing,
        RunRule.RescueCarry => RuleRescueCarry,
        _ => rule.ToString(),
    };

    public static string RuleLeaderOnly => T("roster.rulesLeaderOnly");

    /// <summary>
    /// Takes a name that is already translated, for example one from RuleName, and only places it
    /// in the sentence.
    /// </summary>
    public static string RuleTurnedOn(string rule) => T("notice.ruleOn", ("rule", rule));

    public static string RuleTurnedOff(string rule) => T("notice.ruleOff", ("rule", rule));

    public static string RuleSetTo(string rule, string value) => T(
        "notice.ruleSetTo", ("rule", rule), ("value", value));

    /// <summary>
    /// The changes arrive as one prebuilt string, for example several RuleSetTo lines joined with
    /// Sentences.
    /// </summary>
    public static string RulesChanged(string changes) => T(
        "notice.rulesChanged", ("changes", changes));

    /// <summary>
    /// The minutes are a whole number and are filled into the unit's text.
    /// </summary>
    public static string Minutes(int minutes) => T("unit.minutes", ("minutes", minutes));

    public static string RuleCampfireShuffle => T("rule.campfireShuffle");

    public static string RuleTimedShuffle => T("rule.timedShuffle");

    public static string RuleTimedShuffleInterval => T("rule.timedShuffleInterval");

    public static string RuleHandOverPlace => T("rule.handOverPlace");

    public static string RuleHandOverItems => T("rule.handOverItems");

    public static string RuleCarryWeight => T("rule.carryWeight");

    public static string RuleRescueCarry => T("rule.rescueCarry");

    public static string RuleRiderPicksFromBackpack => T("rule.riderPicksFromBackpack");

    public static string RuleAllowOddPlayerCount => T("rule.allowOddPlayerCount");

    public static string RuleFollowRolePreferences => T("rule.followRolePreferences");

    public static string RuleAllowSwapRequests => T("rule.allowSwapRequests");

    public static string RuleLatePairing => T("rule.latePairing");

    /// <summary>
    /// The headings of the groups on the page's table of settings.
    /// </summary>
    public static string RulesPairs => T("rules.group.pairs");

    /// <summary>
    /// The remaining group headings, in the same pattern as RulesPairs above.
    /// </summary>
    public static string RulesShuffles => T("rules.group.shuffles");

    public static string RulesHandover => T("rules.group.handover");

    public static string RulesCarrying => T("rules.group.carrying");

    public static string AboutFollowRolePreferences => T("rule.followRolePreferences.about");

    public static string AboutAllowSwapRequests => T("rule.allowSwapRequests.about");

    public static string AboutLatePairing => T("rule.latePairing.about");

    public static string AboutRolePreferenceIgnored => T("roster.aboutRolePreferenceIgnored");

    public static string AboutSwapNotAllowed => T("roster.aboutSwapNotAllowed");

    public static string SwapNotAllowed => T("notice.swapNotAllowed");

    public static string AboutRolePreference => T("roster.aboutRolePreference");

    public static string AboutSwapPlaces => T("roster.aboutSwapPlaces");

    public static string AboutNoPartner => T("roster.aboutNoPartner");

    public static string AboutNextShuffle => T("roster.aboutNextShuffle");

    public static string AboutShuffleNow => T("roster.aboutShuffleNow");

    public static string AboutRecover => T("roster.aboutRecover");

    /// <summary>
    /// Reads the key roster.aboutAnnounce, not a key named after the property. MenuAssign likewise
    /// reads roster.announce, so searching the table by the property's name will not find them.
    /// </summary>
    public static string AboutAssign => T("roster.aboutAnnounce");

    public static string MenuBoardHelp => T("roster.boardHelp");

    public static string MenuNewPair => T("roster.newPair");

    public static string MenuDropHere => T("roster.dropHere");

    public static string MenuEmptyPlace => T("roster.emptyPlace");

    /// <summary>
    /// Reads roster.startOver.
    /// </summary>
    public static string MenuAssignReset => T("roster.startOver");

    public static string AboutCampfireShuffle => T("rule.campfireShuffle.about");

    public static string AboutTimedShuffle => T("rule.timedShuffle.about");

    public static string AboutTimedShuffleInterval => T("rule.timedShuffleInterval.about");

    public static string AboutHandOverPlace => T("rule.handOverPlace.about");

    public static string AboutHandOverItems => T("rule.handOverItems.about");

    public static string AboutCarryWeight => T("rule.carryWeight.about");

    public static string AboutRescueCarry => T("rule.rescueCarry.about");

    public static string AboutRiderPicksFromBackpack => T("rule.riderPicksFromBackpack.about");

    public static string AboutAllowOddPlayerCount => T("rule.allowOddPlayerCount.about");

    public static string MenuUnpaired => T("roster.unpaired");

    public static string MenuUnmodded => T("roster.unmodded");

    public static string AboutUnmodded => T("roster.aboutUnmodded");

    /// <summary>
    /// A null version means the player has no mod at all. Any other value, even an empty string,
    /// selects the versioned text.
    /// </summary>
    public static string UnmoddedVersion(string? version) =>
        version is null ? T("roster.noMod") : T("roster.modVersion", ("version", version));

    public static string AssignmentCountdown(int seconds) => T(
        "notice.assignmentCountdown", ("seconds", seconds));

    public static string MenuAssign => T("roster.announce");

    public static string MenuAssignUnavailable => T("notice.assignUnavailable");

    public static string SwapPlaces => T("roster.swapPlaces");

    public static string CancelSwap => T("roster.cancelSwap");

    public static string SwapUnavailable => T("notice.swapUnavailable");

    public static string SwapAsked(string partner) => T(
        "notice.swapAsked", ("partner", partner));

    public static string SwapOffered(string partner) => T(
        "notice.swapOffered", ("partner", partner));

    public static string SwapWithdrawn(string partner) => T(
        "notice.swapWithdrawn", ("partner", partner));

    public static string SwapCancelled => T("notice.swapCancelled");

    public static string SwapExpired => T("notice.swapExpired");

    public static string SwapCancelledByShuffle => T("notice.swapCancelledByShuffle");

    public static string RiderHandEmptied => T("notice.riderHandEmptied");

    public static string RiderBackEmptied => T("notice.riderBackEmptied");

    public static string Recovered => T("notice.recovered");

    /// <summary>
    /// An odd count of players: a second form names how many of them have no mod.
    /// </summary>
    public static string OddPlayerCount(int pairable, int unmodded)
    {
        // Zero and negative counts both take the short form, so the second form appears only when
        // at least one unmodded player is named.
        if (unmodded <= 0)
            return T("notice.oddPlayerCount", ("pairable", pairable));
        return T("notice.oddPlayerCountWithUnmodded", ("pairable", pairable), ("unmodded", unmodded));
    }

    /// <summary>
    /// The notice for more players than there are seats, naming the number of seats.
    /// </summary>
    public static string Overfull(int seats) => T("notice.overfull", ("seats", seats));

    /// <summary>
    /// A player without the mod, or with another version of it when
    /// <paramref name="theirs"/> is given.
    /// </summary>
    public static string UnmoddedPlayer(string player, string? theirs, string? leaders) =>
        theirs is null
            ? T("notice.unmoddedPlayer", ("player", player))
            : T("notice.unmoddedPlayerVersion",
                ("player", player), ("theirs", theirs), ("leaders", leaders ?? "?"));

    /// <summary>
    /// A null leaders value selects the short form, and mine is used only in the versioned form.
    /// Unlike UnmoddedPlayer, which prints "?" for a missing leaders version, this method picks its
    /// form by leaders itself.
    /// </summary>
    public static string Resting(string leader, string? leaders, string mine) => leaders is null
        ? T("notice.resting", ("leader", leader))
        : T("notice.restingVersion",
            ("leader", leader), ("leaders", leaders), ("mine", mine));
}
