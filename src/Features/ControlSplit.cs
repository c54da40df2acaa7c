/*
 * When the local player is in a formed Pair, this splits one character's controls between two
 * clients. After each input sample, the Rider's client records its Use buttons and scroll and
 * clears its own movement and actions. It then sends snapshots of those actions and its look to
 * the Carrier alone as Photon event 185. The Carrier's client clears its own look, Use and scroll
 * and replays the received Rider actions in their place, while its movement stays local.
 * CurrentMode settles the role on every call, and Forget wipes the relayed state once the pairing
 * lapses. ControlSplitLink calls the sender each LateUpdate and hands every Photon event to this
 * and other features' receivers.
 */
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using BetterCoop.Core;
using BetterCoop.Net;
using UnityEngine;

namespace BetterCoop.Features;

// Control Split, Pair-scoped: split controls follow your Pair, not the room.
// The Rider sends look/use/scroll as events; the Carrier plays those plus local
// movement.
[HarmonyPatch]
[HarmonyWrapSafe]
internal static class ControlSplit
{
    private enum Mode { None, Carrier, Rider }

    /// <summary>
    /// The minimum gap, about 33 ms, between snapshots that carry no new edge. Every send, edge or
    /// not, restarts this gap through nextSend.
    /// </summary>
    private const float SendInterval = 1f / 30f;
    // Button edges ride their own cadence, off the high-rate look one, so a
    // Use is never parked behind up to 33 ms of throttling.
    private const float ButtonSendInterval = 1f / 60f;
    /// <summary>
    /// The unscaled time before which a snapshot carrying a new edge may not be sent. It is set to
    /// about 16.7 ms after the last edge send.
    /// </summary>
    private static float nextButtonSend;
    /// <summary>
    /// CaptureRiderActions folds every sample into these through After, and each snapshot carries
    /// them whole. Forget does not reset them, so a new link continues from the values they already
    /// hold.
    /// </summary>
    private static ButtonCounters primaryOut, secondaryOut, scrollForwardOut, scrollBackwardOut;
    /// <summary>
    /// A running sum of the Rider's scrollInput. The Carrier applies the difference between totals,
    /// so a lost unreliable snapshot loses no scroll. For example, if the snapshot with total 3 is
    /// dropped and the one with 5 arrives after 1 was applied, the Carrier still applies 4.
    /// </summary>
    private static float scrollTotalOut;
    /// <summary>
    /// This is pre-incremented on each send, so the first snapshot is 1, which is above
    /// lastSequenceIn's starting value.
    /// </summary>
    private static int sequenceOut;

    /// <summary>
    /// Carrier-side state that replays the Rider's actions. Forget resets all five.
    /// </summary>
    private static readonly RelayedButton PrimaryIn = new();
    private static readonly RelayedButton SecondaryIn = new();
    private static readonly LookFollower LookIn = new();
    private static readonly RelayedPresses ScrollForwardPresses = new();
    private static readonly RelayedPresses ScrollBackwardPresses = new();

    /// <summary>
    /// Null makes the next snapshot count as an edge, so it goes reliable.
    /// </summary>
    private static RiderActions? lastSent;
    private static float nextSend;
    private static bool scrollForwardHeld, scrollBackwardHeld;
    /// <summary>
    /// scrollTotalIn is the newest total received and scrollTotalApplied is the part already fed
    /// into input. Their difference becomes the next frame's scrollInput.
    /// </summary>
    private static float scrollTotalIn, scrollTotalApplied;
    private static bool receivedAny;
    /// <summary>
    /// Starting at int.MinValue lets the first snapshot of any link through the sequence check.
    /// </summary>
    private static int lastSequenceIn = int.MinValue;

    // The Rider's look is followed at most once per frame.
    private static int lookFrame = -1;

    internal static bool LocalCarrier(out Character? rider) => CurrentMode(out rider) == Mode.Carrier;

