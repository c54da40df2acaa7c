// The host's part, on the stand-ins: what BepInEx and the game do to start the plug-in and bring
// the players to the island. Nothing here is the plug-in's own; the tests start it the same way.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BetterCoop;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

public static class Host
{
    /// <summary>The frame step the host runs at: 30 frames a second.</summary>
    public const float Frame = 1f / 30f;

    /// <summary>
    /// As BepInEx loads a plug-in: its config folder set, a manager object made, and the plug-in
    /// added to it, so that its Awake runs.
    /// </summary>
    public static Plugin Load(string configFolder)
    {
        Paths.ConfigPath = configFolder;
        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>The game's scene objects that the plug-in reads.</summary>
    public static AirportCheckInKiosk OpenAirport()
    {
        var game = new GameObject("GameHandler");
        game.AddComponent<GameHandler>();
        game.AddComponent<RunManager>();
        game.AddComponent<SFX_Player>();
        game.AddComponent<Customization>();
        new GameObject("MainCamera").AddComponent<MainCameraMovement>();
        new GameObject("GUIManager").AddComponent<GUIManager>();
        new GameObject("PlayerConnectionLog").AddComponent<PlayerConnectionLog>();
        return new GameObject("AirportCheckInKiosk").AddComponent<AirportCheckInKiosk>();
    }

    /// <summary>
    /// Joins a new room as its master with <paramref name="others"/> other players, each running
    /// the same plug-in, so they arrive with the presence it publishes (version 0.7.1,
    /// protocol 4, no role wish, no climb toggle).
    /// </summary>
    public static void JoinRoom(int others)
    {
        Photon.Pun.StandIn.JoinRoom("Scout 1", "scout-1");
        for (int i = 2; i <= others + 1; i++)
        {
            Photon.Pun.StandIn.AddPlayer($"Scout {i}", $"scout-{i}", new Hashtable
            {
                ["BetterCoop.Version"] = "0.7.1",
                ["BetterCoop.Protocol"] = 4,
                ["BetterCoop.Role"] = (byte)0,
                ["BetterCoop.ClimbToggle"] = false,
            });
        }
    }

    /// <summary>As the game does on the island: a character for each player in the room.</summary>
    public static List<Character> SpawnCharacters()
    {
        var characters = new List<Character>();
        int place = 0;
        foreach (var player in PhotonNetwork.PlayerList)
        {
            var body = new GameObject($"Character [{player.NickName}]");
            body.transform.position = new Vector3(place++ * 2f, 0f, 0f);
            body.AddComponent<PhotonView>().OwnerActorNr = player.ActorNumber;
            characters.Add(body.AddComponent<Character>());
        }
        return characters;
    }

    /// <summary>Runs frames for this many seconds.</summary>
    public static void Run(float seconds)
    {
        for (float run = 0f; run < seconds; run += Frame) UnityEngine.StandIn.Step(Frame);
    }

    /// <summary>A config folder of its own for each start.</summary>
    public static string NewConfigFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bettercoop-" + Path.GetRandomFileName())).FullName;
}
