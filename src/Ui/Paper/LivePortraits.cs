using Photon.Pun;
using System;
using UnityEngine;
using Zorro.Core;

namespace BetterCoop.Ui.Paper
{
    /// A portrait that looks like the passenger it stands for.
    ///
    /// Taken with the passport's own method, but from our own spare figure,
    /// dressed as the person it is. Each look is painted once.
    internal sealed class LivePortraits : IPortraits
    {
        public Texture Photo(int actor) => Take(actor);
        /// <summary>
        /// With no saved look, skin index 0 is used.
        /// </summary>
        public Color Skin(int actor) => PhotoStudio.SkinColour(Data(actor)?.currentSkin ?? 0);

        // The look last painted for each passenger, and when.
        private static readonly System.Collections.Generic.Dictionary<int, (string look, float paintedAt)> Taken = new();
        private const float RetakeSeconds = 2f;

        /// Forgets every photograph taken for a passenger.
        internal static void ForgetAll()
        {
            foreach (var given in Taken.Values)
                PhotoStudio.Forget(given.look);
            Taken.Clear();
        }

        /// Paints one passenger's missing photograph, if there is one; true
        /// when it did.
        public static bool WarmOne()
        {
            // A leaver's look has nobody left to wear it.
            foreach (int actor in System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(Taken.Keys,
                    a => PhotonNetwork.CurrentRoom?.GetPlayer(a) == null)))
            {
                // The leavers are gathered into a list first, so Taken is not changed while its
                // keys are being walked.
                PhotoStudio.Forget(Taken[actor].look);
                Taken.Remove(actor);
            }
            // At most one photograph per call: the first passenger without one is painted, and the
            // method returns.
            foreach (var player in PhotonNetwork.PlayerList)
            {
                string look = Look(player.ActorNumber);
                if (look != null && !PhotoStudio.Has(look))
                {
                    Take(player.ActorNumber);
                    // Within two seconds of the last photo Take paints nothing, and the next
                    // passenger is tried.
                    if (PhotoStudio.Has(look))
                        return true;
                }
            }
            return false;
        }

        /// Their face, where one can be taken, dressed as they are; painted
        /// again when their look changes.
        private static Texture Take(int actor)
        {
            var player = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            if (player == null)
                return null;
            string look = Look(actor);
            if (look == null)
            {
                // No wearable look: the last photograph taken of them, while
                // it is still here.
                return Taken.TryGetValue(actor, out var old) && PhotoStudio.Has(old.look)
                    ? PhotoStudio.Take(old.look, _ => { })
                    : null;
            }
            float now = Time.unscaledTime;
            // `paintedAt` is when that look was painted. For example, if it was painted at 10.0 s
            // and changed at 11.0 s, the old photo is still shown; from 12.0 s on, the new look is
            // painted. Taken is not touched meanwhile.
            if (Taken.TryGetValue(actor, out var given) && given.look != look)
            {
                // Changed soon after the last look was painted: the last
                // look's photograph, while it is still here.
                if (now - given.paintedAt < RetakeSeconds && PhotoStudio.Has(given.look))
                    return PhotoStudio.Take(given.look, _ => { });
                // The old look's photograph is given up before the new one is painted.
                PhotoStudio.Forget(given.look);
            }
            else if (PhotoStudio.Has(look))
                return PhotoStudio.Take(look, _ => { });
            // Recorded before painting, so even a failed paint starts the two-second window.
            Taken[actor] = (look, now);
            return PhotoStudio.Take(look, model => model.UpdateDummy(player));
        }

        private static string Look(int actor)
        {
            var data = Data(actor);
            if (data == null || !Wearable(data))
                return null;
            // The actor number is part of the key, so two passengers dressed alike get separate
            // photographs. Any changed option gives a new key.
            return $"{actor}:{data.currentSkin}.{data.currentAccessory}.{data.currentEyes}." +
                   $"{data.currentMouth}.{data.currentOutfit}.{data.currentHat}." +
                   $"{data.currentSash}.{data.currentMedal}";
        }

        // -1 is "none" where that is allowed, as for hats; everything else
        // starts at 0.
        internal static bool InRange(int index, CustomizationOption[] list, int least = 0) =>
            list != null && index >= least && index < list.Length;

        /// Whether a saved look is within the game's options, so it dresses
        /// a figure cleanly.
        private static bool Wearable(CharacterCustomizationData d)
        {
            var c = Customization.Instance;
            if (c == null) return false;
            return InRange(d.currentSkin, c.skins)
                && InRange(d.currentAccessory, c.accessories)
                && InRange(d.currentEyes, c.eyes)
                && InRange(d.currentMouth, c.mouths)
                && InRange(d.currentOutfit, c.fits)
                && InRange(d.currentHat, c.hats, -1)
                && d.currentSash >= 0;
        }

        /// <summary>
        /// Any failure reading the saved data counts as no look.
        /// </summary>
        private static CharacterCustomizationData Data(int actor)
        {
            try
            {
                // The passenger's saved look.
                return GameHandler.GetService<PersistentPlayerDataService>()?
                    .PersistentPlayerDatas.TryGetValue(actor, out var data) == true
                    ? data?.customizationData
                    : null;
            }
            catch (Exception e) { Plugin.Verbose($"No look for {actor}: {e.Message}"); return null; }
        }
    }
}
