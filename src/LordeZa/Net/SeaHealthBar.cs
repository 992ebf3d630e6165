/*
 * Draws a pill-shaped health bar from two child sprites that Build creates: a dark background and
 * a coloured fill drawn above it. Build must run before Set, or the fill references are null. Both
 * sprites use one rounded, 9-sliced texture that is generated once and cached in a static field
 * shared by every bar. Set shrinks the fill toward the left edge of the background and recolours
 * it by the remaining ratio.
 */
using UnityEngine;

namespace LordeZa.Net
{
    public class SeaHealthBar : MonoBehaviour
    {
        Transform _fill;
        SpriteRenderer _bgSr, _fillSr;
        float _w;
        static Sprite _pill;

        /// <summary>
        /// 128x20 texture: the middle columns are opaque, and the ends are opaque within radius 9.5
        /// of (10, 9.5) and (117, 9.5); everything else is transparent. The 10 px border on every
        /// side keeps the rounded ends unstretched when the sprite is sliced to any width.
        /// </summary>
        static Sprite GetPill()
        {
            if (_pill != null) return _pill;
            const int W = 128, H = 20, R = 10;
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                bool inside;
                if (x >= R && x <= W - R - 1) inside = true;
                else
                {
                    float cx = x < R ? R : W - R - 1;
                    float dx = x - cx, dy = y - (H - 1) / 2.0f;
                    inside = dx * dx + dy * dy <= (R - 0.5f) * (R - 0.5f);
                }
                px[y * W + x] = inside ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
            }
            tex.SetPixels32(px); tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            _pill = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(R, R, R, R));
            return _pill;
        }

        /// <summary>
        /// The background is 0.07 units tall and the fill 0.05, both at the given width; the fill
        /// is sorted one order above.
        /// </summary>
        public void Build(Sprite _unused, float width, int sortBase)
        {
            _w = width;
            var pill = GetPill();
            var bg = new GameObject("bg");
            bg.transform.SetParent(transform, false);
            var bsr = bg.AddComponent<SpriteRenderer>();
            bsr.sprite = pill; bsr.drawMode = SpriteDrawMode.Sliced;
            bsr.size = new Vector2(width, 0.07f); bsr.color = new Color(0.016f, 0.071f, 0.039f, 0.92f);
            bsr.sortingOrder = sortBase;
            _bgSr = bsr;

            var fl = new GameObject("fill");
            fl.transform.SetParent(transform, false);
            _fillSr = fl.AddComponent<SpriteRenderer>();
            _fillSr.sprite = pill; _fillSr.drawMode = SpriteDrawMode.Sliced;
            _fillSr.size = new Vector2(width, 0.05f); _fillSr.color = Color.green;
            _fillSr.sortingOrder = sortBase + 1;
            _fill = fl.transform;
        }

        public void Set(float ratio)
        {
            ratio = Mathf.Clamp01(ratio);

            float w = _w * ratio;
            // A zero ratio still leaves a 0.001-wide fill rather than a zero size.
            if (w < 0.001f) w = 0.001f;
            _fillSr.size = new Vector2(w, 0.05f);
            // Keeps the left edges aligned: _w=1 and ratio=0.4 give a 0.4-wide fill centred at
            // −0.3, spanning −0.5 to −0.1.
            _fill.localPosition = new Vector3(-_w * (1f - ratio) / 2f, 0f, 0f);

            // Piecewise-linear gradient: above 75% dark green, 50% gold,
            // 25% red-orange, 0% crimson — visible at every intermediate HP.
            Color col;
            // Inside each 25% band the lerp factor runs from 0 to 1; e.g. ratio 0.6 gives
            // (0.6−0.5)·4 = 0.4 of the way from gold to green.
            if (ratio > 0.75f)
                col = new Color(0f, 0.42352942f, 0.007843138f);
            else if (ratio > 0.5f)
                col = Color.Lerp(new Color(0.78431374f, 0.627451f, 0f),
                                 new Color(0f, 0.42352942f, 0.007843138f),
                                 (ratio - 0.5f) * 4f);
            else if (ratio > 0.25f)
                col = Color.Lerp(new Color(0.8156863f, 0.21960784f, 0f),
                                 new Color(0.78431374f, 0.627451f, 0f),
                                 (ratio - 0.25f) * 4f);
            else
                col = Color.Lerp(new Color(0.72156864f, 0f, 0.12156863f),
                                 new Color(0.8156863f, 0.21960784f, 0f),
                                 ratio * 4f);
            _fillSr.color = col;
        }

        /// <summary>
        /// Keeps the fill one order above the background; a null or empty layerName leaves the
        /// layers unchanged. Before Build, the null checks make this do nothing.
        /// </summary>
        public void SetSortOrder(int sortBase, string layerName = null)
        {
            if (_bgSr != null)
            {
                if (!string.IsNullOrEmpty(layerName))
                    _bgSr.sortingLayerName = layerName;
                _bgSr.sortingOrder = sortBase;
            }
            if (_fillSr != null)
            {
                if (!string.IsNullOrEmpty(layerName))
                    _fillSr.sortingLayerName = layerName;
                _fillSr.sortingOrder = sortBase + 1;
            }
        }
    }
}
