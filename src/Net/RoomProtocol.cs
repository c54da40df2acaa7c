using Photon.Pun;
using Photon.Realtime;

namespace BetterCoop.Net;

/// <summary>
/// Which version of this mod's room protocol the players and the room advertise.
/// </summary>
internal static class RoomProtocol {
    /// <summary>
    /// The protocol version this mod writes and expects.
    /// </summary>
    public const int Current = 4;

    /// <summary>The protocol version a player is publishing on their own properties.</summary>
    public static int? Of(Photon.Realtime.Player player) => player.CustomProperties.TryGetValue("BetterCoop.Protocol", out var v) && v is int x ? x : null;

    /// <summary>
    /// Whether this player publishes the current protocol.
    /// </summary>
    public static bool Speaks(Photon.Realtime.Player player) => Of(player) == Current;

    /// <summary>
    /// The protocol version the room advertises, if any.
    /// </summary>
    public static int? OfRoom() => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue("BetterCoop.Protocol", out var v) && v is int x ? x : null;

    /// <summary>
    /// Whether this side may act on the room's shared keys: the room advertises the current
    /// protocol, and this player is the master client or the master client speaks it too.
    /// </summary>
    public static bool Readable {
        get {
            // The master client needs only the room's advertisement; anyone else also needs the
            // master client to publish Current.
            return OfRoom() == Current && (PhotonNetwork.IsMasterClient || PhotonNetwork.MasterClient is { } master && Speaks(master));
        }
    }

    /// <summary>
    /// Whether the local player, not being the master client, is in a room whose shared
    /// keys it may not yet act on.
    /// </summary>
    public static bool Resting => PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && !Readable;

    /// <summary>The authoritative copy of a shared key, once this side may act on it.</summary>
    public static bool TryGet(string key, out object value) {
        value = null;
        // Readable implies a room, so CurrentRoom is set when the lookup runs; value stays null
        // when it is not readable.
        return Readable && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out value);
    }

    /// <summary>
    /// The authoritative copy of a shared key, else null: TryGet's result without the
    /// out parameter.
    /// </summary>
    public static object Get(string key) => TryGet(key, out var value) ? value : null;
}
