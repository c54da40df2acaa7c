using System.Collections.Generic;
using System.Linq;

namespace BetterCoop.Core {
    // What every surface of a room has to read, so the surfaces cannot drift apart by
    // construction.
    internal static class CoopRooms {
        public static Pair PairOf(this ICoopRoom room, int actor) =>
            room.Pairs.FirstOrDefault(p => p.Contains(actor));

        /// <summary>
        /// &amp;&amp; binds tighter than ||: a written report, or a formed room that has a record.
        /// </summary>
        public static bool HasReport(this ICoopRoom room) =>
            room.Report != null || room.Formed && room.Record != null;

        public static IEnumerable<int> Unpaired(this ICoopRoom room) =>
            room.Players.Where(a => !room.Pairs.Any(p => p.Contains(a)));

        // Every value the surfaces draw from, so a card or panel it missed cannot sit
        // frozen while the room under it still changes.
        public static string Shape(this ICoopRoom room) {
            if (!room.InRoom) return "out";
            var pairs = string.Join(",", room.Pairs.Select(p => $"{p.Carrier}>{p.Rider}"));
            var plan = string.Join(",", room.Plan.Select(p => $"{p.Carrier}>{p.Rider}"));
            var roster = string.Join(",", room.Players);
            // Pairs, plan and roster keep their order here, so a reorder alone changes the shape.
            return $"{room.IsTroopLeader}|{room.Formed}|{room.Planning}|{pairs}|{plan}|{roster}|{room.Record != null}|{room.HasReport()}";
        }
    }
}
