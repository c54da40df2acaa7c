using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BetterCoop.Core;
using BetterCoop.Ui;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace BetterCoop.Net;

/// <summary>
/// One copy of the run's rules, shared through the room: the switches in the low bits of one
/// value and the Timed Shuffle's interval in the bits above. The Troop Leader publishes their
/// switches; a new Troop Leader keeps the room's rules as their own, holding to the last steady
/// word when the room's changed only just before.
/// </summary>
internal sealed class RunRules : MonoBehaviourPunCallbacks
{
    /// <summary>The switches below it; above sits the Timed Shuffle's interval.</summary>
    [System.Flags]
    private enum Flags
    {
        /// <summary>
        /// Each switch is one bit below 0x10000; a new one must stay under it or it runs into the
        /// interval bits.
        /// </summary>
        None = 0,
        AllowOddPlayerCount = 1,
        CarryWeight = 2,
        CampfireShuffle = 4,
        TimedShuffle = 8,
        HandOverPlace = 16,
        HandOverItems = 32,
        RiderPicksFromBackpack = 64,
        FollowRolePreferences = 128,
        AllowSwapRequests = 256,
        LatePairing = 512,
        RescueCarry = 1024,
    }

    /// <summary>
    /// CarryWeight and TimedShuffle with a 5-minute interval pack as 5 &lt;&lt; 16 | 2 | 8 =
    /// 327690.
    /// </summary>
    private const int IntervalShift = 16;
    private const int FlagMask = 0xFFFF;

    /// <summary>True while the room's rules are being copied into the local switches.</summary>
    private static bool adopting;

    public static bool AllowOddPlayerCount => Has(Flags.AllowOddPlayerCount);
    public static bool CarryWeight => Has(Flags.CarryWeight);
    public static bool CampfireShuffle => Has(Flags.CampfireShuffle);
    public static bool TimedShuffle => Has(Flags.TimedShuffle);
    public static bool HandOverPlace => Has(Flags.HandOverPlace);
    public static bool HandOverItems => Has(Flags.HandOverItems);
    public static bool RiderPicksFromBackpack => Has(Flags.RiderPicksFromBackpack);
    public static bool FollowRolePreferences => Has(Flags.FollowRolePreferences);
    public static bool AllowSwapRequests => Has(Flags.AllowSwapRequests);
    public static bool LatePairing => Has(Flags.LatePairing);
    public static bool RescueCarry => Has(Flags.RescueCarry);

    public static bool Is(RunRule rule) => Has(FlagOf(rule));

    /// <summary>The Timed Shuffle's interval in seconds.</summary>
    public static double TimedShuffleSeconds =>
        ShuffleInterval.Clamp(Current >> IntervalShift) * 60d;
    private static int Current =>
        RoomProtocol.TryGet("BetterCoop.Rules", out object value) && value is int bits ? bits : LocalRules();
    private static bool Has(Flags flag) => (Current & (int)flag) != 0;

    /// <summary>
    /// Every RunRule needs a case here and in Entry, since All walks the whole enum and an unmapped
    /// rule throws.
    /// </summary>
    private static Flags FlagOf(RunRule rule) => rule switch
    {
        RunRule.AllowOddPlayerCount => Flags.AllowOddPlayerCount,
        RunRule.CarryWeight => Flags.CarryWeight,
        RunRule.CampfireShuffle => Flags.CampfireShuffle,
        RunRule.TimedShuffle => Flags.TimedShuffle,
        RunRule.HandOverPlace => Flags.HandOverPlace,
        RunRule.HandOverItems => Flags.HandOverItems,
        RunRule.RiderPicksFromBackpack => Flags.RiderPicksFromBackpack,
        RunRule.FollowRolePreferences => Flags.FollowRolePreferences,
        RunRule.AllowSwapRequests => Flags.AllowSwapRequests,
        RunRule.LatePairing => Flags.LatePairing,
        RunRule.RescueCarry => Flags.RescueCarry,
        _ => throw new System.ArgumentOutOfRangeException(nameof(rule), rule, null),
    };

