using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using VoltstroStudios.UnityWebBrowser;
using VoltstroStudios.UnityWebBrowser.Communication;
using VoltstroStudios.UnityWebBrowser.Communication.Pipes;
using VoltstroStudios.UnityWebBrowser.Core;
using VoltstroStudios.UnityWebBrowser.Core.Engines;
using VoltstroStudios.UnityWebBrowser.Input;
using Resolution = VoltstroStudios.UnityWebBrowser.Shared.Resolution;

namespace LordeZa.Launcher {
    /// <summary>
    /// Real provider backed by UnityWebBrowser (CEF) — the embedded site owns the
    /// whole client viewport.
    /// <para>
    /// Web input policy (see <see cref="SeaWebInputForwarder"/>): the stock handler
    /// sends mouse and scroll; <c>disableKeyboardInputs</c> is set and a small
    /// forwarder sends key-down/key-up plus text input.
    /// </para>
    /// </summary>
    public sealed class UwbWebViewProvider : ISeaWebViewProvider {
        private GameObject _go;
        private WebBrowserUIBasic _ui;
        private WebBrowserClient _client;
        private RawImage _image;
        private SeaWebInputForwarder _forwarder;
        private SeaLauncherConfig _cfg;
        private bool _loadRequested;
        private string _lastAllowedUrl;

        /// <summary>
        /// False whenever Initialize bailed out before creating the client, or after Shutdown.
        /// </summary>
        public bool IsAvailable => _client != null;
        public string EngineName => "UnityWebBrowser/CEF";

        /// <summary>
        /// Lightweight JS shim that requires no target-game changes: replaces
        /// window.open so a site popup loads in this view instead of a 2nd OS window.
        /// </summary>
        private string BuildShim() {
            // The __seaShim flag keeps repeated injection into the same page from wrapping
            // window.open twice.
            return "(function(){try{if(window.__seaShim)return;window.__seaShim=1;" +
                   "window.open=function(u){try{if(u)window.location.assign(u);}catch(e){}return null;};" +
                   "}catch(e){}})();";
        }

        public event Action OnLoadStarted;
        public event Action<float> OnLoadProgress;
        public event Action OnLoadFinished;
        public event Action<string> OnLoadError;
        public event Action<string> OnExternalLink;
        public event Action<string> OnNavigated;

        public void Initialize(Transform uiRoot, SeaLauncherConfig config) {
            _cfg = config;

            // Each early return below leaves _client null, so IsAvailable stays false and Load
            // reports an error.
            Engine engine = Resources.Load<Engine>("Cef Engine Configuration");
            if (engine == null) {
                OnLoadError?.Invoke("UWB CEF motoru bulunamadı ('Cef Engine Configuration').\n" +
                                    "engine.cef + engine.cef.win.x64 paketleri kurulu mu? (bkz. WEBVIEW_WRAPPER.md)");
                return;
            }

            CommunicationLayer commPrefab = Resources.Load<CommunicationLayer>("Pipes Communication Layer");
            if (commPrefab == null) {
                OnLoadError?.Invoke("UWB IPC katmanı bulunamadı ('Pipes Communication Layer').\n" +
                                    "communication.pipes paketi kurulu mu? (bkz. WEBVIEW_WRAPPER.md)");
                return;
            }

            // Instantiate a fresh copy so the Resources asset itself is not modified.
            CommunicationLayer commInst = UnityEngine.Object.Instantiate(commPrefab);
            if (commInst is PipesCommunicationLayer pipes) {
                // Suffix pipe names by mode and PID so simultaneously running launcher
                // instances do not collide on fixed names.
                int pid = 0;
                // A failed PID lookup leaves 0, so two instances in the same mode could then share
                // pipe names.
                try { pid = Process.GetCurrentProcess().Id; } catch { }
                string tag = config.ModeResolved + "_" + pid;
                pipes.inPipeName = "SeaUWBIn_" + tag;
                pipes.outPipeName = "SeaUWBOut_" + tag;
                UnityEngine.Debug.Log($"[SeaLauncher] UWB pipes: in={pipes.inPipeName} out={pipes.outPipeName}");
            }

            // --- Client GameObject (full-viewport RawImage)
            _go = new GameObject("SeaWebBrowserClient", typeof(RectTransform));
            _go.transform.SetParent(uiRoot, false);
            // Kept inactive while configured, so the browser components do not start before
            // engine, pipes and cache are assigned; SetActive(true) at the end starts them.
            _go.SetActive(false);

            RectTransform rt = (RectTransform)_go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            _ui = _go.AddComponent<WebBrowserUIBasic>();
            // Assumes WebBrowserUIBasic brings its own RawImage; _image stays null otherwise and
            // SetVisible skips it.
            _image = _go.GetComponent<RawImage>();
            _client = _ui.browserClient;

            WebBrowserInputHandler stockInput = Resources.Load<WebBrowserInputHandler>("Old Input Handler");
            // The browser cannot start without it, so _client is cleared and IsAvailable is false.
            if (stockInput == null) {
                _client = null;
                OnLoadError?.Invoke("UWB input handler bulunamadı ('Old Input Handler'). Paket eksik mi? (bkz. WEBVIEW_WRAPPER.md)");
                return;
            }

            // Stock handler sends mouse + scroll; keyboard is handled by our forwarder.
            _ui.inputHandler = stockInput;
            _ui.disableKeyboardInputs = true;

            _forwarder = _go.AddComponent<SeaWebInputForwarder>();
            _forwarder.client = _client;
            // A separate instance so starting and stopping keyboard polling does not touch the
            // handler asset used for mouse input.
            _forwarder.input = UnityEngine.Object.Instantiate(stockInput);
            _forwarder.forward = false; // until the page is active

            // --- Engine and communication
            _client.engine = engine;
            _client.communicationLayer = commInst;
            // Point CEF at a writable cache directory under persistentDataPath, per mode.
            try {
                // Separate cache per mode keeps sessions and cookies of different modes apart.
                string cacheDir = Path.Combine(Application.persistentDataPath,
                    "UWBCache_" + config.ModeResolved);
                Directory.CreateDirectory(cacheDir);
                _client.CachePath = new FileInfo(cacheDir);
            } catch (Exception ex) {
                UnityEngine.Debug.LogWarning($"[SeaLauncher] CachePath ayarlanamadı: {ex.Message}");
            }
            // Starts blank; the real URL is loaded later so the reachability probe can run first.
            _client.initialUrl = "about:blank";
            _client.javascript = true;
            // Optional settings are each wrapped alone so one failing setter does not skip the
            // rest.
            try { _client.windowlessFrameRate = 60; } catch { }
            try { _client.backgroundColor = new Color32(6, 16, 27, 255); } catch { }
            try { _client.Resolution = MakeRes(Screen.width, Screen.height); } catch { }

            _client.OnClientInitialized += HandleInitialized;
            _client.OnLoadStart += HandleLoadStart;
            _client.OnLoadFinish += HandleLoadFinish;
            _client.OnUrlChanged += HandleUrlChanged;
            _go.SetActive(true);
        }

