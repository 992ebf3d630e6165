/*
 * Drives the party, ranking and spy parts of the sea HUD by turning member tuples and dictionary
 * messages into UI rows, and raises events for the actions taken on them. Each modal is built on
 * its first show. On every update its row container is emptied and refilled, and the modal is then
 * pushed onto the modal stack. The ranking view keeps state shared by ShowRankingModal,
 * RequestRankingTab, the scroll handler and the countdown coroutine: the active tab, the held
 * entries, the player summary, a has-more flag and an in-flight flag. A full response resets that
 * list, while a partial page is appended only when its offset matches. Spy rows pass their player
 * id to the spy events.
 */
namespace LordeZa.Net {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;

    public partial class SeaHud : MonoBehaviour
    {

    /// <summary>
    /// The party HUD has a fixed pool of eight rows. Member i drives row i, unused rows are hidden,
    /// members past the eighth are not shown, and a null or empty list hides the whole HUD.
    /// </summary>
    public void SetPartyMembers(List<(string name, int hp, int max, bool dead, string sid)> members)
    {
        if (_partyHud == null) BuildPartyHud();
        bool show = members != null && members.Count > 0;
        _partyHud.SetActive(show);
        // The loop needs at least eight children under _partyHud and eight entries in _partyRows.
        for (int i = 0; i < 8; i++)
        {
            GameObject row = _partyHud.transform.GetChild(i).gameObject;
            // A null list counts as zero members, so every row is hidden without members being
            // dereferenced.
            if (i < (members?.Count ?? 0))
            {
                row.SetActive(true);
                var m = members[i];
                // Names longer than twelve characters keep only their first twelve.
                _partyRows[i].name.text = m.name.Length > 12 ? m.name.Substring(0, 12) : m.name;
                // The health fraction is 0 when max is zero or less, which avoids a division by
                // zero. Example: hp 25 of max 100 gives 0.25, below 0.3, so the warning colour is
                // used; hp 150 of 100 clamps to 1.
                float pct = m.max > 0 ? Mathf.Clamp01(m.hp / (float)m.max) : 0f;
                _partyRows[i].hpFill.fillAmount = pct;
                // A dead member always gets the muted colour whatever pct is. Otherwise a fraction
                // below 0.3 gets the warning colour and anything else gets green.
                _partyRows[i].hpFill.color = m.dead ? new Color(0.5f, 0.3f, 0.3f, 1f)
                    : (pct < 0.3f ? new Color(0.8f, 0.3f, 0.2f, 1f) : new Color(0.37f, 0.70f, 0.28f, 1f));
                // Only the raw hp number is shown, not hp/max.
                _partyRows[i].hpText.text = $"{m.hp}";
            }
            else row.SetActive(false);
        }
    }

    /// <summary>
    /// Rebuilds the modal on every call: one row per member with a kick button, two loot-mode rows,
    /// then a leave row. A lootMode other than "free" or "leader", including the default empty
    /// string, puts the check mark on neither loot row.
    /// </summary>
    public void ShowPartyModal(List<(string name, int hp, int max, bool dead, string sid)> members,
        string lootMode = "")
    {
        if (_partyModalOverlay == null) BuildPartyModal();
        // Destroy is deferred to the end of the frame, so destroying children while enumerating
        // the transform does not disturb the loop.
        foreach (Transform c in _partyModalContent) Destroy(c.gameObject);

        // With no members only a placeholder row is drawn, and the loot and leave rows are skipped
        // as well.
        if (members == null || members.Count == 0)
        {
            MakeListRow(_partyModalContent, SeaI18n.T("party_modal_title"), "-");
        }
        else
        {
            foreach (var m in members)
            {
                var memberRow = MakeListRow(_partyModalContent, m.name, $"{m.hp}/{m.max}");
                // Each member row's button asks the server to remove that member from the party.
                string sid = m.sid;
                MakeRowButton(memberRow, "At", () => OnPartyAction?.Invoke("kick", sid));
            }
            var lootFreeRow = MakeListRow(_partyModalContent, SeaI18n.T("party_loot_free"), lootMode == "free" ? "✓" : "");
            var lootLeaderRow = MakeListRow(_partyModalContent, SeaI18n.T("party_loot_leader"), lootMode == "leader" ? "✓" : "");
            // Clicking a loot row only raises the event; the check mark moves when ShowPartyModal
            // is called again with the new mode.
            AddClickToRow(lootFreeRow.row, () => { OnPartyLootMode?.Invoke("free"); SeaAudioManager.Instance?.PlayClick(); });
            AddClickToRow(lootLeaderRow.row, () => { OnPartyLootMode?.Invoke("leader"); SeaAudioManager.Instance?.PlayClick(); });
            var leaveRow = MakeListRow(_partyModalContent, "Gruptan Ayrıl", "");
            // Leaving passes an empty id and closes the modal at once.
            AddClickToRow(leaveRow.row, () => { OnPartyAction?.Invoke("leave", ""); PopModal(_partyModalOverlay); });
        }
        PushModal(_partyModalOverlay);
    }

