using System;
using System.Linq;
using BetterCoop.Core;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

namespace BetterCoop.Features;

// A Rider's HUD shows what the Carrier's HUD shows: the current reticle, the
// held-throw charge, the carried rope and each slot's uses. The Carrier's own
// client reads them and sends them to its Rider, whose HUD shows them in place
// of its own.
[HarmonyPatch]
[HarmonyWrapSafe]
internal static class SharedViewHud
{
    private static readonly HudFeed Feed = new();
    private static GameObject shownReticle;
    /// <summary>
    /// Actor number of the Rider last sent to. A different Rider resets both feeds and the one-off
    /// note.
    /// </summary>
    private static int sentTo;

    // Holding a throw is continuous, and the charge only arrives in snapshots.
    private static readonly ProgressSmoother RiderThrow = new();
    /// <summary>
    /// Rope segments of -1 mean none are known, and the drawn rope count is then left as it is.
    /// </summary>
    private static CarrierHud received = new(0, false, 0f, -1);
    private static Character receivedFrom;

    internal static float RiderThrowShown => RiderThrow.Display(Time.unscaledTime);

    /// <summary>
    /// Runs on every client after each HUD LateUpdate. Anyone but a paired Carrier only resets the
    /// feeds.
    /// </summary>
    private static void SendFromCarrier(GUIManager gui)
    {
        var carrier = Character.localCharacter;
        if (carrier == null || PairRoster.RoleOf(carrier) != PairRole.Carrier
            || !PairRoster.TryGetPartner(carrier, out var rider)) { Feed.Reset(); UsesOut.Reset(); return; }
        if (PairRoster.ActorOf(rider) != sentTo) { sentTo = PairRoster.ActorOf(rider); Feed.Reset(); UsesOut.Reset(); usesSentNoted = false; }
        SendSlotUses(carrier.player, sentTo);

        // The reticle is an index into the Carrier's own GUIManager list, and the
        // Rider's client has no lastReticle to say which entry is down. The index's
        // meaning belongs to the Carrier's client.
        int reticle = gui.lastReticle == null ? CarrierHud.NoReticle : gui.reticleList.IndexOf(gui.lastReticle);
        bool highlighted = gui.reticleDefaultImage.color == gui.reticleColorHighlight;
        float charge = carrier.refs.items.throwChargeLevel;
        // -1 unless the held item is a rope spool that has a rope.
        short segments = carrier.data.currentItem != null
            && carrier.data.currentItem.TryGetComponent<RopeSpool>(out var spool)
            && spool.rope != null ? (short)spool.rope.GetRopeSegments().Count : (short)-1;
        var snapshot = new CarrierHud((sbyte)reticle, highlighted, charge, segments);
        if (!Feed.ShouldSend(snapshot, Time.unscaledTime, out bool changed)) return;

        var options = new RaiseEventOptions { TargetActors = new[] { PairRoster.ActorOf(rider) } };
        // A changed snapshot goes reliably; an unchanged resend may be lost.
        PhotonNetwork.RaiseEvent(188, snapshot.Encode(), options,
            changed ? SendOptions.SendReliable : SendOptions.SendUnreliable);
    }

    internal static void Receive(EventData photonEvent)
    {
        if (photonEvent.Code != 188) return;
        var decoded = CarrierHud.Decode(photonEvent.CustomData);
        var carrier = RiderHud.ObservedCarrier();
        // Anything not sent by the actor of the Carrier this Rider observes is dropped.
        if (decoded == null || carrier == null || photonEvent.Sender != PairRoster.ActorOf(carrier)) return;
        received = decoded.Value;
        RiderThrow.Receive(decoded.Value.ThrowCharge, Time.unscaledTime);
    }

    // Slots 0 to 2 are the hands, 3 the backpack and 4 the temporary slot.
    private static ItemSlot SlotAt(Player player, int slot) => slot switch
    {
        3 => player.backpackSlot,
        4 => player.GetItemSlot(250),
        _ when slot < player.itemSlots.Length => player.itemSlots[slot],
        _ => null,
    };

