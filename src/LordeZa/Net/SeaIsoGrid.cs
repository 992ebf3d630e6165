/*
 * Converts between the sea map's diamond tile grid (u, v) and a world space whose origin is the
 * top-left of the bounding box around a 310 by 310 navigation grid. GetWorldBounds computes that
 * box, the offset that shifts raw screen coordinates into it and the tile range the box covers,
 * and caches the result on first use. Every world conversion goes through this cached value.
 * GridToScreenRaw and WorldToGridRaw are exact inverses; the public methods add the offset and
 * then floor or clamp.
 */
using UnityEngine;

namespace LordeZa.Net
{
    /// <summary>Isometria em losango: conversão entre grid e coordenadas de mundo.</summary>
    public static class SeaIsoGrid
    {
        public const float TILE_W = 41f;
        public const float TILE_H = 30f;
        public const float HALF_W = 20.5f;
        public const float HALF_H = 15f;
        public const int GRIDS_PER_COORD = 5;
        /// <summary>
        /// 62 steps match the 62 vertical labels built by SeaIslandLayoutResolver.
        /// </summary>
        public const int COORD_TOTAL_STEPS = 62; // 0..61 (A0=0, CI=61)
        public const int NAV_GRID_COLS = 310;
        public const int NAV_GRID_ROWS = 310;
        /// <summary>
        /// Null until the first GetWorldBounds call; it depends only on constants, so the computed
        /// value is reused for the rest of the run.
        /// </summary>
        private static SeaWorldBounds? _bounds;

        public static SeaWorldBounds GetWorldBounds()
        {
            if (_bounds.HasValue)
                return _bounds.Value;

            // Área jogável = 4 cantos da grid de navegação.
            Vector2[] corners =
            {
                GridToScreenRaw(0f, 0f),
                GridToScreenRaw(NAV_GRID_COLS, 0f),
                GridToScreenRaw(0f, NAV_GRID_ROWS),
                GridToScreenRaw(NAV_GRID_COLS, NAV_GRID_ROWS)
            };

            var rawMinX = float.MaxValue;
            var rawMinY = float.MaxValue;
            var rawMaxX = float.MinValue;
            var rawMaxY = float.MinValue;

            // With 310 by 310 the raw corners are (0, 0), (6355, 4650), (-6355, 4650) and (0,
            // 9300), so the box spans x from -6355 to 6355 and y from 0 to 9300.
            foreach (var c in corners)
            {
                if (c.x < rawMinX)
                    rawMinX = c.x;
                if (c.x > rawMaxX)
                    rawMaxX = c.x;
                if (c.y < rawMinY)
                    rawMinY = c.y;
                if (c.y > rawMaxY)
                    rawMaxY = c.y;
            }

            // That gives a 12710 by 9300 world and offset (6355, 0), so the play bounds run from
            // (0, 0) to (12710, 9300).
            var worldWidth = rawMaxX - rawMinX;
            var worldHeight = rawMaxY - rawMinY;
            var offsetX = -rawMinX;
            var offsetY = -rawMinY;

            // The box corners map back to tiles (-155, 155), (155, -155), (155, 465) and (465,
            // 155), so the tile range is -155..465 on both axes, 621 tiles each way, wider than
            // the navigation grid because the box also covers the triangles outside the diamond.
            var wCorners = new[]
            {
                WorldToGridRaw(0f, 0f, offsetX, offsetY),
                WorldToGridRaw(worldWidth, 0f, offsetX, offsetY),
                WorldToGridRaw(0f, worldHeight, offsetX, offsetY),
                WorldToGridRaw(worldWidth, worldHeight, offsetX, offsetY)
            };

            var gridMinU = Mathf.FloorToInt(Mathf.Min(wCorners[0].x, wCorners[1].x, wCorners[2].x, wCorners[3].x));
            var gridMaxU = Mathf.CeilToInt(Mathf.Max(wCorners[0].x, wCorners[1].x, wCorners[2].x, wCorners[3].x));
            var gridMinV = Mathf.FloorToInt(Mathf.Min(wCorners[0].y, wCorners[1].y, wCorners[2].y, wCorners[3].y));
            var gridMaxV = Mathf.CeilToInt(Mathf.Max(wCorners[0].y, wCorners[1].y, wCorners[2].y, wCorners[3].y));
            _bounds = new SeaWorldBounds
            {
                offsetX = offsetX,
                offsetY = offsetY,
                worldWidth = worldWidth,
                worldHeight = worldHeight,
                playMinX = rawMinX + offsetX,
                playMinY = rawMinY + offsetY,
                playMaxX = rawMaxX + offsetX,
                playMaxY = rawMaxY + offsetY,
                gridMinU = gridMinU,
                gridMaxU = gridMaxU,
                gridMinV = gridMinV,
                gridMaxV = gridMaxV,
                gridCols = gridMaxU - gridMinU + 1,
                gridRows = gridMaxV - gridMinV + 1
            };
            return _bounds.Value;
        }

