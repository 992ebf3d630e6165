/*
 * Tests how a sea map gets its guild island tile, how layout entries are read, and how guild tower
 * slots and sprite pivots are worked out. Layout entries are dictionaries keyed by islandId, tileU
 * and tileV, and a list of them goes to TryResolveGuildIslandTile together with a map id. The
 * resolver returns false for maps without a guild island. Otherwise it takes the explicit guild
 * entry if there is one, or else a fixed tile, a cell-centre override or a search that keeps clear
 * of the other islands in the layout. None of these tests share state.
 */
using System.Collections;
using System.Collections.Generic;
using LordeZa.Net;
using UnityEngine;
using Xunit;

namespace LordeZa.Tests.Net
{
    public class SeaGuildIslandTests
    {
        /// <summary>
        /// Builds one layout entry with int values; the parser rejects an entry whose island id is
        /// 0 (see the LayoutEntry test).
        /// </summary>
        static Dictionary<string, object> Entry(int id, int u, int v) =>
            new Dictionary<string, object> { { "islandId", id }, { "tileU", u }, { "tileV", v } };

        [Fact]
        public void OnlyGuildMapsResolve()
        {
            // A null layout is accepted: map 38 gives false, and map 58 still resolves to its
            // fixed tile (60,60).
            Assert.False(SeaIslandLayoutResolver.TryResolveGuildIslandTile(38, null, out _, out _));
            Assert.True(SeaIslandLayoutResolver.TryResolveGuildIslandTile(58, null, out int u, out int v));
            Assert.Equal((60, 60), (u, v));
        }

        [Fact]
        public void ExplicitGuildEntry_Wins_AndNeedsPositiveTiles()
        {
            // The entry with id 3 plays no part: the 9001 entry's own tiles come back unchanged.
            var layout = new List<object> { Entry(3, 10, 10), Entry(9001, 70, 80) };
            Assert.True(SeaIslandLayoutResolver.TryResolveGuildIslandTile(39, layout, out int u, out int v));
            Assert.Equal((70, 80), (u, v));
            // A guild entry with a zero tile makes the call fail for map 39; that tile is never
            // returned.
            Assert.False(SeaIslandLayoutResolver.TryResolveGuildIslandTile(39, new List<object> { Entry(9001, 0, 80) }, out _, out _));
        }

        [Fact]
        public void CenterOverride_IsTheMiddleOfItsCoordinateCell()
        {
            // map 40 = (30, "BE"); BE is label 31 (A0, AA..AZ, BA..)
            SeaWorldBounds b = SeaIsoGrid.GetWorldBounds();
            // With a 12710 by 9300 world, 1/62 of each side is 205 by 150 units, so cell (30, 31)
            // has its middle at 30.5 × 205 = 6252.5 and 31.5 × 150 = 4725, clamped onto the grid.
            Vector2Int expected = SeaIsoGrid.WorldToGridClamped(30.5f * b.worldWidth / 62f, 31.5f * b.worldHeight / 62f);
            Assert.True(SeaIslandLayoutResolver.TryResolveGuildIslandTile(40, null, out int u, out int v));
            Assert.Equal((expected.x, expected.y), (u, v));
        }

        [Theory]
        [InlineData(5, 60, 60)]   // regular island (id 1..10): 38-tile box, (60,60) is 40 away: clear
        [InlineData(500, 24, 24)] // any other island: 42-tile box blocks (60,60), next candidate
        public void CandidateSearch_KeepsClearOfOtherIslands(int otherId, int eu, int ev)
        {
            // The only other island sits at (100,100); its id alone decides how big a box map 42's
            // candidates must avoid.
            var layout = new List<object> { Entry(otherId, 100, 100) };
            Assert.True(SeaIslandLayoutResolver.TryResolveGuildIslandTile(42, layout, out int u, out int v));
            Assert.Equal((eu, ev), (u, v));
        }

        [Fact]
        public void LayoutEntry_ReadsLegacyDictionaries_AndCoercesNumbers()
        {
            // A non-generic Hashtable with a string id, a double and a long: the id is parsed from
            // text, 12.9 drops to 12 rather than rounding up, and 7L narrows to 7.
            var legacy = new Hashtable { { "islandId", "9001" }, { "tileU", 12.9 }, { "tileV", 7L } };
            Assert.True(SeaIslandLayoutResolver.TryParseLayoutEntry(legacy, out int id, out int u, out int v));
            Assert.Equal((9001, 12, 7), (id, u, v));
            // An island id of 0 is refused even though both tiles are positive.
            Assert.False(SeaIslandLayoutResolver.TryParseLayoutEntry(Entry(0, 5, 5), out _, out _, out _));
            Assert.False(SeaIslandLayoutResolver.TryParseLayoutEntry("9001", out _, out _, out _));
        }

        [Theory]
        [InlineData("guild_tower_5_12", true, 12)]
        [InlineData("guild_tower_5_13", false, 13)] // out of range, number kept
        [InlineData("guild_miner_5_3", true, 5)]    // miner k -> slots 1,2,3,5,7,9
        [InlineData("guild_miner_5_6", false, 0)]
        [InlineData(null, false, 0)]
        public void TowerSlot_ParsedFromTowerOrMinerId(string id, bool ok, int slot)
        {
            // The out slot is written even on failure: an out-of-range tower keeps its number
            // (13), while a bad miner index or a null id leaves 0.
            Assert.Equal(ok, GuildIslandTowerSlots.TryParseSlotIndex(id, out int s));
            Assert.Equal(slot, s);
        }

        [Fact]
        public void TowerFootPivot_IsTheFirstWideOpaqueRow_NotAThinTip()
        {
            // A 20×20 texture filled row by row, pixel (x, y) at index y * 20 + x; the expected
            // pivot y of 2/20 shows row 0 is the bottom.
            var tex = new Texture2D(20, 20);
            var px = new Color32[400];
            px[0 * 20 + 10] = new Color32(0, 0, 0, 255);             // one-pixel tip at the bottom
            // Rows 2 to 9, columns 4 to 15: the first row from the bottom wide enough to count as
            // the foot, which gives pivot x 9/20 and y 2/20.
            for (int y = 2; y < 10; y++)
                for (int x = 4; x <= 15; x++) px[y * 20 + x] = new Color32(0, 0, 0, 255);
            px[5 * 20 + 0] = new Color32(0, 0, 0, 199);               // soft pixel: ignored
            tex.SetPixels32(px);
            Assert.Equal(new Vector2(9f / 20, 2f / 20), GuildIslandTowerSlots.ComputeTowerFootPivot(tex));
            // A 4×4 texture never given pixels has no opaque row, so the pivot falls back to
            // bottom centre (0.5, 0).
            Assert.Equal(new Vector2(0.5f, 0f), GuildIslandTowerSlots.ComputeTowerFootPivot(new Texture2D(4, 4)));
        }
    }
}
