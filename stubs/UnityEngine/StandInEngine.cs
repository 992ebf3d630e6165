// Stand-in only: the entry class the player and tests use to drive the engine stand-in (frames, input, paths), plus its object registry and message dispatch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandInEngine
    {
        static readonly List<GameObject> _objects = new List<GameObject>();
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<KeyValuePair<Object, float>> _destroyQueue = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        static bool _quitSent;

        public static bool QuitRequested { get; internal set; }

        public static void Configure(string streamingAssetsPath, string resourcesPath, string persistentDataPath)
        {
            Application.streamingAssetsPath = streamingAssetsPath;
            Resources.RootPath = resourcesPath;
            Application.persistentDataPath = persistentDataPath;
        }

        public static void RunInitializeMethods(Assembly asm)
        {
            var found = new List<(RuntimeInitializeLoadType, MethodInfo)>();
            foreach (Type t in asm.GetTypes())
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is RuntimeInitializeOnLoadMethodAttribute a) found.Add((a.loadType, m));
            foreach (var (kind, m) in found.OrderBy(f => f.Item1 == RuntimeInitializeLoadType.AfterSceneLoad ? 1 : 0))
            {
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.NextFrame();
            AsyncOperation.PollAll();
            foreach (MonoBehaviour b in _behaviours.ToArray())
                if (!b._started && b._awoken && b.isActiveAndEnabled) { b._started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in _behaviours.ToArray())
                if (b._started && b.isActiveAndEnabled) Send(b, "Update");
            Coroutines.Resume(false);
            Invoker.Run();
            foreach (MonoBehaviour b in _behaviours.ToArray())
                if (b._started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            Coroutines.Resume(true);
            RunDestroys();
            if (QuitRequested && !_quitSent)
            {
                _quitSent = true;
                foreach (MonoBehaviour b in _behaviours.ToArray()) Send(b, "OnApplicationQuit");
            }
        }

        public static void TapKey(KeyCode key) => Input.Tap(key);
        public static void ClickMouse(float x, float y) => Input.Click(x, y);

        public static void Reset()
        {
            foreach (GameObject go in _objects.ToArray())
                if (go.transform._parent == null) DestroyGameObject(go);
            _objects.Clear();
            _behaviours.Clear();
            _destroyQueue.Clear();
            Coroutines.Clear();
            Invoker.Clear();
            AsyncOperation.Pending.Clear();
            Time.Reset();
            Input.Reset();
            PlayerPrefs.Reset();
            QuitRequested = false;
            _quitSent = false;
        }

        // ---- registry ----
        internal static void Register(GameObject go) => _objects.Add(go);
        internal static void Track(MonoBehaviour mb) => _behaviours.Add(mb);
        internal static IEnumerable<GameObject> Objects() => _objects.ToArray();

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (GameObject go in _objects.ToArray())
            {
                if (go._destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (Component c in go._components.ToArray())
                    if (!c._destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---- messages ----
        internal static MethodInfo FindMethod(Type t, string name)
        {
            if (_methods.TryGetValue((t, name), out MethodInfo m)) return m;
            for (Type s = t; s != null && m == null && s != typeof(MonoBehaviour) && s != typeof(ScriptableObject); s = s.BaseType)
                m = s.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
            return _methods[(t, name)] = m;
        }

        internal static void Send(Object b, string message) => Call(b, message, null);

        internal static void Call(Object b, string message, object arg)
        {
            MethodInfo m = FindMethod(b.GetType(), message);
            if (m == null) return;
            try
            {
                object r = m.Invoke(b, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (r is System.Collections.IEnumerator e && b is MonoBehaviour mb && mb.gameObject.activeInHierarchy) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void SendApplication(string message, bool value)
        {
            foreach (MonoBehaviour b in _behaviours.ToArray())
                if (b.isActiveAndEnabled) Call(b, message, value);
        }

        // ---- lifecycle ----
        // A component added to (or a clone made under) an active object: Awake, then OnEnable.
        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb._destroyed) return;
            if (!mb._awoken) { mb._awoken = true; Send(mb, "Awake"); }
            if (mb._enabled && !mb._enableSent && !mb._destroyed && mb.gameObject.activeInHierarchy) { mb._enableSent = true; Send(mb, "OnEnable"); }
        }

        internal static void Activate(GameObject go)
        {
            if (go != null && go.activeInHierarchy) ActivationChanged(go, true);
        }

        // go's activeInHierarchy changed: walk the subtree of objects whose own flag is on.
        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (Component c in go._components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb._destroyed) continue;
                if (active) Awaken(mb);
                else
                {
                    Coroutines.StopAll(mb);
                    if (mb._enableSent) { mb._enableSent = false; Send(mb, "OnDisable"); }
                }
            }
            foreach (Transform ch in go.transform._children.ToArray())
                if (ch.gameObject._activeSelf) ActivationChanged(ch.gameObject, active);
        }

        internal static void EnabledChanged(MonoBehaviour mb, bool enabled)
        {
            if (enabled) Awaken(mb);
            else if (mb._enableSent) { mb._enableSent = false; Send(mb, "OnDisable"); }
        }

        // ---- destruction ----
        internal static void ScheduleDestroy(Object obj, float at)
        {
            if (!_destroyQueue.Any(p => ReferenceEquals(p.Key, obj))) _destroyQueue.Add(new KeyValuePair<Object, float>(obj, at));
        }

        static void RunDestroys()
        {
            foreach (var p in _destroyQueue.ToArray())
                if (p.Value <= Time.time)
                {
                    _destroyQueue.Remove(p);
                    if (p.Key) p.Key.DestroyNow();
                }
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go._destroyed) return;
            foreach (Transform ch in go.transform._children.ToArray()) DestroyGameObject(ch.gameObject);
            foreach (Component c in go._components.ToArray())
                if (!(c is Transform)) DestroyComponent(c);
            go.transform.SetParentRaw(null);
            go.transform._destroyed = true;
            go._destroyed = true;
            _objects.Remove(go);
        }

        internal static void DestroyComponent(Component c)
        {
            if (c._destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb._enableSent) { mb._enableSent = false; Send(mb, "OnDisable"); }
                if (mb._awoken) Send(mb, "OnDestroy");
                Coroutines.StopAll(mb);
                Invoker.Cancel(mb, null);
                _behaviours.Remove(mb);
            }
            c._destroyed = true;
            c.gameObject.RemoveComponent(c);
        }

        // Scene change: every object not kept by DontDestroyOnLoad goes.
        internal static void UnloadScene()
        {
            foreach (GameObject go in _objects.ToArray())
                if (!go._destroyed && go.transform._parent == null && !go._dontDestroy) DestroyGameObject(go);
        }
    }
}
