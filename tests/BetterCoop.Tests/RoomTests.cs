/*
 * Checks how the plug-in behaves in a Photon room: it publishes this player's presence keys, and
 * the leader stamps its protocol and run rules into the room. It also checks that the plug-in
 * rests under a leader of another version or one without the mod, follows and adopts the room's
 * rules, refuses forged writes and gates departure on the modded count. Most tests arrange players
 * and properties through Photon.Pun.StandIn and advance time with Host.Run so timed checks fire.
 * They then read the outcome from properties, the log and Api.
 */
using System.Text.RegularExpressions;
using BetterCoop.Core;
using BetterCoop.Net;
using BetterCoop.Ui;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace BetterCoop.Tests;

public class RoomTests : PluginTest
{
    /// <summary>
    /// Read live on every access, so each assertion sees what was last written to the room.
    /// </summary>
    private static Hashtable Room => PhotonNetwork.CurrentRoom.CustomProperties;

    /// <summary>
    /// Counts "[Notice] " lines carrying the message verbatim. Escape keeps dots, brackets and
    /// parentheses in the text from acting as pattern syntax, so a count of 1 proves the notice
    /// appeared exactly once.
    /// </summary>
    private int Notices(string message) => Regex.Matches(Log, Regex.Escape("[Notice] " + message)).Count;

    /// <summary>The plug-in loaded and this player joining a room that another player leads.</summary>
    private void JoinUnder(Hashtable leader, Hashtable room = null)
    {
        Host.Load(ConfigFolder);
        Host.OpenAirport();
        // The leader is added before this player joins, so it holds actor 1 and stays master;
        // later tests address it as 1.
        Photon.Pun.StandIn.AddPlayer("Leader", "leader", leader);
        Photon.Pun.StandIn.JoinRoom("Scout", "scout", room);
        // Half a second lets the plug-in read the leader's and the room's keys before anything is
        // asserted.
        Host.Run(0.5f);
    }

    /// <summary>
    /// Presence keys as a modded player publishes them. The defaults match this build (0.7.1,
    /// protocol 4), so Modded("0.6.0", 3) stands for an older modded build.
    /// </summary>
    private static Hashtable Modded(string version = "0.7.1", int protocol = 4) => new()
    {
        ["BetterCoop.Version"] = version, ["BetterCoop.Protocol"] = protocol,
        ["BetterCoop.Role"] = (byte)0, ["BetterCoop.ClimbToggle"] = false,
    };

    [Fact]
    public void Presence_is_published_on_joining_and_after_a_change()
    {
        // Start loads the plug-in and joins; the keys must already be set on joining, with the
        // Random role and hold-to-climb defaults.
        Start();
        var mine = PhotonNetwork.LocalPlayer.CustomProperties;
        Assert.Equal("0.7.1", mine["BetterCoop.Version"]);
        Assert.Equal(4, mine["BetterCoop.Protocol"]);
        Assert.Equal((byte)RolePreference.Random, mine["BetterCoop.Role"]);
        Assert.Equal(false, mine["BetterCoop.ClimbToggle"]);

        // Both the config value and the game's climb setting must reach the published keys. The
        // Sent check proves the change went out as a properties event rather than only landing in
        // the local table.
        CoopConfig.RolePreference.Value = RolePreference.Rider;
        GameHandler.Instance.SettingsHandler.GetSetting<ClimbInputSetting>().Value = ClimbInputSetting.InputMode.Toggle;
        Host.Run(1.5f);

        Assert.Equal((byte)RolePreference.Rider, mine["BetterCoop.Role"]);
        Assert.Equal(true, mine["BetterCoop.ClimbToggle"]);
        Assert.Contains(Photon.Pun.StandIn.Sent, s => s.Event[Photon.Realtime.ParameterCode.Properties] is Hashtable p
            && Equals(p["BetterCoop.Role"], (byte)RolePreference.Rider));
    }