    /// <summary>
    /// Runs once, when _partyModalOverlay is still null; later calls reuse _partyModalContent.
    /// </summary>
    void BuildPartyModal()
    {
        var frame = MakeModalFrame("Party", 420, 360);
        _partyModalOverlay = frame.overlay;

        RectTransform panel = frame.panel;
        MakeTitle(panel, SeaI18n.T("party_modal_title"), -10);

        var scrollPair = MakeScrollView(panel, 10f, 10f, 380f, 280f);
        ScrollRect sv = scrollPair.scroll;
        _partyModalContent = scrollPair.content;
        RectTransform svRt = sv.GetComponent<RectTransform>();
        // Stretching anchors make the 380x280 size given above irrelevant. The offsets leave 10 px
        // at the sides and bottom and 50 px at the top to clear the title.
        svRt.anchorMin = Vector2.zero;
        svRt.anchorMax = Vector2.one;
        svRt.offsetMin = new Vector2(10, 10);
        svRt.offsetMax = new Vector2(-10, -50);
    }

    /// <summary>
    /// Handles both a full ranking response and a partial page for infinite scroll, told apart by
    /// "partial". A full response replaces the entries and the summary and restarts the countdown;
    /// a partial one appends to _rankingEntries.
    /// </summary>
    public void ShowRankingModal(Dictionary<string, object> m)
    {
        if (_rankingOverlay == null) BuildRankingModal();

        bool partial = GetBool(m, "partial");
        string activeTab = GetStr(m, "activeTab");
        // A missing or empty activeTab keeps the current tab.
        if (!string.IsNullOrEmpty(activeTab)) _rankingActiveTab = activeTab;

        if (partial)
        {
            int offset = GetInt(m, "offset");
            // A page is accepted only when its offset equals the number of entries already held.
            // Example: with 10 held, a page at offset 10 is appended, but one at 0 or 20 is
            // dropped. Dropping it still clears the in-flight flag, so scrolling can ask again.
            if (offset != _rankingEntries.Count)
            {
                _rankingFetchingMore = false;
                _rankingHasMore = GetBool(m, "hasMore");
                return;
            }
            // When the message has no entries list, the held entries stay as they are and only the
            // flags below change.
            if (m.TryGetValue("entries", out var entriesObj) && entriesObj is IList entriesList)
            {
                // An empty page ends paging whatever hasMore says.
                if (entriesList.Count == 0)
                {
                    _rankingHasMore = false;
                    _rankingFetchingMore = false;
                    return;
                }
                foreach (var item in entriesList)
                    if (item is Dictionary<string, object> entry)
                        _rankingEntries.Add(entry);
            }
            _rankingHasMore = GetBool(m, "hasMore");
            _rankingFetchingMore = false;
        }
        else
        {
            // A full response discards all held entries, including pages appended by scrolling.
            _rankingEntries.Clear();
            _rankingFetchingMore = false;

            // The summary is cleared first, so a response without playerSummary blanks the summary
            // line instead of keeping old values.
            _rankingSummary = null;
            if (m.TryGetValue("playerSummary", out var summObj) && summObj is Dictionary<string, object> playerSummary)
                _rankingSummary = playerSummary;

            if (m.TryGetValue("entries", out var entriesObj) && entriesObj is IList entriesList)
                foreach (var item in entriesList)
                    if (item is Dictionary<string, object> entry)
                        _rankingEntries.Add(entry);

            _rankingHasMore = GetBool(m, "hasMore");

            // Seconds until the automatic refresh. Zero, negative or missing values fall back to
            // 900, which the timer shows as 15:00.
            _rankingNextUpdateSeconds = GetInt(m, "nextUpdateSeconds");
            if (_rankingNextUpdateSeconds <= 0)
                _rankingNextUpdateSeconds = 900;
        }

        // The content is redrawn before the overlay is pushed, so it appears already filled.
        RefreshRankingModal();

        // When the overlay is already open, as for a partial page, it is not pushed a second time.
        if (_rankingOverlay != null && !_rankingOverlay.activeSelf)
            PushModal(_rankingOverlay);
        // Started once the overlay is shown, as the timer loop runs only while it is.
        if (!partial) StartRankingTimer();
    }