        public void Load(string url) {
            OnLoadStarted?.Invoke();
            if (_client == null) {
                OnLoadError?.Invoke("WebView istemcisi hazır değil.");
                return;
            }
            // Set before loading so the about:blank preload before this call is never reported as
            // a game load.
            _loadRequested = true;
            try {
                _client.LoadUrl(url);
            } catch (Exception ex) {
                OnLoadError?.Invoke("Sayfa yüklenemedi: " + ex.Message);
            }
        }

        public void ExecuteJs(string js) {
            if (_client == null || string.IsNullOrEmpty(js)) return;
            try { _client.ExecuteJs(js); }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[SeaLauncher] ExecuteJs hata: " + ex.Message); }
        }

        public void Reload() {
            try { _client?.Refresh(); }
            catch (Exception ex) { OnLoadError?.Invoke("Yeniden yükleme başarısız: " + ex.Message); }
        }

        public void SetViewport(int pixelWidth, int pixelHeight) {
            if (_client == null || pixelWidth <= 0 || pixelHeight <= 0) return;
            try { _client.Resize(MakeRes(pixelWidth, pixelHeight)); }
            catch { }
        }

        public void SetVisible(bool visible) {
            if (_image != null) _image.enabled = visible;
            if (_forwarder != null) _forwarder.SetForwarding(visible);
        }

        public void Shutdown() {
            if (_client != null) {
                _client.OnClientInitialized -= HandleInitialized;
                _client.OnLoadStart -= HandleLoadStart;
                _client.OnLoadFinish -= HandleLoadFinish;
                _client.OnUrlChanged -= HandleUrlChanged;
            }
            if (_go != null) UnityEngine.Object.Destroy(_go);
            // _forwarder is not cleared, but it is destroyed with _go.
            _go = null; _ui = null; _client = null; _image = null;
        }

        // ---------------------------------------------------------------- helpers
        private static Resolution MakeRes(int w, int h) =>
            new Resolution((uint)Mathf.Max(16, w), (uint)Mathf.Max(16, h));

        private void HandleInitialized() {
            // Intentionally does not navigate: the game URL is loaded once from
            // WebViewManager.LoadFlow after the reachability probe.
        }

        private static bool IsBlank(string url) =>
            string.IsNullOrEmpty(url) || url.StartsWith("about:", StringComparison.OrdinalIgnoreCase);

        private void HandleLoadStart(string url) {
            // Ignore the Chromium preload of about:blank; only report the real game URL.
            if (!_loadRequested || IsBlank(url)) return;
            OnLoadStarted?.Invoke();
        }

        private void HandleLoadFinish(string url) {
            // Inject the popup-shim on every real page load (fresh page == fresh shim).
            // Only act on the actual game URL.
            if (!IsBlank(url)) {
                // Injected before the _loadRequested check, so any non-blank page gets the shim
                // even before a game load is requested.
                try { _client?.ExecuteJs(BuildShim()); } catch { }
            }
            if (!_loadRequested || IsBlank(url)) return;
            OnLoadFinished?.Invoke();
        }

        private void HandleUrlChanged(string url) {
            if (IsBlank(url)) return;
            // A disallowed URL is not kept: the view goes back to the last allowed page (blank if
            // none), and only a web address is reported as external.
            if (_cfg != null && !_cfg.IsUrlAllowed(url)) {
                _client?.LoadUrl(_lastAllowedUrl ?? "about:blank");
                if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    OnExternalLink?.Invoke(url);
                return;
            }
            _lastAllowedUrl = url;
            OnNavigated?.Invoke(url);
        }
    }
}
