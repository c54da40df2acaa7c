/*
 * Plays whole pairing runs: the plug-in starts with other scouts, Board takes everyone to the
 * island, and the tests read what the leader writes to the room, what PairRoster holds and what
 * the log and notices show. They cover wishes, a machine that does not lead, a scout who never
 * lands, the leader's plan from the Airport, last run's pairs carried into a new room, a member
 * leaving, the seat limit and the public Api. Configure must run before Start for its lines to
 * take effect.
 */
using System;
using System.IO;
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Features;
using BetterCoop.Ui;
using BetterCoop.Ui.Notices;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace BetterCoop.Tests;

public class PairingTests : PluginTest
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Pairs_form_on_the_island_by_the_wishes_and_every_machine_reads_them(bool honour)
    {
        // An odd count is allowed, so five scouts make two pairs and leave one alone.
        Configure($"[Party]\nAllow Odd Player Count = true\n[Pair]\nRole Preference = Carrier\nHonour Role Preferences = {honour.ToString().ToLowerInvariant()}\n");
        var kiosk = Start(others: 4);
        // Everyone wishes to carry.
        for (int actor = 2; actor <= 5; actor++)
            Photon.Pun.StandIn.ReceiveProperties(actor, actor, new Hashtable { ["BetterCoop.Role"] = (byte)RolePreference.Carrier });
        Board(kiosk);

        PairingResult written = PairingResult.Decode(PhotonNetwork.CurrentRoom.CustomProperties["BetterCoop.Pairs"]);
        Assert.Equal(2, written.Pairs.Count);
        int alone = Assert.Single(written.Unpaired);
        // With wishes honoured, both riders were made to ride against their wish and are listed;
        // otherwise the list is empty.
        Assert.Equal(honour ? written.Pairs.Select(p => p.Rider) : Array.Empty<int>(), written.PreferenceOverridden);
        // The roster read back matches what the leader wrote.
        Assert.Equal(written.Pairs.Select(p => p.Rider), PairRoster.Pairs.Select(p => p.Rider));
        Assert.Contains(Strings.Unpaired(Name(alone)), Log);
        Assert.Equal(honour, Log.Contains(Strings.PreferenceOverridden(Name(written.Pairs[0].Rider))));
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void A_scout_who_does_not_lead_reads_the_pairs_the_leader_writes()
    {
        Start();
        Host.SpawnCharacters();
        // Actor 2 now leads, so actor 1 only reads the pairs that actor 2 writes.
        Photon.Pun.StandIn.SwitchMaster(2);
        GameHandler.IsOnIsland = true;
        Photon.Pun.StandIn.ReceiveProperties(2, 0, new Hashtable
        {
            ["BetterCoop.Pairs"] = new PairingResult([new Pair(2, 1), new Pair(3, 4)], [], []).Encode(),
        });
        Host.Run(1f);

        // Actor 1 is the rider of the pair (2, 1), and the other pair is logged by name.
        Assert.Equal(PairRole.Rider, PairRoster.RoleOf(Character.localCharacter));
        Assert.Contains(Strings.PairFormed("Scout 3", "Scout 4"), Log);
    }

    [Fact]
    public void A_scout_who_never_lands_is_waited_for_30_seconds_then_left_unpaired()
    {
        var kiosk = Start();
        kiosk.LoadIslandMaster();
        // The fourth body is destroyed, so actor 4 never lands.
        UnityEngine.Object.DestroyImmediate(Host.SpawnCharacters()[3].gameObject);
        // At 25 seconds the wait still holds the pairs back. After 6 more, past 30, the three who
        // landed form one pair and actor 4 is left unpaired.
        Host.Run(25f);
        Assert.Null(PairRoster.Read());

        Host.Run(6f);
        Assert.Single(PairRoster.Read().Pairs);
        Assert.Contains(4, PairRoster.Read().Unpaired);
    }

    [Fact]
    public void The_leaders_plan_from_the_Airport_is_kept_when_pairs_form()
    {
        // Without the plan the leader would always ride.
        Configure("[Pair]\nRole Preference = Rider\n");
        var kiosk = Start();
        var room = new LiveRoom();
        // The plan makes actor 1 carry for actor 4.
        Assert.Equal(OrderOutcome.Done, room.SetPlan(new[] { new Pair(1, 4), new Pair(3, 2) }));
        Host.Run(0.5f);
        Board(kiosk);

        Assert.Equal(new[] { (1, 4), (3, 2) }, PairRoster.Pairs.Select(p => (p.Carrier, p.Rider)).OrderBy(p => p));
        // The plan is emptied once the pairs have formed from it.
        Assert.Empty(room.Plan);
    }

    [Fact]
    public void Last_runs_pairs_are_kept_by_user_id_and_offered_in_the_next_room()
    {
        var kiosk = Start();
        Board(kiosk);
        // Pairs are kept as user ids, since actor numbers need not match in another room.
        var ran = PairRoster.Pairs.Select(p => (Id(p.Carrier), Id(p.Rider))).ToList();
        // Leaving the island clears the roster.
        GameHandler.IsOnIsland = false;
        Host.Run(1f);
        Assert.Null(PairRoster.Read());

        // The same scouts in another room, joined the other way round.
        Photon.Pun.StandIn.LeaveRoom();
        Photon.Pun.StandIn.JoinRoom("Scout 1", "scout-1");
        foreach (int i in new[] { 4, 3, 2 })
            Photon.Pun.StandIn.AddPlayer($"Scout {i}", $"scout-{i}", new Hashtable { ["BetterCoop.Protocol"] = 4 });
        Host.Run(0.5f);

        // The last run's pairs are kept in a file in the config folder.
        Assert.True(File.Exists(Path.Combine(ConfigFolder, "in.welnolio.bettercoop.last-pairs.txt")));
        // Compared by user id and sorted, since the scouts joined in another order and hold other
        // actor numbers.
        Assert.Equal(ran.OrderBy(p => p), new LiveRoom().LastRunPairs.Select(p => (Id(p.Carrier), Id(p.Rider))).OrderBy(p => p));
    }

    [Fact]
    public void A_member_who_leaves_dissolves_the_pair_and_the_Airport_clears_the_rest()
    {
        var kiosk = Start();
        Board(kiosk);
        Pair gone = PairRoster.Pairs.Single(p => !p.Contains(1));
        string carrier = Name(gone.Carrier), rider = Name(gone.Rider), riderId = Id(gone.Rider), carrierId = Id(gone.Carrier);
        // The pair without actor 1 loses its carrier, leaving its rider unpaired and recorded as
        // parted by user ids.
        Photon.Pun.StandIn.RemovePlayer(gone.Carrier);
        Host.Run(1f);

        PairingResult now = PairRoster.Read();
        Assert.Single(now.Pairs);
        Assert.Equal(new[] { gone.Rider }, now.Unpaired);
        Assert.Equal(new[] { (carrierId, riderId) }, PartedPairs.Decode(PhotonNetwork.CurrentRoom.CustomProperties["BetterCoop.Parted"]).Entries);
        Assert.Contains(Strings.PairDissolved(carrier, rider), Log);

        // Back off the island, the Pairs, Parted and ShuffleClock keys are removed, and the run
        // report ends as Returned.
        GameHandler.IsOnIsland = false;
        Host.Run(1f);
        Assert.DoesNotContain(PhotonNetwork.CurrentRoom.CustomProperties.Keys, key => key is "BetterCoop.Pairs" or "BetterCoop.Parted" or "BetterCoop.ShuffleClock");
        Assert.Equal(RunEnding.Returned, CarryRecords.Report.Ending);
    }

    [Fact]
    public void The_leaders_own_pair_comes_on_the_letter_and_the_other_pair_as_a_memo()
    {
        var kiosk = Start();
        // The game's connection log has a font, so the notices are drawn on paper.
        UnityEngine.Object.FindAnyObjectByType<PlayerConnectionLog>().text.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        Board(kiosk);

        Pair mine = PairRoster.Pairs.Single(p => p.Contains(1)), other = PairRoster.Pairs.Single(p => !p.Contains(1));
        // The leader's own pair shows on the letter with the partner's name and is not logged; the
        // other pair is logged.
        Assert.True(NoticeBoard.Letter.Showing);
        Assert.Contains(NoticeBoard.Letter.GetComponentsInChildren<TMP_Text>(true), t => t.text.Contains(Name(mine.PartnerOf(1))));
        Assert.DoesNotContain(Strings.PairFormed(Name(mine.Carrier), Name(mine.Rider)), Log);
        Assert.Contains(Strings.PairFormed(Name(other.Carrier), Name(other.Rider)), Log);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void Only_64_players_hold_a_seat_and_the_rest_stay_unpaired()
    {
        // With 66 scouts only 64 hold seats, giving 32 pairs. The two highest actors, 65 and 66,
        // stay unpaired.
        var kiosk = Start(others: 65);
        Board(kiosk);
        Host.Run(3f);

        PairingResult written = PairRoster.Read();
        Assert.Equal(32, written.Pairs.Count);
        Assert.Equal(new[] { 65, 66 }, written.Unpaired.Order());
        // The overfull notice is logged exactly once, even after three more seconds.
        Assert.Single(Log.Split('\n'), line => line.Contains("[Notice] " + Strings.Overfull(64)));
    }

    [Fact]
    public void Other_mods_read_the_pairs_through_the_Api_and_hear_each_change()
    {
        int heard = 0;
        // Fails unless the handlers ran at least once during the step.
        void Heard(Action step)
        {
            int before = heard;
            step();
            Assert.True(heard > before);
        }
        Action broken = () => throw new InvalidOperationException("a broken mod");
        Action counting = () => heard++;
        // The throwing handler is added first; the counting one still runs after it, and the log
        // reports the throw.
        Api.PairsChanged += broken;
        Api.PairsChanged += counting;
        try
        {
            AirportCheckInKiosk kiosk = null;
            Heard(() => kiosk = Start());
            var scouts = Host.SpawnCharacters();
            // Before the island, scouts have no role and each shares only its own body.
            Assert.Equal(Api.Role.None, Api.RoleOf(scouts[0]));
            Assert.True(Api.TryGetSharedBody(scouts[0], out var own) && own == scouts[0]);

            Heard(() => { kiosk.LoadIslandMaster(); Host.Run(1f); });
            Pair pair = PairRoster.Pairs[0];
            Character carrier = scouts[pair.Carrier - 1], rider = scouts[pair.Rider - 1];
            Assert.Equal(Api.Role.Carrier, Api.RoleOf(carrier));
            Assert.True(Api.TryGetPartner(carrier, out var partner) && partner == rider);
            // The rider's shared body is its carrier's.
            Assert.True(Api.TryGetSharedBody(rider, out var body) && body == carrier);
            Assert.Contains("A handler of Api.PairsChanged threw", Log);

            // A body the game never gave a view fails inside, and reads as no role.
            Assert.Equal(Api.Role.None, Api.RoleOf(new GameObject("Stray").AddComponent<Character>()));
            Assert.Contains("Api.RoleOf failed", Log);

            // A new leader counts as a change, and the roles stay.
            Heard(() => Photon.Pun.StandIn.SwitchMaster(2));
            Assert.Equal(Api.Role.Carrier, Api.RoleOf(carrier));
            // The new leader stamps the room with another protocol: this machine rests.
            Heard(() => Photon.Pun.StandIn.ReceiveProperties(2, 0, new Hashtable { ["BetterCoop.Protocol"] = 3 }));
            // With another protocol the Api reports itself off and gives no roles, and leaving the
            // room keeps it so.
            Assert.False(Api.Enabled);
            Assert.Equal(Api.Role.None, Api.RoleOf(carrier));
            Heard(() => Photon.Pun.StandIn.LeaveRoom());
            Assert.Equal(Api.Role.None, Api.RoleOf(carrier));
        }
        finally
        {
            Api.PairsChanged -= broken;
            Api.PairsChanged -= counting;
        }
    }

    /// <summary>
    /// Writes the plug-in's config file; it must run before Start.
    /// </summary>
    private void Configure(string text) =>
        File.WriteAllText(Path.Combine(ConfigFolder, "com.example.bettercoop.cfg"), text);

    /// <summary>
    /// Loads the island, spawns the characters and waits two seconds for the pairs to form.
    /// </summary>
    private static void Board(AirportCheckInKiosk kiosk)
    {
        kiosk.LoadIslandMaster();
        Host.SpawnCharacters();
        Host.Run(2f);
    }

    /// <summary>
    /// The name the plug-in knows for an actor, as used in its log lines.
    /// </summary>
    private static string Name(int actor) => Net.KnownPlayers.NameOf(actor);

    /// <summary>
    /// The user id of an actor in the current room, which stays the same across rooms.
    /// </summary>
    private static string Id(int actor) => PhotonNetwork.CurrentRoom.GetPlayer(actor).UserId;
}