    /// <summary>
    /// -1 means no figure: an empty slot, no data, no fuel entry, or NaN. Other values are clamped,
    /// so 1.3 shows as 1.
    /// </summary>
    private static float UsesOf(ItemSlot slot) =>
        slot != null && !slot.IsEmpty() && slot.data is { } data
            && data.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData fuel) && !float.IsNaN(fuel.Value)
            ? Mathf.Clamp01(fuel.Value) : SlotUses.NoFigure;

    private static void SendSlotUses(Player player, int riderActor)
    {
        if (player == null) return;
        // All five slots are read each frame, and UsesOut decides whether anything goes out.
        for (int slot = 0; slot < SlotUses.Slots; slot++) UsesNow[slot] = UsesOf(SlotAt(player, slot));
        if (!UsesOut.ShouldSend(UsesNow, Time.unscaledTime, out var uses)) return;
        if (!usesSentNoted)
        {
            usesSentNoted = true;
            Plugin.Verbose($"First slot uses sent to the Rider: {Describe(uses)}.");
        }
        var options = new RaiseEventOptions { TargetActors = new[] { riderActor } };
        PhotonNetwork.RaiseEvent(191, uses.Encode(), options, SendOptions.SendReliable);
    }

    internal static void ReceiveSlotUses(EventData photonEvent)
    {
        if (photonEvent.Code != 191) return;
        var decoded = SlotUses.Decode(photonEvent.CustomData);
        var carrier = RiderHud.ObservedCarrier();
        if (decoded == null || carrier == null || photonEvent.Sender != PairRoster.ActorOf(carrier)) return;
        if (carrier != usesFrom)
        {
            // A new Carrier starts every slot afresh, and the one-off note
            // fires again for it.
            usesFrom = carrier;
            usesReceivedNoted = false;
            for (int slot = 0; slot < SlotUses.Slots; slot++)
            {
                UsesIn[slot].Reset();
                UsesShownFor[slot] = Guid.Empty;
                UsesAwaitItem[slot] = false;
            }
        }
        if (!usesReceivedNoted)
        {
            usesReceivedNoted = true;
            Plugin.Verbose($"First slot uses received from the Carrier: {Describe(decoded.Value)}.");
        }
        float now = Time.unscaledTime;
        for (int slot = 0; slot < SlotUses.Slots; slot++)
        {
            float value = decoded.Value.Values[slot];
            // -1 is the sender's marker for no figure and reaches the smoother as null.
            UsesIn[slot].Receive(value == SlotUses.NoFigure ? null : value, decoded.Value.Rates[slot], now);
            // The first figures after an item change snap into place rather than ease from the old
            // item's.
            if (UsesAwaitItem[slot]) { UsesAwaitItem[slot] = false; UsesIn[slot].Snap(now); }
        }
    }

    private static string Describe(SlotUses uses) => string.Join(", ",
        uses.Values.Select(value => value == SlotUses.NoFigure ? "-" : value.ToString("0.00")));

    // ---- Slot uses --------------------------------------------------------

    private static readonly UsesFeed UsesOut = new();
    private static readonly float[] UsesNow = new float[SlotUses.Slots];

    private static readonly UsesSmoother[] UsesIn =
    {
        new(), new(), new(), new(), new(),
    };
    private static readonly Guid[] UsesShownFor = new Guid[SlotUses.Slots];

    // A slot whose item has changed shows nothing until the next figures
    // arrive, which then snap into place.
    private static readonly bool[] UsesAwaitItem = new bool[SlotUses.Slots];
    private static int HudSlotOf(InventoryItemUI ui)
    {
        var gui = GUIManager.instance;
        if (ui == gui.backpack) return 3;
        if (ui == gui.temporaryItem) return 4;
        int slot = Array.IndexOf(gui.items, ui);
        // Only the first three HUD item entries are hands; later ones map to no slot.
        return slot < 0 || slot >= 3 ? -1 : slot;
    }

    private static Character usesFrom;
    private static bool usesSentNoted;
    private static bool usesReceivedNoted;

    // While the fuel bar is up, the Carrier's smoothed uses replace the
    // Rider's own; a slot whose item has just changed shows nothing new yet.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryItemUI), nameof(InventoryItemUI.TrySetFuel))]
    private static void ShowCarrierUses(InventoryItemUI __instance, ItemInstanceData data)
    {
        if (data == null || GUIManager.instance == null) return;
        var carrier = RiderHud.ObservedCarrier();
        // Figures are drawn only for the Carrier they came from, and only while the bar is
        // visible.
        if (carrier == null || carrier != usesFrom || __instance.fuelBar == null
            || !__instance.fuelBar.activeSelf) return;
        int slot = HudSlotOf(__instance);
        if (slot < 0) return;
        if (UsesShownFor[slot] != data.guid) { UsesShownFor[slot] = data.guid; UsesAwaitItem[slot] = true; }
        if (UsesAwaitItem[slot]) return;
        // A null from the smoother leaves the Rider's own fill.
        if (UsesIn[slot].Display(Time.unscaledTime) is { } shown) __instance.fuelBarFill.fillAmount = shown;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(GUIManager), "UpdateReticle")]
    private static bool ShowCarrierReticle(GUIManager __instance)
    {
        var carrier = RiderHud.ObservedCarrier();
        // The game's own reticle logic runs. Clearing shownReticle lets the grasp animation
        // restart next time.
        if (carrier == null) { shownReticle = null; return true; }
        // A new Carrier starts from an empty snapshot.
        if (carrier != receivedFrom)
        {
            receivedFrom = carrier;
            received = new CarrierHud(0, false, 0f, -1);
            RiderThrow.Reset();
        }
        __instance.reticleDefaultImage.color = received.Highlighted
            ? __instance.reticleColorHighlight : __instance.reticleColorDefault;
        // An index outside this list shows no reticle.
        var reticle = received.Reticle >= 0 && received.Reticle < __instance.reticleList.Count
            ? __instance.reticleList[received.Reticle] : null;

        // The default reticle and the shoot reticle are resolved from the item
        // the Carrier holds, not from the reticle that was last pinned.
        var held = carrier.data.currentItem;
        if (reticle == __instance.reticleDefault || reticle == __instance.reticleShoot)
        {
            bool shoot = held != null && held.UIData.isShootable && held.CanUsePrimary();
            reticle = shoot ? __instance.reticleShoot : __instance.reticleDefault;
            if (shoot) __instance.reticleShootImage.color = held.raycastingCharacter
                ? __instance.reticleColorHighlight : __instance.reticleColorDefault;
        }

        // The grasp reticle's animation restarts when it is newly shown.
        if (reticle != shownReticle && reticle == __instance.reticleGrasp)
            __instance.reticleGrasp.GetComponent<Animator>().Play("Play", 0, 0f);
        shownReticle = reticle;
        __instance.SetReticle(reticle);
        // Returning false skips the game's reticle update while a Carrier is observed.
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(GUIManager), "UpdateThrow")]
    private static bool ShowCarrierThrow(GUIManager __instance)
    {
        if (RiderHud.ObservedCarrier() == null) { RiderThrow.Reset(); return true; }
        float charge = RiderThrow.Display(Time.unscaledTime);
        // A charge of 0 hides the throw bar.
        __instance.throwGO.SetActive(charge > 0f);
        if (charge > 0f)
        {
            // Charge 0 to 1 maps to a fill of 0.692 to 0.808, so a charge of 0.5 gives 0.75.
            __instance.throwBar.fillAmount = Mathf.Lerp(0.692f, 0.808f, charge);
            __instance.throwBar.color = __instance.throwGradient.Evaluate(charge);
        }
        return false;
    }

    // The carried rope's length is the Carrier's own fact, sent with the
    // reticle above.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GUIManager), "UpdateRope")]
    private static bool ShowCarrierRope(GUIManager __instance)
    {
        var carrier = RiderHud.ObservedCarrier();
        if (carrier == null) return true;
        var held = carrier.data.currentItem;
        // Whether the rope bar shows depends on the held item on this client; only the count comes
        // from the Carrier.
        if (held == null || !held.TryGetComponent<RopeSpool>(out var spool))
        {
            __instance.ui_rope.gameObject.SetActive(false);
            return false;
        }
        __instance.ui_rope.gameObject.SetActive(true);
        if (received.RopeSegments >= 0) __instance.ui_rope.UpdateRope(received.RopeSegments);
        Shader.SetGlobalFloat(__instance.ROPE_INVERT, spool.isAntiRope ? 1 : 0);
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GUIManager), "LateUpdate")]
    private static void SendAfterHud(GUIManager __instance) => SendFromCarrier(__instance);

    // ---- Activation shapes ------------------------------------------------
    // When the local Rider watches the Carrier use an item, the item's effects
    // are drawn with the Rider's shown progress: it is lent to the item around
    // each ItemVFX Update and taken back after it.

    private static bool feeding;

    private static (float progress, bool isUsing)? LendProgress(Item item)
    {
        // While a lend is in place, a nested call lends nothing, so the saved values are never
        // overwritten with lent ones.
        if (feeding || item == null || !RiderView.TryGetCarrierOfLocalRider(out var carrier) || item.holderCharacter != carrier) return null;
        float shown = UseFeedback.RiderProgressShown;
        var own = (item.castProgress, item.isUsingPrimary);
        feeding = true;
        item.castProgress = shown;
        item.isUsingPrimary = shown > 0f;
        return own;
    }

    private static void ReturnProgress(Item item, (float progress, bool isUsing)? own)
    {
        // If nothing was lent there is nothing to restore, and feeding stays as it was.
        if (own is not ({ } progress, { } isUsing) || item == null) return;
        item.castProgress = progress;
        item.isUsingPrimary = isUsing;
        feeding = false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemVFX), nameof(ItemVFX.Update))]
    private static void FeedItemVfx(ItemVFX __instance, out (float, bool)? __state) => __state = LendProgress(__instance.item);

    /// <summary>
    /// A finalizer runs even if Update throws, so the item's own progress is put back.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(ItemVFX), nameof(ItemVFX.Update))]
    private static void UnfeedItemVfx(ItemVFX __instance, (float, bool)? __state) => ReturnProgress(__instance.item, __state);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(WarpCompassVFX), nameof(WarpCompassVFX.Update))]
    private static void FeedWarpCompass(WarpCompassVFX __instance, out (float, bool)? __state) => __state = LendProgress(__instance.item);

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(WarpCompassVFX), nameof(WarpCompassVFX.Update))]
    private static void UnfeedWarpCompass(WarpCompassVFX __instance, (float, bool)? __state) => ReturnProgress(__instance.item, __state);
}