        // (u - v) é o eixo X na tela.
        public static Vector2 GridToScreenRaw(float u, float v)
        {
            // The y axis takes u + v, so (1, 0) maps to (20.5, 15) and (0, 1) to (-20.5, 15).
            return new Vector2((u - v) * HALF_W, (u + v) * HALF_H);
        }

        public static Vector2 GridToWorld(float u, float v)
        {
            var b = GetWorldBounds();
            var screen = GridToScreenRaw(u, v);
            return new Vector2(screen.x + b.offsetX, screen.y + b.offsetY);
        }

        public static Vector2 TileCenter(float u, float v)
        {
            var topVertex = GridToWorld(u, v);
            // Adding HALF_H: GridToWorld gives the top vertex of the diamond, and moving down half
            // a tile reaches its center.
            return new Vector2(topVertex.x, topVertex.y + HALF_H);
        }

        public static Vector2Int WorldToGrid(float wx, float wy)
        {
            var b = GetWorldBounds();
            var grid = WorldToGridRaw(wx, wy, b.offsetX, b.offsetY);
            // Flooring rounds toward negative infinity, so a point just before u = 0 gives -1, not
            // 0.
            return new Vector2Int(Mathf.FloorToInt(grid.x), Mathf.FloorToInt(grid.y));
        }

        public static Vector2Int WorldToGridClamped(float wx, float wy)
        {
            var t = WorldToGrid(wx, wy);
            var b = GetWorldBounds();
            // Clamping uses the bounding tile range computed above, -155..465, not the 0..309
            // navigation tiles.
            return new Vector2Int(
                Mathf.Clamp(t.x, b.gridMinU, b.gridMaxU),
                Mathf.Clamp(t.y, b.gridMinV, b.gridMaxV));
        }

        public static bool IsValidTile(int u, int v)
        {
            var b = GetWorldBounds();
            // Tests the same -155..465 range on both axes, not the navigation grid's size.
            return u >= b.gridMinU && u <= b.gridMaxU && v >= b.gridMinV && v <= b.gridMaxV;
        }

        private static Vector2 WorldToGridRaw(float wx, float wy, float offsetX, float offsetY)
        {
            // Remove o offset para voltar ao centro (0,0) da matemática IsoGrid
            float cenX = wx - offsetX;
            float cenY = wy - offsetY;

            // Inversão algébrica exata da Matriz:
            // GridU = ( (screen_y / 15) + (screen_x / 20.5) ) / 2
            // GridV = ( (screen_y / 15) - (screen_x / 20.5) ) / 2

            float a = cenY / HALF_H;
            // Round trip: tile (1, 0) gives raw screen (20.5, 15), so a = 1 and b = 1, and the
            // result is (1, 0) again.
            float b = cenX / HALF_W;

            return new Vector2(
                (a + b) / 2f,
                (a - b) / 2f
            );
        }
    }
}
