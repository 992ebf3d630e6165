// Stands in for the Colyseus client SDK's Colyseus.Schema types (Schema, [Type], MapSchema). The
// stand-in server sends the state as JSON: a full state, then merge patches (a map entry set to
// null is removed); both are applied to the schema classes through their [Type] fields.
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Colyseus.Schema
{
    /// <summary>Marks a synchronised field: its index, its wire type ("string", "uint8", "map", "ref"...) and child type.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class TypeAttribute : Attribute
    {
        public readonly int Index;
        public readonly string FieldType;
        public readonly Type ChildType;

        public TypeAttribute(int index, string type, Type childType = null)
        {
            Index = index;
            FieldType = type;
            ChildType = childType;
        }
    }

    /// <summary>One entry added to or removed from a MapSchema while a state message was applied.</summary>
    internal struct MapChange
    {
        public object Map;
        public string Key;
        public object Value;
        public bool Added;
    }

    internal interface IMapSchema
    {
        void Apply(JObject data, bool full, List<MapChange> changes);
    }

    public class Schema
    {
        private static readonly Dictionary<Type, Dictionary<string, (FieldInfo field, string kind)>> FieldCache =
            new Dictionary<Type, Dictionary<string, (FieldInfo, string)>>();

        private static Dictionary<string, (FieldInfo field, string kind)> FieldsOf(Type t)
        {
            lock (FieldCache)
            {
                if (!FieldCache.TryGetValue(t, out var fields))
                {
                    fields = new Dictionary<string, (FieldInfo, string)>();
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        var attr = f.GetCustomAttribute<TypeAttribute>();
                        if (attr != null) fields[f.Name] = (f, attr.FieldType);
                    }
                    FieldCache[t] = fields;
                }
                return fields;
            }
        }

        /// <summary>
        /// Writes the JSON fields into this object. Nested schemas and maps already present are
        /// updated in place so that holders of a reference see the new values.
        /// </summary>
        internal void Apply(JObject data, bool full, List<MapChange> changes)
        {
            var fields = FieldsOf(GetType());
            foreach (JProperty p in data.Properties())
            {
                if (!fields.TryGetValue(p.Name, out var fk)) continue;
                FieldInfo f = fk.field;
                if (p.Value.Type == JTokenType.Null)
                {
                    f.SetValue(this, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                    continue;
                }
                if (fk.kind == "map" || fk.kind == "ref")
                {
                    object cur = f.GetValue(this) ?? Activator.CreateInstance(f.FieldType);
                    if (cur is IMapSchema map) map.Apply((JObject)p.Value, full, changes);
                    else ((Schema)cur).Apply((JObject)p.Value, full, changes);
                    f.SetValue(this, cur);
                }
                else
                {
                    f.SetValue(this, p.Value.ToObject(f.FieldType));
                }
            }
        }
    }

    /// <summary>A string-keyed synchronised collection.</summary>
    public class MapSchema<T> : IMapSchema
    {
        private readonly Dictionary<string, T> _items = new Dictionary<string, T>();

        public T this[string key] => _items.TryGetValue(key, out T v) ? v : default;

        public int Count => _items.Count;

        public ICollection<string> Keys => _items.Keys;

        public bool TryGetValue(string key, out T value) => _items.TryGetValue(key, out value);

        void IMapSchema.Apply(JObject data, bool full, List<MapChange> changes)
        {
            // A full state lists every entry: the ones it lacks are gone.
            if (full)
            {
                foreach (string key in new List<string>(_items.Keys))
                {
                    if (!data.ContainsKey(key)) Remove(key, changes);
                }
            }
            foreach (JProperty p in data.Properties())
            {
                if (p.Value.Type == JTokenType.Null)
                {
                    Remove(p.Name, changes);
                    continue;
                }
                bool had = _items.TryGetValue(p.Name, out T cur);
                T value;
                if (typeof(Schema).IsAssignableFrom(typeof(T)))
                {
                    Schema s = had && cur != null ? (Schema)(object)cur : (Schema)Activator.CreateInstance(typeof(T));
                    s.Apply((JObject)p.Value, full, changes);
                    value = (T)(object)s;
                }
                else
                {
                    value = p.Value.ToObject<T>();
                }
                _items[p.Name] = value;
                if (!had) changes.Add(new MapChange { Map = this, Key = p.Name, Value = value, Added = true });
            }
        }

        private void Remove(string key, List<MapChange> changes)
        {
            if (!_items.TryGetValue(key, out T old)) return;
            _items.Remove(key);
            changes.Add(new MapChange { Map = this, Key = key, Value = old, Added = false });
        }
    }
}
