/*
 * Checks that entities in the room state get scene views named by kind and id, with HP bars and
 * name labels, that those views follow later position patches and are destroyed when the state
 * drops the entity, and that clicking a glitter sends one pickup and shows one loot toast. Each
 * test logs in against the server fixture, changes the state through Server.State and polls the
 * scene by object name.
 */
using UnityEngine;
using Xunit;

namespace LordeZa.Tests.Game
{
    // Job 4: the room state's entities as views with bars and labels, following and leaving the state; glitter pickup.
    public class WorldTests : GameTest
    {
        public WorldTests(GameServerFixture server) : base(server) { }

        /// <summary>
        /// Waits up to 5 seconds for an object with this name to exist, and Gone waits up to 5
        /// seconds for it to disappear.
        /// </summary>
        bool Shown(string name) => RunUntil(() => Find(name) != null, 5f);
        bool Gone(string name) => RunUntil(() => Find(name) == null, 5f);

        [Fact]
        public void StateEntities_AppearWithBarsAndLabels_MoveWithState_LeaveWhenRemoved()
        {
            LogIn();
            // Views are named by kind and id, and bars and labels add a one-letter kind key, so
            // the NPC npc_1 gets "npc_npc_1", "label_n:npc_1" and "hpbar_n:npc_1".
            foreach (string v in new[] { "npc_npc_1", "label_n:npc_1", "hpbar_n:npc_1", "monster_mon_1", "hpbar_m:mon_1",
                         "tower_tw_1", "hpbar_t:tw_1", "tower_npc_tower_npc_1", "glitter_gl_1" })
                Assert.True(Shown(v), v);

            // Adds a ship, an NPC and a cannon projectile in one patch; each is a complete entry
            // so the client can build a view for it.
            Server.State("{\"ships\":{\"sh_t\":{\"sessionId\":\"sh_t\",\"name\":\"Misafir\",\"x\":6100,\"y\":4400,\"hp\":50,\"maxHp\":100}}," +
                         "\"npcs\":{\"npc_t\":{\"id\":\"npc_t\",\"name\":\"Korsan2\",\"shipSkinId\":\"npc_3\",\"x\":5900,\"y\":4600,\"hp\":10,\"maxHp\":10}}," +
                         "\"projectiles\":{\"pr_t\":{\"id\":\"pr_t\",\"x\":6000,\"y\":4450,\"targetX\":6400,\"targetY\":4300,\"kind\":\"cannon\",\"speed\":300}}}");
            foreach (string v in new[] { "ship_sh_t", "label_s:sh_t", "hpbar_s:sh_t", "npc_npc_t", "hpbar_n:npc_t" })
                Assert.True(Shown(v), v);
            Assert.True(WaitLog("PROJECTILE_RENDERED id=pr_t"));
            Assert.True(Shown("proj"));

            Server.State("{\"npcs\":{\"npc_t\":{\"x\":5800,\"y\":4700}}}");
            // The view moves toward the new position over several frames, so the test waits until
            // it is within 5 units of it.
            Assert.True(RunUntil(() => Vector2.Distance(WorldPos("npc_npc_t"), new Vector2(5800, 4700)) < 5f, 5f), WorldPos("npc_npc_t").ToString());
            // The HP bar must share the NPC view's x position to one decimal place.
            Assert.Equal(WorldPos("npc_npc_t").x, WorldPos("hpbar_n:npc_t").x, 1);

            // Null entries remove all three entities, and their views, bars and the projectile
            // object must disappear.
            Server.State("{\"ships\":{\"sh_t\":null},\"npcs\":{\"npc_t\":null},\"projectiles\":{\"pr_t\":null}}");
            foreach (string v in new[] { "ship_sh_t", "hpbar_s:sh_t", "npc_npc_t", "hpbar_n:npc_t", "proj" })
                Assert.True(Gone(v), v);
        }

        [Fact]
        public void Glitter_ClickedShipSailsAndStopsOnIt_PickupSent_LootToastShown()
        {
            LogIn();
            Assert.True(Shown("glitter_gl_1"));
            // Clicks the glitter's world position, so the ship sails there and sends the pickup
            // once it stops on it.
            ClickWorld(6100, 4550);
            Assert.True(WaitLog("PICKUP_SENT glitterId=gl_1"));
            Assert.True(WaitLog("GLITTER_LOOT_TOAST dp=0 xp=50 gold=250"));
            // Only the part of the translated message before the first "{" placeholder is
            // compared, because the rest is filled with the reward values.
            Assert.Contains(LordeZa.Net.SeaI18n.T("reward_glitter_message").Split('{')[0], ScreenText());
            Assert.True(Gone("glitter_gl_1"));
            Frames(30);
            // After 30 more frames there must still be only one toast, so the pickup was handled
            // once.
            Assert.Single(Log, l => l.Contains("GLITTER_LOOT_TOAST"));
            Server.State("{\"glitters\":{\"gl_1\":{\"id\":\"gl_1\",\"x\":6100,\"y\":4550,\"contentType\":\"gold\",\"amount\":250}}}");
        }
    }
}
