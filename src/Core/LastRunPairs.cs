using System.Collections.Generic;
using System.Linq;

namespace BetterCoop.Core
{
    /// <summary>
    /// The pairs kept for the next run. Stored as client ids — actors are assigned per run, and
    /// the ids last as long as the account.
    /// </summary>
    internal static class LastRunPairs
    {
        public static string Encode(IEnumerable<(string carrier, string rider)> pairs)
        {
            // One pair per line, carrier then rider, split by one space. Ids that are empty or
            // contain whitespace are dropped because they would break that split.
            return string.Join("\n", pairs
                .Where(p => Valid(p.carrier) && Valid(p.rider))
                .Select(p => p.carrier + " " + p.rider));
        }

        public static List<(string carrier, string rider)> Decode(string text)
        {
            List<(string, string)> decoded = new List<(string, string)>();
            foreach (string line in (text ?? string.Empty).Split('\n'))
            {
                // Trim removes a trailing '\r' from CRLF text. A double space yields an empty
                // part, so that line is rejected.
                string[] parts = line.Trim().Split(' ');
                // Lines that pair an id with itself are skipped here, although Encode would write
                // them.
                if (parts.Length == 2 && Valid(parts[0]) && Valid(parts[1]) && parts[0] != parts[1])
                {
                    decoded.Add((parts[0], parts[1]));
                }
            }
            return decoded;
        }

        /// <summary>Pairs by actor; <paramref name="actorOf"/> gives <c>null</c> for anyone not here.</summary>
        public static List<Pair> Map(IEnumerable<(string carrier, string rider)> pairs, System.Func<string, int?> actorOf)
        {
            // Pairs with a member who is not here are dropped before PairingRules.Distinct.
            return PairingRules.Distinct(pairs
                .Select(p => (carrier: actorOf(p.carrier), rider: actorOf(p.rider)))
                .Where(p => p.carrier is int && p.rider is int)
                .Select(p => new Pair(p.carrier.Value, p.rider.Value)));
        }

        /// <summary>
        /// A null id throws here, so neither Encode nor Decode may be given one.
        /// </summary>
        private static bool Valid(string id) => id.Length > 0 && !id.Any(char.IsWhiteSpace);
    }
}
