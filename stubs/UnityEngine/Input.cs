// Stand-in for Unity's UnityEngine.Input and KeyCode (state fed by StandInEngine.TapKey/ClickMouse/ScrollMouse/HoldMouse; no touches).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    public static class Input
    {
        static HashSet<KeyCode> _pending = new HashSet<KeyCode>(), _down = new HashSet<KeyCode>(), _held = new HashSet<KeyCode>(), _up = new HashSet<KeyCode>(), _holding = new HashSet<KeyCode>();
        static Vector3? _pendingMouse;
        static GameObject _pendingTarget;
        static float _pendingScroll;
        static readonly object _lock = new object();

        public static Vector3 mousePosition { get; private set; }
        public static Vector2 mouseScrollDelta { get; private set; }
        // The object the last press was put on, whatever lies under the pointer (the stand-in lays no UI out); null for a press at a point.
        internal static GameObject PressTarget { get; private set; }
        // No touch screen here.
        public static bool touchSupported => false;
        public static int touchCount => 0;
        public static Touch GetTouch(int index) => throw new System.ArgumentException("Index out of bounds.");
        public static string inputString { get; private set; } = "";

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => _up.Contains(key);
        public static bool GetMouseButton(int button) => _held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => _down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => _up.Contains(KeyCode.Mouse0 + button);

        internal static void Tap(KeyCode key) { lock (_lock) _pending.Add(key); }
        internal static void Click(float x, float y, GameObject on = null) { lock (_lock) { _pendingMouse = new Vector3(x, y, 0f); _pendingTarget = on; _pending.Add(KeyCode.Mouse0); } }
        internal static void Scroll(float dy) { lock (_lock) _pendingScroll += dy; }
        // Presses the key at a point and keeps it held across frames (pressed already: the pointer only moves) until Release.
        internal static void Hold(KeyCode key, float x, float y) { lock (_lock) { _pendingMouse = new Vector3(x, y, 0f); _pendingTarget = null; if (_holding.Add(key)) _pending.Add(key); } }
        internal static void Release(KeyCode key) { lock (_lock) _holding.Remove(key); }

        // Called at the start of each frame: last frame's keys go up unless still held, the keys tapped since come down, the wheel turned since scrolls.
        internal static void NextFrame()
        {
            lock (_lock)
            {
                _up = _held;
                _down = _pending;
                _held = new HashSet<KeyCode>(_pending);
                _held.UnionWith(_holding);
                _up.ExceptWith(_holding);
                _pending = new HashSet<KeyCode>();
                if (_pendingMouse.HasValue) { mousePosition = _pendingMouse.Value; PressTarget = _pendingTarget; _pendingMouse = null; }
                mouseScrollDelta = new Vector2(0f, _pendingScroll);
                _pendingScroll = 0f;
            }
            var sb = new System.Text.StringBuilder();
            foreach (KeyCode k in _down)
            {
                // Only letters (lower case, since KeyCode.A is 97, which is 'a'), top-row digits
                // and space become text, plus a newline for Return or KeypadEnter and '\b' for
                // Backspace, in the set's order; Shift and all other keys add nothing, unlike
                // Unity, which gives each character typed, in typing order.
                if (k >= KeyCode.A && k <= KeyCode.Z || k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9 || k == KeyCode.Space) sb.Append((char)k);
                else if (k == KeyCode.Return || k == KeyCode.KeypadEnter) sb.Append('\n');
                else if (k == KeyCode.Backspace) sb.Append('\b');
            }
            inputString = sb.ToString();
        }

        internal static void Reset()
        {
            lock (_lock) { _pending.Clear(); _down.Clear(); _held.Clear(); _up.Clear(); _holding.Clear(); _pendingMouse = null; _pendingTarget = PressTarget = null; _pendingScroll = 0f; }
            mousePosition = Vector3.zero;
            mouseScrollDelta = Vector2.zero;
            inputString = "";
        }
    }
}
