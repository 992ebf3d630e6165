using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace LordeZa.Launcher {
    /// <summary>
    /// Minimal native window helpers (Windows). The embedded look is owned by
    /// <see cref="SeaLauncherUI"/>; these only adjust the OS window identity.
    /// No-ops outside Windows.
    /// </summary>
    public static class SeaNativeWindow {
        [DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
        private static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll", EntryPoint = "SetWindowTextW", CharSet = CharSet.Unicode)]
        private static extern bool SetWindowTextW(IntPtr hWnd, string text);

        /// <summary>
        /// Uses whichever window is active at call time, so the title only lands on the launcher if
        /// it has focus then; failures are swallowed because the title is cosmetic.
        /// </summary>
        public static void SetTitle(string title) {
            try {
                var h = GetActiveWindow();
                if (h != IntPtr.Zero) SetWindowTextW(h, title);
            } catch (Exception) { }
        }
    }
}
