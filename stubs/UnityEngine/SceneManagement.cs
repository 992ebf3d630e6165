// Stand-in for Unity's UnityEngine.SceneManagement (one scene; LoadScene unloads non-kept objects and fires sceneLoaded).
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int _index;
        internal string _name;
        public string name => _name;
        public int buildIndex => _index;
        public bool isLoaded => true;
        public bool IsValid() => _name != null;
        public string path => "Assets/Scenes/" + _name + ".unity";
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var r = new System.Collections.Generic.List<GameObject>();
            foreach (GameObject go in StandInEngine.Objects()) if (go.transform.parent == null) r.Add(go);
            return r.ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a._name == b._name;
        public static bool operator !=(Scene a, Scene b) => a._name != b._name;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => _name?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        static Scene _active = new Scene { _index = 0, _name = "Main" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 1;

        public static Scene GetActiveScene() => _active;
        public static Scene GetSceneAt(int index) => _active;
        public static bool SetActiveScene(Scene scene) => scene == _active;

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => Load(new Scene { _index = sceneBuildIndex, _name = sceneBuildIndex == 0 ? "Main" : "Scene" + sceneBuildIndex }, mode);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Load(new Scene { _index = 0, _name = sceneName }, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Async(() => LoadScene(sceneName, mode));
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Async(() => LoadScene(sceneBuildIndex, mode));
        public static AsyncOperation UnloadSceneAsync(string sceneName) => Async(() => { });

        // The load happens on the next frame, as Unity does it.
        static AsyncOperation Async(Action load)
        {
            bool done = false;
            return new SceneLoad(() => { if (!done) { done = true; load(); } return true; });
        }
        sealed class SceneLoad : AsyncOperation { public SceneLoad(Func<bool> poll) : base(poll) { } }

        static void Load(Scene scene, LoadSceneMode mode)
        {
            Scene old = _active;
            if (mode == LoadSceneMode.Single)
            {
                StandInEngine.UnloadScene();
                sceneUnloaded?.Invoke(old);
                _active = scene;
                Time.LevelLoaded();
                activeSceneChanged?.Invoke(old, scene);
            }
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
