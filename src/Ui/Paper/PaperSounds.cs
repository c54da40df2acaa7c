using System;
using System.Collections.Generic;
using UnityEngine;

#nullable disable

namespace BetterCoop.Ui.Paper;

/// <summary>
/// The papers' sounds, borrowed by name from the game's loaded SFX instances and played as flat, non-spatial
/// copies that share the original clips.
/// </summary>
internal static class PaperSounds
{
    /// <summary>The papers' sounds.</summary>
    internal enum Kind
    {
        Rise,
        Stamp,
        Crumple,
        HandIn,
        Key,
        Clunk,
    }

    /// <summary>How often a failed search repeats: more instances may load during play.</summary>
    private const float RetrySeconds = 10f;

    /// <summary>Kind -> the borrowed SFX instance's name and the share of its own volume.</summary>
    private static readonly Dictionary<Kind, (string Name, float Share)> Borrowed = new Dictionary<Kind, (string Name, float Share)>
    {
        // Rise and HandIn borrow one instance, and Stamp and Clunk another; each kind gets its own
        // copy at its own volume share.
        [Kind.Rise] = ("SFXI Passport Tab 2", 0.50f),
        [Kind.Stamp] = ("SFXI Impact Book 2", 0.45f),
        [Kind.Crumple] = ("SFXI UI Handbook Flip 1", 0.55f),
        [Kind.HandIn] = ("SFXI Passport Tab 2", 0.60f),
        [Kind.Key] = ("SFXI Passport Gridbutton 5", 0.30f),
        [Kind.Clunk] = ("SFXI Impact Book 2", 0.20f),
    };

    /// <summary>Plays a paper sound through the game's SFX player, once its borrowed copy is ready.</summary>
    public static void Play(Kind kind)
    {
        try
        {
            if (SFX_Player.instance == null) return;
            SFX_Instance? instance = Find(kind);
            if (instance == null) return;
            // The position is irrelevant because the copies are non-spatial.
            SFX_Player.instance.PlaySFX(instance, Vector3.zero, null, null, 1f, false);
        }
        catch (Exception error)
        {
            Guard.Report("PaperSounds.Play", error);
        }
    }

    /// <summary>The ready copy for a sound, or, at most every <see cref="RetrySeconds"/>, a new search of the loaded SFX instances.</summary>
    private static SFX_Instance? Find(Kind kind)
    {
        if (Ready.TryGetValue(kind, out SFX_Instance? ready) && ready != null) return ready;

        // At most one scan of all loaded instances every 10 s of unscaled time; nextSearch starts
        // at 0, so the first call scans at once.
        if (Time.unscaledTime < nextSearch) return null;
        nextSearch = Time.unscaledTime + RetrySeconds;

        Dictionary<string, SFX_Instance> resources = new Dictionary<string, SFX_Instance>();
        foreach (SFX_Instance instance in Resources.FindObjectsOfTypeAll<SFX_Instance>())
        {
            // Instances without clips are skipped, and the first instance found with a given name
            // wins.
            if (instance != null && instance.clips != null && instance.clips.Length > 0 && !resources.ContainsKey(instance.name)) resources[instance.name] = instance;
        }

        foreach (KeyValuePair<Kind, (string Name, float Share)> entry in Borrowed)
        {
            // One scan fills every kind still missing, not just the one asked for.
            if (Ready.ContainsKey(entry.Key)) continue;
            if (resources.TryGetValue(entry.Value.Name, out SFX_Instance? source)) Ready[entry.Key] = Flat(source, entry.Value.Share);
        }

        if (!Ready.ContainsKey(kind)) Plugin.Verbose($"The paper sound {kind} ({Borrowed[kind].Name}) is not loaded yet.");

        return Ready.TryGetValue(kind, out ready) ? ready : null;
    }

    /// <summary>A non-spatial copy of an instance at a share of its volume, sharing its clips.</summary>
    private static SFX_Instance Flat(SFX_Instance source, float share)
    {
        SFX_Instance copy = ScriptableObject.CreateInstance<SFX_Instance>();
        copy.name = "BetterCoop " + source.name;
        // Survives scene loads and stays out of the hierarchy.
        copy.hideFlags = HideFlags.HideAndDontSave;
        copy.clips = source.clips;
        SFX_Settings settings = source.settings ?? new SFX_Settings();
        copy.settings = new SFX_Settings
        {
            volume = settings.volume * share,
            volume_Variation = settings.volume_Variation,
            pitch = settings.pitch,
            pitch_Variation = settings.pitch_Variation,
            spatialBlend = 0f,
            dopplerLevel = 0f,
            range = 1000f,
            cooldown = Mathf.Max(settings.cooldown, 0.05f),
        };
        return copy;
    }

    // ---- Bookkeeping ----

    private static readonly Dictionary<Kind, SFX_Instance> Ready = new Dictionary<Kind, SFX_Instance>();
    private static float nextSearch;
}