    [Fact]
    public void The_leader_stamps_its_protocol_and_clears_stale_keys()
    {
        // Joining a room alone makes this player master. It must replace protocol 3 with 4, drop
        // the stale BetterCoop.Pairs key, leave the foreign Other key untouched and write its
        // rules.
        Host.Load(ConfigFolder);
        Host.OpenAirport();
        Photon.Pun.StandIn.JoinRoom("Scout", "scout", new Hashtable
            { ["BetterCoop.Protocol"] = 3, ["BetterCoop.Pairs"] = new[] { 1, 2 }, ["Other"] = 7 });
        Host.Run(0.5f);

        Assert.Equal(4, Room["BetterCoop.Protocol"]);
        Assert.False(Room.ContainsKey("BetterCoop.Pairs"));
        Assert.Equal(7, Room["Other"]);
        Assert.Equal(RunRules.Local, Room["BetterCoop.Rules"]);
        Assert.True(Api.Enabled);
    }

    [Fact]
    public void Under_a_leader_of_another_version_the_player_rests_and_is_told_once()
    {
        // Leader and room both carry protocol 3 against this build's 4. Ten seconds of updates
        // must still give one notice, not one per check.
        JoinUnder(Modded("0.6.0", 3), new Hashtable { ["BetterCoop.Protocol"] = 3 });
        Host.Run(10f);

        Assert.False(Api.Enabled);
        Assert.True(new Features.LiveRoom().Resting);
        Assert.Equal(1, Notices(Strings.Resting("Leader", "0.6.0", "0.7.1")));
    }

    [Fact]
    public void A_master_switch_to_a_player_without_the_mod_rests_the_player_and_lets_departure_by()
    {
        // Start(0) joins with no other modded players. Plain publishes no presence keys, so once
        // master it is a leader without the mod, and the notice carries a null version.
        Start(0);
        int plain = Photon.Pun.StandIn.AddPlayer("Plain", "plain").ActorNumber;
        Photon.Pun.StandIn.SwitchMaster(plain);
        Host.Run(6f);

        Assert.False(Api.Enabled);
        Assert.Equal(1, Notices(Strings.Resting("Plain", null, "0.7.1")));
        // While resting, the departure gate must not act, so starting the game logs no block.
        new UnityEngine.GameObject("Pass").AddComponent<BoardingPass>().StartGame();
        Assert.DoesNotContain("Departure blocked", Log);

        // Taking the master role back re-enables the API at once, with no Host.Run in between.
        Photon.Pun.StandIn.SwitchMaster(PhotonNetwork.LocalPlayer.ActorNumber);
        Assert.True(Api.Enabled);
    }

    [Fact]
    public void The_leaders_rules_are_published_in_the_room()
    {
        Start();
        CoopConfig.TimedShuffle.Value = true;
        CoopConfig.TimedShuffleInterval.Value = 5;
        Host.Run(1f);

        // Rules pack flags in the low bits and the interval in minutes from bit 16 up, so an
        // interval of 5 reads back as rules >> 16 == 5.
        int rules = (int)Room["BetterCoop.Rules"];
        Assert.Equal(RunRules.Local, rules);
        Assert.Equal(5, rules >> 16);
        Assert.True(RunRules.TimedShuffle);
    }

