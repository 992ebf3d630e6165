// Stand-in for Unity's UnityEngine.SceneManagement (one scene, no scene content; LoadScene switches the active scene's name and fires sceneLoaded).
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal string _name;
        public string name => _name;
        public bool IsValid() => _name != null;
    }

    public static class SceneManager
    {
        static Scene _active = new Scene { _name = "Main" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;

        // There is no scene content here, so nothing is unloaded or loaded: on the next frame (as in Unity)
        // the scene becomes active and sceneLoaded fires.
        public static void LoadScene(string sceneName)
        {
            new AsyncOperation(() =>
            {
                _active = new Scene { _name = sceneName };
                sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
                return true;
            });
        }
    }
}
