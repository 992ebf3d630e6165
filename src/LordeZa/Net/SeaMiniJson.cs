using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace LordeZa.Net
{
    /// <summary>
    /// JSON text to plain Dictionary&lt;string, object&gt; / List&lt;object&gt; trees, the same
    /// shapes room messages arrive in. Numbers are long or double.
    /// </summary>
    public static class SeaMiniJson
    {
        /// <summary>Null when the text is empty, malformed or not a JSON object.</summary>
        public static Dictionary<string, object> ParseObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return ToPlain(JToken.Parse(json)) as Dictionary<string, object>;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return null;
            }
        }

        static object ToPlain(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Object:
                    var d = new Dictionary<string, object>();
                    foreach (var p in (JObject)t) d[p.Key] = ToPlain(p.Value);
                    return d;
                case JTokenType.Array:
                    var list = new List<object>();
                    foreach (var e in (JArray)t) list.Add(ToPlain(e));
                    return list;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)t).Value;
            }
        }
    }
}
