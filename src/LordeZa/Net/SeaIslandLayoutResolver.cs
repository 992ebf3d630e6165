/*
 * Picks a tile for the guild island on maps 39 through 58 so that it keeps clear of the layout's
 * other islands. TryResolveGuildIslandTile tries its sources in order. First comes a guild entry
 * in the given layout list, then a fixed ruler coordinate per map converted through SeaIsoGrid,
 * then a short list of candidate tiles checked by IsSafeGuildPlacement, and finally (60, 60).
 * Layout entries are loosely typed dictionaries, so TryParseLayoutEntry, GetInt and CoerceInt read
 * islandId, tileU and tileV from generic or non-generic dictionaries and turn missing or
 * unreadable values into 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LordeZa.Net
{
    /// <summary>
    /// Garante que ilhas da Guilda não ocupem o mesmo tile que ilhas regulares.
    /// Mapas 39-58 — ilha 9001.
    /// </summary>
    public static class SeaIslandLayoutResolver
    {
        public const int GuildIslandId = 9001;
        static readonly int[] GuildIslandMapIds = { 39, 40, 41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 51, 52, 53, 54, 55, 56, 57, 58 };

        /// <summary>
        /// Radii and gaps are in tiles and are summed into one clearance in IsSafeGuildPlacement.
        /// </summary>
        const int GuildBlockRadius = 14;
        const int RegularBlockRadius = 10;
        const int PlacementBufferTiles = 6;
        const int IslandToIslandExtraGap = 8;
        /// <summary>
        /// Ruler coordinate per map, as a horizontal step and a two-letter vertical label resolved
        /// by ResolveCoordCenterTile; maps 42 and 58 have no entry and fall through to the
        /// candidate search.
        /// </summary>
        static readonly Dictionary<int, (int hor, string vert)> CenterOverrides = new Dictionary<int, (int, string)>
        {
            { 39, (21, "AR") },
            { 40, (30, "BE") },
            { 41, (39, "AR") },
            { 43, (21, "AR") },
            { 44, (39, "AR") },
            { 45, (21, "BO") },
            { 46, (39, "BO") },
            { 47, (21, "BO") },
            { 48, (39, "BO") },
            { 49, (21, "AR") },
            { 50, (39, "AR") },
            { 51, (21, "BE") },
            { 52, (30, "AR") },
            { 53, (39, "BE") },
            { 54, (30, "BO") },
            { 55, (21, "BO") },
            { 56, (30, "BE") },
            { 57, (39, "BO") }
        };

        static readonly string[] VerticalLabels = BuildVerticalLabels();

        public static bool IsGuildIslandMap(int mapId)
        {
            for (var i = 0; i < GuildIslandMapIds.Length; i++)
                if (GuildIslandMapIds[i] == mapId)
                    return true;

            return false;
        }

        /// <summary>
        /// The first matching dictionary shape is read; the outs are filled even when the result is
        /// false, which happens for any id of 0 or less, including a missing key.
        /// </summary>
        public static bool TryParseLayoutEntry(object entry, out int islandId, out int tileU, out int tileV)
        {
            islandId = tileU = tileV = 0;
            if (entry is IDictionary<string, object> map)
            {
                islandId = GetInt(map, "islandId");
                tileU = GetInt(map, "tileU");
                tileV = GetInt(map, "tileV");
                return islandId > 0;
            }

            if (entry is Dictionary<string, object> dict)
            {
                islandId = GetInt(dict, "islandId");
                tileU = GetInt(dict, "tileU");
                tileV = GetInt(dict, "tileV");
                return islandId > 0;
            }

            if (entry is System.Collections.IDictionary legacy)
            {
                islandId = GetInt(legacy, "islandId");
                tileU = GetInt(legacy, "tileU");
                tileV = GetInt(legacy, "tileV");
                return islandId > 0;
            }

            return false;
        }

        public static bool TryResolveGuildIslandTile(int mapId, System.Collections.IList layoutEntries, out int tileU, out int tileV)
        {
            // (60, 60) is also what non-guild maps receive, though the method then returns false.
            tileU = 60;
            tileV = 60;
            if (!IsGuildIslandMap(mapId))
                return false;

            if (layoutEntries != null)
            {
                foreach (var raw in layoutEntries)
                {
                    // Only the first guild entry is used; its tile counts only when both
                    // coordinates are positive, and otherwise the method returns false without
                    // trying the other sources.
                    if (!TryParseLayoutEntry(raw, out var islandId, out var u, out var v))
                        continue;
                    if (islandId != GuildIslandId)
                        continue;
                    tileU = u;
                    tileV = v;
                    return tileU > 0 && tileV > 0;
                }
            }

            if (CenterOverrides.TryGetValue(mapId, out var center))
            {
                var tile = ResolveCoordCenterTile(center.hor, center.vert);
                tileU = tile.x;
                tileV = tile.y;
                return true;
            }

            var candidates = new[]
            {
                (60, 60),
                (24, 24),
                (96, 96),
                (24, 96),
                (96, 24),
                (60, 24),
                (60, 96)
            };

            // Candidates are tried in the listed order and the first clear one wins; if none is
            // clear the result is still (60, 60) and still true.
            foreach (var candidate in candidates)
            {
                if (!IsSafeGuildPlacement(candidate.Item1, candidate.Item2, layoutEntries))
                    continue;
                tileU = candidate.Item1;
                tileV = candidate.Item2;
                return true;
            }

            tileU = 60;
            tileV = 60;
            return true;
        }

        static bool IsSafeGuildPlacement(int tileU, int tileV, System.Collections.IList layoutEntries)
        {
            if (layoutEntries == null)
                return true;

            foreach (var raw in layoutEntries)
            {
                if (!TryParseLayoutEntry(raw, out var islandId, out var u, out var v))
                    continue;
                // Entries with a non-positive coordinate are ignored, and the overlap test is a
                // square in tile space, per axis, not a distance.
                if (u <= 0 || v <= 0)
                    continue;

                // Ids 1 to 10 get radius 10 and every other id 14, so the clearance is 10+14+6+8 =
                // 38 or 14+14+6+8 = 42 tiles; e.g. an island with id 20 at (100, 100) blocks (60,
                // 60), whose differences of 40 are within 42, and (24, 24) is chosen next.
                var otherRadius = islandId > 0 && islandId <= RegularBlockRadius ? RegularBlockRadius : GuildBlockRadius;
                var minDist = otherRadius + GuildBlockRadius + PlacementBufferTiles + IslandToIslandExtraGap;
                if (Math.Abs(u - tileU) <= minDist && Math.Abs(v - tileV) <= minDist)
                    return false;
            }

            return true;
        }

        static Vector2Int ResolveCoordCenterTile(int horizontal, string vertical)
        {
            // A horizontal step outside 0..61 is clamped to the edge; a vertical label not found
            // in the table keeps index 0, the A0 row.
            var hor = Mathf.Clamp(horizontal, 0, SeaIsoGrid.COORD_TOTAL_STEPS - 1);
            var vertIndex = 0;
            var label = (vertical ?? "").Trim().ToUpperInvariant();
            for (var i = 0; i < VerticalLabels.Length; i++)
            {
                if (VerticalLabels[i] != label)
                    continue;
                vertIndex = i;
                break;
            }

            var bounds = SeaIsoGrid.GetWorldBounds();
            // The world width and height are each split into 62 coordinate steps, as on the
            // rulers, and the target is the center of the step. It is converted to a tile through
            // the diamond inverse and clamped into the grid bounds.
            var cellX = bounds.worldWidth / SeaIsoGrid.COORD_TOTAL_STEPS;
            var cellY = bounds.worldHeight / SeaIsoGrid.COORD_TOTAL_STEPS;
            // The world is 12710 by 9300 units, so each step is 205 by 150; for map 39, (21, "AR")
            // with AR at index 18 gives world (4407.5, 2775), which the grid inverse turns into
            // tile (45, 140).
            var wx = hor * cellX + cellX * 0.5f;
            var wy = vertIndex * cellY + cellY * 0.5f;
            return SeaIsoGrid.WorldToGridClamped(wx, wy);
        }

        /// <summary>
        /// Produces 62 labels, one per coordinate step: A0 at index 0, AA to AZ at 1 to 26, BA to
        /// BZ at 27 to 52 and CA to CI at 53 to 61; e.g. BE is index 31 and BO is 41.
        /// </summary>
        static string[] BuildVerticalLabels()
        {
            var labels = new List<string> { "A0" };
            for (var i = 0; i < 26; i++)
                labels.Add("A" + (char)('A' + i));
            for (var i = 0; i < 26; i++)
                labels.Add("B" + (char)('A' + i));
            for (var i = 0; i < 9; i++)
                labels.Add("C" + (char)('A' + i));
            return labels.ToArray();
        }

        static int GetInt(IDictionary<string, object> d, string key)
        {
            if (d == null || !d.TryGetValue(key, out var v) || v == null)
                return 0;
            return CoerceInt(v);
        }

        static int GetInt(Dictionary<string, object> d, string key)
        {
            return GetInt((IDictionary<string, object>)d, key);
        }

        /// <summary>
        /// Serves non-generic dictionaries such as Hashtable; a key present with a null value also
        /// yields 0 through CoerceInt.
        /// </summary>
        static int GetInt(System.Collections.IDictionary d, string key)
        {
            if (d == null || !d.Contains(key))
                return 0;
            return CoerceInt(d[key]);
        }

        /// <summary>
        /// A boxed int is used directly, long and double are cast with the double truncated toward
        /// zero (3.9 becomes 3), and anything else goes through its text, so "12" gives 12 while
        /// unparsable text gives 0.
        /// </summary>
        static int CoerceInt(object v)
        {
            if (v == null)
                return 0;
            if (v is int i)
                return i;
            if (v is long l)
                return (int)l;
            if (v is double db)
                return (int)db;
            if (int.TryParse(v.ToString(), out i))
                return i;
            return 0;
        }
    }
}
