using BetterCoop.Core;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

// The rider's view of the carrier's item use: the progress ring and the item prompts.
// Climbing and use share one ring.
namespace BetterCoop.Features;

[HarmonyPatch]
[HarmonyWrapSafe]
static class UseFeedback
{
    /// <summary>
    /// Photon event code for progress, distinct from the sound event 189.
    /// </summary>
    const byte ProgressEvent = 187;

    internal static bool RiderSeesUse => RiderProgress.IsActive(Time.unscaledTime);
    internal static float RiderProgressShown => RiderProgress.Display(Time.unscaledTime);
    static readonly ProgressFeed Feed = new();
    static readonly ProgressSmoother RiderProgress = new();

    internal static void SendFromCarrier()
    {
        Character me = Character.localCharacter;
        if (me == null || PairRoster.RoleOf(me) != PairRole.Carrier ||
            !PairRoster.TryGetPartner(me, out Character rider))
        {
            // Whenever this player is not a partnered carrier, the feed is reset.
            Feed.Reset();
            return;
        }

        // Sent reliably only when its arrival matters.
        float progress = ProgressOf(me);
        if (!Feed.ShouldSend(progress, Time.unscaledTime, out bool arrivalMatters)) return;

        PhotonNetwork.RaiseEvent(
            ProgressEvent,
            progress,
            new RaiseEventOptions { TargetActors = new[] { PairRoster.ActorOf(rider) } },
            arrivalMatters ? SendOptions.SendReliable : SendOptions.SendUnreliable);
    }

    internal static void Receive(EventData photonEvent)
    {
        if (photonEvent.Code != ProgressEvent) return;
        // The payload must be a boxed float; anything else is ignored.
        if (photonEvent.CustomData is not float progress) return;
        Character observed = RiderHud.ObservedCarrier();
        if (observed == null || photonEvent.Sender != PairRoster.ActorOf(observed)) return;
        if (!WireLimits.IsFinite(progress)) return;
        // Clamped on arrival, since the sender's value is not bounded here.
        RiderProgress.Receive(Mathf.Clamp01(progress), Time.unscaledTime);
    }

    static float ProgressOf(Character character)
    {
        Item item = character.data.currentItem;
        float castProgress = item != null && item.shouldShowCastProgress ? item.progress : 0f;
        // Whichever is further along wins, then it is clamped. Cast progress 0.3 with spike
        // progress 0.8 gives 0.8. Items that hide cast progress count as 0.
        return Mathf.Clamp01(Mathf.Max(castProgress, character.refs.items.climbingSpikeCastProgress));
    }

    // While the rider watches, the ring shows the carrier's progress instead of the rider's own.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(UI_UseItemProgress), "UpdateFillAmount")]
    static bool ShowCarrierProgress(UI_UseItemProgress __instance, ref bool __result)
    {
        if (RiderHud.ObservedCarrier() == null)
        {
            // Cleared when not watching, so an old value is not shown at the next watch.
            RiderProgress.Reset();
            return true;
        }

        // The smoothed value is for display only.
        float progress = RiderProgress.Display(Time.unscaledTime);
        // A progress of 0 hides the ring. Returning false skips the game's own fill update.
        __result = progress > 0f;
        if (__result) __instance.fill.fillAmount = progress;
        return false;
    }

    // A watching rider gets no interact prompts of their own.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GUIManager), "RefreshInteractablePrompt")]
    static void RiderSeesNamesOnly(GUIManager __instance)
    {
        if (RiderHud.ObservedCarrier() == null) return;

        __instance.interactPromptPrimary.SetActive(false);
        __instance.interactPromptSecondary.SetActive(false);
        __instance.interactPromptHold.SetActive(false);
    }

    // A watching rider sees the prompts for the carrier's held item; a carrier
    // with a partner has their item prompts hidden.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GUIManager), "UpdateItemPrompts")]
    static void SplitItemPrompts(GUIManager __instance)
    {
        Character observed = RiderHud.ObservedCarrier();
        if (observed != null)
        {
            ShowUsePrompts(__instance, observed.data.currentItem);
            return;
        }

        Character local = Character.localCharacter;
        if (local == null || PairRoster.RoleOf(local) != PairRole.Carrier ||
            !PairRoster.TryGetPartner(local, out _)) return;

        __instance.itemPromptMain.gameObject.SetActive(false);
        __instance.itemPromptSecondary.gameObject.SetActive(false);
        __instance.itemPromptScroll.gameObject.SetActive(false);
    }

    // The game's own lines and conditions for an item's uses, written into its three slots.
    static void ShowUsePrompts(GUIManager gui, Item item)
    {
        // With nothing held, the prompts stay as the game left them.
        if (item == null) return;

        Item.ItemUIData data = item.UIData;
        gui.itemPromptMain.text = gui.GetMainInteractPrompt(item);
        gui.itemPromptSecondary.text = gui.GetSecondaryInteractPrompt(item);
        gui.itemPromptScroll.text = LocalizedText.GetText(data.scrollInteractPrompt, true);
        gui.itemPromptMain.gameObject.SetActive(data.hasMainInteract && item.CanUsePrimary());
        gui.itemPromptSecondary.gameObject.SetActive(data.hasSecondInteract && !data.hideSecondInteract && item.CanUseSecondary());
        gui.itemPromptScroll.gameObject.SetActive(data.hasScrollingInteract);
    }
}
