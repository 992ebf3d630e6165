// Stand-in for Unity's UnityEngine.SceneManagement (one scene at a time; LoadScene, on the next frame, unloads objects not kept by DontDestroyOnLoad and fires sceneLoaded).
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

        // As in Unity the load happens on the next frame (the frame loop polls the operation).
        public static void LoadScene(string sceneName)
        {
            new AsyncOperation(() =>
            {
                StandInEngine.UnloadScene();
                _active = new Scene { _name = sceneName };
                sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
                return true;
            });
        }
    }
}
