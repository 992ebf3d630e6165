/*
 * Boots the launcher scene under StandInEngine and drives its menu buttons, checking the home,
 * status, error and settings panels, the embedded browser client and what is handed to the system
 * browser. Small local HTTP listeners stand in for the game site so the reachability probe and the
 * play page load can succeed, fail or return error statuses. Config tests clear
 * SeaLauncherConfig's cached static fields through reflection before every load, so the file, page
 * URL, environment and command line are read again. Each test gets its own temporary directory,
 * and Dispose clears the environment, the page URL and the engine state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using LordeZa.Launcher;
using UnityEngine;
using UnityEngine.UI;
using VoltstroStudios.UnityWebBrowser;
using VoltstroStudios.UnityWebBrowser.Core;
using VoltstroStudios.UnityWebBrowser.Shared;
using Xunit;

namespace LordeZa.Tests.Launcher
{
    /// <summary>
    /// The collection shares the static engine and config state, and xUnit runs tests in one
    /// collection one after another.
    /// </summary>
    [Collection("StandInEngine")]
    public class LauncherTests : IDisposable
    {
        static readonly string ResourcesDir = FindResources();
        readonly string _dir = Directory.CreateTempSubdirectory("lau").FullName;

        /// <summary>
        /// Walks up from the test binaries' directory until a folder containing src/Resources is
        /// found.
        /// </summary>
        static string FindResources()
        {
            string d = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "src", "Resources"))) d = Path.GetDirectoryName(d);
            return Path.Combine(d, "src", "Resources");
        }

        // Fresh config from the file in _dir (if any), the environment and the page URL.
        SeaLauncherConfig LoadConfig(string json = null, Dictionary<string, string> cmd = null)
        {
            if (json != null) File.WriteAllText(Path.Combine(_dir, "sea_launcher.json"), json);
            StandInEngine.Configure(_dir, ResourcesDir, _dir);
            foreach (string f in new[] { "_cached", "_urlParams", "_cmdArgs" })
                typeof(SeaLauncherConfig).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            if (cmd != null)
                typeof(SeaLauncherConfig).GetField("_cmdArgs", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, cmd);
            return SeaLauncherConfig.Load();
        }

        // Starts the launcher as the player does, with the site at url.
        void Boot(string url, string json = null)
        {
            // Boot resets the engine, points the launcher at the given URL through the
            // environment, loads the config, runs the launcher assembly's initialize methods and
            // advances one frame so the scene is built.
            StandInEngine.Reset();
            Environment.SetEnvironmentVariable("SEA_LAUNCHER_URL", url);
            LoadConfig(json);
            StandInEngine.RunInitializeMethods(typeof(WebViewManager).Assembly);
            StandInEngine.Frame(0.016f);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SEA_LAUNCHER_URL", null);
            Application.absoluteURL = "";
            StandInEngine.Reset();
            Directory.Delete(_dir, true);
        }

        static bool Active(string name) => GameObject.Find(name) != null;
        static void Click(string name) => GameObject.Find(name).GetComponent<Button>().onClick.Invoke();
        /// <summary>
        /// The browser client of the first WebBrowserUIBasic component found in the scene.
        /// </summary>
        static WebBrowserClient Client => UnityEngine.Object.FindObjectOfType<WebBrowserUIBasic>().browserClient;

        /// <summary>
        /// Advances 16 ms frames until the condition holds or 10 seconds pass, sleeping 5 ms
        /// between frames so the background probe and listener threads can run; a final assert
        /// fails the test on timeout.
        /// </summary>
        static void Until(Func<bool> done)
        {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.Elapsed.TotalSeconds < 10) { StandInEngine.Frame(0.016f); Thread.Sleep(5); }
            Assert.True(done());
        }

        /// <summary>
        /// Binding port 0 on loopback makes the system pick an unused port; the listener is stopped
        /// at once so the port is free for a later Site or stays closed to give a refused
        /// connection.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // A throwaway page on 127.0.0.1 answering every request with the given status.
        sealed class Site : IDisposable
        {
            readonly HttpListener _listener = new HttpListener();
            public readonly string Url;
            public string LastPath;

            public Site(int status, int port = 0)
            {
                Url = $"http://127.0.0.1:{(port == 0 ? FreePort() : port)}/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext c = _listener.GetContext();
                            LastPath = c.Request.Url.AbsolutePath;
                            c.Response.StatusCode = status;
                            c.Response.Close();
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() => _listener.Close();
        }

        [Fact]
        public void Boot_ShowsHomeOverAReadyHiddenBrowser()
        {
            // Port 1 has nothing listening, so these tests never get as far as loading a page.
            Boot("http://127.0.0.1:1/");
            Assert.True(Active("HomePanel"));
            // At boot only the home panel is visible; the browser has already signalled ready, but
            // its RawImage stays disabled so it is not drawn.
            Assert.False(Active("StatusPanel") || Active("ErrorPanel") || Active("SettingsPanel") || Active("ExitBar"));
            Assert.True(Client.ReadySignalReceived);
            Assert.False(GameObject.Find("SeaWebBrowserClient").GetComponent<RawImage>().enabled);
        }

        [Fact]
        public void Play_ProbesAndLoadsPlayPage_ShowsWebLayerAndForwardsKeys()
        {
            using var site = new Site(200);
            Boot(site.Url, "{\"allowlist\":[\"127.0.0.1\"]}");
            Click("Menu_OYNA");
            Until(() => Active("ExitBar"));
            Assert.Equal("/play", site.LastPath);
            Assert.Equal(site.Url + "play", Client.Url);
            // The launcher runs script in the page that overrides window.open, and the play page
            // must not have been sent to the system browser.
            Assert.Contains(Client.executedJs, js => js.Contains("window.open"));
            Assert.NotEqual(site.Url + "play", Application.lastOpenedUrl);

            // A tapped key reaches the browser both as a key-down and as text input.
            StandInEngine.TapKey(KeyCode.A);
            StandInEngine.Frame(0.016f);
            Assert.Contains(WindowsKey.A, Client.keysDown);
            Assert.Equal("a", Client.textInput);

            // A link out of the allow-list is not followed in the view: the play page comes back and the link
            // goes to the system browser.
            string outside = site.Url.Replace("127.0.0.1", "localhost") + "news";
            Client.LoadUrl(outside);
            Assert.Equal(site.Url + "play", Client.Url);
            Assert.Equal(outside, Application.lastOpenedUrl);
        }

        [Fact]
        public void PageOutsideAllowList_IsHandedToSystemBrowser()
        {
            using var site = new Site(200);
            Boot(site.Url);
            Click("Menu_OYNA");
            Until(() => Active("ExitBar"));
            Assert.Equal(site.Url + "play", Application.lastOpenedUrl);
        }

        [Fact]
        public void ServerDown_ShowsError_OpenInBrowser_RetryRepeats()
        {
            // Nothing listens on this port, so the probe fails and the error panel appears.
            int port = FreePort();
            string play = $"http://127.0.0.1:{port}/play";
            Boot($"http://127.0.0.1:{port}/", "{\"allowlist\":[\"127.0.0.1\"]}");
            Click("Menu_OYNA");
            Until(() => Active("ErrorPanel"));
            Assert.StartsWith("LordeZa sunucularına ulaşılamıyor.", GameObject.Find("ErrMsg").GetComponent<Text>().text);

            Click("OpenBrowserBtn");
            Assert.Equal(play, Application.lastOpenedUrl);

            // A site now listens on the same port, so retrying succeeds and the play page loads in
            // the view.
            using var site = new Site(200, port);
            Click("RetryBtn");
            Until(() => Active("ExitBar"));
            Assert.Equal(play, Client.Url);
        }

        [Fact]
        public void Probe_HttpErrorStatusStillCountsAsReachable()
        {
            // A 503 reply still proves the server can be reached, so play goes on.
            using var site = new Site(503);
            Boot(site.Url);
            Click("Menu_OYNA");
            Until(() => Active("ExitBar"));
        }

        [Fact]
        public void Settings_TogglesFullscreen_BackReturnsHome()
        {
            Boot("http://127.0.0.1:1/");
            // Starts windowed so the first toggle switches to fullscreen window mode and changes
            // the button label.
            Screen.fullScreenMode = FullScreenMode.Windowed;
            Click("Menu_AYARLAR");
            Assert.True(Active("SettingsPanel"));
            Click("FsBtn");
            Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);
            Assert.Equal("Pencere Moduna Geç", GameObject.Find("FsBtnLabel").GetComponent<Text>().text);
            Click("FsBtn");
            Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
            Click("SetBack");
            Assert.True(Active("HomePanel"));
        }

        [Fact]
        public void Quit_EndsTheApplication()
        {
            Boot("http://127.0.0.1:1/");
            Click("Menu_ÇIKIŞ");
            Assert.True(StandInEngine.QuitRequested);
        }

        [Fact]
        public void Config_CommandLineOverEnvironmentOverUrlQueryOverFile()
        {
            // Each later step adds a higher-priority source: the file alone, then the page URL's
            // launchUrl query value, then the environment, then the command line, and the active
            // URL comes from the highest source present.
            Assert.Equal("http://file.example/", LoadConfig("{\"productionUrl\":\"http://file.example/\"}").ActiveUrl);
            Application.absoluteURL = "http://page.example/?launchUrl=http%3A%2F%2Fquery.example%2F";
            Assert.Equal("http://query.example/", LoadConfig().ActiveUrl);
            Environment.SetEnvironmentVariable("SEA_LAUNCHER_URL", "http://env.example/");
            Assert.Equal("http://env.example/", LoadConfig().ActiveUrl);
            var cmd = new Dictionary<string, string> { ["--sea-launch-url"] = "http://cmd.example/" };
            // The play URL is the active URL with "play" appended.
            Assert.Equal("http://cmd.example/play", LoadConfig(null, cmd).PlayUrl);
        }

        [Fact]
        public void AllowList_HostAndSubdomainsOnly_EmptyListInFileRestoresDefaults()
        {
            // An empty allow-list in the file restores the defaults; the default host and its
            // subdomains are allowed, but a host that only ends with the same letters and an
            // unparsable string are not.
            SeaLauncherConfig c = LoadConfig("{\"allowlist\":[]}");
            Assert.True(c.IsUrlAllowed("https://lordeza.example/play"));
            Assert.True(c.IsUrlAllowed("https://cdn.lordeza.example/a.js"));
            Assert.False(c.IsUrlAllowed("https://evillordeza.example/"));
            Assert.False(c.IsUrlAllowed("not a url"));
        }
    }
}