    /// <summary>
    /// Switches tab locally and requests the first ten entries at offset 0. The list is cleared
    /// first so the old tab's rows never show under the new tab.
    /// </summary>
    void RequestRankingTab(string tabId)
    {
        _rankingActiveTab = tabId;
        _rankingEntries.Clear();
        _rankingHasMore = false;
        _rankingFetchingMore = false;
        if (_rankingSummary != null)
        {
            // Zeroing rank and score makes RefreshRankingLeaderboard show "…" for the empty list,
            // rather than the empty-list message, until the reply arrives.
            _rankingSummary["rank"] = 0;
            _rankingSummary["score"] = 0;
        }
        RefreshRankingModal();
        OnRankingStateRequest?.Invoke(tabId, 0, 10);
        SeaAudioManager.Instance?.PlayClick();
    }

    /// <summary>
    /// Scroll handler for paging. It requests ten entries starting at the current count, and
    /// _rankingFetchingMore blocks further requests until ShowRankingModal receives that page.
    /// </summary>
    void OnRankingScrollChanged(Vector2 _)
    {
        // The "rutbe" tab draws a fixed panel, not a list, so it never pages.
        if (_rankingActiveTab == "rutbe" || _rankingFetchingMore || !_rankingHasMore || _rankingScroll == null) return;
        // verticalNormalizedPosition runs from 1 at the top to 0 at the bottom, so a request fires
        // only within the last 8% of the range.
        if (_rankingScroll.verticalNormalizedPosition > 0.08f) return;
        _rankingFetchingMore = true;
        OnRankingStateRequest?.Invoke(_rankingActiveTab, _rankingEntries.Count, 10);
    }

    /// <summary>
    /// Any running loop is stopped first, so two coroutines never decrement the same counter.
    /// </summary>
    void StartRankingTimer()
    {
        if (_rankingTimerCo != null) StopCoroutine(_rankingTimerCo);
        _rankingTimerCo = StartCoroutine(RankingTimerLoop());
    }

    void StopRankingTimer()
    {
        if (_rankingTimerCo != null) { StopCoroutine(_rankingTimerCo); _rankingTimerCo = null; }
    }

