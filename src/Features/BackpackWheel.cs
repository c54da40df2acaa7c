using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BetterCoop.Core;
using BetterCoop.Net;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Zorro.Core;
using static System.FormattableString;

namespace BetterCoop.Features;

// Splits the backpack wheel between the Carrier, whose machine holds the backpack, and the
// paired Rider. The Carrier's wheel is mirrored to the Rider, and whichever of the two picks
// sends its hover and its pick to the other.
[HarmonyPatch]
[HarmonyWrapSafe]
internal static class BackpackWheelSplit
{
    /// <summary>
    /// Index into hotbarActions, and the key passed to HotbarKeyWasPressed.
    /// </summary>
    private const byte BackSlot = 3;

    /// <summary>
    /// Must stay below 200, the range PUN reserves for its own events.
    /// </summary>
    private const byte WheelEventCode = 190;

    // Press-versus-hold state machine for the back-slot key.
    private static readonly BackSlotHold Hold = new();

    // Frame already tracked: both the Sample postfix and HotbarKeyWasPressed track the key.
    private static int trackedFrame = -1;

    // Frame whose short press is swallowed in favour of opening the own backpack.
    private static int tapFrame = -1;

    // The Carrier's wheel while it is open and shared with the Rider.
    private static CarrierWheel held;
    private static int lastSession;

    // True while a Rider's pick is chosen on the Carrier's wheel.
    private static bool carrierPicking;

    // The Carrier whose wheel is shown on this machine, and whether the Rider picks on it.
    private static Character shownFor;
    private static bool shownRiderPicks;
    private static bool showing;

    // Session id of the wheel showing a Rider's backpack, and the actor running it.
    private static int shownSession = -1;
    private static int shownFromActor = -1;

    // Last (kind, slice, slot) key sent while hovering. Only changes are sent.
    private static int lastHoverSent = int.MinValue;

    // Hovers are paced at 30 Hz.
    private const float HoverInterval = 1f / 30f;
    private static float nextHoverSend;

    // Paces the Open signals the Rider acts on.
    private static readonly RateGate OpenGate = new(3, 2);

    // A transpiled method whose original instructions do not match the expectation disables
    // this feature rather than the plugin.
    private static bool folded;

    // The Character whose backpack is shown: the carrier's on their own wheel and the
    // observed carrier's on the Rider's. Both patch groups read it as the wheel's subject.
    internal static Character WheelCharacter() =>
        shownFor != null ? shownFor : Character.localCharacter;

    // True while the wheel on this machine is only watched: the other machine makes the pick.
    private static bool LocalWatches => (showing && !shownRiderPicks) || (held != null && held.RiderPicks);

    // True while the Rider's own wheel is the one shown and the Rider picks for the Carrier.
    private static bool LocalPicksForCarrier => showing && shownRiderPicks;

    // Tracks a press or hold of the back-slot key for the local Character.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.Sample))]
    private static void TrackBackSlotKey(CharacterInput __instance)
    {
        TrackBackSlot(__instance);
    }

    // Hides the back-slot key from the game while a hold is being tracked, and reports a
    // short tap as a press on the frame it ends.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.HotbarKeyWasPressed))]
    private static void DeferBackSlotKey(CharacterInput __instance, int key, ref bool __result)
    {
        if (key != BackSlot)
        {
            return;
        }
        TrackBackSlot(__instance);
        // While a hold is tracked the game never sees the press, so it cannot select the slot
        // early.
        if (Hold.Tracking)
        {
            __result = false;
            return;
        }
        // A tap is reported once, on the frame it ended. tapFrame is reset, so a later call on
        // that frame reports no press.
        if (tapFrame == Time.frameCount)
        {
            tapFrame = -1;
            __result = true;
        }
    }

