// Stand-in for Unity's events (UnityEngine.Events): the listener list behind Button.onClick.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        private protected readonly List<UnityAction> listeners = new();

        public void RemoveAllListeners() => listeners.Clear();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);

        /// <summary>Calls the listeners in the order they were added; a copy, so a listener may add or remove others.</summary>
        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }
    }
}
