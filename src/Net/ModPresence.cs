using BetterCoop.Core;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace BetterCoop.Net;

/// <summary>
/// Publishes this player's mod version, protocol, role preference and climb-input mode on
/// their player properties while in a room, and reads other players' published values.
/// </summary>
internal sealed class ModPresence : MonoBehaviourPunCallbacks {
    // How often a changed preference is put on the wire.
    private const float PublishSeconds = 0.5f;
    private static bool publishWanted;
    private static float nextPublish;

    /// <summary>How often the local climb-toggle reading is checked against what was published.</summary>
    private const float SettingCheckSeconds = 1f;
    /// <summary>The climb-toggle value last sent, so an unchanged reading costs nothing.</summary>
    private static bool? publishedClimbToggle;
    private static float nextSettingCheck;

    /// <summary>The mod version a player published, if it is a string of at most 32 characters.</summary>
    public static string VersionOf(Photon.Realtime.Player player) =>
        player.CustomProperties.TryGetValue("BetterCoop.Version", out object value) &&
        value is string version && version.Length <= 32
            ? WireLimits.Name(version, string.Empty)
            : null;

    /// <summary>A player's published role preference; Random when nothing was published.</summary>
    public static RolePreference RoleOf(Photon.Realtime.Player player) =>
        player.CustomProperties.TryGetValue("BetterCoop.Role", out object value) && value is byte role &&
        System.Enum.IsDefined(typeof(RolePreference), role)
            ? (RolePreference)role
            : RolePreference.Random;

    /// <summary>Whether a player published that they climb with the toggle input.</summary>
    public static bool ClimbTogglesOf(Photon.Realtime.Player player) {
        // Missing or not a bool reads as false.
        return player.CustomProperties.TryGetValue("BetterCoop.ClimbToggle", out object value)
            && value is bool toggle && toggle;
    }

    /// <summary>
    /// The preference this mod pairs by, for one player: what they published, or Random
    /// when the run does not follow role preferences.
    /// </summary>
    public static RolePreference PairingRoleOf(Photon.Realtime.Player player) =>
        RunRules.FollowRolePreferences ? RoleOf(player) : RolePreference.Random;

    private void Start() {
        // Only flags the change; Update sends it, at most once per PublishSeconds.
        CoopConfig.RolePreference.SettingChanged += (_, _) => publishWanted = true;
    }

    /// <summary>
    /// Announces the choice on the way in, one property package for everyone in the room.
    /// </summary>
    public override void OnJoinedRoom() {
        try {
            Publish();
        } catch (System.Exception ex) {
            Guard.Report("ModPresence.OnJoinedRoom", ex);
        }
    }

    private void Update() {
        // A changed preference is published at most once per PublishSeconds.
        if (publishWanted && UnityEngine.Time.unscaledTime >= nextPublish) {
            // Cleared even outside a room, where Publish does nothing; OnJoinedRoom publishes on
            // the way in anyway.
            publishWanted = false;
            nextPublish = UnityEngine.Time.unscaledTime + PublishSeconds;
            Publish();
        }

        // The climb-input setting is read rather than hooked: it is the game's own, and
        // a change to it re-advertises only when the reading actually moved.
        if (UnityEngine.Time.unscaledTime < nextSettingCheck) {
            return;
        }
        nextSettingCheck = UnityEngine.Time.unscaledTime + SettingCheckSeconds;
        // publishedClimbToggle is null until the first publish, so the first check in a room
        // publishes whatever the reading.
        if (PhotonNetwork.InRoom && LocalClimbToggles() != publishedClimbToggle) {
            Publish();
        }
    }

    /// <summary>Whether this player's own climb-input setting is the toggle input.</summary>
    private static bool LocalClimbToggles() {
        ClimbInputSetting setting = GameHandler.Instance?.SettingsHandler?.GetSetting<ClimbInputSetting>();
        return setting != null && setting.Value == ClimbInputSetting.InputMode.Toggle;
    }

    /// <summary>Here too, in case the component is enabled again within the same room.</summary>
    public override void OnEnable() {
        base.OnEnable();
        // Publish returns at once outside a room, so enabling there sends nothing.
        Publish();
    }

    private static void Publish() {
        if (!PhotonNetwork.InRoom) {
            return;
        }
        // Every publish sends all four keys, so a change to any one re-sends them all.
        var properties = new Hashtable {
            ["BetterCoop.Version"] = "0.7.1",
            ["BetterCoop.Protocol"] = RoomProtocol.Current,
            ["BetterCoop.Role"] = (byte)CoopConfig.RolePreference.Value,
            ["BetterCoop.ClimbToggle"] = LocalClimbToggles(),
        };
        // Taken from what is sent, so the check in Update compares against the wire, not a second
        // reading.
        publishedClimbToggle = (bool)properties["BetterCoop.ClimbToggle"];
        PhotonNetwork.LocalPlayer.SetCustomProperties(properties);
    }
}
