/*
 * Pointer helpers for a HUD and a UI language table. SliderCommitProxy turns a mouse release that
 * follows a press into one commit callback. ActionSubmenuDrag and WorldPanelDrag move a
 * RectTransform inside its parent by keeping the offset between the pointer and the panel from the
 * start of the drag, and WorldPanelDrag stores the final position in PlayerPrefs. MinimapPointer
 * turns the pointer position into 0..1 map coordinates, pans on press or drag, and on hover asks
 * SeaHud for boss markers. SeaI18n caches the current language from PlayerPrefs and resolves text
 * keys through DICT.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace LordeZa.Net
{
    /// <summary>
    /// Update reads the mouse globally, not only over this object, so a left press anywhere arms
    /// _dragging and the next release fires onCommit.
    /// </summary>
    public class SliderCommitProxy : MonoBehaviour
    {
        public System.Action onCommit;
        bool _dragging;
        void Update()
        {
            if (Input.GetMouseButtonDown(0)) _dragging = true;
            // A release with no press seen first does nothing, and the flag clears before the
            // invoke, so each press gives at most one commit.
            if (_dragging && Input.GetMouseButtonUp(0)) { _dragging = false; onCommit?.Invoke(); }
        }
    }

    /// <summary>
    /// Moves a panel in its parent's local space and reports begin, move and end through optional
    /// callbacks, refusing to move while isLocked returns true.
    /// </summary>
    public class ActionSubmenuDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        RectTransform _panel;
        Vector2 _dragOffset, _dragStartPos;
        bool _dragActive;
        System.Func<bool> _isLocked;
        System.Action _onDragBegin;
        System.Action<Vector2> _onDragMove;
        System.Action<Vector2, bool> _onDragEnd; // (finalPos, movedFar)
        /// <summary>
        /// isLocked may be null, which means the panel is never locked, and any callback may be
        /// left null.
        /// </summary>
        public void Init(RectTransform panel, System.Func<bool> isLocked, System.Action onDragBegin = null, System.Action<Vector2> onDragMove = null, System.Action<Vector2, bool> onDragEnd = null)
        {
            _panel = panel; _isLocked = isLocked;
            _onDragBegin = onDragBegin; _onDragMove = onDragMove; _onDragEnd = onDragEnd;
        }
        public void OnBeginDrag(PointerEventData e)
        {
            if (_panel == null || (_isLocked != null && _isLocked())) return;
            if (e.pointerPress != null && e.pointerPress.GetComponentInParent<Button>() != null) return; // butondan baslayan surukleme yok
            var parentRt = _panel.parent as RectTransform; if (parentRt == null) return;
            // A null camera maps the pointer as for a screen-space overlay canvas, and if the
            // point can't be mapped _dragActive stays false, so OnDrag and OnEndDrag do nothing.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRt, e.position, null, out var lp)) return;
            // The offset keeps the grab point under the pointer: a panel at (100,50) grabbed at
            // local (90,40) gives an offset of (10,10).
            _dragOffset = _panel.anchoredPosition - lp;
            _dragStartPos = _panel.anchoredPosition;
            _dragActive = true;
            _onDragBegin?.Invoke();
        }
        public void OnDrag(PointerEventData e)
        {
            if (!_dragActive || _panel == null || (_isLocked != null && _isLocked())) return;
            var parentRt = _panel.parent as RectTransform; if (parentRt == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRt, e.position, null, out var lp)) return;
            _panel.anchoredPosition = lp + _dragOffset;
            _onDragMove?.Invoke(_panel.anchoredPosition);
        }
        public void OnEndDrag(PointerEventData e)
        {
            if (!_dragActive || _panel == null || (_isLocked != null && _isLocked())) return;
            _dragActive = false;
            // Squared distance over 16 means more than 4 units: a move of (3,3) gives 18 and
            // counts as far, while (2,3) gives 13 and does not.
            bool movedFar = (_panel.anchoredPosition - _dragStartPos).sqrMagnitude > 16f;
            _onDragEnd?.Invoke(_panel.anchoredPosition, movedFar);
        }
    }

    /// <summary>
    /// Drags with the left button only and uses the press camera, so camera-space canvases map
    /// correctly, then saves the resting position.
    /// </summary>
    public class WorldPanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        RectTransform _panelRt;
        Vector2 _dragOffset;
        string _prefX, _prefY;

        public void Init(RectTransform panelRt, string prefX, string prefY)
        {
            _panelRt = panelRt; _prefX = prefX; _prefY = prefY;
        }
        public void OnBeginDrag(PointerEventData e)
        {
            if (_panelRt == null || e.button != PointerEventData.InputButton.Left) return;
            var parentRt = _panelRt.parent as RectTransform; if (parentRt == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRt, e.position, e.pressEventCamera, out var lp)) return;
            _dragOffset = _panelRt.anchoredPosition - lp;
        }
        public void OnDrag(PointerEventData e)
        {
            if (_panelRt == null || e.button != PointerEventData.InputButton.Left) return;
            var parentRt = _panelRt.parent as RectTransform; if (parentRt == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRt, e.position, e.pressEventCamera, out var lp)) return;
            _panelRt.anchoredPosition = lp + _dragOffset;
        }
        public void OnEndDrag(PointerEventData e)
        {
            // Saving happens only when a prefX key was given, and then both axes are written and
            // flushed with Save.
            if (_panelRt == null || string.IsNullOrEmpty(_prefX)) return;
            PlayerPrefs.SetFloat(_prefX, _panelRt.anchoredPosition.x);
            PlayerPrefs.SetFloat(_prefY, _panelRt.anchoredPosition.y);
            PlayerPrefs.Save();
        }
    }

    // Mini harita imleci -- surukle gez + hover boss onizlemesi
    public class MinimapPointer : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler, IPointerMoveHandler, IPointerExitHandler
    {
        RectTransform _rt;
        System.Action<float, float> _onNavigate;
        SeaHud _hudRef;
        bool _dragging;
        string _peekBossKey = "";
        public void Init(RectTransform rt, System.Action<float, float> onNavigate, SeaHud hud = null) { _rt = rt; _onNavigate = onNavigate; _hudRef = hud; }
        /// <summary>
        /// Blocked only when a hud was passed, its IsMinimapInputBlocked delegate is set, and that
        /// delegate returns true.
        /// </summary>
        bool IsBlocked() { return _hudRef != null && _hudRef.IsMinimapInputBlocked != null && _hudRef.IsMinimapInputBlocked(); }
        public void OnPointerDown(PointerEventData e) { if (IsBlocked()) return; if (e.button != PointerEventData.InputButton.Left) return; _dragging = true; Emit(e, true); }
        public void OnDrag(PointerEventData e) { if (IsBlocked()) return; if (_dragging) Emit(e, true); }
        /// <summary>
        /// Pointer-up clears _dragging even while input is blocked, so a release during a block
        /// can't leave panning armed.
        /// </summary>
        public void OnPointerUp(PointerEventData e) { _dragging = false; }
        public void OnPointerMove(PointerEventData e) { if (IsBlocked()) return; Emit(e, false); }
        /// <summary>
        /// Clearing the key lets the same boss fire a new peek after the pointer comes back.
        /// </summary>
        public void OnPointerExit(PointerEventData e) { _peekBossKey = ""; }

        /// <summary>
        /// Press and drag send navigation, while plain moves only run the boss hover check.
        /// </summary>
        void Emit(PointerEventData e, bool pan)
        {
            if (_rt == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_rt, e.position, e.pressEventCamera, out var lp)) return;
            var r = _rt.rect;
            // Max(1,width) keeps a zero-size rect from dividing by zero; for example xMin -128,
            // width 256 and lp.x 0 give nx 0.5.
            float nx = Mathf.Clamp01((lp.x - r.xMin) / Mathf.Max(1f, r.width));
            // With yMax 128, height 256 and lp.y 64, ny is 0.25.
            float ny = Mathf.Clamp01((r.yMax - lp.y) / Mathf.Max(1f, r.height)); // Y evrilmis
            if (pan) { _onNavigate?.Invoke(nx, ny); return; }
            TryBossPeek(lp, r, nx, ny);
        }

        void TryBossPeek(Vector2 lp, Rect r, float nx, float ny)
        {
            if (_hudRef == null) return;
            // The hit box scales with the map width: 512 wide gives 14 units, 256 wide gives 7.
            float thr = 14f * (r.width / 512f); // ~14px harita uzayi
            string best = ""; float bx = 0f, by = 0f;
            // Marker positions go from normalized back to local with the same top-left origin, and
            // the first marker inside the square box wins, not the nearest one.
            foreach (var hit in _hudRef.MinimapBossHits)
            {
                float px = r.xMin + hit.nx * r.width;
                float py = r.yMax - hit.ny * r.height;
                if (Mathf.Abs(lp.x - px) <= thr && Mathf.Abs(lp.y - py) <= thr)
                { best = $"{hit.worldX:0}_{hit.worldY:0}"; bx = hit.worldX; by = hit.worldY; break; }
            }
            if (best.Length > 0)
            {
                // The peek fires only when the hovered boss changes, so staying on one marker
                // doesn't repeat it.
                if (_peekBossKey != best) { _peekBossKey = best; _hudRef.OnMinimapBossPeek?.Invoke(bx, by); }
            }
            else _peekBossKey = "";
        }
    }

    public static class SeaI18n
    {
        public struct Lang { public string code, flag, label; }
        /// <summary>
        /// HasLang checks only code; flag and label are not read in this class.
        /// </summary>
        public static readonly Lang[] Languages = new Lang[] {
            new Lang{ code="en",    flag="gb", label="English" },
            new Lang{ code="de",    flag="de", label="Deutsch" },
            new Lang{ code="fr",    flag="fr", label="Français" },
            new Lang{ code="es",    flag="es", label="Español" },
            new Lang{ code="pt-BR", flag="br", label="Português" },
            new Lang{ code="it",    flag="it", label="Italiano" },
            new Lang{ code="pl",    flag="pl", label="Polski" },
            new Lang{ code="tr",    flag="tr", label="Türkçe" },
            new Lang{ code="ru",    flag="ru", label="Русский" },
            new Lang{ code="zh-CN", flag="cn", label="中文" },
        };

        const string PREF_KEY = "sea_ui_lang";
        static string _current = "";
        /// <summary>
        /// An empty _current means not yet loaded: the first read takes the saved code and falls
        /// back to "tr" when it is missing or not in Languages.
        /// </summary>
        public static string Current
        {
            get
            {
                if (string.IsNullOrEmpty(_current))
                {
                    _current = PlayerPrefs.GetString(PREF_KEY, "tr");
                    if (!HasLang(_current)) _current = "tr";
                }
                return _current;
            }
        }
        public static void SetLanguage(string code)
        {
            // Unknown codes and reselecting the current one are ignored, so OnChanged fires only
            // on a real change; the check reads the field, which is still empty if Current was
            // never read.
            if (!HasLang(code) || code == _current) return;
            _current = code;
            PlayerPrefs.SetString(PREF_KEY, code);
            PlayerPrefs.Save();
            Debug.Log("SEA_LANG_SET " + code + " (UI dili değişti, web i18n birebir)");
            OnChanged?.Invoke();
        }
        static bool HasLang(string code)
        {
            foreach (var lang in Languages) if (lang.code == code) return true;
            return false;
        }
        public static event System.Action OnChanged;

        // T boş-fallback zinciri (current→en→tr).
        public static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> DICT = SeaI18nData.Build();

        /// <summary>
        /// An empty string counts as missing, so a blank translation falls through to the next
        /// language, and a key absent from DICT or blank in all three comes back unchanged.
        /// </summary>
        public static string T(string key)
        {
            System.Collections.Generic.Dictionary<string, string> d;
            if (DICT.TryGetValue(key, out d))
            {
                string v;
                if (d.TryGetValue(Current, out v) && !string.IsNullOrEmpty(v)) return v;
                string e; if (d.TryGetValue("en", out e) && !string.IsNullOrEmpty(e)) return e; // fallback: en
                string t; if (d.TryGetValue("tr", out t) && !string.IsNullOrEmpty(t)) return t;
            }
            return key; // bilinmeyen key
        }
    }
}
