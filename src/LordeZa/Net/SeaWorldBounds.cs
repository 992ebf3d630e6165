/*
 * Two plain data structs. One is a path point with float x and y plus integer u, v and dir. The
 * other holds world offsets and size, a play rectangle, grid limits and counts.
 */
using UnityEngine;
namespace LordeZa.Net {
    public struct SeaPathPoint {
        public float x; public float y;
        public int u; public int v; public int dir;
    }
    public struct SeaWorldBounds {
        public float offsetX; public float offsetY;
        public float worldWidth; public float worldHeight;
        public float playMinX; public float playMinY;
        public float playMaxX; public float playMaxY;
        public int gridMinU; public int gridMaxU;
        public int gridMinV; public int gridMaxV;
        public int gridCols; public int gridRows;
    }
}
