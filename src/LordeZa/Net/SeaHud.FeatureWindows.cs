/*
 * Builds and refreshes the HUD's feature windows (chat, market with auction and depot, guild, spy,
 * settings and talents) entirely from uGUI objects made in code. A window is built on its first
 * show or first state, and each refresh clears a scroll content and rebuilds its rows from the
 * server's dictionaries. Rows get fixed names, so they can be clicked by name. Player actions
 * leave only through the On… events, and server replies come back through the public Show, Set and
 * Apply methods. Settings rows keep getters that SyncSettingsControls reads again, and a language
 * change destroys the built windows so each is built again in the new language.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LordeZa.Net
{
    /// <summary>Feature windows: chat, market/auction/depot, guild, spy, settings, talents,
    /// and the state their refresh code reads.</summary>
    public partial class SeaHud : MonoBehaviour
    {
        // —— Market / auction / depot ——
        GameObject _marketOverlay;
        RectTransform _marketPanel;
        readonly List<Button> _marketTabButtons = new List<Button>();
        Text _marketGoldTxt, _marketPearlTxt, _marketSelectedLabel;
        InputField _marketSearchInput, _marketBuyQtyInput;
        RectTransform _marketCategoryContent, _marketContent, _marketAuctionContent, _marketBlackmarketContent;
        /// <summary>
        /// Empty means no name filter.
        /// </summary>
        string _marketSearchQuery = "";
        /// <summary>
        /// Empty means all categories.
        /// </summary>
        string _marketCategory = "";
        readonly List<Dictionary<string, object>> _marketItems = new List<Dictionary<string, object>>();
        /// <summary>
        /// Matched to list entries by itemTypeId, not by reference.
        /// </summary>
        Dictionary<string, object> _marketSelectedItem;
        Dictionary<string, object> _lastDepotState;

        // —— Guild ——
        Dictionary<string, object> _guildState;
        GameObject _guildOverlay, _guildCreatePanel, _guildIslandOverlay;
        RectTransform _guildInfoContent, _guildMembersContent, _guildAppsContent, _guildLogContent,
            _guildIslandsContent, _guildRelationsContent, _guildSearchContent, _guildRelationsSearchContent,
            _guildIslandContent;
        Text _guildCreateCostText, _guildTreasuryHeaderText;
        InputField _guildAidAmountInput;
        /// <summary>
        /// Set by SendGuildSearch: whether the next search reply belongs to the relations tab
        /// rather than the overview.
        /// </summary>
        bool _guildSearchForRelations;
        List<Dictionary<string, object>> _lastGuildSearchResults = new List<Dictionary<string, object>>();
        readonly List<Dictionary<string, object>> _guildRelationsCache = new List<Dictionary<string, object>>();
        readonly Dictionary<int, Dictionary<string, object>> _guildSiegeByIslandId = new Dictionary<int, Dictionary<string, object>>();
        Dictionary<string, object> _guildIslandOverview;
        /// <summary>
        /// Set on the first click of the islands tab and never cleared here.
        /// </summary>
        bool _guildIslandOverviewRequested;

        // —— Party / quests ——
        GameObject _partyHud, _partyModalOverlay;
        RectTransform _partyModalContent;
        readonly List<(Text name, Image hpFill, Text hpText)> _partyRows = new List<(Text name, Image hpFill, Text hpText)>();
        GameObject _questModalOverlay;
        RectTransform _questModalContent;

        // —— Ranking ——
        GameObject _rankingOverlay;
        /// <summary>
        /// Key of the ranking tab shown first.
        /// </summary>
        string _rankingActiveTab = "rutbe";
        readonly List<Dictionary<string, object>> _rankingEntries = new List<Dictionary<string, object>>();
        Dictionary<string, object> _rankingSummary;
        bool _rankingFetchingMore, _rankingHasMore;
        int _rankingNextUpdateSeconds;
        Coroutine _rankingTimerCo;
        Text _rankingTimerText, _rankingFormulaText, _rankingInsightText, _rankingColumnHeader, _rankingPlayerSummary;
        ScrollRect _rankingScroll;
        RectTransform _rankingContent;
        readonly List<Button> _rankingTabButtons = new List<Button>();

        // —— Spy ——
        GameObject _spyOverlay;
        RectTransform _spyListContent, _spySearchContent;
        int _spyLocateCostPearls;

        // —— Settings ——
        GameObject _settingsOverlay;
        SeaKeyBindingsData _settingsBindings;
        SeaGfxSettings _settingsGfx;
        readonly Dictionary<string, Text> _settingsKeyTexts = new Dictionary<string, Text>();
        /// <summary>
        /// Each check row's value text, paired with the getter that SyncSettingsControls reads to
        /// draw or clear its tick.
        /// </summary>
        readonly List<(Text val, Func<bool> on)> _settingsChecks = new List<(Text val, Func<bool> on)>();
        Slider _settingsHudSlider, _settingsFpsSlider, _settingsVolSlider;
        Text _settingsHudVal, _settingsFpsVal, _settingsVolVal, _settingsConflictText;
        /// <summary>
        /// The action waiting for a new key, or null when no rebind is running.
        /// </summary>
        string _settingsWaitAction;
        /// <summary>
        /// True while SyncSettingsControls moves the sliders, so their commit handlers don't write
        /// those values back.
        /// </summary>
        bool _settingsSyncing;
        /// <summary>
        /// Filled once, on the first rebind.
        /// </summary>
        static KeyCode[] _allKeyCodes;

        // —— Captain skills / elite ship ——
        Dictionary<string, object> _lastCaptainPayload;
        GameObject _captainSkillOverlay, _eliteShipOverlay;
        Text _captainCrystalText, _eliteCaptainCrystalText, _eliteAccountText, _eliteInventoryText, _shipRenameErrorText;
        RectTransform _captainSkillContent, _eliteCaptainSkillContent, _eliteShipOptionsContent,
            _eliteDepotShipContent, _eliteDepotDepotContent;
        InputField _shipRenameInput;
        ShipState _cachedEliteShip;
        string _pendingSkinId, _pendingRankId, _pendingBadgeId;

        // —— Talents ——
        GameObject _talentOverlay;
        RectTransform _talentContent;

        // —— Chat ——
        const int ChatMaxLines = 100;
        GameObject _chatPanel;
        RectTransform _chatContent;
        ScrollRect _chatScroll;
        InputField _chatInput;
        Text _chatHeaderText, _chatUsersText, _chatMuteText;
        /// <summary>
        /// The channel chat lines are sent to. Received lines from any other channel get a channel
        /// tag.
        /// </summary>
        string _chatChannel = "global";
        /// <summary>
        /// Raw messages, kept so the log can be redrawn after a change of ignore list or channel.
        /// </summary>
        readonly List<Dictionary<string, object>> _chatLines = new List<Dictionary<string, object>>();
        /// <summary>
        /// Player ids whose lines are not drawn.
        /// </summary>
        readonly HashSet<int> _chatIgnored = new HashSet<int>();

        // ───────────────────────── shared helpers ─────────────────────────

        static void ClearChildren(Transform t)
        {
            if (t == null) return;
            // Destroy takes effect at the end of the frame, so the old children still count until
            // then while new rows are added beside them.
            foreach (Transform c in t) Destroy(c.gameObject);
        }

        /// <summary>A scroll view stretched over its parent with the given insets; x0/x1 limit it
        /// to a horizontal share of the parent (left or right column).</summary>
        RectTransform MkFillScroll(Transform parent, Vector2 offMin, Vector2 offMax, out ScrollRect scroll, float x0 = 0f, float x1 = 1f)
        {
            // The scroll view is first made at a temporary 300×300 spot, then anchors and offsets
            // replace that. With x0 0, x1 0.5, offMin (8,8) and offMax (-4,-8), it fills the left
            // half, inset 8 pixels at the bottom, left and top and 4 on the right.
            var (sv, content) = MakeScrollView(parent, offMin.x, offMin.y, 300f, 300f);
            var rt = sv.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(x0, 0f); rt.anchorMax = new Vector2(x1, 1f);
            rt.offsetMin = offMin; rt.offsetMax = offMax;
            scroll = sv;
            return content;
        }

        RectTransform MkFillScroll(Transform parent, Vector2 offMin, Vector2 offMax, float x0 = 0f, float x1 = 1f)
        {
            return MkFillScroll(parent, offMin, offMax, out _, x0, x1);
        }

        /// <summary>Re-anchors a widget to the parent's top-left corner, x right and y down.</summary>
        static void PinTopLeft(Component c, float x, float yDown)
        {
            var rt = c.GetComponent<RectTransform>();
            // With anchor and pivot both at the top-left, anchoredPosition is the offset of the
            // widget's own top-left corner. y is negated because uGUI y grows upward, so (10, 32)
            // sits 10 right and 32 down.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -yDown);
        }

        /// <summary>A list row that a click selects; named so a player can click it by name.</summary>
        (GameObject row, Text label, Text value) MkClickRow(Transform parent, string name, string label, string value, float h, Action onClick)
        {
            var r = MakeListRow(parent, label, value, h);
            // The row GameObject takes the given name, and a click runs the callback first, then
            // the click sound. The returned label and value texts let callers recolor or rewrite
            // them.
            r.Item1.name = name;
            AddClickToRow(r.Item1, () => { onClick(); SeaAudioManager.Instance?.PlayClick(); });
            return r;
        }

        void ShowOverlay(GameObject overlay)
        {
            // The overlay is pushed only when it is not already shown, so a second show doesn't
            // stack it twice.
            if (overlay != null && !overlay.activeSelf) PushModal(overlay);
        }

        static List<Dictionary<string, object>> DictList(Dictionary<string, object> m, string key)
        {
            var list = new List<Dictionary<string, object>>();
            // A missing key, a non-list value or non-dictionary entries give an empty or shorter
            // list, never null.
            if (m != null && m.TryGetValue(key, out var o) && o is IList il)
                foreach (var e in il)
                    if (e is Dictionary<string, object> d) list.Add(d);
            return list;
        }

        // ───────────────────────── chat ─────────────────────────

        void BuildChatPanel()
        {
            _chatPanel = new GameObject("ChatPanel");
            _chatPanel.transform.SetParent(transform, false);
            _chatPanel.AddComponent<Image>().color = new Color(0.04f, 0.06f, 0.10f, 0.82f);
            var rt = _chatPanel.GetComponent<RectTransform>();
            // Anchor and pivot at the bottom-left put the 380×230 panel 8 pixels in from the
            // screen corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
            rt.anchoredPosition = new Vector2(8f, 8f);
            rt.sizeDelta = new Vector2(380f, 230f);

            _chatHeaderText = MkText(_chatPanel.transform, "ChatHeader", 12, TextAnchor.MiddleLeft, SeaMenuTheme.Brass);
            var hRt = _chatHeaderText.rectTransform;
            hRt.anchorMin = new Vector2(0f, 1f); hRt.anchorMax = Vector2.one; hRt.pivot = new Vector2(0f, 1f);
            hRt.offsetMin = new Vector2(8f, -20f); hRt.offsetMax = new Vector2(-8f, -2f);
            _chatHeaderText.text = SeaI18n.T("menu_chat");

            _chatUsersText = MkText(_chatPanel.transform, "ChatUsers", 10, TextAnchor.MiddleLeft, SeaMenuTheme.TextMuted);
            var uRt = _chatUsersText.rectTransform;
            uRt.anchorMin = new Vector2(0f, 1f); uRt.anchorMax = Vector2.one; uRt.pivot = new Vector2(0f, 1f);
            uRt.offsetMin = new Vector2(8f, -36f); uRt.offsetMax = new Vector2(-8f, -20f);

            _chatContent = MkFillScroll(_chatPanel.transform, new Vector2(4f, 52f), new Vector2(-4f, -38f), out _chatScroll);

            _chatMuteText = MkText(_chatPanel.transform, "ChatMute", 11, TextAnchor.MiddleLeft, new Color(1f, 0.4f, 0.3f, 1f));
            var mRt = _chatMuteText.rectTransform;
            mRt.anchorMin = Vector2.zero; mRt.anchorMax = new Vector2(1f, 0f); mRt.pivot = Vector2.zero;
            mRt.offsetMin = new Vector2(8f, 34f); mRt.offsetMax = new Vector2(-8f, 50f);
            _chatMuteText.gameObject.SetActive(false);

            _chatInput = MakeInputField(_chatPanel.transform, 4f, 4f, 300f, 26f, SeaI18n.T("menu_chat") + "…");
            _chatInput.gameObject.name = "ChatInput";
            // Submitting the field (Enter) sends, the same as the button.
            _chatInput.onEndEdit.AddListener(_ => SubmitChat());
            var send = MakeBtn(_chatPanel.transform, SeaI18n.T("btn_chat"), SeaMenuTheme.BtnPrimary, 308f, 4f, 68f, 26f);
            send.gameObject.name = "ChatSend";
            // Listed with its key so a language switch can rewrite the button label.
            _standingLabels.Add((send.GetComponentInChildren<Text>(), "btn_chat"));
            send.onClick.AddListener(SubmitChat);
            // Hidden until ToggleChatPanel shows it.
            _chatPanel.SetActive(false);
        }

        void SubmitChat()
        {
            if (_chatInput == null) return;
            // The field is emptied before the event goes out, and the line is sent on the current
            // channel.
            string text = (_chatInput.text ?? "").Trim();
            if (text.Length == 0) return;
            _chatInput.text = "";
            OnChatSend?.Invoke(text, _chatChannel);
        }

        public void ToggleChatPanel()
        {
            if (_chatPanel == null) return;
            bool show = !_chatPanel.activeSelf;
            _chatPanel.SetActive(show);
            // A vertical position of 0 is the bottom, so reopening the panel shows the newest
            // lines.
            if (show && _chatScroll != null) _chatScroll.verticalNormalizedPosition = 0f;
            Debug.Log("CHAT_PANEL_TOGGLED open=" + show);
        }

        public void AddChatMessage(Dictionary<string, object> msg)
        {
            if (msg == null) return;
            _chatLines.Add(msg);
            // Only the newest lines are kept; past the limit the oldest goes and the log is redrawn.
            if (_chatLines.Count > ChatMaxLines)
            {
                _chatLines.RemoveAt(0);
                // A full redraw is needed because the oldest row must go as well; below the limit,
                // only the new row is added.
                RebuildChatLog();
            }
            else AppendChatRow(msg);
        }

        public void LoadChatHistory(Dictionary<string, object> msg)
        {
            _chatLines.Clear();
            var history = DictList(msg, "messages");
            // Only the newest ChatMaxLines entries are kept: with 130 history entries, start is 30
            // and entries 30 through 129 stay.
            int start = Math.Max(0, history.Count - ChatMaxLines);
            for (int i = start; i < history.Count; i++) _chatLines.Add(history[i]);
            RebuildChatLog();
        }

        public void SetChatRoomState(Dictionary<string, object> msg)
        {
            if (msg == null) return;
            string ch = GetStr(msg, "channel");
            // An empty channel keeps the current one.
            if (ch.Length > 0) _chatChannel = ch;
            string room = GetStr(msg, "roomName");
            if (_chatHeaderText != null)
                _chatHeaderText.text = SeaI18n.T("menu_chat") + " · " + (room.Length > 0 ? room : _chatChannel);
            // Redrawn because the channel tags depend on which channel is current.
            RebuildChatLog();
        }

        public void SetChatRoomUsers(Dictionary<string, object> msg)
        {
            var users = DictList(msg, "users");
            var names = new List<string>();
            // Shown as the count in parentheses, then the nicknames separated by commas, e.g. "(2)
            // a, b".
            foreach (var u in users) names.Add(GetStr(u, "nickname"));
            if (_chatUsersText != null)
                _chatUsersText.text = $"({users.Count}) " + string.Join(", ", names);
        }

        public void SetChatIgnoreList(HashSet<int> playerIds)
        {
            _chatIgnored.Clear();
            // Null clears the list. The redraw hides or shows lines already received.
            if (playerIds != null) _chatIgnored.UnionWith(playerIds);
            RebuildChatLog();
        }

        public void SetMuteStatus(Dictionary<string, object> msg)
        {
            bool muted = GetBool(msg, "muted");
            if (_chatMuteText != null)
            {
                string reason = GetStr(msg, "reason");
                _chatMuteText.text = SeaI18n.T("you_are_muted") + (reason.Length > 0 ? ": " + reason : "");
                // The note shows only while muted, with the reason after a colon when one is
                // given. The input stays locked for as long as muted is true.
                _chatMuteText.gameObject.SetActive(muted);
            }
            if (_chatInput != null) _chatInput.interactable = !muted;
        }

        void RebuildChatLog()
        {
            if (_chatContent == null) return;
            ClearChildren(_chatContent);
            // Rows are added again in stored order; AppendChatRow filters out ignored players.
            foreach (var m in _chatLines) AppendChatRow(m);
        }

        void AppendChatRow(Dictionary<string, object> msg)
        {
            if (_chatContent == null) return;
            // Lines from ignored players are kept but not drawn, so lifting the ignore shows them.
            if (_chatIgnored.Contains(GetInt(msg, "playerId"))) return;
            bool sys = GetBool(msg, "isSystem");
            string ch = GetStr(msg, "channel");
            string text = GetStr(msg, "text");
            // System lines get a fixed prefix. Other lines show "[channel] " only when they come
            // from a channel other than the current one, then the nickname, so a "trade" line seen
            // in "global" reads "[trade] nick: text".
            string prefix = sys ? "[SİSTEM] "
                : (ch.Length > 0 && ch != _chatChannel ? "[" + ch + "] " : "") + GetStr(msg, "nickname") + ": ";
            var t = MkText(_chatContent, "ChatLine", 11, TextAnchor.UpperLeft,
                sys ? SeaMenuTheme.Brass : SeaMenuTheme.TextPrimary);
            t.text = prefix + text;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            var le = t.gameObject.AddComponent<LayoutElement>();
            // One 16-pixel line for each started 60 characters: prefix plus text of 130 gives 1 +
            // 130/60 = 3 lines, or 48 pixels.
            le.preferredHeight = 16f * (1 + (prefix.Length + text.Length) / 60);
            le.flexibleWidth = 1f;
            // Each new row scrolls the log to the bottom.
            if (_chatScroll != null) _chatScroll.verticalNormalizedPosition = 0f;
        }

        // ───────────────────────── market / auction / depot ─────────────────────────

        public void ShowMarketModal(Dictionary<string, object> m)
        {
            // Built on the first show, then reused.
            if (_marketOverlay == null) BuildMarketModal();
            _marketItems.Clear();
            // The item list is replaced with every state.
            _marketItems.AddRange(DictList(m, "items"));
            // The balance shown is the one the state carries; SetWallet keeps it current afterwards.
            if (m != null && m.ContainsKey("gold")) _marketGoldTxt.text = $"Altın: {GetInt(m, "gold"):N0}";
            if (m != null && m.ContainsKey("pearls")) _marketPearlTxt.text = $"İnci: {GetInt(m, "pearls"):N0}";
            // A selection that is no longer offered is dropped, so a buy never names a stale item.
            if (_marketSelectedItem != null && !_marketItems.Exists(i => GetInt(i, "itemTypeId") == GetInt(_marketSelectedItem, "itemTypeId")))
                SelectMarketItem(null);
            // Categories and then items are redrawn before the window is pushed, so it opens on
            // current data.
            RefreshMarketCategories();
            RefreshMarketItemsTab();
            ShowOverlay(_marketOverlay);
            Debug.Log($"MARKET_MODAL_SHOWN items={_marketItems.Count}");
        }

        void RefreshMarketCategories()
        {
            ClearChildren(_marketCategoryContent);
            MakeListRow(_marketCategoryContent, SeaI18n.T("market_categories"), "", 22f);
            // The tick marks the active category. A click sets it and redraws both lists, so the
            // tick and the filter move together.
            MkClickRow(_marketCategoryContent, "Cat_all", SeaI18n.T("market_cat_all"), _marketCategory == "" ? "✓" : "", 24f,
                () => { _marketCategory = ""; RefreshMarketCategories(); RefreshMarketItemsTab(); });
            foreach (var (id, _) in SeaMenuParity.MarketCategoryIds)
            {
                // Each closure keeps its own copy of the id.
                string cap = id;
                MkClickRow(_marketCategoryContent, "Cat_" + id, SeaMenuParity.MarketCategoryLabel(id), _marketCategory == id ? "✓" : "", 24f,
                    () => { _marketCategory = cap; RefreshMarketCategories(); RefreshMarketItemsTab(); });
            }
        }

        void RefreshMarketItemsTab()
        {
            if (_marketContent == null) return;
            ClearChildren(_marketContent);
            int shown = 0;
            foreach (var item in _marketItems)
            {
                // An item must pass the category test and, when a search is set, contain the query
                // in its name, ignoring case.
                if (!SeaMenuParity.ItemMatchesMarketCategory(item, _marketCategory)) continue;
                string name = GetStr(item, "name");
                if (_marketSearchQuery.Length > 0 && name.IndexOf(_marketSearchQuery, StringComparison.OrdinalIgnoreCase) < 0) continue;
                int gold = GetInt(item, "priceGold");
                int pearls = GetInt(item, "pricePearls");
                // Owned wins over any price, and both prices at or below 0 count as free.
                // Otherwise the non-zero prices are joined: 1500 gold and 20 pearls give "1,500G /
                // 20İ" under English number grouping.
                string price = GetBool(item, "owned") ? SeaI18n.T("market_owned")
                    : gold <= 0 && pearls <= 0 ? SeaI18n.T("market_free")
                    : (gold > 0 ? $"{gold:N0}G" : "") + (gold > 0 && pearls > 0 ? " / " : "") + (pearls > 0 ? $"{pearls:N0}İ" : "");
                // Compared by itemTypeId, so the highlight survives a fresh item list.
                bool sel = _marketSelectedItem != null && GetInt(_marketSelectedItem, "itemTypeId") == GetInt(item, "itemTypeId");
                var cap = item;
                // A click selects this item and redraws the list to move the highlight. Rows are
                // named "Item_" plus the item name.
                var (_, lbl, _) = MkClickRow(_marketContent, "Item_" + name, name, price, 26f, () => { SelectMarketItem(cap); RefreshMarketItemsTab(); });
                if (sel) lbl.color = SeaMenuTheme.Brass;
                shown++;
            }
            // A lone "-" row stands for an empty result.
            if (shown == 0) MakeListRow(_marketContent, "-", "", 26f);
        }

        void SelectMarketItem(Dictionary<string, object> item)
        {
            // Null clears the selection and brings back the prompt text.
            _marketSelectedItem = item;
            if (_marketSelectedLabel != null)
                _marketSelectedLabel.text = item != null ? GetStr(item, "name") : SeaI18n.T("market_select_item");
        }

        /// <summary>Buys the selected item. A currency the item has no price in is refused, and so is
        /// an empty, non-numeric or non-positive quantity.</summary>
        void TryMarketBuy(string currency)
        {
            var item = _marketSelectedItem;
            if (item == null) { ShowToast(SeaI18n.T("market_select_item"), 2.5f); return; }
            int gold = GetInt(item, "priceGold");
            int pearls = GetInt(item, "pricePearls");
            // A free item passes both currency checks.
            bool free = gold <= 0 && pearls <= 0;
            if (!free && currency == "gold" && gold <= 0) { ShowToast(SeaI18n.T("market_no_gold_price"), 2.5f); return; }
            if (!free && currency == "pearls" && pearls <= 0) { ShowToast(SeaI18n.T("market_no_pearl_price"), 2.5f); return; }
            // Blank, non-numeric, zero and negative quantities stop here, e.g. "0" or "abc".
            if (!int.TryParse((_marketBuyQtyInput != null ? _marketBuyQtyInput.text : "").Trim(), out int qty) || qty < 1)
            { ShowToast("Geçersiz adet", 2.5f); return; }
            // The buy goes out with the item's category, type id, quantity and currency; no
            // request is made here.
            OnMarketBuyPressed?.Invoke(GetStr(item, "category"), GetInt(item, "itemTypeId"), qty, currency);
            SeaAudioManager.Instance?.PlayClick();
            Debug.Log($"MARKET_BUY_PRESSED id={GetInt(item, "itemTypeId")} qty={qty} cur={currency}");
        }

        public void ApplyAuctionState(Dictionary<string, object> m)
        {
            // Nothing changes until the auction column has been built.
            if (_marketAuctionContent == null) return;
            ClearChildren(_marketAuctionContent);
            var listings = DictList(m, "listings");
            if (listings.Count == 0) { MakeListRow(_marketAuctionContent, SeaI18n.T("menu_auction"), "-", 26f); return; }
            foreach (var l in listings)
            {
                int id = GetInt(l, "listingId");
                int bid = GetInt(l, "currentBid");
                int buyNow = GetInt(l, "buyNowPrice");
                // The next bid is the server's minimum when it sends one, else one above the current bid.
                int next = GetInt(l, "minNextBid");
                // With no minimum from the server, a current bid of 500 gives 501.
                if (next <= 0) next = bid + 1;
                // The quantity shows as at least 1.
                int qty = Math.Max(1, GetInt(l, "quantity"));
                string name = GetStr(l, "itemName");
                var row = MakeListRow(_marketAuctionContent, $"{qty}x {name}", $"{bid:N0}G", 30f);
                row.Item1.name = "Auction_" + id;
                var bidBtn = MakeBtn(row.Item1.transform, $"Teklif {next:N0}", SeaMenuTheme.BtnPrimary, 0f, 0f, 96f, 22f);
                bidBtn.gameObject.name = "Bid_" + id;
                // Buttons sit against the row's right edge. With a buy-now price, the bid button's
                // right edge is 200 pixels in and the buy-now button's is 90; otherwise the bid
                // button takes the 90 spot.
                PlaceRowButton(bidBtn, buyNow > 0 ? -200f : -90f);
                // id and next are loop locals, so each button sends its own listing and bid.
                bidBtn.onClick.AddListener(() => { OnAuctionBidPressed?.Invoke(id, next); SeaAudioManager.Instance?.PlayClick(); });
                if (buyNow > 0)
                {
                    var buyBtn = MakeBtn(row.Item1.transform, $"Hemen Al {buyNow:N0}", new Color(0.45f, 0.32f, 0.08f, 1f), 0f, 0f, 106f, 22f);
                    buyBtn.gameObject.name = "BuyNow_" + id;
                    PlaceRowButton(buyBtn, -90f);
                    buyBtn.onClick.AddListener(() => { OnAuctionBuyNowPressed?.Invoke(id); SeaAudioManager.Instance?.PlayClick(); });
                }
            }
        }

        static void PlaceRowButton(Button b, float rightX)
        {
            var rt = b.GetComponent<RectTransform>();
            // Anchor and pivot at the middle of the right edge make rightX the gap from the row's
            // right edge, with negative values moving left, centered vertically.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(rightX, 0f);
        }

        public void ApplyDepotState(Dictionary<string, object> m)
        {
            _lastDepotState = m;
            // Before the elite ship window has made the columns they are null, and FillDepotColumn
            // skips them.
            RefreshDepotColumns(_eliteDepotShipContent, _eliteDepotDepotContent, m);
        }

        /// <summary>Ship cargo on the left, depot on the right; a click moves the whole stack
        /// to the other side.</summary>
        void RefreshDepotColumns(RectTransform shipCol, RectTransform depotCol, Dictionary<string, object> state)
        {
            FillDepotColumn(shipCol, DictList(state, "ship"), "to_depot");
            FillDepotColumn(depotCol, DictList(state, "depot"), "to_ship");
        }

        void FillDepotColumn(RectTransform col, List<Dictionary<string, object>> items, string dir)
        {
            if (col == null) return;
            ClearChildren(col);
            if (items.Count == 0) { MakeListRow(col, "-", "", 24f); return; }
            foreach (var it in items)
            {
                string cat = GetStr(it, "category");
                int typeId = GetInt(it, "itemTypeId");
                int qty = GetInt(it, "quantity");
                string name = GetStr(it, "name");
                // Rows are named like "Depot_to_depot_12". A click sends the whole stack's
                // quantity with the row's direction.
                MkClickRow(col, $"Depot_{dir}_{typeId}", name, $"x{qty:N0} {(dir == "to_depot" ? "→" : "←")}", 24f,
                    () => OnDepotTransfer?.Invoke(cat, typeId, qty, dir));
            }
        }

        // ───────────────────────── guild ─────────────────────────

        public void OpenGuildModal()
        {
            // Built on the first open. The refresh runs before the window is shown, so it opens
            // with the last state.
            if (_guildOverlay == null) BuildGuildModal();
            RefreshGuildModal();
            ShowOverlay(_guildOverlay);
        }

        public void SetGuildState(Dictionary<string, object> m)
        {
            // The state can arrive before the menu opened the window; the refresh needs its lists.
            if (_guildOverlay == null) BuildGuildModal();
            _guildState = m;
            RefreshGuildModal();
        }

        void BuildGuildModal()
        {
            // Tab order follows SeaMenuParity.GuildTabIds. The code below uses tabs 0 to 5 for
            // overview, members, apps, treasury, islands and relations.
            var (ov, panel) = MakeModalFrame("Guild", 820f, 600f);
            _guildOverlay = ov;
            MakeTitle(panel, SeaI18n.T("menu_fleet"), -10f);
            var labels = new string[SeaMenuParity.GuildTabIds.Length];
            for (int i = 0; i < labels.Length; i++) labels[i] = SeaMenuParity.GuildTabLabel(SeaMenuParity.GuildTabIds[i]);
            var (_, tabs) = MakeTabBar(panel, -38f, 0f, labels);
            var pad = new Vector2(8f, 8f);

            // Overview: info on the left; without a guild, create and search on the right.
            var overview = tabs[0].content.transform;
            // The info list takes the left half of the overview tab.
            _guildInfoContent = MkFillScroll(overview, pad, new Vector2(-4f, -8f), 0f, 0.5f);
            _guildCreatePanel = new GameObject("GuildCreatePanel");
            _guildCreatePanel.transform.SetParent(overview, false);
            _guildCreatePanel.AddComponent<Image>().color = SeaMenuTheme.RowAlt;
            var cpRt = _guildCreatePanel.GetComponent<RectTransform>();
            // The create panel fills the right half and is hidden at build.
            cpRt.anchorMin = new Vector2(0.5f, 0f); cpRt.anchorMax = Vector2.one;
            cpRt.offsetMin = new Vector2(4f, 8f); cpRt.offsetMax = new Vector2(-8f, -8f);
            var cp = _guildCreatePanel.transform;
            var ct = MkText(cp, "CreateTitle", 14, TextAnchor.MiddleLeft, SeaMenuTheme.Brass);
            ct.text = SeaI18n.T("guild_create_title");
            PinTopLeft(ct, 10f, 6f); ct.rectTransform.sizeDelta = new Vector2(360f, 22f);
            var nameIn = MakeInputField(cp, 0f, 0f, 370f, 26f, SeaI18n.T("guild_create_name_ph"));
            nameIn.gameObject.name = "GuildCreateName"; PinTopLeft(nameIn, 10f, 32f);
            var tagIn = MakeInputField(cp, 0f, 0f, 370f, 26f, SeaI18n.T("guild_create_tag_ph"));
            // The tag field takes at most 5 characters.
            tagIn.gameObject.name = "GuildCreateTag"; tagIn.characterLimit = 5; PinTopLeft(tagIn, 10f, 62f);
            var descIn = MakeInputField(cp, 0f, 0f, 370f, 26f, SeaI18n.T("guild_create_desc_ph"));
            descIn.gameObject.name = "GuildCreateDesc"; PinTopLeft(descIn, 10f, 92f);
            _guildCreateCostText = MkText(cp, "CreateCost", 11, TextAnchor.MiddleLeft, SeaMenuTheme.TextMuted);
            PinTopLeft(_guildCreateCostText, 10f, 124f); _guildCreateCostText.rectTransform.sizeDelta = new Vector2(250f, 24f);
            var createBtn = MakeBtn(cp, SeaI18n.T("guild_create_btn"), new Color(0.22f, 0.45f, 0.18f, 1f), 0f, 0f, 110f, 26f);
            PinTopLeft(createBtn, 270f, 122f);
            createBtn.onClick.AddListener(() =>
            {
                // Name and tag each need at least 3 characters after trimming, while the
                // description may be empty. A failed check shows a toast and sends nothing.
                string n = nameIn.text.Trim(), t = tagIn.text.Trim();
                if (n.Length < 3) { ShowToast(SeaI18n.T("guild_create_name_short"), 3f); return; }
                if (t.Length < 3) { ShowToast(SeaI18n.T("guild_create_tag_short"), 3f); return; }
                OnGuildCreate?.Invoke(n, t, descIn.text.Trim());
                SeaAudioManager.Instance?.PlayClick();
            });
            var searchIn = MakeInputField(cp, 0f, 0f, 270f, 26f, SeaI18n.T("guild_search_placeholder"));
            searchIn.gameObject.name = "GuildSearchInput"; PinTopLeft(searchIn, 10f, 160f);
            var searchBtn = MakeBtn(cp, SeaI18n.T("guild_search_btn"), SeaMenuTheme.BtnPrimary, 0f, 0f, 90f, 26f);
            searchBtn.gameObject.name = "GuildSearchBtn"; PinTopLeft(searchBtn, 290f, 160f);
            searchBtn.onClick.AddListener(() => SendGuildSearch(searchIn.text, false));
            // The results list sits below the search row, 194 pixels from the top.
            _guildSearchContent = MkFillScroll(cp, pad, new Vector2(-8f, -194f));
            _guildCreatePanel.SetActive(false);

            _guildMembersContent = MkFillScroll(tabs[1].content.transform, pad, new Vector2(-8f, -8f));
            _guildAppsContent = MkFillScroll(tabs[2].content.transform, pad, new Vector2(-8f, -8f));

            // Treasury: balances, donate row, aid amount (read by the member aid rows), then log.
            var treasury = tabs[3].content.transform;
            _guildTreasuryHeaderText = MkText(treasury, "TreasuryHeader", 12, TextAnchor.UpperLeft, SeaMenuTheme.TextPrimary);
            PinTopLeft(_guildTreasuryHeaderText, 10f, 6f); _guildTreasuryHeaderText.rectTransform.sizeDelta = new Vector2(780f, 34f);
            var donateIn = MakeInputField(treasury, 0f, 0f, 160f, 26f, SeaI18n.T("guild_donate_amount_ph"));
            // The integer content type lets only a whole number be typed.
            donateIn.gameObject.name = "GuildDonateAmount"; donateIn.contentType = InputField.ContentType.IntegerNumber;
            PinTopLeft(donateIn, 10f, 44f);
            var donateBtn = MakeBtn(treasury, SeaI18n.T("guild_donate_btn"), new Color(0.45f, 0.32f, 0.08f, 1f), 0f, 0f, 90f, 26f);
            PinTopLeft(donateBtn, 178f, 44f);
            donateBtn.onClick.AddListener(() =>
            {
                // Only a positive whole amount is sent, as a gold donation; the click sound plays
                // either way.
                if (int.TryParse(donateIn.text.Trim(), out int amt) && amt > 0)
                    OnGuildTreasuryAction?.Invoke("donate", amt, "gold", 0);
                SeaAudioManager.Instance?.PlayClick();
            });
            _guildAidAmountInput = MakeInputField(treasury, 0f, 0f, 320f, 26f, SeaI18n.T("guild_aid_hint"));
            _guildAidAmountInput.gameObject.name = "GuildAidAmount";
            _guildAidAmountInput.contentType = InputField.ContentType.IntegerNumber;
            PinTopLeft(_guildAidAmountInput, 290f, 44f);
            // The log starts 78 pixels below the top, under the header and the donate row.
            _guildLogContent = MkFillScroll(treasury, pad, new Vector2(-8f, -78f));

            _guildIslandsContent = MkFillScroll(tabs[4].content.transform, pad, new Vector2(-8f, -8f));
            // The island overview is asked for once, the first time the islands tab opens.
            tabs[4].btn.onClick.AddListener(() =>
            {
                if (_guildIslandOverviewRequested) return;
                _guildIslandOverviewRequested = true;
                OnGuildIslandOverviewRequest?.Invoke();
            });

            // Relations: current allies/enemies on the left, a TAG search to add one on the right.
            var rel = tabs[5].content.transform;
            // Relations take the left half. The search input spans the right half, less 104 pixels
            // kept free for the 90-wide button.
            _guildRelationsContent = MkFillScroll(rel, pad, new Vector2(-4f, -8f), 0f, 0.5f);
            var relIn = MakeInputField(rel, 0f, 0f, 0f, 26f, SeaI18n.T("guild_relations_search_ph"));
            relIn.gameObject.name = "GuildRelationSearchInput";
            var relInRt = relIn.GetComponent<RectTransform>();
            relInRt.anchorMin = new Vector2(0.5f, 1f); relInRt.anchorMax = new Vector2(1f, 1f); relInRt.pivot = new Vector2(0f, 1f);
            relInRt.offsetMin = new Vector2(4f, -34f); relInRt.offsetMax = new Vector2(-104f, -8f);
            var relBtn = MakeBtn(rel, SeaI18n.T("guild_search_btn"), SeaMenuTheme.BtnPrimary, 0f, 0f, 90f, 26f);
            relBtn.gameObject.name = "GuildRelationSearchBtn";
            var relBtnRt = relBtn.GetComponent<RectTransform>();
            relBtnRt.anchorMin = relBtnRt.anchorMax = relBtnRt.pivot = Vector2.one;
            // The button's corner is pinned 8 pixels in from the top-right.
            relBtnRt.anchoredPosition = new Vector2(-8f, -8f);
            relBtn.onClick.AddListener(() => SendGuildSearch(relIn.text, true));
            // Search results fill the right half below the search row.
            _guildRelationsSearchContent = MkFillScroll(rel, new Vector2(4f, 8f), new Vector2(-8f, -42f), 0.5f, 1f);
        }

        void SendGuildSearch(string query, bool forRelations)
        {
            query = (query ?? "").Trim();
            // A blank query sends nothing.
            if (query.Length == 0) return;
            // Results fill the list of whichever tab asked for them (see SetGuildSearchResults).
            _guildSearchForRelations = forRelations;
            // The search goes out as action "guild_search" with 0 and the query.
            OnGuildAction?.Invoke("guild_search", 0, query);
            SeaAudioManager.Instance?.PlayClick();
        }

        // ───────────────────────── spy ─────────────────────────

        void BuildSpyModal()
        {
            var (ov, panel) = MakeModalFrame("Spy", 640f, 460f);
            _spyOverlay = ov;
            MakeTitle(panel, "Casus", -10f);
            // The spy list takes the left half; the search row and its results take the right.
            _spyListContent = MkFillScroll(panel, new Vector2(10f, 10f), new Vector2(-4f, -60f), 0f, 0.5f);
            var search = MakeInputField(panel, 0f, 0f, 0f, 26f);
            search.gameObject.name = "SpySearchInput";
            var sRt = search.GetComponent<RectTransform>();
            sRt.anchorMin = new Vector2(0.5f, 1f); sRt.anchorMax = Vector2.one; sRt.pivot = new Vector2(0f, 1f);
            sRt.offsetMin = new Vector2(6f, -86f); sRt.offsetMax = new Vector2(-106f, -60f);
            var btn = MakeBtn(panel, SeaI18n.T("guild_search_btn"), SeaMenuTheme.BtnPrimary, 0f, 0f, 90f, 26f);
            btn.gameObject.name = "SpySearchBtn";
            var bRt = btn.GetComponent<RectTransform>();
            bRt.anchorMin = bRt.anchorMax = bRt.pivot = Vector2.one;
            bRt.anchoredPosition = new Vector2(-10f, -60f);
            btn.onClick.AddListener(() =>
            {
                // A blank query sends nothing; the click sound plays either way.
                string q = search.text.Trim();
                if (q.Length > 0) OnSpySearch?.Invoke(q);
                SeaAudioManager.Instance?.PlayClick();
            });
            // Results start 92 pixels from the top, below the search row.
            _spySearchContent = MkFillScroll(panel, new Vector2(6f, 10f), new Vector2(-10f, -92f), 0.5f, 1f);
        }

        // ───────────────────────── settings ─────────────────────────

        void BuildSettingsModal()
        {
            var (ov, panel) = MakeModalFrame("Settings", 720f, 580f);
            _settingsOverlay = ov;
            MakeTitle(panel, SeaI18n.T("menu_settings"), -10f);
            var labels = new string[SeaMenuParity.SettingsTabIds.Length];
            for (int i = 0; i < labels.Length; i++) labels[i] = SeaMenuParity.SettingsTabLabel(SeaMenuParity.SettingsTabIds[i]);
            var (_, tabs) = MakeTabBar(panel, -38f, 0f, labels);
            // A bottom padding of 30 keeps the lists clear of the footer, which sits 6 to 26
            // pixels above the bottom.
            var pad = new Vector2(8f, 30f);
            // Emptied first because a rebuild registers every row again.
            _settingsKeyTexts.Clear();
            _settingsChecks.Clear();

            // Controls: key bindings, double-click attack, language.
            var c = MkFillScroll(tabs[0].content.transform, pad, new Vector2(-8f, -8f));
            MakeListRow(c, SeaI18n.T("settings_keybinds_title"), "", 24f);
            foreach (var (action, key) in SeaKeyBindings.MovementActions) AddKeybindRow(c, action, key);
            MakeListRow(c, SeaI18n.T("settings_combat_keys_title"), "", 24f);
            foreach (var (action, key) in SeaKeyBindings.CombatActions) AddKeybindRow(c, action, key);
            // The conflict note is the value text of an otherwise empty row.
            _settingsConflictText = MakeListRow(c, "", "", 22f).Item2;
            _settingsConflictText.color = new Color(1f, 0.45f, 0.3f, 1f);
            AddCheckRow(c, "DoubleClickAttack", SeaI18n.T("settings_double_click_label"),
                () => SeaGraphicsSettings.DoubleClickAttackEnabled,
                () => SeaGraphicsSettings.SetDoubleClickAttack(!SeaGraphicsSettings.DoubleClickAttackEnabled));
            MakeListRow(c, "  " + SeaI18n.T("settings_double_click_note"), "", 22f).Item2.fontSize = 10;
            MakeListRow(c, "Dil / Language", "", 24f);
            foreach (var lang in SeaI18n.Languages)
            {
                string code = lang.code;
                // The language row whose code matches SeaI18n.Current shows the tick.
                AddCheckRow(c, "Lang_" + code, lang.label, () => SeaI18n.Current == code, () => SeaI18n.SetLanguage(code));
            }

            // Graphics: HUD scale, window size, FPS / VSync, cannon effects.
            var g = MkFillScroll(tabs[1].content.transform, pad, new Vector2(-8f, -8f));
            MakeListRow(g, SeaI18n.T("settings_graphics_scale_title"), "", 24f);
            // The slider works in whole percent, from the minimum to the maximum scale times 100,
            // rounded. The label shows the percent while dragging, and release stores v / 100 as
            // the scale.
            _settingsHudSlider = AddSliderRow(g, "HudScale", SeaI18n.T("settings_hud_scale_label"),
                Mathf.RoundToInt(SeaGraphicsSettings.HudScaleMin * 100f), Mathf.RoundToInt(SeaGraphicsSettings.HudScaleMax * 100f), out _settingsHudVal,
                v => _settingsHudVal.text = SeaGraphicsSettings.HudScalePercent(v / 100f) + "%",
                v => { _settingsGfx.hudUserScale = v / 100f; SaveSettingsGfx(); });
            MakeListRow(g, SeaI18n.T("settings_resolution_title"), "", 24f);
            // Three fixed keys. The row matching the stored resolution key is ticked, and a click
            // applies that key.
            foreach (var (key, lbl) in new[] { ("1024x768", "settings_resolution_small"), ("1280x1050", "settings_resolution_medium"), ("fullscreen", "settings_resolution_large") })
            {
                string k = key;
                AddCheckRow(g, "Res_" + k, SeaI18n.T(lbl), () => SeaGraphicsSettings.ReadResolutionKey() == k, () => SeaGraphicsSettings.ApplyResolution(k));
            }
            MakeListRow(g, SeaI18n.T("settings_fps_title"), "", 24f);
            AddCheckRow(g, "FpsLimit", SeaI18n.T("settings_fps_limit_enabled"), () => _settingsGfx.fpsLimitEnabled,
                () => { _settingsGfx.fpsLimitEnabled = !_settingsGfx.fpsLimitEnabled; SaveSettingsGfx(); });
            // The slider moves over indices into FpsSteps, from 0 to the last index, and both the
            // label and the stored limit map the index to a frame rate.
            _settingsFpsSlider = AddSliderRow(g, "FpsLimitValue", SeaI18n.T("settings_fps_limit_label"), 0, SeaGraphicsSettings.FpsSteps.Length - 1, out _settingsFpsVal,
                v => _settingsFpsVal.text = SeaGraphicsSettings.FpsFromStepIndex(Mathf.RoundToInt(v)).ToString(),
                v => { _settingsGfx.fpsLimit = SeaGraphicsSettings.FpsFromStepIndex(Mathf.RoundToInt(v)); SaveSettingsGfx(); });
            AddCheckRow(g, "VSync", SeaI18n.T("settings_vsync_enabled"), () => _settingsGfx.vSyncEnabled,
                () => { _settingsGfx.vSyncEnabled = !_settingsGfx.vSyncEnabled; SaveSettingsGfx(); });
            MakeListRow(g, "  " + SeaI18n.T("settings_fps_conflict_note"), "", 22f).Item2.fontSize = 10;
            MakeListRow(g, SeaI18n.T("settings_fx_title"), "", 24f);
            // Normalize keeps exactly one of the two effect modes on, so choosing one clears the other.
            AddCheckRow(g, "FxSingle", SeaI18n.T("settings_fx_single_cannon"), () => _settingsGfx.singleCannonFxEnabled,
                () => { _settingsGfx.singleCannonFxEnabled = true; _settingsGfx.multiShotFxEnabled = false; SaveSettingsGfx(); });
            AddCheckRow(g, "FxMulti", SeaI18n.T("settings_fx_multi_shot"), () => _settingsGfx.multiShotFxEnabled,
                () => { _settingsGfx.singleCannonFxEnabled = false; _settingsGfx.multiShotFxEnabled = true; SaveSettingsGfx(); });

            // Sound: master switch, volume, per-category switches.
            var s = MkFillScroll(tabs[2].content.transform, pad, new Vector2(-8f, -8f));
            MakeListRow(s, SeaI18n.T("settings_sound_title"), "", 24f);
            // Without an audio manager, the row reads as on and clicking it changes nothing.
            AddCheckRow(s, "SoundEnabled", SeaI18n.T("settings_sound_enabled"), () => SeaAudioManager.Instance == null || SeaAudioManager.Instance.GetEnabled(),
                () => SeaAudioManager.Instance?.SetEnabled(!SeaAudioManager.Instance.GetEnabled()));
            _settingsVolSlider = AddSliderRow(s, "SoundVolume", SeaI18n.T("settings_sound_volume"), 0, 100, out _settingsVolVal,
                v => _settingsVolVal.text = Mathf.RoundToInt(v).ToString(),
                v => SeaAudioManager.Instance?.SetVolume(v / 100f));
            MakeListRow(s, SeaI18n.T("sound_categories_title"), "", 24f);
            foreach (var (cat, key) in SeaMenuParity.SoundCategoryDefs)
            {
                var capCat = cat;
                // One row per sound category; capCat holds each category for its closures.
                AddCheckRow(s, "Sound_" + cat, SeaI18n.T(key), () => SeaAudioManager.Instance == null || SeaAudioManager.Instance.GetCategory(capCat),
                    () => SeaAudioManager.Instance?.SetCategory(capCat, !SeaAudioManager.Instance.GetCategory(capCat)));
            }

            var footer = MkText(panel, "SettingsFooter", 10, TextAnchor.MiddleCenter, SeaMenuTheme.TextMuted);
            var fRt = footer.rectTransform;
            fRt.anchorMin = Vector2.zero; fRt.anchorMax = new Vector2(1f, 0f); fRt.pivot = new Vector2(0.5f, 0f);
            fRt.offsetMin = new Vector2(12f, 6f); fRt.offsetMax = new Vector2(-12f, 26f);
            footer.text = SeaI18n.T("settings_footer_info");
        }

        void AddKeybindRow(Transform parent, string action, string labelKey)
        {
            // The row's value text is kept per action, so RefreshSettingsKeybindLabels can write
            // the key name or the waiting prompt. A click starts a rebind.
            var r = MkClickRow(parent, "Key_" + action, SeaI18n.T(labelKey), "", 26f, () => BeginKeyRebind(action));
            _settingsKeyTexts[action] = r.Item3;
        }

        void AddCheckRow(Transform parent, string name, string label, Func<bool> isOn, Action toggle)
        {
            // After any toggle, every tick is redrawn, so rows that exclude each other, such as
            // languages or resolutions, update together.
            var r = MkClickRow(parent, "Opt_" + name, label, "", 26f, () => { toggle(); SyncSettingsControls(); });
            _settingsChecks.Add((r.Item3, isOn));
        }

        /// <summary>A row with a whole-number slider; the label follows the value at once and
        /// the setting is stored when the drag is released (SliderCommitProxy).</summary>
        Slider AddSliderRow(Transform parent, string name, string label, int min, int max, out Text valText, Action<float> show, Action<float> commit)
        {
            var r = MakeListRow(parent, label, "", 30f);
            valText = r.Item3;
            var rv = valText.rectTransform;
            // The value text is squeezed into the right tenth of the row. The slider track spans
            // 60% to 88% of the width and the middle 40% of the height.
            rv.anchorMin = new Vector2(0.9f, 0f);
            var go = new GameObject("Slider_" + name);
            go.transform.SetParent(r.Item1.transform, false);
            go.AddComponent<Image>().color = SeaMenuTheme.TabInactive;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.6f, 0.3f); rt.anchorMax = new Vector2(0.88f, 0.7f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var fill = MkImage(go.transform, "Fill", SeaMenuTheme.Teal);
            var frt = fill.rectTransform;
            frt.anchorMin = Vector2.zero; frt.anchorMax = Vector2.one; frt.offsetMin = frt.offsetMax = Vector2.zero;
            var slider = go.AddComponent<Slider>();
            slider.fillRect = frt;
            slider.minValue = min; slider.maxValue = max; slider.wholeNumbers = true;
            // show runs on every change, including values set by SyncSettingsControls, so the
            // label always matches the handle.
            slider.onValueChanged.AddListener(v => show(v));
            var proxy = go.AddComponent<SliderCommitProxy>();
            // The proxy calls back on release. Nothing is stored while syncing, and after a commit
            // the controls are redrawn from what was stored.
            proxy.onCommit = () => { if (!_settingsSyncing) { commit(slider.value); SyncSettingsControls(); } };
            return slider;
        }

        // Windows built so far, and labels set once at build with their keys: a language switch renews them.
        readonly List<GameObject> _builtModals = new();
        readonly List<(Text text, string key)> _standingLabels = new();

        /// <summary>A language switch drops the windows built so far, so each is built again in the new
        /// language when next opened (the settings window at once), and sets the standing labels again.</summary>
        void OnLanguageChanged()
        {
            // Whether settings was open is read before its overlay is destroyed.
            bool settingsOpen = _settingsOverlay != null && _settingsOverlay.activeSelf;
            // Each overlay leaves the modal stack before DestroyImmediate removes it at once.
            // Unity's == null then holds for fields still pointing at it, which is what the lazy
            // builds test.
            foreach (var ov in _builtModals) { _modalStack.Remove(ov); DestroyImmediate(ov); }
            _builtModals.Clear();
            foreach (var (text, key) in _standingLabels) text.text = SeaI18n.T(key);
            string header = _chatHeaderText.text;
            int room = header.IndexOf(" · ");
            // A header ending in " · " plus a room keeps that ending after the new chat word;
            // without the separator, only the new word shows.
            _chatHeaderText.text = SeaI18n.T("menu_chat") + (room >= 0 ? header.Substring(room) : "");
            ((Text)_chatInput.placeholder).text = SeaI18n.T("menu_chat") + "…";
            // Reopened at once, so an open settings window comes back in the new language.
            if (settingsOpen) ShowSettingsModal();
        }

        /// <summary>
        /// The language handler is removed when the HUD is destroyed.
        /// </summary>
        void OnDestroy() => SeaI18n.OnChanged -= OnLanguageChanged;

        void SaveSettingsGfx()
        {
            // The result of Save replaces the local copy, then the HUD scale is applied to this
            // canvas's scaler.
            _settingsGfx = SeaGraphicsSettings.Save(_settingsGfx);
            SeaGraphicsSettings.ApplyHudScale(_settingsGfx.hudUserScale, GetComponent<CanvasScaler>());
        }

        void SyncSettingsControls()
        {
            // Set for the whole method, so the slider value changes made here never reach a
            // commit.
            _settingsSyncing = true;
            foreach (var (val, on) in _settingsChecks) val.text = on() ? "✓" : "";
            if (_settingsHudSlider != null)
            {
                // Setting value fires onValueChanged, so show runs as well; the label is then set
                // again directly.
                _settingsHudSlider.value = SeaGraphicsSettings.HudScalePercent(_settingsGfx.hudUserScale);
                _settingsHudVal.text = SeaGraphicsSettings.HudScalePercent(_settingsGfx.hudUserScale) + "%";
            }
            if (_settingsFpsSlider != null)
            {
                _settingsFpsSlider.value = SeaGraphicsSettings.GetFpsStepIndex(_settingsGfx.fpsLimit);
                _settingsFpsVal.text = SeaGraphicsSettings.ClampFps(_settingsGfx.fpsLimit).ToString();
                // VSync takes priority over the FPS cap, so the cap cannot be moved while it is on.
                _settingsFpsSlider.interactable = _settingsGfx.fpsLimitEnabled && !_settingsGfx.vSyncEnabled;
            }
            if (_settingsVolSlider != null)
            {
                // With no audio manager, the slider shows 100.
                float vol = SeaAudioManager.Instance != null ? SeaAudioManager.Instance.GetVolume() : 1f;
                _settingsVolSlider.value = Mathf.RoundToInt(vol * 100f);
                _settingsVolVal.text = Mathf.RoundToInt(vol * 100f).ToString();
            }
            _settingsSyncing = false;
        }

        void RefreshSettingsKeybindLabels()
        {
            if (_settingsBindings == null) return;
            foreach (var kv in _settingsKeyTexts)
                kv.Value.text = kv.Key == _settingsWaitAction ? SeaI18n.T("settings_wait_key") : SeaKeyBindings.Label(_settingsBindings.Get(kv.Key));
        }

        void BeginKeyRebind(string action)
        {
            // A new wait action ends any earlier rebind loop at its next check.
            _settingsWaitAction = action;
            if (_settingsConflictText != null) _settingsConflictText.text = "";
            RefreshSettingsKeybindLabels();
            StartCoroutine(KeyRebindLoop(action));
        }

        /// <summary>Waits for the next key press. Escape cancels; a key another action already
        /// uses is refused with the conflict note and the old binding stays.</summary>
        IEnumerator KeyRebindLoop(string action)
        {
            if (_allKeyCodes == null) _allKeyCodes = (KeyCode[])Enum.GetValues(typeof(KeyCode));
            // The frame of the click itself is skipped, so the press that opened the wait is not taken.
            yield return null;
            // The wait goes on only while this action is still awaited and the settings window is
            // open.
            while (_settingsWaitAction == action && _settingsOverlay != null && _settingsOverlay.activeSelf)
            {
                foreach (var k in _allKeyCodes)
                {
                    // KeyCode.None and mouse buttons are skipped, so clicks never bind. The first
                    // pressed key in enum order ends the wait.
                    if (k == KeyCode.None || k.ToString().StartsWith("Mouse") || !Input.GetKeyDown(k)) continue;
                    // Escape skips both the conflict test and saving.
                    if (k != KeyCode.Escape)
                    {
                        string code = SeaKeyBindings.FromKeyCode(k);
                        string conflict = SeaKeyBindings.FindConflictAction(_settingsBindings, code, action);
                        if (conflict != null)
                        {
                            if (_settingsConflictText != null)
                                _settingsConflictText.text = SeaI18n.T("settings_key_conflict") + " (" + KeybindActionLabel(conflict) + ")";
                        }
                        else
                        {
                            // A free key is set and saved at once.
                            _settingsBindings.Set(action, code);
                            SeaKeyBindings.Save(_settingsBindings);
                            Debug.Log($"SETTINGS_KEYBIND_SET action={action} code={code}");
                        }
                    }
                    // The wait ends whether the key was taken, refused or Escape.
                    _settingsWaitAction = null;
                    RefreshSettingsKeybindLabels();
                    yield break;
                }
                yield return null;
            }
            // Reached when the window closes or another rebind takes over; only this loop's own
            // wait is cleared.
            if (_settingsWaitAction == action) _settingsWaitAction = null;
            RefreshSettingsKeybindLabels();
        }

        static string KeybindActionLabel(string action)
        {
            // Movement labels are searched before combat ones, and an unknown action shows its raw
            // id.
            foreach (var (a, key) in SeaKeyBindings.MovementActions) if (a == action) return SeaI18n.T(key);
            foreach (var (a, key) in SeaKeyBindings.CombatActions) if (a == action) return SeaI18n.T(key);
            return action;
        }

        // ───────────────────────── captain skills / talents ─────────────────────────

        public void UpdateCaptainSkillState(Dictionary<string, object> m)
        {
            // The payload is kept, and both skill views are refreshed from it.
            _lastCaptainPayload = m;
            RefreshCaptainSkillModal(m);
            RefreshEliteCaptainSkillsTab();
        }

        public void ShowTalentModal(Dictionary<string, object> m)
        {
            // The window is made on first use; later calls reuse it.
            if (_talentOverlay == null)
            {
                var (ov, panel) = MakeModalFrame("Talent", 560f, 460f);
                _talentOverlay = ov;
                MakeTitle(panel, SeaI18n.T("talent_panel_title"), -10f);
                _talentContent = MkFillScroll(panel, new Vector2(10f, 10f), new Vector2(-10f, -60f));
            }
            // Every call rebuilds the rows from the message.
            ClearChildren(_talentContent);
            MakeListRow(_talentContent, SeaI18n.T("talent_points"), GetInt(m, "talentPoints").ToString("N0"), 26f);
            MakeListRow(_talentContent, SeaI18n.T("crew_points"), GetInt(m, "crewPoints").ToString("N0"), 26f);
            var talents = DictList(m, "talents");
            if (talents.Count == 0) MakeListRow(_talentContent, SeaI18n.T("talent_panel_empty"), "", 30f);
            foreach (var t in talents)
            {
                string key = GetStr(t, "talentKey");
                string name = GetStr(t, "name");
                int lvl = GetInt(t, "level"), max = GetInt(t, "maxLevel");
                // "Lv3/5" when a maximum is known, "Lv3" when maxLevel is 0 or less.
                string val = max > 0 ? $"Lv{lvl}/{max}" : $"Lv{lvl}";
                // A talent at its top level offers no upgrade.
                if (max > 0 && lvl >= max) MakeListRow(_talentContent, name.Length > 0 ? name : key, val, 26f);
                else MkClickRow(_talentContent, "Talent_" + key, name.Length > 0 ? name : key, val + "  +", 26f, () => OnTalentUpgrade?.Invoke(key));
            }
            // The reset row always comes last.
            MkClickRow(_talentContent, "TalentReset", SeaI18n.T("talent_reset"), "↺", 26f, () => OnTalentReset?.Invoke());
            ShowOverlay(_talentOverlay);
        }
    }
}
