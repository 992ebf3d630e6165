/*
 * Defines a square view region around a reference point, reaching 7 coordinates each way at 150
 * pixels per coordinate. It answers whether a position is in view, how loud audio at a position
 * should be, and what minimum camera zoom shows the whole region. Distances are compared per axis
 * against the half extent, so the region is a square, not a circle.
 */
using UnityEngine;

namespace LordeZa.Net
{
    // ═══════════════════════════════════════════════════════════════
    // Visibility (±7 coord, 150px/coord)
    // ═══════════════════════════════════════════════════════════════

    public static class SeaVisibility
    {
        public const int ViewRadiusCoords = 7;
        public const float PixelsPerCoord = 150f;

        public static float HalfExtentPx(int paddingCoords = 0)
        {
            // Negative padding is treated as zero; with no padding half is 1050, and with
            // CullPaddingCoords (2) it is 1350.
            return (ViewRadiusCoords + Mathf.Max(0, paddingCoords)) * PixelsPerCoord;
        }

        public static bool IsInLocalVisibility(float worldX, float worldY, float refX, float refY, int paddingCoords = 0)
        {
            // Non-finite positions count as out of view.
            if (!float.IsFinite(worldX) || !float.IsFinite(worldY)) return false;
            float half = HalfExtentPx(paddingCoords);
            return Mathf.Abs(worldX - refX) <= half && Mathf.Abs(worldY - refY) <= half;
        }

        /// <summary>
        /// Uses the larger of the two per-axis distances over 1050; example: a distance of 525
        /// gives n=0.5 and (0.5)^1.5, about 0.354.
        /// </summary>
        public static float GetAudioAttenuation(float worldX, float worldY, float refX, float refY)
        {
            if (!float.IsFinite(worldX) || !float.IsFinite(worldY)) return 0f;
            float half = HalfExtentPx();
            float nx = Mathf.Abs(worldX - refX) / Mathf.Max(1f, half);
            float ny = Mathf.Abs(worldY - refY) / Mathf.Max(1f, half);
            float n = Mathf.Max(nx, ny);
            // At or beyond the edge of the region the volume is 0.
            if (!float.IsFinite(n) || n >= 1f) return 0f;
            return Mathf.Pow(1f - n, 1.5f);
        }

        /// <summary>Minimum zoom — görünüm alanı + ekran.</summary>
        public static float ComputeVisibilityZoomFloor(Camera cam)
        {
            // The SCALE factors cancel, and both zoom values come out to about pixelHeight / 2100;
            // for example, a 1080px-tall camera gives about 0.514.
            if (cam == null) return 0f;
            float half = HalfExtentPx();
            float sceneH = half * 2f * SeaCoordinates.SCALE;
            float sceneW = sceneH * ((float)cam.pixelWidth / Mathf.Max(1, cam.pixelHeight));
            float zoomX = cam.pixelWidth / Mathf.Max(1f, (sceneW / SeaCoordinates.SCALE));
            float zoomY = cam.pixelHeight / Mathf.Max(1f, (sceneH / SeaCoordinates.SCALE));
            return Mathf.Max(zoomX, zoomY);
        }

        public const int CullPaddingCoords = 2;
        public const int ProjectileCullPaddingCoords = 4;
        public const float SinkFxRange = 1500f;
        public const float FadeOutSec = 0.6f;
        public const float FadeInSec = 0.5f;
    }
}
