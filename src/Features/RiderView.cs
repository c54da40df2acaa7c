using System.Collections.Generic;
using BetterCoop.Core;
using BetterCoop.Net;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BetterCoop.Features;

// While the Rider is carried, they see from the Carrier's head: the camera, head-rays and the
// guidebook follow the Carrier's eyes. The Carrier's body, their back items and the Rider's own
// body are hidden from the Rider so they don't block the view.
//
// The first-person camera is noted before other patches run. If something later in the frame turns
// it to spectating, the noted camera is put back.
[HarmonyPatch]
[HarmonyWrapSafe]
internal static class RiderView
{
    // The camera sits half a body behind the point that's being followed.
    private const float CameraForwardOffset = -0.5f;

    // The Rider's own camera (NoteFirstPersonCamera below) and its field of view.
    private static Pose? firstPersonPose;
    /// <summary>
    /// Copied when the camera is noted and written back together with the pose.
    /// </summary>
    private static float firstPersonFov;
    /// <summary>
    /// True once a spectate override has been logged. It is cleared whenever the Rider is not in
    /// first person, so the next override is logged again.
    /// </summary>
    private static bool overrodeSpectate;

    /// <summary>
    /// Uses unscaled time, so the throttle runs at the same pace whatever the time scale is.
    /// </summary>
    private static float nextSweep;

    // For logging: how the camera came out (spectator / passed out / dead, how far from the Carrier's
    // head), changes only.
    private static string lastCameraState;

    // The local player's Carrier, if they are a Rider who is being carried by their partner.
    internal static bool TryGetCarrierOfLocalRider(out Character carrier)
    {
        // Succeeds only when the local player holds the Rider role, has a partner, and is actually
        // carried by that partner. Holding the role alone is not enough.
        carrier = null;
        Character rider = Character.localCharacter;
        if (rider == null || PairRoster.RoleOf(rider) != PairRole.Rider || !PairRoster.TryGetPartner(rider, out Character partner)
            || rider.data.carrier != partner)
        {
            return false;
        }
        carrier = partner;
        return true;
    }

    // Where the Rider is aiming from: the Carrier's eyes, in the Rider's look direction.
    internal static bool TryGetRiderAim(out Vector3 origin, out Quaternion rotation)
    {
        origin = default;
        rotation = default;
        if (!TryGetCarrierOfLocalRider(out Character carrier))
        {
            return false;
        }
        Vector3 look = Character.localCharacter.data.lookDirection;
        // A zero look vector can't give a rotation, so there is no aim until the Rider has looked
        // somewhere.
        if (look == Vector3.zero)
        {
            return false;
        }
        // The carrier is never the local character. The SeeFromCarrierHead postfix therefore
        // leaves this call alone and can't loop.
        origin = carrier.GetCameraPos(CameraForwardOffset);
        rotation = Quaternion.LookRotation(look);
        return true;
    }

    // Moves the main camera to the Rider's aim and returns where it was, for RestoreCamera.
    internal static Pose? AimCameraForRider()
    {
        if (MainCamera.instance == null || !TryGetRiderAim(out Vector3 origin, out Quaternion rotation))
        {
            return null;
        }
        Transform t = MainCamera.instance.transform;
        // The caller must pass this to RestoreCamera after its raycasts, or the camera stays at
        // the Carrier's eyes.
        Pose saved = new Pose(t.position, t.rotation);
        t.SetPositionAndRotation(origin, rotation);
        return saved;
    }

    internal static void RestoreCamera(Pose? saved)
    {
        // Null means AimCameraForRider moved nothing, so there is nothing to put back.
        if (saved is Pose pose && MainCamera.instance != null)
        {
            MainCamera.instance.transform.SetPositionAndRotation(pose.position, pose.rotation);
        }
    }

    private static bool RiderLooksFirstPerson(MainCameraMovement movement)
    {
        Character rider = Character.localCharacter;
        // Only these cases count as first person: alive, not fully passed out, no rocket or god
        // camera, no camera override, and actually carried.
        return rider != null && !rider.data.dead && !rider.data.fullyPassedOut && !movement.isRocketing && !movement.isGodCam
               && movement.cam != null && movement.cam.camOverride == null
               && TryGetCarrierOfLocalRider(out _);
    }

