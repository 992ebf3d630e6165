/*
 * Resolves the client's connection settings (host, port, secure flag, map, credentials, asset
 * base, origin). Each setting is looked up in a fixed order: an environment variable, then a query
 * parameter of the page URL, then, for some settings, sea_client.json in StreamingAssets, and
 * finally a default that depends on whether the game runs in the Editor. UrlParams and
 * EnsureFileConfigLoaded each parse their source once and cache the result in static fields for
 * the rest of the process. The endpoint properties join the resolved scheme, host and port through
 * FormatOrigin. Non-empty credentials and a non-negative map set at runtime take precedence over
 * the lookup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LordeZa.Net
{
    /// <summary>Client URL/host resolver.</summary>
    public static class SeaConnectionConfig
    {
        /// <summary>
        /// Query parameters parsed from Application.absoluteURL, keyed case-insensitively; null
        /// until the first UrlParams call.
        /// </summary>
        static Dictionary<string, string> _urlCache;
        /// <summary>
        /// After the first load attempt this is always an object; its fields keep their initial
        /// values when no file was read.
        /// </summary>
        static SeaClientFileConfig _fileConfig;
        static bool _fileLoaded;
        /// <summary>
        /// Makes LogResolvedConfig write its line only once.
        /// </summary>
        static bool _logged;

        /// <summary>
        /// JsonUtility fills this from sea_client.json by field name, so the names must match the
        /// JSON keys; keys absent from the file keep these initial values.
        /// </summary>
        [Serializable]
        sealed class SeaClientFileWrapper
        {
            public bool useSecure;
            public string serverHost = "";
            public string serverPort = "";
            public string assetBase = "";
        }

        static void EnsureFileConfigLoaded()
        {
            // The flag is set before reading, so a missing or unreadable file still counts as
            // loaded and is never retried.
            if (_fileLoaded) return;
            _fileLoaded = true;
            _fileConfig = new SeaClientFileConfig();

            // In the Editor and on WebGL the file is never read, so file-backed settings fall
            // through to their defaults there.
            if (Application.isEditor || Application.platform == RuntimePlatform.WebGLPlayer)
            {
                return;
            }

            try
            {
                string path = System.IO.Path.Combine(Application.streamingAssetsPath, "sea_client.json");
                if (!System.IO.File.Exists(path)) return;
                string json = System.IO.File.ReadAllText(path);
                SeaClientFileWrapper wrapper = JsonUtility.FromJson<SeaClientFileWrapper>(json);
                if (wrapper == null) return;
                // Null strings become empty, so the file config holds no null strings.
                _fileConfig.serverHost = wrapper.serverHost ?? "";
                _fileConfig.serverPort = wrapper.serverPort ?? "";
                _fileConfig.useSecure = wrapper.useSecure;
                _fileConfig.assetBase = wrapper.assetBase ?? "";
            }
            catch (Exception e)
            {
                // Any I/O or parse error is only logged; lookups then continue to the defaults.
                Debug.LogWarning("[SeaConnection] sea_client.json okunamadı: " + e.Message);
            }
        }

        /// <summary>
        /// Parses the query once: "?host=a.example&amp;debug&amp;port=8080" gives host→"a.example",
        /// debug→"", port→"8080". Keys and values are unescaped, and a repeated key keeps its last
        /// value. An exception keeps whatever was parsed before it.
        /// </summary>
        static Dictionary<string, string> UrlParams()
        {
            if (_urlCache != null) return _urlCache;
            _urlCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string url = Application.absoluteURL ?? "";
                int q = url.IndexOf('?');
                // Also skips a URL that ends in a bare '?'.
                if (q >= 0 && q + 1 < url.Length)
                {
                    string[] parts = url.Substring(q + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < parts.Length; i++)
                    {
                        string part = parts[i];
                        if (part.Length == 0) continue;
                        int eq = part.IndexOf('=');
                        string key = eq < 0 ? part : part.Substring(0, eq);
                        string value = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1));
                        _urlCache[Uri.UnescapeDataString(key)] = value;
                    }
                }
            }
            catch { }
            return _urlCache;
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, from the environment, then the URL, then the
        /// file (only when fromFile is given); otherwise it returns fallback as is. The file is
        /// loaded only when the first two sources miss. Example: env unset, "?port=" blank, file
        /// serverPort "9000" gives "9000".
        /// </summary>
        static string Get(string envKey, string urlKey, string fallback, Func<SeaClientFileConfig, string> fromFile = null)
        {
            string envVal = Environment.GetEnvironmentVariable(envKey);
            if (!string.IsNullOrWhiteSpace(envVal)) return envVal.Trim();

            string v;
            if (UrlParams().TryGetValue(urlKey, out v) && !string.IsNullOrWhiteSpace(v)) return v.Trim();

            EnsureFileConfigLoaded();
            if (fromFile != null)
            {
                string fileVal = fromFile(_fileConfig);
                if (!string.IsNullOrWhiteSpace(fileVal)) return fileVal.Trim();
            }

            return fallback;
        }

        /// <summary>
        /// Uses the same order as Get, but a value counts as true only when it equals "true"
        /// ignoring case, so "1" or "yes" give false. The file's useSecure is used only when the
        /// file also set a non-blank serverHost; otherwise builds outside the Editor default to
        /// secure.
        /// </summary>
        static bool GetSecureFlag()
        {
            string envVal = Environment.GetEnvironmentVariable("SEA_USE_SECURE");
            if (!string.IsNullOrWhiteSpace(envVal))
                return envVal.Trim().ToLowerInvariant() == "true";

            string v;
            if (UrlParams().TryGetValue("secure", out v) && !string.IsNullOrWhiteSpace(v))
                return v.Trim().ToLowerInvariant() == "true";

            EnsureFileConfigLoaded();
            if (_fileConfig != null && !string.IsNullOrWhiteSpace(_fileConfig.serverHost))
                return _fileConfig.useSecure;

            return !Application.isEditor;
        }

        /// <summary>
        /// -1 means no override; any non-negative value from SetMapOverride makes MapId skip every
        /// other source.
        /// </summary>
        static int _ovMap = -1;

        public static string ServerHost
        {
            get { return Get("SEA_SERVER_HOST", "host", Application.isEditor ? "127.0.0.1" : "game-server.example", f => f.serverHost); }
        }

        public static string ServerPort
        {
            get { return Get("SEA_SERVER_PORT", "port", Application.isEditor ? "2567" : "443", f => f.serverPort); }
        }

        public static bool UseSecure { get { return GetSecureFlag(); } }

        public static int MapId
        {
            get
            {
                if (_ovMap >= 0) return _ovMap;
                int m;
                // A non-numeric value such as map=abc fails to parse and gives map 1.
                return int.TryParse(Get("SEA_MAP_ID", "map", "1"), out m) ? m : 1;
            }
        }

        /// <summary>
        /// Credentials set here win only while non-empty; passing null or "" goes back to the
        /// environment/URL lookup, which has no file source.
        /// </summary>
        public static void SetCredentials(string u, string p) { _ovUser = u; _ovPass = p; }
        public static void SetMapOverride(int m) { _ovMap = m; }

        static string _ovUser, _ovPass;

        public static string Username
        {
            get { return string.IsNullOrEmpty(_ovUser) ? Get("SEA_USERNAME", "user", "") : _ovUser; }
        }

        public static string Password
        {
            get { return string.IsNullOrEmpty(_ovPass) ? Get("SEA_PASSWORD", "pass", "") : _ovPass; }
        }

        public static bool HasCredentials
        {
            get { return Username.Length > 0 && Password.Length > 0; }
        }

        public static bool AutoConnect
        {
            get
            {
                string defaultValue = Application.isEditor ? "false" : "true";
                // Any value other than "false" (ignoring case) counts as enabled, so auto=0 gives
                // true; the default is off in the Editor and on in builds.
                return Get("SEA_AUTOCONNECT", "auto", defaultValue).ToLowerInvariant() != "false";
            }
        }

        public static bool ShouldSkipLoginScreen
        {
            get
            {
                // AutoVerify alone skips the login screen; otherwise both a username and a
                // password plus AutoConnect are needed.
                return AutoVerify || (HasCredentials && AutoConnect);
            }
        }

        public static bool AutoVerify
        {
            get
            {
                string v = Get("SEA_AUTOVERIFY", "autoverify", "false").Trim();
                // Only 1, true or yes (ignoring case) enable it; any other value gives false.
                return System.Text.RegularExpressions.Regex.IsMatch(v, "^(1|true|yes)$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
        }

        static string FormatOrigin(string scheme, string host, string port)
        {
            port = (port ?? "").Trim();
            if ((scheme == "https" || scheme == "wss") && (port.Length == 0 || port == "443"))
                return scheme + "://" + host;
            if ((scheme == "http" || scheme == "ws") && (port.Length == 0 || port == "80"))
                return scheme + "://" + host;
            return scheme + "://" + host + ":" + port;
        }

        public static string WebSocketEndpoint
        {
            get
            {
                // Host, port and secure flag are resolved again on every access, so changes to the
                // environment take effect immediately.
                return FormatOrigin(UseSecure ? "wss" : "ws", ServerHost, ServerPort);
            }
        }

        public static string HttpBaseUrl
        {
            get
            {
                return FormatOrigin(UseSecure ? "https" : "http", ServerHost, ServerPort);
            }
        }

        public static bool DebugMode
        {
            get { return Get("SEA_DEBUG", "debug", "false").ToLowerInvariant() == "true"; }
        }

        public static string AssetBaseUrl
        {
            get
            {
                string a = Get("SEA_ASSET_BASE", "assetBase", "", f => f.assetBase);
                if (a.Length > 0) return a.TrimEnd('/') + "/";
                try
                {
                    string page = Application.absoluteURL ?? "";
                    int scheme = page.IndexOf("://", StringComparison.Ordinal);
                    if (scheme > 0)
                    {
                        // When nothing follows the host, the whole page URL is taken as the
                        // origin.
                        int pathStart = page.IndexOf('/', scheme + 3);
                        string origin = pathStart > 0 ? page.Substring(0, pathStart) : page;
                        return origin + "/r/";
                    }
                }
                catch { }
                return FormatOrigin(UseSecure ? "https" : "http", ServerHost, ServerPort) + "/r/";
            }
        }

        public static string ClientOrigin
        {
            // The Editor default is empty, so WsHeaders sends no Origin header there.
            get { return Get("SEA_CLIENT_ORIGIN", "clientOrigin", Application.isEditor ? "" : "https://game-server.example"); }
        }

        public static Dictionary<string, string> WsHeaders()
        {
            // Each call builds a new dictionary, so callers may change it.
            var h = new Dictionary<string, string>();
            h["X-Sea-Client"] = "unity";
            string o = ClientOrigin;
            if (!string.IsNullOrWhiteSpace(o)) h["Origin"] = o.Trim();
            return h;
        }

        /// <summary>
        /// Logs only on the first call; resolving the URLs here also triggers the one-time URL and
        /// file parsing.
        /// </summary>
        public static void LogResolvedConfig()
        {
            if (_logged) return;
            _logged = true;
            Debug.Log(string.Format(
                "[SeaConnection] http={0} ws={1} assets={2} editor={3}",
                HttpBaseUrl, WebSocketEndpoint, AssetBaseUrl, Application.isEditor));
        }
    }
}