    /// <summary>
    /// Counts _rankingNextUpdateSeconds down once a second while the overlay is active, and
    /// re-requests the active tab's first page at zero. The loop exits by itself once the overlay
    /// is hidden or destroyed.
    /// </summary>
    IEnumerator RankingTimerLoop()
    {
        while (_rankingOverlay != null && _rankingOverlay.activeSelf)
        {
            // Example: 75 shows as "⏱ 01:15" and 900 as "15:00".
            if (_rankingTimerText) _rankingTimerText.text = $"⏱ {_rankingNextUpdateSeconds / 60:D2}:{_rankingNextUpdateSeconds % 60:D2}";
            yield return new WaitForSeconds(1f);
            _rankingNextUpdateSeconds--;
            if (_rankingNextUpdateSeconds <= 0)
            {
                // A later full response to ShowRankingModal takes its countdown from
                // nextUpdateSeconds and restarts this loop; the 900 reset covers the time until
                // then.
                OnRankingStateRequest?.Invoke(_rankingActiveTab, 0, 10);
                _rankingNextUpdateSeconds = 900;
            }
        }
        // Reached only when the loop ends on its own; after StopCoroutine, the callers clear or
        // replace the handle instead.
        _rankingTimerCo = null;
    }

    /// <summary>
    /// Redraws everything that depends on the shared ranking state, then hands the scroll list to
    /// either the "rutbe" panel or the leaderboard.
    /// </summary>
    void RefreshRankingModal()
    {
        if (_rankingOverlay == null) return;

        // Button i is matched to RankingTabIds[i], following the order in which BuildRankingModal
        // adds them; bounding by both counts prevents indexing out of range.
        for (int i = 0; i < _rankingTabButtons.Count && i < SeaMenuParity.RankingTabIds.Length; i++)
        {
            var bt = _rankingTabButtons[i];
            var img = bt.GetComponent<Image>();
            if (img != null) img.color = SeaMenuParity.RankingTabIds[i] == _rankingActiveTab
                ? new Color(0.42f, 0.12f, 0.06f, 0.85f) : new Color(0, 0, 0, 0.3f);
        }

        if (_rankingFormulaText) _rankingFormulaText.text = SeaI18n.T("ranking_label_formula") + ": " + SeaMenuParity.RankingFormula(_rankingActiveTab)
            + " | " + SeaMenuParity.RankingStrategicHint(_rankingActiveTab);
        if (_rankingInsightText) _rankingInsightText.text = SeaMenuParity.RankingInsight(_rankingActiveTab);
        if (_rankingColumnHeader) _rankingColumnHeader.text = SeaMenuParity.RankingScoreColumn(_rankingActiveTab);

        if (_rankingSummary != null)
        {
            string myName = GetStr(_rankingSummary, "name");
            int myRank = GetInt(_rankingSummary, "rank");
            int myScore = GetInt(_rankingSummary, "score");
            int myLevel = GetInt(_rankingSummary, "level");
            int myXp = GetInt(_rankingSummary, "xp");
            int myEp = GetInt(_rankingSummary, "ep");
            int myBp = GetInt(_rankingSummary, "bp");
            string leagueTitle = SeaMenuParity.RankingLeagueTitle(myRank);
            // N0 adds digit grouping that depends on the culture, for example 12345 as "12,345".
            if (_rankingPlayerSummary) _rankingPlayerSummary.text = $"#{myRank}  {myName}  Lv{myLevel}  {leagueTitle}  {SeaMenuParity.RankingScoreColumn(_rankingActiveTab)}:{myScore:N0}  TP:{myXp:N0} EP:{myEp:N0} SP:{myBp:N0}";
        }
        else if (_rankingPlayerSummary) _rankingPlayerSummary.text = "";

        // Every row is rebuilt from state, so old footer rows never linger.
        foreach (Transform c in _rankingContent) Destroy(c.gameObject);

        if (_rankingActiveTab == "rutbe")
        {
            RefreshRankingRutbePanel();
            return;
        }

        RefreshRankingLeaderboard();
    }

