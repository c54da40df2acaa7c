/*
 * Exercises the pair feature end to end on a three-player island: this player as host, a modded
 * partner as actor 2 and an unmodded Scout 3 as actor 3. Board writes the role preference into the
 * config, starts the host, spawns the three characters and lets the pair settle. Each test then
 * drives the game through received properties, RPCs, events and timed Host.Run calls, and checks
 * character data, the shared PairRoster and the log. Notices are checked through their log lines,
 * so Noticed sees only text that reached the log.
 */
using System.IO;
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Features;
using BetterCoop.Ui;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace BetterCoop.Tests;

/// <summary>Role swaps, the carry, shared life and the rescue carry.</summary>
public class CarryTests : PluginTest
{
    /// <summary>
    /// Board fills these in spawn order: this player, Scout 2 and Scout 3; the null-forgiving
    /// defaults hold only until Board runs.
    /// </summary>
    private Character me = null!, partner = null!, third = null!;

    /// <summary>
    /// This player (the host, with its role preference), a modded partner and an unmodded Scout 3
    /// on the island, each with a character; with <paramref name="settle"/> the pair forms.
    /// </summary>
    private void Board(string role = "Carrier", bool settle = true)
    {
        // Written before Start, so the run begins with this role preference and verbose logging.
        File.WriteAllText(Path.Combine(ConfigFolder, "com.example.bettercoop.cfg"),
            $"[Pair]\nRole Preference = {role}\n[Debug]\nVerbose Log = true\n");
        var kiosk = Start(1);
        // Scout 3 joins before the island loads, so it gets a character from SpawnCharacters but
        // never sets any BetterCoop properties.
        Photon.Pun.StandIn.AddPlayer("Scout 3", "scout-3");
        kiosk.LoadIslandMaster();
        var characters = Host.SpawnCharacters();
        (me, partner, third) = (characters[0], characters[1], characters[2]);
        // Three seconds lets the pair form; tests that watch the forming pass settle: false and
        // run the clock themselves.
        if (settle) Host.Run(3f);
    }

    /// <summary>
    /// Delivers an RPC as if actor sender sent it on the character's view, which lets a test make
    /// claims in the name of players who may not send them.
    /// </summary>
    private static void Rpc(int sender, Character on, string method, params object[] args) =>
        Photon.Pun.StandIn.ReceiveRpc(sender, on.photonView.ViewID, method, args);

    private static T Prefab<T>(string name) where T : Item
    {
        var item = new GameObject(name);
        // The object is inactive before the component is added, so Unity runs none of the item's
        // Awake or OnEnable; it serves only as a slot's prefab.
        item.SetActive(false);
        return item.AddComponent<T>();
    }

    private bool Noticed(string message) => Log.Contains("[Notice] " + message);

    // Role swap

    [Fact]
    public void When_both_ask_the_host_swaps_carrier_and_rider_after_the_countdown()
    {
        Board();
        // An offer from the partner is its SwapRequest property, set to an array of 1 and the
        // current network time; setting the property to null withdraws the offer.
        Photon.Pun.StandIn.ReceiveProperties(2, 2, new Hashtable { ["BetterCoop.SwapRequest"] = new object[] { 1, PhotonNetwork.Time } });
        Host.Run(0.5f);
        Assert.True(Noticed(Strings.SwapOffered("Scout 2")));
        Photon.Pun.StandIn.ReceiveProperties(2, 2, new Hashtable { ["BetterCoop.SwapRequest"] = null });
        Assert.True(Noticed(Strings.SwapWithdrawn("Scout 2")));
        // Offered again, so both sides are asking once this player toggles its own request.
        Photon.Pun.StandIn.ReceiveProperties(2, 2, new Hashtable { ["BetterCoop.SwapRequest"] = new object[] { 1, PhotonNetwork.Time } });

        new LiveRoom().ToggleSwap();
        // One second in, the roles are unchanged; by four seconds the countdown has run out and
        // the host has swapped them.
        Host.Run(1f);
        Assert.Equal(PairRole.Carrier, PairRoster.RoleOf(me));
        Host.Run(3f);

        Assert.Equal(PairRole.Rider, PairRoster.RoleOf(me));
        // A finished swap also clears this player's own request property.
        Assert.False(PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey("BetterCoop.SwapRequest"));
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Theory]
    [InlineData("withdrawn")]
    [InlineData("expired")]
    [InlineData("death")]
    [InlineData("island")]
    [InlineData("shuffle")]
    [InlineData("rule")]
    public void A_swap_request_ends_with_its_memo(string cause)
    {
        Board();
        new LiveRoom().ToggleSwap();
        // 1.1 seconds lets the toggled request reach this player's custom properties.
        Host.Run(1.1f);
        Assert.True(PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey("BetterCoop.SwapRequest"));

        // Withdrawal, death and the island's end share the plain cancelled memo; the other causes
        // set their own.
        string memo = Strings.SwapCancelled;
        switch (cause)
        {
            case "withdrawn": new LiveRoom().ToggleSwap(); break;
            // Thirty seconds outlasts the request, so it lapses.
            case "expired": Host.Run(30f); memo = Strings.SwapExpired; break;
            case "death": me.DieInstantly(); break;
            case "island": me.photonView.RPC("RPCEndGame", RpcTarget.All); break;
            case "shuffle":
                // Completing a segment starts a campfire shuffle, which cancels a pending swap.
                new GameObject("Mountain").AddComponent<MountainProgressHandler>().SetSegmentComplete(0);
                memo = Strings.SwapCancelledByShuffle;
                break;
            case "rule": new LiveRoom().SetRule(RunRule.AllowSwapRequests, false); memo = Strings.SwapNotAllowed; break;
        }
        Host.Run(1f);

        // Whatever the cause, the memo is logged and the request property is gone.
        Assert.True(Noticed(memo));
        Assert.False(PhotonNetwork.LocalPlayer.CustomProperties.ContainsKey("BetterCoop.SwapRequest"));
    }

