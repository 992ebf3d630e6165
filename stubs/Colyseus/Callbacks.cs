// Stands in for the Colyseus client SDK's state callbacks (Callbacks.Get(room).OnAdd / OnRemove):
// handlers for entries added to or removed from a MapSchema chosen by a selector on the room state.
using System;
using System.Collections.Generic;

namespace Colyseus.Schema
{
    public static class Callbacks
    {
        public static StateCallbackStrategy<T> Get<T>(Room<T> room) where T : Schema, new()
        {
            return room.Callbacks;
        }
    }

    public class StateCallbackStrategy<T> where T : Schema, new()
    {
        private readonly T _state;
        private readonly List<(Func<T, object> map, bool added, Action<string, object> handler)> _handlers =
            new List<(Func<T, object>, bool, Action<string, object>)>();

        internal StateCallbackStrategy(T state)
        {
            _state = state;
        }

        /// <summary>
        /// Calls handler for every entry added to the selected map; immediate replays the entries already there.
        /// Like the SDK's, OnAdd and OnRemove return the action that removes the handler again.
        /// </summary>
        public Action OnAdd<TItem>(Func<T, MapSchema<TItem>> selector, Action<string, TItem> handler, bool immediate = true)
        {
            Action remove = Add(s => selector(s), true, (k, v) => handler(k, (TItem)v));
            MapSchema<TItem> map = selector(_state);
            if (!immediate || map == null) return remove;
            foreach (string key in new List<string>(map.Keys)) handler(key, map[key]);
            return remove;
        }

        public Action OnRemove<TItem>(Func<T, MapSchema<TItem>> selector, Action<string, TItem> handler)
        {
            return Add(s => selector(s), false, (k, v) => handler(k, (TItem)v));
        }

        private Action Add(Func<T, object> map, bool added, Action<string, object> handler)
        {
            var h = (map, added, handler);
            _handlers.Add(h);
            return () => _handlers.Remove(h);
        }

        internal void Dispatch(List<MapChange> changes)
        {
            foreach (MapChange c in changes)
            {
                foreach (var h in _handlers.ToArray())
                {
                    if (h.added == c.Added && ReferenceEquals(h.map(_state), c.Map)) h.handler(c.Key, c.Value);
                }
            }
        }
    }
}