    /// <summary>
    /// Draws the "rutbe" tab from the summary's rutbe fields rather than from list entries. A
    /// missing summary or a tier of zero or below shows a loading row. Tiers run from 1 to 19 here,
    /// and the neighbour lines are left out at either end.
    /// </summary>
    void RefreshRankingRutbePanel()
    {
        if (_rankingSummary == null)
        {
            MakeListRow(_rankingContent, SeaI18n.T("ranking_rutbe_loading"), "", 40f);
            return;
        }

        int tier = GetInt(_rankingSummary, "rutbeTier");
        if (tier <= 0) { MakeListRow(_rankingContent, SeaI18n.T("ranking_rutbe_loading"), "", 40f); return; }

        int score = GetInt(_rankingSummary, "rutbeScore");
        int prev = GetInt(_rankingSummary, "rutbePrevThreshold");
        int next = GetInt(_rankingSummary, "rutbeNextThreshold");
        int xp = GetInt(_rankingSummary, "xp");
        int ep = GetInt(_rankingSummary, "ep");
        int bp = GetInt(_rankingSummary, "bp");
        // Level is raised to at least 1 before it reaches the formula text.
        int level = Math.Max(1, GetInt(_rankingSummary, "level"));
        int shipRank = GetInt(_rankingSummary, "rutbePirateRank");
        int totalPlayers = GetInt(_rankingSummary, "rutbeTotalPlayers");

        string rankName = SeaMenuParity.ShipRankLabel(tier);
        // Example: tier 5 shows the labels for tiers 4 and 6. Tier 1 uses the at-bottom text on
        // the left, and tier 19 the at-top text on the right.
        string prevName = tier > 1 ? SeaMenuParity.ShipRankLabel(tier - 1) : SeaI18n.T("ranking_rutbe_at_bottom");
        string nextName = tier < 19 ? SeaMenuParity.ShipRankLabel(tier + 1) : SeaI18n.T("ranking_rutbe_at_top");
        bool atTop = tier >= 19;

        MakeListRow(_rankingContent, rankName, "", 30f);
        MakeListRow(_rankingContent, "◀ " + prevName, "▶ " + nextName, 26f);

        if (tier > 1)
            MakeListRow(_rankingContent, SeaI18n.T("ranking_rutbe_prev_lead"), $"{prev:N0} {SeaI18n.T("ranking_rutbe_score_label")}", 24f);

        if (!atTop)
            MakeListRow(_rankingContent, SeaI18n.T("ranking_rutbe_next_lead"), $"{next:N0} {SeaI18n.T("ranking_rutbe_score_label")}", 24f);

        if (shipRank > 0 && totalPlayers > 0)
            MakeListRow(_rankingContent, SeaI18n.T("ranking_label_your_rank"), $"#{shipRank} / {totalPlayers:N0}", 24f);

        MakeListRow(_rankingContent, SeaI18n.T("ranking_rutbe_total_pts"), $"{score:N0}", 24f);

        // The formula row is enlarged by hand. A wrapped body text fills the row with 8 px side
        // and 4 px vertical insets, and its preferred height of 88 makes the layout give it room.
        var formulaPair = MakeListRow(_rankingContent, SeaI18n.T("ranking_rutbe_formula_head"), "", 22f);
        GameObject formulaRow = formulaPair.row;
        formulaPair.name.fontSize = 10;
        var formulaBody = MkText(formulaRow.transform, "FormulaBody", 10, TextAnchor.UpperLeft, new Color(0.75f, 0.82f, 0.92f, 1f));
        formulaBody.text = SeaMenuParity.FormatRutbeFormula(xp, ep, bp, level, score);
        formulaBody.horizontalOverflow = HorizontalWrapMode.Wrap;
        RectTransform fbRt = formulaBody.rectTransform;
        fbRt.anchorMin = Vector2.zero;
        fbRt.anchorMax = Vector2.one;
        fbRt.offsetMin = new Vector2(8, 4);
        fbRt.offsetMax = new Vector2(-8, -4);
        LayoutElement fbLe = formulaRow.GetComponent<LayoutElement>();
        if (fbLe != null) fbLe.preferredHeight = 88f;

        // These closing rows always name tier 19 as the peak and say whether it has been reached.
        MakeListRow(_rankingContent, SeaI18n.T("ranking_rutbe_peak_label"), SeaMenuParity.ShipRankLabel(19), 24f);
        MakeListRow(_rankingContent, atTop ? SeaI18n.T("ranking_rutbe_peak_reached") : SeaI18n.T("ranking_rutbe_peak_target"), "", 24f);
    }

