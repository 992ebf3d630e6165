/*
 * Stands in for the embedded browser when no engine is present: it reports itself unavailable, and
 * every Load plays the whole event sequence at once and ends in an error message. The last
 * requested URL is kept, so Reload can repeat it and OpenInSystemBrowser can hand it to the
 * operating system.
 */
using System;
using UnityEngine;

namespace LordeZa.Launcher {
    /// <summary>
    /// Honest fallback used when no embedded engine is installed. Does NOT pretend
    /// to show game content; surfaces a clear status so the player knows why.
    /// </summary>
    public sealed class StubWebViewProvider : ISeaWebViewProvider {
        private SeaLauncherConfig _cfg;
        private string _lastUrl;

        public bool IsAvailable => false;
        public string EngineName => "Stub (gömülü motor kurulu değil)";

        public event Action OnLoadStarted;
        public event Action<float> OnLoadProgress;
        public event Action OnLoadFinished;
        public event Action<string> OnLoadError;
        public event Action<string> OnExternalLink;
        public event Action<string> OnNavigated;

        public void Initialize(Transform uiRoot, SeaLauncherConfig config) {
            _cfg = config;
        }

        public void ExecuteJs(string js) {
            // Intentionally no-op: the stub has no DOM.
        }

        public void Load(string url) {
            _lastUrl = url;
            OnNavigated?.Invoke(url);
            OnLoadStarted?.Invoke();
            OnLoadProgress?.Invoke(1f);
            // The error is raised before OnLoadFinished, so WebViewManager is already in its error
            // state and ignores the finish that follows.
            OnLoadError?.Invoke(
                "Gömülü tarayıcı motoru bu derlemede etkin değil.\n" +
                "Oyunu sistem tarayıcısında açabilir veya gömülü motoru kurabilirsiniz\n" +
                "(bkz. WEBVIEW_WRAPPER.md → SEA_UWB).");
            OnLoadFinished?.Invoke();
        }

        public void Reload() {
            // Does nothing until Load has been called at least once.
            if (_lastUrl != null) Load(_lastUrl);
        }

        public void SetViewport(int pixelWidth, int pixelHeight) { }
        public void SetVisible(bool visible) { }
        public void Shutdown() { }

        public void OpenInSystemBrowser() {
            // If no URL has been loaded yet, nothing is raised or opened.
            if (string.IsNullOrEmpty(_lastUrl)) return;
            OnExternalLink?.Invoke(_lastUrl);
            Application.OpenURL(_lastUrl);
        }
    }
}
