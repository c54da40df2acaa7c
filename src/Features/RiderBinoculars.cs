/*
 * Lets the observing Rider see through its Carrier's binoculars. The ToggleUseRPC postfix
 * remembers the binocular action when the observed Carrier opens a non-prop pair, and forgets it
 * on close. Each Keep call switches the overlay feature and camera override only when the wanted
 * action differs from the one shown. Zoom applies the local player's scroll input to the shown
 * binoculars' camera.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterCoop.Features
{
    [HarmonyPatch]
    [HarmonyWrapSafe]
    internal static class RiderBinoculars
    {
        /// <summary>
        /// Last action opened by the observed Carrier; shown is the one whose overlay and camera
        /// override are currently applied here.
        /// </summary>
        private static Action_ShowBinocularOverlay opened;
        private static Action_ShowBinocularOverlay shown;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Action_ShowBinocularOverlay), "ToggleUseRPC")]
        private static void NoteCarrierBinoculars(Action_ShowBinocularOverlay __instance, bool open)
        {
            var carrier = RiderHud.ObservedCarrier();
            if (carrier == null || __instance.item.holderCharacter != carrier || __instance.isProp)
            {
                return;
            }
            opened = open ? __instance : null;
        }

        internal static void Keep()
        {
            var carrier = RiderHud.ObservedCarrier();
            // The view is wanted only while the observed Carrier still holds the same item that
            // was opened.
            var wanted = opened != null && carrier != null && carrier.data.currentItem == opened.item ? opened : null;
            if (wanted == shown)
            {
                return;
            }

            if (shown != null)
            {
                shown.featureManager.setFeatureActive(false);
                // The camera override is cleared only if it is still this one, so an override set
                // elsewhere is kept.
                if (MainCamera.instance.camOverride == shown.cameraOverride)
                {
                    MainCamera.instance.SetCameraOverride(null);
                }
            }
            if (wanted != null)
            {
                wanted.featureManager.setFeatureActive(true);
                MainCamera.instance.SetCameraOverride(wanted.cameraOverride);
            }
            Plugin.Verbose($"Rider binocular view {(wanted != null ? "open" : "closed")}.");
            shown = wanted;
            // Forgetting the opened action on close means switching back to that item later does
            // not reopen the view.
            if (wanted == null)
            {
                opened = null;
            }
        }

        internal static void Zoom(CharacterInput input)
        {
            // Zoom acts only while a view is shown and its item has a binoculars component.
            if (shown == null || shown.item.GetComponentInChildren<Actions_Binoculars>() is not Actions_Binoculars binoculars)
            {
                return;
            }
            // Wheel scrolling applies only with keyboard and mouse. Forward scroll and the forward
            // button pass a negative amount, backward a positive one, and the buttons scale by
            // Time.deltaTime for a per-second rate.
            if (input.scrollInput != 0 && Zorro.ControllerSupport.InputHandler.GetCurrentUsedInputScheme() == Zorro.ControllerSupport.InputScheme.KeyboardMouse)
            {
                binoculars.cameraOverride.AdjustFOV(-input.scrollInput * binoculars.scrollSpeed);
            }
            if (input.scrollForwardIsPressed)
            {
                binoculars.cameraOverride.AdjustFOV(-binoculars.scrollSpeedButton * Time.deltaTime);
            }
            if (input.scrollBackwardIsPressed)
            {
                binoculars.cameraOverride.AdjustFOV(binoculars.scrollSpeedButton * Time.deltaTime);
            }
        }
    }
}
