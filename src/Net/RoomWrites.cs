using System.Collections.Generic;
using System.Linq;
using BetterCoop.Core;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace BetterCoop.Net;

/// <summary>
/// Guards the room properties this mod keeps: only the Troop Leader's word stands, and a write
/// to them by anyone else is put back a beat after it arrives.
/// </summary>
internal sealed class RoomWrites : MonoBehaviourPunCallbacks
{
    /// <summary>Keys only the Troop Leader's word may change.</summary>
    private static readonly string[] Kept =
    {
        "BetterCoop.Protocol", "BetterCoop.Rules", "BetterCoop.Pairs", "BetterCoop.Plan", "BetterCoop.Operation",
        "BetterCoop.Assignment", "BetterCoop.Handover", "BetterCoop.Parted", "BetterCoop.ShuffleClock",
        "BetterCoop.Record", "BetterCoop.Report",
    };

    /// <summary>
    /// Holds what we wrote to each kept key and when; IsOwn and Restore read from it.
    /// </summary>
    private static readonly RoomWard Ward = new();
    private const double PutBackSeconds = 0.5;
    private static double nextPutBack;
    private static double nextWarning;
    private static readonly HashSet<string> Changed = new();

    /// <summary>Keys to put back whether or not the room's value reads as ours.</summary>
    private static readonly HashSet<string> Dropped = new();

    internal static IReadOnlyList<string> KeptKeys => Kept;

    private static double Now => Time.realtimeSinceStartupAsDouble;

    /// <summary>Writes to the room, noting each kept key's value as our own.</summary>
    public static void Set(Hashtable properties)
    {
        double now = Now;
        foreach (object key in properties.Keys)
            if (key is string name && Kept.Contains(name)) Ward.Wrote(name, properties[key], now);
        PhotonNetwork.CurrentRoom.SetCustomProperties(properties);
    }

    /// <summary>Our latest word for a kept key, false when we are not the Troop Leader or wrote none.</summary>
    public static bool TryOwn(string key, out object value)
    {
        value = null;
        return PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && Ward.TryLatest(key, out value);
    }

    /// <summary>True when the room's current value for a key is one we wrote.</summary>
    public static bool IsOwn(string key) =>
        Ward.IsOwn(key,
            PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties
                .TryGetValue(key, out var value) ? value : null,
            Now);

    /// <summary>Marks keys to be put back at the next chance, whatever the room holds; Troop Leader only.</summary>
    public static void Forged(IEnumerable<string> keys)
    {
        // Only the Troop Leader puts values back, so no other player's marks are taken.
        if (!PhotonNetwork.IsMasterClient) return;
        foreach (string key in keys)
        {
            Changed.Add(key);
            Dropped.Add(key);
        }
    }

    /// <summary>Takes the room's kept values as trusted when we lead it.</summary>
    public override void OnJoinedRoom() =>
        Run("RoomWrites.OnJoinedRoom", TrustIfLeading);

    /// <summary>Forgets our record when we lost the lead, and trusts the room's values when we hold it.</summary>
    public override void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient) =>
        Run("RoomWrites.OnMasterClientSwitched", () =>
        {
            // A player who lost the lead drops its record; a later lead starts again from the
            // room's values.
            if (!PhotonNetwork.IsMasterClient) Forget();
            TrustIfLeading();
        });

    public override void OnLeftRoom() => Forget();

    private static void Forget()
    {
        Ward.Clear();
        Changed.Clear();
        Dropped.Clear();
    }

    /// <summary>Puts back pending changes once the delay has passed.</summary>
    private void Update() => Run("RoomWrites.Update", PutBackNow);

    public override void OnRoomPropertiesUpdate(Hashtable changed) =>
        Run("RoomWrites.OnRoomPropertiesUpdate", () => PutBack(changed));

    private static void Run(string site, System.Action action)
    {
        try
        {
            action();
        }
        catch (System.Exception exception)
        {
            Guard.Report(site, exception);
        }
    }

    /// <summary>
    /// Stamps a protocol this copy can read over a room without one, clearing its other kept
    /// values and publishing our rules; otherwise trusts every kept value the room holds.
    /// </summary>
    private static void TrustIfLeading()
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        // A room without a readable protocol is wiped, not trusted.
        if (!RoomProtocol.Readable)
        {
            var cleanup = new Hashtable
                { ["BetterCoop.Protocol"] = RoomProtocol.Current };
            foreach (string key in Kept)
                if (key != "BetterCoop.Protocol" && PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(key))
                    cleanup[key] = null;
            // The rules go in the same write, so the stamped room is never left without them.
            cleanup["BetterCoop.Rules"] = RunRules.Local;
            Plugin.Verbose(
                $"Stamped the room with protocol {RoomProtocol.Current} (was {RoomProtocol.OfRoom()?.ToString() ?? "none"}) and cleared its other values.");
            Set(cleanup);
            return;
        }
        var kept = new List<KeyValuePair<string, object>>();
        foreach (string key in Kept)
            if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object value))
                kept.Add(new KeyValuePair<string, object>(key, value));
        // Trusted values count as ours, so another player's later write is put back to them.
        Ward.Trust(kept, Now);
    }

    /// <summary>Marks each kept key a properties update set to a value not ours.</summary>
    private static void PutBack(Hashtable changed)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        double now = Now;
        foreach (string key in Kept)
            if (changed.ContainsKey(key) && !Ward.IsOwn(key, changed[key], now)) Changed.Add(key);
        // Within the delay this returns early and Update retries, so a burst of writes is put back
        // once.
        PutBackNow();
    }

    /// <summary>Rewrites the room's copy of anything changed past the delay and not ours.</summary>
    private static void PutBackNow()
    {
        double now = Now;
        if (Changed.Count == 0 || now < nextPutBack || !PhotonNetwork.InRoom) return;
        if (!PhotonNetwork.IsMasterClient)
        {
            // Putting back is the new Troop Leader's task, so pending marks are dropped.
            Changed.Clear();
            Dropped.Clear();
            return;
        }
        var restored = new Hashtable();
        foreach (string key in Changed)
        {
            // Read again now: a key already back at our value needs no write.
            object current = PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out object value)
                ? value
                : null;
            // Dropped keys are restored even when the room's value reads as ours.
            if (Dropped.Contains(key) || !Ward.IsOwn(key, current, now)) restored[key] = Ward.Restore(key);
        }
        Changed.Clear();
        Dropped.Clear();
        // At most one put-back each half second: after one at 3.0 s, the next waits until 3.5 s.
        nextPutBack = now + PutBackSeconds;
        if (restored.Count == 0) return;
        if (now >= nextWarning)
        {
            // The warning shows at most once every ten seconds, however often values are put back.
            nextWarning = now + 10d;
            Plugin.Log.LogWarning(
                $"Another player changed {string.Join(", ", restored.Keys.Cast<object>())}; the Troop Leader put it back.");
        }
        // Set notes the restored values as ours, so their echo is not put back again.
        Set(restored);
    }
}
