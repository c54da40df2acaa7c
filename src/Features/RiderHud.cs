using System;
using HarmonyLib;
using Peak.Afflictions;
using UnityEngine;
using Zorro.Core;

namespace BetterCoop.Features;

/// <summary>
/// Points the local HUD at the Carrier while the local player rides, except where it draws
/// the fuel of the local hotbar (InventoryItemUI.TrySetFuel).
/// </summary>
[HarmonyPatch]
[HarmonyWrapSafe]
internal static class RiderHud
{
    private static Character cachedCarrier;
    /// <summary>
    /// -1 never matches a frameCount, so the first call always computes.
    /// </summary>
    private static int cachedFrame = -1;

    /// <summary>The Carrier the local Rider is riding, while they are. Cached per frame - the
    /// HUD asks it many times each frame.</summary>
    internal static Character ObservedCarrier()
    {
        if (cachedFrame != Time.frameCount)
        {
            cachedFrame = Time.frameCount;
            var rider = Character.localCharacter;
            // Null when there is no rider, the rider is dead, is not in the Rider role, or has no
            // partner.
            cachedCarrier =
                rider != null && !rider.data.dead &&
                PairRoster.RoleOf(rider) == PairRole.Rider &&
                PairRoster.TryGetPartner(rider, out var partner)
                    ? partner
                    : null;
        }
        return cachedCarrier;
    }

    /// <summary>
    /// observedCharacter is the character the whole HUD is watching, and while a Rider rides,
    /// the answer is the Carrier. While spectating, the game's own answer is left alone.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), nameof(Character.observedCharacter), MethodType.Getter)]
    private static void ObserveCarrier(ref Character __result)
    {
        // A spectated character wins over the Carrier. While asOwnHud is set, the game's answer
        // stays too.
        if (!asOwnHud && MainCameraMovement.specCharacter == null &&
            ObservedCarrier() is { } carrier) __result = carrier;
    }

    /// <summary>Set while the HUD draws the local hotbar's fuel.</summary>
    private static bool asOwnHud;

    /// <summary>
    /// TrySetFuel draws the local hotbar, so while it runs observedCharacter keeps the game's
    /// own answer.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(InventoryItemUI), nameof(InventoryItemUI.TrySetFuel))]
    private static void ShowFuelAsOwn(out bool __state)
    {
        // The old value is saved, so a nested call restores it rather than clearing it.
        __state = asOwnHud;
        asOwnHud = true;
    }

    /// <summary>
    /// A finalizer runs even when TrySetFuel throws, so asOwnHud never stays set.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(InventoryItemUI), nameof(InventoryItemUI.TrySetFuel))]
    private static void EndFuelAsOwn(bool __state) => asOwnHud = __state;
}

/// <summary>
/// Redraws the HUD's item selection when the Carrier's selection changes, and its item
/// prompts a few times a second.
/// </summary>
internal sealed class RiderHudRefresher : MonoBehaviour
{
    /// <summary>
    /// int.MinValue is neither a slot nor -1, so the first Carrier always redraws.
    /// </summary>
    private int shownSelection = int.MinValue;
    private float nextRefresh;
    private Character selectionOf;

    private void Update()
    {
        try { Tick(); }
        catch (Exception ex) { Guard.Report(nameof(RiderHudRefresher) + "." + nameof(Update), ex); }
    }

    private void Tick()
    {
        // These run every frame, before the 0.1 s throttle.
        RiderBinoculars.Keep();
        RiderView.Keep();
        if (Time.unscaledTime < nextRefresh || GUIManager.instance == null) return;
        nextRefresh = Time.unscaledTime + 0.1f;

        var carrier = RiderHud.ObservedCarrier();
        if (carrier is null) return;

        // -1 stands for no selected slot.
        var selection = carrier.refs.items.currentSelectedSlot is { IsSome: true } slot
            ? slot.Value
            : -1;
        // Either the Carrier's selection or a whole character changing redraws it.
        if (carrier != selectionOf || selection != shownSelection)
        {
            selectionOf = carrier;
            shownSelection = selection;
            GUIManager.instance.UpdateItemSelections();
        }
        GUIManager.instance.UpdateItemPrompts();
    }
}
