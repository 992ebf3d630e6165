/*
 * Builds one configuration object for the launcher process. Load starts from the field defaults
 * and overlays a JSON file from streaming assets, a step skipped on WebGL. It then applies
 * overrides that GetOverride looks up in this order: command-line argument, environment variable,
 * then a query parameter of the page URL. The result is cached in a static field, so every later
 * Load call returns the same instance, and later changes to the arguments or the environment are
 * not seen. Derived properties turn activeEnv, the per-mode URL fields and mode into the URLs and
 * mode that callers use. IsHostAllowed, IsUrlAllowed and IsGameRoute classify navigation targets
 * by host allowlist and by path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LordeZa.Launcher
{
    /// <summary>
    /// Öncelik: 1) komut satırı  2) ortam değişkeni  3) URL query  4) StreamingAssets/sea_launcher.json
    ///
    /// İki moda sahip:
    ///   launcher — uyarı/login/bildirim portalı
    ///   game     — oyun istemcisi
    ///
    /// Komut: LordeZa.exe --sea-mode=launcher|game --sea-url=https://...
    /// </summary>
    [Serializable]
    public sealed class SeaLauncherConfig
    {
        public bool debug;
        public bool allowMultipleGameWindows;

        /// <summary>
        /// Selects which of the three URL fields ActiveUrl returns; "staging" and "local" match
        /// case-insensitively after trimming, and any other value means production.
        /// </summary>
        public string activeEnv = "production";

        public string productionUrl = "https://lordeza.example/";
        public string stagingUrl    = "";
        public string localUrl      = "http://127.0.0.1:8080/";

        public int connectTimeoutSeconds = 15;

        /// <summary>WebView'in açmasına izin verilen domainler.</summary>
        public List<string> allowlist = new List<string>
        {
            "lordeza.example",
            "www.lordeza.example"
        };

        /// <summary>allowlist dışı tıklamalar: harici tarayıcı mı, in-place mı.</summary>
        public bool externalLinksToSystemBrowser = true;

        /// <summary>Launcher modunda açılacak URL (boşsa activeEnv ile çözülür).</summary>
        public string launcherUrl = "";

        /// <summary>Game modunda açılacak URL (boşsa activeEnv ile çözülür).</summary>
        public string gameUrl = "";

        /// <summary>"" → argümandan / varsayılan launcher.</summary>
        public string mode = "";

        /// <summary>Game modunda ikinci instance açılmasın (tek oyun penceresi).</summary>
        public bool focusExistingGameWindow = true;

        /// <summary>
        /// Launcher→game oturum aktarımı; SEA_SESSION_HANDOFF ortam değişkeninden okunur.
        /// </summary>
        public const string EnvSessionHandoff = "SEA_SESSION_HANDOFF";
        /// <summary>
        /// Static, so the environment variable is read at most once per process and shared by every
        /// instance; null means not read yet, while "" means it was read and found absent or
        /// unreadable.
        /// </summary>
        private static string _sessionHandoff;
        public string SessionHandoff
        {
            get
            {
                if (_sessionHandoff == null)
                {
                    try { _sessionHandoff = Environment.GetEnvironmentVariable(EnvSessionHandoff) ?? ""; }
                    catch { _sessionHandoff = ""; }
                }
                return _sessionHandoff;
            }
        }
        public bool HasSessionHandoff { get { return !string.IsNullOrEmpty(SessionHandoff); } }

        /// <summary>
        /// _cached is the instance Load hands out. _urlParams holds the parsed query string of
        /// Application.absoluteURL with case-insensitive keys, built the first time GetOverride
        /// falls through to the URL step.
        /// </summary>
        private static SeaLauncherConfig _cached;
        private static Dictionary<string, string> _urlParams;

        /// <summary>Komut satırı: --sea-mode=game --sea-url=https://...</summary>
        public const string ArgMode = "--sea-mode";
        public const string ArgUrl = "--sea-url";

        public const string ModeLauncher = "launcher";
        public const string ModeGame = "game";

        /// <summary>
        /// Parsed "--key=value" command-line arguments, filled lazily on the first GetCmdArg call.
        /// </summary>
        private static Dictionary<string, string> _cmdArgs;

        public string ActiveUrl
        {
            get
            {
                // A null activeEnv counts as production. Example: activeEnv " Staging " with a
                // blank stagingUrl trims and lowercases to "staging", then falls back to
                // productionUrl.
                switch ((activeEnv ?? "production").Trim().ToLowerInvariant())
                {
                    case "staging": return string.IsNullOrWhiteSpace(stagingUrl) ? productionUrl : stagingUrl;
                    case "local": return string.IsNullOrWhiteSpace(localUrl) ? productionUrl : localUrl;
                    default: return productionUrl;
                }
            }
        }

        public string LauncherUrl
        {
            // A non-blank launcherUrl is used trimmed; otherwise the environment's URL is used.
            // GameUrl below follows the same rule with gameUrl.
            get { return string.IsNullOrWhiteSpace(launcherUrl) ? ActiveUrl : launcherUrl.Trim(); }
        }

        public string GameUrl
        {
            get { return string.IsNullOrWhiteSpace(gameUrl) ? ActiveUrl : gameUrl.Trim(); }
        }

        public bool IsGameMode
        {
            // Only "game", in any letter case, selects game mode; empty or unrecognised text falls
            // to launcher.
            get { return string.Equals(mode, ModeGame, StringComparison.OrdinalIgnoreCase); }
        }

        public string ModeResolved
        {
            get { return IsGameMode ? ModeGame : ModeLauncher; }
        }

        /// <summary>Oyun origin'i — oyun/session HTTP origin'i.</summary>
        public string GameOriginUrl
        {
            get
            {
                try { return new Uri(GameUrl).GetLeftPart(UriPartial.Authority) + "/"; }
                catch { return GameUrl; }
            }
        }

        /// <summary>Launcher origin'i.</summary>
        public string OriginUrl
        {
            get
            {
                // Built from ActiveUrl, not LauncherUrl, so setting launcherUrl does not change
                // OriginUrl, PlayUrl or StoreUrl.
                try { return new Uri(ActiveUrl).GetLeftPart(UriPartial.Authority) + "/"; }
                catch { return ActiveUrl; }
            }
        }

        public string PortalUrl { get { return ActiveUrl; } }
        public string PlayUrl { get { return OriginUrl + "play"; } }
        public string StoreUrl { get { return OriginUrl + "store"; } }

        public bool IsHostAllowed(string host)
        {
            if (string.IsNullOrEmpty(host)) return false;
            // Host and entries are both trimmed and lowercased, so the match ignores case; blank
            // allowlist entries are skipped.
            host = host.Trim().ToLowerInvariant();
            foreach (var raw in allowlist)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string a = raw.Trim().ToLowerInvariant();
                // Exact match or any subdomain: with "lordeza.example" listed,
                // "cdn.lordeza.example" passes but "evillordeza.example" does not, because the dot
                // is required.
                if (host == a || host.EndsWith("." + a)) return true;
            }
            return false;
        }

        public bool IsUrlAllowed(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) return false;
                // Relative or malformed input makes new Uri throw; the catch then returns false,
                // so only absolute URLs whose host passes IsHostAllowed are allowed.
                var uri = new Uri(url);
                return IsHostAllowed(uri.Host);
            }
            catch { return false; }
        }

        public bool IsGameRoute(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) return false;
                var uri = new Uri(url);
                // Trailing slashes are stripped so "/play/" equals "/play", and the prefix checks
                // need "/play/", so "/player" is not a game route.
                string p = uri.AbsolutePath.TrimEnd('/').ToLowerInvariant();
                return p == "/play" || p.StartsWith("/play/") || p == "/game" || p.StartsWith("/game/");
            }
            catch { return false; }
        }

        public static SeaLauncherConfig Load()
        {
            // After the first call no file or override is read again.
            if (_cached != null) return _cached;
            var c = new SeaLauncherConfig();

            try
            {
                string path = Path.Combine(Application.streamingAssetsPath, "sea_launcher.json");
                if (Application.platform != RuntimePlatform.WebGLPlayer && File.Exists(path))
                {
                    // FromJsonOverwrite sets only the fields present in the JSON; every other
                    // field keeps its default.
                    JsonUtility.FromJsonOverwrite(File.ReadAllText(path), c);
                    // An empty or missing allowlist in the file would leave no allowed host, so
                    // the default entries are restored.
                    if (c.allowlist == null || c.allowlist.Count == 0)
                        c.allowlist = new List<string> { "lordeza.example", "www.lordeza.example" };
                }
            }
            catch (Exception ex)
            {
                // A read or parse failure is only logged; the overrides below still apply to
                // whatever c holds.
                Debug.LogWarning("[SeaLauncher] sea_launcher.json okunamadı: " + ex.Message);
            }

            // Env/URL legacy override (tek URL)
            string env = GetOverride("--sea-env", "SEA_LAUNCHER_ENV", "env");
            if (!string.IsNullOrWhiteSpace(env)) c.activeEnv = env.Trim();

            string url = GetOverride("--sea-launch-url", "SEA_LAUNCHER_URL", "launchUrl");
            // A launch URL forces production and replaces productionUrl, so it wins over any env
            // override applied just above.
            if (!string.IsNullOrWhiteSpace(url))
            {
                c.activeEnv = "production";
                c.productionUrl = url.Trim();
            }

            string dbg = GetOverride("--sea-debug", "SEA_LAUNCHER_DEBUG", "debug");
            // Only "1", "true" or "yes" turn debug on; any other non-blank value, such as "0",
            // turns it off even if the JSON enabled it. A bare "--sea-debug" flag arrives as
            // "true".
            if (!string.IsNullOrWhiteSpace(dbg))
                c.debug = dbg.Trim().ToLowerInvariant() is "1" or "true" or "yes";

            // Dual-window mode + URL'ler
            string m = GetOverride(ArgMode, "SEA_LAUNCHER_MODE", "mode");
            if (!string.IsNullOrWhiteSpace(m)) c.mode = m.Trim();
            // Ensures mode is never blank after Load.
            if (string.IsNullOrWhiteSpace(c.mode)) c.mode = ModeLauncher;

            string gu = GetOverride(ArgUrl, "SEA_GAME_URL", "gameUrl");
            // Stored in gameUrl, so GameUrl returns it instead of ActiveUrl.
            if (!string.IsNullOrWhiteSpace(gu)) c.gameUrl = gu.Trim();

            _cached = c;
            Debug.Log("[SeaLauncher] config mode=" + c.ModeResolved
                + " env=" + c.activeEnv
                + " launcher=" + c.LauncherUrl
                + " game=" + c.GameUrl
                + " debug=" + c.debug);
            return c;
        }

        private static string GetCmdArg(string cmdKey)
        {
            if (string.IsNullOrEmpty(cmdKey)) return null;
            if (_cmdArgs == null)
            {
                _cmdArgs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (var raw in Environment.GetCommandLineArgs())
                    {
                        if (string.IsNullOrEmpty(raw) || !raw.StartsWith("--")) continue;
                        int eq = raw.IndexOf('=');
                        string k = eq < 0 ? raw : raw.Substring(0, eq);
                        string v = eq < 0 ? "true" : raw.Substring(eq + 1);
                        _cmdArgs[k] = v;
                    }
                }
                catch { }
            }
            string val;
            // If argument reading threw, the dictionary stays as built and is not rebuilt, because
            // it is no longer null.
            return _cmdArgs.TryGetValue(cmdKey, out val) ? val : null;
        }

        private static string GetOverride(string cmdKey, string envKey, string urlKey)
        {
            string cmd = GetCmdArg(cmdKey);
            // A blank value at one source falls through to the next; null is returned when no
            // source has a non-blank value.
            if (!string.IsNullOrWhiteSpace(cmd)) return cmd;
            try
            {
                string e = Environment.GetEnvironmentVariable(envKey);
                if (!string.IsNullOrWhiteSpace(e)) return e;
            }
            catch { }
            if (_urlParams == null)
            {
                _urlParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    string full = Application.absoluteURL ?? "";
                    int q = full.IndexOf('?');
                    if (q >= 0 && q + 1 < full.Length)
                    {
                        foreach (string part in full.Substring(q + 1).Split('&'))
                        {
                            if (part.Length == 0) continue;
                            int eq = part.IndexOf('=');
                            string k = eq < 0 ? part : part.Substring(0, eq);
                            string v = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1));
                            _urlParams[Uri.UnescapeDataString(k)] = v;
                        }
                    }
                }
                catch { }
            }
            string val;
            return _urlParams.TryGetValue(urlKey, out val) ? val : null;
        }
    }
}
