/*
 * Drives the launcher screens as a small state machine. Menu buttons call GoHome, GoSettings or
 * GoWeb, and the provider's load events move the state between Loading, Web and Error. GoWeb
 * starts LoadFlow, which probes the URL with SeaNetworkCheck before asking the provider to load
 * it. HandleLoadFinished then records the URL as loaded and reveals the web layer. _pendingUrl and
 * _ready let a repeat request for the loaded page skip reloading, and let Retry and
 * open-in-browser reuse the last request. Update debounces window resizes.
 */
using System.Collections;
using UnityEngine;

namespace LordeZa.Launcher {
    /// <summary>
    /// Launcher root coordinator — the website is the game.
    /// <para>
    /// The site is embedded in a FULL-SCREEN UnityWebBrowser surface. PLAY/LOGIN/STORE
    /// load the official site in the same client, and full-screen remains available
    /// for immersive play.
    /// </para>
    /// </summary>
    public sealed class WebViewManager : MonoBehaviour {
        private SeaLauncherConfig _config;
        private SeaLauncherUI _ui;
        private ISeaWebViewProvider _provider;

        private int _lastW, _lastH;
        private UiState _state = UiState.Home;
        private string _pendingUrl;
        private string _loadedUrl;
        private bool _ready;

        /// <summary>
        /// The object survives scene changes, and Unity calls Start on the added component.
        /// </summary>
        public static WebViewManager Create() {
            var go = new GameObject("SeaWebViewManager");
            DontDestroyOnLoad(go);
            return go.AddComponent<WebViewManager>();
        }

        private void Start() {
            Application.runInBackground = true;
            _config = SeaLauncherConfig.Load();
            SeaNativeWindow.SetTitle("LordeZa");
            Debug.Log($"[SeaLauncher] tek-pencere launcher; origin={_config.OriginUrl}");

            _ui = SeaLauncherUI.Create();
            _ui.OnPlay += () => GoWeb(_config.PlayUrl);
            _ui.OnLogin += () => GoWeb(_config.PortalUrl);
            _ui.OnProfile += () => GoWeb(_config.PortalUrl);
            _ui.OnStore += () => GoWeb(_config.StoreUrl);
            _ui.OnSettings += GoSettings;
            _ui.OnQuit += QuitApp;
            _ui.OnExitToMenu += GoHome;
            _ui.OnSettingsBack += GoHome;
            _ui.OnToggleFullscreen += ToggleFullscreen;
            _ui.OnRetry += HandleRetry;
            _ui.OnOpenBrowser += HandleOpenBrowser;

            _provider = CreateProvider();
            Debug.Log(string.Format("[SeaLauncher] provider={0} available={1}",
                _provider.EngineName, _provider.IsAvailable));

            // The handlers are subscribed before Initialize because UwbWebViewProvider reports
            // missing engine parts through OnLoadError during Initialize. Those errors arrive
            // while the state is still Home, so HandleLoadError ignores them.
            _provider.OnLoadStarted += HandleLoadStarted;
            _provider.OnLoadProgress += (p) => {
                if (_state == UiState.Loading) _ui.SetStatus($"Yükleniyor… {Mathf.RoundToInt(p * 100f)}%");
            };
            _provider.OnLoadFinished += HandleLoadFinished;
            _provider.OnLoadError += HandleLoadError;
            _provider.OnExternalLink += HandleExternalLink;
            _provider.OnNavigated += HandleNavigated;
            _provider.Initialize(_ui.WebViewRoot, _config);

            // Seeds the resize tracker, so the first Update does not treat the starting size as a
            // change.
            _lastW = Screen.width; _lastH = Screen.height;
            GoHome();
        }

        private static ISeaWebViewProvider CreateProvider() => new UwbWebViewProvider();

        // ---------------------------------------------------------------- navigation
        private void GoHome() {
            _state = UiState.Home;
            // Clearing _ready makes the next GoWeb reload even the page that is already loaded.
            _ready = false;
            // Cancels a LoadFlow still waiting on the probe, so it cannot call Load after the
            // player has left.
            StopAllCoroutines();
            _provider.SetVisible(false);
            _ui.ShowHome();
        }

        private void GoSettings() {
            _state = UiState.Settings;
            _provider.SetVisible(false);
            _ui.SetFullscreenState(Screen.fullScreenMode != FullScreenMode.Windowed);
            _ui.ShowSettings();
        }

        private void GoWeb(string url) {
            if (string.IsNullOrEmpty(url)) return;
            if (_loadedUrl == url && _ready) {
                _state = UiState.Web;
                _provider.SetVisible(true);
                _provider.SetViewport(Screen.width, Screen.height);
                _ui.ShowWeb();
                return;
            }
            _pendingUrl = url;
            // Only one LoadFlow runs at a time, so a newer request replaces an older one.
            StopAllCoroutines();
            StartCoroutine(LoadFlow(url));
        }

