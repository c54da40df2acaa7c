using System.Linq;
using System.Text;

namespace BetterCoop.Core
{
    /// <summary>
    /// The limits on everything decoded from another player: numbers must be finite, ids and
    /// texts short and free of control characters, and names cleaned before they are shown.
    /// </summary>
    internal static class WireLimits
    {
        public const int MaxIdLength = 64;
        public const int MaxTextLength = 128;
        public const int MaxNameLength = 32;

        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        public static bool AllFinite(float[] values) => values != null && values.All(IsFinite);

        /// <summary>
        /// A user id, or a stretch title such as "THE KILN": spaces are allowed, control
        /// characters and blank ids are not.
        /// </summary>
        public static bool IsId(string id) =>
            !string.IsNullOrWhiteSpace(id) && id.Length <= MaxIdLength && !id.Any(char.IsControl);

        public static bool IsText(string text) =>
            !string.IsNullOrEmpty(text) && text.Length <= MaxTextLength && !text.Any(char.IsControl);

        /// <summary>
        /// The name with control characters dropped, trimmed and capped; the fallback when
        /// nothing is left.
        /// </summary>
        public static string Name(string raw, string fallback)
        {
            if (raw == null) return fallback;
            var kept = new StringBuilder(raw.Length);
            foreach (char c in raw)
            {
                if (!char.IsControl(c)) kept.Append(c);
            }
            string name = kept.ToString().Trim();
            if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength).TrimEnd();
            return name.Length > 0 ? name : fallback;
        }
    }
}
