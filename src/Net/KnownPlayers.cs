using System.Collections.Generic;
using BetterCoop.Core;
using Photon.Pun;
using Photon.Realtime;

namespace BetterCoop.Net;

/// <summary>
/// Who is who by actor number: each player's identity and name as they announced them.
/// </summary>
internal static class KnownPlayers {
    // Generous for any room, bounded so a flood of join and leave events cannot grow it forever.
    private const int MaxKept = 256;

    private static readonly Dictionary<int, string> UserIds = new Dictionary<int, string>();
    private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();

    /// <summary>Keeps a player's announced identity and name.</summary>
    public static void Remember(Photon.Realtime.Player player) {
        if (player == null) {
            return;
        }
        string id = IdOf(player);
        // At 256 entries no new actor is added, but one already kept still updates.
        if (WireLimits.IsId(id) && (UserIds.Count < MaxKept || UserIds.ContainsKey(player.ActorNumber))) {
            UserIds[player.ActorNumber] = id;
        }
        KeepName(player);
    }

    private static void KeepName(Photon.Realtime.Player player) {
        string name = WireLimits.Name(player.NickName, string.Empty);
        // An empty name is never kept, so NameOf falls back for that player.
        if (name.Length > 0 && (Names.Count < MaxKept || Names.ContainsKey(player.ActorNumber))) {
            Names[player.ActorNumber] = name;
        }
    }

    /// <summary>The id this player is known by.</summary>
    public static string IdOf(Photon.Realtime.Player player) => DevHooks.ScoutId(player);

    /// <summary>This player's name as they announced it, falling back to their nickname.</summary>
    public static string NameOf(Photon.Realtime.Player player, int actor) {
        if (player != null) {
            // Each lookup refreshes the kept name from the player's current nickname.
            KeepName(player);
        }
        // Kept name first, then the nickname, then the actor number: actor 7 with neither reads
        // "#7".
        return Names.TryGetValue(actor, out string name) ? name : WireLimits.Name(player?.NickName, $"#{actor}");
    }

    /// <summary>This player's name, falling back to their actor number.</summary>
    public static string NameOf(int actor) => NameOf(PhotonNetwork.CurrentRoom?.GetPlayer(actor), actor);

    /// <summary>Forgets every name. Actor numbers are reused, so this comes with the room.</summary>
    public static void Clear() {
        UserIds.Clear();
        Names.Clear();
    }

    /// <summary>This player's platform identity, if they announced one.</summary>
    public static string UserIdOf(int actor) => UserIds.TryGetValue(actor, out string id) ? id : null;
}
