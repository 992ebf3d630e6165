using System.Collections.Generic;
using UnityEngine;

namespace LordeZa.Net
{
    /// <summary>
    /// Navigation grid over the diamond of SeaIsoGrid tiles: one byte per tile (u, v) at index
    /// v * NAV_GRID_COLS + u, 0 = open sea, 1 = blocked (island/land). The server may replace the
    /// locally built grid through nav_grid.
    /// </summary>
    public static class SeaPathfinding
    {
        const int Cols = SeaIsoGrid.NAV_GRID_COLS;
        const int Rows = SeaIsoGrid.NAV_GRID_ROWS;

        static byte[] _grid;

        /// <summary>Local grid with no land data: every tile of the play diamond is open sea.</summary>
        public static void BuildNavGrid()
        {
            _grid = new byte[Cols * Rows];
            Debug.Log($"NAV_GRID_BUILT local cols={Cols} rows={Rows}");
        }

        /// <summary>The live grid (not a copy), built first if none exists.</summary>
        public static byte[] GetNavGridSnapshot()
        {
            if (_grid == null) BuildNavGrid();
            return _grid;
        }

        /// <summary>A copy of the live grid that the caller may overwrite and apply.</summary>
        public static byte[] BuildNavGridSnapshot()
        {
            return (byte[])GetNavGridSnapshot().Clone();
        }

        public static void ApplyNavGridSnapshot(byte[] snap)
        {
            if (snap == null || snap.Length != Cols * Rows) return;
            _grid = (byte[])snap.Clone();
        }

        /// <summary>Tiles outside the grid (outside the play diamond) are never walkable.</summary>
        public static bool IsWalkableTile(int u, int v, byte[] nav)
        {
            if (u < 0 || v < 0 || u >= Cols || v >= Rows) return false;
            if (nav == null) return true;
            int i = v * Cols + u;
            return i >= nav.Length || nav[i] == 0;
        }

        /// <summary>
        /// Breadth-first search over the 8 neighbours of each tile; a diagonal step needs both
        /// side tiles open, so routes never cut an island corner. Returns the tiles from start to
        /// goal (start included), or null when the goal cannot be reached.
        /// </summary>
        public static List<Vector2Int> FindTilePath(Vector2Int start, Vector2Int goal, byte[] nav)
        {
            if (!IsWalkableTile(goal.x, goal.y, nav)) return null;
            if (!IsWalkableTile(start.x, start.y, nav)) start = goal;
            var prev = new int[Cols * Rows];
            for (int i = 0; i < prev.Length; i++) prev[i] = -1;
            int s = start.y * Cols + start.x, g = goal.y * Cols + goal.x;
            prev[s] = s;
            var queue = new Queue<int>();
            queue.Enqueue(s);
            while (queue.Count > 0 && prev[g] < 0)
            {
                int c = queue.Dequeue();
                int cu = c % Cols, cv = c / Cols;
                for (int du = -1; du <= 1; du++)
                for (int dv = -1; dv <= 1; dv++)
                {
                    int nu = cu + du, nv = cv + dv;
                    if ((du == 0 && dv == 0) || !IsWalkableTile(nu, nv, nav)) continue;
                    if (du != 0 && dv != 0 && (!IsWalkableTile(cu + du, cv, nav) || !IsWalkableTile(cu, cv + dv, nav))) continue;
                    int n = nv * Cols + nu;
                    if (prev[n] >= 0) continue;
                    prev[n] = c;
                    queue.Enqueue(n);
                }
            }
            if (prev[g] < 0) return null;
            var path = new List<Vector2Int>();
            for (int c = g; ; c = prev[c])
            {
                path.Add(new Vector2Int(c % Cols, c / Cols));
                if (c == s) break;
            }
            path.Reverse();
            return path;
        }
    }
}