    // The carry

    [Fact]
    public void The_carrier_picks_its_dropped_rider_up_again()
    {
        Board();
        Assert.Equal(partner, me.data.carriedPlayer);

        // The partner's drop lands at once; within 1.5 seconds the carrier has taken the rider
        // back, and both ends of the link agree.
        Rpc(2, me, "RPCA_Drop", partner.photonView);
        Assert.False(partner.data.isCarried);
        Host.Run(1.5f);

        Assert.Equal(partner, me.data.carriedPlayer);
        Assert.Equal(me, partner.data.carrier);
    }

    [Theory]
    [InlineData("partner dead")]
    [InlineData("carrier passed out")]
    [InlineData("another carry")]
    public void The_carrier_leaves_its_rider_down(string why)
    {
        Board();
        Rpc(2, me, "RPCA_Drop", partner.photonView);
        // Each case starts from a dropped rider and adds one reason the carrier must not take it
        // back.
        switch (why)
        {
            case "partner dead": Rpc(2, partner, "RPCA_Die", partner.Center); break;
            case "carrier passed out": me.data.fullyPassedOut = true; break;
            case "another carry":
                // Scout 3 installs the mod and, unpaired, picks the rider up.
                Photon.Pun.StandIn.ReceiveProperties(3, 3, new Hashtable { ["BetterCoop.Protocol"] = 4, ["BetterCoop.Version"] = "0.7.1" });
                // The protocol and version properties make Scout 3 count as modded, so the host
                // lets this carry stand, unlike an unmodded pickup.
                Rpc(3, third, "RPCA_StartCarry", partner.photonView);
                break;
        }
        Host.Run(1.5f);

        // Either way, the carrier has let go and is not recorded as the rider's carrier.
        Assert.Null(me.data.carriedPlayer);
        Assert.False(partner.data.carrier == me);
    }

