/*
 * Shows a full-screen weather layer over a Canvas, chosen by the current map id. Fog, snow, rain
 * and storm maps get a fog tint, rain and storm maps also get falling streaks, and other maps show
 * nothing. Ensure builds the hierarchy once and leaves it hidden. SetMapId picks the mode and sets
 * visibility and alpha. Tick moves the fog and streaks each frame while the overlay is active.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LordeZa.Net
{
    public class SeaWeatherOverlay
    {
        GameObject _root;
        Image _fogLayer, _rainLayer;
        /// <summary>
        /// Created once in Ensure and moved by Tick.
        /// </summary>
        readonly List<RectTransform> _rainStreaks = new List<RectTransform>();
        string _mode = "clear";
        float _driftT;

        /// <summary>
        /// A map id in more than one set gets the first match in SetMapId's order: storm, rain,
        /// fog, snow.
        /// </summary>
        static readonly HashSet<int> StormMaps = new HashSet<int> { 22, 41 };
        static readonly HashSet<int> RainMaps = new HashSet<int> { 21, 42 };
        static readonly HashSet<int> FogMaps = new HashSet<int> { 29 };
        static readonly HashSet<int> SnowMaps = new HashSet<int> { 30, 43 };

        public void Ensure(Canvas canvas)
        {
            if (_root != null) return;
            _root = new GameObject("WeatherOverlay");
            _root.transform.SetParent(canvas.transform, false);
            var rootRt = _root.AddComponent<RectTransform>();
            rootRt.anchorMin = Vector2.zero; rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = rootRt.offsetMax = Vector2.zero;
            var cg = _root.AddComponent<CanvasGroup>();
            // The CanvasGroup lets clicks and touches pass through the overlay to the UI
            // underneath.
            cg.blocksRaycasts = false; cg.interactable = false;

            var rainGo = new GameObject("Rain"); rainGo.transform.SetParent(_root.transform, false);
            // Alpha starts at 0; ApplyMode sets the real value.
            _rainLayer = rainGo.AddComponent<Image>(); _rainLayer.color = new Color(0.72f, 0.82f, 0.95f, 0f);
            var rainRt = rainGo.GetComponent<RectTransform>();
            rainRt.anchorMin = Vector2.zero; rainRt.anchorMax = Vector2.one; rainRt.offsetMin = rainRt.offsetMax = Vector2.zero;
            BuildRainStreaks(rainGo.transform);

            // Fog is created after rain, so as the later sibling it draws over the rain layer.
            var fogGo = new GameObject("Fog"); fogGo.transform.SetParent(_root.transform, false);
            _fogLayer = fogGo.AddComponent<Image>(); _fogLayer.color = new Color(0.78f, 0.86f, 0.94f, 0f);
            var fogRt = fogGo.GetComponent<RectTransform>();
            // The fog extends 20% past each screen edge, leaving room for the drift offsets and
            // scale-up applied in Tick.
            fogRt.anchorMin = new Vector2(-0.2f, -0.2f); fogRt.anchorMax = new Vector2(1.2f, 1.2f);
            fogRt.offsetMin = fogRt.offsetMax = Vector2.zero;

            // Stays hidden until SetMapId picks a visible mode.
            _root.SetActive(false);
        }

        void BuildRainStreaks(Transform parent)
        {
            // 48 thin streaks with random lengths of 18 to 42px, each anchored at a random point
            // in the rain layer and tilted 12 degrees.
            for (int i = 0; i < 48; i++)
            {
                var go = new GameObject("S" + i); go.transform.SetParent(parent, false);
                var img = go.AddComponent<Image>(); img.color = new Color(0.85f, 0.92f, 1f, 0.35f);
                var rt = go.GetComponent<RectTransform>();
                rt.sizeDelta = new Vector2(2f, UnityEngine.Random.Range(18f, 42f));
                rt.anchorMin = rt.anchorMax = new Vector2(UnityEngine.Random.value, UnityEngine.Random.value);
                rt.localRotation = Quaternion.Euler(0f, 0f, 12f);
                _rainStreaks.Add(rt);
            }
        }

        public void SetMapId(int mapId)
        {
            if (StormMaps.Contains(mapId)) _mode = "storm";
            else if (RainMaps.Contains(mapId)) _mode = "rain";
            else if (FogMaps.Contains(mapId)) _mode = "fog";
            else if (SnowMaps.Contains(mapId)) _mode = "snow";
            else _mode = "clear";
            // The mode is stored even before Ensure, but is applied only once the root exists;
            // Ensure leaves the root hidden without applying it, so call SetMapId after Ensure.
            ApplyMode();
        }

        void ApplyMode()
        {
            if (_root == null) return;
            bool show = _mode != "clear";
            _root.SetActive(show);
            if (!show) return;
            // Example: storm sets fog alpha 0.28, and rain sets 0.18.
            float fogA = _mode switch { "fog" => 0.42f, "snow" => 0.22f, "rain" => 0.18f, "storm" => 0.28f, _ => 0f };
            if (_fogLayer != null) { var c = _fogLayer.color; c.a = fogA; _fogLayer.color = c; }
            // The rain layer and its streaks show only in rain and storm; its tint alpha is 0.12
            // for storm and 0.08 for rain.
            bool rainy = _mode == "rain" || _mode == "storm";
            if (_rainLayer != null) { _rainLayer.gameObject.SetActive(rainy); var c = _rainLayer.color; c.a = rainy ? (_mode == "storm" ? 0.12f : 0.08f) : 0f; _rainLayer.color = c; }
        }

        public void Tick(float dt)
        {
            // An inactive root means clear mode, so no animation runs.
            if (_root == null || !_root.activeSelf) return;
            _driftT += dt;
            if (_fogLayer != null)
            {
                // PingPong goes from 0 to 1 in 13 seconds and back again, a full 26-second cycle.
                float o = Mathf.PingPong(_driftT / 13f, 1f);
                var rt = _fogLayer.rectTransform;
                rt.localScale = Vector3.one * (1f + o * 0.08f);
                // The fog moves between -30 and 30px horizontally and between -10 and 20px
                // vertically, in step with a 0 to 8% scale-up.
                rt.anchoredPosition = new Vector2(Mathf.Lerp(-30f, 30f, o), Mathf.Lerp(-10f, 20f, o));
            }
            if (_mode == "rain" || _mode == "storm")
            {
                float speed = _mode == "storm" ? 420f : 280f;
                foreach (var s in _rainStreaks)
                {
                    var p = s.anchoredPosition; p.y -= speed * dt;
                    // Each streak moves only near its own anchor; example: in rain, a streak at y
                    // -35 with dt 0.02 moves to -40.6 and is reset to between 40 and 60, with x
                    // randomized within ±20.
                    if (p.y < -40f) { p.y = 40f + UnityEngine.Random.Range(0f, 20f); p.x = UnityEngine.Random.Range(-20f, 20f); }
                    s.anchoredPosition = p;
                }
            }
        }
    }
}
