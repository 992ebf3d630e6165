/*
 * Collects small client helpers. A GameObject pool recycles objects by switching them inactive and
 * active again. A debug-only readout shows FPS and managed memory. Static sprite sorting uses four
 * named sorting layers when all of them exist, and otherwise spreads the groups across separate
 * sortingOrder ranges. The remaining helpers draw a joystick visual on mobile and set Canvas
 * scaling from the screen aspect ratio. Each HUD class needs Ensure called with a Canvas first;
 * until then its update methods return early. SeaRenderSort fixes its mode once in its static
 * constructor, and every Apply method goes through the same layer-or-fallback step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LordeZa.Net
{
    // ═══════════════════════════════════════════════════════════════
    // SeaPool
    // ═══════════════════════════════════════════════════════════════

    public class SeaPool
    {
        public readonly string Name;
        /// <summary>
        /// Created counts factory calls, Reused counts objects taken back from the free stack, and
        /// ActiveCount is objects handed out minus objects released, never going below zero.
        /// </summary>
        public int Created { get; private set; }
        public int Reused { get; private set; }
        public int ActiveCount { get; private set; }

        /// <summary>
        /// Inactive objects waiting for reuse, kept last-in first-out, so the most recently
        /// released object is the next one Get returns.
        /// </summary>
        private readonly Stack<GameObject> _free = new Stack<GameObject>();
        /// <summary>
        /// Called only when the free stack is empty; Get calls SetActive on its result with no null
        /// check.
        /// </summary>
        private readonly Func<GameObject> _factory;

        public SeaPool(string name, Func<GameObject> factory)
        {
            Name = name;
            _factory = factory;
        }

        /// <summary>
        /// Trace: Get, Get, Release one, Get gives Created=2, Reused=1, ActiveCount=2, and the free
        /// stack is empty again.
        /// </summary>
        public GameObject Get()
        {
            GameObject go;
            if (_free.Count > 0)
            {
                go = _free.Pop();
                Reused++;
                // The flag is static, so this log line prints once per process across every pool,
                // not once per pool.
                if (!_anyReuseLogged)
                {
                    _anyReuseLogged = true;
                    Debug.Log($"POOL_REUSED pool={Name} reused={Reused} (new/Destroy yerine geri donusum)");
                }
            }
            else
            {
                go = _factory();
                Created++;
            }
            // Objects are activated here whether they came from the stack or from the factory, so
            // the factory's initial active state does not matter.
            go.SetActive(true);
            ActiveCount++;
            return go;
        }

        public void Release(GameObject go)
        {
            if (go == null) return;
            go.SetActive(false);
            _free.Push(go);
            // The floor at zero keeps the count from going negative when objects that did not come
            // from Get are released.
            if (ActiveCount > 0) ActiveCount--;
        }

        public string Stats()
        {
            return $"{Name}[created={Created} reused={Reused} active={ActiveCount} free={_free.Count}]";
        }

        private static bool _anyReuseLogged;
    }

    // ═══════════════════════════════════════════════════════════════
    // SeaPerformanceHud (SeaConnectionConfig.DebugMode)
    // ═══════════════════════════════════════════════════════════════

    public class SeaPerformanceHud
    {
        private GameObject _root;
        private Text _label;
        /// <summary>
        /// Seconds and frames gathered since the label was last refreshed.
        /// </summary>
        private float _accum;
        private int _frames;

        /// <summary>
        /// Builds the label only when DebugMode is on and only once; it sits 8px in from the
        /// canvas's top-left corner and is 200x48.
        /// </summary>
        public void Ensure(Canvas canvas, Font font)
        {
            if (!SeaConnectionConfig.DebugMode || _root != null) return;
            _root = new GameObject("PerfHud");
            _root.transform.SetParent(canvas.transform, false);
            RectTransform rt = _root.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(8f, -8f);
            rt.sizeDelta = new Vector2(200f, 48f);
            _label = _root.AddComponent<Text>();
            _label.font = font;
            _label.fontSize = 11;
            _label.color = new Color(0.4f, 1f, 0.5f, 0.85f);
            _label.alignment = TextAnchor.UpperLeft;
        }

        public void Tick()
        {
            if (_root == null || _label == null) return;
            // Unscaled time keeps the reading correct when Time.timeScale is changed or zero.
            _accum += Time.unscaledDeltaTime;
            _frames++;
            // The label refreshes about twice a second; for example, 31 frames over 0.51 s shows
            // FPS 61.
            if (_accum < 0.5f) return;
            float fps = _frames / _accum;
            // GC.GetTotalMemory(false) reports the managed heap without forcing a collection;
            // integer division truncates to whole megabytes.
            _label.text = $"FPS {fps:0}\nMem {GC.GetTotalMemory(false) / (1024 * 1024)}MB";
            _accum = 0f;
            _frames = 0;
        }
    }

    /// <summary>
    /// LordeZa render sort.
    /// Unity: SortingLayer > Order in Layer.
    /// </summary>
    public static class SeaRenderSort
    {
        /// <summary>
        /// These names must match the project's sorting layers, and layer mode is used only if all
        /// four are found.
        /// </summary>
        public const string LayerSea = "Sea";
        public const string LayerIslands = "Islands";
        public const string LayerEntities = "Entities";
        public const string LayerFx = "FX";

        /// <summary>
        /// Depth per render group; within this class ZFx is the one applied, by ApplyFxAtScene.
        /// </summary>
        public const float ZSea = 10f;
        public const float ZIslands = 5f;
        public const float ZEntities = -2f;
        public const float ZFx = -3f;

        /// <summary>
        /// Added to the rounded world Y inside the Entities group; for example, a player ship at
        /// worldY 0 gets 2000 and stays above an NPC ship at worldY 900, which gets 1900.
        /// </summary>
        private const int BiasMonster = 0;
        private const int BiasTower = 100;
        private const int BiasNpcShip = 1000;
        private const int BiasPlayerShip = 2000;
        private const int MoveBoost = 60;

        /// <summary>
        /// Fallback bases lie inside the 16-bit sorting order range (-32768..32767) and keep the
        /// groups apart as long as each group's own offsets stay within about 16000 of its base.
        /// </summary>
        private const int FallbackSea = -32000;
        private const int FallbackIslandsBase = -16000;
        private const int FallbackEntitiesBase = 0;
        private const int FallbackFxBase = 16000;

        /// <summary>
        /// Layer IDs from SortingLayer.NameToID, read once in the static constructor.
        /// </summary>
        private static int _idSea, _idIslands, _idEntities, _idFx;
        private static bool _useLayers;
        private static bool _logged;

        /// <summary>
        /// Runs once before the first use of the class, so the layer or fallback choice stays fixed
        /// for the rest of the session, even if layers change later.
        /// </summary>
        static SeaRenderSort()
        {
            _idSea = SortingLayer.NameToID(LayerSea);
            _idIslands = SortingLayer.NameToID(LayerIslands);
            _idEntities = SortingLayer.NameToID(LayerEntities);
            _idFx = SortingLayer.NameToID(LayerFx);
            _useLayers = HasLayer(LayerSea) && HasLayer(LayerIslands) && HasLayer(LayerEntities) && HasLayer(LayerFx);
        }

        private static bool HasLayer(string name)
        {
            foreach (var l in SortingLayer.layers)
                if (l.name == name) return true;
            return false;
        }

        private static void ApplyLayer(Renderer r, int layerId, int order)
        {
            if (r == null) return;
            // A layer ID of 0 also takes the fallback branch; there only sortingOrder changes and
            // the renderer keeps whatever sorting layer it already has.
            if (_useLayers && layerId != 0)
            {
                r.sortingLayerID = layerId;
                r.sortingOrder = order;
            }
            else
            {
                // The first call with a non-null renderer logs which mode is active.
                r.sortingOrder = order;  // fallback: sadece sıra (Sea en düşük, FX en yüksek)
            }
            LogLayersOnce();
        }

        // ─── Deniz ───
        public static void ApplySea(SpriteRenderer sr, int order = 0)
        {
            if (sr == null) return;
            // Example in fallback mode: order 3 becomes -31997, below every island and entity.
            ApplyLayer(sr, _idSea, _useLayers ? order : (FallbackSea + order));
        }

        // ─── Adalar: worldY ───
        public static void ApplyIslands(SpriteRenderer sr, float worldY)
        {
            if (sr == null) return;
            // Example: worldY 37.6 rounds to 38, which becomes -15962 in fallback mode.
            int o = Mathf.RoundToInt(worldY);
            ApplyLayer(sr, _idIslands, _useLayers ? o : (FallbackIslandsBase + o));
        }

        // ─── NPC/oyuncu/tower/gemi: worldY + tür biası + hareket boost ───
        /// <param name="moving">Hareket eden varlıklara ek sıra.</param>
        public static void ApplyEntity(SpriteRenderer sr, float worldY, SeaEntityKind kind, bool moving = false, int extraBias = 0)
        {
            if (sr == null) return;
            // Any kind not listed, monsters included, gets bias 0.
            int kindBias = kind switch
            {
                SeaEntityKind.PlayerShip => BiasPlayerShip,
                SeaEntityKind.NpcShip    => BiasNpcShip,
                SeaEntityKind.Tower      => BiasTower,
                _                        => BiasMonster
            };
            // Example: NpcShip at worldY 12.4, moving, extraBias 0 gives 12 + 1000 + 60 = 1072.
            int order = Mathf.RoundToInt(worldY) + kindBias + extraBias + (moving ? MoveBoost : 0);
            // The Entities fallback base is 0, so both modes get the same order value.
            ApplyLayer(sr, _idEntities, _useLayers ? order : order);
        }

        // ─── FX ───
        public static void ApplyFx(SpriteRenderer sr, float worldY, int delta = 0)
        {
            if (sr == null) return;
            int o = Mathf.RoundToInt(worldY);
            // Example in fallback mode: worldY 7 with delta 40 gives 16047.
            ApplyLayer(sr, _idFx, _useLayers ? o + delta : FallbackFxBase + o + delta);
        }

        /// <summary>Sahne konumundaki FX — Z=-3, worldY sahne konumundan.</summary>
        public static void ApplyFxAtScene(SpriteRenderer sr, Vector3 scenePos, int delta = 40)
        {
            if (sr == null) return;
            // Converts the scene Y to world Y the same way WorldYFromScene does: negate it, then
            // divide by SeaCoordinates.SCALE.
            float wy = -scenePos.y / SeaCoordinates.SCALE;
            // Z is forced to ZFx (-3).
            sr.transform.position = new Vector3(scenePos.x, scenePos.y, ZFx);
            ApplyFx(sr, wy, delta);
        }

        /// <summary>Sahne konumundan dünya Y.</summary>
        public static float WorldYFromScene(Vector3 scenePos)
        {
            return -scenePos.y / SeaCoordinates.SCALE;
        }

        public static void MatchEntityOverlay(Renderer overlay, SpriteRenderer entity, int delta)
        {
            MatchOverlay(overlay, entity, delta);
        }

        /// <summary>
        /// Overlay'i anchor ile aynı sorting layer'a, anchor sırası + delta ile koyar.
        /// </summary>
        public static void MatchOverlay(Renderer overlay, Renderer anchor, int delta)
        {
            // Reads the anchor's current layer and order, so call it after the anchor has been
            // sorted, and again whenever the anchor is sorted again.
            if (overlay == null || anchor == null) return;
            overlay.sortingLayerID = anchor.sortingLayerID;
            overlay.sortingOrder = anchor.sortingOrder + delta;
        }

        private static void LogLayersOnce()
        {
            if (_logged) return;
            // Set before logging, so only the first ApplyLayer call reports the mode.
            _logged = true;
            if (_useLayers)
                Debug.Log($"SEA_RENDER_LAYERS mode=layers sea={_idSea} islands={_idIslands} entities={_idEntities} fx={_idFx}");
            else
                Debug.LogWarning("SEA_RENDER_LAYERS mode=fallback (custom layers missing — gemiler deniz altında kalmasın diye sortingOrder aralıkları kullanılıyor)");
        }
    }

    // ═══════════════════════════════════════════════════════════════
    // SeaMobileHud (virtual joystick visual, mobile only)
    // ═══════════════════════════════════════════════════════════════

    public class SeaMobileHud
    {
        /// <summary>
        /// Both stay null until Ensure succeeds, and until then UpdateJoystickVisual does nothing.
        /// </summary>
        private RectTransform _base;
        private RectTransform _knob;

        /// <summary>
        /// Builds the joystick ring and knob at the bottom-left once, only on mobile platforms,
        /// where SeaInputManager reads the left-side touch as a joystick.
        /// </summary>
        public void Ensure(Canvas canvas, Font font)
        {
            if (!Application.isMobilePlatform || _base != null || canvas == null) return;
            var root = new GameObject("MobileJoystick");
            root.transform.SetParent(canvas.transform, false);
            _base = root.AddComponent<RectTransform>();
            _base.anchorMin = _base.anchorMax = Vector2.zero;
            // A new RectTransform keeps a centered pivot, so the ring's center sits 150px right of
            // and 150px above the canvas's bottom-left corner.
            _base.anchoredPosition = new Vector2(150f, 150f);
            _base.sizeDelta = new Vector2(SeaInputManager.JoystickRadiusPx * 2f, SeaInputManager.JoystickRadiusPx * 2f);
            var ring = root.AddComponent<Image>();
            ring.color = new Color(1f, 1f, 1f, 0.12f);
            // Neither image takes raycasts, so these visuals do not capture touches or clicks.
            ring.raycastTarget = false;
            var knob = new GameObject("MobileJoystickKnob");
            knob.transform.SetParent(root.transform, false);
            // The knob's anchors stay at the ring's center, so anchoredPosition zero is the
            // resting position.
            _knob = knob.AddComponent<RectTransform>();
            _knob.sizeDelta = new Vector2(70f, 70f);
            var ki = knob.AddComponent<Image>();
            ki.color = new Color(1f, 1f, 1f, 0.35f);
            ki.raycastTarget = false;
        }

        /// <summary>The knob follows the joystick axis (-1..1 on each side) inside the ring.</summary>
        public void UpdateJoystickVisual(Vector2 axis)
        {
            if (_knob == null) return;
            // Example: axis (1,1) is clamped to length 1, about (0.707, 0.707), before being
            // scaled by JoystickRadiusPx.
            _knob.anchoredPosition = Vector2.ClampMagnitude(axis, 1f) * SeaInputManager.JoystickRadiusPx;
        }
    }

    /// <summary>
    /// Responsive Canvas (referans 1024×768, Match Width Or Height).
    /// </summary>
    public static class SeaResponsiveUiScale
    {
        public const float RefW = 1024f;
        public const float RefH = 768f;

        /// <summary>
        /// Example: 1920x1080 (ratio 1.78) keeps the match argument; 2400x1080 (2.22) forces 1,
        /// matching height; 1024x1024 (1.0) forces 0, matching width.
        /// </summary>
        public static void Apply(CanvasScaler scaler, float match = 0.5f)
        {
            if (scaler == null) return;
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(RefW, RefH);
            scaler.matchWidthOrHeight = match;
            // Mathf.Max(1, ...) keeps a zero screen height from dividing by zero.
            float ar = (float)Screen.width / Mathf.Max(1, Screen.height);
            if (ar < 1.2f) scaler.matchWidthOrHeight = 0f;
            else if (ar > 1.9f) scaler.matchWidthOrHeight = 1f;
        }

        public static float ScaleFactor()
        {
            // Example: 1920x1080 gives ratios 1.875 and 1.406, whose average 1.64 is clamped to
            // 1.35.
            float wRatio = Screen.width / RefW;
            float hRatio = Screen.height / RefH;
            return Mathf.Clamp(Mathf.Lerp(wRatio, hRatio, 0.5f), 0.75f, 1.35f);
        }
    }
}
