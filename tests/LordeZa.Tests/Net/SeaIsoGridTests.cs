/*
 * Tests the isometric grid that links tile coordinates (u, v) to world positions in a rectangle
 * and on to scene positions. GetWorldBounds gives the world size and the tile range; GridToWorld
 * and TileCenter go from tile to world, and WorldToGrid, with or without clamping, goes back.
 * IsValidTile checks against the rectangle's tile range, which is larger than the playable
 * diamond.
 */
using LordeZa.Net;
using UnityEngine;
using Xunit;

namespace LordeZa.Tests.Net
{
    public class SeaIsoGridTests
    {
        [Theory]
        [InlineData(0, 0)]
        [InlineData(155, 42)]
        [InlineData(309, 309)]
        [InlineData(-3, 200)] // a tile outside the diamond still round-trips
        public void TileCenter_MapsBackToItsTile(int u, int v)
        {
            // Round-tripping through the tile centre must hold even for negative or out-of-diamond
            // tiles, so the conversion has no range check.
            Vector2 w = SeaIsoGrid.TileCenter(u, v);
            Assert.Equal(new Vector2Int(u, v), SeaIsoGrid.WorldToGrid(w.x, w.y));
        }

        [Fact]
        public void WorldBounds_PutTheNavigationDiamondInsideAPositiveRectangle()
        {
            SeaWorldBounds b = SeaIsoGrid.GetWorldBounds();
            // 620 tiles across at 20.5 units and 620 down at 15 units give 12710 by 9300.
            Assert.Equal(620 * 20.5f, b.worldWidth);
            Assert.Equal(620 * 15f, b.worldHeight);
            // From the three corners: one step in u moves +20.5 x and +15 y, and one step in v
            // moves -20.5 x and +15 y; for example u = 310 lands at (6355 + 6355, 4650).
            Assert.Equal(new Vector2(b.worldWidth / 2, 0f), SeaIsoGrid.GridToWorld(0, 0));          // top corner
            Assert.Equal(new Vector2(b.worldWidth, b.worldHeight / 2), SeaIsoGrid.GridToWorld(310, 0)); // right corner
            Assert.Equal(new Vector2(0f, b.worldHeight / 2), SeaIsoGrid.GridToWorld(0, 310));        // left corner
        }

        [Fact]
        public void WorldToGrid_FloorsNegativeFractionsDown()
        {
            Vector2 top = SeaIsoGrid.GridToWorld(0, 0);
            // One unit above the top corner gives small negative fractions on both axes; they
            // floor to -1, where truncation would give 0.
            Assert.Equal(new Vector2Int(-1, -1), SeaIsoGrid.WorldToGrid(top.x, top.y - 1f));
        }

        [Fact]
        public void WorldToGridClamped_KeepsFarPointsOnTheGridEdge()
        {
            SeaWorldBounds b = SeaIsoGrid.GetWorldBounds();
            float midX = b.worldWidth / 2;
            // Points far below or above the centre line clamp to the largest or smallest tile, not
            // to an invalid one.
            Assert.Equal(new Vector2Int(b.gridMaxU, b.gridMaxV), SeaIsoGrid.WorldToGridClamped(midX, 1e6f));
            Assert.Equal(new Vector2Int(b.gridMinU, b.gridMinV), SeaIsoGrid.WorldToGridClamped(midX, -1e6f));
            Assert.Equal(new Vector2Int(20, 30), SeaIsoGrid.WorldToGridClamped(SeaIsoGrid.TileCenter(20, 30).x, SeaIsoGrid.TileCenter(20, 30).y));
        }

        [Fact]
        public void IsValidTile_InclusiveAtTheBoundingRectangleEdges()
        {
            SeaWorldBounds b = SeaIsoGrid.GetWorldBounds();
            Assert.True(SeaIsoGrid.IsValidTile(b.gridMinU, b.gridMinV));
            Assert.True(SeaIsoGrid.IsValidTile(b.gridMaxU, b.gridMaxV));
            Assert.False(SeaIsoGrid.IsValidTile(b.gridMinU - 1, b.gridMinV));
            Assert.False(SeaIsoGrid.IsValidTile(b.gridMaxU, b.gridMaxV + 1));
            // The rectangle's left corner (-155, 155) counts as valid although it lies outside the
            // diamond.
            Assert.True(SeaIsoGrid.IsValidTile(-155, 155)); // rectangle's left corner, outside the diamond
        }

        [Fact]
        public void WorldToScene_ScalesByFiftyAndFlipsY()
        {
            // 100 / 50 = 2 and 50 / 50 = 1, with the y sign flipped and z left at 0.
            Assert.Equal(new Vector3(2f, -1f, 0f), SeaCoordinates.WorldToScene(100f, 50f));
        }
    }
}
