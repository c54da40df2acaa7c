// Stand-in for Unity's event system (UnityEngine.EventSystems): the selected object, the event
// data and the handler interfaces. No input module: the host or a test calls the handlers.
using System;

namespace UnityEngine.EventSystems
{
    /// <summary>The base of uGUI's components, with the messages they override.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }

        protected virtual void OnDisable() { }

        protected virtual void OnDestroy() { }

        protected virtual void OnRectTransformDimensionsChange() { }

        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        private GameObject selected;
        private bool selecting;

        /// <summary>The last event system enabled; null once it is disabled.</summary>
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject => selected;

        /// <summary>Moves the selection, telling the old object it is deselected and the new one it is selected.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selecting || selected == this.selected)
            {
                return;
            }
            selecting = true;
            try
            {
                var data = new BaseEventData(this);
                Execute<IDeselectHandler>(this.selected, handler => handler.OnDeselect(data));
                this.selected = selected;
                Execute<ISelectHandler>(selected, handler => handler.OnSelect(data));
            }
            finally
            {
                selecting = false;
            }
        }

        protected override void OnEnable()
        {
            current = this;
        }

        protected override void OnDisable()
        {
            if (current == this)
            {
                current = null;
            }
        }

        /// <summary>Calls a handler on each active and enabled component of the object that implements it.</summary>
        internal static void Execute<T>(GameObject target, Action<T> call) where T : class
        {
            if (target == null)
            {
                return;
            }
            foreach (Component component in target.GetComponents<Component>())
            {
                if (component is T handler && (component is not Behaviour behaviour || behaviour.isActiveAndEnabled))
                {
                    call(handler);
                }
            }
        }
    }

    public abstract class AbstractEventData
    {
        public bool used { get; private set; }

        public void Use() => used = true;
    }

    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public MoveDirection moveDir { get; set; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left,
            Right,
            Middle,
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }

        public RaycastResult pointerCurrentRaycast { get; set; }

        public Vector2 scrollDelta { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public enum MoveDirection
    {
        Left,
        Up,
        Right,
        Down,
    }

    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public interface IBeginDragHandler
    {
    }

    public interface IDragHandler
    {
    }

    public interface IEndDragHandler
    {
    }

    public interface IScrollHandler
    {
    }

    public interface ISelectHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public interface ISubmitHandler
    {
        void OnSubmit(BaseEventData eventData);
    }
}
