using System;
using System.Linq;
using BetterCoop.Ui.Paper;
using UnityEngine;

namespace BetterCoop.Ui;

// The credit lines, and what each of them opens.
internal static class Makers
{
    private static readonly (string Name, string Url)[] People =
    [
        ("Programmer One", "https://makers.example/programmer-one"),
        ("Programmer Two", "https://makers.example/programmer-two"),
    ];

    /// <summary>
    /// Each credit line's action opens that person's page.
    /// </summary>
    public static void Add(PaperList list)
        => list.Credits(People.Select(person => (person.Name, (Action)(() => Open(person.Url)))).ToList());

    // Inside Steam the overlay opens the page; anywhere else the browser takes the same address.
    private static void Open(string url)
    {
        // Any Steam failure falls through to the browser.
        try
        {
            if (Steamworks.SteamUtils.IsOverlayEnabled())
            {
                Steamworks.SteamFriends.ActivateGameOverlayToWebPage(url);
                return;
            }
        }
        catch (Exception exception) { Plugin.Verbose($"The Steam overlay could not open {url}: {exception.Message}"); }

        // Reached when the overlay is off or the Steam call threw.
        Application.OpenURL(url);
    }
}