    private static void TrackBackSlot(CharacterInput input)
    {
        var local = Character.localCharacter;
        // Both postfixes call this. The frame check steps the hold once per frame, and only for
        // the local Character's input.
        if (local == null || local.input != input || trackedFrame == Time.frameCount)
        {
            return;
        }
        trackedFrame = Time.frameCount;
        // Only the Carrier opens a backpack from this key.
        if (!ControlSplit.LocalCarrier(out _))
        {
            // Losing the Carrier role mid-hold leaves no half-tracked hold.
            Hold.Reset();
            return;
        }
        var action = CharacterInput.hotbarActions[BackSlot];
        if (!Hold.Tracking)
        {
            // A hold begins only when the press would open the own backpack, so every other press
            // reaches the game untouched.
            if (!input.itemSwitchBlocked && action.WasPressedThisFrame()
                && CanOpenOwnBackpack(local, out _, out _))
            {
                Hold.Begin(Time.unscaledTime);
            }
            return;
        }
        switch (Hold.Step(action.IsPressed(), Time.unscaledTime))
        {
            case BackSlotHold.Outcome.Tap:
                // Reported as a press by HotbarKeyWasPressed on this frame.
                tapFrame = Time.frameCount;
                break;
            case BackSlotHold.Outcome.Open:
                OpenOwnBackpack(local);
                break;
        }
    }

    // The wheel the game itself would open on this press: nothing is folded away, the
    // Character can act, and the back slot holds a backpack.
    private static bool CanOpenOwnBackpack(Character local, out int slotCount, out BackpackSlot.BackpackType type)
    {
        slotCount = 0;
        type = default;
        if (folded || !local.data.fullyConscious || local.data.isClimbingAnything || !local.CanDoInput())
        {
            return false;
        }
        // With the back slot already selected no hold begins, and the press goes to the game.
        if (local.refs.items.currentSelectedSlot.IsSome && local.refs.items.currentSelectedSlot.Value == BackSlot)
        {
            return false;
        }
        if (local.player.backpackSlot.IsEmpty() || local.player.backpackSlot.prefab is not Backpack worn
            || worn.backpackType == BackpackSlot.BackpackType.Random)
        {
            return false;
        }
        slotCount = worn.slotCount;
        type = worn.backpackType;
        return true;
    }

    private static void OpenOwnBackpack(Character local)
    {
        if (!CanOpenOwnBackpack(local, out var slotCount, out var type))
        {
            return;
        }
        GUIManager.instance.OpenBackpackWheel(BackpackReference.GetFromEquippedBackpack(local), slotCount, type);
        // OpenBackpackWheel may not open a wheel.
        if (GUIManager.instance.backpackWheel.gameObject.activeSelf)
        {
            localWheelOnBackSlot = true;
            Plugin.Verbose("Opened the Carrier's own backpack from the back-slot key.");
        }
    }

    // True while the own wheel the back-slot key opened is showing: the wheel then stays
    // open while that key is held instead of the interact key.
    private static bool localWheelOnBackSlot;

    private static bool WheelHeld(CharacterInput input)
    {
        // A shown wheel counts as held whatever the keys. It closes only through a Close signal, a
        // pick, or Tick.
        return showing || (localWheelOnBackSlot ? input.HotbarKeyIsPressed(BackSlot) : input.interactIsPressed);
    }

