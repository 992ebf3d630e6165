using System.Collections;
using System.Collections.Generic;

namespace LordeZa.Net
{
    /// <summary>Room message payload helpers: loose dictionaries, lists and asset paths.</summary>
    public static class SeaMsgParse
    {
        /// <summary>
        /// A string-keyed dictionary is returned as it is; any other dictionary is copied with its
        /// keys as strings. Anything else gives null.
        /// </summary>
        public static Dictionary<string, object> AsDict(object o)
        {
            if (o is Dictionary<string, object> d) return d;
            if (o is IDictionary<string, object> id) return new Dictionary<string, object>(id);
            if (o is IDictionary legacy)
            {
                var copy = new Dictionary<string, object>();
                foreach (DictionaryEntry e in legacy) copy[e.Key.ToString()] = e.Value;
                return copy;
            }
            return null;
        }

        public static IList AsList(object o)
        {
            return o as IList;
        }

        /// <summary>Never null: a missing key or null value reads as "".</summary>
        public static string GetStr(Dictionary<string, object> d, string key) => SeaHud.GetStr(d, key);

        /// <summary>
        /// Server asset paths are made relative to the asset base: trimmed, backslashes turned into
        /// slashes and leading slashes dropped. Null gives "".
        /// </summary>
        public static string NormalizeAssetPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            return path.Trim().Replace('\\', '/').TrimStart('/');
        }
    }
}
