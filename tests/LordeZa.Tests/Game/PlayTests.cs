/*
 * Drives the logged-in game client against the test server fixture through whole play scenarios,
 * each test calling LogIn first and then alternating client input (keys, clicks on named objects
 * or screen points) with server pushes through Server.Send and Server.State. Checks read the
 * client's log lines, its on-screen text and which named objects exist, and they wait frame by
 * frame through the GameTest helpers until a condition holds or a timeout ends it. State patches
 * carry only the fields being changed, and a null entry removes that entity, so tests remove the
 * ships they add. Steps within a test run in order because each one relies on the state the
 * previous steps left.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using LordeZa.Net;
using UnityEngine;
using Xunit;

namespace LordeZa.Tests.Game
{
    // Jobs 6-11: combat, action items, map change, logout, connection loss and warnings, AutoVerify.
    public class PlayTests : GameTest
    {
        public PlayTests(GameServerFixture server) : base(server) { }

        /// <summary>
        /// Reads the session id from the first log line containing "JOINED roomId=" by taking the
        /// word characters after "sessionId="; a failed match gives an empty string, and the id is
        /// used to patch the player's own ship in the state.
        /// </summary>
        string SessionId() => Regex.Match(LogLine("JOINED roomId="), "sessionId=(\\w+)").Groups[1].Value;
        /// <summary>
        /// Polls the visible screen text until it contains the given text, returning false once the
        /// timeout (5 seconds by default) passes.
        /// </summary>
        bool Shows(string text, float seconds = 5f) => RunUntil(() => ScreenText().Contains(text), seconds);
        /// <summary>
        /// Converts seconds into a frame count by dividing by the frame length and truncating, so a
        /// partial frame is dropped; callers add a small margin, as with 2.1 seconds for the
        /// reload.
        /// </summary>
        void Seconds(float s) => Frames((int)(s / Frame));

        [Fact]
        public void Combat_TargetFireAmmo_DamageSinkDeathRespawn_RepairBoard()
        {
            LogIn();
            // The ammo state with its three types must be logged before targeting and firing
            // start.
            Assert.True(WaitLog("AMMO_STATE_RECEIVED types=3"));
            // Projects the monster view's world position through the main camera so the screen
            // click lands on that monster.
            Vector3 p = Camera.main.WorldToScreenPoint(Find("monster_mon_1").transform.position);
            ClickScreen(p.x, p.y);
            Assert.True(Logged("ENTITY_CLICK_TARGET_SELECTED id=mon_1 kind=monster"));
            Key(KeyCode.Z);
            Assert.True(Logged("TAB_CYCLE_TARGET"));
            Key(KeyCode.Q);
            Assert.True(Logged("CANCEL_ATTACK"));
            Frames(2); // the nearest NPC becomes the target again

            Key(KeyCode.B);
            Click("SubOpt_cannonball_37");
            Key(KeyCode.Space);
            // The line must end with both the target and ammo 37, which shows that the cannonball
            // choice took effect and that the NPC became the target again after the cancel.
            Assert.EndsWith("target=npc_1 ammoTypeId=37", LogLine("FIRE_SENT_MANUAL_TARGET"));
            Assert.True(WaitLog("DAMAGE_FLOAT_RENDERED"));
            Key(KeyCode.N);
            Click("SubOpt_harpoon_300");
            Assert.True(Logged("HARPOON_SELECTED invType=1001 damage=300"));
            Key(KeyCode.Alpha2); // hot-bar "harpoon:300" picks the catalog's harpoon of that damage
            Seconds(2.1f);       // reload
            // Fires from the action bar instead of Space, and the logged ammo type must be the
            // harpoon id chosen through the hot-bar key.
            Click("act_attack");
            Assert.EndsWith("ammoTypeId=1001", LogLine("FIRE_SENT_MANUAL_TARGET"));

            // R toggles repair, so the first press sends true and the second sends false.
            Key(KeyCode.R);
            Assert.True(Logged("REPAIR_SENT repairing=True"));
            Assert.True(WaitLog("REPAIR_STATUS_ICON_RENDERED")); // the server's patch says the ship repairs
            Key(KeyCode.R);
            Assert.True(Logged("REPAIR_SENT repairing=False"));
            // Adds an enemy ship with a full entry (id, name, position, hit points) so the client
            // builds a targetable view for it.
            Server.State("{\"ships\":{\"foe\":{\"sessionId\":\"foe\",\"name\":\"Rakip\",\"x\":6050,\"y\":4500,\"hp\":100,\"maxHp\":100}}}");
            // Presses Z on every poll until cycling reaches the new ship, because the cycle may
            // first pass other targets such as the NPC and the monster.
            Assert.True(RunUntil(() => { Key(KeyCode.Z); return Logged("TAB_CYCLE_TARGET id=foe"); }));
            Key(KeyCode.X);
            Assert.True(Logged("BOARD_SENT target=foe"));
            Assert.True(WaitLog("BOARDING_RESULT success=True"));
            // This patch changes only hit points and the dead flag; the client hides the sunk ship
            // under its "s:" key instead of removing it.
            Server.State("{\"ships\":{\"foe\":{\"hp\":0,\"isDead\":true}}}");
            Assert.True(WaitLog("SHIP_SUNK_HIDDEN key=s:foe"));
            // Removes the ship from the state so it doesn't stay in the room for the later steps.
            Server.State("{\"ships\":{\"foe\":null}}");

            Server.Send("kill", "{\"killer\":\"Kaptan\",\"victim\":\"Rakip\"}");
            Assert.True(WaitLog("KILL killer=Kaptan victim=Rakip"));
            // A player_sunk push opens the death screen, which shows the attacker's name followed
            // by the guild tag in brackets.
            Server.Send("player_sunk", "{\"attackerName\":\"Korsan\",\"attackerGuildTag\":\"PIR\",\"attackerHitPoints\":2500}");
            Assert.True(Shows("Korsan [PIR]"));
            Click("DeathRespawn");
            // Respawn always returns to map 1, and the respawn button must be gone afterwards.
            Assert.True(WaitLog("RESPAWNED mapId=1"));
            Assert.Null(Find("DeathRespawn"));
        }

        [Fact]
        public void ActionItems_MenuUse_UsedStateAndErrorMessages()
        {
            LogIn();
            Assert.True(WaitLog("AMMO_STATE_RECEIVED")); // action_item_state follows it
            // Gives the client two frames to apply the action item state before the item menu is
            // opened.
            Frames(2);
            Click("act_item");
            Assert.True(Shows("Asklepios"));
            Click("SubOpt_item_asklepios");
            // The use is sent against the current target, the NPC that was selected automatically
            // after login.
            Assert.True(Logged("ACTION_ITEM_USE key=item itemKey=asklepios target=npc_1 kind=npc"));
            Assert.True(Shows("Item used"));
            // A fresh item list from the server replaces the quantity, which the reopened menu
            // must show.
            Server.Send("action_item_state", "{\"items\":[{\"category\":\"item\",\"itemKey\":\"asklepios\",\"name\":\"Asklepios\",\"quantity\":7}]}");
            Click("act_item");
            Assert.True(Shows("Adet: 7"));
            // The server's error text is shown as it was sent.
            Server.Send("action_item_error", "{\"error\":\"Bekleme süresi dolmadı\"}");
            Assert.True(Shows("Bekleme süresi dolmadı"));
        }

        [Fact]
        public void MapChange_AtEdge_SwitchesAndRejoins_DeniedAndRejectedToast()
        {
            LogIn();
            // With 10 fuel against a cost of 50 the change is blocked before any switch starts, so
            // no MAP_SWITCH_START may be logged.
            Server.Send("map_change", "{\"mapId\":2,\"travelFuelCost\":50,\"fuel\":10}");
            Assert.True(WaitLog("map_change BLOCKED — insufficient fuel (have 10, need 50)"));
            Assert.False(Logged("MAP_SWITCH_START"));
            // The server has no map 3 and refuses the join: the client stays on map 1 and shows its world again.
            Server.Send("map_change", "{\"mapId\":3}");
            Assert.True(WaitLog("MAP_SWITCH_FAILED target=3"));
            // Within 3 seconds after the failed join, both the player's own ship view and the NPC
            // view must exist again.
            Assert.True(RunUntil(() => Find(OwnView()) != null && Find("npc_npc_1") != null, 3f));
            Server.State("{\"ships\":{\"foe\":{\"sessionId\":\"foe\",\"x\":6050,\"y\":4500}}}"); // a later add gets one view
            Assert.True(RunUntil(() => Find("ship_foe") != null));
            // Exactly one transform may carry this name, which shows that the failed switch left
            // no second view behind.
            Assert.Single(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "ship_foe");
            Server.State("{\"ships\":{\"foe\":null}}");
            // Moving the player's own ship to x 12660 puts it at the map edge, and the client
            // answers with the banner offering map 2.
            Server.State("{\"ships\":{\"" + SessionId() + "\":{\"x\":12660}}}");
            Assert.True(WaitLog("MAP_TRANSITION_BANNER_REAL targetMapId=2"));
            // M confirms the switch, and the client then joins room game-2.
            Key(KeyCode.M);
            Assert.True(Logged("CHANGE_MAP_SENT target=2"));
            Assert.True(WaitLog("MAP_SWITCH_DONE targetMap=2"));
            Assert.True(Logged("JOINED roomId=game-2"));
            // Denied and rejected map changes come as separate messages; each shows its own
            // translated text.
            Server.Send("map_change_denied", "{\"needed\":5,\"have\":1,\"label\":\"1/1\"}");
            Assert.True(Shows(SeaI18n.T("map_change_denied_message")));
            Server.Send("map_change_rejected", "{\"reason\":\"logout_cancelled\"}");
            Assert.True(WaitLog("MAP_CHANGE_REJECTED reason=logout_cancelled"));
            Assert.True(Shows(SeaI18n.T("logout_cancelled")));
        }

        [Fact]
        public void Logout_CountdownCancels_ThenReturnsToLogin()
        {
            LogIn();
            // Starting logout begins a countdown that shows a cancel button.
            Click("Menu_cikis");
            Assert.NotNull(Find("LogoutCancel"));
            Click("LogoutCancel");
            Assert.True(Shows(SeaI18n.T("logout_cancelled")));
            Assert.Null(Find("LogoutCancel"));
            Click("Menu_cikis");
            // An under_attack push during the countdown cancels it and shows the attack-specific
            // message instead of the plain cancel text.
            Server.Send("under_attack", "{\"attackerId\":\"npc_1\",\"attackerType\":\"npc\"}");
            Assert.True(Shows(SeaI18n.T("logout_cancelled_attack")));
            // The third countdown is left to run, which can take up to 30 seconds before the
            // client returns to the login screen.
            Click("Menu_cikis");
            Assert.True(WaitLog("RETURN_TO_LOGIN", 30f));
            Assert.NotNull(Find("LoginButton"));
            Assert.True(WaitLog("LOGOUT_4_24_5s_SEA_COUNTDOWN_DONE"));
            // The done screen's home button closes it, and it is gone one frame later.
            Click("LogoutDoneHome");
            Frames(1);
            Assert.Null(Find("LogoutDoneHome"));
        }

        [Fact]
        public void Warnings_SessionReplaced_Disconnect_BackToLogin()
        {
            LogIn();
            Server.Send("afk_warning", "{\"remainingSec\":30}");
            Assert.True(WaitLog("AFK_WARNING remainingSec=30"));
            Server.Send("server_reset_warning", "{\"key\":\"5m\",\"label\":\"5 dakika\"}");
            Assert.True(WaitLog("SERVER_RESET_WARNING key=5m"));
            // A replaced session opens the disconnect modal; its retry button closes the modal and
            // keeps the game running.
            Server.Send("session_replaced", "{}");
            Assert.True(Shows(SeaI18n.T("session_replaced_message")));
            Click("DisconnectRetry"); // stays in the game
            Frames(1);
            Assert.Null(Find("DisconnectModal"));
            // Closing the socket with code 1011 shows the general disconnection message, and exit
            // from it goes back to login.
            Server.Close(1011);
            Assert.True(Shows("Sunucu bağlantısı kesildi."));
            Click("DisconnectExit");
            Assert.True(WaitLog("RETURN_TO_LOGIN"));
            Assert.NotNull(Find("LoginButton"));
        }

        [Fact]
        public void IdleKick_ShowsIdleMessage_OnlyExitButton()
        {
            LogIn();
            // Close code 4012 gives the idle message, and the dialog has an exit button but no
            // retry button.
            Server.Close(4012);
            Assert.True(Shows("Uzun süre hareketsiz kaldığınız için oyundan çıkarıldınız."));
            Assert.Null(Find("DisconnectRetry"));
        }

        [Fact]
        public void AutoVerify_ScriptedSelfTest_RunsToItsEnd()
        {
            // The environment variables must be set before the initialize methods run, because
            // those methods read them to start the scripted self test and skip the login screen;
            // the finally block clears them since environment variables are shared by the whole
            // process.
            Environment.SetEnvironmentVariable("SEA_AUTOVERIFY", "1");
            Environment.SetEnvironmentVariable("SEA_USERNAME", "kaptan");
            Environment.SetEnvironmentVariable("SEA_PASSWORD", "deniz123");
            try
            {
                // Runs the client assembly's initialize methods, which start the self test.
                StandInEngine.RunInitializeMethods(typeof(SeaColyseusClient).Assembly);
                // If the phase never passes, the failure message lists every logged line
                // containing FAIL.
                Assert.True(WaitLog("SEA_PARITY_PASS phase=4.23", 30f), string.Join("\n", Log.Where(l => l.Contains("FAIL"))));
                Assert.True(WaitLog("SEA_PARITY_PHASE3_PASS", 30f));
                // The self test waits for a reward push to pass its reward check and for a
                // player_sunk push to check death and respawn in phase 4.
                Server.Send("reward", "{\"xp\":100,\"gold\":500,\"targetName\":\"Korsan\",\"targetKind\":\"npc\",\"source\":\"direct\"}");
                Assert.True(WaitLog("REWARD_REAL_PASS", 30f));
                Server.Send("player_sunk", "{\"attackerName\":\"Korsan\"}");
                Assert.True(WaitLog("SEA_PARITY_PHASE4_PASS", 30f));
                Assert.EndsWith("death=True respawn=True", LogLine("SEA_PARITY_PHASE4_PASS"));
                Assert.True(Logged("OPERATOR_CONTROL_VERIFY_OK"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SEA_AUTOVERIFY", null);
                Environment.SetEnvironmentVariable("SEA_USERNAME", null);
                Environment.SetEnvironmentVariable("SEA_PASSWORD", null);
            }
        }
    }
}
