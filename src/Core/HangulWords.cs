using System.Text;

namespace BetterCoop.Core
{
    /// <summary>
    /// Wraps each run of Hangul in a notice in <c>&lt;nobr&gt;</c>, so the game's wrapper cannot break a
    /// word between its characters. Spaces are the only breaks left, and only words containing Hangul
    /// are touched.
    /// </summary>
    internal static class HangulWords
    {
        private const string Open = "<nobr>";
        private const string Close = "</nobr>";

        public static string KeepWhole(string text)
        {
            // Text that already holds a '<' is returned as it is, so existing rich-text tags are
            // never cut by an inserted nobr. Text without Hangul is also returned unchanged.
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') >= 0 || !HasHangul(text, 0, text.Length))
            {
                return text;
            }
            StringBuilder wrapped = new StringBuilder(text.Length + 32);
            int i = 0;
            while (i < text.Length)
            {
                // Whitespace is copied one character at a time, so runs of spaces and line breaks
                // stay exactly as they were.
                if (char.IsWhiteSpace(text[i]))
                {
                    wrapped.Append(text[i]);
                    i++;
                    continue;
                }
                int end = i;
                while (end < text.Length && !char.IsWhiteSpace(text[end])) end++;
                bool hangul = HasHangul(text, i, end);
                if (hangul) wrapped.Append(Open);
                wrapped.Append(text, i, end - i);
                if (hangul) wrapped.Append(Close);
                i = end;
            }
            return wrapped.ToString();
        }

        /// <summary>Jamo, compatibility jamo, and the precomposed syllables.</summary>
        private static bool HasHangul(string text, int from, int to)
        {
            for (int i = from; i < to; i++)
            {
                char c = text[i];
                // && binds tighter than ||, so each pair of bounds forms its own inclusive range.
                if (c >= 0xAC00 && c <= 0xD7A3 || c >= 0x1100 && c <= 0x11FF || c >= 0x3130 && c <= 0x318F)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
