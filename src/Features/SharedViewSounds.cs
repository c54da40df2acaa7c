using System.Collections.Generic;
using System.Linq;
using BetterCoop.Core;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

// While you watch another player's item use, you hear its sounds too.
namespace BetterCoop.Features;

[HarmonyPatch]
[HarmonyWrapSafe]
static class SharedViewSounds
{
    /// <summary>
    /// Photon event code for relayed sounds. Receive drops any other code, and it must differ from
    /// the progress event code 187.
    /// </summary>
    const byte SoundEvent = 189;
    // How close together two plays of the same sound count as one, in unscaled seconds.
    const float ResendSeconds = 0.1f;
    /// <summary>
    /// Earliest unscaled time at which Find may rescan loaded sounds after a miss.
    /// </summary>
    static float nextLookup;
    // How many of the carrier's item uses are under way; sounds played meanwhile are relayed.
    static int relaying;
    /// <summary>
    /// The antizooka whose charge effect Keep started, or null. It is kept so that exact one can be
    /// stopped later.
    /// </summary>
    static Peak.Action_Antizooka chargingAntizooka;
    // While the rider watches, the carrier's throw charge is swapped for the one
    // the rider is shown around the audio update, and put back after it.
    static bool lentThrow;
    /// <summary>
    /// The carrier's real charge, held between LendThrowCharge and ReturnThrowCharge.
    /// </summary>
    static float ownThrow;

    // Sounds played while the carrier uses an item go out to the rider.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Item), "FinishCastPrimary")]
    static void RelayUseSound(Item __instance, out bool __state) => __state = Enter(__instance);

