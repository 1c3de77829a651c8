// Stand-in for Unity's UnityEvent and UnityAction (UnityEngine.Events): real, listeners run in the order added.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        private protected readonly List<Delegate> _listeners = new List<Delegate>();

        public void RemoveAllListeners() => _listeners.Clear();

        /// <summary>A copy, so a listener may add or remove listeners while the event runs.</summary>
        private protected Delegate[] Listeners => _listeners.ToArray();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);

        public void Invoke()
        {
            foreach (UnityAction l in Listeners) l();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> l in Listeners) l(arg0);
        }
    }
}