    [Fact]
    public void Becoming_the_rider_puts_the_item_away_clears_statuses_wakes_and_copies_the_look()
    {
        // settle: false sets the item, the status and the pass-out before the pair forms, so the
        // role is taken during the three seconds that follow.
        Board("Rider", settle: false);
        me.player.itemSlots[0].prefab = Prefab<Item>("Rope");
        me.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(0));
        me.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.5f);
        me.data.passedOut = true;
        partner.data.lookValues = new Vector2(90f, 10f);
        Host.Run(3f);

        Assert.Equal(PairRole.Rider, PairRoster.RoleOf(me));
        Assert.Null(me.data.currentItem);
        // The held item is put away, not dropped: the slot still holds it.
        Assert.False(me.player.itemSlots[0].IsEmpty());
        Assert.Equal(0f, me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold));
        Assert.False(me.data.passedOut);
        Assert.Equal(partner.data.lookValues, me.data.lookValues);
    }

    [Fact]
    public void A_riders_hands_and_back_are_emptied()
    {
        // Here the pair has already formed, so the rope and the backpack reach a rider.
        Board("Rider");
        me.player.itemSlots[0].prefab = Prefab<Item>("Rope");
        me.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(0));
        me.player.backpackSlot.prefab = Prefab<Backpack>("Backpack");
        Host.Run(1f);

        Assert.True(me.player.itemSlots[0].IsEmpty());
        Assert.True(Noticed(Strings.RiderHandEmptied));
        // The rope lands 0.8 units ahead of the carrier along its look direction flattened onto
        // the ground plane. For example, a carrier at (0,1,0) looking along +x drops it at
        // (0.8,1,0); == is Unity's approximate Vector3 equality.
        Vector3 ahead = partner.Center + Vector3.ProjectOnPlane(partner.data.lookDirection, Vector3.up).normalized * 0.8f;
        Assert.Contains(Object.FindObjectsByType<Item>(FindObjectsSortMode.None), i => i.name.StartsWith("Rope") && i.transform.position == ahead);
        // A rider's backpack moves to the carrier's back slot.
        Assert.Equal("Backpack", partner.player.backpackSlot.GetPrefabName());
        Assert.True(me.player.backpackSlot.IsEmpty());

        // The carrier's back is already full, so a second pack is only taken off the rider, and
        // the carrier keeps the first.
        me.player.backpackSlot.prefab = Prefab<Backpack>("Fannypack");
        Host.Run(1f);

        Assert.True(me.player.backpackSlot.IsEmpty());
        Assert.Equal("Backpack", partner.player.backpackSlot.GetPrefabName());
        Assert.True(Noticed(Strings.RiderBackEmptied));
    }

    [Fact]
    public void A_live_pair_cannot_be_dropped()
    {
        Board();
        // The carrier itself attempts the drop here, and the drop is refused while the pair is
        // alive.
        me.refs.carriying.Drop(partner);
        Host.Run(1f);

        Assert.Equal(partner, me.data.carriedPlayer);
        Assert.True(partner.data.isCarried);
        Assert.Contains("Refused a drop of a live Pair.", Log);
    }

    [Fact]
    public void A_carried_flag_left_by_a_carrier_who_left_is_cleared()
    {
        Board("Rider");
        Rpc(2, partner, "RPCA_StartCarry", me.photonView);
        Assert.True(me.data.isCarried);

        // The partner's character goes first and the player leaves a tick later; half a second
        // after that, the orphaned carried flag has been cleared.
        Object.Destroy(partner.gameObject);
        Host.Run(0.1f);
        Photon.Pun.StandIn.RemovePlayer(2);
        Host.Run(0.5f);

        Assert.False(me.data.isCarried);
        Assert.Contains("Scout 1 was carried by someone who left; no longer carried.", Log);
    }

    [Fact]
    public void The_host_sets_a_pair_member_down_when_an_unmodded_player_picks_them_up()
    {
        Board();
        Rpc(3, third, "RPCA_StartCarry", partner.photonView);

        // The set-down happens as the RPC is received, before any time passes.
        Assert.Null(third.data.carriedPlayer);
        Assert.Contains("Unmodded Player 3 picked up Pair member 2; set down.", Log);
        // Within 1.5 seconds the rider's own carrier holds it again.
        Host.Run(1.5f);
        Assert.Equal(me, partner.data.carrier);
    }

    [Fact]
    public void The_carriers_interaction_looks_past_its_rider()
    {
        Board();
        // Scout 3 stands one unit along the carrier's look.
        third.transform.position = me.Center + me.data.lookDirection;
        Host.Run(0.1f);

        Assert.Equal(third, me.GetComponent<Interaction>().hoveredCharacter);
        Assert.Equal(partner, me.data.carriedPlayer);
    }

    [Fact]
    public void The_rider_weighs_nothing_unless_Carry_Weight_is_on()
    {
        Board();
        // With Carry Weight off, the rider adds no weight status to its carrier.
        Assert.Equal(0f, me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight));

        new LiveRoom().SetRule(RunRule.CarryWeight, true);
        Host.Run(1f);

        // With the rule on, the rider shows as 0.4 of weight status on the carrier.
        Assert.Equal(0.4f, me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight), 3);
    }

    [Fact]
    public void A_riders_statuses_only_go_down()
    {
        Board("Rider");
        var afflictions = me.refs.afflictions;

        // AddStatus returns false when it refuses a rise; SetStatus refuses a rise without saying
        // so.
        Assert.False(afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.3f));
        afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.3f);
        Assert.Equal(0f, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold));
        Assert.Equal(0f, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger));

        // A status raised by a direct write may still be lowered to zero.
        afflictions.currentStatuses[(int)CharacterAfflictions.STATUSTYPE.Hunger] = 0.5f;
        afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0f);
        Assert.Equal(0f, afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger));
    }

    [Fact]
    public void The_leaders_Recover_makes_every_carrier_pick_its_rider_up()
    {
        Board();
        // With the carrier passed out and the rider dropped, nothing picks the rider up, and code
        // 186 received from player 2 brings no recovery.
        me.data.fullyPassedOut = true;
        Rpc(2, me, "RPCA_Drop", partner.photonView);
        Photon.Pun.StandIn.ReceiveEvent(2, 186, null);
        Host.Run(1.5f);
        Assert.Null(me.data.carriedPlayer);
        Assert.False(Noticed(Strings.Recovered));

        // A Recover started here has the rider picked up within a tenth of a second, posts the
        // notice and sends code 186.
        new LiveRoom().Recover();
        Host.Run(0.1f);

        Assert.Equal(partner, me.data.carriedPlayer);
        Assert.True(Noticed(Strings.Recovered));
        Assert.Contains(Photon.Pun.StandIn.Sent, s => s.Event.Code == 186);
    }

    // Shared life

    [Fact]
    public void The_rider_dies_only_with_its_carrier_and_revives_with_it()
    {
        Board("Rider");
        // A rider does not die on its own.
        me.DieInstantly();
        Assert.False(me.data.dead);

        // The carrier's death takes the rider with it at once.
        Rpc(2, partner, "RPCA_Die", partner.Center);
        Assert.True(me.data.dead);

        // Reviving the carrier revives the rider at the carrier's revive position, here (5, 0, 0).
        Rpc(2, partner, "RPCA_ReviveAtPosition", new Vector3(5f, 0f, 0f), false, -1);
        Assert.False(me.data.dead);
        Assert.Equal(new Vector3(5f, 0f, 0f), me.Center);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Beside_a_living_carrier_the_rider_is_revived_or_woken(bool dead)
    {
        Board("Rider");
        // GoDeadMode and a full pass-out are the two downed states that a living carrier undoes
        // within half a second.
        if (dead) me.GoDeadMode();
        else me.data.fullyPassedOut = true;
        Host.Run(0.5f);

        Assert.False(me.data.dead || me.data.fullyPassedOut);
        // A revived rider is placed one unit above its carrier's center.
        if (dead) Assert.Equal(partner.Center + Vector3.up, me.Center);
    }

    [Fact]
    public void The_host_wakes_a_client_rider_who_asks()
    {
        Board();
        partner.data.fullyPassedOut = true;
        var wake = new object[] { partner.photonView.ViewID, false, Vector3.zero, false, -1 };
        // Here the partner is the rider; the wake request from player 3 is ignored, while the same
        // request from player 2 is honoured.
        Photon.Pun.StandIn.ReceiveEvent(3, 192, wake);
        Assert.True(partner.data.fullyPassedOut);

        Photon.Pun.StandIn.ReceiveEvent(2, 192, wake);

        Assert.False(partner.data.fullyPassedOut);
    }

    [Theory]
    [InlineData("RPCA_Die", "death")]
    [InlineData("RPC_SyncOnJoin", "join sync")]
    [InlineData("RPCA_SyncCanBeCannibalized", "cannibalism consent")]
    public void A_claim_about_the_carrier_from_someone_who_may_not_make_it_is_refused(string method, string claim)
    {
        Board("Rider");
        // Each RPC gets arguments that, if accepted, would mark the carrier dead or permit
        // cannibalism.
        object[] args = method switch
        {
            "RPCA_Die" => new object[] { partner.Center },
            "RPC_SyncOnJoin" => new object[] { true, false, true, true },
            _ => new object[] { true },
        };
        Rpc(3, partner, method, args);

        // Both fields are checked together because each case touches only one of them.
        Assert.False(partner.data.dead || partner.data.cannibalismPermitted);
        Assert.Contains($"Refused a {claim} of Carrier Scout 2 from player 3, who may not send it.", Log);

        // The same claim from the carrier's own player goes through.
        Rpc(2, partner, method, args);
        Assert.True(partner.data.dead || partner.data.cannibalismPermitted);
    }

    // Rescue carry

    [Fact]
    public void A_carrier_who_interacts_with_a_passed_out_player_asks_its_rider_to_take_them()
    {
        Board();
        // Scout 3 is passed out and given a tick to register as such before the carrier looks at
        // them.
        third.data.fullyPassedOut = true;
        Host.Run(0.1f);
        third.transform.position = me.Center + me.data.lookDirection;
        // Press, a tick, then release make one interaction.
        CharacterInput.action_interact.Press(true);
        Host.Run(0.1f);
        CharacterInput.action_interact.Press(false);

        // The request goes only to actor 2, the rider, and carries the body's view id and true.
        Assert.Contains(Photon.Pun.StandIn.Sent, s => s.Event.Code == 193 && s.Options.TargetActors.SequenceEqual(new[] { 2 })
            && ((object[])s.Event.CustomData).SequenceEqual(new object[] { third.photonView.ViewID, true }));
        // Asking leaves the carrier's own carry untouched.
        Assert.Equal(partner, me.data.carriedPlayer);

        Rpc(2, partner, "RPCA_StartCarry", third.photonView);
        Host.Run(0.1f);

        // Once the rider holds the body, the carrier bears 0.2 of weight status, even though the
        // rider itself weighs nothing with Carry Weight off.
        Assert.Equal(0.2f, me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight), 3);
        var slot = new GameObject("Slot").AddComponent<InventoryItemUI>();
        // The carrier's back slot, shown in the inventory UI, names the rescued player.
        slot.SetItem(me.player.backpackSlot);
        Assert.Equal("Scout 3", slot.shownName);
    }

    [Fact]
    public void The_rider_takes_the_body_its_carrier_asks_for_but_cannot_start_a_rescue()
    {
        Board("Rider");
        third.data.fullyPassedOut = true;
        Host.Run(0.1f);
        // A rider cannot start a rescue: to it, the passed-out player cannot be carried.
        Assert.False(third.GetComponent<CharacterInteractible>().CanBeCarried());

        // Code 193 from player 3 is ignored; from player 2, the carrier, it makes the rider take
        // the body.
        Photon.Pun.StandIn.ReceiveEvent(3, 193, new object[] { third.photonView.ViewID, true });
        Assert.Null(me.data.carriedPlayer);
        Photon.Pun.StandIn.ReceiveEvent(2, 193, new object[] { third.photonView.ViewID, true });

        Assert.Equal(third, me.data.carriedPlayer);
        Assert.Equal(me, third.data.carrier);
    }

    [Theory]
    [InlineData("rule")]
    [InlineData("carrier down")]
    [InlineData("lock")]
    public void The_rescued_body_is_put_down_when_the_rescue_cannot_hold(string cause)
    {
        Board("Rider");
        third.data.fullyPassedOut = true;
        Host.Run(0.1f);
        Photon.Pun.StandIn.ReceiveEvent(2, 193, new object[] { third.photonView.ViewID, true });
        Host.Run(1f);
        Assert.Equal(third, me.data.carriedPlayer);

        switch (cause)
        {
            // Turning RescueCarry off, a passed-out carrier and a completed campfire segment each
            // end the hold.
            case "rule": new LiveRoom().SetRule(RunRule.RescueCarry, false); break;
            case "carrier down": partner.data.passedOut = true; break;
            case "lock": new GameObject("Mountain").AddComponent<MountainProgressHandler>().SetSegmentComplete(0); break;
        }
        Host.Run(3f);

        Assert.Null(me.data.carriedPlayer);
        Assert.False(third.data.isCarried);
        Assert.Contains("Putting down Scout 3: the rescue can no longer hold.", Log);
    }

    [Fact]
    public void A_carrier_using_its_back_slot_asks_the_rider_to_put_the_body_down()
    {
        Board();
        third.data.fullyPassedOut = true;
        Host.Run(0.1f);
        Rpc(2, partner, "RPCA_StartCarry", third.photonView);
        // Hotbar action 3, pressed and released, uses the carrier's back slot, which shows the
        // rescued body.
        CharacterInput.hotbarActions[3].Press(true);
        Host.Run(0.1f);
        CharacterInput.hotbarActions[3].Press(false);

        // The same code with false asks the rider to put the body down, while the carrier's own
        // carry stays.
        Assert.Contains(Photon.Pun.StandIn.Sent, s => s.Event.Code == 193
            && ((object[])s.Event.CustomData).SequenceEqual(new object[] { third.photonView.ViewID, false }));
        Assert.Equal(partner, me.data.carriedPlayer);
    }
}
