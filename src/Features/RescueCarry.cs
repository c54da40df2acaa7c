/*
 * Lets a paired Carrier and Rider rescue a passed-out player onto the Rider's back. A Carrier's
 * own carry attempt is cancelled and turned into event 193, sent to its Rider's actor. Handle on
 * the Rider's client rechecks the request and starts the carry itself, with startingRescue letting
 * the StartCarry prefix through. NoteRescue records the hold on the carrying client. Keep later
 * drops the body once RescueRules says the hold no longer fits, and local back-slot switches or
 * pickups ask the Rider to put the body down. While a Carrier has a rescued body, its weight
 * status is raised by a fixed amount.
 */
using BetterCoop.Core;
using BetterCoop.Net;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace BetterCoop.Features
{
    [HarmonyPatch]
    [HarmonyWrapSafe]
    internal static class RescueCarry
    {
        /// <summary>
        /// Largest distance, in world units, allowed between the Carrier's and the target's
        /// centers. Handle compares squared distances, so this becomes 64.
        /// </summary>
        private const float Reach = 8.0f;
        /// <summary>
        /// Minimum gap between two put-down attempts in Keep, so a drop that has not yet taken
        /// effect is not sent again every frame.
        /// </summary>
        private const float RetrySeconds = 0.5f;

        /// <summary>
        /// View ID of the body the local player began carrying, with both pair keys as they stood
        /// then. Keep compares later keys against these and clears the value once the carried body
        /// changes or is gone.
        /// </summary>
        private static (int ViewID, RescueHold Hold)? held;
        /// <summary>
        /// Unscaled time before which Keep will not try another drop.
        /// </summary>
        private static float nextPutDown;
        /// <summary>
        /// True only during Handle's own StartCarry call. This is the one way a Rider passes
        /// StartOnlyPairOrRescue for a rescue.
        /// </summary>
        private static bool startingRescue;
        /// <summary>
        /// Set by the prefixes of DoSwitching (for the local character) and OnPickupAccepted (for
        /// the local character and slot 3), and cleared by their finalizers. PutDownForBackSlot
        /// therefore only acts while one of those calls is running.
        /// </summary>
        private static bool backSlotTaken;
        /// <summary>
        /// Character whose UpdateWeight is running while it has a rescued body. It tells the
        /// SetStatus prefix that it is being called from inside that update.
        /// </summary>
        private static Character weighing;

        /// <summary>
        /// Gives a Carrier the body its Rider is carrying. It returns null for non-Carriers, for a
        /// Carrier without a partner, and when the Rider is carrying the Carrier itself.
        /// </summary>
        internal static Character RescuedOn(Character carrier)
        {
            if (PairRoster.RoleOf(carrier) != PairRole.Carrier || !PairRoster.TryGetPartner(carrier, out var rider))
            {
                return null;
            }
            var body = rider.data.carriedPlayer;
            return body != null && body != carrier ? body : null;
        }

        private static RescueStanding StandingOf(Character character)
        {
            switch (PairRoster.RoleOf(character))
            {
            case PairRole.Carrier: return RescueStanding.Carrier;
            case PairRole.Rider: return RescueStanding.Rider;
            default: return RescueStanding.Unpaired;
            }
        }

        /// <summary>
        /// The pair as a (Carrier, Rider) actor tuple, or null when the character is unpaired;
        /// RescueHold snapshots these to detect a re-pairing.
        /// </summary>
        private static (int Carrier, int Rider)? PairKeyOf(Character character)
        {
            return PairRoster.TryGetPair(character, out var pair) ? (pair.Carrier, pair.Rider) : null;
        }

        private static bool Rescuable(Character target)
        {
            // Bots are never rescuable. Every other case defers to RescueRules with the pass-out,
            // death, already-carried and pair-standing state.
            return !target.isBot && RescueRules.CanBeRescued(target.data.fullyPassedOut,
                target.data.dead, target.data.carrier != null, StandingOf(target));
        }

        private static bool Up(Character body)
        {
            return !body.data.dead && !body.data.passedOut && !body.data.fullyPassedOut;
        }

        /// <summary>
        /// A Carrier is free only while it is up and its Rider's back is empty; a Carrier without a
        /// partner is never free.
        /// </summary>
        private static bool FreeToRescue(Character carrier)
        {
            return Up(carrier) && PairRoster.TryGetPartner(carrier, out var rider)
                && rider.data.carriedPlayer == null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterInteractible), nameof(CharacterInteractible.CanBeCarried))]
        private static void OnlyRescuesCarryPairs(CharacterInteractible __instance, ref bool __result)
        {
            var target = __instance.character;
            var local = Character.localCharacter;
            var role = PairRoster.RoleOf(local);
            if (!__result || (role == PairRole.None && PairRoster.RoleOf(target) == PairRole.None))
            {
                return;
            }

            __result = RunRules.RescueCarry && role != PairRole.Rider && Rescuable(target)
                && (role != PairRole.Carrier || FreeToRescue(local));
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterCarrying), nameof(CharacterCarrying.StartCarry))]
        private static bool StartOnlyPairOrRescue(CharacterCarrying __instance, Character target)
        {
            var carrier = __instance.character;
            var role = PairRoster.RoleOf(carrier);
            if (role == PairRole.None && PairRoster.RoleOf(target) == PairRole.None)
            {
                return true;
            }
            if (role == PairRole.Carrier && PairRoster.TryGetPartner(carrier, out var rider) && rider == target)
            {
                return true;
            }
            if (!RunRules.RescueCarry || !Rescuable(target))
            {
                return false;
            }

            switch (role)
            {
            case PairRole.None:
                return true;
            case PairRole.Rider:
                return startingRescue;
            default:
                if (carrier.IsLocal && FreeToRescue(carrier))
                {
                    carrier.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);
                    AskRider(carrier, target, pickUp: true);
                }
                return false;
            }
        }

        /// <summary>
        /// Sends the target's view ID and the flag reliably, addressed only to the Rider's actor.
        /// Nothing is sent when the carrier has no partner.
        /// </summary>
        private static void AskRider(Character carrier, Character target, bool pickUp)
        {
            if (!PairRoster.TryGetPartner(carrier, out var rider))
            {
                return;
            }
            Plugin.Verbose($"Asking the Rider to {(pickUp ? "pick up" : "put down")} {target.characterName}.");
            PhotonNetwork.RaiseEvent(193,
                new object[] { target.photonView.ViewID, pickUp },
                new RaiseEventOptions { TargetActors = new[] { PairRoster.ActorOf(rider) } },
                SendOptions.SendReliable);
        }

        internal static void Handle(EventData photonEvent)
        {
            // Any other event code, or a payload that is not exactly [int, bool], is ignored.
            if (photonEvent.Code != 193 || !(photonEvent.CustomData is object[] data)
                || data.Length != 2 || !(data[0] is int viewID) || !(data[1] is bool pickUp))
            {
                return;
            }

            var local = Character.localCharacter;
            var view = PhotonView.Find(viewID);
            var target = view != null ? view.GetComponent<Character>() : null;
            // The request is acted on only when the local player is a Rider and the sender is the
            // actor of its own Carrier. Requests from any other actor, or for a view that is not a
            // Character, are logged and dropped.
            if (local == null || target == null || PairRoster.RoleOf(local) != PairRole.Rider
                || !PairRoster.TryGetPartner(local, out var carrier)
                || PairRoster.ActorOf(carrier) != photonEvent.Sender)
            {
                Plugin.Verbose($"Ignored a Rescue Carry request from #{photonEvent.Sender} for view {viewID}.");
                return;
            }

            if (!pickUp)
            {
                // A put-down only drops the target if it is the body currently on this Rider's
                // back; otherwise it does nothing.
                if (local.data.carriedPlayer == target)
                {
                    Plugin.Verbose("Putting down " + target.characterName + ", as the Carrier asked.");
                    local.refs.carriying.Drop(target);
                }
                return;
            }

            // A pick-up is rechecked on the Rider's side. The option must be on and the Rider's
            // back empty, the target must be neither Rider nor Carrier, the Carrier must be up,
            // and the target rescuable and within Reach of the Carrier. For example, 9 units apart
            // gives 81 > 64 and is refused.
            if (!RunRules.RescueCarry || local.data.carriedPlayer != null || target == local || target == carrier
                || !Up(carrier) || !Rescuable(target) || (target.Center - carrier.Center).sqrMagnitude > Reach * Reach)
            {
                Plugin.Verbose("Did not pick up " + target.characterName + ": the rescue no longer fits.");
                return;
            }
            Plugin.Verbose("Picking up " + target.characterName + " on the Rider's back.");
            // The finally block resets the flag even if StartCarry throws, so later Rider carries
            // are blocked again.
            startingRescue = true;
            try
            {
                local.refs.carriying.StartCarry(target);
            }
            finally
            {
                startingRescue = false;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterCarrying), nameof(CharacterCarrying.RPCA_StartCarry))]
        private static void NoteRescue(CharacterCarrying __instance, PhotonView targetView)
        {
            var rider = __instance.character;
            var target = targetView != null ? targetView.GetComponent<Character>() : null;
            if (rider == null || target == null || rider.data.carriedPlayer != target
                || (PairRoster.RoleOf(rider) == PairRole.None && PairRoster.RoleOf(target) == PairRole.None)
                || (PairRoster.TryGetPartner(rider, out var ownCarrier) && ownCarrier == target))
            {
                return;
            }

            // Only the client that controls the carrying character records the hold, keyed to both
            // pair snapshots, for Keep.
            if (rider.IsLocal)
            {
                held = (targetView.ViewID, new RescueHold(PairKeyOf(rider), PairKeyOf(target)));
                Plugin.Verbose("Rescue Carry of " + target.characterName + " began.");
            }
            // When a Rider starts a rescue, the client that owns its Carrier drops the item in
            // slot 3, if the backpack slot holds one, at the target's center through an RPC to all
            // clients.
            if (PairRoster.RoleOf(rider) == PairRole.Rider && PairRoster.TryGetPartner(rider, out var carrier)
                && carrier.IsLocal && !carrier.player.backpackSlot.IsEmpty())
            {
                Plugin.Verbose("Dropping " + carrier.player.backpackSlot.GetPrefabName() + " from the Shared Body's back for the rescue.");
                carrier.refs.items.photonView.RPC("DropItemFromSlotRPC", RpcTarget.All,
                    (byte)3, target.Center);
            }
        }

        internal static void Keep()
        {
            // Nothing to do unless NoteRescue recorded a hold on this client.
            if (held is not var (viewID, before))
            {
                return;
            }

            var carrier = Character.localCharacter;
            var target = carrier != null ? carrier.data.carriedPlayer : null;
            if (carrier == null || target == null || target.photonView.ViewID != viewID)
            {
                held = null;
                return;
            }

            var hasPartner = PairRoster.TryGetPartner(carrier, out var partner);
            // walking is true for any non-Rider, and for a Rider only while its partner is up.
            // locked is true if PairShuffle reports the carrier, the target or the partner actor
            // as locked.
            var walking = PairRoster.RoleOf(carrier) != PairRole.Rider || (hasPartner && Up(partner));
            var locked = PairShuffle.Locked(PairRoster.ActorOf(carrier))
                || PairShuffle.Locked(PairRoster.ActorOf(target))
                || (hasPartner && PairShuffle.Locked(PairRoster.ActorOf(partner)));
            var after = new RescueHold(PairKeyOf(carrier), PairKeyOf(target));
            // The body is dropped only when RescueRules rejects the hold and the retry gap has
            // passed. For example, a drop at 10.0 allows the next attempt at 10.5 at the earliest.
            if (RescueRules.Keeps(before, after, RunRules.RescueCarry, walking, locked)
                || Time.unscaledTime < nextPutDown)
            {
                return;
            }
            nextPutDown = Time.unscaledTime + RetrySeconds;
            Plugin.Verbose("Putting down " + target.characterName + ": the rescue can no longer hold.");
            carrier.refs.carriying.Drop(target);
        }

        /// <summary>
        /// Returns true, after asking the Rider to put the body down, only while a local back-slot
        /// switch or pickup is running and this local Carrier has a rescued body.
        /// </summary>
        internal static bool PutDownForBackSlot(Character carrier)
        {
            if (!backSlotTaken || !carrier.IsLocal || RescuedOn(carrier) is not Character body)
            {
                return false;
            }
            AskRider(carrier, body, pickUp: false);
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.DoSwitching))]
        private static void SwitchingSlots(CharacterItems __instance)
        {
            // Harmony finalizers run even when the patched method throws, so each of these flags
            // is cleared when its call ends.
            backSlotTaken = __instance.character.IsLocal;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.DoSwitching))]
        private static void SwitchedSlots()
        {
            backSlotTaken = false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.OnPickupAccepted))]
        private static void TakingItem(CharacterItems __instance, byte slotID)
        {
            backSlotTaken = __instance.character.IsLocal && slotID == 3;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.OnPickupAccepted))]
        private static void TookItem()
        {
            backSlotTaken = false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.UpdateWeight))]
        private static void WeighRescued(CharacterAfflictions __instance)
        {
            var body = __instance.character;
            // Only a character this client owns that has a rescued body is marked; anything else
            // clears the mark.
            weighing = body.photonView.IsMine && RescuedOn(body) != null ? body : null;
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.UpdateWeight))]
        private static void WeighedRescued()
        {
            weighing = null;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.SetStatus))]
        private static void AddRescuedWeight(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType, ref float amount)
        {
            // Inside that UpdateWeight call, each Weight status set on the marked character gets
            // 0.2 added. Other status types and other characters are left unchanged.
            if (weighing != null && weighing == __instance.character && statusType == CharacterAfflictions.STATUSTYPE.Weight)
            {
                amount += 0.2f;
            }
        }
    }
}
