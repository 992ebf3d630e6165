// Stand-in for the UnityWebBrowser package's input handler asset ("Old Input Handler"): reads the
// engine's old Input manager and reports the frame's keys as Windows key codes plus typed text.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VoltstroStudios.UnityWebBrowser.Shared;

namespace VoltstroStudios.UnityWebBrowser.Input
{
    public class WebBrowserInputHandler : ScriptableObject
    {
        private static readonly Dictionary<KeyCode, WindowsKey> Keys = BuildKeys();

        private static Dictionary<KeyCode, WindowsKey> BuildKeys()
        {
            // Only these keys, letters and top-row digits map in this stub, whereas the package's
            // handler maps far more, so other keys never reach GetDownKeys or GetUpKeys here.
            var keys = new Dictionary<KeyCode, WindowsKey>
            {
                { KeyCode.Backspace, WindowsKey.Back }, { KeyCode.Tab, WindowsKey.Tab },
                { KeyCode.Return, WindowsKey.Return }, { KeyCode.Escape, WindowsKey.Escape },
                { KeyCode.Space, WindowsKey.Space }, { KeyCode.Delete, WindowsKey.Delete },
                { KeyCode.LeftArrow, WindowsKey.Left }, { KeyCode.UpArrow, WindowsKey.Up },
                { KeyCode.RightArrow, WindowsKey.Right }, { KeyCode.DownArrow, WindowsKey.Down }
            };
            for (int i = 0; i < 26; i++) keys[KeyCode.A + i] = WindowsKey.A + i;
            for (int i = 0; i < 10; i++) keys[KeyCode.Alpha0 + i] = WindowsKey.D0 + i;
            return keys;
        }

        public bool Started { get; private set; }

        public void OnStart() => Started = true;

        public void OnStop() => Started = false;

        public WindowsKey[] GetDownKeys() =>
            Keys.Where(k => UnityEngine.Input.GetKeyDown(k.Key)).Select(k => k.Value).ToArray();

        public WindowsKey[] GetUpKeys() =>
            Keys.Where(k => UnityEngine.Input.GetKeyUp(k.Key)).Select(k => k.Value).ToArray();

        public string GetFrameInputBuffer() => UnityEngine.Input.inputString;
    }
}
