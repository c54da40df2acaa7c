using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// A self-drawn selectable: it scales its visual up when highlighted or selected and down when
/// pressed, and plays the sounds of the game's own buttons.
/// </summary>
internal class PaperControl : Selectable, IPointerClickHandler, ISubmitHandler
{
    // The visual's scale when highlighted or selected, and when pressed. Only the visual scales:
    // this object keeps the size the layout gave it for hit-testing.
    private const float Lift = 1.08f;
    private const float Sink = 0.94f;

    private float scale = 1;
    private float target = 1;

    /// <summary>
    /// Shared by every control and taken from the first template given.
    /// </summary>
    private static NicksButtonSFX? sounds;

    /// <summary>How many times any control has been pressed, stepped or backed out of.</summary>
    public static int Uses { get; private set; }

    public Action? Pressed { get; set; }
    public Action? Back { get; set; }
    public Action<int>? Step { get; set; }

    /// <summary>What the scale is applied to; the control's own transform when unset.</summary>
    public Transform? Visual { get; set; }

    /// <summary>A second transform scaled together with the visual.</summary>
    public Transform? Companion { get; set; }

    /// <summary>Takes the hover and click sounds from one of the game's own buttons, once.</summary>
    public static void UseSoundsOf(Button template)
    {
        if (sounds == null)
        {
            // Also finds the sound component when it sits on an inactive child.
            sounds = template.GetComponentInChildren<NicksButtonSFX>(true);
        }
    }

    /// <summary>
    /// Adds a control to a holder, with no colour transition and automatic navigation.
    /// </summary>
    public static T Add<T>(GameObject holder, Action? pressed = null) where T : PaperControl
    {
        var control = holder.AddComponent<T>();
        control.transition = Transition.None;
        control.navigation = new Navigation { mode = Navigation.Mode.Automatic };
        control.Pressed = pressed;
        return control;
    }

    public virtual void OnPointerClick(PointerEventData eventData)
    {
        if (!IsInteractable())
        {
            return;
        }
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            Press();
        }
        else if (eventData.button == PointerEventData.InputButton.Right && Back != null)
        {
            // The right button goes back.
            Uses++;
            Play(click: true);
            Run(Back);
        }

        // A click does not leave the control selected, except with the middle button.
        if (eventData.button != PointerEventData.InputButton.Middle &&
            EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    public virtual void OnSubmit(BaseEventData eventData)
    {
        if (IsInteractable())
        {
            Press();
        }
    }

    public override void OnMove(AxisEventData eventData)
    {
        // With a step handler, up and down step the control instead of moving the selection.
        if (Step != null && (eventData.moveDir == MoveDirection.Up || eventData.moveDir == MoveDirection.Down))
        {
            Uses++;
            Play(click: true);
            // Up steps by -1 and down by +1.
            Run(() => Step(eventData.moveDir == MoveDirection.Up ? -1 : 1));
            // Used, so the selection does not also move.
            eventData.Use();
            return;
        }
        base.OnMove(eventData);
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);
        // Also plays when selection is set from code, as Select does.
        Play(click: false);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);
        if (IsInteractable())
        {
            Play(click: false);
        }
    }

    /// <summary>
    /// Sets the visual's scale at once; it then eases back toward the scale of the current state.
    /// </summary>
    public void Thump(float depth = 0.85f)
    {
        // Only the current scale changes. The target stays, so LateUpdate eases back.
        scale = depth;
    }

    protected virtual void Press()
    {
        Uses++;
        Play(click: true);
        // Submit from a keyboard or gamepad never enters the Pressed state, so the dip is forced
        // here.
        Thump(Sink);
        if (Pressed != null)
        {
            Run(Pressed);
        }
    }

    // The state only sets the target; LateUpdate eases the scale toward it.
    protected override void DoStateTransition(SelectionState state, bool instant)
    {
        target = state switch
        {
            SelectionState.Highlighted or SelectionState.Selected => Lift,
            SelectionState.Pressed => Sink,
            _ => 1f
        };
        if (instant)
        {
            scale = target;
            Apply();
        }
    }

    protected virtual void LateUpdate()
    {
        // Close enough: the scale is not rewritten every frame.
        if (Mathf.Abs(scale - target) < 0.001f)
        {
            return;
        }
        // Frame-rate independent easing. At 60 fps it closes 1 − e^−0.3 ≈ 26% of the gap per
        // frame. Unscaled time keeps it running while the game is paused.
        scale = Mathf.Lerp(scale, target, 1 - Mathf.Exp(-18 * Time.unscaledDeltaTime));
        Apply();
    }

    private void Apply()
    {
        // The drawing under the control - the rect itself scales nothing the eye sees.
        (Visual ?? transform).localScale = Vector3.one * scale;
        if (Companion != null)
        {
            Companion.localScale = Vector3.one * scale;
        }
    }

    /// <summary>
    /// A failing sound is reported without stopping the press.
    /// </summary>
    private void Play(bool click)
    {
        try
        {
            if (sounds != null && SFX_Player.instance != null)
            {
                SFX_Player.instance.PlaySFX(click ? sounds.sfxClick : sounds.sfxHover,
                    transform.position, null);
            }
        }
        catch (Exception error)
        {
            Guard.Report($"{nameof(PaperControl)}.Sound", error);
        }
    }

    /// <summary>
    /// Handler errors are reported under this object's name, so the press still finishes.
    /// </summary>
    private void Run(Action action)
    {
        try
        {
            action();
        }
        catch (Exception error)
        {
            Guard.Report(name, error);
        }
    }
}
