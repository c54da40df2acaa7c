/*
 * Hooks that Plugin calls at startup and from nowhere else shown. ActsUnmodded is false, so Awake
 * skips its early exit.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;

namespace BetterCoop;

// This class does nothing in a normal build.
internal static class DevHooks
{
    public static void Started(BaseUnityPlugin plugin, GameObject runtime)
    {
    }

    public static void PauseMenu(PauseMenuMainPage menu, UIPageHandler handler, PauseMenuControlsPage controls,
        Button after, Func<string, Action, Button, Button> add)
    {
    }

    public static bool ActsUnmodded => false;

    public static void HandPictured(Texture2D picture, string name)
    {
    }

    /// <summary>
    /// Returns the player's UserId unchanged.
    /// </summary>
    public static string ScoutId(Photon.Realtime.Player player) => player.UserId;
}
