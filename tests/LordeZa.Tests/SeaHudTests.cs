using System.Collections.Generic;
using System.Linq;
using LordeZa.Net;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LordeZa.Tests
{
    [Collection("StandInEngine")]
    public class SeaHudTests
    {
        static SeaHud NewHud()
        {
            Net.TestEngine.Start();
            var hud = new GameObject("SeaHud").AddComponent<SeaHud>();
            // Build is given null for all five arguments; every test here runs with that setup.
            hud.Build(null, null, null, null, null);
            return hud;
        }

        static int ToastCount() => Object.FindObjectsOfType<Text>().Count(t => t.name == "ToastText");

        /// <summary>
        /// GameObject.Find only finds active objects, so the named button must be showing and have
        /// a unique name.
        /// </summary>
        static void Press(string name) => GameObject.Find(name).GetComponent<Button>().onClick.Invoke();

        // Names of the active objects whose name starts with prefix, after end-of-frame destroys.
        static string[] Shown(string prefix)
        {
            StandInEngine.Frame(0.016f);
            return Object.FindObjectsOfType<Transform>().Select(t => t.name).Where(n => n.StartsWith(prefix)).OrderBy(n => n).ToArray();
        }

        /// <summary>
        /// A ranking page shaped like the server's: ranks start at from + 1, scores fall, partial
        /// marks an appended page and hasMore is always true.
        /// </summary>
        static Dictionary<string, object> RankPage(int from, int count, bool partial)
        {
            var rows = new List<object>();
            for (int i = from; i < from + count; i++)
                rows.Add(new Dictionary<string, object> { { "rank", i + 1 }, { "name", "p" + i }, { "level", 5 }, { "score", 1000 - i } });
            return new Dictionary<string, object> { { "activeTab", "pirate" }, { "partial", partial }, { "offset", from }, { "hasMore", true }, { "entries", rows } };
        }

        static int RankRows()
        {
            StandInEngine.Frame(0.016f);
            // One "Val" text starting with "Lv" shows each entry's level, so their count is the
            // number of rows.
            return Object.FindObjectsOfType<Text>().Count(t => t.name == "Val" && t.text.StartsWith("Lv"));
        }

        [Fact]
        public void Build_PutsCanvasOnHud_AndTopBarButtonsSendTheirMenuKey()
        {
            var hud = NewHud();
            Assert.NotNull(hud.GetComponent<Canvas>());
            Assert.NotNull(hud.GetComponent<CanvasScaler>());
            var keys = new List<string>();
            hud.OnMenuClicked = keys.Add;
            // Top-bar buttons are named Menu_ plus the key that OnMenuClicked receives.
            GameObject.Find("Menu_cikis").GetComponent<Button>().onClick.Invoke();
            GameObject.Find("Menu_sohbet").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(new[] { "cikis", "sohbet" }, keys);
        }

        [Fact]
        public void MenuHub_BlocksInputUntilClosed_AndCardClosesHubBeforeSendingKey()
        {
            var hud = NewHud();
            string key = null;
            // The hub must already be closed when the key arrives, so a menu opened from a card is
            // not blocked.
            hud.OnMenuClicked = k => { key = k; Assert.False(hud.IsModalBlockingInput()); };
            hud.ToggleGameMenuHub();
            Assert.True(hud.IsModalBlockingInput());
            GameObject.Find("Menu_market").GetComponent<Button>().onClick.Invoke();
            Assert.Equal("market", key);
            hud.ToggleGameMenuHub();
            hud.CloseTopModal();
            Assert.False(hud.IsModalBlockingInput());
        }

        [Fact]
        public void Toasts_RepeatOnlyWhenPriority_AndExpire()
        {
            var hud = NewHud();
            hud.ShowToast("a", 2f);
            // A repeat of the same text is dropped unless it is marked as priority.
            hud.ShowToast("a", 2f);
            Assert.Equal(1, ToastCount());
            hud.ShowToast("a", 2f, true);
            Assert.Equal(2, ToastCount());
            // A time past the 2 s life removes both toasts; the frame after lets the destroys
            // finish.
            hud.UpdateToasts(Time.time + 3f);
            StandInEngine.Frame(0.016f);
            Assert.Equal(0, ToastCount());
        }

        [Fact]
        public void Hotkey_SendsTheShortcutTokenFromActionItemState()
        {
            var hud = NewHud();
            var got = new List<string>();
            hud.OnShortcutActivate = (token, slot) => got.Add(slot + "=" + token);
            // The shortcuts list index is the slot; slot 0's empty token sends nothing, so only
            // slot 1 fires.
            hud.SetActionItemState(new Dictionary<string, object> { { "shortcuts", new List<object> { "", "item:speedtones" } } });
            hud.TryShortcutHotkey(0);
            hud.TryShortcutHotkey(1);
            Assert.Equal(new[] { "1=item:speedtones" }, got);
        }

        [Fact]
        public void Ranking_ScrollAsksNextPageOnce_StalePageDropped_EmptyPageEndsPaging()
        {
            var hud = NewHud();
            var asks = new List<string>();
            hud.OnRankingStateRequest = (tab, offset, count) => asks.Add(tab + ":" + offset + ":" + count);
            hud.ShowRankingModal(RankPage(0, 10, false));
            var scroll = hud.transform.Find("RankingOverlay").GetComponentInChildren<ScrollRect>();
            // Two scroll events while a request is pending give one request for offset 10 (rows
            // held) and count 10.
            scroll.onValueChanged.Invoke(Vector2.zero);
            scroll.onValueChanged.Invoke(Vector2.zero);
            Assert.Equal(new[] { "pirate:10:10" }, asks);
            // Offset 20 does not follow the 10 rows held, so the page is dropped and the count
            // stays 10.
            hud.ShowRankingModal(RankPage(20, 10, true));
            Assert.Equal(10, RankRows());
            hud.ShowRankingModal(RankPage(10, 3, true));
            Assert.Equal(13, RankRows());
            // Reaching the end asks for offset 13; the empty page that answers it stops paging, so
            // the scroll after it asks nothing.
            scroll.verticalNormalizedPosition = 0f; // 13 rows overflow the list: scrolled to its end
            hud.ShowRankingModal(RankPage(13, 0, true));
            scroll.onValueChanged.Invoke(Vector2.zero);
            Assert.Equal(new[] { "pirate:10:10", "pirate:13:10" }, asks);
        }

        [Fact]
        public void Market_CategoryFiltersItems_BuyNeedsAPriceInThatCurrency_AndAQuantityOfAtLeastOne_ABadOneRefused()
        {
            var hud = NewHud();
            var buys = new List<string>();
            hud.OnMarketBuyPressed = (cat, id, qty, cur) => buys.Add(cat + ":" + id + ":" + qty + ":" + cur);
            hud.ShowMarketModal(new Dictionary<string, object> { { "items", new List<object> {
                new Dictionary<string, object> { { "itemTypeId", 1 }, { "name", "Top" }, { "category", "cannon" }, { "priceGold", 100 } },
                new Dictionary<string, object> { { "itemTypeId", 2 }, { "name", "Yelken" }, { "category", "sail" }, { "pricePearls", 5 } } } } });
            Assert.Equal(new[] { "Item_Top", "Item_Yelken" }, Shown("Item_"));
            Press("Cat_sail");
            Assert.Equal(new[] { "Item_Yelken" }, Shown("Item_"));
            // Selecting the item opens the buy bar; gold is refused with a toast because this item
            // has only a pearl price.
            Press("Item_Yelken");
            Press("Btn_" + SeaI18n.T("market_buy_gold"));
            Assert.Empty(buys);
            Assert.Contains(Object.FindObjectsOfType<Text>(), t => t.name == "ToastText" && t.text == SeaI18n.T("market_no_gold_price"));
            var qty = GameObject.Find("BuyBar").GetComponentInChildren<InputField>();
            // A quantity of 0 is refused with the fixed message literal, before any buy is sent.
            qty.text = "0";
            Press("Btn_" + SeaI18n.T("market_buy_pearls"));
            Assert.Empty(buys);
            Assert.Contains(Object.FindObjectsOfType<Text>(), t => t.name == "ToastText" && t.text == "Geçersiz adet");
            qty.text = "3";
            Press("Btn_" + SeaI18n.T("market_buy_pearls"));
            // The callback gets category, item id, quantity and currency: sail, 2, 3, pearls.
            Assert.Equal(new[] { "sail:2:3:pearls" }, buys);
        }

        [Fact]
        public void Settings_RebindToAKeyInUse_ShowsTheConflict_AndKeepsTheOldKey()
        {
            var hud = NewHud();
            hud.ShowSettingsModal();
            Text conflict = null;
            // First D, which another action already uses, so camLeft keeps KeyA; then the free K,
            // which is taken.
            foreach (var (key, other) in new[] { (KeyCode.D, "KeyA"), (KeyCode.K, "KeyK") })
            {
                Press("Key_camLeft");
                // Frames come between the click, the key tap and the label check so the rebind has
                // time to pick up the key.
                StandInEngine.Frame(0.016f);
                StandInEngine.TapKey(key);
                StandInEngine.Frame(0.016f);
                StandInEngine.Frame(0.016f);
                Assert.Equal(SeaKeyBindings.Label(other), GameObject.Find("Key_camLeft/Val").GetComponent<Text>().text);
                // The conflict text found on the first pass is kept, so after the second, clean
                // rebind its text must be empty.
                conflict ??= Object.FindObjectsOfType<Text>().FirstOrDefault(t => t.text.StartsWith(SeaI18n.T("settings_key_conflict")));
                Assert.NotNull(conflict);
            }
            Assert.Equal("", conflict.text);
            // The accepted rebind is saved right away, as the fresh Load shows.
            Assert.Equal("KeyK", SeaKeyBindings.Load().camLeft);
        }

        [Fact]
        public void Modals_CloseTopClosesTheNewestFirst_AndCloseAllFreesInput()
        {
            var hud = NewHud();
            hud.ShowRankingModal(RankPage(0, 1, false));
            hud.ShowMarketModal(new Dictionary<string, object>());
            hud.ShowSettingsModal();
            var open = new[] { "RankingOverlay", "MarketOverlay", "SettingsOverlay" }.Select(n => hud.transform.Find(n).gameObject).ToArray();
            // Each newly opened modal is placed after the one before it, so the newest draws on
            // top.
            Assert.True(open[1].transform.GetSiblingIndex() > open[0].transform.GetSiblingIndex() && open[2].transform.GetSiblingIndex() > open[1].transform.GetSiblingIndex());
            hud.CloseTopModal();
            // CloseTopModal hides only the newest (settings); the two still open keep blocking
            // input.
            Assert.Equal(new[] { true, true, false }, open.Select(o => o.activeSelf));
            Assert.True(hud.IsModalBlockingInput());
            hud.CloseAllModals();
            Assert.DoesNotContain(open, o => o.activeSelf);
            Assert.False(hud.IsModalBlockingInput());
        }
    }
}
