// Stand-in for the game's Peak and Peak.Afflictions namespaces and for Steamworks.NET: only what
// the plug-in calls.
using System;
using UnityEngine;

namespace Peak
{
    /// <summary>The anti-gravity launcher's action: it glows while charging.</summary>
    public class Action_Antizooka : MonoBehaviour
    {
        public bool chargeFXPlaying;

        public void PlayChargeFX() => chargeFXPlaying = true;

        public void StopChargeFX() => chargeFXPlaying = false;
    }
}

namespace Peak.Afflictions
{
    /// <summary>Something taking hold of a character for a while (CharacterAfflictions.afflictionList).</summary>
    public abstract class Affliction
    {
    }

    public class Affliction_InfiniteStamina : Affliction
    {
    }

    public class Affliction_FasterBoi : Affliction
    {
    }

    public class Affliction_Sunscreen : Affliction
    {
    }

    public class Affliction_Numb : Affliction
    {
    }

    /// <summary>Changes the cold status by a rate; a negative rate warms.</summary>
    public class Affliction_AdjustColdOverTime : Affliction
    {
        public float statusPerSecond;
    }
}

namespace Steamworks
{
    /// <summary>The Steam client is not running in the stand-in host: every call fails, as Steam's do then.</summary>
    public static class SteamUtils
    {
        public static bool IsOverlayEnabled() => throw new InvalidOperationException("Steamworks is not initialized.");
    }

    public static class SteamFriends
    {
        public static void ActivateGameOverlayToWebPage(string url) => throw new InvalidOperationException("Steamworks is not initialized.");
    }
}
