// Stand-in only: the entry class the player and tests use to drive the engine stand-in (frames, input, paths), plus its object registry and message dispatch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class StandInEngine
    {
        static readonly List<GameObject> _objects = new List<GameObject>();
        static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        static readonly List<KeyValuePair<Object, float>> _destroyQueue = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<Type, int> _orders = new Dictionary<Type, int>();
        static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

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
            // Every load type other than BeforeSceneLoad runs in one group after it. Unity runs
            // SubsystemRegistration and AfterAssembliesLoaded methods even earlier than
            // BeforeSceneLoad.
            foreach (var (_, m) in found.OrderBy(f => f.Item1 == RuntimeInitializeLoadType.BeforeSceneLoad ? 0 : 1))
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
            // Start runs until none is pending, so objects made in a Start also start this frame.
            for (bool again = true; again;)
            {
                again = false;
                foreach (MonoBehaviour b in _behaviours.ToArray())
                    if (!b._started && b._awoken && b.isActiveAndEnabled) { b._started = again = true; Send(b, "Start"); }
            }
            // Each frame sends only Start, Update and LateUpdate, never FixedUpdate, which Unity
            // also calls.
            foreach (MonoBehaviour b in _behaviours.ToArray())
                if (b._started && b.isActiveAndEnabled) Send(b, "Update");
            Coroutines.Resume(false);
            foreach (MonoBehaviour b in _behaviours.ToArray())
                if (b._started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            Coroutines.Resume(true);
            RunDestroys();
        }

        public static void TapKey(KeyCode key) => Input.Tap(key);
        public static void ClickMouse(float x, float y) => Input.Click(x, y);
        // A left press and release on an object, the pointer left where it is.
        public static void ClickMouseOn(GameObject target) => Input.Click(Input.mousePosition.x, Input.mousePosition.y, target);
        public static void ScrollMouse(float dy) => Input.Scroll(dy);
        // A mouse button (0 left, 1 right, 2 middle) pressed at a point and held across frames; again while held, the pointer moves there.
        public static void HoldMouse(int button, float x, float y) => Input.Hold(KeyCode.Mouse0 + button, x, y);
        public static void ReleaseMouse(int button) => Input.Release(KeyCode.Mouse0 + button);

        public static void Reset()
        {
            foreach (GameObject go in _objects.ToArray())
                if (go.transform._parent == null) DestroyGameObject(go);
            _objects.Clear();
            _behaviours.Clear();
            _destroyQueue.Clear();
            Coroutines.Clear();
            AsyncOperation.Pending.Clear();
            Time.Reset();
            Input.Reset();
            PlayerPrefs.Reset();
            Resources.Reset();
            QuitRequested = false;
        }

        // ---- registry ----
        internal static void Register(GameObject go) => _objects.Add(go);
        // Kept sorted by [DefaultExecutionOrder] (stable), the order Start/Update/LateUpdate run in.
        internal static void Track(MonoBehaviour mb)
        {
            int order = Order(mb);
            int i = _behaviours.Count;
            while (i > 0 && Order(_behaviours[i - 1]) > order) i--;
            _behaviours.Insert(i, mb);
        }
        static int Order(MonoBehaviour mb)
        {
            Type t = mb.GetType();
            if (!_orders.TryGetValue(t, out int o)) _orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }
        internal static IEnumerable<GameObject> Objects() => _objects.ToArray();

        // Active objects (or components of active objects) of the type.
        internal static IEnumerable<Object> FindAll(Type type)
        {
            foreach (GameObject go in _objects.ToArray())
            {
                if (go._destroyed || !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (Component c in go._components.ToArray())
                    if (!c._destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // ---- messages ----
        // A message method: no parameters, public or private, declared on the script's class or a base script class.
        static MethodInfo FindMethod(Type t, string name)
        {
            if (_methods.TryGetValue((t, name), out MethodInfo m)) return m;
            for (Type s = t; s != null && m == null && s != typeof(MonoBehaviour) && s != typeof(ScriptableObject); s = s.BaseType)
                m = s.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _methods[(t, name)] = m;
        }

        internal static void Send(Object target, string message)
        {
            MethodInfo m = FindMethod(target.GetType(), message);
            if (m == null) return;
            // The return value is dropped. A Start or other message declared as an IEnumerator
            // therefore never runs its body here, while Unity runs such a Start as a coroutine.
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // ---- lifecycle ----
        // A component added to (or a clone made under) an active object: Awake, then OnEnable.
        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb._destroyed) return;
            if (!mb._awoken) { mb._awoken = true; Send(mb, "Awake"); }
            if (mb._enabled && !mb._enableSent && !mb._destroyed && mb.gameObject.activeInHierarchy) { mb._enableSent = true; Send(mb, "OnEnable"); }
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
                _behaviours.Remove(mb);
            }
            c._destroyed = true;
            c.gameObject.RemoveComponent(c);
        }
    }
}