    /// <summary>
    /// Draws every tab except "rutbe": a header, one row per held entry, and a footer that shows
    /// the paging state.
    /// </summary>
    void RefreshRankingLeaderboard()
    {
        // The "guild" tab uses the fleet header for its name column.
        string nameColHeader = _rankingActiveTab == "guild" ? SeaI18n.T("ranking_header_fleet") : SeaI18n.T("ranking_header_player_name");
        MakeListRow(_rankingContent, "#  " + nameColHeader + "  Lv", SeaMenuParity.RankingScoreColumn(_rankingActiveTab), 22f);

        if (_rankingEntries.Count == 0)
        {
            // An empty list is shown as loading when there is no summary, or when its rank and
            // score are both zero as RequestRankingTab leaves them. Otherwise the empty title and
            // hint are shown.
            bool initialLoad = _rankingSummary == null || (GetInt(_rankingSummary, "rank") == 0 && GetInt(_rankingSummary, "score") == 0);
            MakeListRow(_rankingContent, initialLoad ? "…" : SeaI18n.T("ranking_empty_title"), initialLoad ? "" : SeaI18n.T("ranking_empty_hint"), 36f);
            return;
        }

        foreach (var e in _rankingEntries)
        {
            int entryRank = GetInt(e, "rank");
            string entryName = GetStr(e, "name");
            int entryLevel = GetInt(e, "level");
            int entryScore = GetInt(e, "score");
            string entryGuildTag = GetStr(e, "guildTag");
            bool self = GetBool(e, "isSelf");
            // Only "rank_pts" prefixes each name with the tier label parsed from the entry's
            // shipRankId.
            string rankPrefix = _rankingActiveTab == "rank_pts"
                ? $"[{SeaMenuParity.ShipRankLabel(SeaMenuParity.ParseRankTier(GetStr(e, "shipRankId")))}] " : "";
            string disp = $"#{entryRank}  {rankPrefix}{(entryGuildTag.Length > 0 ? "[" + entryGuildTag + "] " : "")}{entryName}";
            var rankRow = MakeListRow(_rankingContent, disp, $"Lv{entryLevel}  {entryScore:N0}");
            var nt = rankRow.name;
            var vt = rankRow.val;
            // The player's own row keeps its highlight even inside the top three. Ranks 1, 2 and 3
            // each get their own colour, and all other ranks share one.
            Color col = self ? new Color(1f, 0.9f, 0.4f, 1f)
                : entryRank == 1 ? new Color(1f, 0.84f, 0.2f, 1f)
                : entryRank == 2 ? new Color(0.82f, 0.82f, 0.88f, 1f)
                : entryRank == 3 ? new Color(0.85f, 0.55f, 0.28f, 1f)
                : new Color(0.85f, 0.82f, 0.72f, 1f);
            nt.color = col;
            vt.color = col;
        }

        // The in-flight placeholder takes priority over the has-more hint.
        if (_rankingFetchingMore)
        {
            MakeListRow(_rankingContent, "…", "", 22f);
        }
        else if (_rankingHasMore)
        {
            MakeListRow(_rankingContent, "▼", SeaI18n.T("ranking_scroll_more"), 20f);
        }
    }

