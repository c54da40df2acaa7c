/*
 * Starts the plugin: Awake sets the log, binds the settings and creates a hidden object that
 * survives scene loads. It then stops early if DevHooks asks, if the other plugin named by
 * CoopModGuid is loaded, or if patching fails; otherwise it applies the Harmony patches and
 * attaches the feature components.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using BetterCoop.Features;
using BetterCoop.Net;
using BetterCoop.Ui;
using BetterCoop.Ui.Notices;
using BetterCoop.Ui.Paper;
using HarmonyLib;
using UnityEngine;

namespace BetterCoop;

/// <summary>
/// A soft dependency makes BepInEx load the other plugin first when present without requiring it,
/// so the ContainsKey check below can see it.
/// </summary>
[BepInPlugin("com.example.bettercoop", "BetterCoop", "0.7.1")]
[BepInDependency(CoopModGuid, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    private const string CoopModGuid = "com.peak.coopmod";

    internal static ManualLogSource Log { get; private set; } = null!;
    internal static bool Patched { get; private set; }

    internal static void Verbose(string message)
    {
        if (CoopConfig.VerboseLog.Value) Log.LogInfo(message);
    }

    private void Awake()
    {
        // The log comes first because Verbose and Guard write through it; the settings come next
        // because Verbose reads them.
        Log = Logger;
        CoopConfig.Bind(Config);

        GameObject runtime = new(nameof(BetterCoop));
        // Kept out of the hierarchy and out of saved scenes, and kept across scene loads, so the
        // components below live for the whole session.
        runtime.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(runtime);

        if (DevHooks.ActsUnmodded)
        {
            DevHooks.Started(this, runtime);
            Log.LogWarning("This copy stands in for an Unmodded Player: the mod is not patched and publishes nothing.");
            return;
        }

        // Both mods patch the same paths, so with Co-op Mod loaded this one stays off.
        if (Chainloader.PluginInfos.ContainsKey(CoopModGuid))
        {
            Log.LogError("Co-op Mod (com.peak.coopmod) is also loaded; the mod is disabled. " +
                         "Remove Co-op Mod to play.");
            // Replaces the default message with one naming the other plugin.
            runtime.AddComponent<DisabledNotice>().Message = () => Strings.ModDisabledByCoopMod;
            return;
        }

        Harmony harmony = new("com.example.bettercoop");
        try
        {
            harmony.PatchAll(typeof(Plugin).Assembly);
            // Set only after every patch applied, so Api.Enabled stays false after a failure.
            Patched = true;
        }
        catch (Exception exception)
        {
            // A game update may change anything the patches rely on. Keep the
            // game working, say so plainly, and leave a clean copy behind.
            Log.LogError($"Patching failed; the mod is disabled for this game version.\n{exception}");
            // Removes the patches this Harmony ID had applied before the failure.
            harmony.UnpatchSelf();
            runtime.AddComponent<DisabledNotice>();
            return;
        }

        // Each component's Awake runs inside its AddComponent call, so they start in this order.
        runtime.AddComponent<ModPresence>();
        runtime.AddComponent<RoomWrites>();
        runtime.AddComponent<RunRules>();
        runtime.AddComponent<PairingDirector>();
        runtime.AddComponent<CarryKeeper>();
        runtime.AddComponent<ControlSplitLink>();
        runtime.AddComponent<RiderHudRefresher>();
        runtime.AddComponent<RiderBarsKeeper>();
        runtime.AddComponent<RiderEffectsKeeper>();
        runtime.AddComponent<RiderPreviewsKeeper>();
        runtime.AddComponent<SharedViewSoundsKeeper>();
        runtime.AddComponent<PairShuffleLink>();
        runtime.AddComponent<UnmoddedPlayers>();
        runtime.AddComponent<PhotoDarkroom>();
        runtime.AddComponent<NoticeBoard>();
        DevHooks.Started(this, runtime);

        Log.LogInfo("BetterCoop 0.7.1 loaded.");
    }
}
