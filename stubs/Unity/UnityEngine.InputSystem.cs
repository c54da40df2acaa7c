// Stand-in for Unity's Input System (UnityEngine.InputSystem): the mouse's position and input
// actions, which the host or a test sets; no devices are read.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        /// <summary>The mouse in use; null when there is none. Set by the host or a test.</summary>
        public static Mouse current { get; set; }

        public Vector2Control position { get; } = new Vector2Control();
    }

    public sealed class InputAction
    {
        private bool pressed;
        private int pressedFrame = -1;

        public bool IsPressed() => pressed;

        public bool WasPressedThisFrame() => pressedFrame == Time.frameCount;

        /// <summary>Stand-in only: the host or a test holds the action down or lets it go.</summary>
        public void Press(bool down)
        {
            if (down && !pressed)
            {
                // A press between frames is read by the next frame, as Unity's input update does.
                pressedFrame = Time.frameCount + 1;
            }
            pressed = down;
        }
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; set; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control
    {
        private Vector2 value;

        public Vector2 ReadValue() => value;

        /// <summary>Stand-in only: the host or a test sets what the control reads.</summary>
        public void Set(Vector2 value) => this.value = value;
    }
}