    internal static ConfigEntry<bool> Entry(RunRule rule) => rule switch
    {
        RunRule.AllowOddPlayerCount => CoopConfig.AllowOddPlayerCount,
        RunRule.CarryWeight => CoopConfig.CarryWeight,
        RunRule.CampfireShuffle => CoopConfig.CampfireShuffle,
        RunRule.TimedShuffle => CoopConfig.TimedShuffle,
        RunRule.HandOverPlace => CoopConfig.HandOverPlace,
        RunRule.HandOverItems => CoopConfig.HandOverItems,
        RunRule.RiderPicksFromBackpack => CoopConfig.RiderPicksFromBackpack,
        RunRule.FollowRolePreferences => CoopConfig.FollowRolePreferences,
        RunRule.AllowSwapRequests => CoopConfig.AllowSwapRequests,
        RunRule.LatePairing => CoopConfig.LatePairing,
        RunRule.RescueCarry => CoopConfig.RescueCarry,
        _ => throw new System.ArgumentOutOfRangeException(nameof(rule), rule, null),
    };

    /// <summary>Every switch's word plus the interval, ready to publish.</summary>
    private static int LocalRules()
    {
        var bits = Flags.None;
        foreach (RunRule rule in All)
            if (Entry(rule).Value) bits |= FlagOf(rule);
        return (int)bits | ShuffleInterval.Clamp(CoopConfig.TimedShuffleInterval.Value) << IntervalShift;
    }

    /// <summary>Asks for a publish whenever a switch or the interval changes.</summary>
    private void Start()
    {
        foreach (RunRule rule in All)
            Entry(rule).SettingChanged += (_, _) => WantPublish();
        CoopConfig.TimedShuffleInterval.SettingChanged += (_, _) => WantPublish();
    }

    /// <summary>Asks for a publish, unless the change comes from adopting the room's rules.</summary>
    private static void WantPublish()
    {
        // Only a flag; Update sends the word, at most once per PublishSeconds.
        if (!adopting) publishWanted = true;
    }

    /// <summary>Notes the room's rules and, as Troop Leader, takes them over.</summary>
    public override void OnJoinedRoom()
    {
        try
        {
            // Seen before TakeOver; with no steady word yet after joining, a leading player keeps
            // the room's rules.
            if (RoomProtocol.TryGet("BetterCoop.Rules", out object value) && value is int bits) See(bits);
            TakeOver();
        }
        catch (System.Exception exception)
        {
            Guard.Report("RunRules.OnJoinedRoom", exception);
        }
    }

    /// <summary>Follows the room's rules, keeping a change from another player to name once it settles.</summary>
    public override void OnRoomPropertiesUpdate(Hashtable changed)
    {
        if (!RoomProtocol.Readable || !changed.ContainsKey("BetterCoop.Rules")
            || changed["BetterCoop.Rules"] is not int announced) return;
        // The previous word must be read before See replaces it.
        int? from = seen?.Rules;
        See(announced);
        if (from is int previous && previous != announced && !PhotonNetwork.IsMasterClient)
            untold = (untold?.Rules ?? previous, Time.realtimeSinceStartup);
    }

    public override void OnLeftRoom()
    {
        seen = null;
        steady = null;
        untold = null;
    }

