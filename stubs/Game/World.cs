// Stand-in for the game's run and world (GameHandler and its settings, RunManager, MapHandler,
// Segment, Biome, MountainProgressHandler, BoardingPass, AirportCheckInKiosk, HelperFunctions):
// only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

/// <summary>The game's root: where the players are, its settings and its services.</summary>
public class GameHandler : MonoBehaviour
{
    private static readonly Dictionary<Type, object> Services = new();

    public static GameHandler Instance;

    /// <summary>True on the island (the run), false in the airport.</summary>
    public static bool IsOnIsland;

    public SettingsHandler SettingsHandler = new();

    private void Awake() => Instance = this;

    /// <summary>The one service of a kind, made on first use.</summary>
    public static T GetService<T>() where T : class, new()
    {
        if (!Services.TryGetValue(typeof(T), out var service)) Services[typeof(T)] = service = new T();
        return (T)service;
    }
}

/// <summary>The player's settings, one object of each kind, made on first use.</summary>
public class SettingsHandler
{
    private readonly Dictionary<Type, object> settings = new();

    public T GetSetting<T>() where T : class, new()
    {
        if (!settings.TryGetValue(typeof(T), out var setting)) settings[typeof(T)] = setting = new T();
        return (T)setting;
    }
}

/// <summary>Whether climbing is held or toggled.</summary>
public class ClimbInputSetting
{
    public enum InputMode
    {
        Hold,
        Toggle,
    }

    public InputMode Value = InputMode.Hold;
}

/// <summary>The run's clock, running while on the island.</summary>
public class RunManager : MonoBehaviour
{
    public static RunManager Instance;

    public float TimeSinceRunStarted;

    private void Awake() => Instance = this;

    private void Update()
    {
        if (GameHandler.IsOnIsland) TimeSinceRunStarted += Time.deltaTime;
    }
}

/// <summary>The parts of the mountain, from the shore to the peak.</summary>
public enum Segment
{
    Beach,
    Tropics,
    Alpine,
    Caldera,
    TheKiln,
    Peak,
}

public class Biome
{
    public enum BiomeType
    {
        Shore,
        Tropics,
        Roots,
        Alpine,
        Mesa,
        Caldera,
        TheKiln,
        Peak,
    }
}

/// <summary>The island's map: the segment the scouts are on, and the biome loaded for each.</summary>
public class MapHandler : Singleton<MapHandler>
{
    public static Segment CurrentSegmentNumber = Segment.Beach;

    public Biome.BiomeType[] segmentBiomes =
    {
        Biome.BiomeType.Shore, Biome.BiomeType.Tropics, Biome.BiomeType.Alpine,
        Biome.BiomeType.Caldera, Biome.BiomeType.TheKiln, Biome.BiomeType.Peak,
    };

    public Biome.BiomeType GetCurrentBiome() => segmentBiomes[(int)CurrentSegmentNumber];
}

/// <summary>Lighting a campfire completes the segment and opens the next.</summary>
public class MountainProgressHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSegmentComplete(int segment)
    {
        if (segment < (int)Segment.Peak && (int)MapHandler.CurrentSegmentNumber <= segment)
            MapHandler.CurrentSegmentNumber = (Segment)(segment + 1);
    }
}

/// <summary>The airport kiosk: the room's master sends everyone to the island.</summary>
public class AirportCheckInKiosk : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadIslandMaster()
    {
        if (!PhotonNetwork.IsMasterClient) return;
        MapHandler.CurrentSegmentNumber = Segment.Beach;
        if (RunManager.Instance != null) RunManager.Instance.TimeSinceRunStarted = 0f;
        GameHandler.IsOnIsland = true;
    }
}

/// <summary>The boarding pass: its start button has the kiosk load the island.</summary>
public class BoardingPass : MonoBehaviour
{
    public AirportCheckInKiosk kiosk;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
        if (kiosk == null) kiosk = FindAnyObjectByType<AirportCheckInKiosk>();
        if (kiosk != null) kiosk.LoadIslandMaster();
    }
}

public static class HelperFunctions
{
    public enum LayerType
    {
        AllPhysical,
        TerrainMap,
    }

    public static int GetMask(LayerType layerType) => layerType == LayerType.AllPhysical ? ~0 : 1 << (int)layerType;

    /// <summary>The first hit on the line between two points, or an empty hit.</summary>
    public static RaycastHit LineCheck(Vector3 from, Vector3 to, LayerType layerType, float radius = 0f,
        QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.Ignore)
    {
        Physics.Raycast(from, to - from, out var hit, Vector3.Distance(from, to), GetMask(layerType));
        return hit;
    }

    public static Transform FindChildRecursive(string name, Transform parent)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name) return child;
            var found = FindChildRecursive(name, child);
            if (found != null) return found;
        }
        return null;
    }
}
