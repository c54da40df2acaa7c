namespace BetterCoop.Core;

// Telling a tap of a button from holding it. A hold that lasts OpenAfter
// opens once; a release before that is a tap, and a release after an open
// gives nothing.
internal sealed class BackSlotHold
{
    // The threshold, in seconds: a tap is released inside it.
    public const float OpenAfter = 0.25f;

    float pressedAt;
    bool opened;

    public bool Tracking { get; private set; }

    public void Begin(float now)
    {
        Tracking = true;
        pressedAt = now;
        opened = false;
    }

    // Called with whether the button is still down.
    public Outcome Step(bool down, float now)
    {
        if (!Tracking) return Outcome.None;

        if (down)
        {
            // Open is returned once per press. Pressed at 1.0 and still down at 1.25 gives Open.
            if (opened || now - pressedAt < OpenAfter) return Outcome.None;
            opened = true;
            return Outcome.Open;
        }

        // Any release ends tracking. A release at 1.2 after a press at 1.0 gives Tap.
        Tracking = false;
        return opened ? Outcome.None : Outcome.Tap;
    }

    public void Reset()
    {
        // Stops tracking with no outcome, so a release after this gives None.
        Tracking = false;
        opened = false;
    }

    internal enum Outcome { None, Tap, Open }
}
