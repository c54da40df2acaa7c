using System;
using HarmonyLib;
using Peak;
using Peak.Afflictions;
using UnityEngine;

namespace BetterCoop.Features;

/// <summary>The Rider sees the tint of what is taking hold of the Carrier.</summary>
[HarmonyPatch]
[HarmonyWrapSafe]
internal static class RiderEffects
{
    /// <summary>
    /// How long the anti-gravity tint stays on after the Carrier was last seen in the bubble.
    /// The note is taken in AntiSphere.FixedUpdate, on the physics step.
    /// </summary>
    private const float BubbleGrace = 0.25f;

    /// <summary>The tints shown on the local HUD.</summary>
    private static Tint shown;

    /// <summary>The HUD the tints are on, so a new one starts with none shown.</summary>
    private static GUIManager shownOn;

    /// <summary>Set while a tint is being played here, so the game's own calls can be told apart.</summary>
    private static bool showing;

    /// <summary>The Carrier the bubble was last seen holding, and when.</summary>
    private static Character bubbleCarrier;
    /// <summary>
    /// Negative infinity keeps the grace check false until the Carrier has been seen in a bubble.
    /// </summary>
    private static float carrierInBubbleAt = float.NegativeInfinity;

    /// <summary>
    /// The tints the local HUD is told to play. Each maps onto an effect the game's HUD
    /// already draws (GUIManager's Start / End calls).
    /// </summary>
    [Flags]
    private enum Tint
    {
        None = 0,
        SugarRush = 1 << 0,
        EnergyDrink = 1 << 1,
        Heat = 1 << 2,
        Sunscreen = 1 << 3,
        Numb = 1 << 4,
        AntiGravity = 1 << 5
    }

    /// <summary>
    /// Keep walks this array to turn tints on and off, one bit each, in this order.
    /// </summary>
    private static readonly Tint[] AllTints =
    {
        Tint.SugarRush, Tint.EnergyDrink, Tint.Heat, Tint.Sunscreen, Tint.Numb, Tint.AntiGravity
    };

    [HarmonyPostfix]
    [HarmonyPatch(typeof(AntiSphere), nameof(AntiSphere.FixedUpdate))]
    private static void NoteCarrierInBubble(AntiSphere __instance)
    {
        var carrier = RiderHud.ObservedCarrier();
        // A disabled collider means the bubble holds nobody.
        if (carrier is null || __instance.coll == null || !__instance.coll.enabled) return;
        // Only the x scale is used. For example, radius 5 at scale 2 reaches 10 units.
        var reach = __instance.coll.radius * __instance.transform.lossyScale.x;
        // The Carrier counts if the bubble lists it, or if its centre is within reach.
        if (!__instance.ACTIVE_CHARACTERS.Contains(carrier) &&
            Vector3.Distance(__instance.transform.position, carrier.Center) > reach) return;
        bubbleCarrier = carrier;
        carrierInBubbleAt = Time.time;
    }

