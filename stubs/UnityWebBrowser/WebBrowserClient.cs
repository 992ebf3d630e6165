// Stand-in for the UnityWebBrowser package's WebBrowserClient: no browser engine; it raises the load
// events for the URL it is given and keeps what it is sent (scripts, sizes, keys, text).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using VoltstroStudios.UnityWebBrowser.Communication;
using VoltstroStudios.UnityWebBrowser.Core.Engines;
using VoltstroStudios.UnityWebBrowser.Shared;
using Resolution = VoltstroStudios.UnityWebBrowser.Shared.Resolution;

namespace VoltstroStudios.UnityWebBrowser.Core
{
    public class WebBrowserClient
    {
        public Engine engine;
        public CommunicationLayer communicationLayer;
        public string initialUrl = "about:blank";
        public bool javascript = true;
        public int windowlessFrameRate = 30;
        public Color32 backgroundColor = new Color32(255, 255, 255, 255);
        public FileInfo CachePath { get; set; }
        public Resolution Resolution { get; set; } = new Resolution(1920, 1080);

        public event Action OnClientInitialized;
        public event Action<string> OnLoadStart;
        public event Action<string> OnLoadFinish;
        public event Action<string> OnUrlChanged;

        public bool ReadySignalReceived { get; private set; }
        public bool IsConnected { get; private set; }
        public bool HasDisposed { get; private set; }

        /// <summary>The page currently shown.</summary>
        public string Url { get; private set; }

        // What the launcher sent to the page.
        public readonly List<string> executedJs = new List<string>();
        public readonly List<WindowsKey> keysDown = new List<WindowsKey>();
        public readonly List<WindowsKey> keysUp = new List<WindowsKey>();
        public string textInput = "";

        /// <summary>Starts the client: needs an engine and a communication layer, then loads initialUrl.</summary>
        public void Init()
        {
            if (engine == null || communicationLayer == null)
                throw new InvalidOperationException("Engine or communication layer is not set.");
            // Both flags turn true at once in this stub; in the package, Init starts the engine
            // process and the ready signal comes later, once the engine reports in.
            IsConnected = true;
            ReadySignalReceived = true;
            OnClientInitialized?.Invoke();
            LoadUrl(initialUrl);
        }

        public void LoadUrl(string url)
        {
            if (!ReadySignalReceived || HasDisposed)
                throw new InvalidOperationException("The browser client is not connected.");
            Url = url;
            // All three events fire inside this call in this stub; in the package they come later
            // from the engine as the page loads.
            OnLoadStart?.Invoke(url);
            OnUrlChanged?.Invoke(url);
            OnLoadFinish?.Invoke(url);
        }

        public void Refresh() => LoadUrl(Url);

        public void ExecuteJs(string js) => executedJs.Add(js);

        public void Resize(Resolution resolution) => Resolution = resolution;

        public void SendKeyboardControls(WindowsKey[] down, WindowsKey[] up, char[] chars)
        {
            keysDown.AddRange(down);
            keysUp.AddRange(up);
            textInput += new string(chars);
        }

        public void Dispose()
        {
            HasDisposed = true;
            IsConnected = false;
        }
    }
}
