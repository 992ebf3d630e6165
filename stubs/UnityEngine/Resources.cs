// Stand-in for Unity's UnityEngine.Resources, TextAsset and ScriptableObject: loads files from the folder given to StandInEngine.Configure.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] _bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { _bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { _bytes = bytes; }
        public string text => Encoding.UTF8.GetString(_bytes);
        public byte[] bytes => _bytes;
        public long dataSize => _bytes.Length;
        public override string ToString() => text;
    }

    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            StandInEngine.Send(so, "Awake");
            StandInEngine.Send(so, "OnEnable");
            return so;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    public static class Resources
    {
        internal static string RootPath = "Resources";
        static readonly Dictionary<(string, Type), Object> _cache = new Dictionary<(string, Type), Object>();

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type type)
        {
            if (_cache.TryGetValue((path, type), out Object hit) && hit) return hit;
            string dir = Path.Combine(RootPath, Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(dir)) return null;
            foreach (string file in Directory.GetFiles(dir, Path.GetFileName(path) + ".*"))
            {
                if (file.EndsWith(".meta")) continue;
                Object o = FromFile(file, type);
                if (o != null) return _cache[(path, type)] = o;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var r = new List<T>();
            string dir = Path.Combine(RootPath, path);
            if (Directory.Exists(dir))
                foreach (string file in Directory.GetFiles(dir))
                    if (!file.EndsWith(".meta") && FromFile(file, typeof(T)) is T o) r.Add(o);
            return r.ToArray();
        }
        public static Object[] LoadAll(string path) => LoadAll<Object>(path);

        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var r = new ResourceRequest(Load(path, type));
            return r;
        }

        // Built-in assets: only the default fonts exist.
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        public static Object GetBuiltinResource(Type type, string path)
            => type == typeof(Font) && (path == "LegacyRuntime.ttf" || path == "Arial.ttf") ? new Font(Path.GetFileNameWithoutExtension(path)) : null;

        public static void UnloadAsset(Object asset) { }
        public static AsyncOperation UnloadUnusedAssets() { _cache.Clear(); var op = new AsyncOperation(); op.Complete(); return op; }

        // One file as the asked type: images as Texture2D/Sprite, text as TextAsset, .asset (JSON) as a ScriptableObject.
        static Object FromFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(file);
            Object o = null;
            if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
            {
                var tex = new Texture2D(2, 2) { name = name };
                tex.LoadImage(File.ReadAllBytes(file));
                o = type == typeof(Sprite) ? Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f)) : (Object)tex;
            }
            else if (ext == ".txt" || ext == ".json" || ext == ".bytes" || ext == ".csv" || ext == ".xml")
                o = new TextAsset(File.ReadAllBytes(file));
            else if (ext == ".asset" && typeof(ScriptableObject).IsAssignableFrom(type) && type != typeof(ScriptableObject))
            {
                ScriptableObject so = ScriptableObject.CreateInstance(type);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                o = so;
            }
            if (o == null || !type.IsInstanceOfType(o)) return null;
            o.name = name;
            return o;
        }

        internal static void Reset() => _cache.Clear();
    }

    public class ResourceRequest : AsyncOperation
    {
        readonly Object _asset;
        internal ResourceRequest(Object asset) { _asset = asset; Complete(); }
        public Object asset => _asset;
    }
}
