using UnityEngine;

namespace LordeZa.Launcher {
    /// <summary>Starts the launcher after the first scene, as SeaGameBootstrap starts the game.</summary>
    public static class SeaLauncherBootstrap {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() {
            WebViewManager.Create();
        }
    }
}
