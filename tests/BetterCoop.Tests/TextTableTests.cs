/*
 * Tests the TextTable string store and the embedded strings.json. Parsing must refuse malformed
 * JSON. A lookup falls back from the language to English and then to the key itself. Named
 * placeholders are filled in the invariant culture. The table must also agree with the literal
 * keys and placeholder names found in src/Ui/Strings.cs and src/CoopConfig.cs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using BetterCoop.Core;

namespace BetterCoop.Tests;

public class TextTableTests
{
    private static TextTable Embedded()
    {
        // Assert.NotNull fails the test early if the resource name no longer matches the embedded
        // file.
        using var stream = typeof(TextTable).Assembly.GetManifestResourceStream("BetterCoop.strings.json");
        Assert.NotNull(stream);
        using var reader = new StreamReader(stream);
        return TextTable.Parse(reader.ReadToEnd());
    }

    [Fact]
    public void MissingEntryFallsBackToEnglishThenToTheKey()
    {
        // For a "de" lookup: "a" has a German text; "b" falls back to its English text; "c" has
        // neither "fr" nor "en", so the key itself comes back; "d" is not in the table at all.
        // TextTable.Empty likewise returns the key.
        var table = TextTable.Parse("""{ "a": { "en": "A", "de": "Ä" }, "b": { "en": "B" }, "c": { "de": "C" } }""");
        Assert.Equal("Ä", table.Get("a", "de"));
        Assert.Equal("B", table.Get("b", "de"));
        Assert.Equal("c", table.Get("c", "fr"));
        Assert.Equal("d", table.Get("d", "en"));
        Assert.Equal("x", TextTable.Empty.Get("x", "en"));
    }

    [Fact]
    public void TextFollowsTheGamesLanguage()
    {
        // CURRENT_LANGUAGE is static, so the finally block puts English back for the other tests.
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.DE;
        try
        {
            Assert.Equal("Ann trägt Bo.", BetterCoop.Ui.Strings.PairFormed("Ann", "Bo"));
        }
        finally
        {
            LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
        }
    }

    [Fact]
    public void EveryLanguageHasEveryEntryWithThePlaceholdersOfTheEnglish()
    {
        using var stream = typeof(TextTable).Assembly.GetManifestResourceStream("BetterCoop.strings.json");
        var entries = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream!)!;
        // Reduces a text to its distinct {name} tokens, sorted and joined, so that order and
        // repeats do not matter when translations are compared.
        string Placeholders(string text) => string.Join(" ", Regex.Matches(text, @"\{(\w+)\}").Select(m => m.Value).Distinct().Order());

        Assert.All(entries, entry =>
        {
            // Fifteen languages per entry. Indexing "en" below throws if an entry has no English
            // text.
            Assert.Equal(15, entry.Value.Count);
            Assert.All(entry.Value, text => Assert.Equal(Placeholders(entry.Value["en"]), Placeholders(text.Value)));
        });
    }

    [Fact]
    public void FillsNamedPlaceholdersInTheInvariantCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma. Under it, 1.5 must still come out as "1.5", which
        // proves the invariant culture is used.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var table = Embedded();
            // The arguments are passed in the opposite order to the text, which shows that
            // placeholders are filled by name, not by position.
            Assert.Equal("Ann carries Bo.", TextTable.Fill(table.Get("notice.pairFormed", "en"),
                ("rider", "Bo"), ("carrier", "Ann")));
            Assert.Equal("Minutes between timed shuffles, from 1 to 60. Used when you are the Troop Leader.",
                BetterCoop.Ui.Strings.English("config.timedShuffleInterval", ("min", 1), ("max", 60)));
            // A filled value is not filled again, and a placeholder without a value stays.
            Assert.Equal("1.5 {rider} {y}", TextTable.Fill("{x} {name} {y}", ("x", 1.5), ("name", "{rider}"), ("rider", "Bo")));
            // postmark.date is a date pattern, applied in the invariant culture.
            Assert.Equal("05 Mar 2026", new DateTime(2026, 3, 5).ToString(table.Get("postmark.date", "en"), CultureInfo.InvariantCulture));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    /// <summary>
    /// The four inputs are empty text, JSON null, an entry that is a string instead of an object,
    /// and a missing closing brace. ThrowsAny also accepts subclasses of JsonException.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("null")]
    [InlineData("""{ "a": "flat" }""")]
    [InlineData("""{ "a": { "en": "A" }""")]
    public void MalformedTableIsRefused(string json) =>
        Assert.ThrowsAny<JsonException>(() => TextTable.Parse(json));

    [Fact]
    public void EveryKeyTheCodeAsksForIsInTheTableWithItsPlaceholders()
    {
        // Walks up from the test output folder to the folder holding BetterCoop.sln. If no parent
        // has that file, Parent becomes null and the loop throws.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "BetterCoop.sln"))) root = root.Parent!;
        string code = File.ReadAllText(Path.Combine(root.FullName, "src", "Ui", "Strings.cs"))
            + File.ReadAllText(Path.Combine(root.FullName, "src", "CoopConfig.cs"));
        var table = Embedded();

        // Keys are the dotted lower-case literals, including those picked by ?: or a switch.
        var keys = Regex.Matches(code, @"""([a-z]+(?:\.[a-zA-Z]+)+)""").Select(m => m.Groups[1].Value).Distinct().ToList();
        // Guards against the regex silently matching almost nothing.
        Assert.True(keys.Count > 200);
        // Get returns the key itself for an absent entry, so a result equal to the key means the
        // entry is missing.
        Assert.DoesNotContain(keys, key => table.Get(key, "en") == key);

        // Every placeholder in the text is a name the code passes.
        var names = Regex.Matches(code, @"\(""(\w+)"",").Select(m => m.Groups[1].Value).ToHashSet();
        // The names come from tuple literals such as ("min", …). Every {name} in an English text
        // must appear among them.
        Assert.DoesNotContain(keys.SelectMany(key => Regex.Matches(table.Get(key, "en"), @"\{(\w+)\}"))
            .Select(m => m.Groups[1].Value), name => !names.Contains(name));
    }
}