    // Replaces the wheel's read of the interact key: a shown wheel stays held, and the own
    // wheel opened from the back slot waits on that key.
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(BackpackWheel), nameof(BackpackWheel.Update))]
    private static IEnumerable<CodeInstruction> AskWhichKeyHolds(IEnumerable<CodeInstruction> instructions)
    {
        var interact = AccessTools.Field(typeof(CharacterInput), nameof(CharacterInput.interactIsPressed));
        var keyHeld = AccessTools.Method(typeof(BackpackWheelSplit), nameof(WheelHeld));
        var instructionList = instructions.ToList();
        // Exactly one read is expected. With none or several, the replacement would be ambiguous.
        if (instructionList.Count(instruction => instruction.LoadsField(interact)) != 1)
        {
            var detail = Invariant($"BackpackWheel.Update reads interact {instructionList.Count(instruction => instruction.LoadsField(interact))} times; expected once.");
            // Harmony runs this transpiler again when another patch on Update is applied. During
            // the plugin's own patching a mismatch throws; after that it folds the feature and
            // leaves Update as it was.
            if (!Plugin.Patched)
            {
                throw new InvalidOperationException(detail);
            }
            if (!folded)
            {
                folded = true;
                Plugin.Log.LogWarning(Invariant($"Another mod changed the backpack wheel ({detail}). The wheel now works as in the unmodded game, for the Carrier only."));
            }
            // Returning the instructions unchanged keeps the game's own interact read.
            return instructionList;
        }
        // The static WheelHeld takes the CharacterInput that ldfld would have consumed and leaves
        // a bool in its place, so the stack stays the same. Labels and exception blocks move with
        // it, so jumps into the read still land.
        return instructionList.Select(instruction => instruction.LoadsField(interact)
            ? new CodeInstruction(OpCodes.Call, keyHeld).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction)
            : instruction);
    }

    // Notes whether a wheel or a blocking window was already up before OpenBackpackWheel ran.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.OpenBackpackWheel))]
    private static void NoteWheelBlocked(GUIManager __instance, out bool __state)
    {
        // The postfix shares the wheel only when this is false, since a call made while a wheel or
        // blocking window was up opened nothing new.
        __state = __instance.wheelActive || __instance.windowBlockingInput;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.OpenBackpackWheel))]
    private static void ShareWheelWithRider(GUIManager __instance, BackpackReference backpackReference, int slotCount,
                                            BackpackSlot.BackpackType backpackType, bool __state)
    {
        // At most one wheel per pair, and only a wheel that actually opened on the Carrier
        // is shared.
        if (__state || folded || showing || held != null || !__instance.backpackWheel.gameObject.activeSelf
            || !backpackReference.exists || !ControlSplit.LocalCarrier(out var rider))
        {
            return;
        }
        // Session ids start at 1 and only grow, so the -1 in shownSession never matches one.
        held = new CarrierWheel(++lastSession, slotCount, RunRules.RiderPicksFromBackpack,
            PairRoster.ActorOf(rider));
        // Resets the last hover, so the first hover of this wheel is always sent.
        lastHoverSent = int.MinValue;
        Plugin.Verbose(Invariant($"Backpack wheel #{held.Session} open; {(held.RiderPicks ? "the Rider" : "the Carrier")} picks."));
        // Equipped tells the Rider whether the view id names a Character or an Item.
        Send(held.RiderActor, WheelSignal.Open(held.Session, backpackReference.type == BackpackReference.BackpackType.Equipped,
            held.RiderPicks, backpackReference.view.ViewID, slotCount, (byte)backpackType));
    }

    // A Rider's pick, played on the Carrier's wheel: the named slice is hovered and chosen.
    private static void CarrierPick(WheelSignal pick)
    {
        var wheel = GUIManager.instance.backpackWheel;
        if (held == null || !held.RiderPicks || pick.Session != held.Session || !wheel.gameObject.activeSelf)
        {
            return;
        }
        if (wheel.backpack.exists && SlotExists(wheel, held, pick))
        {
            // Cleared first, so chosenSlice.IsSome afterwards means Hover accepted this slice and
            // not an earlier one.
            wheel.chosenSlice = Optionable<BackpackWheelSlice.SliceData>.None;
            wheel.Hover(new BackpackWheelSlice.SliceData
            {
                isBackpackWear = pick.Slice == WheelSlice.Wear,
                isStashSlice = pick.Slice == WheelSlice.Stash,
                isJetpackFuelSlice = pick.Slice == WheelSlice.Fuel,
                backpackReference = wheel.backpack,
                slotID = pick.Slice == WheelSlice.Wear ? (byte)0xFF : pick.SlotId,
            });
            if (wheel.chosenSlice.IsSome)
            {
                Plugin.Verbose(Invariant($"Rider picked {pick.Slice} {pick.SlotId} from backpack wheel #{pick.Session}."));
                // Lets Choose past ChooseOnlyForPicker while the Rider picks. The finally clears
                // the flag even if Choose throws.
                carrierPicking = true;
                try { wheel.Choose(); }
                finally { carrierPicking = false; }
            }
        }
        // Closes after any pick, valid or not, and EndWheel then sends Close to the Rider.
        GUIManager.instance.CloseBackpackWheel();
    }

    // A pick's slot index must lie within the wheel and the backpack's data; the other
    // slices name no slot.
    private static bool SlotExists(BackpackWheel wheel, CarrierWheel wheelState, WheelSignal pick)
    {
        // SlotId must be below both counts. For example, with 4 wheel slots and 6 data slots, only
        // ids 0 to 3 pass.
        return pick.Slice != WheelSlice.Slot
            || (pick.SlotId < wheelState.SlotCount && pick.SlotId < wheel.backpack.GetData().itemSlots.Length);
    }

    // Choose runs only on the machine that picks; while the Rider picks, the Carrier's wheel
    // chooses only through CarrierPick.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BackpackWheel), nameof(BackpackWheel.Choose))]
    private static bool ChooseOnlyForPicker()
    {
        // A shown wheel never chooses on this machine, because the Rider's choice travels as a
        // Pick.
        return carrierPicking || (!showing && (held == null || !held.RiderPicks));
    }

    private static void RiderOpen(WheelSignal open, Character carrier, int fromActor)
    {
        // Any earlier shown wheel is closed first, and EndWheel forgets its state before the new
        // state is set.
        CloseShown();
        var view = PhotonView.Find(open.ViewId);
        if (folded || view == null)
        {
            return;
        }
        BackpackReference backpackReference;
        if (open.Equipped)
        {
            if (!view.TryGetComponent(out Character owner))
            {
                return;
            }
            backpackReference = BackpackReference.GetFromEquippedBackpack(owner);
        }
        else
        {
            if (!view.TryGetComponent(out Item item))
            {
                return;
            }
            backpackReference = BackpackReference.GetFromBackpackItem(item);
        }
        // Set before OpenBackpackWheel, because the patched wheel methods read WheelCharacter
        // during the open. Showing also makes ShareWheelWithRider return at once, so the Rider's
        // wheel is never shared back.
        shownFor = carrier;
        shownSession = open.Session;
        shownFromActor = fromActor;
        shownRiderPicks = open.RiderPicks;
        showing = true;
        lastHoverSent = int.MinValue;
        GUIManager.instance.OpenBackpackWheel(backpackReference, open.SlotCount, (BackpackSlot.BackpackType)open.BackpackType);
        // OpenBackpackWheel may not open a wheel.
        if (!GUIManager.instance.backpackWheel.gameObject.activeSelf)
        {
            // Nothing opened, so there is nothing to close and only the state is cleared.
            ForgetShown();
        }
    }

    // Closing through the game ends the watching in EndWheel.
    private static void CloseShown()
    {
        if (showing)
        {
            GUIManager.instance.CloseBackpackWheel();
        }
    }

    private static void ForgetShown()
    {
        showing = false;
        shownFor = null;
        shownSession = -1;
        shownFromActor = -1;
        shownRiderPicks = false;
    }

    // Any close of the wheel ends the watching, and a Carrier's shared wheel tells the Rider
    // that it closed.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.CloseBackpackWheel))]
    private static void EndWheel()
    {
        localWheelOnBackSlot = false;
        ForgetShown();
        if (held == null)
        {
            return;
        }
        var session = held.Session;
        var riderActor = held.RiderActor;
        // held is cleared before sending, so a repeated close sends no second Close.
        held = null;
        Plugin.Verbose(Invariant($"Backpack wheel #{session} closed."));
        Send(riderActor, WheelSignal.Close(session));
    }

    // The Rider's click on a hovered slice of the Carrier's wheel: the wheel closes here and
    // the pick is sent to the Carrier at once.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(BackpackWheel), nameof(BackpackWheel.Update))]
    private static void PickForCarrier(BackpackWheel __instance)
    {
        if (!LocalPicksForCarrier || !__instance.gameObject.activeSelf || !__instance.chosenSlice.IsSome
            || CharacterInput.action_usePrimary == null || !CharacterInput.action_usePrimary.WasPressedThisFrame())
        {
            return;
        }
        var data = __instance.chosenSlice.Value;
        var slice = SliceOf(data);
        var pick = WheelSignal.Pick(shownSession, slice, slice == WheelSlice.Wear ? (byte)0 : data.slotID);
        // Keeps the click that picked from reaching the Rider's character until the button is let
        // go; see HoldsRiderButtons.
        swallowPrimary = true;
        // Copied first, because CloseShown runs EndWheel, whose ForgetShown resets shownFromActor
        // to -1.
        var carrierActor = shownFromActor;
        CloseShown();
        Send(carrierActor, pick);
        // Flushes the queue, so the pick leaves now rather than with the next scheduled send.
        PhotonNetwork.SendAllOutgoingCommands();
    }

    // True while the Rider's buttons belong to the wheel: while it shows, and after a pick
    // until the primary button is let go.
    internal static bool HoldsRiderButtons()
    {
        if (showing)
        {
            return true;
        }
        if (swallowPrimary && CharacterInput.action_usePrimary != null && CharacterInput.action_usePrimary.IsPressed())
        {
            return true;
        }
        // Cleared once the button is up, so one release ends the swallowing.
        swallowPrimary = false;
        return false;
    }

    // Set by a pick until the primary button is released.
    private static bool swallowPrimary;

    // A watching wheel shows the other machine's hover, not the local pointer's.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BackpackWheelSlice), nameof(BackpackWheelSlice.OnPointerEnter))]
    private static bool WatcherDoesNotHover()
    {
        return !LocalWatches;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BackpackWheelSlice), nameof(BackpackWheelSlice.OnPointerExit))]
    private static bool WatcherDoesNotDehover()
    {
        return !LocalWatches;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BackpackWheel), nameof(BackpackWheel.TestSelectSliceGamepad))]
    private static bool WatcherDoesNotSteer()
    {
        return !LocalWatches;
    }

    private static WheelSlice SliceOf(BackpackWheelSlice.SliceData data)
    {
        if (data.isBackpackWear)
        {
            return WheelSlice.Wear;
        }
        if (data.isStashSlice)
        {
            return WheelSlice.Stash;
        }
        return data.isJetpackFuelSlice ? WheelSlice.Fuel : WheelSlice.Slot;
    }

    // Mirrors the hover while it stands (and ends it when it stops) to whoever watches.
    private static void SendHover()
    {
        var wheel = GUIManager.instance.backpackWheel;
        int watcher;
        int session;
        if (showing && shownRiderPicks)
        {
            watcher = shownFromActor;
            session = shownSession;
        }
        else if (held != null && !held.RiderPicks)
        {
            watcher = held.RiderActor;
            session = held.Session;
        }
        else
        {
            return;
        }
        if (!wheel.gameObject.activeSelf)
        {
            return;
        }
        var hovering = wheel.chosenSlice.IsSome;
        var slice = hovering ? SliceOf(wheel.chosenSlice.Value) : WheelSlice.Slot;
        var slotId = hovering && slice == WheelSlice.Slot ? wheel.chosenSlice.Value.slotID : (byte)0;
        // A null slice stands for no hover, so losing the hover also counts as a change and is
        // sent.
        var key = WheelSignal.HoverKey(hovering ? slice : null, slotId);
        // A change that comes within 1/30 s of the last send is not lost. lastHoverSent keeps the
        // old key, so a later Tick sends the change. At most 30 hovers leave per second.
        if (key == lastHoverSent || Time.unscaledTime < nextHoverSend)
        {
            return;
        }
        lastHoverSent = key;
        nextHoverSend = Time.unscaledTime + HoverInterval;
        Send(watcher, hovering ? WheelSignal.Hover(session, slice, slotId) : WheelSignal.NoHover(session));
    }

    // The picking machine's hover, shown on the watching wheel: the named slice is selected
    // and hovered, or the hover is cleared.
    private static void ShowHover(WheelSignal hover)
    {
        var wheel = GUIManager.instance.backpackWheel;
        if (!wheel.gameObject.activeSelf)
        {
            return;
        }
        // The jetpack slice is searched along with the wheel's slices.
        var target = hover.HasSlice
            ? wheel.slices.Append(wheel.jetpackSlice).FirstOrDefault(slice => Matches(slice, hover))
            : null;
        // Cleared before the new hover, so a stale choice and its text never outlast a cleared or
        // unmatched hover.
        wheel.chosenSlice = Optionable<BackpackWheelSlice.SliceData>.None;
        wheel.chosenItemText.text = "";
        var events = EventSystem.current;
        if (target == null)
        {
            if (events != null)
            {
                events.SetSelectedGameObject(null);
            }
            return;
        }
        if (events != null)
        {
            events.SetSelectedGameObject(target.button.gameObject);
        }
        target.Hover();
    }

    // Whether a slice is the one a hover signal names; an inactive slice never matches.
    private static bool Matches(BackpackWheelSlice slice, WheelSignal hover)
    {
        if (slice == null || !slice.gameObject.activeSelf)
        {
            return false;
        }
        switch (hover.Slice)
        {
            case WheelSlice.Wear:
                // Wear is a wear slice that is neither stash nor fuel. A plain slot is none of the
                // three and must carry the named slot.
                return slice.isBackpackWear && !slice.stashSlice && !slice.jetpackFuelSlice;
            case WheelSlice.Stash:
                return slice.stashSlice;
            case WheelSlice.Fuel:
                return slice.jetpackFuelSlice;
            default:
                return !slice.stashSlice && !slice.jetpackFuelSlice && !slice.isBackpackWear
                       && slice.backpackSlot == hover.SlotId;
        }
    }

    // Closes a Carrier's wheel that lost its pairing and a shown wheel whose Carrier is no
    // longer observed, then sends the hover.
    internal static void Tick()
    {
        if (GUIManager.instance == null)
        {
            return;
        }
        if (held != null)
        {
            // The Carrier's wheel closes if the local Character is gone, it is no longer a
            // Carrier, its Rider changed, or the wheel is no longer active.
            if (Character.localCharacter == null || !ControlSplit.LocalCarrier(out var carrier)
                || PairRoster.ActorOf(carrier) != held.RiderActor || !GUIManager.instance.backpackWheel.gameObject.activeSelf)
            {
                GUIManager.instance.CloseBackpackWheel();
                return;
            }
        }
        if (showing)
        {
            var observed = RiderHud.ObservedCarrier();
            // Observing another Carrier, or none, ends the shown wheel.
            if (observed == null || observed != shownFor)
            {
                CloseShown();
                return;
            }
        }
        SendHover();
    }

    private static void Send(int actor, WheelSignal signal)
    {
        PhotonNetwork.RaiseEvent(WheelEventCode, signal.Encode(),
            new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
    }

    // Signals from the paired Rider drive the Carrier's wheel; signals from the observed
    // Carrier drive the wheel shown on the Rider's machine.
    internal static void Receive(EventData photonEvent)
    {
        if (photonEvent.Code != WheelEventCode || !WheelSignal.TryDecode(photonEvent.CustomData, out var signal))
        {
            return;
        }
        // Only the paired Rider with the current session drives this wheel. Any other signal falls
        // through to the checks below.
        if (held != null && photonEvent.Sender == held.RiderActor && signal.Session == held.Session)
        {
            if (signal.Kind == WheelSignalKind.Pick)
            {
                CarrierPick(signal);
            }
            else if (signal.Kind == WheelSignalKind.Hover && held.RiderPicks)
            {
                ShowHover(signal);
            }
            return;
        }
        var carrier = RiderHud.ObservedCarrier();
        // Only the Carrier this Rider observes can open, close or hover the shown wheel.
        if (carrier == null || photonEvent.Sender != PairRoster.ActorOf(carrier))
        {
            return;
        }
        switch (signal.Kind)
        {
            case WheelSignalKind.Open:
                // Opens beyond the gate's pace are dropped, not queued.
                if (OpenGate.Take(Time.unscaledTimeAsDouble))
                {
                    RiderOpen(signal, carrier, photonEvent.Sender);
                }
                break;
            case WheelSignalKind.Close:
                // Only a close of the wheel being watched ends the watching.
                if (showing && signal.Session == shownSession)
                {
                    CloseShown();
                }
                break;
            case WheelSignalKind.Hover:
                if (showing && !shownRiderPicks && signal.Session == shownSession)
                {
                    ShowHover(signal);
                }
                break;
        }
    }

    private sealed class CarrierWheel
    {
        public CarrierWheel(int session, int slotCount, bool riderPicks, int riderActor)
        {
            Session = session;
            SlotCount = slotCount;
            RiderPicks = riderPicks;
            RiderActor = riderActor;
        }

        public int Session { get; }

        public int SlotCount { get; }

        public bool RiderPicks { get; }

        public int RiderActor { get; }
    }
}