    // Notes the Rider's first-person camera as the game left it, before other patches run.
    [HarmonyPostfix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
    private static void NoteFirstPersonCamera(MainCameraMovement __instance)
    {
        // Cleared every frame, so KeepFirstPersonCamera only acts on a pose noted in this same
        // LateUpdate.
        firstPersonPose = null;
        // If the game itself is spectating, nothing is noted and that spectating is left alone.
        if (__instance.isSpectating || !RiderLooksFirstPerson(__instance))
        {
            overrodeSpectate = false;
            return;
        }

        Transform t = __instance.transform;
        firstPersonPose = new Pose(t.position, t.rotation);
        firstPersonFov = __instance.cam.cam.fieldOfView;
    }

    // If another patch turned the camera to spectating after NoteFirstPersonCamera, the noted
    // first-person camera is put back.
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)] // after whatever else is patching
    [HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
    private static void KeepFirstPersonCamera(MainCameraMovement __instance)
    {
        // Acts only when a pose was noted this frame and spectating, or a spectated character,
        // appeared afterwards.
        if (firstPersonPose is not Pose pose
            || (!__instance.isSpectating && MainCameraMovement.specCharacter == null))
        {
            return;
        }

        // The noted pose and field of view are written after StopSpectating, so they are what
        // remains this frame.
        __instance.StopSpectating();
        __instance.transform.SetPositionAndRotation(pose.position, pose.rotation);
        __instance.cam.cam.fieldOfView = firstPersonFov;

        // Logs once per stretch of overrides rather than every frame.
        if (!overrodeSpectate)
        {
            overrodeSpectate = true;
            Plugin.Verbose("Another patch turned the Rider's camera to spectating; kept the Carrier's eyes.");
        }
    }

    private static bool Spectating => MainCameraMovement.Instance != null && MainCameraMovement.IsSpectating;

    // GetCameraPos check for each head-ray
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), nameof(Character.GetCameraPos))]
    private static void SeeFromCarrierHead(Character __instance, float forwardOffset, ref Vector3 __result)
    {
        // The IsLocal check limits the redirect to the Rider's own rays. Other characters' camera
        // positions are untouched.
        if (__instance.IsLocal && TryGetCarrierOfLocalRider(out Character carrier))
        {
            __result = carrier.GetCameraPos(forwardOffset);
        }
    }

    // The Rider sees from inside the Carrier's body, so the Carrier's body is hidden from them while
    // they are carried.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(HideTheBody), "Update")]
    private static bool GhostCarrierForRider(HideTheBody __instance)
    {
        Character body = __instance.character;
        // Returning true lets the game's Update run for every body except the Carrier seen by a
        // carried Rider.
        if (body == null || !TryGetCarrierOfLocalRider(out Character carrier) || body != carrier)
        {
            return true;
        }

        // Toggled only while showing, so a hidden body isn't toggled again each frame.
        if (__instance.isShowing)
        {
            __instance.Toggle(show: false);
        }
        // Skips the game's Update for the Carrier's body while the Rider is carried.
        return false;
    }

    // The items on the Carrier's back would sit in the Rider's view, so they are hidden while the
    // Rider is carried.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterBackpackHandler), "LateUpdate")]
    private static void HideCarrierBackItem(CharacterBackpackHandler __instance)
    {
        // While spectating, the back items are left as the game sets them.
        if (Spectating || !TryGetCarrierOfLocalRider(out Character carrier) || __instance.character != carrier)
        {
            return;
        }

        __instance.backpackVisuals.SetViewActive(false);
        __instance.fannypackVisuals.SetViewActive(false);
        __instance.jetpackVisuals.SetViewActive(false);
        __instance.rocketpackVisuals.SetViewActive(false);
    }

    // A guidebook the Rider reads in the Carrier's hands has to follow their eyes too, or it floats
    // in the middle of the view.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Guidebook), "LateUpdate")]
    private static void HoldGuidebookForRider(Guidebook __instance)
    {
        // Acts only on an open book whose holder is the Carrier.
        if (!__instance.isOpen || !TryGetCarrierOfLocalRider(out Character carrier) || __instance.holderCharacter != carrier)
        {
            return;
        }

        Transform eyes = MainCamera.instance.cam.transform;
        // The book eases toward the reading point. At 60 fps the factor is about 10/60 ≈ 0.17, so
        // it covers about a sixth of the remaining gap each frame.
        __instance.bookTransform.position = Vector3.Lerp(
            __instance.bookTransform.position, eyes.position + eyes.forward * __instance.readingDistance, Time.deltaTime * 10f);
        __instance.bookTransform.forward = eyes.forward;
    }

    // Called every frame. Throttled, because this walks every renderer on both bodies.
    internal static void Keep()
    {
        if (Time.unscaledTime < nextSweep)
        {
            return;
        }
        // 0.25 s between sweeps gives at most four sweeps per second.
        nextSweep = Time.unscaledTime + 0.25f;
        WatchRiderCamera();

        // Wanted is rebuilt from scratch. When not carried or when spectating it stays empty, and
        // the pass below turns every hidden renderer back on.
        Wanted.Clear();
        if (!Spectating && TryGetCarrierOfLocalRider(out Character carrier))
        {
            CollectRiderBody(Character.localCharacter, Wanted);
            CollectPockets(carrier, Wanted);
        }

        // Give back what is no longer needed, then take what is - two passes so a renderer that
        // stays hidden isn't turned on and off again.
        foreach (Renderer r in Hidden)
        {
            // Renderers destroyed since the last sweep compare equal to null and are skipped.
            if (r != null && !Wanted.Contains(r))
            {
                r.forceRenderingOff = false;
            }
        }
        // After this pass Hidden is exactly Wanted. Only renderers in Hidden are ever turned back
        // on.
        Hidden.Clear();
        foreach (Renderer r in Wanted)
        {
            r.forceRenderingOff = true;
            Hidden.Add(r);
        }
    }

    // Logs how the Rider's camera came out whenever that changes.
    private static void WatchRiderCamera()
    {
        Character rider = Character.localCharacter;
        if (rider == null || PairRoster.RoleOf(rider) != PairRole.Rider || !PairRoster.TryGetPartner(rider, out Character carrier)
            || MainCamera.instance == null)
        {
            lastCameraState = null;
            return;
        }

        MainCameraMovement movement = MainCameraMovement.Instance;
        // Distance from the Carrier's eyes. Over 1 m is reported as cameraOffHead.
        float offset = Vector3.Distance(MainCamera.instance.transform.position, carrier.GetCameraPos(CameraForwardOffset));
        Character spectated = MainCameraMovement.specCharacter;
        string state =
            $"spectating={Spectating} ({(spectated != null ? spectated.characterName : "nobody")}), "
            + $"carried={rider.data.carrier == carrier}, passedOut={rider.data.passedOut}, fullyPassedOut={rider.data.fullyPassedOut}, "
            + $"dead={rider.data.dead}, rocketing={movement != null && movement.isRocketing}, "
            + $"ragdollControl={(rider.data.currentRagdollControll >= 0.95f ? "full" : "low")}, "
            + $"cameraOffHead={offset > 1f}";
        // The whole state is compared as one string, so any changed field logs a line and repeats
        // log nothing.
        if (state == lastCameraState)
        {
            return;
        }
        lastCameraState = state;
        Plugin.Verbose($"Rider camera: {state} (camera {offset:0.0} m from the Carrier's eyes).");
    }

    private static void CollectRiderBody(Character rider, HashSet<Renderer> into)
    {
        HideTheBody owner = rider.refs.hideTheBody;
        // Inactive renderers are collected too, so they stay off if they become active between
        // sweeps.
        foreach (Renderer r in rider.GetComponentsInChildren<Renderer>(true))
        {
            Transform rt = r.transform;
            // Renderers under the shadowCaster or shadowCasterHat objects are left out of the
            // hidden set.
            bool underShadowCaster = (owner != null && owner.shadowCaster != null && rt.IsChildOf(owner.shadowCaster.transform))
                                       || (owner != null && owner.shadowCasterHat != null && rt.IsChildOf(owner.shadowCasterHat.transform));
            if (!underShadowCaster)
            {
                into.Add(r);
            }
        }
    }

    // The items shown on the Carrier's back, from every kind of back visuals they have.
    private static void CollectPockets(Character carrier, HashSet<Renderer> into)
    {
        CharacterBackpackHandler pockets = carrier.refs.backpackHandler;
        if (pockets == null)
        {
            return;
        }
        // Each kind of back visuals is gathered, and missing ones are skipped.
        BackpackOnBackVisuals[] views = { pockets.backpackVisuals, pockets.fannypackVisuals, pockets.jetpackVisuals, pockets.rocketpackVisuals };
        foreach (BackpackOnBackVisuals view in views)
        {
            if (view == null)
            {
                continue;
            }
            foreach (Item item in view.spawnedVisualItems.Values)
            {
                if (item != null)
                {
                    into.UnionWith(item.GetComponentsInChildren<Renderer>(true));
                }
            }
        }
    }

    // ---- Seeing and touching, from the Carrier's body -----------------------------------------

    // While the local player carries or is carried by their partner, the partner's colliders are
    // added to the local collider list for the duration of the interaction raycasts, and removed
    // again afterwards.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Interaction), nameof(Interaction.DoInteractableRaycasts))]
    private static void IgnorePartnerColliders(out int __state)
    {
        // A state of 0 tells the finalizer nothing was added.
        __state = 0;
        Character body = Character.localCharacter;
        if (body == null || !PairRoster.TryGetPartner(body, out Character partner)
            || (body.data.carrier != partner && body.data.carriedPlayer != partner))
        {
            return;
        }

        List<Collider> own = body.refs.ragdoll.colliderList;
        List<Collider> other = partner.refs.ragdoll.colliderList;
        // The partner's colliders are appended at the end. The finalizer removes exactly that many
        // from the end, so the list must not be reordered during the raycasts.
        own.AddRange(other);
        __state = other.Count;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Interaction), nameof(Interaction.DoInteractableRaycasts))]
    private static void RestoreOwnColliders(int __state)
    {
        if (__state > 0)
        {
            List<Collider> own = Character.localCharacter.refs.ragdoll.colliderList;
            // For example, 20 own colliders plus 18 of the partner's make 38, and RemoveRange(20,
            // 18) leaves the original 20. As a finalizer this runs even if the raycasts throw.
            own.RemoveRange(own.Count - __state, __state);
        }
    }

    private static readonly HashSet<Renderer> Hidden = new();
    private static readonly HashSet<Renderer> Wanted = new();
}
