using HarmonyLib;
using Photon.Pun;
using System;
using UnityEngine;

namespace BetterCoop.Ui.Paper
{
    /// Paints one missing photograph at a time, now and then, and releases
    /// the ones that have been forgotten.
    internal sealed class PhotoDarkroom : MonoBehaviour
    {
        private const float Pause = 0.3f;
        private float next;

        /// Asked for more work when no passenger's photograph is missing.
        public static Func<bool> More { get; set; }

        private void Update()
        {
            // At most one pass every 0.3 s of unscaled time, so pausing the game does not stop it.
            if (Time.unscaledTime < next)
                return;
            next = Time.unscaledTime + Pause;

            try
            {
                // Retired photographs are released first, whether or not
                // there is anything to paint.
                PhotoStudio.Sweep();

                if (!PhotoStudio.Working)
                    return;

                // The passengers first, and only whilst somebody is here at
                // all; one photograph per pass.
                if (PhotonNetwork.InRoom && LivePortraits.WarmOne())
                    return;

                // Reached only when no passenger photograph was painted this pass. With no handler
                // set, nothing happens.
                More?.Invoke();
            }
            catch (Exception e)
            {
                // Runs every pass, so it stops after reporting once.
                Guard.Report("PhotoDarkroom", e);
                enabled = false;
            }
        }
    }
}