    /// <summary>Publishes a wanted change, and names a settled change from another player.</summary>
    private void Update()
    {
        if (publishWanted && Time.unscaledTime >= nextPublish)
        {
            // Cleared before publishing, so a publish that throws is not retried until the next
            // change.
            publishWanted = false;
            // Changes made within half a second of a publish go out together in the next one.
            nextPublish = Time.unscaledTime + PublishSeconds;
            try
            {
                PublishIfHost();
            }
            catch (System.Exception exception)
            {
                Guard.Report("RunRules.Publish", exception);
            }
        }

        if (untold is not var (was, since)
            || Time.realtimeSinceStartup - since < TellAfterSeconds) return;
        // Cleared before naming, so a failure is reported once, not every frame.
        untold = null;
        try
        {
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient
                && Changes(was, Current) is { Length: > 0 } text)
                CoopNotice.Info(Strings.RulesChanged(text));
        }
        catch (System.Exception exception)
        {
            Guard.Report("RunRules.Update", exception);
        }
    }

    /// <summary>The switches one setting apart, named for a player who missed the change.</summary>
    private static string Changes(int from, int to)
    {
        var changed = new List<string>();
        foreach (RunRule rule in All)
        {
            int flag = (int)FlagOf(rule);
            if ((from & flag) != (to & flag))
                changed.Add((to & flag) != 0 ? Strings.RuleTurnedOn(Strings.RuleName(rule)) : Strings.RuleTurnedOff(Strings.RuleName(rule)));
        }
        // Intervals are compared clamped, so raw values that clamp alike are not named as a
        // change.
        int interval = ShuffleInterval.Clamp(to >> IntervalShift);
        if (ShuffleInterval.Clamp(from >> IntervalShift) != interval)
            changed.Add(Strings.RuleSetTo(Strings.RuleTimedShuffleInterval, Strings.Minutes(interval)));
        return string.Join(", ", changed);
    }

    /// <summary>How long a word must have held to count as steady.</summary>
    private const float SteadySeconds = 2f;

    /// <summary>The room's latest rules word and when it arrived.</summary>
    private static (int Rules, float At)? seen;

    /// <summary>The last word the room held for at least two seconds before it changed.</summary>
    private static int? steady;

    private const float TellAfterSeconds = 2f;

    /// <summary>A settled change from another player to name, and since when.</summary>
    private static (int Rules, float At)? untold;

    /// <summary>A switch has moved and the room's copy of it has not been set to its word.</summary>
    private static bool publishWanted;

    /// <summary>The least a set switch waits before its word is sent to the room.</summary>
    private const float PublishSeconds = 0.5f;

    /// <summary>Earliest moment another word may be sent to the room.</summary>
    private static float nextPublish;

    /// <summary>Notes a word from the room, keeping the one it replaces as steady if that had held for two seconds.</summary>
    private static void See(int rules)
    {
        float now = Time.realtimeSinceStartup;
        // A word becomes steady only once replaced and only if it held two seconds; a brief
        // flicker leaves the older steady word in place.
        if (seen is var (word, since) && word != rules && now - since >= SteadySeconds) steady = word;
        // A repeat of the same word keeps its first arrival time, so echoes do not restart the
        // clock.
        if (seen?.Rules != rules) seen = (rules, now);
    }

    /// <summary>The rules to keep: the room's word, or the steady one before it when the room's changed less than two seconds ago.</summary>
    private static int? Trusted(int room)
    {
        See(room);
        // A room word under two seconds old may be a write the former Troop Leader had not yet put
        // back, so the steady word before it wins; with none, the room's word stands.
        return seen is var (_, since) && Time.realtimeSinceStartup - since < SteadySeconds
            && steady is int word ? word : room;
    }

    /// <summary>When the Troop Leader left, the new Troop Leader keeps the switches they trust in play as their own word.</summary>
    public override void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
    {
        try
        {
            TakeOver();
        }
        catch (System.Exception exception)
        {
            Guard.Report("RunRules.OnMasterClientSwitched", exception);
        }
    }

    private static void TakeOver()
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        // With no rules word in the room, the local switches are published as they stand.
        if (RoomProtocol.TryGet("BetterCoop.Rules", out object value) && value is int bits && Trusted(bits) is { } trusted)
        {
            Adopt(trusted);
            Plugin.Verbose("Kept the room's Run rules as the new Troop Leader.");
        }
        // After Adopt the local switches match the trusted word, so this publishes it as ours.
        PublishIfHost();
    }

    /// <summary>Turns the switches into the room's, firing the listeners so each service picks its own up.</summary>
    private static void Adopt(int rules)
    {
        // Each entry set fires its SettingChanged; this flag keeps those from asking for a
        // publish.
        adopting = true;
        try
        {
            foreach (RunRule rule in All) Entry(rule).Value = (rules & (int)FlagOf(rule)) != 0;
            CoopConfig.TimedShuffleInterval.Value = ShuffleInterval.Clamp(rules >> IntervalShift);
        }
        finally
        {
            // In finally, so an exception from a listener never leaves publishing switched off.
            adopting = false;
        }
    }

    /// <summary>Every switch and the interval packed as the room holds it.</summary>
    internal static int Local => LocalRules();

    /// <summary>Publishes the local switches to the room, for the Troop Leader only.</summary>
    private static void PublishIfHost()
    {
        if (adopting || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        int packed = LocalRules();
        // Sent through RoomWrites so the word is noted as ours and its echo is not put back.
        RoomWrites.Set(new Hashtable { ["BetterCoop.Rules"] = packed });
        Plugin.Verbose(
            $"Published Run rules {(Flags)(packed & FlagMask)}, Timed Shuffle every {packed >> IntervalShift} min.");
    }

    /// <summary>
    /// Changes names switches in the enum's value order.
    /// </summary>
    private static readonly RunRule[] All = (RunRule[])System.Enum.GetValues(typeof(RunRule));
}
