/*
 * Checks how a pair splits one body between two players: the carrier walks while the rider aims,
 * uses, scrolls, sees and hears through it. Paired writes the role to the cfg, starts a room with
 * one other player and lands both on the island, so the local actor 1 always pairs with actor 2.
 * Each test then feeds remote events, RPCs or player properties through Photon.Pun.StandIn and
 * runs frames with Host.Run. Event 185 carries RiderActions from rider to carrier. Events 187,
 * 188, 189, 190 and 191 carry use progress, CarrierHud, item sounds, WheelSignal and SlotUses, and
 * each goes only to the partner. Held, WearsBackpack and Sound build the game objects the plug-in
 * reads.
 */
using System.IO;
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Features;
using UnityEngine;

namespace BetterCoop.Tests;

public class RiderTests : PluginTest
{
    /// <summary>On the island in a pair with Scout 2 (actor 2), the local player in the role asked for.</summary>
    private (Character me, Character partner) Paired(string role, string more = "")
    {
        // The cfg is written before Start so the Pair section is read on load; the more argument
        // adds extra lines after the role.
        File.WriteAllText(Path.Combine(ConfigFolder, "com.example.bettercoop.cfg"), $"[Pair]\nRole Preference = {role}\n{more}");
        // With one other player, the local player is actor 1 and Scout 2 is actor 2, so the two
        // always pair.
        var kiosk = Start(others: 1);
        kiosk.LoadIslandMaster();
        var characters = Host.SpawnCharacters();
        Host.Run(1f);
        // Fails early if the preference did not give the local player the role asked for.
        Assert.Equal(role, PairRoster.RoleOf(characters[0]).ToString());
        // The remote carrier picks up the local rider, as its machine would.
        if (role == "Rider") Photon.Pun.StandIn.ReceiveRpc(2, characters[1].photonView.ViewID, "RPCA_StartCarry", characters[0].photonView);
        return (characters[0], characters[1]);
    }

    /// <summary>
    /// Decodes the last event with this code as RiderActions, or returns null when its bytes do not
    /// decode.
    /// </summary>
    private static RiderActions LastSent(int code = 185) =>
        RiderActions.TryDecode(Photon.Pun.StandIn.Sent.Last(s => s.Event.Code == code).Event.CustomData, out var actions) ? actions : null;

