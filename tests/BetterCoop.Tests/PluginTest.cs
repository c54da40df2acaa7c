/*
 * Runs every test against a newly started plug-in. The constructor points Console.Out at a
 * StringWriter, so the plug-in's log lines can be read through Log, and each test gets its own
 * config folder from Host. Start loads the plug-in from that folder, opens the airport and joins a
 * room as master. Dispose leaves the room, removes every Harmony patch and puts each static field
 * that the plug-in and the game keep back to its starting value. Because all of this state is
 * shared by the whole process, the assembly turns off parallel test runs.
 */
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
    /// <summary>
    /// Keeps the real console so that Dispose can restore it when the capture ends.
    /// </summary>
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new();
    /// <summary>
    /// A new folder for each test. Tests write their cfg file here before Start so the plug-in
    /// reads it on load, and Dispose deletes the folder with everything in it.
    /// </summary>
    protected readonly string ConfigFolder = Host.NewConfigFolder();

    protected PluginTest() => Console.SetOut(log);

    protected string Log => log.ToString();

    /// <summary>The plug-in loaded, the airport open and a room joined as its master.</summary>
    protected AirportCheckInKiosk Start(int others = 3)
    {
        Host.Load(ConfigFolder);
        var kiosk = Host.OpenAirport();
        Host.JoinRoom(others);
        // Runs half a second of frames before returning, so the test begins after the plug-in's
        // first updates in the room.
        Host.Run(0.5f);
        return kiosk;
    }

    public void Dispose()
    {
        // Leaving the room comes before the StandIn resets below, which clear the room the plug-in
        // is still in.
        Photon.Pun.StandIn.LeaveRoom();
        UnityEngine.StandIn.Reset();
        Photon.Pun.StandIn.Reset();
        Chainloader.PluginInfos.Clear();
        // Collects every owner that has patched any method, including patches a test adds under
        // another id, and removes all of their patches so the next Load patches from scratch.
        foreach (var owner in Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners).Distinct().ToList())
            new Harmony(owner).UnpatchAll(owner);
        // Cleared by reflection together with the unpatching above, so that Patched agrees with
        // the now unpatched methods.
        typeof(Plugin).GetProperty(nameof(Plugin.Patched), AccessTools.all)!.SetValue(null, false);
        GameHandler.IsOnIsland = false;
        MapHandler.CurrentSegmentNumber = Segment.Beach;
        Character.localCharacter = null;
        AccessTools.Field(typeof(Ui.Notices.NoticeBoard), "font").SetValue(null, null);
        ((System.Collections.IDictionary)AccessTools.Field(typeof(Core.NoticeGate), "last").GetValue(AccessTools.Field(typeof(Ui.CoopNotice), "Gate").GetValue(null))!).Clear();
        ((System.Collections.IDictionary)AccessTools.Field(typeof(Core.SourceGate), "gates").GetValue(AccessTools.Field(typeof(Ui.CoopNotice), "FromPlayers").GetValue(null))!).Clear();
        AccessTools.Field(typeof(Features.PairLetters), "followedId").SetValue(null, 0);
        GameHandler.GetService<PersistentPlayerDataService>().PersistentPlayerDatas.Clear();
        // Sets every static field of these types that is neither readonly nor const back to null.
        foreach (var field in new[] { typeof(Net.ModPresence), typeof(Net.RunRules), typeof(Net.RoomWrites), typeof(Net.ForeignWrites),
            typeof(Features.RoleSwap), typeof(Features.RescueCarry), typeof(Features.CarryLockPatches), typeof(Features.SharedLife) }
            .SelectMany(t => t.GetFields(AccessTools.all & ~System.Reflection.BindingFlags.Instance)).Where(f => !f.IsInitOnly && !f.IsLiteral)) field.SetValue(null, null);
        AccessTools.Field(typeof(Features.CarryRecords), "sharedPairs").SetValue(null, string.Empty);
        AccessTools.Field(typeof(Features.Seats), "frame").SetValue(null, -1);
        // This must run after the sweep above, which also covers SharedLife; otherwise
        // riderRevivedAt would not end as negative infinity.
        AccessTools.Field(typeof(Features.SharedLife), "riderRevivedAt").SetValue(null, float.NegativeInfinity);
        ((System.Collections.IDictionary)AccessTools.Field(typeof(Features.TroopLeaderRevive), "Relayed").GetValue(null)!).Clear();
        AccessTools.Field(typeof(Features.PairShuffle), "nextLatePairingCheck").SetValue(null, 0f);
        ((Core.ArrivalClock)AccessTools.Field(typeof(Features.PairShuffle), "Arrivals").GetValue(null)!).Clear();
        ((System.Collections.IDictionary)AccessTools.Field(typeof(Core.OrderPace), "last").GetValue(AccessTools.Field(typeof(Features.LiveRoom), "Pace").GetValue(null))!).Clear();
        Zorro.ControllerSupport.InputHandler.CurrentScheme = Zorro.ControllerSupport.InputScheme.KeyboardMouse;
        AccessTools.Field(typeof(Ui.Paper.ScoutmasterHand), "taken").SetValue(null, false);
        AccessTools.Field(typeof(Features.RiderView), "nextSweep").SetValue(null, 0f);
        foreach (var next in new[] { "nextSend", "nextButtonSend" }) AccessTools.Field(typeof(Features.ControlSplit), next).SetValue(null, 0f);
        AccessTools.Field(typeof(Features.RiderHud), "cachedFrame").SetValue(null, -1);
        (CharacterInput.hotbarActions, CharacterInput.action_usePrimary, CharacterInput.action_interact) = (new UnityEngine.InputSystem.InputAction[] { new(), new(), new(), new() }, new(), new());
        Console.SetOut(console);
        Directory.Delete(ConfigFolder, true);
    }
}