// The wheel's own methods read the local character, which on the Rider's machine is the
// Rider. Those reads return the wheel's subject instead, so a Carrier's wheel shown there
// reads the Carrier.
[HarmonyPatch]
[HarmonyWrapSafe]
internal static class BackpackWheelShownCharacter
{
    private static readonly FieldInfo LocalCharacter =
        AccessTools.Field(typeof(Character), nameof(Character.localCharacter));

    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Methods without a body are skipped. Only methods whose original IL reads localCharacter
        // are patched.
        var targets = new[] { typeof(BackpackWheel), typeof(BackpackWheelSlice) }
            .SelectMany(AccessTools.GetDeclaredMethods)
            .Where(method => method.GetMethodBody() != null && ReadsLocalCharacter(method)).Cast<MethodBase>().ToList();
        // Each of these must still read the local character, or the shown wheel would
        // read the Rider.
        var missing = new[] { "InitWheel", "Update", "Choose", "Hover" }
            .Where(name => !targets.Any(method => method.DeclaringType == typeof(BackpackWheel) && method.Name == name))
            .ToArray();
        if (missing.Length != 0)
        {
            throw new InvalidOperationException(Invariant($"BackpackWheel no longer reads the local character in {string.Join(", ", missing)}."));
        }
        return targets;
    }

    private static bool ReadsLocalCharacter(MethodBase method)
    {
        // Reads the original instructions, so other mods' patches do not change which methods are
        // chosen.
        return PatchProcessor.GetOriginalInstructions(method).Any(instruction => instruction.LoadsField(LocalCharacter));
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var wheelCharacter = AccessTools.Method(typeof(BackpackWheelSplit), nameof(BackpackWheelSplit.WheelCharacter));
        foreach (var instruction in instructions)
        {
            if (instruction.LoadsField(LocalCharacter))
            {
                // A static field load and a call with no arguments both push one Character and pop
                // nothing, so the swap keeps the stack as it was. Moving labels and blocks keeps
                // branch targets intact.
                yield return new CodeInstruction(OpCodes.Call, wheelCharacter)
                    .MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
            }
            else
            {
                yield return instruction;
            }
        }
    }
}
