using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterCoop.Tests;

/// <summary>
/// Starts the plug-in as the example's host does, with the console read as its log, and after
/// each test puts the process back as a new game would find it.
/// </summary>
public abstract class PluginTest : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new();
    protected readonly string ConfigFolder = Host.NewConfigFolder();

    protected PluginTest() => Console.SetOut(log);

    protected string Log => log.ToString();

    /// <summary>The plug-in loaded, the airport open and a room joined as its master.</summary>
    protected AirportCheckInKiosk Start(int others = 3)
    {
        Host.Load(ConfigFolder);
        var kiosk = Host.OpenAirport();
        Host.JoinRoom(others);
        Host.Run(0.5f);
        return kiosk;
    }

    public void Dispose()
    {
        Photon.Pun.StandIn.LeaveRoom();
        UnityEngine.StandIn.Reset();
        Photon.Pun.StandIn.Reset();
        Chainloader.PluginInfos.Clear();
        foreach (var owner in Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct().ToList())
            new Harmony(owner).UnpatchAll(owner);
        typeof(Plugin).GetProperty(nameof(Plugin.Patched), AccessTools.all)!.SetValue(null, false);
        GameHandler.IsOnIsland = false;
        MapHandler.CurrentSegmentNumber = Segment.Beach;
        Character.localCharacter = null;
        typeof(Features.RiderView).GetField("nextSweep", AccessTools.all)!.SetValue(null, 0f);
        foreach (var next in new[] { "nextSend", "nextButtonSend" }) typeof(Features.ControlSplit).GetField(next, AccessTools.all)!.SetValue(null, 0f);
        typeof(Features.RiderHud).GetField("cachedFrame", AccessTools.all)!.SetValue(null, -1);
        (CharacterInput.hotbarActions, CharacterInput.action_usePrimary, CharacterInput.action_interact) = (new UnityEngine.InputSystem.InputAction[] { new(), new(), new(), new() }, new(), new());
        Console.SetOut(console);
        Directory.Delete(ConfigFolder, true);
    }
}
