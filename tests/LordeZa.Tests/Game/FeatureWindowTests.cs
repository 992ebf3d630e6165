/*
 * Drives each HUD feature window end to end. A test logs in and opens a window through the hub
 * menu, a minimap button or a pushed message. It then clicks and types into named controls and
 * checks the screen text, named labels or log lines that follow. Waits go through RunUntil with a
 * time limit, since replies and rebuilt windows show up frames later. Server pushes come between
 * the test's own clicks, so they land while the window is already open.
 */
using System.Linq;
using LordeZa.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace LordeZa.Tests.Game
{
    // Issue 9: the HUD's feature windows, opened from their buttons, filled from their state messages, their buttons
    // sending requests that the stand-in server answers from data/replies.json (or pushes with `send`).
    public class FeatureWindowTests : GameTest
    {
        // The language is read from the (fresh) PlayerPrefs again, as at a program start.
        public FeatureWindowTests(GameServerFixture server) : base(server) => Net.TestEngine.SetStatic(typeof(SeaI18n), "_current", "");

        /// <summary>
        /// Waits until the text appears anywhere on screen, with s as the limit passed to RunUntil
        /// (5 by default); callers assert the bool it returns.
        /// </summary>
        bool Shows(string text, float s = 5f) => RunUntil(() => ScreenText().Contains(text), s);
        bool Appears(string name) => RunUntil(() => Find(name) != null, 5f);
        /// <summary>
        /// Gives null when no Text has that name, and the first one found when several do.
        /// </summary>
        static string TextOf(string name) => Object.FindObjectsOfType<Text>().FirstOrDefault(t => t.name == name)?.text;

        // Rows carry no names of their own: the click goes to the row whose label shows text.
        static void ClickLabel(string text)
        {
            Text t = Object.FindObjectsOfType<Text>().First(x => x.text.Contains(text));
            var e = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, pointerPress = t.gameObject };
            Assert.NotNull(ExecuteEvents.ExecuteHierarchy(t.gameObject, e, ExecuteEvents.pointerClickHandler));
        }

        void Menu(string key)
        {
            // The hub button opens the menu list and then the item named Menu_ plus key; the two
            // frames let the window build before the test looks for its controls.
            Click("Menu_menu");
            Click("Menu_" + key);
            Frames(2);
        }

        [Fact]
        public void Chat_SendsLine_ShowsCommandResultNoticeMuteRoomUsersHistory_HidesIgnored()
        {
            LogIn();
            Click("Menu_sohbet");
            Type("ChatInput", "merhaba");
            Assert.True(Shows("Kaptan: merhaba"));
            // A slash command goes out as an ordinary chat line on the global channel, as the log
            // line shows; the test pushes the command's result itself next.
            Type("ChatInput", "/mute Rakip");
            Assert.True(WaitLog("CHAT ch=global nick='Kaptan' text='/mute Rakip'"));
            Server.Send("chat_command_result", "{\"message\":\"Rakip susturuldu\"}");
            Assert.True(Shows("Rakip susturuldu"));
            Server.Send("chat_system_notice", "{\"message\":\"Bakim 5 dk sonra\"}");
            Assert.True(Shows("Bakim 5 dk sonra"));
            Server.Send("player_mute_status", "{\"muted\":true,\"reason\":\"spam\"}");
            Server.Send("chat_room_state", "{\"channel\":\"trade\",\"roomName\":\"Ticaret\"}");
            Server.Send("chat_room_users_result", "{\"users\":[{\"playerId\":1,\"nickname\":\"Kaptan\"},{\"playerId\":2,\"nickname\":\"Rakip\"}]}");
            Server.Send("chat_history", "{\"messages\":[{\"channel\":\"trade\",\"nickname\":\"Rakip\",\"playerId\":2,\"text\":\"satilik gulle\"}]}");
            Assert.True(Shows("Rakip: satilik gulle"));
            // Muted with reason spam, the mute label reads the translated muted text, a colon and
            // the reason, and the chat input stops taking text.
            Assert.Equal(SeaI18n.T("you_are_muted") + ": spam", TextOf("ChatMute"));
            Assert.False(Find("ChatInput").GetComponent<InputField>().interactable);
            Assert.EndsWith("Ticaret", TextOf("ChatHeader"));
            // The user list gives the count in brackets, then the nicknames in the order the
            // message listed them.
            Assert.Equal("(2) Kaptan, Rakip", TextOf("ChatUsers"));
            // Ignoring playerId 2 also hides the history line that player sent, which is already
            // on screen, not only later ones.
            Server.Send("chat_ignore_list", "{\"ignoredPlayerIds\":[2]}");
            Assert.True(RunUntil(() => !ScreenText().Contains("satilik gulle")));
        }

        [Fact]
        public void Market_FiltersBuysWithQuantity_BadQuantityRefused_LowersWallet_RedeemsCode()
        {
            LogIn();
            Menu("market");
            Assert.True(WaitLog("MARKET_MODAL_SHOWN items=3"));
            Click("Cat_cannon_ammo");
            Frames(1);
            // The ammunition category leaves out the VIP item. The search then matches part of a
            // name regardless of case, so patlay keeps Patlayici Gulle and drops plain Gulle.
            Assert.Null(Find("Item_VIP 30"));
            Type("SearchRow", "patlay");
            Frames(1);
            Assert.Null(Find("Item_Gulle"));
            Assert.NotNull(Find("Item_Patlayici Gulle"));
            // Clearing the search brings Gulle back so it can be clicked.
            Type("SearchRow", "");
            Click("Item_Gulle");
            Type("BuyBar", "5");
            Click("Btn_" + SeaI18n.T("market_buy_gold"));
            // Five of item 36 for gold cost 100 in the toast, 20 each, and the gold label goes
            // from 25,000 to 24,900; the guild and daily-login tests also start from 25,000.
            Assert.True(WaitLog("MARKET_BUY_PRESSED id=36 qty=5 cur=gold"));
            Assert.True(Shows("Purchase complete (Gold -100)"));
            Assert.True(RunUntil(() => TextOf("GT") == "Altın: 24,900"));
            // A quantity of 0 is refused in the window: the error shows and no buy with qty=0 is
            // ever logged.
            Type("BuyBar", "0");
            Click("Btn_" + SeaI18n.T("market_buy_gold"));
            Assert.True(Shows("Geçersiz adet"));
            Assert.False(Logged("qty=0"));
            // On an item with no pearl price, the pearl button shows that message instead of
            // buying.
            Click("Btn_" + SeaI18n.T("market_buy_pearls"));
            Assert.True(Shows(SeaI18n.T("market_no_pearl_price")));
            Type("CodeRow", "HOSGELDIN");
            Click("Btn_" + SeaI18n.T("code_redeem_btn"));
            Assert.True(WaitLog("CODE_REDEEM ok=True msg='Code redeemed'"));
        }

        [Fact]
        public void Auction_TabListsOffers_BidAndBuyNowShowResults_WinNotified()
        {
            LogIn();
            Menu("market");
            Assert.True(WaitLog("MARKET_MODAL_SHOWN"));
            // The auction is a tab inside the market window, so the market has to be open first.
            Click("Tab_" + SeaI18n.T("menu_auction"));
            Assert.True(Appears("Bid_1"));
            Assert.Contains("5x Harpoon", ScreenText());
            Assert.Contains("Teklif 501", ScreenText());
            Click("Bid_1");
            Assert.True(Shows("Bid placed"));
            Click("BuyNow_1");
            Assert.True(Shows("Bought"));
            // The win is pushed rather than played out; its item, quantity and bid must reach both
            // the log line and the screen as 5x Harpoon.
            Server.Send("auction_win_notification", "{\"itemName\":\"Harpoon\",\"quantity\":5,\"bidAmount\":1500}");
            Assert.True(WaitLog("AUCTION_WIN item='Harpoon' qty=5 bid=1500"));
            Assert.True(Shows("5x Harpoon"));
        }

        [Fact]
        public void Depot_ShipPanelTabShowsBothSides_TransferShowsMovedState()
        {
            LogIn();
            Menu("gemi");
            Click("Tab_Depo");
            // Button names carry the direction and item id: item 36 starts on the ship and offers
            // to_depot, while 37 starts in the depot and offers to_ship.
            Assert.True(Appears("Depot_to_depot_36"));
            Assert.NotNull(Find("Depot_to_ship_37"));
            // After the transfer, item 36's row offers only the way back, and its old button is
            // gone.
            Click("Depot_to_depot_36");
            Frames(1);
            Assert.True(Appears("Depot_to_ship_36"));
            Assert.Null(Find("Depot_to_depot_36"));
        }

        [Fact]
        public void Guild_SearchApply_CreateWithCost_MembersApplicationsAidEmblem_Relations_IslandNotices()
        {
            LogIn();
            Menu("filo");
            // The cost of founding a guild shows before the player has one.
            Assert.True(Shows("Maliyet: 10,000"));
            Type("GuildSearchInput", "deniz");
            Click("GuildSearchBtn");
            Assert.True(Shows("[SEA] Deniz Kurtlari"));
            // Clicking the found guild's row applies to it.
            ClickLabel("[SEA] Deniz Kurtlari");
            Assert.True(Shows("Application sent"));
            Type("GuildCreateName", "Kara Tayfa");
            Type("GuildCreateTag", "KRT");
            Click("Btn_" + SeaI18n.T("guild_create_btn"));
            Assert.True(WaitLog("GUILD_CREATE name='Kara Tayfa' tag='KRT'"));
            Assert.True(Shows("[KRT] Kara Tayfa"));
            // Founding takes the 10,000 cost shown earlier: 25,000 minus 10,000 leaves 15,000.
            Assert.True(RunUntil(() => TextOf("Gold").EndsWith("15,000")));
            Click("Emblem_skull");
            // The test takes a red channel above 0.4 on the emblem's image as the sign that the
            // skull was chosen.
            Assert.True(RunUntil(() => Find("Emblem_skull").GetComponent<Image>().color.r > 0.4f));
            Click("Tab_Üyeler");
            // Member rows put two spaces between name and level, while the application row below
            // uses one.
            ClickLabel("Rakip  Lv3");
            Assert.True(Shows("Done"));
            Click("Tab_Başvurular");
            Assert.Contains("Tuccar Lv4", ScreenText());
            Click("Btn_Kabul");
            Assert.True(Shows("Application reviewed"));
            Click("Tab_Kasa ve Yardım");
            // The amount is typed first; clicking a member's row then sends the 250 to that
            // member.
            Type("GuildAidAmount", "250");
            ClickLabel("Rakip");
            Assert.True(Shows("Aid sent"));
            Click("Tab_Müttefikler");
            Type("GuildRelationSearchInput", "SEA");
            Click("GuildRelationSearchBtn");
            // Waits for the relation search's + button before pressing it.
            Assert.True(Appears("Btn_+"));
            Click("Btn_+");
            Assert.True(Shows("(1/10)"));
            Click("Tab_Adalar");
            Assert.True(Shows("#0 Garron Lv1"));
            Assert.True(Shows(SeaI18n.T("guild_tower_repair_btn")));
            ClickLabel("#0 Garron Lv1"); // the repaired tower's row then offers an upgrade
            Assert.True(Shows(SeaI18n.T("guild_tower_upgrade_btn")));
            // Siege progress shows the attacker's tag, vs, the defender's tag and the percentage,
            // so 60 gives 60%.
            Server.Send("guild_island_siege_progress", "{\"islandId\":1,\"progress\":60,\"attackerGuildTag\":\"SEA\",\"defenderGuildTag\":\"KRT\"}");
            Assert.True(Shows("[SEA] vs [KRT] 60%"));
            Server.Send("guild_island_captured", "{\"attackerGuildTag\":\"SEA\",\"islandName\":\"Garron\"}");
            Assert.True(Shows("[SEA] ada: Garron"));
        }

        [Fact]
        public void Party_InviteAcceptedAndRejected_MembersShown_WindowSetsLootModeKicksLeaves_NoticesShown()
        {
            LogIn();
            // An invite opens a confirm dialog. ConfirmOk accepts this one, and ConfirmCancel
            // rejects the second invite further down.
            Server.Send("party_invited", "{\"fromUsername\":\"Rakip\",\"partyId\":\"p1\"}");
            Assert.True(Appears("ConfirmOk"));
            Click("ConfirmOk");
            Assert.True(Shows(SeaI18n.T("party_joined")));
            // Only the first member has a sessionId; hp 9000 of maxHp 10000 shows as 9000 in the
            // party HUD.
            Server.Send("party_state", "{\"members\":[{\"username\":\"Rakip\",\"sessionId\":\"s2\",\"hp\":9000,\"maxHp\":10000},{\"username\":\"Kaptan\",\"hp\":2000,\"maxHp\":10000}],\"lootMode\":\"free\"}");
            Assert.True(Appears("PartyHud"));
            Assert.Contains("9000", ScreenText());
            // Clicking the HUD opens the party window with the loot-mode choices.
            Click("PartyHud");
            Assert.True(Shows(SeaI18n.T("party_loot_leader")));
            ClickLabel(SeaI18n.T("party_loot_leader"));
            Assert.True(WaitLog("PARTY_LOOT_MODE_SET mode=leader"));
            Server.Send("party_leader_changed", "{}");
            Assert.True(Shows(SeaI18n.T("party_leader_changed")));
            Server.Send("party_invited", "{\"fromUsername\":\"Tuccar\",\"partyId\":\"p2\"}");
            Assert.True(Appears("ConfirmCancel"));
            Click("ConfirmCancel");
            Assert.True(Shows(SeaI18n.T("party_invite_rejected")));
            // The HUD is still there after the kick notice, since the next click opens the window
            // from it; it goes only after leaving.
            Server.Send("party_kicked", "{}");
            Assert.True(Shows(SeaI18n.T("party_kicked")));
            Click("PartyHud");
            // The row button named At takes a member out and shows the member-left text.
            Click("RowBtn_At");
            Assert.True(Shows(SeaI18n.T("party_member_left")));
            ClickLabel("Gruptan Ayrıl");
            Assert.True(Shows(SeaI18n.T("party_left")));
            Assert.True(RunUntil(() => Find("PartyHud") == null));
        }

        [Fact]
        public void Quests_ListFromState_StartPinClaimCancel_TrackerFollows()
        {
            LogIn();
            Menu("gorev");
            Assert.True(Shows("First Hunt"));
            // Starting the quest makes it the tracked one, which the tracker logs, and its button
            // turns to cancel.
            ClickLabel(SeaI18n.T("quest_start_btn"));
            Assert.True(WaitLog("QUEST_TRACKER id=q1 title='First Hunt'"));
            Assert.True(Shows(SeaI18n.T("quest_cancel_btn")));
            ClickLabel(SeaI18n.T("quest_pin_btn"));
            // Pinning must show both in the state log, naming q1 as tracked, and as a check mark
            // on screen.
            Assert.True(RunUntil(() => LogLine("QUEST_STATE").Contains("tracked='q1'") && ScreenText().Contains("✓")));
            // The tracker shows the title, then one bulleted line per objective with its progress,
            // here 0 of 3.
            Assert.Equal("First Hunt\n• Pirates (0/3)", TextOf("QuestTracker"));
            // Marking q1 completed swaps cancel for claim; claiming logs the rewards of 500 gold,
            // 5 pearls and 200 xp.
            Server.Send("quest_state", "{\"activeQuestId\":\"q1\",\"quests\":[{\"id\":\"q1\",\"status\":\"completed\",\"title\":\"First Hunt\"}]}");
            Assert.True(Shows(SeaI18n.T("quest_claim_btn")));
            ClickLabel(SeaI18n.T("quest_claim_btn"));
            Assert.True(WaitLog("QUEST_CLAIMED gold=500 pearls=5 xp=200"));
            // Setting q1 active again brings cancel back, and cancelling it logs q1 and takes the
            // tracker off the HUD.
            Server.Send("quest_state", "{\"activeQuestId\":\"q1\",\"quests\":[{\"id\":\"q1\",\"status\":\"active\",\"title\":\"First Hunt\"}]}");
            Assert.True(Shows(SeaI18n.T("quest_cancel_btn")));
            ClickLabel(SeaI18n.T("quest_cancel_btn"));
            Assert.True(WaitLog("QUEST_CANCELLED q1"));
            Assert.Null(Find("QuestTracker"));
        }

        [Fact]
        public void Ranking_SixTabsRequestTheirList_ScrollPagesOn_TimerCountsDown()
        {
            LogIn();
            var hud = Object.FindObjectOfType<SeaHud>();
            var asked = new System.Collections.Generic.List<string>();
            // The old callback is kept before the field is replaced, so the wrapper can record
            // tab@offset and still pass the request on. Calling hud.OnRankingStateRequest inside
            // the lambda would call the wrapper itself.
            var send = hud.OnRankingStateRequest;
            hud.OnRankingStateRequest = (tab, offset, limit) => { asked.Add(tab + "@" + offset); send(tab, offset, limit); };
            Menu("siralama");
            Assert.True(Appears("Tab_" + SeaMenuParity.RankingTabLabel("battle")));
            // The first ranking state sets the countdown to 15:00.
            Assert.True(RunUntil(() => TextOf("Timer") == "⏱ 15:00"));
            // Each tab, battle included though it is already open, asks for its first page at
            // offset 0 and shows a list from #1; the tab name is the failure message.
            foreach (string tab in new[] { "rank_pts", "pirate", "elite", "guild", "rutbe", "battle" })
            {
                Click("Tab_" + SeaMenuParity.RankingTabLabel(tab));
                Assert.True(RunUntil(() => TextOf("PSum").StartsWith("#1 ")), tab);
            }
            Assert.Equal(new[] { "rank_pts@0", "pirate@0", "elite@0", "guild@0", "rutbe@0", "battle@0" }, asked);
            // The server's first page fits the list; a wheel turn over it asks for the next page, which is appended,
            // and turns over the now longer list scroll it to its end, which asks for the last page.
            Assert.True(Shows("▼"));
            // The last ScrollRect found is taken as the ranking list. rect.x and rect.y give its
            // local lower-left corner, so adding half the width and height gives the centre.
            // TransformPoint turns that into the point ClickScreen uses to put the pointer over
            // the list before the wheel turns.
            var list = (RectTransform)Object.FindObjectsOfType<ScrollRect>().Last().transform;
            Vector3 over = list.TransformPoint(new Vector3(list.rect.x + list.rect.width / 2f, list.rect.y + list.rect.height / 2f, 0f));
            ClickScreen(over.x, over.y);
            StandInEngine.ScrollMouse(-1f);
            // Pages are ten long: one wheel turn asks for offset 10, which fills ranks 11 to 20.
            // The large turn reaches offset 20, whose page ends at rank 25, and then ▼ is gone.
            Assert.True(RunUntil(() => asked.Last() == "battle@10"));
            Assert.True(Shows("#20  Sis"));
            StandInEngine.ScrollMouse(-10f);
            Assert.True(RunUntil(() => asked.Last() == "battle@20"));
            Assert.True(Shows("#25  Kerteriz"));
            Assert.DoesNotContain("▼", ScreenText());
            // The countdown shows minutes:seconds; when it runs out the tab's first page is asked for again.
            Server.Send("ranking_state", "{\"activeTab\":\"battle\",\"nextUpdateSeconds\":2}");
            Assert.True(RunUntil(() => TextOf("Timer") == "⏱ 00:02"));
            Assert.True(RunUntil(() => TextOf("Timer") == "⏱ 00:01"));
            Assert.True(RunUntil(() => asked.Last() == "battle@0"));
        }

        [Fact]
        public void Spy_ListFromMinimap_SearchAddsTarget_LocateShowsPlace_RemoveEmptiesList()
        {
            LogIn();
            Click("mini_btn_spy");
            Assert.True(Shows("Bul(5İ)"));
            Type("SpySearchInput", "rak");
            Click("SpySearchBtn");
            Assert.True(Shows("Takibe Al"));
            // Tracking the found player adds a row with the locate button; locating logs the
            // target's coordinates and map and shows X=6300.
            ClickLabel("Takibe Al");
            ClickLabel("Bul(5İ)");
            Assert.True(WaitLog("SPY_LOCATE found='Rakip' x=6300 y=4600 map=1"));
            Assert.True(Shows("X=6300"));
            // Removing the only target empties the list, so the locate text goes away.
            Click("RowBtn_Çıkar");
            Assert.True(RunUntil(() => !ScreenText().Contains("Bul(5İ)")));
        }

        [Fact]
        public void CaptainSkillsAndTalents_UpgradeResetBuyCrystals()
        {
            LogIn();
            Menu("gemi");
            Click("Tab_Yetenekler");
            Assert.True(Shows("Hizli Dolum"));
            // Skill levels show as level over maximum, here 0 of 5 before any upgrade.
            Assert.Contains("(0/5)", ScreenText());
            // Clicking the skill's row raises it to level 1 and drops the crystal label to 19.
            ClickLabel("Hizli Dolum");
            Assert.True(WaitLog("CAPTAIN_SKILL_UPGRADED skill='Fast Reload' level=1"));
            Assert.True(RunUntil(() => TextOf("CrystalBal") == "💎 19"));
            Click("Btn_" + SeaI18n.T("captain_skill_reset"));
            Assert.True(Shows(SeaI18n.T("captain_skill_reset_done")));
            Click("Btn_" + SeaI18n.T("captain_buy_crystals"));
            Assert.True(RunUntil(() => TextOf("Crystals") == "💎 30"));
            // Talent points arrive by push; clicking the talent raises it to level 1, and
            // TalentReset undoes it.
            Server.Send("talent_state", "{\"talentPoints\":3,\"crewPoints\":1,\"talents\":[{\"talentKey\":\"gunner\",\"name\":\"Topcu\",\"level\":0,\"maxLevel\":3}]}");
            Assert.True(Appears("Talent_gunner"));
            Click("Talent_gunner");
            Assert.True(Shows("gunner Seviye 1"));
            Click("TalentReset");
            Assert.True(Shows(SeaI18n.T("talent_reset_done")));
        }

        [Fact]
        public void EliteShip_RenameChecksLengthAndShowsResult_RankBadgeSkinSaved_LogbookOpens()
        {
            LogIn();
            Menu("gemi");
            Type("InputBg", "abc");
            Click("Btn_" + SeaI18n.T("rename_ship_btn"));
            // A three-letter name is refused in the window with the too-short text, its {min}
            // filled with 4.
            Assert.Equal(SeaI18n.T("nick_error_too_short").Replace("{min}", "4"), TextOf("RenameErr"));
            Type("InputBg", "Deniz Aslani");
            Click("Btn_" + SeaI18n.T("rename_ship_btn"));
            Assert.True(WaitLog("RENAME_SHIP_RESULT ok=True display='Deniz Aslani'"));
            // A refused rename pushed afterwards shows the server's error text unchanged.
            Server.Send("rename_ship_result", "{\"ok\":false,\"error\":\"Bu isim alinmis\"}");
            Assert.True(Shows("Bu isim alinmis"));
            Click("Tab_Gemi");
            // These three clicks pick the rank, badge 3 and skin Elite 1, which Uygula then saves.
            ClickLabel("Halat Neferi");
            ClickLabel("Rozeti 3");
            ClickLabel("Elite 1");
            Assert.Contains("badge_3", ScreenText());
            Click("Btn_Uygula");
            Assert.True(WaitLog("ELITE_SHIP_SAVED"));
            Click("Btn_Seyir Defteri");
            Assert.True(Shows("Korsan batirildi"));
            Assert.Contains("2026-01-01 10:00", ScreenText());
        }

        [Fact]
        public void DailyLoginClaim_Vip_EventsSpecialMapsRewards_ShowBannersAndToasts()
        {
            LogIn();
            Click("Menu_giris");
            Assert.True(Appears("DailyClaim"));
            Assert.Contains("500", ScreenText());
            // Claiming the 500 shown raises the gold label from 25,000 to 25,500.
            Click("DailyClaim");
            Assert.True(WaitLog("DAILY_LOGIN_CLAIM status=claimed"));
            Assert.True(RunUntil(() => TextOf("Gold").EndsWith("25,500")));
            Server.Send("vip_status", "{\"isVip\":true}");
            Assert.True(Appears("VipBadge"));
            // Colon-named pushes such as this one and admiral:announce are handled like the
            // others, each showing as a log line, banner or toast.
            Server.Send("specialMap:bossSpawned", "{\"bossName\":\"Leviathan\",\"bossHp\":40000,\"bossMaxHp\":50000,\"bossNpcId\":\"b1\"}");
            Assert.True(WaitLog("SPECIAL_MAP_BOSS_SPAWNED name=Leviathan npcId=b1 maxHp=50000"));
            Assert.True(Shows("Leviathan"));
            Server.Send("admiral:announce", "{\"name\":\"Barbar\",\"message\":\"Amiral Barbar geldi!\"}");
            Assert.True(Shows("Amiral Barbar geldi!"));
            Server.Send("reward", "{\"gold\":500,\"xp\":100,\"targetName\":\"Korsan\",\"targetKind\":\"npc\"}");
            Assert.True(WaitLog("REWARD_TOAST 'Korsan"));
            Server.Send("event_state", "{\"active\":true,\"nameTr\":\"Cifte Av\",\"message\":\"Cifte av basladi!\"}");
            Assert.True(WaitLog("EVENT_STATE active=True name='Cifte Av'"));
        }

        [Fact]
        public void Settings_RebindKeptInPrefsConflictShown_GraphicsAudioSaved_LanguageChangesHud()
        {
            LogIn();
            // The market window is built here, before the switch to English, so reopening it at
            // the end checks that a window made earlier takes the new language.
            Menu("market");
            Menu("ayarlar");
            Click("Key_repair");
            // The key pressed after a Key_ button is bound to that action; T is stored under the
            // code name KeyT in a JSON object kept in the sea_legacy_keybindings pref.
            Key(KeyCode.T);
            Assert.True(WaitLog("SETTINGS_KEYBIND_SET action=repair code=KeyT"));
            Assert.Contains("\"repair\":\"KeyT\"", PlayerPrefs.GetString("sea_legacy_keybindings"));
            Click("Key_attack");
            // D, which also pans the camera, is already bound, so giving it to attack shows the
            // conflict text.
            Key(KeyCode.D);
            Assert.True(Shows(SeaI18n.T("settings_key_conflict")));
            Click("Tab_Grafik");
            Find("Slider_HudScale").GetComponent<Slider>().value = 120f; // a drag: the value under a press on the slider
            StandInEngine.ClickMouseOn(Find("Slider_HudScale"));
            Frames(2);
            // The slider's 120 is stored as a scale of 1.2, the value over 100.
            Assert.Equal(1.2f, SeaGraphicsSettings.Read().hudUserScale);
            bool vsync = SeaGraphicsSettings.Read().vSyncEnabled;
            Click("Opt_VSync");
            // Each click flips the option; vsync is read first so the check holds whatever its
            // saved value was.
            Assert.Equal(!vsync, SeaGraphicsSettings.Read().vSyncEnabled);
            Click("Tab_Ses");
            Click("Opt_SoundEnabled");
            // Sound starts off, so after one click the pref holds 1.
            Assert.Equal(1, PlayerPrefs.GetInt("sea_sound_enabled", 0));
            Click("Tab_Kontroller");
            Click("Opt_Lang_en");
            Assert.True(WaitLog("SEA_LANG_SET en"));
            // The gold label switching to the Gold: prefix shows the HUD rebuilt its texts in
            // English.
            Assert.True(RunUntil(() => TextOf("Gold").StartsWith("Gold:")));
            // The open settings window, the hub button and a window built before the switch show the new language.
            Assert.NotNull(Find("Tab_Controls"));
            Assert.Equal("Menu", Find("Menu_menu").GetComponentInChildren<Text>().text);
            Menu("market");
            Assert.True(Appears("Btn_Buy (Gold)"));
        }
    }
}
