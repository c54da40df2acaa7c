/*
 * Drives the pair changes on the island (campfire, timed and ordered shuffles, leader assignments,
 * role swaps, late pairing and call-offs) by advancing time with Host.Run and reading what the
 * leader publishes in the room's custom properties. OnIsland writes the config, starts the
 * plug-in, spawns the scouts and waits until PairRoster reports pairs, so every test that uses it
 * begins after pairs have formed. RoomOperation decodes the room's current operation, so the
 * assertions check the shared state and not one machine's view of it. Heard records the Api start
 * and finish events around a block of steps. The last two tests exercise OperationQueue, Operation
 * and HandoverPlan directly, with no room at all.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Features;
using BetterCoop.Ui;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace BetterCoop.Tests;

public class PairChangeTests : PluginTest
{
    /// <summary>The plug-in started with these config lines, on the island with the pairs formed.</summary>
    private List<Character> OnIsland(string config = "")
    {
        // The config is written before Start so the plug-in reads these lines when it starts.
        File.WriteAllText(Path.Combine(ConfigFolder, "com.example.bettercoop.cfg"), config);
        Start().LoadIslandMaster();
        var characters = Host.SpawnCharacters();
        // Two seconds lets the pairs form; the assertion below stops the test here if they never
        // did, rather than letting a later check fail for an unrelated reason.
        Host.Run(2f);
        Assert.True(PairRoster.Formed);
        return characters;
    }

    private static object Room(string key) => PhotonNetwork.CurrentRoom.CustomProperties[$"BetterCoop.{key}"];

    private static Operation RoomOperation() => Operation.Decode(Room("Operation"));

    /// <summary>
    /// Pairs are turned into tuples so Assert.Equal compares members by value, whatever Pair
    /// objects the roster holds.
    /// </summary>
    private static (int, int)[] PairsNow() => PairRoster.Pairs.Select(p => (p.Carrier, p.Rider)).ToArray();

    private static Item NewItem(string name)
    {
        var item = new GameObject(name);
        item.AddComponent<PhotonView>();
        return item.AddComponent<Item>();
    }

    /// <summary>
    /// Completing segment 0 on a fresh MountainProgressHandler is how these tests reach a campfire,
    /// which starts the campfire shuffle when it is switched on.
    /// </summary>
    private static void Campfire() => new GameObject("Mountain").AddComponent<MountainProgressHandler>().SetSegmentComplete(0);

    // What other mods hear of the pair changes while the steps run: +Kind as one starts, -Kind as it finishes.
    private static List<string> Heard(System.Action steps)
    {
        var heard = new List<string>();
        // Named local functions give delegate instances that the finally block can remove again.
        void Starting(Api.PairChange change) => heard.Add($"+{change}");
        void Finished(Api.PairChange change) => heard.Add($"-{change}");
        Api.PairChangeStarting += Starting;
        Api.PairChangeFinished += Finished;
        // The handlers are removed even when a step throws, so later tests do not record into this
        // list.
        try
        {
            steps();
        }
        finally
        {
            Api.PairChangeStarting -= Starting;
            Api.PairChangeFinished -= Finished;
        }
        return heard;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Campfire_shuffle_reshuffles_after_the_countdown_when_on(bool on)
    {
        // bool.ToString gives "True" or "False", so it is lowered to match the config's spelling.
        OnIsland($"[Shuffle]\nCampfire Shuffle = {on.ToString().ToLowerInvariant()}\n");
        Campfire();
        Host.Run(4f);

        // When the option is off, the pattern fails whether RoomOperation returns another kind or
        // nothing. A Handover entry appears only when the shuffle has landed.
        Assert.Equal(on, RoomOperation() is { Kind: OperationKind.CampfireShuffle, Done: true, CalledOff: false });
        Assert.Equal(on, Room("Handover") is not null);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void Timed_shuffle_comes_round_and_the_clock_restarts()
    {
        OnIsland("[Shuffle]\nTimed Shuffle = true\nTimed Shuffle Interval = 1\n");
        // An interval of 1 gives a 60-second clock. About 2 seconds have passed in OnIsland, so
        // the clock reads 50 to 60. After 30 more it reads 20 to 30, and after 32 more the 60
        // seconds are past, so the shuffle has run and the clock has restarted near 60.
        Assert.InRange(PairShuffle.SecondsToTimedShuffle()!.Value, 50, 60);
        Host.Run(30f);
        Assert.InRange(PairShuffle.SecondsToTimedShuffle()!.Value, 20, 30);
        Host.Run(32f);

        Assert.True(RoomOperation() is { Kind: OperationKind.TimedShuffle, Done: true });
        Assert.InRange(PairShuffle.SecondsToTimedShuffle()!.Value, 55, 60);
    }

    [Fact]
    public void Shuffle_now_starts_is_refused_as_too_soon_or_busy_and_queues_behind_an_assignment()
    {
        OnIsland();
        var room = new LiveRoom();
        // Each call asks for a shuffle and returns the outcome through TroopLeaderRows.Order,
        // which logs the message that matches it.
        OrderOutcome ShuffleNow() => TroopLeaderRows.Order(room.Shuffle(), Strings.MenuBusy);

        Assert.Equal(OrderOutcome.Done, ShuffleNow());
        // A second request right after the first is refused as too soon and is not queued.
        Assert.Equal(OrderOutcome.TooSoon, ShuffleNow());
        Assert.Contains(Strings.MenuTooSoon, Log);
        Host.Run(1.2f);
        // After 1.2 seconds the first shuffle is still running, so the refusal is Busy instead.
        Assert.Equal(OrderOutcome.Busy, ShuffleNow());
        Assert.Contains(Strings.MenuBusy, Log);
        Host.Run(2.5f);
        Assert.True(RoomOperation() is { Kind: OperationKind.OrderedShuffle, Done: true });

        // Swaps carrier and rider in the first pair and leaves every other pair as it is.
        var turned = PairRoster.Pairs.Select((p, i) => i == 0 ? new Pair(p.Rider, p.Carrier) : p).ToList();
        Assert.Equal(OrderOutcome.Done, room.Arrange(turned));
        // While an assignment is in flight, a shuffle request is queued instead of being refused.
        Assert.Equal(OrderOutcome.Queued, ShuffleNow());
        Assert.Contains(Strings.ShuffleQueued, Log);
        Host.Run(3.5f);
        // After 3.5 seconds the queued shuffle has become the room's operation but has not landed
        // yet.
        Assert.True(RoomOperation() is { Kind: OperationKind.OrderedShuffle, Done: false });
    }

    [Fact]
    public void Call_off_cancels_a_shuffle_not_landed_or_skips_the_next_timed_one()
    {
        OnIsland("[Shuffle]\nTimed Shuffle = true\nTimed Shuffle Interval = 1\n");
        var room = new LiveRoom();
        var pairs = PairsNow();
        // The shuffle is called off one second in, before it lands, so the pairs match the
        // snapshot taken above.
        room.Shuffle();
        Host.Run(1f);
        Assert.Equal(OrderOutcome.Done, room.CallOffShuffle());
        Host.Run(3f);

        Assert.True(RoomOperation() is { Kind: OperationKind.OrderedShuffle, CalledOff: true });
        Assert.Equal(pairs, PairsNow());
        // Because a timed shuffle is on, the log shows when it comes next, a 60-second clock.
        Assert.Contains(Strings.ShuffleCalledOffUntil(Strings.Clock(60)), Log);

        Host.Run(30f);
        // With nothing in flight 30 seconds later, a call-off skips the next timed shuffle: the
        // room shows a called-off TimedShuffle and the clock restarts near 60.
        Assert.Equal(OrderOutcome.Done, room.CallOffShuffle());
        Host.Run(0.1f);
        Assert.True(RoomOperation() is { Kind: OperationKind.TimedShuffle, CalledOff: true });
        Assert.InRange(PairShuffle.SecondsToTimedShuffle()!.Value, 59, 60);
    }

    [Fact]
    public void Assignment_applies_the_leaders_pairs_and_hands_over_only_the_turned_round_ones()
    {
        var characters = OnIsland();
        var room = new LiveRoom();
        var (one, two) = (PairRoster.Pairs[0], PairRoster.Pairs[1]);
        // Puts both carriers together and both riders together, so every member changes partner.
        var crossed = new[] { new Pair(one.Carrier, two.Carrier), new Pair(one.Rider, two.Rider) };
        // A dead member of pair two makes the crossing refused; once alive again the same pairs
        // are accepted.
        characters[two.Rider - 1].data.dead = true;
        Assert.False(room.CanArrange(crossed));
        characters[two.Rider - 1].data.dead = false;
        Assert.True(room.CanArrange(crossed));

        // Only pair one is turned round; pair two is passed unchanged.
        Assert.Equal(OrderOutcome.Done, room.Arrange(new[] { new Pair(one.Rider, one.Carrier), two }));
        Host.Run(4f);

        Assert.Equal(new[] { (one.Rider, one.Carrier), (two.Carrier, two.Rider) }, PairsNow());
        // The handover plan holds one entry, for one.Rider, who now carries; the unchanged pair
        // gets none.
        Assert.Equal(new[] { one.Rider }, HandoverPlan.Decode(Room("Handover")).Entries.Select(e => e.Carrier));
    }

    [Fact]
    public void Late_pairing_reunites_a_parted_pair_and_brings_the_carrier_to_its_rider()
    {
        var characters = OnIsland();
        // A pair without actor 1 is chosen, so the local scout is never the one who leaves.
        var parted = PairRoster.Pairs.First(p => !p.Contains(1));
        Photon.Pun.StandIn.RemovePlayer(parted.Carrier);
        // Removing the player and destroying the body leaves the rider parted.
        Object.Destroy(characters[parted.Carrier - 1].gameObject);
        Host.Run(1f);
        // Back with a wish to ride, which the former pair outranks.
        var back = Photon.Pun.StandIn.AddPlayer($"Scout {parted.Carrier}", $"scout-{parted.Carrier}", new Hashtable
        {
            ["BetterCoop.Version"] = "0.7.1", ["BetterCoop.Protocol"] = 4,
            ["BetterCoop.Role"] = (byte)RolePreference.Rider, ["BetterCoop.ClimbToggle"] = false,
        });
        var body = new GameObject("Character [back]");
        body.AddComponent<PhotonView>().OwnerActorNr = back.ActorNumber;
        var carrier = body.AddComponent<Character>();
        // The rider is moved away so the check below shows the returning carrier being brought to
        // them.
        characters[parted.Rider - 1].transform.position = new Vector3(30f, 10f, 0f);
        Host.Run(10f);

        Assert.Contains((back.ActorNumber, parted.Rider), PairsNow());
        // The parted list is empty once the pair is whole again.
        Assert.Empty((string[])Room("Parted"));
        Assert.True(Vector3.Distance(carrier.Center, new Vector3(30f, 10f, 0f)) < 0.5f);
    }

    [Fact]
    public void Pair_letter_previews_the_partner_counts_down_arrives_and_closes_and_a_call_off_stays()
    {
        OnIsland();
        Object.FindAnyObjectByType<PlayerConnectionLog>().text.font = ScriptableObject.CreateInstance<TMPro.TMP_FontAsset>();
        // Reads every text of the PairLetter while it shows, or an empty array when no letter is
        // showing.
        string[] Letter() => Object.FindAnyObjectByType<BetterCoop.Ui.Notices.PairLetter>() is { Showing: true } letter
            ? letter.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(t => t.text).ToArray() : [];

        var mine = PairRoster.Pairs.Single(p => p.Contains(1));
        var room = new LiveRoom();
        // Turns round only the local scout's pair, so the letter concerns this machine.
        room.Arrange(PairRoster.Pairs.Select(p => p == mine ? new Pair(p.Rider, p.Carrier) : p).ToList());
        Host.Run(0.2f);
        // After 0.2 seconds the letter announces the swap three seconds ahead and names the
        // partner. After 3 more it reports the arrival, and 3.5 seconds after that it has closed.
        Assert.Contains(Strings.LetterSoon(PairChangeForMe.Swaps, 3), Letter());
        Assert.Contains($"Scout {mine.PartnerOf(1)}", Letter());
        Host.Run(3f);
        Assert.Contains(Strings.LetterArrived, Letter());
        Assert.Contains(Strings.LetterDoneFor(PairChangeForMe.Swaps), Letter());
        Host.Run(3.5f);
        Assert.Empty(Letter());

        room.Shuffle();
        Host.Run(1f);
        // After a call-off the letter shows that the pair stays, and the three-second countdown
        // never reaches the log.
        room.CallOffShuffle();
        Host.Run(0.2f);
        Assert.Contains(Strings.LetterStays, Letter());
        Assert.DoesNotContain(Strings.ShuffleCountdown(3), Log);
    }

    [Fact]
    public void The_lock_puts_the_held_item_away_blocks_equipping_and_refuses_pickups_until_done()
    {
        // The local scout asks to carry, and items are not handed over, so the held rope stays
        // with this body.
        var characters = OnIsland("[Pair]\nRole Preference = Carrier\n[Shuffle]\nHand Over Items = false\n");
        var me = characters[0];
        NewItem("Rope").RequestPickup(me.photonView);
        Assert.NotNull(me.data.currentItem);
        Campfire();
        // The campfire countdown is three seconds and the lock starts half a second before a
        // change lands (22.5 against 23 in the queue test below), so 2.7 seconds falls inside the
        // lock.
        Host.Run(2.7f);

        Assert.Null(me.data.currentItem);
        // Equipping slot 0 while locked leaves the hands empty.
        me.refs.items.EquipSlot(Optionable<byte>.Some(0));
        Assert.Null(me.data.currentItem);
        var flare = NewItem("Flare");
        // A pickup by actor 2 is refused: the flare stays in the world, and a DenyPickupRPC is
        // sent to actor 2 alone.
        flare.RequestPickup(characters[1].photonView);
        Assert.True(flare.gameObject.activeSelf);
        Assert.Contains(Photon.Pun.StandIn.Sent, s => s.Event.CustomData is Hashtable rpc && rpc[(byte)3] is "DenyPickupRPC"
            && s.Options.TargetActors.SequenceEqual(new[] { 2 }));

        // One second later the change has landed and equipping works again.
        Host.Run(1f);
        me.refs.items.EquipSlot(Optionable<byte>.Some(0));
        Assert.NotNull(me.data.currentItem);
    }

    [Fact]
    public void Handover_gives_the_new_carrier_the_bodys_statuses_stamina_place_and_items()
    {
        // Asking to ride makes actor 1 the rider, as the assertion below confirms.
        var characters = OnIsland("[Pair]\nRole Preference = Rider\n");
        var me = characters[0];
        var mine = PairRoster.Pairs.Single(p => p.Contains(1));
        Assert.Equal(1, mine.Rider);
        var body = characters[mine.Carrier - 1];
        // Status 0 is set to 0.5 and status 9 to 0.3 on the carrier's body, with stamina 0.4, a
        // position and a held rope, so each can be traced to the new carrier.
        body.refs.afflictions.currentStatuses[0] = 0.5f;
        body.refs.afflictions.currentStatuses[9] = 0.3f;
        body.data.currentStamina = 0.4f;
        body.transform.position = new Vector3(10f, 0f, 0f);
        NewItem("Rope").RequestPickup(body.photonView);

        // Actor 1 becomes the carrier of the same pair.
        new LiveRoom().Arrange(PairRoster.Pairs.Select(p => p == mine ? new Pair(1, mine.Carrier) : p).ToList());
        Host.Run(4f);

        // Status 0 and the stamina arrive as set, while status 9 arrives as 0.
        Assert.Equal((0.5f, 0f, 0.4f), (me.refs.afflictions.currentStatuses[0], me.refs.afflictions.currentStatuses[9], me.data.currentStamina));
        Assert.Equal(new Vector3(10f, 0f, 0f), me.Center);
        Assert.Equal("Rope", me.player.itemSlots[0].GetPrefabName());

        // A forced sync that takes the held item out of its slot puts it away.
        me.refs.items.EquipSlot(Optionable<byte>.Some(0));
        // The sync lists the three item slots, the backpack and the temp slot all empty.
        var empty = IBinarySerializable.ToManagedArray(new InventorySyncData(new[] { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) },
            new BackpackSlot(CharacterItems.BackSlot), new ItemSlot(Player.TempSlot)));
        me.player.view.RPC("SyncInventoryRPC", RpcTarget.All, empty, true);
        Assert.Null(me.data.currentItem);
    }

    [Fact]
    public void A_change_is_called_off_with_its_rule_and_ended_on_leaving_the_island()
    {
        var characters = OnIsland();
        Campfire();
        Host.Run(1f);
        // Switching the campfire shuffle off during its countdown calls it off under that rule.
        CoopConfig.CampfireShuffle.Value = false;
        Host.Run(1f);
        Assert.True(RoomOperation() is { Kind: OperationKind.CampfireShuffle, CalledOff: true });
        Assert.Contains(Strings.ShuffleCalledOff, Log);

        var room = new LiveRoom();
        room.Arrange(PairRoster.Pairs.Select((p, i) => i == 0 ? new Pair(p.Rider, p.Carrier) : p).ToList());
        // The shuffle is queued behind the assignment started just before.
        Assert.Equal(OrderOutcome.Queued, room.Shuffle());
        Host.Run(1f);
        // Ending the game leaves the island. Four seconds later the assignment shows done and not
        // called off, no handover is left in the room, and the local lock is released, so the
        // queued shuffle never ran.
        characters[0].photonView.RPC("RPCEndGame", RpcTarget.All);
        Host.Run(4f);

        Assert.True(RoomOperation() is { Kind: OperationKind.PairAssignment, Done: true, CalledOff: false });
        Assert.Null(Room("Handover"));
        Assert.False(PairShuffle.LocalLocked);
    }

    [Fact]
    public void Other_mods_hear_each_change_start_and_finish_once_and_nothing_of_a_call_off()
    {
        // Timed shuffles are on so that the call-off at the end has a next timed shuffle to skip.
        OnIsland("[Shuffle]\nTimed Shuffle = true\n");
        var heard = Heard(() =>
        {
            Campfire();
            Host.Run(4f);
            var room = new LiveRoom();
            room.Arrange(PairRoster.Pairs.Select((p, i) => i == 0 ? new Pair(p.Rider, p.Carrier) : p).ToList());
            Host.Run(4f);
            room.CallOffShuffle();
            Host.Run(1f);
        });

        // The campfire shuffle is heard as Shuffle, each change exactly once on each side, and the
        // call-off adds nothing.
        Assert.Equal(new[] { "+Shuffle", "-Shuffle", "+Assignment", "-Assignment" }, heard);
        Assert.True(RoomOperation() is { Kind: OperationKind.TimedShuffle, CalledOff: true });
    }

    [Fact]
    public void A_queued_shuffle_follows_a_finished_or_called_off_change_only_after_it_is_seen_to_end()
    {
        OnIsland();
        var heard = Heard(() =>
        {
            var room = new LiveRoom();
            room.Arrange(PairRoster.Pairs.Select((p, i) => i == 0 ? new Pair(p.Rider, p.Carrier) : p).ToList());
            Assert.Equal(OrderOutcome.Queued, room.Shuffle());
            Host.Run(8f);
        });
        // The queued shuffle is heard to start only after the assignment is heard to finish.
        Assert.Equal(new[] { "+Assignment", "-Assignment", "+Shuffle", "-Shuffle" }, heard);

        var mine = PairRoster.Pairs.Single(p => p.Contains(1));
        // A role swap of the local pair is in flight, so the shuffle requested next is queued
        // behind it.
        Assert.True(PairShuffle.Request(OperationKind.RoleSwap, mine.Carrier, mine.Rider));
        Assert.Equal(OrderOutcome.Queued, new LiveRoom().Shuffle());
        Host.Run(1f);
        // Turning swap requests off calls the swap off by rule. The queued shuffle then becomes
        // the room's operation, not yet done.
        CoopConfig.AllowSwapRequests.Value = false;
        Host.Run(0.5f);
        Assert.Contains(Strings.CalledOffByRule(OperationKind.RoleSwap), Log);
        Assert.True(RoomOperation() is { Kind: OperationKind.OrderedShuffle, Done: false });
    }

    [Fact]
    public void Operations_queue_one_shuffle_call_off_only_what_has_not_landed_and_count_across_the_wrap()
    {
        var queue = new OperationQueue();
        // Operation id 4, a role swap between actors 1 and 2 that lands at 13.
        var swap = new Operation(4, OperationKind.RoleSwap, 13, 1, 2, done: false);
        // While the swap is in flight, each request returns null instead of a new operation.
        Assert.Null(queue.Request(swap, OperationKind.TimedShuffle, 10));
        Assert.Null(queue.Request(swap, OperationKind.OrderedShuffle, 10));
        Assert.Null(queue.Request(swap, OperationKind.LatePairing, 10));
        // Once the swap is finished at 14, the first queued shuffle follows three seconds later,
        // at 17, with the id counted on from 4 to 5. The ordered shuffle and the late pairing
        // asked for later do not follow.
        Assert.True(queue.After(swap.Finished(), 14) is { Id: 5, Kind: OperationKind.TimedShuffle, At: 17, Done: false });
        // The queue hands out its shuffle once only.
        Assert.Null(queue.After(swap.Finished(), 14));
        var shuffle = queue.Request(swap.Finished(), OperationKind.CampfireShuffle, 20)!;
        // Another shuffle asked for while one is pending is neither started nor queued.
        Assert.Null(queue.Request(shuffle, OperationKind.OrderedShuffle, 20));
        Assert.Equal(OperationKind.None, queue.Waiting);

        // At 22.9 the shuffle has not landed, so the call-off keeps id 5 and marks it called off
        // and done. At 23 it has landed and nothing is returned.
        Assert.True(Operation.CallOff(shuffle, timedComing: false, now: 22.9) is { Id: 5, CalledOff: true, Done: true });
        Assert.Null(Operation.CallOff(shuffle, timedComing: true, now: 23));
        // The swap gives null here too, even before its time.
        Assert.Null(Operation.CallOff(swap, timedComing: true, now: 10));
        Assert.Null(Operation.CallOff(shuffle.Finished(), timedComing: false, now: 30));
        // A finished shuffle can be called off only when a timed one is coming; the result is a
        // new called-off TimedShuffle with id 6.
        Assert.True(Operation.CallOff(shuffle.Finished(), timedComing: true, now: 30) is { Id: 6, Kind: OperationKind.TimedShuffle, CalledOff: true });

        // The lock begins half a second before landing: 22.4 is outside it and 22.5 inside.
        Assert.Equal((false, true), (shuffle.Locks(22.4), shuffle.Locks(22.5)));
        var wrapped = new Operation(7, OperationKind.TimedShuffle, 1, -1, -1, done: false);
        // Time counts forward across ServerClock.Span: from Span - 1 to 1 is 1 + 1 = 2 seconds,
        // and 0.6 is 0.4 seconds before landing, so it locks. From Span - 3.5 the result is 0.
        Assert.Equal((2, true), (wrapped.SecondsLeft(ServerClock.Span - 1), wrapped.Locks(0.6)));
        Assert.Equal(0, wrapped.SecondsLeft(ServerClock.Span - 3.5));
    }

    [Fact]
    public void Operations_and_handover_plans_survive_the_wire_and_bad_values_are_refused()
    {
        // The two joining pairs share actor 6.
        var late = new Operation(3, OperationKind.LatePairing, 50, -1, -1, done: true, joining: new[] { new Pair(5, 6), new Pair(6, 7) });
        var back = Operation.Decode(late.Encode())!;
        Assert.Equal((3, OperationKind.LatePairing, 50d, true), (back.Id, back.Kind, back.At, back.Done));
        // Only (5, 6) comes back, so the second pair that reuses actor 6 is dropped.
        Assert.Equal(new[] { (5, 6) }, back.Joining.Select(p => (p.Carrier, p.Rider)));
        // Copies the encoded array before replacing one element, so every check starts from an
        // untouched encoding.
        object[] With(object[] data, int at, object value) { var copy = (object[])data.Clone(); copy[at] = value; return copy; }
        // An unknown kind byte and a NaN time each make Decode return null.
        Assert.Null(Operation.Decode(With(late.Encode(), 1, (byte)9)));
        Assert.Null(Operation.Decode(With(late.Encode(), 2, double.NaN)));

        var plan = new HandoverPlan(8, true, new[]
        {
            new HandoverEntry(1, 2, new[] { 1f, 2f, 3f }, new[] { 0.5f, 0f }, 0.4f, 0.1f),
            new HandoverEntry(2, 1, new[] { 4f, 5f, 6f }, new[] { 0f, 0.25f }, 0.9f, 0f),
        });
        var decoded = HandoverPlan.Decode(plan.Encode())!;
        // For(2) finds the entry whose carrier is 2.
        var two = decoded.For(2)!;
        // Place, statuses and stamina are read back in that order; the entry's last value is not
        // among them.
        Assert.Equal(new[] { 4f, 5f, 6f, 0f, 0.25f, 0.9f }, two.Place.Concat(two.Statuses).Append(two.Stamina));
        // An infinite value in the six-float array at index 5, or a three-float array at index 6,
        // makes the whole plan refused.
        Assert.Null(HandoverPlan.Decode(With(plan.Encode(), 5, new[] { 1f, 2f, float.PositiveInfinity, 4f, 5f, 6f })));
        Assert.Null(HandoverPlan.Decode(With(plan.Encode(), 6, new float[3])));
    }
}
