/*
 * Draws two gold line icons, chat and exit, at runtime with no image assets. Each icon is a list
 * of line segments, built from polylines and arcs inside a 24-unit square. Raster finds each
 * pixel's distance to the nearest segment and turns it into a smoothed alpha on a 128-pixel
 * texture. Each sprite is made on first access and cached in a static field for later calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LordeZa.Net
{
    /// <summary>Sohbet ve çıkış ikonları — vektörden çizilir, asset yok.</summary>
    internal static class SeaTopBarIcons
    {
        /// <summary>
        /// The texture is 128 pixels across a 24-unit view box, about 5.33 pixels per unit; the
        /// same value becomes the sprite's pixelsPerUnit.
        /// </summary>
        const int TexSize = 128;
        const float ViewBox = 24f;

        static readonly Color32 Gold = new Color32(233, 201, 126, 255);

        static Sprite _chat;
        static Sprite _exit;

        /// <summary>
        /// The second argument is the stroke width in view-box units; the ?? assignment builds each
        /// sprite only on first access.
        /// </summary>
        public static Sprite Chat => _chat ?? (_chat = Raster(BuildChatSegments(), 1.7f));
        public static Sprite Exit => _exit ?? (_exit = Raster(BuildExitSegments(), 1.9f));

        /// <summary>
        /// A bubble spanning x 2..22 and y 5..17 with corners of radius 2, a tail reaching down to
        /// (7,21), and two text lines at y 10 and 13, in y-down view-box coordinates.
        /// </summary>
        static List<(Vector2 a, Vector2 b)> BuildChatSegments()
        {
            var segs = new List<(Vector2, Vector2)>();
            AddPolyline(segs, new Vector2(4, 5), new Vector2(20, 5));
            AddArc(segs, 20, 7, 2, 270, 360);
            AddPolyline(segs, new Vector2(22, 7), new Vector2(22, 15));
            AddArc(segs, 20, 15, 2, 0, 90);
            AddPolyline(segs, new Vector2(20, 17), new Vector2(12, 17), new Vector2(7, 21), new Vector2(7, 17),
                new Vector2(4, 17));
            AddArc(segs, 4, 15, 2, 90, 180);
            AddPolyline(segs, new Vector2(2, 15), new Vector2(2, 7));
            AddArc(segs, 4, 7, 2, 180, 270);
            AddPolyline(segs, new Vector2(7, 10), new Vector2(17, 10));
            AddPolyline(segs, new Vector2(7, 13), new Vector2(13, 13));
            return segs;
        }

        /// <summary>
        /// A bracket open on the right, with rounded corners at x=4, and a right-pointing arrow
        /// along y=12 whose head is at x=20.5.
        /// </summary>
        static List<(Vector2 a, Vector2 b)> BuildExitSegments()
        {
            var segs = new List<(Vector2, Vector2)>();
            AddPolyline(segs, new Vector2(9, 21), new Vector2(6, 21));
            AddArc(segs, 6, 19, 2, 90, 180);
            AddPolyline(segs, new Vector2(4, 19), new Vector2(4, 5));
            AddArc(segs, 6, 5, 2, 180, 270);
            AddPolyline(segs, new Vector2(6, 3), new Vector2(9, 3));
            AddPolyline(segs, new Vector2(16, 16.5f), new Vector2(20.5f, 12), new Vector2(16, 7.5f));
            AddPolyline(segs, new Vector2(9.5f, 12), new Vector2(20.5f, 12));
            return segs;
        }

        static void AddPolyline(List<(Vector2 a, Vector2 b)> segs, params Vector2[] pts)
        {
            // Links each point to the next, so n points add n-1 segments, and fewer than two
            // points add nothing.
            for (int i = 0; i < pts.Length - 1; i++)
                segs.Add((pts[i], pts[i + 1]));
        }

        static void AddArc(List<(Vector2 a, Vector2 b)> segs, float cx, float cy, float r,
            float startDeg, float endDeg, int steps = 8)
        {
            // Splits the arc into equal angle steps, 8 by default; for 270 to 360 the first step
            // ends at 281.25 degrees.
            float prevX = cx + r * Mathf.Cos(startDeg * Mathf.Deg2Rad);
            float prevY = cy + r * Mathf.Sin(startDeg * Mathf.Deg2Rad);
            for (int s = 1; s <= steps; s++)
            {
                float t = Mathf.Lerp(startDeg, endDeg, s / (float)steps);
                float x = cx + r * Mathf.Cos(t * Mathf.Deg2Rad);
                float y = cy + r * Mathf.Sin(t * Mathf.Deg2Rad);
                segs.Add((new Vector2(prevX, prevY), new Vector2(x, y)));
                prevX = x;
                prevY = y;
            }
        }

        static Sprite Raster(List<(Vector2 a, Vector2 b)> segments, float strokeWidth)
        {
            float ppu = TexSize / ViewBox;
            // For chat, a stroke of 1.7 units becomes about 9.07px, so outer is about 5.78px and
            // inner about 3.78px.
            float strokePx = strokeWidth * ppu;
            // Kenarda ~2px alpha yumuşatma
            float outer = strokePx * 0.5f + 1.25f;
            float inner = strokePx * 0.5f - 0.75f;
            // The floor keeps a small fully opaque core even when a stroke is thinner than the
            // soft edge.
            if (inner < 0.25f) inner = 0.25f;

            var tex = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, false);
            var pixels = new Color32[TexSize * TexSize];

            for (int py = 0; py < TexSize; py++)
            {
                // Texture2D y ekseni alttan başlar; vektör y aşağı
                float vy = ViewBox - (py + 0.5f) / ppu;
                for (int px = 0; px < TexSize; px++)
                {
                    float vx = (px + 0.5f) / ppu;
                    float minD = float.MaxValue;
                    // Every pixel is checked against every segment, costing 128x128 times the
                    // segment count, which the static caching limits to once per icon.
                    foreach (var (a, b) in segments)
                    {
                        float d = DistanceToSegment(new Vector2(vx, vy), a, b);
                        if (d < minD) minD = d;
                    }

                    float distPx = minD * ppu;
                    byte alpha = 0;
                    if (distPx <= outer)
                    {
                        // InverseLerp runs from 0 at outer to 1 at inner or closer; for chat, a
                        // distance of 4.78px gives t=0.5 and alpha 128.
                        float t = Mathf.InverseLerp(outer, inner, distPx);
                        alpha = (byte)Mathf.Clamp(Mathf.RoundToInt(t * 255f), 0, 255);
                    }

                    pixels[py * TexSize + px] = alpha == 0
                        ? new Color32(0, 0, 0, 0)
                        : new Color32(Gold.r, Gold.g, Gold.b, alpha);
                }
            }

            tex.SetPixels32(pixels);
            // No mipmaps are updated, and the texture stops being readable from the CPU after
            // upload.
            tex.Apply(false, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return Sprite.Create(tex, new Rect(0, 0, TexSize, TexSize),
                new Vector2(0.5f, 0.5f), ppu);
        }

        static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float len2 = ab.sqrMagnitude;
            // A segment of near-zero length is treated as a single point, which avoids dividing by
            // zero.
            if (len2 <= 1e-6f) return (p - a).magnitude;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
            Vector2 closest = a + ab * t;
            return (p - closest).magnitude;
        }
    }
}
