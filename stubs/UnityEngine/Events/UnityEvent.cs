// Stand-in for Unity's UnityEngine.Events: UnityAction delegates and UnityEvent(s) with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Listeners are called in the order they were added; a listener added during Invoke
    // takes effect from the next Invoke.
    public abstract class UnityEventBase
    {
        readonly List<Delegate> _calls = new List<Delegate>();
        protected void Add(Delegate call) { if (call != null) _calls.Add(call); }
        protected Delegate[] Calls => _calls.ToArray();
        public void RemoveAllListeners() => _calls.Clear();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void Invoke() { foreach (UnityAction c in Calls) c(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in Calls) c(arg0); }
    }

}
