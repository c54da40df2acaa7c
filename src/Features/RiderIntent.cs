using UnityEngine;

namespace BetterCoop.Features;

/// <summary>
/// What the local Rider is holding down this frame, as read from the game's own
/// CharacterInput.
/// </summary>
internal static class RiderIntent
{
    /// <summary>Takes this frame's keys and wheel from the game's input read.</summary>
    internal static void Capture(CharacterInput input)
    {
        // The values hold until the next Capture or Clear.
        Primary = input.usePrimaryIsPressed;
        Secondary = input.useSecondaryIsPressed;
        Scroll = input.scrollInput;
        ScrollForward = input.scrollForwardWasPressed;
        ScrollBackward = input.scrollBackwardWasPressed;
    }

    /// <summary>Empties the frame of every key, wheel included.</summary>
    internal static void Clear()
    {
        // The wheel is zeroed too, so no stale Scroll turns anything after a Clear.
        ScrollBackward = ScrollForward = Secondary = Primary = false;
        Scroll = 0f;
    }

    internal static bool Primary { get; private set; }
    internal static bool Secondary { get; private set; }
    internal static float Scroll { get; private set; }
    internal static bool ScrollForward { get; private set; }
    internal static bool ScrollBackward { get; private set; }
}