    [Fact]
    public void The_carriers_body_plays_the_riders_aim_use_and_scroll_and_keeps_its_own_walking()
    {
        var (me, rider) = Paired("Carrier");
        me.input.lookInput = new Vector2(10f, 0f);
        me.input.movementInput = new Vector2(0f, 1f);
        me.input.scrollInput = 1f;
        CharacterInput.action_usePrimary.Press(true);
        Host.Run(0.2f);
        // While the carrier has a partner, its own use press and aim are held back. Only its
        // walking goes through, as the moved position shows later.
        Assert.False(me.input.usePrimaryIsPressed);
        Assert.Equal(Vector2.zero, me.data.lookValues);

        var start = me.transform.position;
        // Scroll travels as a running total: 5 and then 7 gives a scroll of 2 on the carrier.
        // Sequence 2 comes after 1, so both snapshots are taken.
        Photon.Pun.StandIn.ReceiveEvent(2, 185, new RiderActions { Sequence = 1, Yaw = 30f, Pitch = 100f, ScrollTotal = 5f }.Encode());
        // Counters (true, 1, 0) mean held with one press and no release, so the carrier sees the
        // button as both pressed and was-pressed.
        Photon.Pun.StandIn.ReceiveEvent(2, 185, new RiderActions { Sequence = 2, Yaw = 30f, Pitch = 100f, ScrollTotal = 7f, Primary = new ButtonCounters(true, 1, 0) }.Encode());
        Host.Run(Host.Frame);

        Assert.True(me.input.usePrimaryWasPressed && me.input.usePrimaryIsPressed);
        Assert.Equal(2f, me.input.scrollInput);
        // Yaw 30 passes through unchanged, while pitch 100 is held to 85.
        Assert.Equal(new Vector2(30f, 85f), me.data.lookValues);
        Assert.NotEqual(start, me.transform.position);

        // A non-finite aim, a short payload, a stranger's and an older snapshot are refused.
        Photon.Pun.StandIn.ReceiveEvent(2, 185, new RiderActions { Sequence = 3, Yaw = float.NaN, Pitch = 0f }.Encode());
        // Five bytes are too short to decode, actor 3 is not the partner, and sequence 1 is older
        // than the sequence 2 already applied.
        Photon.Pun.StandIn.ReceiveEvent(2, 185, new byte[5]);
        Photon.Pun.StandIn.ReceiveEvent(3, 185, new RiderActions { Sequence = 4, Yaw = -40f, Pitch = 0f }.Encode());
        Photon.Pun.StandIn.ReceiveEvent(2, 185, new RiderActions { Sequence = 1, Yaw = -40f, Pitch = 0f }.Encode());
        Host.Run(0.5f);
        Assert.Equal(new Vector2(30f, 85f), me.data.lookValues);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void The_riders_aim_and_use_go_to_the_carrier_and_its_own_body_does_nothing()
    {
        var (me, carrier) = Paired("Rider");
        // One frame lets a first RiderActions go out; its press count serves as the baseline.
        Host.Run(Host.Frame);
        int presses = LastSent().Primary.Presses;
        me.input.lookInput = new Vector2(2f, 0f);
        me.input.movementInput = new Vector2(0f, 1f);
        CharacterInput.action_usePrimary.Press(true);
        // Hotbar key 1 is pressed too, and it must not select a slot on the rider's own body.
        CharacterInput.hotbarActions[1].Press(true);
        Host.Run(0.2f);

        var sent = Photon.Pun.StandIn.Sent.Last(s => s.Event.Code == 185);
        // The snapshot goes only to actor 2, the carrier.
        Assert.Equal(new[] { 2 }, sent.Options.TargetActors);
        var actions = LastSent();
        // Held, with exactly one press more than the baseline and no releases.
        Assert.Equal(new ButtonCounters(true, (ushort)(presses + 1), 0), actions.Primary);
        // The press goes out reliably, the look that follows it unreliably.
        Assert.True(Photon.Pun.StandIn.Sent.First(s => s.Event.Code == 185 && RiderActions.TryDecode(s.Event.CustomData, out var a) && a.Primary.Presses > presses).SendOptions.Reliability);
        Assert.False(sent.SendOptions.Reliability);
        // The yaw sent is the rider's own look after its look input, so it is positive.
        Assert.Equal(me.data.lookValues.x, actions.Yaw);
        Assert.True(actions.Yaw > 0f);
        Assert.False(me.input.usePrimaryIsPressed);
        Assert.Equal(Vector2.zero, me.input.movementInput);
        Assert.False(me.refs.items.currentSelectedSlot.IsSome);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    /// <summary>An item of this kind in the character's hand.</summary>
    private static T Held<T>(Character holder) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        // The view's owner is set to the holder's actor so the item counts as that character's.
        go.AddComponent<Photon.Pun.PhotonView>().OwnerActorNr = holder.photonView.OwnerActorNr;
        var item = go.AddComponent<Item>();
        item.holderCharacter = holder;
        // Setting currentItem makes this the character's held item.
        holder.data.currentItem = item;
        return go.AddComponent<T>();
    }

    [Fact]
    public void The_carriers_wall_climbs_and_rope_spool_follow_the_rider()
    {
        var (me, rider) = Paired("Carrier");
        // Actor 2 sets its climb toggle to true in its player properties.
        Photon.Pun.StandIn.ReceiveProperties(2, 2, new ExitGames.Client.Photon.Hashtable { ["BetterCoop.ClimbToggle"] = true });
        // Airborne with jump pressed, the carrier's climb toggles on, following the rider's
        // setting.
        me.data.isGrounded = false;
        me.input.jumpWasPressed = true;
        Host.Run(Host.Frame);
        // Jump is cleared after that frame so the toggle is not triggered again.
        me.input.jumpWasPressed = false;
        Assert.True(me.GetComponent<CharacterClimbing>().climbToggledOn);

        var spool = Held<RopeSpool>(me);
        // Moving the scroll total from 0 to 1 while the carrier holds a spool pays out rope; three
        // frames give segments time to be added.
        Photon.Pun.StandIn.ReceiveEvent(2, 185, new RiderActions { Sequence = 1, ScrollTotal = 0f }.Encode());
        Photon.Pun.StandIn.ReceiveEvent(2, 185, new RiderActions { Sequence = 2, ScrollTotal = 1f }.Encode());
        Host.Run(Host.Frame * 3);
        Assert.NotEmpty(spool.rope.segments);
    }

    [Fact]
    public void The_rider_sees_from_the_carriers_head_with_both_bodies_out_of_the_way()
    {
        var (me, carrier) = Paired("Rider");
        // A renderer on the rider, used to check that it is forced off while riding.
        var own = me.gameObject.AddComponent<SkinnedMeshRenderer>();
        // A backpack and an open guidebook on the carrier, used to check that the backpack is
        // hidden and the book follows the rider's view.
        carrier.player.backpackSlot.prefab = new GameObject("Backpack").AddComponent<Backpack>();
        var book = Held<Guidebook>(carrier);
        book.isOpen = true;
        // The rider looks 90 degrees to the side, so the camera has to follow the rider's look and
        // not the way the carrier faces.
        me.data.lookValues = new Vector2(90f, 0f);
        // Another mod turns the camera to spectating the carrier.
        new HarmonyLib.Harmony("other.mod").Patch(HarmonyLib.AccessTools.Method(typeof(MainCameraMovement), "LateUpdate"),
            postfix: new HarmonyLib.HarmonyMethod(typeof(RiderTests), nameof(Spectate)));
        Host.Run(0.5f);

        var eyes = MainCamera.instance.transform;
        // The rider's camera point is moved to the carrier's head, and the camera sits there even
        // though another mod's patch turned on spectating.
        Assert.Equal(carrier.GetCameraPos(-0.5f), me.GetCameraPos(-0.5f));
        Assert.True(Vector3.Distance(carrier.GetCameraPos(0f), eyes.position) < 1e-4f);
        Assert.False(MainCameraMovement.IsSpectating);
        Assert.True(Vector3.Distance(me.data.lookDirection, eyes.forward) < 1e-4f);
        // The carrier's body and backpack are hidden from the rider, and the rider's own renderer
        // is turned off.
        Assert.False(carrier.refs.hideTheBody.isShowing);
        Assert.False(carrier.refs.backpackHandler.backpackVisuals.gameObject.activeSelf);
        Assert.True(own.forceRenderingOff);
        Assert.True(Vector3.Distance(eyes.forward, book.bookTransform.forward) < 1e-4f);

        // Set down, the rider sees from its own head and both bodies show again.
        Photon.Pun.StandIn.ReceiveRpc(2, carrier.photonView.ViewID, "RPCA_Drop", me.photonView);
        Host.Run(0.5f);
        // Once set down, the camera sits 0.6 above the rider's own position.
        Assert.True(Vector3.Distance(me.transform.position + Vector3.up * 0.6f, MainCamera.instance.transform.position) < 1e-4f);
        Assert.True(carrier.refs.hideTheBody.isShowing);
        Assert.False(own.forceRenderingOff);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    private static void Spectate(MainCameraMovement __instance)
    {
        // A Harmony postfix: Harmony fills __instance by its name with the camera component, and
        // the postfix points spectating at the first character that is not local.
        __instance.isSpectating = true;
        MainCameraMovement.specCharacter = Character.AllCharacters.First(c => !c.IsLocal);
    }

    [Fact]
    public void The_riders_hud_shows_the_carrier_and_its_slot_uses()
    {
        var (me, carrier) = Paired("Rider");
        var lantern = new GameObject("Lantern").AddComponent<Item>();
        carrier.player.itemSlots[0].prefab = lantern;
        // Slot 0 holds 0.9 fuel in its own data, but the HUD must show 0.4 taken from the
        // carrier's SlotUses.
        carrier.player.itemSlots[0].data = new ItemInstanceData { data = { [DataEntryKey.Fuel] = new FloatItemData { Value = 0.9f } } };
        // The carrier equips slot 0, so slot 0 on the rider's HUD shows as selected.
        carrier.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(0));
        Host.Run(0.2f);
        // SlotUses with 0.4 for slot 0 and -1 for the other four slots.
        Photon.Pun.StandIn.ReceiveEvent(2, 191, new SlotUses(new[] { 0.4f, -1f, -1f, -1f, -1f }, new float[5]).Encode());
        Host.Run(0.2f);
        Photon.Pun.StandIn.ReceiveEvent(2, 191, new SlotUses(new[] { 0.4f, -1f, -1f, -1f, -1f }, new float[5]).Encode());
        Host.Run(0.5f);

        // The HUD observes the carrier rather than the rider.
        Assert.Same(carrier, Character.observedCharacter);
        var slot = GUIManager.instance.items[0];
        Assert.Equal("Lantern", slot.shownName);
        Assert.Equal(0.4f, slot.fuelBarFill.fillAmount, 3);
        Assert.True(slot.isSelected);
        Assert.True(GUIManager.instance.itemPromptMain.gameObject.activeSelf);
        Assert.Equal("USE", GUIManager.instance.itemPromptMain.text);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void The_carrier_relays_its_hud_slot_uses_and_use_progress_to_the_rider()
    {
        var (me, rider) = Paired("Carrier");
        var lantern = new GameObject("Lantern").AddComponent<Item>();
        me.player.itemSlots[0].prefab = lantern;
        me.player.itemSlots[0].data = new ItemInstanceData { data = { [DataEntryKey.Fuel] = new FloatItemData { Value = 0.6f } } };
        var spool = Held<RopeSpool>(me);
        // Three rope segments and a half throw charge, which come out in CarrierHud as 3 and 0.5.
        spool.rope.segments.AddRange(new[] { Vector3.zero, Vector3.zero, Vector3.zero });
        me.refs.items.throwChargeLevel = 0.5f;
        // The rider's held press makes the carrier use the item, so use progress goes out on event
        // 187.
        Photon.Pun.StandIn.ReceiveEvent(2, 185, new RiderActions { Sequence = 1, Primary = new ButtonCounters(true, 1, 0) }.Encode());
        Host.Run(0.3f);

        var sent = Photon.Pun.StandIn.Sent;
        // Every relay event goes only to actor 2.
        Assert.All(sent.Where(s => s.Event.Code is 187 or 188 or 191), s => Assert.Equal(new[] { 2 }, s.Options.TargetActors));
        var hud = CarrierHud.Decode(sent.Last(s => s.Event.Code == 188).Event.CustomData)!.Value;
        Assert.Equal((0.5f, (short)3), (hud.ThrowCharge, hud.RopeSegments));
        // SlotUses relays the 0.6 fuel from slot 0's item data.
        Assert.Equal(0.6f, SlotUses.Decode(sent.Last(s => s.Event.Code == 191).Event.CustomData)!.Value.Values[0]);
        // After 0.3 s of holding, the progress lies somewhere between 0.1 and 1.
        Assert.InRange((float)sent.Last(s => s.Event.Code == 187).Event.CustomData, 0.1f, 1f);
        // A partnered carrier's own item prompts are hidden.
        Assert.False(GUIManager.instance.itemPromptMain.gameObject.activeSelf);
    }

    [Fact]
    public void The_riders_hud_draws_the_carriers_reticle_throw_rope_and_use_ring()
    {
        var (me, carrier) = Paired("Rider");
        Held<RopeSpool>(carrier);
        Host.Run(0.2f);
        // From the carrier: the grasp reticle highlighted, a half charge and four rope segments.
        Photon.Pun.StandIn.ReceiveEvent(2, 188, new CarrierHud(2, true, 0.5f, 4).Encode());
        Photon.Pun.StandIn.ReceiveEvent(2, 187, 0.6f);
        // Progress from actor 3 is ignored, so 0.6 stays shown.
        Photon.Pun.StandIn.ReceiveEvent(3, 187, 0.9f);
        Host.Run(Host.Frame);

        var gui = GUIManager.instance;
        Assert.True(gui.reticleGrasp.activeSelf);
        Assert.Equal(gui.reticleColorHighlight, gui.reticleDefaultImage.color);
        // A charge of 0.5 is drawn as a 0.75 fill.
        Assert.Equal(0.75f, gui.throwBar.fillAmount, 3);
        Assert.Equal(4, gui.ui_rope.segments);
        Assert.Equal(0.6f, gui.GetComponentInChildren<UI_UseItemProgress>().fill.fillAmount, 3);

        // A charge the carrier holds steady for a second keeps coming through its feed and stays shown.
        var feed = new HudFeed();
        for (int frame = 0; frame < 60; frame++)
        {
            var held = new CarrierHud(2, true, 0.5f, 4);
            if (feed.ShouldSend(held, Time.unscaledTime, out _)) Photon.Pun.StandIn.ReceiveEvent(2, 188, held.Encode());
            Host.Run(Host.Frame);
        }
        Assert.True(gui.throwGO.activeSelf);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    private static SFX_Instance Sound(string name)
    {
        // Only the name is set, since the sound event carries the name as its first element.
        var sound = ScriptableObject.CreateInstance<SFX_Instance>();
        sound.name = name;
        return sound;
    }

    [Fact]
    public void The_carriers_item_sounds_go_to_the_rider()
    {
        var (me, rider) = Paired("Carrier");
        // The lantern's sound is named Lantern On, and the rider's press uses the lantern.
        Held<Lantern>(me).sfx = Sound("Lantern On");
        Photon.Pun.StandIn.ReceiveEvent(2, 185, new RiderActions { Sequence = 1, Primary = new ButtonCounters(true, 1, 0) }.Encode());
        Host.Run(1.2f);

        // Exactly one sound event is sent in 1.2 s.
        var sound = Photon.Pun.StandIn.Sent.Single(s => s.Event.Code == 189);
        Assert.Equal(new[] { 2 }, sound.Options.TargetActors);
        Assert.Equal("Lantern On", ((object[])sound.Event.CustomData)[0]);
    }

    [Fact]
    public void The_rider_replays_the_carriers_sounds_at_a_limited_rate()
    {
        var (me, carrier) = Paired("Rider");
        // Creates a sound named Dart; the played entries are matched against this instance.
        var dart = Sound("Dart");
        Host.Run(0.2f);
        // Twelve arrive at once from the carrier and only 8 play. The one from actor 3 is ignored.
        for (int i = 0; i < 12; i++) Photon.Pun.StandIn.ReceiveEvent(2, 189, new object[] { "Dart", new Vector3(1f, 2f, 3f) });
        Photon.Pun.StandIn.ReceiveEvent(3, 189, new object[] { "Dart", Vector3.zero });
        Host.Run(1f);
        // After a second, sounds play again: the NaN position is refused and the one at Vector3.up
        // plays.
        Photon.Pun.StandIn.ReceiveEvent(2, 189, new object[] { "Dart", new Vector3(float.NaN, 0f, 0f) });
        Photon.Pun.StandIn.ReceiveEvent(2, 189, new object[] { "Dart", Vector3.up });

        Assert.Equal(Enumerable.Repeat(new Vector3(1f, 2f, 3f), 8).Append(Vector3.up),
            SFX_Player.instance.played.Where(p => p.sound == dart).Select(p => p.position));
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void The_carriers_tints_flashes_bubble_and_binoculars_show_on_the_riders_screen()
    {
        var (me, carrier) = Paired("Rider");
        var glasses = Held<Actions_Binoculars>(carrier);
        var overlay = glasses.gameObject.AddComponent<Action_ShowBinocularOverlay>();
        var afflictions = carrier.refs.afflictions;
        // Sunscreen, plus a cold-over-time affliction with a negative rate; the rider's GUI shows
        // them as sunscreen and heat.
        afflictions.afflictionList.Add(new Peak.Afflictions.Affliction_Sunscreen());
        afflictions.afflictionList.Add(new Peak.Afflictions.Affliction_AdjustColdOverTime { statusPerSecond = -0.1f });
        Host.Run(Host.Frame);
        // Poison at 0.2 appears in statusFX, while Weight at 0.3 does not.
        afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.2f);
        afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Weight, 0.3f);
        var bubble = new GameObject("Bubble").AddComponent<AntiSphere>();
        // An AntiSphere at the carrier's centre turns the anti effect on; moved 100 up, it turns
        // off.
        bubble.transform.position = carrier.Center;
        // The carrier switches the binoculars on through the item's RPC, and the rider scrolls
        // while they are on.
        Photon.Pun.StandIn.ReceiveRpc(2, glasses.item.view.ViewID, "ToggleUseRPC", true);
        me.input.scrollInput = 2f;
        Host.Run(0.2f);

        var gui = GUIManager.instance;
        Assert.True(gui.sunscreen && gui.heat && gui.anti);
        Assert.False(gui.sugarRush || gui.numb);
        Assert.Equal(new[] { (CharacterAfflictions.STATUSTYPE.Poison, 0.2f) }, gui.statusFX);
        Assert.True(overlay.featureManager.active);
        // The overlay's camera override goes onto the rider's main camera, with its fov checked as
        // 10.
        Assert.Same(overlay.cameraOverride, MainCamera.instance.camOverride);
        Assert.Equal(10f, overlay.cameraOverride.fov);
        bubble.transform.position += Vector3.up * 100f;
        Host.Run(0.5f);
        Assert.False(gui.anti);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void The_carriers_aim_previews_are_cast_from_the_riders_aim()
    {
        var (me, carrier) = Paired("Rider");
        var construct = Held<Constructable>(carrier);
        construct.isAngleable = true;
        var turn = construct.gameObject.AddComponent<Action_ConstructableScoutCannonScroll>();
        var hook = new GameObject("Hook").AddComponent<Item>();
        hook.holderCharacter = carrier;
        hook.gameObject.AddComponent<RescueHook>();
        // The rider's scroll of 2 turns the construct to an angle of 10.
        me.input.scrollInput = 2f;
        Host.Run(0.2f);

        Assert.Equal(10f, turn.angle);
        // Nothing stands in the rider's aim on the stand-in island: neither may be used.
        Assert.False(construct.item.overrideUsability.Value);
        Assert.False(construct.currentPreview.activeSelf);
        Assert.False(hook.overrideUsability.Value);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    /// <summary>A backpack on the character's back, with a rope in its second pocket.</summary>
    private static void WearsBackpack(Character wearer)
    {
        wearer.player.backpackSlot.prefab = new GameObject("Backpack").AddComponent<Backpack>();
        // The rope sits in the backpack's slot 1, which a later pick moves into the carrier's hand
        // slot.
        BackpackReference.GetFromEquippedBackpack(wearer).GetData().itemSlots[1].prefab = new GameObject("Rope").AddComponent<Item>();
    }

    private static (WheelSignal signal, int[] to) LastWheelSignal()
    {
        // Returns the last wheel signal and the actors it went to, and fails the test if the
        // signal does not decode.
        var sent = Photon.Pun.StandIn.Sent.Last(s => s.Event.Code == 190);
        Assert.True(WheelSignal.TryDecode(sent.Event.CustomData, out var signal));
        return (signal, sent.Options.TargetActors);
    }

    [Fact]
    public void The_carrier_holds_the_back_slot_key_to_open_its_backpack_and_the_rider_picks_from_it()
    {
        var (me, rider) = Paired("Carrier");
        WearsBackpack(me);
        var backKey = CharacterInput.hotbarActions[3];
        backKey.Press(true);
        // Key 3 is held for 0.4 s, which counts as a hold; the wheel opens and the carrier tells
        // actor 2 that it may pick.
        Host.Run(0.4f);

        var (open, to) = LastWheelSignal();
        Assert.Equal((WheelSignalKind.Open, true, true, 2), (open.Kind, open.Equipped, open.RiderPicks, to.Single()));
        Assert.True(GUIManager.instance.backpackWheel.gameObject.activeSelf);
        // The rider picks slot 1 in the same session. The rope moves into the carrier's item slot
        // 0, and the wheel closes with a Close signal.
        Photon.Pun.StandIn.ReceiveEvent(2, 190, WheelSignal.Pick(open.Session, WheelSlice.Slot, 1).Encode());
        Host.Run(Host.Frame);
        Assert.Equal("Rope", me.player.itemSlots[0].GetPrefabName());
        Assert.Equal(WheelSignalKind.Close, LastWheelSignal().signal.Kind);
        Assert.False(GUIManager.instance.backpackWheel.gameObject.activeSelf);

        // A tap still selects the back slot.
        backKey.Press(false);
        Host.Run(0.2f);
        backKey.Press(true);
        Host.Run(Host.Frame);
        backKey.Press(false);
        Host.Run(Host.Frame * 2);
        Assert.Equal(3, me.refs.items.currentSelectedSlot.Value);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void The_rider_sees_the_carriers_wheel_and_picks_or_only_watches()
    {
        var (me, carrier) = Paired("Rider");
        WearsBackpack(carrier);
        Host.Run(0.2f);
        var wheel = GUIManager.instance.backpackWheel;
        // Session 7, equipped and with rider picks on, as the carrier's wheel would send it.
        Photon.Pun.StandIn.ReceiveEvent(2, 190, WheelSignal.Open(7, true, true, carrier.photonView.ViewID, 4, 0).Encode());
        Host.Run(Host.Frame);
        Assert.True(wheel.gameObject.activeSelf);
        // The rider hovers slice 1 and presses use, which picks that slice.
        wheel.slices[1].OnPointerEnter(null);
        int presses = LastSent().Primary.Presses;
        CharacterInput.action_usePrimary.Press(true);
        Host.Run(Host.Frame);

        var (pick, to) = LastWheelSignal();
        Assert.Equal((WheelSignalKind.Pick, 7, WheelSlice.Slot, (byte)1, 2), (pick.Kind, pick.Session, pick.Slice, pick.SlotId, to.Single()));
        Assert.False(wheel.gameObject.activeSelf);
        // The press that picked is not also sent on as a use for the carrier.
        Assert.Equal(presses, LastSent().Primary.Presses);

        // Without Rider Picks From Backpack the rider's pointer does nothing; the carrier's hover shows.
        CharacterInput.action_usePrimary.Press(false);
        // Session 8, with rider picks off.
        Photon.Pun.StandIn.ReceiveEvent(2, 190, WheelSignal.Open(8, true, false, carrier.photonView.ViewID, 4, 0).Encode());
        Host.Run(Host.Frame);
        wheel.slices[0].OnPointerEnter(null);
        Assert.False(wheel.chosenSlice.IsSome);
        // Events are handled as they arrive: no frame runs between receiving the hover or close
        // and checking the wheel.
        Photon.Pun.StandIn.ReceiveEvent(2, 190, WheelSignal.Hover(8, WheelSlice.Slot, 1).Encode());
        Assert.Equal("Rope", wheel.chosenItemText.text);
        Photon.Pun.StandIn.ReceiveEvent(2, 190, WheelSignal.Close(8).Encode());
        Assert.False(wheel.gameObject.activeSelf);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    /// <summary>
    /// A bar that another mod could draw over a character; the public Character field is its only
    /// link to that character.
    /// </summary>
    private sealed class OtherModBar : MonoBehaviour
    {
        public Character follows;
    }

    private static GameObject BarFollowing(Canvas canvas, Character character)
    {
        var bar = new GameObject("Bar of " + character.characterName);
        bar.transform.SetParent(canvas.transform, false);
        bar.AddComponent<OtherModBar>().follows = character;
        return bar;
    }

    [Fact]
    public void Other_mods_bars_that_follow_a_rider_or_its_carrier_are_hidden_while_riding_and_restored()
    {
        var (me, carrier) = Paired("Rider");
        var canvas = new GameObject("Other mod").AddComponent<Canvas>();
        var mine = BarFollowing(canvas, me);
        // One bar follows the rider and one follows the carrier.
        var carriers = BarFollowing(canvas, carrier);
        // A piece inside a hidden bar goes with that bar and is not hidden on its own.
        var inner = new GameObject("Name of " + carrier.characterName);
        inner.transform.SetParent(mine.transform, false);
        inner.AddComponent<OtherModBar>().follows = carrier;
        // The carrier's bar already has a CanvasGroup at 0.8, which has to come back afterwards.
        var group = carriers.AddComponent<UnityEngine.CanvasGroup>();
        group.alpha = 0.8f;
        Host.Run(0.5f);

        // The rider's bar gets a new CanvasGroup at 0 and a LayoutElement that ignores layout, so
        // it takes up no room.
        Assert.Equal(0f, mine.GetComponent<UnityEngine.CanvasGroup>().alpha);
        Assert.True(mine.GetComponent<UnityEngine.UI.LayoutElement>().ignoreLayout);
        // The existing group is set to 0 rather than replaced.
        Assert.Equal(0f, group.alpha);
        Assert.Null(inner.GetComponent<UnityEngine.CanvasGroup>());

        // Leaving the island ends the pairs. After 1.5 s the added group is gone and the old alpha
        // is back at 0.8.
        GameHandler.IsOnIsland = false;
        Host.Run(1.5f);
        Assert.Null(PairRoster.Read());
        Assert.Null(mine.GetComponent<UnityEngine.CanvasGroup>());
        Assert.Equal(0.8f, group.alpha);
        Assert.Empty(UnityEngine.StandIn.Exceptions);
    }

    [Fact]
    public void A_press_the_rider_made_while_the_carrier_could_not_act_never_fires_later()
    {
        var (me, rider) = Paired("Carrier");
        // Sequence 1 sets the counter baseline.
        Photon.Pun.StandIn.ReceiveEvent(2, 185, new RiderActions { Sequence = 1 }.Encode());
        Host.Run(Host.Frame);
        // A press and a release, as counters (false, 1, 1), arrive while a window blocks input.
        GUIManager.instance.windowBlockingInput = true;
        Photon.Pun.StandIn.ReceiveEvent(2, 185, new RiderActions { Sequence = 2, Primary = new ButtonCounters(false, 1, 1) }.Encode());
        Host.Run(Host.Frame);
        GUIManager.instance.windowBlockingInput = false;

        // Over the three frames after the window closes, the stored press never fires.
        for (int frame = 0; frame < 3; frame++)
        {
            Host.Run(Host.Frame);
            Assert.False(me.input.usePrimaryWasPressed);
        }
    }
}
