using System;
using System.IO;
using LordeZa.Net;
using UnityEngine;
using Xunit;

namespace LordeZa.Tests.Net
{
    [Collection("StandInEngine")]
    public class SeaRenderingTests
    {
        public SeaRenderingTests() => TestEngine.Start();

        static SpriteRenderer Sr() => new GameObject("sr").AddComponent<SpriteRenderer>();

        [Fact]
        public void Pool_ReusesReleasedObjects()
        {
            int made = 0;
            // The factory counts how often the pool has to make a new object; one call means the
            // second Get reused it.
            var pool = new SeaPool("fx", () => { made++; return new GameObject("p"); });
            GameObject a = pool.Get();
            pool.Release(a);
            Assert.False(a.activeSelf);
            GameObject b = pool.Get();
            Assert.Same(a, b);
            Assert.True(b.activeSelf);
            Assert.Equal(1, made);
            pool.Release(b);
            // Releasing an object that was never handed out still adds it to the free list
            // (free=2: a and stray), but active stays at 0.
            pool.Release(new GameObject("stray")); // without a Get: count stays at zero
            Assert.Equal("fx[created=1 reused=1 active=0 free=2]", pool.Stats());
        }

        [Fact]
        public void RenderSort_WithoutCustomLayers_SeaBelowIslandsBelowEntitiesBelowFx()
        {
            SpriteRenderer sea = Sr(), island = Sr(), ship = Sr(), tower = Sr(), fx = Sr(), overlay = Sr();
            SeaRenderSort.ApplySea(sea, 3);
            SeaRenderSort.ApplyIslands(island, 120.6f);
            SeaRenderSort.ApplyEntity(ship, 310.4f, SeaEntityKind.PlayerShip, moving: true);
            SeaRenderSort.ApplyEntity(tower, 10f, SeaEntityKind.Tower, extraBias: 5);
            SeaRenderSort.ApplyFxAtScene(fx, new Vector3(1f, -4f, 0f));
            SeaRenderSort.MatchEntityOverlay(overlay, ship, 2);
            // The bands keep every kind apart: the sea is -32000 plus its layer (3), and islands
            // are -16000 plus their depth rounded (120.6 gives 121).
            Assert.Equal(-31997, sea.sortingOrder);
            Assert.Equal(-16000 + 121, island.sortingOrder);
            // The ship's depth 310.4 rounds to 310, plus 2060 for a moving player ship; the tower
            // is 10 plus 100 plus its extra bias of 5.
            Assert.Equal(310 + 2000 + 60, ship.sortingOrder);
            Assert.Equal(10 + 100 + 5, tower.sortingOrder);
            Assert.Equal(16000 + 200 + 40, fx.sortingOrder);
            // Apart from its sorting order, the fx sprite is also moved to z -3.
            Assert.Equal(new Vector3(1f, -4f, -3f), fx.transform.position);
            // The overlay takes the ship's 2370 plus its offset of 2.
            Assert.Equal(2372, overlay.sortingOrder);
        }

        [Theory]
        [InlineData("monster_kraken", "monsters/monster_kraken/monster_kraken.png", true)]
        [InlineData("npc_7", "ships/ship_7/ship_7.png", false)]
        [InlineData("/ships/ship_9", "ships/ship_9/ship_9.png", false)]  // a folder: file of the same name
        [InlineData("monsters/m/x.png", "monsters/m/x.png", true)]       // a full path
        [InlineData("odd", "ships/ship_1/ship_1.png", false)]
        public void NpcPath_ResolvesSkinIds(string skin, string path, bool monster)
        {
            var reg = new GameObject("r").AddComponent<SeaAssetRegistry>();
            // Every NPC path, monster or ship, gets the ship asset version; a skin that is neither
            // a known pattern nor a path falls back to ship_1.
            Assert.Equal(path + "?v=" + SeaAssetRegistry.SHIP_ASSET_VERSION, reg.NpcPath(skin, out bool isMonster));
            Assert.Equal(monster, isMonster);
        }

        [Theory]
        [InlineData("islands", 3, "islands/3/l.png?v=" + SeaAssetRegistry.ISLAND_ASSET_VERSION)]
        [InlineData("guildislands/g", 0, "guildislands/g/l.png?v=" + SeaAssetRegistry.GUILD_ASSET_VERSION)]
        [InlineData("decor", 2, "decor/2/l.png")]
        public void IslandRelPath_VersionedByAssetSet(string basePath, int folder, string expected)
        {
            // Only the island and guild-island sets get a version suffix; any other base path is
            // used bare.
            Assert.Equal(expected, SeaAssetRegistry.BuildIslandRelPath(basePath, folder, "l.png"));
        }

        [Fact]
        public void ShipFrames_LoadFromAssetBase_SliceIntoEight_AndAreCached()
        {
            string dir = Directory.CreateTempSubdirectory("lordeza-t2-assets").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "ships", "ship_3"));
            File.WriteAllBytes(Path.Combine(dir, "ships", "ship_3", "ship_3.png"), Png(8, 4));
            // The trailing slash makes relative asset paths join inside the folder instead of
            // replacing its last part.
            Environment.SetEnvironmentVariable("SEA_ASSET_BASE", new Uri(dir + "/").AbsoluteUri);
            try
            {
                SeaAssetRegistry reg = SeaAssetRegistry.Create();
                // missing starts as an empty array so that null means its callback has run with a
                // failure.
                Sprite[] frames = null, missing = new Sprite[0];
                reg.GetShipFrames(3, f => frames = f);
                reg.GetShipFrames(4, f => missing = f);
                // Loading is asynchronous: up to 400 frames, with short sleeps, until ship 3 has
                // arrived and ship 4 has given up.
                for (int i = 0; i < 400 && (frames == null || missing != null); i++) { StandInEngine.Frame(0.1f); System.Threading.Thread.Sleep(5); }
                Assert.Equal(8, frames.Length);
                // An 8×4 image cut into 4 columns and 2 rows gives 2×2 cells; column 1 starts at x
                // 2, and the top row starts at y 2 because rects count up from the bottom.
                Assert.Equal(new Rect(2f, 2f, 2f, 2f), frames[1].rect);  // row 0 col 1: top half, second cell
                Assert.Null(missing);                                     // gave up after its retries
                Sprite[] again = null;
                reg.GetShipFrames(3, f => again = f);
                // The second request for ship 3 gets the same array from the cache without loading
                // again.
                Assert.Same(frames, again);
            }
            finally
            {
                // Runs even when an assert fails, so other tests never see this folder or
                // variable.
                Environment.SetEnvironmentVariable("SEA_ASSET_BASE", null);
                Directory.Delete(dir, true);
            }
        }

        // A PNG signature and IHDR giving the size (the pixels are not needed here).
        static byte[] Png(int w, int h)
        {
            // 8 signature bytes, a 4-byte length, the IHDR tag, 13 data bytes and a 4-byte
            // checksum make 33.
            var b = new byte[33];
            new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(b, 0);
            // Width and height are big-endian 4-byte fields ending at bytes 19 and 23, so only the
            // low byte is set and both sizes must be under 256.
            b[19] = (byte)w;
            b[23] = (byte)h;
            return b;
        }
    }
}