    /// <summary>
    /// A finalizer runs even when the patched method throws, so every counted Enter is matched by
    /// one Leave.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Item), "FinishCastPrimary")]
    static void EndUseSound(bool __state) => Leave(__state);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(RopeShooter), "OnPrimaryFinishedCast")]
    static void RelayRopeShot(RopeShooter __instance, out bool __state) => __state = Enter(__instance.item);

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(RopeShooter), "OnPrimaryFinishedCast")]
    static void EndRopeShot(bool __state) => Leave(__state);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(RescueHook), "Fire")]
    static void RelayHookShot(RescueHook __instance, out bool __state) => __state = Enter(__instance.item);

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(RescueHook), "Fire")]
    static void EndHookShot(bool __state) => Leave(__state);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Action_RaycastDart), "FireDart")]
    static void RelayDartShot(Action_RaycastDart __instance, out bool __state) => __state = Enter(__instance.item);

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Action_RaycastDart), "FireDart")]
    static void EndDartShot(bool __state) => Leave(__state);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Action_WarpToRandomPlayer), "RunAction")]
    static void RelayWarp(Action_WarpToRandomPlayer __instance, out bool __state) => __state = Enter(__instance.item);

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Action_WarpToRandomPlayer), "RunAction")]
    static void EndWarp(bool __state) => Leave(__state);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Candle), "ToggleCandle")]
    static void RelayCandle(Candle __instance, out bool __state) => __state = Enter(__instance.item);

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Candle), "ToggleCandle")]
    static void EndCandle(bool __state) => Leave(__state);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Lantern), "ToggleLantern")]
    static void RelayLantern(Lantern __instance, out bool __state) => __state = Enter(__instance.item);

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Lantern), "ToggleLantern")]
    static void EndLantern(bool __state) => Leave(__state);

    // The shake of an item whose cast has finished.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemVFX), "Shake")]
    static void RelayDoneSound(ItemVFX __instance, out bool __state)
        => __state = __instance.item != null && __instance.item.finishedCast && Enter(__instance.item);

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(ItemVFX), "Shake")]
    static void EndDoneSound(bool __state) => Leave(__state);

    /// <summary>
    /// Counts a use only for the local player's own held item, and only while they are a carrier
    /// with a partner. It returns whether it counted, so Leave decrements exactly once.
    /// </summary>
    static bool Enter(Item item)
    {
        if (item == null) return false;

        Character me = Character.localCharacter;
        if (me == null || item.holderCharacter != me) return false;
        if (PairRoster.RoleOf(me) != PairRole.Carrier) return false;
        if (!PairRoster.TryGetPartner(me, out _)) return false;

        // This is a count, not a flag. With one patched call inside another, the inner Leave keeps
        // relaying on until the outer one ends.
        relaying++;
        return true;
    }

    static void Leave(bool entered)
    {
        if (entered) relaying--;
    }

    // Every sound the game plays is offered here; only those played during a relayed use are sent.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SFX_Instance), "Play", new[] { typeof(Vector3) })]
    static void SendPlayed(SFX_Instance __instance, Vector3 pos) => Send(__instance, pos);

    /// <summary>
    /// Harmony binds arguments by name, so pos and position must stay the patched overloads' own
    /// parameter names.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(SFX_Instance), "Play", new[] { typeof(Vector3), typeof(Transform) })]
    static void SendPlayedFollowing(SFX_Instance __instance, Vector3 position) => Send(__instance, position);

    static void Send(SFX_Instance sound, Vector3 position)
    {
        if (relaying <= 0) return;
        if (!PairRoster.TryGetPartner(Character.localCharacter, out Character partner)) return;

        // The same sound played again within ResendSeconds is not sent twice.
        if (LastSent.TryGetValue(sound.name, out float at) && Time.unscaledTime - at < ResendSeconds) return;
        // The gate is checked after the duplicate test, so repeats spend no allowance. LastSent is
        // stamped only for sounds that actually go out.
        if (!SendGate.Take(Time.unscaledTimeAsDouble)) return;
        LastSent[sound.name] = Time.unscaledTime;

        // Goes reliably to the partner's actor only. The name sent is the object's name, which is
        // what Find matches on.
        PhotonNetwork.RaiseEvent(
            SoundEvent,
            new object[] { sound.name, position },
            new RaiseEventOptions { TargetActors = new[] { PairRoster.ActorOf(partner) } },
            SendOptions.SendReliable);
    }

    // The name picks one of the game's own sounds, played where the carrier heard it.
    internal static void Receive(EventData photonEvent)
    {
        if (photonEvent.Code != SoundEvent) return;
        // Malformed payloads are dropped. Non-finite coordinates never reach Play.
        if (photonEvent.CustomData is not object[] data || data.Length != 2) return;
        if (data[0] is not string name || !WireLimits.IsText(name)) return;
        if (data[1] is not Vector3 pos) return;
        if (!WireLimits.IsFinite(pos.x) ||
            !WireLimits.IsFinite(pos.y) ||
            !WireLimits.IsFinite(pos.z)) return;

        Character observed = RiderHud.ObservedCarrier();
        // Only the carrier this rider is observing now may make sounds play here.
        if (observed == null || photonEvent.Sender != PairRoster.ActorOf(observed)) return;

        // A flood of sounds is capped like the sending side.
        if (!SoundGate.Take(Time.unscaledTimeAsDouble)) return;

        SFX_Instance sound = Find(name);
        if (sound != null) sound.Play(pos);
        else Plugin.Verbose($"No sound named {name} to play for the Rider.");
    }

    // Sounds are looked up by their object's name.
    static readonly Dictionary<string, SFX_Instance> ByName = new();
    /// <summary>
    /// One entry per distinct sound name sent, keyed the same way as ByName.
    /// </summary>
    static readonly Dictionary<string, float> LastSent = new();
    static readonly RateGate SoundGate = new(8d, 8d);
    static readonly RateGate SendGate = new(8d, 8d);

    static SFX_Instance Find(string name)
    {
        // A destroyed Unity object compares equal to null, so a cached sound destroyed since
        // counts as a miss.
        if (ByName.TryGetValue(name, out SFX_Instance known) && known != null) return known;

        // A miss rescans all loaded sounds at most every three seconds.
        if (Time.unscaledTime < nextLookup) return null;
        // Set before scanning, so a name that is still missing after the rescan waits the full
        // three seconds again.
        nextLookup = Time.unscaledTime + 3f;

        // Clearing drops destroyed entries. When several sounds share a name, the last one found
        // wins.
        ByName.Clear();
        foreach (SFX_Instance instance in Resources.FindObjectsOfTypeAll<SFX_Instance>())
            ByName[instance.name] = instance;

        return ByName.TryGetValue(name, out known) ? known : null;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemAudioManager), "Update")]
    static void LendThrowCharge(ItemAudioManager __instance)
    {
        Character observed = RiderHud.ObservedCarrier();
        if (observed == null || __instance.character != observed) return;

        // Marks that a value was lent, so ReturnThrowCharge restores only then. It restores even
        // if Update throws.
        lentThrow = true;
        ownThrow = observed.refs.items.throwChargeLevel;
        observed.refs.items.throwChargeLevel = SharedViewHud.RiderThrowShown;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(ItemAudioManager), "Update")]
    static void ReturnThrowCharge(ItemAudioManager __instance)
    {
        if (!lentThrow) return;
        lentThrow = false;
        __instance.character.refs.items.throwChargeLevel = ownThrow;
    }

    // The charge effect of the carrier's held antizooka plays for the rider
    // while the rider sees it being used, and stops when that ends.
    internal static void Keep()
    {
        // Null when this player is not a rider with a carrier, the carrier holds nothing, or the
        // held item has no antizooka action.
        Peak.Action_Antizooka zooka = RiderView.TryGetCarrierOfLocalRider(out Character carrier)
            ? (carrier.data.currentItem != null
                ? carrier.data.currentItem.GetComponent<Peak.Action_Antizooka>()
                : null)
            : null;

        bool charging = zooka != null && UseFeedback.RiderSeesUse;

        // The effect starts only when the antizooka changes, and the old one is stopped first so
        // two never play at once.
        if (charging && chargingAntizooka != zooka)
        {
            StopCharge();
            chargingAntizooka = zooka;
            zooka.PlayChargeFX();
        }
        else if (!charging && chargingAntizooka != null)
        {
            StopCharge();
        }
    }

    static void StopCharge()
    {
        if (chargingAntizooka != null) chargingAntizooka.StopChargeFX();
        chargingAntizooka = null;
    }
}

// Runs the charge effect's upkeep every frame.
sealed class SharedViewSoundsKeeper : MonoBehaviour
{
    void Update()
    {
        try
        {
            SharedViewSounds.Keep();
        }
        catch (System.Exception e)
        {
            // The exception is reported and swallowed here so it does not leave this Update.
            Guard.Report(nameof(SharedViewSounds) + "." + nameof(SharedViewSounds.Keep), e);
        }
    }
}