    [Fact]
    public void A_client_plays_by_the_rooms_rules_and_is_told_of_a_change_once_it_holds()
    {
        // Bit 1 allows odd counts, bit 2 carries weight, and the shift by 16 puts minutes above
        // the flags: odd | tenMinutes is 1 + 655360 = 655361.
        const int odd = 1, carryWeight = 2, tenMinutes = 10 << 16;
        JoinUnder(Modded(), new Hashtable { ["BetterCoop.Protocol"] = 4, ["BetterCoop.Rules"] = odd | tenMinutes });
        // The room's rules drive RunRules, while the local config keeps its own value.
        Assert.False(CoopConfig.AllowOddPlayerCount.Value);
        Assert.True(RunRules.AllowOddPlayerCount);
        Assert.False(RunRules.CampfireShuffle);

        // The expected notice lists every difference from the current rules: odd count off, carry
        // weight on, interval from 10 to 3 minutes.
        string told = Strings.RulesChanged(string.Join(", ", Strings.RuleTurnedOff(Strings.RuleAllowOddPlayerCount),
            Strings.RuleTurnedOn(Strings.RuleName(RunRule.CarryWeight)),
            Strings.RuleSetTo(Strings.RuleTimedShuffleInterval, Strings.Minutes(3))));

        // The leader, actor 1, writes 2 | 3 << 16 = 196610 onto the room (target 0).
        Photon.Pun.StandIn.ReceiveProperties(1, 0, new Hashtable { ["BetterCoop.Rules"] = carryWeight | 3 << 16 });
        Host.Run(1f);
        // One second after the change, nothing has been told because the change has not held long
        // enough; by three seconds it has, and it is told exactly once.
        Assert.Equal(0, Notices(told));
        Host.Run(2f);
        Assert.Equal(1, Notices(told));
        // The client plays by the new rules without writing them into its own config.
        Assert.True(RunRules.CarryWeight);
        Assert.False(CoopConfig.CarryWeight.Value);
    }

    [Fact]
    public void A_new_leader_adopts_the_rooms_rules_into_its_config()
    {
        const int carryWeight = 2, sevenMinutes = 7 << 16;
        // The leader holds 2 | 7 << 16 = 458754, and three seconds let those rules settle before
        // it leaves.
        JoinUnder(Modded(), new Hashtable { ["BetterCoop.Protocol"] = 4, ["BetterCoop.Rules"] = carryWeight | sevenMinutes });
        Host.Run(3f);
        // Removing actor 1 hands master to this player. It must copy the room's rules into its
        // config and republish the same value unchanged.
        Photon.Pun.StandIn.RemovePlayer(1);
        Host.Run(1f);

        Assert.True(PhotonNetwork.IsMasterClient);
        Assert.True(CoopConfig.CarryWeight.Value);
        Assert.False(CoopConfig.CampfireShuffle.Value);
        Assert.Equal(7, CoopConfig.TimedShuffleInterval.Value);
        Assert.Equal(carryWeight | sevenMinutes, Room["BetterCoop.Rules"]);
    }

    [Fact]
    public void A_new_leader_keeps_the_steady_rules_over_a_fresh_word()
    {
        const int carryWeight = 2, sevenMinutes = 7 << 16;
        JoinUnder(Modded(), new Hashtable { ["BetterCoop.Protocol"] = 4, ["BetterCoop.Rules"] = carryWeight | sevenMinutes });
        Host.Run(3f);
        // A new value 1 | 2 << 16 = 131073 arrives and the leader leaves in the same instant,
        // before it could settle. The new leader keeps the 458754 that had held, so odd counts
        // stay off.
        Photon.Pun.StandIn.ReceiveProperties(1, 0, new Hashtable { ["BetterCoop.Rules"] = 1 | 2 << 16 });
        Photon.Pun.StandIn.RemovePlayer(1);

        Assert.Equal(carryWeight | sevenMinutes, Room["BetterCoop.Rules"]);
        Assert.False(CoopConfig.AllowOddPlayerCount.Value);
    }

