/*
 * Builds and drives the elite ship modal, whose tabs cover ship info with renaming, ship options,
 * the fleet and depot lists, captain skills and inventory. The builder stores widget references in
 * fields, and the refresh methods later fill them from `_cachedEliteShip`. Clicking a rank, badge
 * or skin row sets a pending id and redraws the options list. The apply button combines those
 * pending ids with the cached ship into a dictionary raised through `OnEliteShipChange`. The file
 * also holds null-tolerant dictionary readers and the opener for the settings modal.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LordeZa.Net
{
    public partial class SeaHud : MonoBehaviour
    {
        /// <summary>
        /// Widgets are created once and kept in fields; the refresh methods below return early or
        /// skip work while those fields are still null, so this must run before any data is shown.
        /// </summary>
        void BuildEliteShipPanel()
        {
            // The overlay is kept in `_eliteShipOverlay` so the close button can hide it and
            // remove it from `_modalStack`.
            var (ov, panel) = MakeModalFrame("EliteShip", 720f, 560f);
            _eliteShipOverlay = ov;

            MakeTitle(panel, SeaI18n.T("menu_ship"), -10f);

            // There is one label per tab id, in the same order, so `tabPanels[i]` lines up with
            // `EliteTabIds[i]`; the code below indexes panels 0 to 4, so the id list needs at
            // least five entries.
            var tabLabels = new string[SeaMenuParity.EliteTabIds.Length];
            for (int i = 0; i < SeaMenuParity.EliteTabIds.Length; i++)
            {
                tabLabels[i] = SeaMenuParity.EliteTabLabel(SeaMenuParity.EliteTabIds[i]);
            }

            var (_, tabPanels) = MakeTabBar(panel, -38, 0f, tabLabels);

            // Tab 1: Ship Info + Rename
            var shipTab = tabPanels[0].Item2.transform;

            // Account Info
            var accGo = new GameObject("AccountText");
            // Passing false keeps the child's local RectTransform values, so the anchors set below
            // are taken relative to the tab panel.
            accGo.transform.SetParent(shipTab.transform, false);
            _eliteAccountText = accGo.AddComponent<Text>();
            _eliteAccountText.font = _font;
            _eliteAccountText.fontSize = 13;
            _eliteAccountText.color = new Color(0.94f, 0.92f, 0.82f, 1f);
            _eliteAccountText.horizontalOverflow = HorizontalWrapMode.Wrap;
            var accRt = accGo.GetComponent<RectTransform>() ?? accGo.AddComponent<RectTransform>();
            // The account text fills the tab from 22% of its height to the top, which leaves the
            // bottom 20% for the rename row and a 2% gap.
            accRt.anchorMin = new Vector2(0f, 0.22f); accRt.anchorMax = Vector2.one;
            accRt.offsetMin = new Vector2(16f, 0f); accRt.offsetMax = new Vector2(-16f, -10f);

            // Rename Section (min 4, max 25)
            var renameRow = new GameObject("RenameRow"); renameRow.transform.SetParent(shipTab.transform, false);
            // The rename row spans the bottom 20% of the tab and is split horizontally: the input
            // takes 0–62%, the button 63–88% and the error label 88–100%.
            var renameBg = renameRow.AddComponent<Image>(); renameBg.color = new Color(0.08f, 0.06f, 0.04f, 0.7f);
            var renameRowRt = renameRow.GetComponent<RectTransform>();
            renameRowRt.anchorMin = Vector2.zero; renameRowRt.anchorMax = new Vector2(1f, 0.2f);
            renameRowRt.offsetMin = new Vector2(10f, 6f); renameRowRt.offsetMax = new Vector2(-10f, 0f);

            // Input + placeholder child
            var inputBg = new GameObject("InputBg"); inputBg.transform.SetParent(renameRow.transform, false);
            inputBg.AddComponent<Image>().color = new Color(0.15f, 0.12f, 0.08f, 1f);
            var inputBgRt = inputBg.GetComponent<RectTransform>();
            inputBgRt.anchorMin = Vector2.zero; inputBgRt.anchorMax = new Vector2(0.62f, 1f);
            inputBgRt.offsetMin = new Vector2(8f, 5f); inputBgRt.offsetMax = new Vector2(0f, -5f);

            var placeholderGo = new GameObject("Placeholder"); placeholderGo.transform.SetParent(inputBg.transform, false);
            var placeholderTxt = placeholderGo.AddComponent<Text>(); placeholderTxt.font = _font; placeholderTxt.fontSize = 12; placeholderTxt.fontStyle = FontStyle.Italic;
            placeholderTxt.color = new Color(0.55f, 0.5f, 0.4f, 1f);
            placeholderTxt.text = SeaI18n.T("rename_ship_placeholder");
            placeholderTxt.alignment = TextAnchor.MiddleLeft;
            var phRt = placeholderGo.GetComponent<RectTransform>() ?? placeholderGo.AddComponent<RectTransform>();
            phRt.anchorMin = Vector2.zero; phRt.anchorMax = Vector2.one; phRt.offsetMin = new Vector2(6f, 0f); phRt.offsetMax = new Vector2(-4f, 0f);

            // The text child is added after the placeholder, so it is the later sibling and draws
            // above it.
            var inputGo = new GameObject("Text"); inputGo.transform.SetParent(inputBg.transform, false);
            var inputTxt = inputGo.AddComponent<Text>(); inputTxt.font = _font; inputTxt.fontSize = 12; inputTxt.color = new Color(0.95f, 0.9f, 0.75f, 1f);
            inputTxt.alignment = TextAnchor.MiddleLeft;
            var inputRt = inputGo.GetComponent<RectTransform>() ?? inputGo.AddComponent<RectTransform>();
            inputRt.anchorMin = Vector2.zero; inputRt.anchorMax = Vector2.one; inputRt.offsetMin = new Vector2(6f, 0f); inputRt.offsetMax = new Vector2(-4f, 0f);

            // The InputField is added only after both text children exist, so it can be wired to
            // them straight away.
            _shipRenameInput = inputBg.AddComponent<InputField>();
            _shipRenameInput.textComponent = inputTxt;
            _shipRenameInput.placeholder = placeholderTxt;
            // The limit of 25 matches the upper bound that the rename click handler checks.
            _shipRenameInput.characterLimit = 25;
            _shipRenameInput.lineType = InputField.LineType.SingleLine;

            var renameBtn = MakeBtn(renameRow.transform, SeaI18n.T("rename_ship_btn"), new Color(0.18f, 0.28f, 0.2f, 1f), 0, 0, 0, 0);
            var renameBtnRt = renameBtn.GetComponent<RectTransform>();
            renameBtnRt.anchorMin = new Vector2(0.63f, 0.1f); renameBtnRt.anchorMax = new Vector2(0.88f, 0.9f);
            renameBtnRt.offsetMin = renameBtnRt.offsetMax = Vector2.zero;
            // The handler reads `_shipRenameErrorText` when clicked, not when the lambda is
            // created, so it sees the label assigned further down. Input is trimmed first; for
            // example, "  abc " becomes "abc", whose length 3 fails the minimum of 4.
            renameBtn.onClick.AddListener(() => {
                string newName = _shipRenameInput != null ? _shipRenameInput.text.Trim() : "";
                // Each failing check writes its own localized message and returns, so
                // `OnShipRenameRequest` is raised only for names of 4 to 25 characters after
                // trimming.
                if (newName.Length == 0)
                {
                    if (_shipRenameErrorText != null) _shipRenameErrorText.text = SeaI18n.T("nick_error_empty");
                    return;
                }
                if (newName.Length < 4)
                {
                    if (_shipRenameErrorText != null) _shipRenameErrorText.text = SeaI18n.T("nick_error_too_short").Replace("{min}", "4");
                    return;
                }
                if (newName.Length > 25)
                {
                    if (_shipRenameErrorText != null) _shipRenameErrorText.text = SeaI18n.T("nick_error_too_long").Replace("{max}", "25");
                    return;
                }
                // A previous error message is cleared before the request is raised, so a stale
                // message never sits next to a valid name.
                if (_shipRenameErrorText != null) _shipRenameErrorText.text = "";
                OnShipRenameRequest?.Invoke(newName);
                SeaAudioManager.Instance?.PlayMenuOpen();
            });

            var renameErrGo = new GameObject("RenameErr"); renameErrGo.transform.SetParent(renameRow.transform, false);
            _shipRenameErrorText = renameErrGo.AddComponent<Text>(); _shipRenameErrorText.font = _font; _shipRenameErrorText.fontSize = 11;
            _shipRenameErrorText.color = new Color(1f, 0.35f, 0.25f, 1f); _shipRenameErrorText.alignment = TextAnchor.MiddleLeft;
            _shipRenameErrorText.text = "";
            var errRt = renameErrGo.GetComponent<RectTransform>() ?? renameErrGo.AddComponent<RectTransform>();
            errRt.anchorMin = new Vector2(0.88f, 0.05f); errRt.anchorMax = Vector2.one; errRt.offsetMin = new Vector2(6f, 0f); errRt.offsetMax = new Vector2(-6f, 0f);

            // Tab 2: Gemide Seçenekleri (Ship Options)
            var shipOptTab = tabPanels[1].Item2.transform;
            // The stored content transform is what `RefreshEliteShipOptions` clears and refills.
            // The anchors set next stretch the scroll view to the tab with 8px margins, which
            // replaces the fixed size passed to `MakeScrollView`.
            var (shipOptScroll, shipOptContent) = MakeScrollView(shipOptTab, 8f, 8f, 680, 420);
            _eliteShipOptionsContent = shipOptContent;
            var shipOptScrollRt = shipOptScroll.GetComponent<RectTransform>();
            shipOptScrollRt.anchorMin = Vector2.zero; shipOptScrollRt.anchorMax = Vector2.one;
            shipOptScrollRt.offsetMin = new Vector2(8f, 8f); shipOptScrollRt.offsetMax = new Vector2(-8f, -8f);

            // Tab 3: Fleet (Gemiler / Ambar)
            var depotTab = tabPanels[2].Item2.transform;
            // The fleet tab is split into two half-width columns; the -4 and +4 inner offsets
            // leave an 8px gap between them.
            var shipCol = new GameObject("ShipCol"); shipCol.transform.SetParent(depotTab, false);
            shipCol.AddComponent<Image>().color = new Color(0.1f, 0.08f, 0.05f, 0.5f);
            var shipColRt = shipCol.GetComponent<RectTransform>();
            shipColRt.anchorMin = Vector2.zero; shipColRt.anchorMax = new Vector2(0.5f, 1f);
            shipColRt.offsetMin = new Vector2(8f, 8f); shipColRt.offsetMax = new Vector2(-4f, -8f);

            var depotCol = new GameObject("DepotCol"); depotCol.transform.SetParent(depotTab, false);
            depotCol.AddComponent<Image>().color = new Color(0.1f, 0.08f, 0.05f, 0.5f);
            var depotColRt = depotCol.GetComponent<RectTransform>();
            depotColRt.anchorMin = new Vector2(0.5f, 0f); depotColRt.anchorMax = Vector2.one;
            depotColRt.offsetMin = new Vector2(4f, 8f); depotColRt.offsetMax = new Vector2(-8f, -8f);

            // Both column headers are pinned to the top of their column, 4px down and 22px tall.
            var shipHeaderTxt = MkText(shipCol.transform, "ShipH", 14, TextAnchor.UpperCenter, new Color(0.9f, 0.82f, 0.5f, 1f)); shipHeaderTxt.text = "Gemideki";
            var shipHeaderRt = shipHeaderTxt.GetComponent<RectTransform>();
            shipHeaderRt.anchorMin = new Vector2(0f, 1f); shipHeaderRt.anchorMax = new Vector2(1f, 1f);
            shipHeaderRt.pivot = new Vector2(0.5f, 1f); shipHeaderRt.anchoredPosition = new Vector2(0, -4); shipHeaderRt.sizeDelta = new Vector2(0, 22);

            var depotHeaderTxt = MkText(depotCol.transform, "DepH", 14, TextAnchor.UpperCenter, new Color(0.9f, 0.82f, 0.5f, 1f)); depotHeaderTxt.text = "Ambarda";
            var depotHeaderRt = depotHeaderTxt.GetComponent<RectTransform>();
            depotHeaderRt.anchorMin = new Vector2(0f, 1f); depotHeaderRt.anchorMax = new Vector2(1f, 1f);
            depotHeaderRt.pivot = new Vector2(0.5f, 1f); depotHeaderRt.anchoredPosition = new Vector2(0, -4); depotHeaderRt.sizeDelta = new Vector2(0, 22);

            var (shipScroll, shipContent) = MakeScrollView(shipCol.transform, 4f, 4f, 300, 400);
            _eliteDepotShipContent = shipContent;
            var shipScrollRt = shipScroll.GetComponent<RectTransform>();
            shipScrollRt.anchorMin = Vector2.zero; shipScrollRt.anchorMax = Vector2.one;
            // The -28 top offset keeps the list below the header, which ends 26px from the top (4
            // + 22).
            shipScrollRt.offsetMin = new Vector2(4f, 4f); shipScrollRt.offsetMax = new Vector2(-4f, -28f);

            var (depotScroll, depotScrollContent) = MakeScrollView(depotCol.transform, 4f, 4f, 300, 400);
            _eliteDepotDepotContent = depotScrollContent;
            var depotScrollRt = depotScroll.GetComponent<RectTransform>();
            depotScrollRt.anchorMin = Vector2.zero; depotScrollRt.anchorMax = Vector2.one;
            depotScrollRt.offsetMin = new Vector2(4f, 4f); depotScrollRt.offsetMax = new Vector2(-4f, -28f);

            // Selecting the fleet tab raises `OnDepotRequest`; the two column contents are kept in
            // `_eliteDepotShipContent` and `_eliteDepotDepotContent` for that data.
            tabPanels[2].Item1.onClick.AddListener(() => {
                OnDepotRequest?.Invoke();
            });

            // Tab 4: Captain Skills
            var skillTab = tabPanels[3].Item2.transform;
            // The crystal balance line is pinned to the top of the skill tab. With stretched
            // horizontal anchors, a sizeDelta x of -24 makes it 24px narrower than the tab.
            _eliteCaptainCrystalText = MkText(skillTab, "CrystalBal", 14, TextAnchor.MiddleCenter, new Color(0.6f, 0.85f, 1f, 1f));
            var crystalRt = _eliteCaptainCrystalText.rectTransform;
            crystalRt.anchorMin = new Vector2(0f, 1f); crystalRt.anchorMax = new Vector2(1f, 1f);
            crystalRt.pivot = new Vector2(0.5f, 1f); crystalRt.anchoredPosition = new Vector2(0, -8);
            crystalRt.sizeDelta = new Vector2(-24f, 22f);

            var (skillScroll, skillContent) = MakeScrollView(skillTab, 8f, 8f, 680, 400);
            _eliteCaptainSkillContent = skillContent;
            var skillScrollRt = skillScroll.GetComponent<RectTransform>();
            skillScrollRt.anchorMin = Vector2.zero; skillScrollRt.anchorMax = Vector2.one;
            // The -36 top offset clears the crystal line, which ends 30px down (8 + 22), with 6px
            // to spare.
            skillScrollRt.offsetMin = new Vector2(8f, 8f); skillScrollRt.offsetMax = new Vector2(-8f, -36f);

            tabPanels[3].Item1.onClick.AddListener(() => {
                OnCaptainSkillRequest?.Invoke();
            });

            // Tab 5: Inventory
            var invTab = tabPanels[4].Item2.transform;
            var invGo = new GameObject("InventoryText"); invGo.transform.SetParent(invTab, false);
            _eliteInventoryText = invGo.AddComponent<Text>(); _eliteInventoryText.font = _font; _eliteInventoryText.fontSize = 13;
            _eliteInventoryText.color = new Color(0.75f, 0.72f, 0.65f, 1f); _eliteInventoryText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _eliteInventoryText.alignment = TextAnchor.UpperCenter;
            var invRt = invGo.GetComponent<RectTransform>() ?? invGo.AddComponent<RectTransform>();
            invRt.anchorMin = Vector2.zero; invRt.anchorMax = Vector2.one;
            invRt.offsetMin = new Vector2(16f, 10f); invRt.offsetMax = new Vector2(-16f, -10f);
            // The inventory tab starts with the localized empty message until its text is
            // replaced.
            _eliteInventoryText.text = SeaI18n.T("elite_inventory_empty");

            // Action Buttons
            var logbookBtn = MakeBtn(panel, "Seyir Defteri", new Color(0.14f, 0.2f, 0.32f, 1f), 0, 16, 120, 32);
            var logbookRt = logbookBtn.GetComponent<RectTransform>();
            logbookRt.anchorMin = new Vector2(0.5f, 0f); logbookRt.anchorMax = new Vector2(0.5f, 0f);
            logbookRt.pivot = new Vector2(0.5f, 0f); logbookRt.anchoredPosition = new Vector2(-130, 16);
            logbookBtn.onClick.AddListener(() => { OnLogbookRequest?.Invoke(); SeaAudioManager.Instance?.PlayMenuOpen(); });

            var applyBtn = MakeBtn(panel, SeaI18n.T("elite_ship_apply_btn"), new Color(0.18f, 0.35f, 0.22f, 1f), 0, 16, 100, 32);
            var applyRt = applyBtn.GetComponent<RectTransform>();
            applyRt.anchorMin = new Vector2(0.5f, 0f); applyRt.anchorMax = new Vector2(0.5f, 0f);
            applyRt.pivot = new Vector2(0.5f, 0f); applyRt.anchoredPosition = new Vector2(0, 16);
            applyBtn.onClick.AddListener(ApplyEliteShipChanges);

            var closeBtn = MakeBtn(panel, "Kapat", new Color(0.22f, 0.16f, 0.08f, 1f), 0, 16, 100, 32);
            var eliteCloseRt = closeBtn.GetComponent<RectTransform>();
            eliteCloseRt.anchorMin = new Vector2(0.5f, 0f); eliteCloseRt.anchorMax = new Vector2(0.5f, 0f);
            eliteCloseRt.pivot = new Vector2(0.5f, 0f); eliteCloseRt.anchoredPosition = new Vector2(130, 16);
            // Closing hides the overlay and removes it from `_modalStack` by reference, so the
            // stack no longer lists this panel.
            closeBtn.onClick.AddListener(() => { _eliteShipOverlay.SetActive(false); _modalStack.Remove(_eliteShipOverlay); SeaAudioManager.Instance?.PlayMenuClose(); });
        }

        /// <summary>
        /// Builds the change payload from the pending selections, each falling back to the cached
        /// ship's values. `skinId` and `selectedShipTemplateId` are always present. `rankId` and
        /// `badgeId` appear only when a pending or cached value is non-empty.
        /// </summary>
        void ApplyEliteShipChanges()
        {
            // Without a cached ship there is nothing to base a payload on, so the click does
            // nothing.
            if (_cachedEliteShip == null) return;
            var s = _cachedEliteShip;
            // The fallback order is pending id, then the cached skin, then "elite_1". For example,
            // with no pending skin and a null or empty `eliteShipSkin`, the payload carries
            // "elite_1".
            string skin = !string.IsNullOrEmpty(_pendingSkinId) ? _pendingSkinId : (s.eliteShipSkin?.Length > 0 ? s.eliteShipSkin : "elite_1");
            var payload = new Dictionary<string, object> {
                { "skinId", skin },
                { "selectedShipTemplateId", (int)s.activeShipTemplateId }
            };
            // The pending rank wins over the cached one. If both are null or empty, the key is
            // left out entirely rather than sent empty; the same rule applies to the badge below.
            if (!string.IsNullOrEmpty(_pendingRankId)) payload["rankId"] = _pendingRankId;
            else if (s.selectedRank?.Length > 0) payload["rankId"] = s.selectedRank;
            if (!string.IsNullOrEmpty(_pendingBadgeId)) payload["badgeId"] = _pendingBadgeId;
            else if (s.selectedBadge?.Length > 0) payload["badgeId"] = s.selectedBadge;
            OnEliteShipChange?.Invoke(payload);
            SeaAudioManager.Instance?.PlayMenuOpen();
        }

        /// <summary>
        /// Rebuilds the whole options list from `_cachedEliteShip` and the pending ids. Every
        /// selectable row's click handler sets a pending id and calls this method again, so the
        /// checkmarks and highlight follow the latest pick.
        /// </summary>
        void RefreshEliteShipOptions()
        {
            if (_eliteShipOptionsContent == null || _cachedEliteShip == null) return;
            // Unity's `Destroy` is deferred to the end of the frame, so iterating the children
            // while destroying them does not disturb the loop.
            foreach (Transform ch in _eliteShipOptionsContent) Object.Destroy(ch.gameObject);
            var s = _cachedEliteShip;
            string classText = s.isEliteClassShip ? "Elite Class" : "Normal";
            MakeListRow(_eliteShipOptionsContent, $"{s.name}  Lv{s.level}  {classText}", $"EP:{s.elitePoints:N0}  BP:{s.battlePoints:N0}", 28f);
            // The effective selection is the pending id when it is non-empty, otherwise the cached
            // value, otherwise "". This is what the checkmarks compare against.
            string effRank = string.IsNullOrEmpty(_pendingRankId) ? (s.selectedRank ?? "") : _pendingRankId;
            string effBadge = string.IsNullOrEmpty(_pendingBadgeId) ? (s.selectedBadge ?? "") : _pendingBadgeId;
            string effSkin = string.IsNullOrEmpty(_pendingSkinId) ? (s.eliteShipSkin ?? "") : _pendingSkinId;

            string rankTitle = SeaI18n.T("elite_ship_rank_title");
            // The rank summary shows a label only when `ParseRankTier` gives a positive tier; any
            // other result shows "-".
            string rankDisplay = SeaMenuParity.ParseRankTier(effRank) > 0 ? SeaMenuParity.ShipRankLabel(SeaMenuParity.ParseRankTier(effRank)) : "-";
            MakeListRow(_eliteShipOptionsContent, rankTitle, rankDisplay, 22f);
            // Ranks 1 to 19 map to the ids "rank_1" to "rank_19". The row whose id equals the
            // effective rank gets a check and a gold colour on both texts.
            for (int r = 1; r <= 19; r++)
            {
                string id = $"rank_{r}";
                string label = SeaMenuParity.ShipRankLabel(r);
                var (row, nameTxt, valTxt) = MakeListRow(_eliteShipOptionsContent, "  " + label, (effRank == id) ? "✓" : "", 24f);
                if (effRank == id) { nameTxt.color = new Color(1f, 0.9f, 0.4f, 1f); valTxt.color = nameTxt.color; }
                // `cap` holds this row's id, so each click handler assigns its own rank rather
                // than a shared loop value.
                string cap = id; AddClickToRow(row, () => { _pendingRankId = cap; RefreshEliteShipOptions(); SeaAudioManager.Instance?.PlayClick(); });
            }

            string bpTitle = SeaI18n.T("elite_ship_bp_rank_title");
            // The badge summary shows the raw badge id, unlike the rank summary, which shows a
            // label.
            MakeListRow(_eliteShipOptionsContent, bpTitle, effBadge.Length > 0 ? effBadge : "-", 22f);
            for (int b = 1; b <= 10; b++)
            {
                string id = $"badge_{b}";
                string label = $"{SeaI18n.T("elite_ship_bp_rank_title")} {b}";
                var (row, nameTxt, valTxt) = MakeListRow(_eliteShipOptionsContent, "  " + label, (effBadge == id) ? "✓" : "", 24f);
                if (effBadge == id) { nameTxt.color = new Color(1f, 0.9f, 0.4f, 1f); valTxt.color = nameTxt.color; }
                string cap = id; AddClickToRow(row, () => { _pendingBadgeId = cap; RefreshEliteShipOptions(); SeaAudioManager.Instance?.PlayClick(); });
            }

            string skinTitle = SeaI18n.T("elite_ship_selection_title");
            MakeListRow(_eliteShipOptionsContent, skinTitle, effSkin.Length > 0 ? effSkin : "-", 22f);
            int eliteLevel = s.eliteLevel;
            // Elite level is clamped to 1..10 to get the number of unlocked skins. For example,
            // level 0 unlocks only "elite_1", level 4 unlocks "elite_1" to "elite_4", and level 15
            // unlocks all ten.
            int unlocked = System.Math.Min(10, System.Math.Max(1, eliteLevel));
            for (int i = 1; i <= 10; i++)
            {
                string id = $"elite_{i}";
                bool isUnlocked = i <= unlocked;
                string label = isUnlocked ? $"Elite {i}" : $"{SeaI18n.T("elite_skin_locked")} · Elite {i}";
                var (row, nameTxt, valTxt) = MakeListRow(_eliteShipOptionsContent, "  " + label, (effSkin == id) ? "✓" : "", 26f);
                // Locked rows are greyed and get no click handler, so they cannot become the
                // pending skin. The grey takes precedence over the gold highlight even when the
                // effective skin matches a locked id.
                if (!isUnlocked) { nameTxt.color = new Color(0.5f, 0.48f, 0.42f, 1f); valTxt.color = nameTxt.color; }
                else if (effSkin == id) { nameTxt.color = new Color(1f, 0.9f, 0.4f, 1f); valTxt.color = nameTxt.color; }
                if (isUnlocked) { string cap = id; AddClickToRow(row, () => { _pendingSkinId = cap; RefreshEliteShipOptions(); SeaAudioManager.Instance?.PlayClick(); }); }
            }

            // The equipment summary row is added only when the cached ship has equipment data.
            if (s.equipment != null)
            {
                var eq = s.equipment;
                MakeListRow(_eliteShipOptionsContent, SeaI18n.T("elite_ship_speed_label"), $"Top:{eq.cannonCount}  Menzil:{eq.range}  Zıpkın:{eq.harpoonDamage}", 24f);
            }
        }

        /// <summary>Refresh elite ship panel data from cached ShipState.</summary>
        void RefreshEliteShipData()
        {
            // Fills the account text from the cached ship and seeds the pending ids before
            // rebuilding the options list. The options list depends on those pending values.
            if (_cachedEliteShip == null) return;
            var s = _cachedEliteShip;
            string classText = s.isEliteClassShip ? "Elite Class" : "Normal";

            if (_eliteAccountText != null)
                _eliteAccountText.text = $"Gemi: {s.name}\nSeviye: {s.level}\nSınıf: {classText}\nKomutan: Lv{s.commanderLevel}\nEXP: {(long)s.exp:N0}\nAmbar Mürettebat: {s.boardingCrewCount}\nTeçhizat: {(s.hasBoardingEquipment ? SeaI18n.T("yes") : SeaI18n.T("no"))}";

            // Each pending id is seeded only while it is null. After the user picks a row, later
            // data refreshes keep that pick instead of resetting it to the cached value.
            if (_pendingSkinId == null) _pendingSkinId = s.eliteShipSkin;
            if (_pendingRankId == null) _pendingRankId = s.selectedRank;
            if (_pendingBadgeId == null) _pendingBadgeId = s.selectedBadge;
            RefreshEliteShipOptions();
            // The ship name is written into the rename box only when the box is empty, so text the
            // user is typing is not overwritten by a refresh.
            if (_shipRenameInput != null && string.IsNullOrEmpty(_shipRenameInput.text))
                _shipRenameInput.text = s.name ?? "";
        }

        /// <summary>
        /// Returns "" for a null map, a missing key or a null value; anything else goes through
        /// `ToString()`.
        /// </summary>
        internal static string GetStr(Dictionary<string, object> m, string key) {
            if (m != null && m.TryGetValue(key, out var v) && v != null) return v.ToString();
            return "";
        }

        /// <summary>
        /// Returns 0 for a null map, a missing key, a null value or any value `Convert.ToInt32`
        /// rejects. For example, "abc" or a long beyond the int range is caught and gives 0, while
        /// the double 3.7 is rounded to 4.
        /// </summary>
        internal static int GetInt(Dictionary<string, object> m, string key) {
            if (m != null && m.TryGetValue(key, out var v) && v != null) {
                try { return System.Convert.ToInt32(v); } catch { }
            }
            return 0;
        }

        /// <summary>
        /// A boxed bool is returned as is. Any other non-null value is true only if its string form
        /// is exactly "True" or "1", so the lowercase string "true" gives false, while an integer 1
        /// gives true.
        /// </summary>
        internal static bool GetBool(Dictionary<string, object> m, string key) {
            if (m != null && m.TryGetValue(key, out var v)) {
                if (v is bool b0) return b0;
                if (v != null) return v.ToString() == "True" || v.ToString() == "1";
            }
            return false;
        }

        /// <summary>
        /// The settings modal is built lazily on first open. On every open, key bindings and
        /// graphics settings are reloaded before the controls and keybind labels are synced from
        /// them, and only then is the overlay pushed onto the modal stack.
        /// </summary>
        public void ShowSettingsModal()
        {
            if (_settingsOverlay == null)
                BuildSettingsModal();
            _settingsBindings = SeaKeyBindings.Load();
            _settingsGfx = SeaGraphicsSettings.Read();
            SyncSettingsControls();
            RefreshSettingsKeybindLabels();
            PushModal(_settingsOverlay);
        }
    }
}
