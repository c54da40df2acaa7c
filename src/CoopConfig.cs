/*
 * Declares the plugin's settings and binds each one to the BepInEx config file under the Party,
 * Pair, Balance, Shuffle and Debug sections, with descriptions taken from Strings.English. Bind
 * must run before any setting's Value is read; Plugin.Awake calls it right after setting the log
 * and before anything else.
 */
using BepInEx.Configuration;
using BetterCoop.Core;
using BetterCoop.Ui;

namespace BetterCoop;

internal static class CoopConfig
{
    /// <summary>
    /// Every property holds null until Bind runs, so reading one earlier throws a
    /// NullReferenceException.
    /// </summary>
    public static ConfigEntry<bool> AllowOddPlayerCount { get; private set; } = null!;
    public static ConfigEntry<RolePreference> RolePreference { get; private set; } = null!;
    public static ConfigEntry<bool> RiderPicksFromBackpack { get; private set; } = null!;
    public static ConfigEntry<bool> CarryWeight { get; private set; } = null!;
    public static ConfigEntry<bool> CampfireShuffle { get; private set; } = null!;
    public static ConfigEntry<bool> TimedShuffle { get; private set; } = null!;
    public static ConfigEntry<int> TimedShuffleInterval { get; private set; } = null!;
    public static ConfigEntry<bool> HandOverPlace { get; private set; } = null!;
    public static ConfigEntry<bool> HandOverItems { get; private set; } = null!;
    public static ConfigEntry<bool> FollowRolePreferences { get; private set; } = null!;
    public static ConfigEntry<bool> AllowSwapRequests { get; private set; } = null!;
    public static ConfigEntry<bool> LatePairing { get; private set; } = null!;
    public static ConfigEntry<bool> RescueCarry { get; private set; } = null!;
    public static ConfigEntry<bool> VerboseLog { get; private set; } = null!;

    /// <summary>
    /// Each entry is found by its section and key text, so changing either string starts a new
    /// entry at its default and no longer reads the value a player saved under the old one. The
    /// order of these calls does not depend on the order of the properties above.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        // Defaults to false, so an odd player count is off unless a player turns it on.
        AllowOddPlayerCount = config.Bind("Party", "Allow Odd Player Count", defaultValue: false,
            Strings.English("config.allowOddPlayerCount"));
        // The type is written as Core.RolePreference because inside this class the bare name would
        // bind to the property of the same name, whose type is ConfigEntry, not the enum.
        RolePreference = config.Bind("Pair", "Role Preference", Core.RolePreference.Random,
            Strings.English("config.rolePreference"));
        FollowRolePreferences = config.Bind("Pair", "Honour Role Preferences", defaultValue: true,
            Strings.English("config.followRolePreferences"));
        AllowSwapRequests = config.Bind("Pair", "Allow Role Swaps", defaultValue: true,
            Strings.English("config.allowSwapRequests"));
        LatePairing = config.Bind("Pair", "Late Pairing", defaultValue: true,
            Strings.English("config.latePairing"));
        RiderPicksFromBackpack = config.Bind("Pair", "Rider Picks From Backpack", defaultValue: true,
            Strings.English("config.riderPicksFromBackpack"));
        // Rescue Carry starts on and Carry Weight starts off; both sit under Balance.
        RescueCarry = config.Bind("Balance", "Rescue Carry", defaultValue: true,
            Strings.English("config.rescueCarry"));
        CarryWeight = config.Bind("Balance", "Carry Weight", defaultValue: false,
            Strings.English("config.carryWeight"));
        CampfireShuffle = config.Bind("Shuffle", "Campfire Shuffle", defaultValue: true,
            Strings.English("config.campfireShuffle"));
        // Timed Shuffle is off by default, while Campfire Shuffle above is on.
        TimedShuffle = config.Bind("Shuffle", "Timed Shuffle", defaultValue: false,
            Strings.English("config.timedShuffle"));
        // BepInEx clamps the value to ShuffleInterval's bounds, which the description text names too.
        TimedShuffleInterval = config.Bind("Shuffle", "Timed Shuffle Interval",
            defaultValue: ShuffleInterval.DefaultMinutes,
            new ConfigDescription(Strings.English("config.timedShuffleInterval",
                    ("min", ShuffleInterval.MinMinutes), ("max", ShuffleInterval.MaxMinutes)),
                new AcceptableValueRange<int>(ShuffleInterval.MinMinutes, ShuffleInterval.MaxMinutes)));
        // The two hand-over settings sit in the Shuffle section and both default to true.
        HandOverPlace = config.Bind("Shuffle", "Hand Over Place", defaultValue: true,
            Strings.English("config.handOverPlace"));
        HandOverItems = config.Bind("Shuffle", "Hand Over Items", defaultValue: true,
            Strings.English("config.handOverItems"));
        // Plugin.Verbose reads this Value on every call, so a change applies to the next message.
        VerboseLog = config.Bind("Debug", "Verbose Log", defaultValue: false,
            Strings.English("config.verboseLog"));
    }
}