    [Fact]
    public void A_forged_write_is_dropped_and_the_leader_puts_it_back()
    {
        Start();
        // The leader's own value, kept for comparison after the forged writes.
        object rules = Room["BetterCoop.Rules"];
        Photon.Pun.StandIn.Sent.Clear();
        // ReceiveProperties takes the sender and then the target, with 0 for the room. Actor 3's
        // write to the room rules is refused, while its write to the unrelated Other key goes
        // through.
        Photon.Pun.StandIn.ReceiveProperties(3, 0, new Hashtable { ["BetterCoop.Rules"] = 0, ["Other"] = 1 });
        // Actor 3 writing actor 2's role is dropped; actor 4 writing its own role is kept.
        Photon.Pun.StandIn.ReceiveProperties(3, 2, new Hashtable { ["BetterCoop.Role"] = (byte)2 });
        Photon.Pun.StandIn.ReceiveProperties(4, 4, new Hashtable { ["BetterCoop.Role"] = (byte)1 });

        Assert.Equal(rules, Room["BetterCoop.Rules"]);
        Assert.Equal(1, Room["Other"]);
        Assert.Equal((byte)0, PhotonNetwork.CurrentRoom.GetPlayer(2).CustomProperties["BetterCoop.Role"]);
        Assert.Equal((byte)1, PhotonNetwork.CurrentRoom.GetPlayer(4).CustomProperties["BetterCoop.Role"]);
        // The forged value never lands in the local table, yet within a second the leader also
        // resends the original rules and logs that it put them back.
        Host.Run(1f);
        Assert.Contains(Photon.Pun.StandIn.Sent, s => s.Event[Photon.Realtime.ParameterCode.Properties] is Hashtable p
            && Equals(p["BetterCoop.Rules"], rules));
        Assert.Contains("the Troop Leader put it back", Log);
    }

    [Fact]
    public void An_unmodded_player_is_named_once_after_their_character_appears()
    {
        // Start(1) adds one modded player; Plain has no keys and Old runs an older version. Six
        // seconds without characters must log nothing, because naming waits for the character to
        // appear.
        Start(1);
        Photon.Pun.StandIn.AddPlayer("Plain", "plain");
        Photon.Pun.StandIn.AddPlayer("Old", "old", Modded("0.6.0", 3));
        Host.Run(6f);
        Assert.DoesNotContain("Unmodded", Log);
        Host.SpawnCharacters();
        Host.Run(12f);

        // Over twelve seconds each player is named exactly once, and Plain's notice carries a null
        // version.
        Assert.Equal(1, Notices(Strings.UnmoddedPlayer("Plain", null, "0.7.1")));
        Assert.Equal(1, Notices(Strings.UnmoddedPlayer("Old", "0.6.0", "0.7.1")));
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void Departure_is_refused_for_an_odd_count_and_goes_ahead_when_they_pair_up()
    {
        // This player plus two modded others make three modded players, an odd count. Departure is
        // therefore refused with one notice, and Plain is listed by name.
        var kiosk = Start(2);
        Photon.Pun.StandIn.AddPlayer("Plain", "plain");
        new UnityEngine.GameObject("Pass").AddComponent<BoardingPass>().StartGame();

        Assert.False(GameHandler.IsOnIsland);
        Assert.Equal(1, Notices(Strings.OddPlayerCount(3, 1)));
        Assert.Contains("Unmodded Player(s) in the party: Plain.", Log);

        // A fourth modded player evens the count; Plain stays in the party but no longer blocks.
        Photon.Pun.StandIn.AddPlayer("Scout 5", "scout-5", Modded());
        kiosk.LoadIslandMaster();
        Assert.True(GameHandler.IsOnIsland);
    }

    [Fact]
    public void Allow_Odd_Player_Count_lets_an_odd_party_depart()
    {
        // Start(0) leaves a single modded player, an odd count that departs only once the plug-in
        // has seen AllowOddPlayerCount turned on.
        var kiosk = Start(0);
        CoopConfig.AllowOddPlayerCount.Value = true;
        Host.Run(1f);
        kiosk.LoadIslandMaster();

        Assert.True(GameHandler.IsOnIsland);
    }

    [Fact]
    public void The_gate_holds_with_none_who_can_pair_even_when_odd_counts_are_allowed()
    {
        // With no modded member nobody can pair, so the gate stays shut even when odd counts are
        // allowed, and Plain is reported as unmodded.
        var verdict = PartyGateRules.Evaluate(new[] { new PartyMember("Plain", false) }, allowOddPlayerCount: true);

        Assert.False(verdict.CanDepart);
        Assert.Equal(new[] { "Plain" }, verdict.Unmodded);
    }
}