    // One authority for the split's mode. Pair-scoped; without a formed Pair
    // it falls back to None.
    private static Mode CurrentMode(out Character? partner)
    {
        var local = Character.localCharacter;
        partner = null;
        // Every path that returns None calls Forget, so losing the Pair, the partner, or dying
        // clears the relayed state.
        if (local == null || local.data.dead) { Forget(); return Mode.None; }
        var role = PairRoster.RoleOf(local);
        if (role == PairRole.None) { Forget(); return Mode.None; }
        // Without a living partner in the scene the split does not form.
        if (!PairRoster.TryGetPartner(local, out partner) || partner!.data.dead)
        {
            Forget();
            return Mode.None;
        }
        // This runs on every call. Enter returns early when nothing changed, so state is only
        // wiped when the link actually changes.
        Enter(PairRoster.ActorOf(partner), local, partner, role.ToString());
        return role == PairRole.Carrier ? Mode.Carrier : Mode.Rider;
    }

    private static Character? linkedLocal, linkedPartner;
    private static int partnerActor = -1;

    private static void Enter(int actor, Character? local, Character? partner, string label)
    {
        // A change in the partner's actor number, or a new object for either character, counts as
        // a new link and resets everything.
        if (actor == partnerActor && ReferenceEquals(local, linkedLocal) && ReferenceEquals(partner, linkedPartner))
            return;
        Forget();
        partnerActor = actor;
        linkedLocal = local;
        linkedPartner = partner;
        Plugin.Verbose($"Control Split active as {label} (partner {actor}).");
    }

    private static void Forget()
    {
        // -1 means nothing is linked, so the many Forget calls made while unpaired do nothing.
        if (partnerActor == -1) return;
        partnerActor = -1;
        linkedLocal = linkedPartner = null;
        lastSent = null;
        PrimaryIn.Reset();
        SecondaryIn.Reset();
        ScrollForwardPresses.Reset();
        ScrollBackwardPresses.Reset();
        LookIn.Reset();
        receivedAny = false;
        // This lets a new link accept sequence numbers lower than the ones seen from a previous
        // partner.
        lastSequenceIn = int.MinValue;
    }

    // ---- sampled input, split right after Sample() ----

