using HarmonyLib;
using UnityEngine;
using Zorro.ControllerSupport;
using Zorro.Core;

namespace BetterCoop.Features;

/// <summary>
/// Item previews and checks that the game reads off the local character or the main camera,
/// aimed from the Rider's own view while the Rider uses the Carrier's item: the
/// constructable ghost, the rescue hook, the rope and vine shooters, the piton marker and
/// the rope anchor ghost.
/// </summary>
[HarmonyPatch]
[HarmonyWrapSafe]
internal static class RiderPreviews
{
    private static bool IsRidersCarrier(Character holder) =>
        holder != null && RiderView.TryGetCarrierOfLocalRider(out var carrier) && holder == carrier;

    // ----------------------------------------------------------- grounding + camera

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Constructable), nameof(Constructable.Update))]
    private static bool PreviewConstructable(Constructable __instance)
    {
        // Returning true lets the game's own Update run for any other holder.
        if (!IsRidersCarrier(__instance.item.holderCharacter)) return true;

        // Unless the Rider already sees the use, the preview is placed from the Rider's aim.
        if (!UseFeedback.RiderSeesUse)
        {
            // The finally restores the camera even if TryUpdatePreview throws.
            var pose = RiderView.AimCameraForRider();
            try { __instance.TryUpdatePreview(); }
            finally { RiderView.RestoreCamera(pose); }
        }
        if (__instance.isAngleable && __instance.currentPreview != null) TurnConstructable(__instance);
        // An invalid spot marks the item unusable, so the HUD prompt shows it.
        __instance.item.overrideUsability = __instance.valid
            ? Optionable<bool>.None
            : Optionable<bool>.Some(false);
        // false skips the game's Update for the Carrier's item while the Rider rides.
        return false;
    }

    /// <summary>
    /// Turns an angleable constructable with the Rider's scroll input, through the item's
    /// own Action_ConstructableScoutCannonScroll.
    /// </summary>
    private static void TurnConstructable(Constructable constructable)
    {
        var action = constructable.item.GetComponentInChildren<Action_ConstructableScoutCannonScroll>();
        if (action == null) return;
        // Each button press turns one step either way. The wheel counts only on keyboard and
        // mouse.
        if (RiderIntent.ScrollBackward) action.Scrolled(-1f);
        if (RiderIntent.ScrollForward) action.Scrolled(1f);
        if (RiderIntent.Scroll != 0f && InputHandler.GetCurrentUsedInputScheme() == InputScheme.KeyboardMouse)
            action.Scrolled(RiderIntent.Scroll);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RescueHook), nameof(RescueHook.Update))]
    private static void AimRescueHook(RescueHook __instance)
    {
        // The hook's aim is read from the Rider's view; the item is usable only where it hits.
        if (!IsRidersCarrier(__instance.item.holderCharacter)) return;
        var pose = RiderView.AimCameraForRider();
        try
        {
            var hit = __instance.GetHit(out _);
            // Usability is overridden every frame: usable only while the cast hits something.
            __instance.item.overrideUsability = Optionable<bool>.Some(hit.transform != null);
        }
        finally { RiderView.RestoreCamera(pose); }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(RopeShooter), nameof(RopeShooter.WillAttach))]
    private static void GroundRopeShooter(RopeShooter __instance, out StandIn? __state)
    {
        // Null when the holder is not the Rider's Carrier, and Restore then does nothing.
        __state = StandInForShooter(__instance.item.holderCharacter);
    }

    /// <summary>
    /// A finalizer runs even when WillAttach throws, so grounding and camera always come back.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(RopeShooter), nameof(RopeShooter.WillAttach))]
    private static void UngroundRopeShooter(StandIn? __state) => Restore(__state);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(VineShooter), nameof(VineShooter.WillAttach))]
    private static void GroundVineShooter(VineShooter __instance, out StandIn? __state)
    {
        __state = StandInForShooter(__instance.item.holderCharacter);
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(VineShooter), nameof(VineShooter.WillAttach))]
    private static void UngroundVineShooter(StandIn? __state) => Restore(__state);

    /// <summary>
    /// Where a shooter is held by the Rider's Carrier, the local character is given the
    /// Carrier's grounding and the camera the Rider's aim, until Restore puts both back.
    /// </summary>
    private static StandIn? StandInForShooter(Character holder)
    {
        if (!IsRidersCarrier(holder)) return null;
        var data = Character.localCharacter.data;
        // The local grounding is saved before it is replaced.
        var ownGround = data.isGrounded;
        data.isGrounded = holder.data.isGrounded;
        return new StandIn(ownGround, RiderView.AimCameraForRider());
    }

    private static void Restore(StandIn? standIn)
    {
        if (standIn is not { } stood) return;
        Character.localCharacter.data.isGrounded = stood.OwnGround;
        RiderView.RestoreCamera(stood.Camera);
    }

    internal readonly struct StandIn
    {
        public StandIn(bool ownGround, Pose? camera)
        {
            OwnGround = ownGround;
            Camera = camera;
        }

        public bool OwnGround { get; }
        public Pose? Camera { get; }
    }

    /// <summary>Keeps the piton marker and the rope anchor ghost for the Rider's Carrier.</summary>
    internal static void Keep()
    {
        var carrier = RiderView.TryGetCarrierOfLocalRider(out var found) ? found : null;
        KeepPiton(carrier);
        KeepRopeAnchor(carrier);
    }

    // ----------------------------------------------------------- piton marker

    /// <summary>
    /// The piton marker, drawn from the Rider's own aim while the Rider holds the key that
    /// set it, stays near it and the use has not run its time.
    /// </summary>
    private static GameObject pitonPreview;
    private static bool pitonWithPrimary;
    private static float pitonTick;

    private static void KeepPiton(Character carrier)
    {
        var items = carrier != null ? carrier.refs.items : null;
        // When no spike component is found, the count is refreshed first so one can be.
        if (items != null && items.currentClimbingSpikeComponent == null)
            items.UpdateClimbingSpikeCount(carrier.player.itemSlots);
        var spike = items != null ? items.currentClimbingSpikeComponent : null;
        var slot = items != null ? items.currentClimbingSpikeItemSlot : null;
        // The marker ends with no Carrier, no spike, no prefab, or no spikes left.
        if (carrier == null || items == null || spike == null ||
            slot?.prefab == null || carrier.data.climbingSpikeCount <= 0)
        {
            EndPiton();
            return;
        }

        var climbing = carrier.data.isClimbingAnything;
        if (!RiderView.TryGetRiderAim(out var origin, out var rotation))
        {
            EndPiton();
            return;
        }

        if (pitonPreview != null)
        {
            // The marker ends when its key comes up, the aim moves away from it, or the use's
            // time has run.
            var disable = climbing ? spike.climbingSpikePreviewDisableDistance
                : spike.climbingSpikePreviewDisableDistanceGrounded;
            // The marker follows only the key that started it.
            var key = pitonWithPrimary ? RiderIntent.Primary : RiderIntent.Secondary;
            pitonTick += Time.deltaTime;
            if (!key || Vector3.Distance(origin, pitonPreview.transform.position) > disable ||
                pitonTick >= slot.prefab.usingTimePrimary) EndPiton();
            return;
        }

        // The spot the marker stands on, cast from the Rider's own aim.
        var primary = items.climbingSpikeSelected && RiderIntent.Primary && !climbing;
        // Primary wins when both keys are down. Secondary also needs a spike selected or climbing.
        var secondary = !primary && RiderIntent.Secondary && (items.climbingSpikeSelected || climbing);
        if (!primary && !secondary) return;

        var distance = climbing ? spike.climbingSpikeStartDistance : spike.climbingSpikeStartDistanceGrounded;
        if (!Physics.Raycast(origin, rotation * Vector3.forward, out var hit, distance,
                HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap))) return;

        pitonWithPrimary = primary;
        // Counting starts at this frame. For example, usingTimePrimary 1 s at 0.016 s frames ends
        // after about 63 frames.
        pitonTick = Time.deltaTime;
        pitonPreview = Object.Instantiate(spike.climbingSpikePreviewPrefab);
        pitonPreview.transform.position = hit.point;
        // The marker faces into the surface it was cast against.
        pitonPreview.transform.rotation = Quaternion.LookRotation(-hit.normal, Vector3.up);
    }

    private static void EndPiton()
    {
        if (pitonPreview != null) Object.Destroy(pitonPreview);
        pitonPreview = null;
        pitonTick = 0f;
    }

    // ----------------------------------------------------------- rope anchor

    private static RopeAnchor anchorGhost;
    private static RaycastHit? anchorPlace;
    private static float anchorTime;

    /// <summary>
    /// While the Rider holds the use key with the Carrier's rope, a ghost anchor stands where
    /// the Rider's aim reaches. It turns solid once the spot is within the rope's reach of the
    /// Carrier, and ends when the key comes up, the spot lies too far from the rope, or the
    /// cast time has run; after that, the key must come up before a new ghost starts.
    /// </summary>
    private static void KeepRopeAnchor(Character carrier)
    {
        // Only a RopeTier on the Carrier's current item counts.
        var rope = carrier != null && carrier.data.currentItem != null
            ? carrier.data.currentItem.GetComponent<RopeTier>() : null;
        if (rope == null)
        {
            EndRopeAnchor();
            // Leaving the rope also drops the wait for the key to come up.
            anchorReleaseCheck = false;
            return;
        }

        // Waits for the key to come up after a finished cast.
        if (anchorReleaseCheck)
        {
            // Stays true while the key is held, so a held key never starts a new ghost.
            anchorReleaseCheck = RiderIntent.Primary;
            return;
        }

        // The ghost ends when the key comes up, or when its spot lies beyond the ghost's
        // distance from the rope.
        var stillInReach = anchorGhost == null || !anchorPlace.HasValue ||
                           Vector3.Distance(anchorPlace.Value.point, rope.transform.position) <=
                           rope.maxAnchorGhostDistance;
        if (!RiderIntent.Primary || !stillInReach)
        {
            EndRopeAnchor();
            return;
        }

        if (anchorGhost == null)
        {
            anchorGhost = Object.Instantiate(rope.anchorPreview).GetComponent<RopeAnchor>();
            // The ghost's own anchor point is hidden.
            anchorGhost.anchorPoint.gameObject.SetActive(false);
            // A new ghost starts unplaced, with its timer at zero.
            anchorPlace = null;
            anchorTime = 0f;
        }

        // Until placed, the spot is cast again every frame. Once placed, it stays fixed and the
        // cast timer runs.
        if (!anchorPlace.HasValue)
        {
            // The ghost stands on the spot the Rider's own aim reaches.
            if (!RiderView.TryGetRiderAim(out var origin, out var rotation)) return;
            var direction = rotation * Vector3.forward;
            // A miss leaves the ghost where it last stood.
            var hit = HelperFunctions.LineCheck(origin, origin + direction * rope.maxAnchorGhostDistance,
                HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
            if (hit.collider != null)
            {
                anchorGhost.Ghost = true;
                anchorGhost.transform.position = hit.point;
                // Forward lies along the surface, across the aim's right. Up is then set to the
                // surface normal.
                anchorGhost.transform.forward = Vector3.Cross(rotation * Vector3.right, hit.normal);
                anchorGhost.transform.up = hit.normal;
                // Reach is measured from the Carrier's centre with maxAnchorDistance, not the
                // ghost distance.
                var reaching = Vector3.Distance(hit.point, carrier.Center) < rope.maxAnchorDistance;
                if (reaching)
                {
                    anchorPlace = hit;
                    anchorGhost.Ghost = false;
                }
            }
        }
        else
        {
            anchorTime += Time.deltaTime;
            // For example, castTime 2 s at 0.016 s frames ends after about 125 frames.
            if (anchorTime >= rope.castTime)
            {
                EndRopeAnchor();
                anchorReleaseCheck = true;
            }
        }
    }

    private static bool anchorReleaseCheck;

    private static void EndRopeAnchor()
    {
        // DestroyImmediate removes the ghost at once, so a new one started in the same frame does
        // not overlap it.
        if (anchorGhost != null) Object.DestroyImmediate(anchorGhost.gameObject);
        anchorGhost = null;
        anchorPlace = null;
        anchorTime = 0f;
    }
}

/// <summary>
/// Keeps the piton marker and the rope anchor ghost each frame; both are drawn outside
/// anything patched.
/// </summary>
internal sealed class RiderPreviewsKeeper : MonoBehaviour
{
    private void Update()
    {
        // Errors are reported through Guard and not thrown out of Update.
        try { RiderPreviews.Keep(); }
        catch (System.Exception ex) { Guard.Report(nameof(RiderPreviews) + "." + nameof(RiderPreviews.Keep), ex); }
    }
}
