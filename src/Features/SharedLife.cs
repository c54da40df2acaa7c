using System.Collections.Generic;
using BetterCoop.Core;
using BetterCoop.Net;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace BetterCoop.Features;

// The pair lives and dies as one: a Rider dies with their Carrier and is revived
// beside them. Claims about the Carrier that the Rider's client cannot trust
// are refused.
[HarmonyPatch]
[HarmonyWrapSafe]
internal static class SharedLife
{
    /// <summary>
    /// Refused or ignored changes are tried again once a second, not every frame.
    /// </summary>
    private const float RetrySeconds = 1f;

    // A change to the Rider is tried again after RetrySeconds until it sticks.
    private static float nextAttempt;

    /// <summary>
    /// Brings the local Rider in line with the Carrier, but only when the local character is a
    /// Rider with a known partner and the retry time has passed.
    /// </summary>
    internal static void Keep()
    {
        var rider = Character.localCharacter;
        if (rider == null || Time.time < nextAttempt || PairRoster.RoleOf(rider) != PairRole.Rider) return;
        if (!PairRoster.TryGetPartner(rider, out var carrier)) return;

        bool restrained = rider.data.passedOut
            || rider.data.fullyPassedOut
            || rider.data.petrifyAmount > 0;
        // Before the first revive, riderRevivedAt is negative infinity, so the elapsed time is
        // infinite.
        var action = SharedLifeRules.Decide(carrier.data.dead, rider.data.dead, restrained,
            Time.time - riderRevivedAt);
        // The zero value means there is nothing to change, and the retry wait is left unarmed.
        if (action == default) return;

        nextAttempt = Time.time + RetrySeconds;
        Plugin.Verbose($"Shared Life: Rider {action} to match the Carrier.");
        switch (action)
        {
            case RiderLifeAction.Die:
                rider.DieInstantly();
                break;
            case RiderLifeAction.Revive:
                // Only no status and statue segment -1 are accepted by the master from another
                // client. The point, one unit above the Carrier, is inside the 8-unit limit.
                TroopLeaderRevive.AtPosition(rider, carrier.Center + Vector3.up, applyStatus: false, statueSegment: -1);
                break;
            case RiderLifeAction.Wake:
                CarryKeeper.WakeRider(rider);
                break;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), nameof(Character.GoDeadMode))]
    private static void RiderDiesWithCarrier(Character __instance)
    {
        // Acts only once GoDeadMode has left the character dead. The DieInstantly prefix then lets
        // the Rider through, because the Carrier is dead.
        if (!__instance.data.dead) return;
        if (PairRoster.RoleOf(__instance) == PairRole.Carrier
            && PairRoster.TryGetPartner(__instance, out var rider)
            && rider.IsLocal && !rider.data.dead)
        {
            Plugin.Verbose($"{__instance.characterName} died; their Rider dies with them.");
            rider.DieInstantly();
        }
    }

    // A death of the Carrier is taken only from a sender who may end them,
    // including an eater allowed to eat the Carrier.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "RPCA_Die")]
    private static bool CarrierDiesOnlyByRightfulKill(Character __instance, PhotonMessageInfo info)
    {
        return !IsForgedForRider(__instance, info.Sender, "death", true);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(CharacterData), "RPC_SyncOnJoin")]
    private static bool CarrierSyncsOnlyFromRightfulSender(CharacterData __instance)
    {
        // A join sync about the Carrier counts only from a sender who may send it.
        return !IsForgedForRider(__instance.character, RpcSender.Current, "join sync", false);
    }

    /// <summary>
    /// A refused sync leaves the set untouched. A skeleton synced without consent stays unknown
    /// until its consent RPC arrives, and CouldEat accepts an eater until then.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterData), "RPC_SyncOnJoin")]
    private static void NoteConsentFromSync(CharacterData __instance,
        bool cannibalismPermitted, bool isSkeleton, bool __runOriginal)
    {
        if (!__runOriginal) return;
        int view = __instance.photonView.ViewID;
        if (isSkeleton && !cannibalismPermitted) consentUnknown.Add(view);
        else consentUnknown.Remove(view);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(CharacterData), "RPCA_SyncCanBeCannibalized")]
    private static bool CarrierConsentsOnlyForThemselves(CharacterData __instance)
    {
        return !IsForgedForRider(__instance.character, RpcSender.Current, "cannibalism consent", false);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterData), "RPCA_SyncCanBeCannibalized")]
    private static void NoteConsent(CharacterData __instance, bool __runOriginal)
    {
        if (__runOriginal) consentUnknown.Remove(__instance.photonView.ViewID);
    }

    // Whether a claim about the local Rider's Carrier comes from someone who may
    // not make it: anyone but this client, the master or the Carrier's owner,
    // unless it is a death sent by an eater allowed to eat the Carrier. Forged
    // claims are dropped and logged.
    private static bool IsForgedForRider(Character target, Photon.Realtime.Player sender, string what, bool canEat)
    {
        var local = Character.localCharacter;
        // A null sender means a local call. Only claims about the local Rider's own Carrier can be
        // refused; all others pass.
        if (sender == null || target == null || local == null || target == local) return false;
        if (PairRoster.RoleOf(local) != PairRole.Rider
            || !PairRoster.TryGetPartner(local, out var carrier) || carrier != target) return false;
        if (sender.IsLocal || sender.IsMasterClient) return false;
        if (sender.ActorNumber == target.photonView.Owner?.ActorNumber) return false;
        if (canEat && CouldEat(sender, target)) return false;
        Plugin.Log.LogWarning(
            $"Refused a {what} of Carrier {target.characterName} from player {sender.ActorNumber}, who may not send it.");
        return true;
    }

    // An eater may end the Carrier only when the Carrier may be eaten, or that is
    // not yet known, and only if the eater has chosen to eat.
    private static bool CouldEat(Photon.Realtime.Player sender, Character carrier)
    {
        // A Carrier who has not consented and has no unknown consent cannot be eaten by anyone.
        if (!carrier.data._cannibalismPermitted
            && !consentUnknown.Contains(carrier.photonView.ViewID)) return false;
        return PairRoster.TryGetCharacter(sender.ActorNumber, out var eater) && eater.data.cannibalismPermitted;
    }

    // A Rider cannot die while their Carrier lives. A revived Rider's remains are
    // cleared, and the master revives a dead partner alongside.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "DieInstantly")]
    private static bool RiderDiesOnlyWithCarrier(Character __instance)
    {
        // Skipping the original keeps the local Rider alive while the Carrier lives. DieInstantly
        // and DieInstantlyLocal are both held back.
        return !IsRiderBesideLiveCarrier(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Character), "DieInstantlyLocal")]
    private static bool RiderDiesOnlyWithCarrierLocal(Character __instance)
    {
        return !IsRiderBesideLiveCarrier(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), "RPCA_ReviveAtPosition")]
    private static void PartnerRevivesToo(Character __instance, Vector3 position,
        bool applyStatus, int statueSegment)
    {
        if (PairRoster.RoleOf(__instance) == PairRole.Rider)
        {
            if (__instance.IsLocal) riderRevivedAt = Time.time;
            ClearRemains(__instance);
        }
        // Only the master relays, to all, so one partner's revival brings at most one revival of
        // the other, with the same place, status and segment.
        if (!PhotonNetwork.IsMasterClient) return;
        if (!PairRoster.TryGetPartner(__instance, out var partner) || !partner.data.dead) return;

        Plugin.Verbose($"{__instance.characterName} was revived; their partner revives with them.");
        partner.photonView.RPC("RPCA_ReviveAtPosition", RpcTarget.All,
            position, applyStatus, statueSegment);
    }

    private static void ClearRemains(Character rider)
    {
        foreach (var remains in Object.FindObjectsByType<Skelleton>(FindObjectsSortMode.None))
        {
            if (remains.spawnedFromCharacter != rider) continue;
            Object.Destroy(remains.gameObject);
            Plugin.Verbose($"Cleared the remains of Rider {rider.characterName}, revived on their Carrier.");
        }
    }

    private static float riderRevivedAt = float.NegativeInfinity;

    private static bool IsRiderBesideLiveCarrier(Character character)
    {
        if (!character.IsLocal || PairRoster.RoleOf(character) != PairRole.Rider) return false;
        if (!PairRoster.TryGetPartner(character, out var carrier) || carrier.data.dead) return false;
        Plugin.Verbose("Refused a Rider's death while the Carrier lives.");
        return true;
    }

    // Views whose join sync showed a skeleton without consent, until their
    // consent arrives.
    private static readonly HashSet<int> consentUnknown = new();
}
