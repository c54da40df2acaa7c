using System;
using UnityEngine;

namespace BetterCoop.Ui;

internal sealed class DisabledNotice : MonoBehaviour
{
    internal Func<string> Message = () => Strings.ModDisabled;

    private PlayerConnectionLog? shownOn;
    private float nextCheck;

    private void Update()
    {
        // Checks every two seconds of unscaled time, so pausing does not stop it.
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 2f;

        // The log is the game's own on-screen feed. It appears when the first player spawns.
        PlayerConnectionLog current = FindAnyObjectByType<PlayerConnectionLog>();
        // One notice per log instance. A new log after a scene change gets it again.
        if (current == null || current == shownOn) return;
        shownOn = current;
        string message = Message();
        Plugin.Log.LogInfo($"[Notice] {message}");
        CoopNotice.InGameLog(Strings.Prefixed(message), warning: true);
    }
}
