// Stand-in for the game's sounds (SFX_Instance, SFX_Player, SFX_Settings): a sound is played
// through the one SFX_Player, which keeps each sound's cooldown and a record of what sounded;
// nothing is heard. Only the members the plug-in calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SFX_Settings
{
    public float volume = 1f, volume_Variation, pitch = 1f, pitch_Variation, spatialBlend = 1f, dopplerLevel = 1f, range = 50f, cooldown;
}

/// <summary>A sound asset: clips and how to play them.</summary>
public class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips;
    public SFX_Settings settings = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play(Vector3 pos)
    {
        if (SFX_Player.instance != null) SFX_Player.instance.PlaySFX(this, pos);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play(Vector3 position, Transform followTransform)
    {
        if (SFX_Player.instance != null) SFX_Player.instance.PlaySFX(this, position, followTransform);
    }
}

public class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;

    /// <summary>The sounds played, with where, oldest first.</summary>
    public List<(SFX_Instance sound, Vector3 position)> played = new();
    private readonly Dictionary<SFX_Instance, float> lastPlayed = new();

    private void Awake() => instance = this;

    /// <summary>Plays a sound unless it played within its cooldown.</summary>
    public void PlaySFX(SFX_Instance sfx, Vector3 position, Transform followTransform = null, SFX_Settings overrideSettings = null,
        float volumeMultiplier = 1f, bool loop = false)
    {
        if (sfx == null) return;
        var cooldown = (overrideSettings ?? sfx.settings ?? new SFX_Settings()).cooldown;
        if (lastPlayed.TryGetValue(sfx, out var last) && Time.time - last < cooldown) return;
        lastPlayed[sfx] = Time.time;
        played.Add((sfx, followTransform != null ? followTransform.position : position));
    }
}
