using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

namespace BetterCoop.Net;

/// <summary>Names the player every RPC arrives from, in one place for every trust check.</summary>
[HarmonyPatch]
internal static class RpcSender
{
    /// <summary>The player the RPC being executed arrived from, or null when there is none.</summary>
    internal static Photon.Realtime.Player Current { get; private set; }

    private static MethodBase Target() =>
        AccessTools.Method(typeof(PhotonNetwork), "ExecuteRpc");

    private static bool Prepare()
    {
        if (Target() == null)
        {
            Plugin.Log.LogWarning(
                "PUN has no ExecuteRpc to read RPC senders from; RPCs without a sender are not checked.");
            // False makes Harmony skip this patch, so Current stays null for every RPC.
            return false;
        }
        return true;
    }

    private static MethodBase TargetMethod() => Target();

    /// <summary>
    /// Harmony binds sender by ExecuteRpc's parameter name; the outer sender is kept so a nested
    /// RPC hands it back.
    /// </summary>
    private static void Prefix(Photon.Realtime.Player sender, out Photon.Realtime.Player __state)
    {
        __state = Current;
        Current = sender;
    }

    /// <summary>
    /// A finalizer also runs when the RPC throws, so Current is restored either way.
    /// </summary>
    private static void Finalizer(Photon.Realtime.Player __state) => Current = __state;
}
