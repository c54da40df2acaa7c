using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BetterCoop.Core
{
    /// <summary>
    /// The table of text, one entry per key with a text per language:
    /// <c>{ "key": { "en": "…", "de": "…" } }</c>. An entry missing in a language falls back
    /// to English, and one missing in English too comes back as the key itself.
    /// </summary>
    internal sealed class TextTable
    {
        private static readonly Regex Placeholder = new Regex(@"\{(\w+)\}");

        private readonly Dictionary<string, Dictionary<string, string>> entries;

        private TextTable(Dictionary<string, Dictionary<string, string>> entries) => this.entries = entries;

        /// <summary>No entries, so every key shows as itself.</summary>
        public static TextTable Empty { get; } = new TextTable(new Dictionary<string, Dictionary<string, string>>());

        /// <summary>Throws on anything that is not an object of keys to objects of language to text.</summary>
        public static TextTable Parse(string json) =>
            new TextTable(JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json)
                ?? throw new JsonException("The table is null."));

        public string Get(string key, string languageCode) =>
            entries.TryGetValue(key, out var entry)
                ? Text(entry, languageCode) ?? Text(entry, "en") ?? key
                : key;

        private static string? Text(Dictionary<string, string> entry, string languageCode) =>
            entry != null && entry.TryGetValue(languageCode, out var text) ? text : null;

        /// <summary>
        /// Each <c>{name}</c> takes the value of that name, numbers in the invariant culture; a
        /// placeholder with no value is left as it is. One pass, so a filled value is not filled again.
        /// </summary>
        public static string Fill(string text, params (string Name, object Value)[] values)
        {
            if (values.Length == 0) return text;
            return Placeholder.Replace(text, match =>
            {
                foreach (var (name, value) in values)
                {
                    if (name == match.Groups[1].Value)
                        return value is IFormattable formattable
                            ? formattable.ToString(null, CultureInfo.InvariantCulture)
                            : value?.ToString() ?? "";
                }
                return match.Value;
            });
        }
    }
}