    /// <summary>
    /// Runs once and builds the tab bar feeding RequestRankingTab, the fixed text areas, the scroll
    /// list wired to paging, and the countdown label.
    /// </summary>
    void BuildRankingModal()
    {
        var frame = MakeModalFrame("Ranking", 760, 600);
        _rankingOverlay = frame.overlay;

        RectTransform panel = frame.panel;
        MakeTitle(panel, SeaI18n.T("menu_ranking"), -10);

        var tabLabels = new string[SeaMenuParity.RankingTabIds.Length];
        for (int i = 0; i < SeaMenuParity.RankingTabIds.Length; i++)
            tabLabels[i] = SeaMenuParity.RankingTabLabel(SeaMenuParity.RankingTabIds[i]);
        var (_, tabButtons) = MakeTabBar(panel, -38f, 0f, tabLabels);
        _rankingTabButtons.Clear();
        for (int i = 0; i < SeaMenuParity.RankingTabIds.Length && i < tabButtons.Count; i++)
        {
            string tabId = SeaMenuParity.RankingTabIds[i];
            var bt = tabButtons[i].btn;
            _rankingTabButtons.Add(bt);
            // Each tab's own content panel stays hidden, because every tab shares the single
            // scroll list.
            tabButtons[i].content.SetActive(false);
            // tabId is declared inside the loop, so each listener captures its own id.
            bt.onClick.AddListener(() => RequestRankingTab(tabId));
        }

        _rankingPlayerSummary = MkText(panel, "PSum", 11, TextAnchor.MiddleLeft, new Color(1f, 0.88f, 0.4f, 1f));
        RectTransform psRt = _rankingPlayerSummary.rectTransform;
        psRt.anchorMin = new Vector2(0, 1);
        psRt.anchorMax = new Vector2(1, 1);
        psRt.pivot = new Vector2(0, 1);
        // The text areas stack down from the top: summary at 72 px, formula at 92 (36 high),
        // insight at 128 (28 high) and column header at 158. The scroll view starts 170 px down,
        // below them.
        psRt.anchoredPosition = new Vector2(12, -72);
        psRt.sizeDelta = new Vector2(-24, 18);

        _rankingFormulaText = MkText(panel, "Formula", 10, TextAnchor.UpperLeft, new Color(0.75f, 0.82f, 0.92f, 1f));
        RectTransform fmlRt = _rankingFormulaText.rectTransform;
        fmlRt.anchorMin = new Vector2(0, 1);
        fmlRt.anchorMax = new Vector2(1, 1);
        fmlRt.pivot = new Vector2(0, 1);
        fmlRt.anchoredPosition = new Vector2(12, -92);
        fmlRt.sizeDelta = new Vector2(-24, 36);
        _rankingFormulaText.horizontalOverflow = HorizontalWrapMode.Wrap;

        _rankingInsightText = MkText(panel, "Insight", 10, TextAnchor.UpperLeft, new Color(0.82f, 0.78f, 0.65f, 1f));
        RectTransform insRt = _rankingInsightText.rectTransform;
        insRt.anchorMin = new Vector2(0, 1);
        insRt.anchorMax = new Vector2(1, 1);
        insRt.pivot = new Vector2(0, 1);
        insRt.anchoredPosition = new Vector2(12, -128);
        insRt.sizeDelta = new Vector2(-24, 28);
        _rankingInsightText.horizontalOverflow = HorizontalWrapMode.Wrap;

        var scrollPair = MakeScrollView(panel, 10f, 10f, 720f, 360f);
        _rankingScroll = scrollPair.scroll;
        _rankingContent = scrollPair.content;
        _rankingScroll.onValueChanged.AddListener(OnRankingScrollChanged);
        RectTransform svRt = _rankingScroll.GetComponent<RectTransform>();
        svRt.anchorMin = Vector2.zero;
        svRt.anchorMax = Vector2.one;
        // The 36 px bottom margin leaves room for the timer in the bottom-right corner.
        svRt.offsetMin = new Vector2(10, 36);
        svRt.offsetMax = new Vector2(-10, -170);

        _rankingColumnHeader = MkText(panel, "ColHdr", 10, TextAnchor.MiddleRight, new Color(0.7f, 0.7f, 0.7f, 1f));
        RectTransform chRt = _rankingColumnHeader.rectTransform;
        chRt.anchorMin = new Vector2(0, 1);
        chRt.anchorMax = new Vector2(1, 1);
        chRt.pivot = new Vector2(1, 1);
        chRt.anchoredPosition = new Vector2(-12, -158);
        chRt.sizeDelta = new Vector2(-24, 16);

        _rankingTimerText = MkText(panel, "Timer", 11, TextAnchor.MiddleRight, new Color(0.7f, 0.75f, 0.85f, 1f));
        RectTransform timerRt = _rankingTimerText.rectTransform;
        timerRt.anchorMin = new Vector2(1, 0);
        timerRt.anchorMax = new Vector2(1, 0);
        timerRt.pivot = new Vector2(1, 0);
        timerRt.anchoredPosition = new Vector2(-12, 12);
        timerRt.sizeDelta = new Vector2(80, 20);

    }