    [HarmonyPostfix]
    [HarmonyPriority(HarmonyLib.Priority.First)]
    [HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.Sample))]
    private static void SplitSampledInput(CharacterInput __instance, bool playerMovementActive)
    {
        var local = Character.localCharacter;
        // The postfix only acts on the local character's own input object.
        if (local == null || !ReferenceEquals(local.input, __instance)) return;

        switch (CurrentMode(out _))
        {
            case Mode.Carrier:
                RiderIntent.Clear();
                PlayRiderActions(__instance, playerMovementActive);
                break;
            case Mode.Rider:
                RiderIntent.Capture(__instance);
                // While BackpackWheelSplit.HoldsRiderButtons is true, this frame's Use and scroll
                // are not added to the outgoing counters.
                if (!BackpackWheelSplit.HoldsRiderButtons()) CaptureRiderActions(__instance);
                RiderBinoculars.Zoom(__instance);
                // This must come after CaptureRiderActions, which has to read the real presses
                // before they are cleared here.
                DropCarrierActions(__instance);
                break;
        }
    }

    // Press-preserving, so a tap between 30 Hz frames is not sampled away.
    private static void CaptureRiderActions(CharacterInput input)
    {
        primaryOut = primaryOut.After(input.usePrimaryWasPressed, input.usePrimaryIsPressed, input.usePrimaryWasReleased);
        secondaryOut = secondaryOut.After(input.useSecondaryWasPressed, input.useSecondaryIsPressed, input.useSecondaryWasReleased);
        scrollForwardOut = scrollForwardOut.After(input.scrollForwardWasPressed, input.scrollForwardIsPressed, false);
        scrollBackwardOut = scrollBackwardOut.After(input.scrollBackwardWasPressed, input.scrollBackwardIsPressed, false);
        scrollTotalOut += input.scrollInput;
    }

    private static void DropCarrierActions(CharacterInput input)
    {
        // lookInput is left alone, so the Rider still turns its own view, and SendFromRider reads
        // that view back as Yaw and Pitch.
        input.movementInput = Vector2.zero;
        input.scrollInput = 0f;

        input.crouchIsPressed = input.crouchWasPressed = input.crouchToggleWasPressed = false;
        input.sprintIsPressed = input.sprintToggleIsPressed = input.sprintWasPressed = input.sprintToggleWasPressed = false;
        input.jumpWasPressed = input.jumpIsPressed = false;
        input.interactWasPressed = input.interactIsPressed = input.interactWasReleased = false;
        input.dropWasPressed = input.dropIsPressed = input.dropWasReleased = false;
        input.usePrimaryWasPressed = input.usePrimaryIsPressed = input.usePrimaryWasReleased = false;
        input.useSecondaryWasPressed = input.useSecondaryIsPressed = input.useSecondaryWasReleased = false;
        input.selectSlotForwardWasPressed = input.selectSlotBackwardWasPressed = false;
        input.unselectSlotWasPressed = input.selectBackpackWasPressed = false;
        input.scrollBackwardWasPressed = input.scrollForwardWasPressed = false;
        input.scrollBackwardIsPressed = input.scrollForwardIsPressed = false;
        input.emoteIsPressed = false;
    }

    private static void PlayRiderActions(CharacterInput input, bool active)
    {
        // The Carrier's own look, ping, Use and scroll are cleared every frame, even before any
        // snapshot arrives.
        input.lookInput = Vector2.zero;
        input.pingWasPressed = false;

        input.usePrimaryWasPressed = input.usePrimaryIsPressed = input.usePrimaryWasReleased = false;
        input.useSecondaryWasPressed = input.useSecondaryIsPressed = input.useSecondaryWasReleased = false;
        input.scrollBackwardWasPressed = input.scrollForwardWasPressed = false;
        input.scrollBackwardIsPressed = input.scrollForwardIsPressed = false;
        input.scrollInput = 0f;

        if (!receivedAny) return; // no Rider snapshot yet: leave the Rider's actions zero

        // Movement inactive: discard the Rider's actions entirely, not just
        // held state, so a buffered press never fires once it returns.
        if (!active)
        {
            PrimaryIn.Discard();
            SecondaryIn.Discard();
            ScrollForwardPresses.Discard();
            ScrollBackwardPresses.Discard();
            // Marking the scroll received so far as applied keeps scroll made during the inactive
            // time from landing once movement returns.
            scrollTotalApplied = scrollTotalIn;
            return;
        }

        // Each Step yields one frame's pressed, held and released state from the relayed button.
        ButtonFrame primary = PrimaryIn.Step();
        input.usePrimaryWasPressed = primary.WasPressed;
        input.usePrimaryIsPressed = primary.IsPressed;
        input.usePrimaryWasReleased = primary.WasReleased;

        ButtonFrame secondary = SecondaryIn.Step();
        input.useSecondaryWasPressed = secondary.WasPressed;
        input.useSecondaryIsPressed = secondary.IsPressed;
        input.useSecondaryWasReleased = secondary.WasReleased;

        // A Use edge snaps the next look to the Rider's aim.
        if (primary.WasPressed || primary.WasReleased || secondary.WasPressed || secondary.WasReleased) LookIn.SnapNext();

        input.scrollForwardWasPressed = ScrollForwardPresses.Step();
        input.scrollForwardIsPressed = scrollForwardHeld;
        input.scrollBackwardWasPressed = ScrollBackwardPresses.Step();
        input.scrollBackwardIsPressed = scrollBackwardHeld;
        // Example: with a received total of 12 and 10.5 applied, scrollInput is 1.5 this frame. It
        // is 0 on later frames until a new total arrives.
        input.scrollInput = scrollTotalIn - scrollTotalApplied;
        scrollTotalApplied = scrollTotalIn;
    }

    // ---- look ------------------------------------------------------------

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), nameof(Character.CalculateWorldMovementDir))]
    private static void FollowRiderLook(Character __instance)
    {
        // lookFrame keeps a second CalculateWorldMovementDir call in the same frame from stepping
        // the look again.
        if (!__instance.IsLocal || lookFrame == Time.frameCount) return;
        // Backpack Wheel open: leave look alone.
        if (GUIManager.instance != null && GUIManager.instance.backpackWheel.gameObject.activeSelf) return;
        if (CurrentMode(out _) != Mode.Carrier) return;
        lookFrame = Time.frameCount;

        var look = __instance.data.lookValues;
        // Step returns true when it changed the look values. Only then is pitch limited to ±85 and
        // the values written back.
        if (LookIn.Step(Time.deltaTime, ref look.x, ref look.y))
        {
            look.y = Mathf.Clamp(look.y, -85f, 85f);
            __instance.data.lookValues = look;
            // Because this is a prefix, the directions are rebuilt before the movement direction
            // is calculated from them.
            __instance.RecalculateLookDirections();
        }
    }

    // ---- wall climbs -----------------------------------------------------

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterClimbing), nameof(CharacterClimbing.TryToStartWallClimb))]
    private static void FollowRiderClimbInput(CharacterClimbing __instance)
    {
        // A sinceLastClimbStarted of exactly 0 marks a climb started by this call. Its toggle is
        // then taken from the Rider's published climb setting.
        if (__instance.sinceLastClimbStarted != 0f || !__instance.character.IsLocal) return;
        if (!LocalCarrier(out var rider)) return;
        if (rider!.photonView.Owner is { } owner)
            __instance.climbToggledOn = ModPresence.ClimbTogglesOf(owner);
    }

    // ---- rope spool scrolling -------------------------------------------

    private static RopeSpool? latchedSpool;
    private static float latchedScroll;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RopeSpool), nameof(RopeSpool.Update))]
    private static void HoldRiderScrollForSpool(RopeSpool __instance)
    {
        // The latch only applies to a spool the local Carrier holds and whose view it owns. Any
        // other case drops the latch.
        if (!LocalCarrier(out _) ||
            !ReferenceEquals(__instance.item.holderCharacter, Character.localCharacter) ||
            !__instance.photonView.IsMine)
        {
            latchedSpool = null;
            return;
        }

        // Hold the Rider's scroll on the spool through later Update passes
        // until FixedUpdate has consumed it.
        if (__instance.scroll != 0f || __instance.ropeTier.LookingToPlaceAnchor)
        {
            // While an anchor is being placed with zero scroll, the latch is cleared instead of
            // set.
            latchedSpool = __instance.scroll != 0f ? __instance : null;
            latchedScroll = __instance.scroll;
            return;
        }
        // A later Update has reset scroll to 0, so the latched Rider value is put back until
        // FixedUpdate runs.
        if (ReferenceEquals(latchedSpool, __instance)) __instance.scroll = latchedScroll;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(RopeSpool), nameof(RopeSpool.FixedUpdate))]
    private static void SpoolUsedScroll(RopeSpool __instance)
    {
        // Once FixedUpdate has run, the scroll counts as used.
        if (ReferenceEquals(latchedSpool, __instance)) latchedSpool = null;
    }

    // While the local Character is the Rider, it never runs DoSwitching.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.DoSwitching))]
    private static bool RiderDoesNotSwitch(CharacterItems __instance) =>
        !__instance.character.IsLocal || CurrentMode(out _) != Mode.Rider;

    // ---- Photon events ---------------------------------------------------

    internal static void SendFromRider()
    {
        if (CurrentMode(out var carrier) != Mode.Rider) return;

        // Yaw and Pitch are absolute look values, not deltas, so any single snapshot gives the
        // full aim.
        var look = Character.localCharacter.data.lookValues;
        var actions = new RiderActions
        {
            Yaw = look.x,
            Pitch = look.y,
            Primary = primaryOut,
            Secondary = secondaryOut,
            ScrollForward = scrollForwardOut,
            ScrollBackward = scrollBackwardOut,
            ScrollTotal = scrollTotalOut,
        };

        // A button edge never rides for free inside a periodic snapshot: the
        // first Use, Use-release, then a changed scroll value or press
        // flag sends at once. Held look alone remains on its 30 Hz cadence.
        bool buttonEdge = lastSent is null ||
            !lastSent.Primary.Equals(actions.Primary) ||
            !lastSent.Secondary.Equals(actions.Secondary) ||
            !lastSent.ScrollForward.Equals(actions.ScrollForward) ||
            !lastSent.ScrollBackward.Equals(actions.ScrollBackward) ||
            lastSent.ScrollTotal != actions.ScrollTotal;

        // A steady hold still rides on 30 Hz snapshots; only fresh edges wait
        // for ButtonSendInterval (60 Hz) instead of inheriting that cadence.
        if (!buttonEdge && Time.unscaledTime < nextSend) return;
        // A blocked edge is not lost. lastSent is unchanged, so the next call still sees it as an
        // edge and sends it once nextButtonSend has passed.
        if (buttonEdge && Time.unscaledTime < nextButtonSend) return;

        actions.Sequence = ++sequenceOut;
        lastSent = actions;
        nextSend = Time.unscaledTime + SendInterval;

        // Only the partner's actor receives the event.
        var target = new RaiseEventOptions { TargetActors = new[] { PairRoster.ActorOf(carrier!) } };
        // Code 185 must match the check in Receive.
        PhotonNetwork.RaiseEvent(185, actions.Encode(), target,
            buttonEdge ? SendOptions.SendReliable : SendOptions.SendUnreliable);
        if (buttonEdge)
        {
            nextButtonSend = Time.unscaledTime + ButtonSendInterval;
            // Flush a button edge now rather than on Photon's next send tick.
            PhotonNetwork.SendAllOutgoingCommands();
        }
    }

    internal static void Receive(EventData photonEvent)
    {
        // Events from anyone other than the current partner are ignored, and so is any event while
        // this client is not the Carrier.
        if (photonEvent.Code != 185 || CurrentMode(out var partner) != Mode.Carrier || photonEvent.Sender != PairRoster.ActorOf(partner!)) return;
        Accept(photonEvent.CustomData);
    }

    private static void Accept(object? payload)
    {
        // Undecodable payloads and sequences at or below the last one are dropped, which covers
        // both duplicates and reordered unreliable sends.
        if (!RiderActions.TryDecode(payload, out var actions) ||
            actions.Sequence <= lastSequenceIn) return;
        lastSequenceIn = actions.Sequence;

        PrimaryIn.Receive(actions.Primary);
        SecondaryIn.Receive(actions.Secondary);
        ScrollForwardPresses.Receive(actions.ScrollForward.Presses);
        ScrollBackwardPresses.Receive(actions.ScrollBackward.Presses);
        LookIn.Receive(actions.Yaw, actions.Pitch);

        if (!receivedAny)
        {
            // The first total is taken as already applied, so scroll the Rider built up before the
            // link is not replayed as one jump. For example, a total of 40 adds nothing.
            scrollTotalApplied = actions.ScrollTotal;
            receivedAny = true;
            Plugin.Verbose("First Rider snapshot received.");
        }
        // Held scroll flags are overwritten by each snapshot rather than accumulated.
        scrollForwardHeld = actions.ScrollForward.Down;
        scrollBackwardHeld = actions.ScrollBackward.Down;
        scrollTotalIn = actions.ScrollTotal;
    }
}