    /// <summary>
    /// While the local player rides, the bubble's tint is started only from here, from the
    /// Carrier's state, and not by the game for the Rider's own body.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.StartAnti))]
    private static bool OnlyCarrierStartsBubble() =>
        showing || RiderHud.ObservedCarrier() == null;

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.EndAnti))]
    private static void NoteBubbleEnded()
    {
        // Ended by the game on its own, so it is no longer shown.
        if (!showing) shown &= ~Tint.AntiGravity;
    }

    /// <summary>
    /// Notes a status before it is added, so the amount added to the Carrier can be played
    /// on the Rider's HUD.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
    private static void NoteStatusBefore(CharacterAfflictions __instance,
        CharacterAfflictions.STATUSTYPE statusType, out float __state)
    {
        // The amount before the add reaches the postfix through __state.
        __state = __instance.GetCurrentStatus(statusType);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
    private static void PlayCarrierStatusEffect(CharacterAfflictions __instance,
        CharacterAfflictions.STATUSTYPE statusType, float __state)
    {
        var character = __instance.character;
        // Statuses of the local character and of anyone but the Carrier are left to the game.
        if (character.IsLocal || character != RiderHud.ObservedCarrier()) return;
        if (GUIManager.instance == null) return;
        // For example, 0.20 before and 0.35 after plays 0.15. A capped or lowered add gives 0 or
        // less, so nothing plays.
        var added = __instance.GetCurrentStatus(statusType) - __state;
        // Weight is left out, and so is what comes in while the pair is being handed over.
        if (added > 0f && statusType != CharacterAfflictions.STATUSTYPE.Weight &&
            !PairShuffle.HandingOver(PairRoster.ActorOf(character)))
            GUIManager.instance.AddStatusFX(statusType, added);
    }

    /// <summary>
    /// Brings the local HUD's tints in line with what takes hold of the Carrier now,
    /// turning each on or off as it changes.
    /// </summary>
    internal static void Keep()
    {
        var gui = GUIManager.instance;
        if (gui == null) return;
        // On a new HUD no tints have been started yet, so everything wanted is started again.
        if (gui != shownOn) { shownOn = gui; shown = Tint.None; }
        var carrier = RiderHud.ObservedCarrier();
        var now = carrier == null ? Tint.None : TintsOf(carrier);
        if (now == shown) return;
        foreach (var tint in AllTints)
        {
            var wanted = (now & tint) != 0;
            if (wanted != ((shown & tint) != 0)) Show(gui, tint, wanted);
        }
        shown = now;
    }

    /// <summary>What is taking hold of the Carrier now, one tint each.</summary>
    private static Tint TintsOf(Character carrier)
    {
        var now = Tint.None;
        foreach (var affliction in carrier.refs.afflictions.afflictionList)
        {
            // Afflictions of the same kind set the same bit. Only a cold adjustment with a
            // negative rate counts as Heat.
            now |= affliction switch
            {
                Affliction_InfiniteStamina => Tint.SugarRush,
                Affliction_FasterBoi => Tint.EnergyDrink,
                Affliction_AdjustColdOverTime { statusPerSecond: < 0 } => Tint.Heat,
                Affliction_Sunscreen => Tint.Sunscreen,
                Affliction_Numb => Tint.Numb,
                _ => Tint.None
            };
        }

        // The Carrier was seen in the bubble a moment ago.
        if (carrier == bubbleCarrier && Time.time - carrierInBubbleAt < BubbleGrace)
            now |= Tint.AntiGravity;
        return now;
    }

    private static void Show(GUIManager gui, Tint tint, bool on)
    {
        Plugin.Verbose($"Rider screen tint {tint} {(on ? "on" : "off")}.");
        // While showing is set, the StartAnti prefix lets the call through and the EndAnti postfix
        // keeps the bit. The finally clears it even if Play throws.
        showing = true;
        try { Play(gui, tint, on); }
        finally { showing = false; }
    }

    // The game's own status effects, played on the local screen.
    private static void Play(GUIManager gui, Tint tint, bool on)
    {
        switch (tint)
        {
            case Tint.SugarRush: if (on) gui.StartSugarRush(); else gui.EndSugarRush(); break;
            case Tint.EnergyDrink: if (on) gui.StartEnergyDrink(); else gui.EndEnergyDrink(); break;
            case Tint.Heat: if (on) gui.StartHeat(); else gui.EndHeat(); break;
            case Tint.Sunscreen: if (on) gui.StartSunscreen(); else gui.EndSunscreen(); break;
            case Tint.Numb: if (on) gui.StartNumb(); else gui.StopNumb(); break;
            case Tint.AntiGravity: if (on) gui.StartAnti(); else gui.EndAnti(); break;
        }
    }
}

/// <summary>Keeps the Rider's tints in step a few times a second.</summary>
internal sealed class RiderEffectsKeeper : MonoBehaviour
{
    /// <summary>
    /// Starts at 0, so the first Update checks at once.
    /// </summary>
    private float nextCheck;

    private void Update()
    {
        try { Tick(); }
        catch (Exception ex) { Guard.Report(nameof(RiderEffectsKeeper) + "." + nameof(Update), ex); }
    }

    private void Tick()
    {
        if (Time.unscaledTime < nextCheck) return;
        // Runs every 0.2 s of unscaled time, about five times a second, even while timeScale is 0.
        nextCheck = Time.unscaledTime + 0.2f;
        RiderEffects.Keep();
    }
}
