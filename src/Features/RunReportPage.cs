/*
 * Draws the run report as a paper form for the room given to Show. Current builds a report through
 * RunReport.Now, passing the live field by ref, and runs it through Read. Read rebuilds the
 * badges, cards, segments, per-segment table rows and a structure key only when the report
 * instance changes. The row lambdas that Fill registers touch Current before returning cached
 * lists, so those lists follow the newest report. Shape returns the structure key, which changes
 * when the ending, badge kinds or segment numbers change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Ui;
using BetterCoop.Ui.Paper;
using UnityEngine;
using Zorro.Core;

namespace BetterCoop.Features
{
    /// <summary>
    /// The troop's run report form.
    /// </summary>
    internal sealed class RunReportPage : PaperPage
    {
        private ICoopRoom room;
        private IReadOnlyList<MeritBadge> badges = Array.Empty<MeritBadge>();
        private IReadOnlyList<(int Segment, string Title, IReadOnlyList<CarryRecord.Stretch> Pairs)> segments =
            Array.Empty<(int, string, IReadOnlyList<CarryRecord.Stretch>)>();
        private IReadOnlyList<BadgeCard> cards = Array.Empty<BadgeCard>();
        private readonly Dictionary<int, IReadOnlyList<TableEntry>> segmentEntries = new Dictionary<int, IReadOnlyList<TableEntry>>();
        /// <summary>
        /// "none" whenever there is no report.
        /// </summary>
        private string structure = "none";

        private RunReport live;
        private RunReport read;

        public void Show(ICoopRoom shown)
        {
            room = shown;
            // Clearing both fields makes the next Current start fresh for the new room.
            live = null;
            read = null;
            Refill();
        }

        /// <summary>
        /// The carry record is passed only once pairs are formed, and null is passed before that.
        /// </summary>
        private RunReport Current =>
            room == null ? null : Read(RunReport.Now(room.Report, room.Formed ? room.Record : null, ref live));

        /// <summary>
        /// Reading Current first refreshes structure before it is returned.
        /// </summary>
        protected override string Shape() { _ = Current; return structure; }
        protected override string FormNumber() { return Strings.ReportFormTitle; }

        protected override string FormNote()
        {
            var report = Current;
            // Empty when there is no report.
            return report == null ? string.Empty : Strings.FormMembers(report.Record.Scouts.Count);
        }

        protected override void Tick()
        {
            if (room != null) room.Tick(Time.unscaledDeltaTime);
        }

        protected override void Fill(PaperList list)
        {
            // Which sections appear is decided at fill time, while values inside them are read
            // again through their lambdas.
            if (Current == null)
            {
                list.Header(() => Strings.MenuRunReport);
                list.Note(() => Strings.ReportGone);
                return;
            }
            list.Header(() => Strings.ReportResult);
            list.Note(() => Strings.ReportUnderway, () => Current?.Ending == RunEnding.Underway);
            list.Field(() => Strings.ReportEnding, () => Strings.EndingName(Current?.Ending ?? RunEnding.Underway));
            // After the run ends this shows the recorded seconds; while it is underway it shows
            // the room's live RunSeconds, or 0 without a room.
            list.Field(() => Strings.ReportRunTime, () => Strings.Duration(
                Current is RunReport report && report.Ending != RunEnding.Underway
                    ? report.Seconds
                    : (room?.RunSeconds ?? 0d)));

            list.Header(() => Strings.MenuMeritBadges);
            // Whether the note or the badge cards appear is fixed at fill time.
            if (cards.Count == 0) list.Note(() => Strings.NoBadges);
            else list.Badges(() => { _ = Current; return cards; });

            list.Header(() => Strings.ReportBySegment);
            if (segments.Count == 0) list.Note(() => Strings.CarryRecordEmpty);
            foreach (var entry in segments)
            {
                // Copied into locals so each closure keeps its own segment.
                int segment = entry.Segment;
                string heading = SegmentName(entry.Title);
                list.Subheading(() => heading);
                // A segment with no cached rows shows an empty table.
                list.Table(
                    () => new[] { Strings.HeadPair, Strings.HeadTogether },
                    () => { _ = Current; return segmentEntries.TryGetValue(segment, out var cached) ? cached : Array.Empty<TableEntry>(); },
                    null);
            }

            list.Header(() => Strings.MenuCarryRecord);
            RecordRows.Table(list, () => Current?.Record, Present);
        }

        private RunReport Read(RunReport report)
        {
            // The same instance means the caches are still valid.
            if (ReferenceEquals(report, read)) return report;
            read = report;
            segmentEntries.Clear();
            if (report == null)
            {
                badges = Array.Empty<MeritBadge>();
                segments = Array.Empty<(int, string, IReadOnlyList<CarryRecord.Stretch>)>();
                cards = Array.Empty<BadgeCard>();
                structure = "none";
                return null;
            }
            var record = report.Record;
            badges = record.Badges();
            segments = record.Segments();
            // Badge names are folded with Strings.Both, so ids a, b, c become Both(Both(a, b), c).
            cards = badges.Select(b => new BadgeCard(
                b.Kind, Strings.BadgeName(b.Kind),
                b.Ids.Select(id => Name(record, id)).Aggregate(Strings.Both), Strings.BadgeAmount(b.Kind, b.Amount))).ToList();
            // A row is flagged when either the carrier or the rider is not present.
            foreach (var segment in segments)
                segmentEntries[segment.Segment] = segment.Pairs.Select(p => new TableEntry(
                    new[] { Strings.Carries(Name(record, p.Carrier), Name(record, p.Rider)), Strings.Duration(p.Seconds) },
                    !Present(p.Carrier) || !Present(p.Rider))).ToList();
            // The key is the ending, then the badge kinds joined by ",", then the segment numbers
            // joined by ",", with "|" between the three parts.
            structure = report.Ending + "|" + string.Join(",", badges.Select(b => b.Kind)) + "|" + string.Join(",", segments.Select(s => s.Segment));
            return report;
        }

        private bool Present(string id)
        {
            // Without a room, everyone counts as present.
            if (room == null) return true;
            return room.Present(id);
        }

        private string Name(CarryRecord record, string id)
        {
            string found = record.Find(id)?.Name;
            // A missing or empty name falls back to the id.
            string name = found != null && found.Length > 0 ? found : id;
            // Names of absent players are wrapped by Strings.Left.
            return Present(id) ? name : Strings.Left(name);
        }

        private static string SegmentName(string title)
        {
            // Falls back to the raw title when the localized text is blank or the lookup throws.
            try
            {
                string t = LocalizedText.GetText(title, false);
                return string.IsNullOrWhiteSpace(t) ? title : t;
            }
            catch (Exception) { return title; }
        }
    }
}