/// <summary>
/// This component drives the split each frame and fans out Photon events. Each call sits in its own
/// try block, so one failure is reported without stopping the rest.
/// </summary>
internal sealed class ControlSplitLink : MonoBehaviourPunCallbacks, IOnEventCallback
{
    // MonoBehaviourPunCallbacks already registers this as a callback target.
    // We deliberately do not also AddCallbackTarget, which would dispatch twice.
    private void LateUpdate()
    {
        // The three senders run in this order every LateUpdate.
        try { ControlSplit.SendFromRider(); }
        catch (System.Exception e) { Guard.Report("ControlSplit.SendFromRider", e); }
        try { UseFeedback.SendFromCarrier(); }
        catch (System.Exception e) { Guard.Report("UseFeedback.SendFromCarrier", e); }
        try { BackpackWheelSplit.Tick(); }
        catch (System.Exception e) { Guard.Report("BackpackWheelSplit.Tick", e); }
    }

    // A throw in one handler must not stop the others.
    public void OnEvent(EventData photonEvent)
    {
        // Each receiver gets every event and filters by its own code. ControlSplit.Receive ignores
        // anything but 185.
        try { ControlSplit.Receive(photonEvent); }
        catch (System.Exception e) { Guard.Report("ControlSplit.Receive", e); }
        try { UseFeedback.Receive(photonEvent); }
        catch (System.Exception e) { Guard.Report("UseFeedback.Receive", e); }
        try { SharedViewHud.ReceiveSlotUses(photonEvent); }
        catch (System.Exception e) { Guard.Report("SharedViewHud.ReceiveSlotUses", e); }
        try { SharedViewHud.Receive(photonEvent); }
        catch (System.Exception e) { Guard.Report("SharedViewHud.Receive", e); }
        try { SharedViewSounds.Receive(photonEvent); }
        catch (System.Exception e) { Guard.Report("SharedViewSounds.Receive", e); }
        try { BackpackWheelSplit.Receive(photonEvent); }
        catch (System.Exception e) { Guard.Report("BackpackWheelSplit.Receive", e); }
    }
}