        private IEnumerator LoadFlow(string url) {
            _state = UiState.Loading;
            _ready = false;
            _provider.SetVisible(false);
            _ui.ShowLoading("LordeZa yükleniyor…");

            var reached = false; string err = null;
            // The callback fills locals that are read once the probe has finished. A failed probe
            // leaves the provider hidden and shows the error screen.
            yield return SeaNetworkCheck.Probe(url, _config.connectTimeoutSeconds, (ok, e) => { reached = ok; err = e; });
            if (!reached) {
                _state = UiState.Error;
                _ui.ShowError(err ?? "LordeZa sunucularına ulaşılamıyor. Lütfen internet bağlantınızı kontrol edin.", true);
                yield break;
            }

            _provider.Load(url);
        }

        private void HandleLoadStarted() {
            // Start events in Home, Settings or Error are ignored, so a background navigation does
            // not pull the player out of a menu.
            if (_state == UiState.Web || _state == UiState.Loading) {
                _state = UiState.Loading;
                _ui.ShowLoading("LordeZa yükleniyor…");
            }
        }

        /// <summary>When CEF finishes the site, reveal the full-screen web layer.</summary>
        private void HandleLoadFinished() {
            if (_state != UiState.Loading && _state != UiState.Web) return;
            // Marks the latest GoWeb request as loaded. The fallback keeps the previous value if
            // no request was made.
            _loadedUrl = _pendingUrl ?? _loadedUrl;
            _ready = true;
            _state = UiState.Web;
            _provider.SetVisible(true);
            // Update skips resizes outside the Web state, so the page is matched here to whatever
            // the window size is now.
            _provider.SetViewport(Screen.width, Screen.height);
            _ui.ShowWeb();
            Debug.Log("[SeaLauncher] web içerik hazır (tam ekran).");
        }

        private void HandleLoadError(string message) {
            // Errors arriving in the menus are dropped. In every other state the web layer is
            // hidden and the message is shown.
            if (_state == UiState.Home || _state == UiState.Settings) return;
            _ready = false;
            _state = UiState.Error;
            _provider.SetVisible(false);
            _ui.ShowError(message, true);
        }

        private void HandleNavigated(string url) {
            if (_config.debug) Debug.Log("[SeaLauncher] navigated: " + url);
        }

        private void HandleExternalLink(string url) {
            // External links open in the system browser only when the config allows it.
            if (_config.externalLinksToSystemBrowser) {
                Debug.Log("[SeaLauncher] harici link sistem tarayıcısına: " + url);
                Application.OpenURL(url);
            }
        }

        // ---------------------------------------------------------------- window
        private void ToggleFullscreen() {
            // A windowed app goes borderless full screen at the display's native size. Any
            // full-screen mode returns to a 1600x900 window.
            bool wantFs = Screen.fullScreenMode == FullScreenMode.Windowed;
            if (wantFs)
                Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight,
                    FullScreenMode.FullScreenWindow);
            else
                Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            _ui.SetFullscreenState(wantFs);
        }

        private void QuitApp() {
            Debug.Log("[SeaLauncher] çıkış.");
            Application.Quit();
        }

        private void HandleRetry() {
            // Retry repeats the last GoWeb request, including the probe. If nothing has been
            // requested yet, it returns home.
            if (!string.IsNullOrEmpty(_pendingUrl)) GoWeb(_pendingUrl);
            else GoHome();
        }

        private void HandleOpenBrowser() {
            if (!string.IsNullOrEmpty(_pendingUrl)) Application.OpenURL(_pendingUrl);
        }

        private void Update() {
            if (Screen.width != _lastW || Screen.height != _lastH) {
                _lastW = Screen.width; _lastH = Screen.height;
                // Debounce CEF resize until drag settles.
                _resizeSettleAt = Time.unscaledTime + 0.12f;
            }
            // The size is sent only after 0.12 s of unscaled time with no further change. For
            // example, a drag ending at t=5.00 is sent once, at t=5.12.
            if (_resizeSettleAt > 0f && Time.unscaledTime >= _resizeSettleAt) {
                _resizeSettleAt = -1f;
                if (_state == UiState.Web)
                    _provider.SetViewport(_lastW, _lastH);
            }
        }

        private void OnDestroy() { _provider?.Shutdown(); }

        /// <summary>
        /// A value of -1 means no resize is pending.
        /// </summary>
        private float _resizeSettleAt = -1f;

        private enum UiState { Home, Loading, Web, Error, Settings }
    }
}
