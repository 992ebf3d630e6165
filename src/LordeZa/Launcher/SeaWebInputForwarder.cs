using UnityEngine;
using VoltstroStudios.UnityWebBrowser.Core;
using VoltstroStudios.UnityWebBrowser.Input;
using VoltstroStudios.UnityWebBrowser.Shared;

namespace LordeZa.Launcher {
    /// <summary>
    /// Keyboard forwarding for <see cref="UwbWebViewProvider"/>.
    /// <para>
    /// The stock <see cref="RawImageUwbClientInputHandler"/> runs with
    /// <c>disableKeyboardInputs</c>, so keyboard input is polled here explicitly and
    /// sent to the client as key-down / key-up arrays plus the frame's text input.
    /// </para>
    /// </summary>
    public sealed class SeaWebInputForwarder : MonoBehaviour {
        public WebBrowserClient client;
        public WebBrowserInputHandler input;

        /// <summary>Master switch: send nothing while false (e.g. settings overlay).</summary>
        public bool forward;

        /// <summary>
        /// Tracks whether OnStart was called, so OnStop runs once per start and never without one.
        /// </summary>
        private bool _started;

        public void SetForwarding(bool on) {
            forward = on;
            if (!on) StopInput();
        }

        private void StopInput() {
            if (_started) {
                try { input?.OnStop(); } catch { }
                _started = false;
            }
        }

        private void OnDisable() {
            StopInput();
        }

        private void Update() {
            // Leaves the handler state untouched when disabled; SetForwarding(false) is what stops
            // it.
            if (!forward || client == null || input == null) return;

            // Do not forward until the page is live.
            if (!client.ReadySignalReceived || !client.IsConnected || client.HasDisposed) {
                StopInput();
                return;
            }

            // Never capture typing when the player is not using the window (Alt+Tab,
            // overlay, minimized).
            if (!Application.isFocused) {
                StopInput();
                return;
            }

            // Restarts lazily after any stop, so focus loss and page reloads resume capture on the
            // next frame.
            if (!_started) {
                try { input.OnStart(); } catch { }
                _started = true;
            }

            try {
                WindowsKey[] down = input.GetDownKeys();
                WindowsKey[] up = input.GetUpKeys();
                string text = input.GetFrameInputBuffer();

                // Skips the send on frames with no key changes and no text, avoiding an IPC
                // message every frame.
                if (down.Length > 0 || up.Length > 0 || (text != null && text.Length > 0)) {
                    // A null text buffer becomes an empty array, since the client call takes a
                    // char array.
                    client.SendKeyboardControls(down, up, text != null ? text.ToCharArray() : new char[0]);
                }
            } catch {
                // Never let input forwarding break the launcher loop.
            }
        }
    }
}
