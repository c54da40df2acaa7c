using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace BetterCoop.Features
{
    /// <summary>
    /// Keeps a live Pair's carry intact against the game's own drops, keeps the carried
    /// Rider out of the Carrier's interaction, inventory display and weight, and keeps
    /// the Rider free of statuses.
    /// </summary>
    [HarmonyPatch]
    [HarmonyWrapSafe]
    internal static class CarryLockPatches
    {
        /// <summary>
        /// Must match CarryKeeper.BackpackSlotIndex.
        /// </summary>
        private const byte BackpackSlotIndex = 3;

        /// <summary>True when the carried Character is the Carrier's own living Rider.</summary>
        private static bool IsLivePair(Character carrier, Character carried)
        {
            // The Carrier role is required, so a Rider carrying its partner is never a live Pair.
            // A null carried gives false.
            return carried != null
                && PairRoster.TryGetPartner(carrier, out Character partner)
                && partner == carried
                && PairRoster.RoleOf(carrier) == PairRole.Carrier
                && !carrier.data.dead && !carried.data.dead;
        }

        /// <summary>Takes a live Pair's Rider off the Carrier for the length of one call.</summary>
        private static Character HideRider(Character carrier)
        {
            if (carrier == null || !IsLivePair(carrier, carrier.data.carriedPlayer))
            {
                return null;
            }

            Character rider = carrier.data.carriedPlayer;
            // Every caller pairs this with a finalizer that calls RestoreRider. A Harmony
            // finalizer runs even when the patched method throws, so the link is always put back.
            carrier.data.carriedPlayer = null;
            return rider;
        }

        private static void RestoreRider(Character carrier, Character rider)
        {
            // A null rider means nothing was hidden, so nothing is written.
            if (carrier != null && rider != null)
            {
                carrier.data.carriedPlayer = rider;
            }
        }

        /// <summary>The carry's own checks would drop a live Pair.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterCarrying), "Update")]
        private static bool KeepCarryAwake(CharacterCarrying __instance)
        {
            // Returning false skips the whole original Update for a live Pair, not only its drop
            // checks.
            return !IsLivePair(__instance.character, __instance.character.data.carriedPlayer);
        }

        /// <summary>A warping Rider carried by its Carrier keeps its collision off.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterRagdoll), "ToggleCollision")]
        private static bool KeepWarpedRiderClear(CharacterRagdoll __instance, bool enableCollision)
        {
            Character rider = __instance.character;
            // The original is skipped only when collision would turn on for a warping, carried
            // Rider of a live Pair.
            return !enableCollision || rider == null || !rider.warping || !rider.data.isCarried
                || !IsLivePair(rider.data.carrier, rider);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterCarrying), "Drop")]
        private static bool RefuseDrop(CharacterCarrying __instance, Character target)
        {
            if (!IsLivePair(__instance.character, target))
            {
                return true;
            }

            // When RescueCarry takes this drop, the original drop is still skipped, and nothing is
            // logged.
            if (RescueCarry.PutDownForBackSlot(__instance.character))
            {
                return false;
            }

            // Within 10 seconds of the last note, refusals are only counted. For example, 30
            // counted refusals yield one line, "30 more", at the next note.
            if (Time.unscaledTime < nextDropNote)
            {
                unnotedDrops++;
                return false;
            }

            Plugin.Verbose(unnotedDrops > 0
                ? $"Refused a drop of a live Pair ({unnotedDrops} more since the last note)."
                : "Refused a drop of a live Pair.");
            unnotedDrops = 0;
            nextDropNote = Time.unscaledTime + DropNoteSeconds;
            return false;
        }

        /// <summary>CarrierGone clears carry data outside of Drop: the flag follows with it.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterCarrying), "CarrierGone")]
        private static void ForgetGoneCarrier(CharacterCarrying __instance)
        {
            Character carried = __instance.character;

            // Runs only when the carried flag outlived the carrier link.
            if (carried != null && carried.data.isCarried && carried.data.carrier == null)
            {
                carried.data.isCarried = false;
                Plugin.Verbose($"Scout {PairRoster.ActorOf(carried)} was carried by someone who left; no longer carried.");
            }
        }

        /// <summary>Set unmodded pickups of Pair members back down.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterCarrying), "RPCA_StartCarry")]
        private static void SetDownUnmoddedCarry(CharacterCarrying __instance, PhotonView targetView)
        {
            if (!PhotonNetwork.IsMasterClient || targetView == null)
            {
                return;
            }

            Character carrier = __instance.character;
            Character carried = targetView.GetComponent<Character>();

            if (carrier == null || carried == null || carrier.data.carriedPlayer != carried)
            {
                return;
            }

            // Only a remote, unmodded owner picking up a Pair member is set down. Local and modded
            // carriers are left alone.
            if (!(carrier.photonView.Owner is Photon.Realtime.Player unmoddedBy)
                || unmoddedBy.IsLocal
                || Net.RoomProtocol.Speaks(unmoddedBy)
                || PairRoster.RoleOf(carried) == PairRole.None)
            {
                return;
            }

            Plugin.Log.LogInfo($"Unmodded Player {unmoddedBy.ActorNumber} picked up Pair member {PairRoster.ActorOf(carried)}; set down.");
            // RefuseDrop lets this through unless the two form a live Pair.
            carrier.refs.carriying.Drop(carried);
        }

        /// <summary>
        /// While the Carrier picks up its own Rider, its back reads empty; the pack
        /// returns once the pickup has run.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterCarrying), "RPCA_StartCarry")]
        private static void KeepBackItemOnPairCarry(CharacterCarrying __instance, PhotonView targetView, out BackpackSlot __state)
        {
            // A null state tells the finalizer that the back was never swapped.
            __state = null;
            Character carrier = __instance.character;

            if (PairRoster.RoleOf(carrier) != PairRole.Carrier
                || !PairRoster.TryGetPartner(carrier, out Character rider)
                || rider.photonView != targetView)
            {
                return;
            }

            // The original slot object is kept and put back by the finalizer, even when the pickup
            // throws.
            __state = carrier.player.backpackSlot;
            carrier.player.backpackSlot = new BackpackSlot(BackpackSlotIndex);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(CharacterCarrying), "RPCA_StartCarry")]
        private static void RestoreBackItem(CharacterCarrying __instance, BackpackSlot __state)
        {
            if (__state != null)
            {
                __instance.character.player.backpackSlot = __state;
                // Weight is recomputed once the real pack is back. That call passes through
                // HideRiderFromWeight.
                __instance.character.refs.afflictions.UpdateWeight();
            }
        }

        /// <summary>The local Carrier interacts past its Rider.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Interaction), "DoInteractableRaycasts")]
        private static void InteractPastRider(out Character __state)
        {
            __state = HideRider(Character.localCharacter);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Interaction), "DoInteractableRaycasts")]
        private static void RestoreRiderAfterInteract(Character __state)
        {
            RestoreRider(Character.localCharacter, __state);
        }

        /// <summary>Hides the Rider, showing a rescued Character in its place if there is one.</summary>
        private static Character ShowRescuedOrBackItem(Character carrier)
        {
            Character rider = HideRider(carrier);

            if (rider != null)
            {
                // A rescued Character is shown only when a live Rider was hidden.
                Character rescued = RescueCarry.RescuedOn(carrier);

                if (rescued is not null)
                {
                    // RestoreRider later overwrites this with the Rider, so the swap lasts one
                    // call.
                    carrier.data.carriedPlayer = rescued;
                }
            }

            return rider;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryItemUI), "SetItem")]
        private static void ShowBackItemInSlot(out Character __state)
        {
            __state = ShowRescuedOrBackItem(Character.observedCharacter);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(InventoryItemUI), "SetItem")]
        private static void RestoreRiderAfterSlot(Character __state)
        {
            RestoreRider(Character.observedCharacter, __state);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryItemUI), "SetSelected")]
        private static void ShowBackItemSelection(out Character __state)
        {
            __state = ShowRescuedOrBackItem(Character.observedCharacter);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(InventoryItemUI), "SetSelected")]
        private static void RestoreRiderAfterSelection(Character __state)
        {
            RestoreRider(Character.observedCharacter, __state);
        }

        /// <summary>Unless the run rules count it, the Rider weighs nothing on its own Carrier.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterAfflictions), "UpdateWeight")]
        private static void HideRiderFromWeight(CharacterAfflictions __instance, out Character __state)
        {
            Character carrier = __instance.character;
            // Only the owning client hides the Rider. With CarryWeight on, nothing is hidden.
            __state = Net.RunRules.CarryWeight || !carrier.photonView.IsMine ? null : HideRider(carrier);
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(CharacterAfflictions), "UpdateWeight")]
        private static void RestoreRiderAfterWeight(CharacterAfflictions __instance, Character __state)
        {
            RestoreRider(__instance.character, __state);
        }

        /// <summary>A Rider gains no statuses.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterAfflictions), "AddStatus")]
        private static bool RiderGainsNoStatus(CharacterAfflictions __instance, ref bool __result)
        {
            if (PairRoster.RoleOf(__instance.character) != PairRole.Rider)
            {
                return true;
            }

            // The original is skipped, and callers see that no status was added.
            __result = false;
            return false;
        }

        /// <summary>A Rider's statuses may only go down.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterAfflictions), "SetStatus")]
        private static bool RiderStatusStaysClear(CharacterAfflictions __instance,
            CharacterAfflictions.STATUSTYPE statusType, float amount)
        {
            // An amount no higher than the status holds passes for anyone, and only a rise on a
            // Rider is refused.
            return amount <= __instance.GetCurrentStatus(statusType)
                || PairRoster.RoleOf(__instance.character) != PairRole.Rider;
        }

        /// <summary>Refused drops repeat every frame, so their log lines are gathered.</summary>
        private const float DropNoteSeconds = 10f;

        /// <summary>
        /// One window for every refused drop on this client, not one per Pair.
        /// </summary>
        private static float nextDropNote;
        private static int unnotedDrops;
    }
}
