using System;
using System.Collections.Generic;

namespace BetterCoop;

internal static class Guard
{
    /// <summary>
    /// With 600, a repeating failure is logged again at the 600th, 1200th and later counts. At 60
    /// frames per second that is about once every ten seconds.
    /// </summary>
    private const int RepeatNote = 600;
    /// <summary>
    /// Keyed by site and exception type, so each new kind of failure at a site still gets one full
    /// entry. Counts never reset.
    /// </summary>
    private static readonly Dictionary<(string Site, Type Type), int> Seen = [];

    /// <summary>Logs a failure once and then only occasionally, so a call that runs
    /// every frame can say what went wrong without filling the log.</summary>
    internal static void Report(string site, Exception exception)
    {
        (string, Type) key = (site, exception.GetType());
        Seen.TryGetValue(key, out int count);
        Seen[key] = ++count;
        if (count == 1) Plugin.Log.LogError($"{site} failed; it keeps running.\n{exception}");
        else if (count % RepeatNote == 0)
            Plugin.Log.LogError($"{site} failed {count} times with {exception.GetType().Name}: {exception.Message}");
    }
}
