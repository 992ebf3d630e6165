// Stand-in for Unity's UnityEngine.Resources and ScriptableObject: loads files from the folder given to StandInEngine.Configure.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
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
    }

    public static class Resources
    {
        /// <summary>
        /// Assets are read from this folder on disk at the moment they are loaded, while Unity
        /// packs Resources assets into the build.
        /// </summary>
        internal static string RootPath = "Resources";
        static readonly Dictionary<(string, Type), Object> _cache = new Dictionary<(string, Type), Object>();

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

        // Built-in assets: only the legacy runtime font exists (Arial.ttf is gone from current engines, so null).
        static Font _legacyFont;
        public static T GetBuiltinResource<T>(string path) where T : Object
            => typeof(T) == typeof(Font) && path == "LegacyRuntime.ttf" ? (T)(Object)(_legacyFont ??= new Font("LegacyRuntime")) : null;

        // One file as the asked type: PNG images as Texture2D/Sprite, fonts, .asset (JSON) as a ScriptableObject.
        static Object FromFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(file);
            Object o = null;
            if (ext == ".png")
            {
                var tex = new Texture2D(2, 2) { name = name };
                tex.LoadImage(File.ReadAllBytes(file));
                o = type == typeof(Sprite) ? Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f)) : (Object)tex;
            }
            else if (ext == ".ttf" || ext == ".otf")
                o = new Font(name);
            else if (ext == ".asset" && typeof(ScriptableObject).IsAssignableFrom(type) && type != typeof(ScriptableObject))
            {
                ScriptableObject so = ScriptableObject.CreateInstance(type);
                // The .asset file's text is read as JSON into the new instance, while Unity stores
                // .asset files in its own YAML serialization.
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                o = so;
            }
            if (o == null || !type.IsInstanceOfType(o)) return null;
            o.name = name;
            return o;
        }

        internal static void Reset() => _cache.Clear();
    }
}
