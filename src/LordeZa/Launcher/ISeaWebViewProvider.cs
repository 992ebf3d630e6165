using System;
using UnityEngine;

namespace LordeZa.Launcher {
    /// <summary>
    /// Embedding contract. All engine specifics live in a concrete implementation
    /// (UwbWebViewProvider / StubWebViewProvider); the launcher only talks to this
    /// interface.
    /// </summary>
    public interface ISeaWebViewProvider {
        bool IsAvailable { get; }
        string EngineName { get; }

        /// <summary>Create the engine surface as a child of the full-viewport UI root. Call once.</summary>
        void Initialize(Transform uiRoot, SeaLauncherConfig config);

        void Load(string url);
        /// <summary>Run JS in the current page.</summary>
        void ExecuteJs(string js);
        void Reload();

        /// <summary>Keep the internal page resolution in sync with the window.</summary>
        void SetViewport(int pixelWidth, int pixelHeight);

        void SetVisible(bool visible);
        void Shutdown();

        event Action OnLoadStarted;
        event Action<float> OnLoadProgress;   // 0..1
        event Action OnLoadFinished;
        event Action<string> OnLoadError;
        /// <summary>
        /// Raised for URLs rejected by the config allow-list; the listener decides whether to open
        /// them externally.
        /// </summary>
        event Action<string> OnExternalLink;   // URL outside the allow-list
        event Action<string> OnNavigated;      // every navigation, for debug
    }
}
