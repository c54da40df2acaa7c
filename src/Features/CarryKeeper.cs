using System;
using BetterCoop.Core;
using BetterCoop.Ui;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace BetterCoop.Features
{
    /// <summary>
    /// Runs for the local Character's side of the Pair.
    ///
    /// On each tick a freshly switched Rider wakes and keeps its hands and back empty,
    /// and a Carrier keeps carrying its Rider. When the Troop Leader announces a
    /// recovery, the same settling runs again, forced.
    /// </summary>
    internal sealed class CarryKeeper : MonoBehaviourPunCallbacks, IOnEventCallback
    {
        /// <summary>
        /// The Carrier re-asserts the carry at most once per this many seconds of unscaled time.
        /// </summary>
        private const float RetrySeconds = 1f;
        private const byte RecoverEventCode = 186;
        /// <summary>
        /// Stands for the back slot in DropItemFromSlotRPC and in the empty BackpackSlot. It must
        /// match BackpackSlotIndex in CarryLockPatches.
        /// </summary>
        private const byte BackpackSlotIndex = 3;

        private PairRole lastRole;
        private float nextCarryAttempt;
        private float nextHandCheck;

        private void Update()
        {
            try
            {
                Tick();
            }
            catch (Exception exception)
            {
                Guard.Report("CarryKeeper.Update", exception);
            }
        }

        /// <summary>Only the Master Client may announce a recovery.</summary>
        internal static bool RequestRecovery()
        {
            // Receivers also drop this event unless it came from the current Master Client, so the
            // check holds on both ends.
            if (!PhotonNetwork.IsMasterClient)
            {
                return false;
            }

            Plugin.Log.LogInfo("Troop Leader requested Pair recovery.");
            // ReceiverGroup.All includes the sender, so the host settles its own side through the
            // same OnEvent path. The event code alone carries the meaning, so the content is null.
            PhotonNetwork.RaiseEvent(RecoverEventCode, null,
                new RaiseEventOptions { Receivers = ReceiverGroup.All },
                SendOptions.SendReliable);
            return true;
        }

        private void Tick()
        {
            Character local = Character.localCharacter;
            PairRole role = PairRoster.RoleOf(local);

            if (role != lastRole)
            {
                Plugin.Verbose($"Local role changed {lastRole} -> {role}.");

                if (role == PairRole.Rider)
                {
                    BecomeRider(local);
                }

                // Set only after BecomeRider returns. If it throws, the role still reads as
                // changed next frame and BecomeRider runs again.
                lastRole = role;
            }

            if (role == PairRole.Carrier && Time.unscaledTime >= nextCarryAttempt)
            {
                // The next attempt is scheduled before the call, so a throwing KeepCarrying still
                // waits a full retry period.
                nextCarryAttempt = Time.unscaledTime + RetrySeconds;
                KeepCarrying(local, force: false);
            }

            // These run every frame, whatever the local role.
            SharedLife.Keep();
            RescueCarry.Keep();

            if (role == PairRole.Rider && Time.unscaledTime >= nextHandCheck)
            {
                // Runs on its own half-second cadence, separate from the one-second carry retry.
                nextHandCheck = Time.unscaledTime + 0.5f;
                EmptyRiderHandsAndBack(local);
            }
        }

        /// <summary>
        /// A Rider holds nothing and wears no pack: a held item is dropped ahead of the
        /// Carrier, and the pack goes onto the Carrier's back when that is empty, else
        /// onto the ground.
        /// </summary>
        private static void EmptyRiderHandsAndBack(Character rider)
        {
            if (rider.data.dead || !PairRoster.TryGetPartner(rider, out Character carrier))
            {
                return;
            }

            // Flattened to the horizontal so the drop lands level with the Carrier. A look
            // straight up or down flattens to zero, and the drop falls at the Carrier's centre.
            // Otherwise it lands 0.8 units ahead.
            Vector3 aheadOfCarrier = Vector3.ProjectOnPlane(carrier.data.lookDirection, Vector3.up).normalized;
            Vector3 dropAt = carrier.Center + aheadOfCarrier * 0.8f;

            // These are the Rider's own items, and both drop RPCs below go out through the Rider's
            // PhotonView.
            CharacterItems riderItems = rider.refs.items;

            if (rider.data.currentItem != null)
            {
                // With no slot selected, heldSlot stays null and the item is only unequipped.
                ItemSlot heldSlot = riderItems.currentSelectedSlot.IsSome
                    ? rider.player.GetItemSlot(riderItems.currentSelectedSlot.Value)
                    : null;

                if (heldSlot != null && !heldSlot.IsEmpty())
                {
                    Plugin.Verbose($"Dropping {heldSlot.GetPrefabName()} from the Rider's hand.");

                    riderItems.photonView.RPC("DropItemRpc", RpcTarget.All,
                        0f, riderItems.currentSelectedSlot.Value,
                        dropAt, Vector3.zero, Quaternion.identity,
                        heldSlot.data, true);

                    CoopNotice.Show(NoticeKind.Tag, Strings.RiderHandEmptied);
                }
                else
                {
                    // Nothing in the slot to drop: just unequip.
                    riderItems.EquipSlot(Optionable<byte>.None);
                }
            }

            // While PairShuffle.LocalLocked is set, the pack stays on, but the hand check above
            // has already run.
            if (rider.player.backpackSlot.IsEmpty() || PairShuffle.LocalLocked)
            {
                return;
            }

            if (carrier.player.backpackSlot.IsEmpty())
            {
                Plugin.Verbose($"Handing {rider.player.backpackSlot.GetPrefabName()} from the Rider's back to the Carrier's.");
                HandBackItemToCarrier(rider.player, carrier.player);
            }
            else
            {
                Plugin.Verbose($"Dropping {rider.player.backpackSlot.GetPrefabName()} from the Rider's back.");
                riderItems.photonView.RPC("DropItemFromSlotRPC", RpcTarget.All,
                    BackpackSlotIndex, dropAt + Vector3.up * 0.5f);
                CoopNotice.Show(NoticeKind.Tag, Strings.RiderBackEmptied);
            }
        }

        /// <summary>
        /// Moves the Rider's pack onto the Carrier's back by syncing both inventories:
        /// the Carrier's with the Rider's pack, the Rider's with an empty back.
        /// </summary>
        private static void HandBackItemToCarrier(Player rider, Player carrier)
        {
            var riderBackpack = new BackpackSlot(BackpackSlotIndex);

            // Both payloads are built before either RPC goes out, so intoCarrier captures the
            // Rider's pack before anything changes.
            byte[] intoRider = IBinarySerializable.ToManagedArray(new InventorySyncData(
                rider.itemSlots, riderBackpack, rider.tempFullSlot));

            byte[] intoCarrier = IBinarySerializable.ToManagedArray(new InventorySyncData(
                carrier.itemSlots, rider.backpackSlot, carrier.tempFullSlot));

            // The Carrier receives the pack before the Rider's back is cleared.
            carrier.photonView.RPC("SyncInventoryRPC", RpcTarget.All, intoCarrier, true);
            rider.photonView.RPC("SyncInventoryRPC", RpcTarget.All, intoRider, true);
        }

        public void OnEvent(EventData photonEvent)
        {
            try
            {
                // If this throws, the two handlers after it miss this event.
                HandleEvent(photonEvent);
                TroopLeaderRevive.Handle(photonEvent);
                RescueCarry.Handle(photonEvent);
            }
            catch (Exception exception)
            {
                // An exception out of an event handler would reach Photon's dispatch.
                Guard.Report("CarryKeeper.OnEvent", exception);
            }
        }

        private static void HandleEvent(EventData photonEvent)
        {
            // A null MasterClient, outside a room, ends the check before ActorNumber is read.
            if (photonEvent.Code != RecoverEventCode
                || PhotonNetwork.MasterClient == null
                || photonEvent.Sender != PhotonNetwork.MasterClient.ActorNumber)
            {
                return;
            }

            Character local = Character.localCharacter;

            switch (PairRoster.RoleOf(local))
            {
                // The Carrier picks its Rider up again even while already carrying.
                case PairRole.Carrier:
                    KeepCarrying(local, force: true);
                    break;
                case PairRole.Rider:
                    WakeRider(local);
                    break;
            }

            // Every accepting client shows this, including clients with no Pair role.
            CoopNotice.Show(NoticeKind.Tag, Strings.Recovered);
        }

        private static void KeepCarrying(Character carrier, bool force)
        {
            if (!PairRoster.TryGetPartner(carrier, out Character rider))
            {
                return;
            }

            // Both sides of the link must agree. A half-set link counts as not carrying and is
            // redone.
            bool alreadyCarrying = carrier.data.carriedPlayer == rider &&
                                   rider.data.carrier == carrier;

            // Forcing never overrides death.
            if (carrier.data.dead || rider.data.dead || (alreadyCarrying && !force))
            {
                return;
            }

            if (carrier.data.fullyPassedOut && !force)
            {
                return;
            }

            // Leave another carry alone unless forced.
            if ((carrier.data.carrier != null || (rider.data.carrier != null && rider.data.carrier != carrier))
                && !force)
            {
                return;
            }

            Plugin.Verbose($"Carrier starts carrying {rider.characterName}.");
            carrier.refs.carriying.StartCarry(rider);
        }

        private static void BecomeRider(Character rider)
        {
            rider.refs.items.EquipSlot(Optionable<byte>.None);
            WakeRider(rider);

            // A new Rider looks where its Carrier looks.
            if (PairRoster.TryGetPartner(rider, out Character anchor))
            {
                // Looks are recalculated after the copy so the derived directions follow the new
                // values.
                rider.data.lookValues = anchor.data.lookValues;
                rider.RecalculateLookDirections();
            }
        }

        /// <summary>Clears the Rider's statuses and wakes a passed-out Rider.</summary>
        internal static void WakeRider(Character rider)
        {
            // Statuses are cleared even on a dead Rider. Only waking requires being alive.
            rider.refs.afflictions.ClearAllStatus(false, false);

            if ((rider.data.passedOut || rider.data.fullyPassedOut) && !rider.data.dead)
            {
                Plugin.Verbose("Waking the Rider.");
                TroopLeaderRevive.Wake(rider);
            }
        }
    }
}
