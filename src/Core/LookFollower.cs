using System;

namespace BetterCoop.Core
{
    /// <summary>
    /// Where the crew watches, and how it's brought there: one snap on arrival, then easing toward each
    /// new target. Yaw follows the shorter way around, pitch the straight line.
    /// </summary>
    internal sealed class LookFollower
    {
        public const float Sharpness = 20f;

        private float targetYaw;
        private float targetPitch;
        private bool hasTarget;
        private bool snapped;

        public void Receive(float yaw, float pitch)
        {
            targetYaw = yaw;
            targetPitch = pitch;
            hasTarget = true;
        }

        public void Reset()
        {
            // Clearing the target makes Step return false until the next Receive.
            hasTarget = false;
            snapped = false;
        }

        /// <summary>The next step jumps straight to the target.</summary>
        public void SnapNext() => snapped = false;

        /// <summary>Moves the standing toward the target; <c>false</c> until one has been heard.</summary>
        public bool Step(float deltaTime, ref float yaw, ref float pitch)
        {
            if (!hasTarget) return false;
            // k depends on elapsed time, not on frame count. At 60 fps, k = 1 - e^(-1/3) ≈ 0.28
            // per step. The first step after Reset or SnapNext uses k = 1 and lands on the target.
            float k = snapped ? 1f - (float)Math.Exp(-Sharpness * deltaTime) : 1f;
            snapped = true;
            // Yaw is not wrapped, so it can leave 0–360 and still turn the short way, e.g. 350 to
            // 10 is +20.
            yaw += DeltaAngle(yaw, targetYaw) * k;
            pitch += (targetPitch - pitch) * k;
            return true;
        }

        /// <summary>The signed turn from one heading to another.</summary>
        public static float DeltaAngle(float from, float to)
        {
            // C# % keeps the sign of the dividend, so both corrections are needed to land in
            // (-180, 180]; 10 to 350 gives -20.
            float delta = (to - from) % 360f;
            if (delta > 180f) delta -= 360f;
            else if (delta <= -180f) delta += 360f;
            return delta;
        }
    }
}