    /// <summary>
    /// Rows that are already drawn keep the old cost until ShowSpyModal runs again.
    /// </summary>
    public void SetSpyConfig(Dictionary<string, object> m)
    {
        _spyLocateCostPearls = GetInt(m, "locateCostPearls");
    }

    /// <summary>
    /// Rebuilds the watch list: clicking a row asks to locate that player, and the row button
    /// removes them. A missing or non-list "entries" still opens the modal, with an empty list.
    /// </summary>
    public void ShowSpyModal(Dictionary<string, object> m)
    {
        if (_spyOverlay == null) BuildSpyModal();

        foreach (Transform c in _spyListContent) Destroy(c.gameObject);

        if (m.TryGetValue("entries", out var entriesObj) && entriesObj is IList entriesList)
        {
            foreach (var item in entriesList)
            {
                if (item is Dictionary<string, object> entry)
                {
                    int pid = GetInt(entry, "targetPlayerId");
                    string nm = GetStr(entry, "name");
                    string gt = GetStr(entry, "guildTag");
                    string display = gt.Length > 0 ? $"[{gt}] {nm}" : nm;
                    var spyRow = MakeListRow(_spyListContent, display, $"Bul({_spyLocateCostPearls}İ)");
                    GameObject row = spyRow.row;
                    // The id is copied into a local so each lambda keeps its own row's value.
                    int captPid = pid;
                    AddClickToRow(row, () => { OnSpyLocate?.Invoke(captPid); SeaAudioManager.Instance?.PlayClick(); });
                    // The row's button takes the player off the watch list.
                    MakeRowButton(spyRow, "Çıkar", () => OnSpyListToggle?.Invoke(captPid, false));
                }
            }
        }
        PushModal(_spyOverlay);
        // The minimap filter is applied again with its current mode after the overlay changes.
        SetMinimapFilterActive(_miniFilterActiveMode);
    }

    /// <summary>
    /// When the modal is open this closes it; otherwise it only raises OnMinimapSpyRequest, and the
    /// opening itself happens in ShowSpyModal.
    /// </summary>
    public void ToggleSpyModal()
    {
        if (IsSpyModalOpen)
        {
            if (_spyOverlay != null) { _spyOverlay.SetActive(false); _modalStack.Remove(_spyOverlay); }
            SetMinimapFilterActive(_miniFilterActiveMode);
            return;
        }

        OnMinimapSpyRequest?.Invoke();
    }

    /// <summary>
    /// A click on a result adds that player with OnSpyListToggle(id, true), the counterpart of the
    /// remove button in ShowSpyModal.
    /// </summary>
    public void SetSpySearchResults(Dictionary<string, object> m)
    {
        // Results that arrive before the search list exists are ignored.
        if (_spySearchContent == null) return;
        foreach (Transform c in _spySearchContent) Destroy(c.gameObject);

        if (m.TryGetValue("results", out var resultsObj) && resultsObj is IList resultsList)
        {
            foreach (var item in resultsList)
            {
                if (item is Dictionary<string, object> entry)
                {
                    int pid = GetInt(entry, "playerId");
                    string nm = GetStr(entry, "name");
                    string gt = GetStr(entry, "guildTag");
                    string display = gt.Length > 0 ? $"[{gt}] {nm}" : nm;
                    var searchRow = MakeListRow(_spySearchContent, display, "Takibe Al");
                    GameObject row = searchRow.row;
                    int captPid = pid;
                    AddClickToRow(row, () => { OnSpyListToggle?.Invoke(captPid, true); SeaAudioManager.Instance?.PlayClick(); });
                }
            }
        }
    }
    }
}
