using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Realtime;
using UnityEngine;

namespace BetterCoop.Net;

/// <summary>
/// Drops writes to the room's properties that only the master client may make, and writes
/// to another player's properties that only that player or the master client may make.
/// They arrive as property-change events; writes from the master client pass untouched.
///
/// A warning is written to the log for each drop, at most one per NoteSeconds.
/// </summary>
[HarmonyPatch]
internal static class ForeignWrites {
    // Keys on a player's own properties that only that player or the master client may write.
    private static readonly string[] OwnKeys = {
        "BetterCoop.Version",
        "BetterCoop.Protocol",
        "BetterCoop.Role",
        "BetterCoop.SwapRequest",
    };

    private static double nextNote;
    private const double NoteSeconds = 10d;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(LoadBalancingClient), nameof(LoadBalancingClient.OnEvent))]
    private static void DropForeign(LoadBalancingClient __instance, EventData photonEvent) {
        try {
            if (photonEvent.Code != EventCode.PropertiesChanged ||
                __instance.CurrentRoom is not { } room ||
                photonEvent[ParameterCode.Properties] is not Hashtable changed) {
                return;
            }

            // No target means the change is to the room's properties; a target that is not an int
            // also counts as the room.
            int target = photonEvent.Parameters.ContainsKey(ParameterCode.TargetActorNr)
                ? photonEvent[ParameterCode.TargetActorNr] as int? ?? 0
                : 0;
            int sender = photonEvent.Sender;
            int authority = room.MasterClientId;

            // The master client may write anything, so its changes are not inspected.
            if (sender == authority) {
                return;
            }

            if (target == 0) {
                var dropped = Drop(changed, RoomWrites.KeptKeys);
                if (dropped != null) {
                    RoomWrites.Forged(dropped);
                    Note($"Player {sender} wrote the room's {string.Join(", ", dropped)}, " +
                         $"which only the Troop Leader writes; dropped.");
                }
            } else if (sender != target) {
                var dropped = Drop(changed, OwnKeys);
                if (dropped != null) {
                    Note($"Player {sender} wrote player {target}'s {string.Join(", ", dropped)}, " +
                         $"which only that player or the Troop Leader writes; dropped.");
                }
            }
        } catch (Exception ex) {
            // Caught here, so a fault in the check never stops OnEvent from handling the event.
            Guard.Report("ForeignWrites.DropForeign", ex);
        }
    }

    /// <summary>Removes any of keys a foreign write tried to set; null when none were present.</summary>
    private static List<string> Drop(Hashtable properties, IReadOnlyList<string> keys) {
        List<string> dropped = null;
        for (int i = 0; i < keys.Count; i++) {
            if (properties.ContainsKey(keys[i])) {
                properties.Remove(keys[i]);
                (dropped ??= new List<string>()).Add(keys[i]);
            }
        }
        return dropped;
    }

    private static void Note(string message) {
        double now = Time.realtimeSinceStartupAsDouble;
        // Only the warning is throttled; every forged write is still dropped.
        if (now < nextNote) {
            return;
        }
        nextNote = now + NoteSeconds;
        Plugin.Log.LogWarning(message);
    }
}
