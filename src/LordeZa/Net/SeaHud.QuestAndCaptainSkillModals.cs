/*
 * Builds and fills three modal views of the sea HUD: a standalone captain-skill modal, a quest
 * modal and the elite ship panel. Each overlay is built at most once and kept in a field; later
 * calls only clear and refill its content container from dictionary payloads, then pass the
 * overlay to PushModal. Captain-skill rows are drawn by SeaCaptainSkillsPanel.Render, fed either
 * the live payload or the cached _lastCaptainPayload. Clicks on quest rows raise the OnQuestStart,
 * OnQuestClaim, OnQuestCancel and OnQuestPin events with the quest id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Colyseus;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace LordeZa.Net
{
    public partial class SeaHud : MonoBehaviour
    {
        // —— CaptainSkillModal refresh ——

        private void RefreshCaptainSkillModal(Dictionary<string, object> m)
        {
            // Payloads that arrive before BuildCaptainSkillModal has created the content container
            // are dropped, so nothing is rendered into a missing parent.
            if (_captainSkillContent == null) return;
            // The crystal balance sits in a nested "playerState" dictionary; a null payload, a
            // missing key or a value of another type all give a crystal count of 0.
            var ps = m != null && m.TryGetValue("playerState", out var psObj) ? psObj as Dictionary<string, object> : null;
            int crystals = ps != null ? GetInt(ps, "crystalBalance") : 0;
            if (_captainCrystalText != null)
                _captainCrystalText.text = $"💎 {crystals:N0}";
            // Render gets the whole payload m, not only playerState, along with the upgrade, reset
            // and buy-crystal callbacks.
            SeaCaptainSkillsPanel.Render(_captainSkillContent, _font, m, OnCaptainSkillUpgrade, OnCaptainSkillReset, OnBuyCrystals);
        }

        // —— CaptainSkillModal builder (standalone) ——

        private void BuildCaptainSkillModal()
        {
            var (overlay, panel) = MakeModalFrame("CaptainSkill", 700f, 520f);
            _captainSkillOverlay = overlay;
            MakeTitle(panel, SeaI18n.T("captain_skill_title"), -10f);

            // A full-width strip 24 high whose top edge sits 40 below the panel top, just under
            // the title placed at -10.
            _captainCrystalText = MkText(panel, "CrystalBal", 14, TextAnchor.MiddleCenter,
                new Color(0.6f, 0.85f, 1f, 1f));
            var cbRt = _captainCrystalText.GetComponent<RectTransform>();
            cbRt.anchorMin = new Vector2(0f, 1f); cbRt.anchorMax = new Vector2(1f, 1f);
            cbRt.pivot = new Vector2(0.5f, 1f); cbRt.anchoredPosition = new Vector2(0f, -40f);
            cbRt.sizeDelta = new Vector2(0f, 24f);

            var (scroll, content) = MakeScrollView(panel, 10f, 10f, 660f, 400f);
            _captainSkillContent = content;
            var scrollRt = scroll.GetComponent<RectTransform>();
            scrollRt.anchorMin = Vector2.zero; scrollRt.anchorMax = Vector2.one;
            // Stretching to the panel with offsets leaves 10 on each side and 52 at the bottom,
            // which clears the close button band (16 offset + 32 height = 48). The top offset of
            // 50 leaves room for the header.
            scrollRt.offsetMin = new Vector2(10f, 52f);
            scrollRt.offsetMax = new Vector2(-10f, -50f);

            // Close button is in the overall panel (bottom-anchored), outside the scroll.
            var btn = MakeBtn(panel, SeaI18n.T("close"), new Color(0.22f, 0.16f, 0.08f, 1f),
                0f, 16f, 100f, 32f);
            var btnRt = btn.GetComponent<RectTransform>();
            btnRt.anchorMin = new Vector2(0.5f, 0f); btnRt.anchorMax = new Vector2(0.5f, 0f);
            btnRt.pivot = new Vector2(0.5f, 0f); btnRt.anchoredPosition = new Vector2(0f, 16f);
            // Closing hides the overlay and also removes it from _modalStack.
            btn.onClick.AddListener(() => {
                _captainSkillOverlay.SetActive(false);
                _modalStack.Remove(_captainSkillOverlay);
                SeaAudioManager.Instance?.PlayMenuClose();
            });
        }

        // —— QuestModal ——

        public bool IsQuestPanelOpen => _questModalOverlay != null && _questModalOverlay.activeSelf;

        /// <summary>Parity with web QuestModal: pin rows, objectiveLines, reward, actions.</summary>
        public void ShowQuestPanel(Dictionary<string, object> state)
        {
            // The modal is built on first use only; later calls reuse the same overlay and
            // content.
            if (_questModalOverlay == null) BuildQuestModal();
            // Old rows are destroyed before new ones are added. Unity's Destroy takes effect at
            // the end of the frame.
            foreach (Transform c in _questModalContent) Destroy(c.gameObject);

            // The pinned id is compared with each quest id further down to put a ✓ on the matching
            // pin row.
            string pinned = state != null ? GetStr(state, "pinnedQuestId") : "";

            // At max level the modal shows one row and returns, skipping the level header and the
            // quest list.
            if (state != null && GetBool(state, "maxLevelReached"))
            {
                MakeListRow(_questModalContent, SeaI18n.T("quest_max_level"), "", 36f);
                PushModal(_questModalOverlay);
                return;
            }

            if (state != null)
            {
                int qLvl = GetInt(state, "questLevel");
                int pLvl = GetInt(state, "playerLevel");
                int exp = GetInt(state, "playerExp");
                int expNext = GetInt(state, "expForNextLevel");
                // Placeholders are filled by string replacement. For example, exp 1500 and expNext
                // 2000 give "1,500" and "2,000" under an invariant-style N0 format, and expNext of
                // 0 or less shows "?".
                string levelHeader = SeaI18n.T("quest_level_header").Replace("{level}", qLvl.ToString());
                string expHeader = SeaI18n.T("quest_exp_header").Replace("{cur}", exp.ToString("N0"))
                    .Replace("{next}", expNext > 0 ? expNext.ToString("N0") : "?");
                MakeListRow(_questModalContent, levelHeader, $"Lv{pLvl}  {expHeader}", 28f);
            }

            // A null state, a missing "quests" key, a value that is not a list, or an empty list
            // all fall through to the single "no_active_quests" row.
            if (state != null && state.TryGetValue("quests", out var qObj) && qObj is IList quests && quests.Count > 0)
            {
                foreach (var q in quests)
                {
                    // Entries that are not dictionaries are skipped without a row.
                    if (q is not Dictionary<string, object> map) continue;
                    string qid = GetStr(map, "id");
                    string status = GetStr(map, "status");
                    string title = GetStr(map, "title");
                    // Quests with no title show their id instead.
                    if (title.Length == 0) title = qid;
                    string desc = GetStr(map, "description");
                    string statusLabel = SeaMenuParity.QuestStatusLabel(status);
                    var (row, txt, _) = MakeListRow(_questModalContent, title, statusLabel, 30f);
                    if (status == "active")
                        txt.color = new Color(1f, 0.92f, 0.55f, 1f);
                    if (desc.Length > 0)
                    {
                        var (_, dt, _) = MakeListRow(_questModalContent,
                            "  " + (desc.Length > 90 ? desc.Substring(0, 90) + "…" : desc), "", 22f);
                        dt.color = new Color(0.78f, 0.76f, 0.7f, 1f);
                    }

                    // When "objectiveLines" is a list, one row is drawn per objective; otherwise
                    // only the quest-level progress and required values are used.
                    if (map.TryGetValue("objectiveLines", out var objLinesObj) && objLinesObj is IList objLines)
                    {
                        foreach (var o in objLines)
                        {
                            if (o is not Dictionary<string, object> line) continue;
                            string label = GetStr(line, "label");
                            int prog = GetInt(line, "progress");
                            int req = GetInt(line, "required");
                            bool done = GetBool(line, "completed");
                            // With required > 0 the value is "progress/required", such as "3/10";
                            // otherwise it falls back to the label. The left side shows the label
                            // when it has one, and the right side shows ✓ once completed.
                            string val = req > 0 ? $"{prog}/{req}" : label;
                            var (_, otxt, _) = MakeListRow(_questModalContent,
                                "  • " + (label.Length > 0 ? label : val), done ? "✓" : val, 22f);
                            otxt.color = done ? new Color(0.55f, 0.9f, 0.55f, 1f) : new Color(0.82f, 0.8f, 0.72f, 1f);
                        }
                    }
                    else
                    {
                        int prog = GetInt(map, "progress");
                        int req = GetInt(map, "required");
                        if (req > 0)
                            MakeListRow(_questModalContent, "  • İlerleme", $"{prog}/{req}", 22f);
                    }

                    if (map.TryGetValue("reward", out var rwObj) && rwObj is Dictionary<string, object> rw)
                    {
                        string ritem = SeaMenuParity.FormatQuestReward(rw);
                        if (ritem.Length > 0)
                            MakeListRow(_questModalContent, "  " + SeaI18n.T("quest_reward_label"), ritem, 22f);
                    }

                    // not_started maps to start, completed to claim and active to cancel; any
                    // other status gets no action row.
                    string actLabel = status == "not_started" ? SeaI18n.T("quest_start_btn")
                        : status == "completed" ? SeaI18n.T("quest_claim_btn")
                        : status == "active" ? SeaI18n.T("quest_cancel_btn") : "";
                    if (actLabel.Length > 0)
                    {
                        var (actRow, _, _) = MakeListRow(_questModalContent, "", actLabel, 26f);
                        // The lambda captures this quest's id and its status as rendered, so a
                        // click dispatches on the status shown at build time.
                        var capId = qid; var capStatus = status;
                        AddClickToRow(actRow, () => {
                            if (capStatus == "not_started") OnQuestStart?.Invoke(capId);
                            else if (capStatus == "completed") OnQuestClaim?.Invoke(capId);
                            else if (capStatus == "active") OnQuestCancel?.Invoke(capId);
                            SeaAudioManager.Instance?.PlayClick();
                        });
                    }

                    // Pin rows are offered only for active or completed quests.
                    if (status == "active" || status == "completed")
                    {
                        var (pinRow, _, _) = MakeListRow(_questModalContent, "  ↳ " + SeaI18n.T("quest_pin_btn"),
                            pinned == qid ? "✓" : "", 22f);
                        var pinId = qid;
                        AddClickToRow(pinRow, () => { OnQuestPin?.Invoke(pinId); SeaAudioManager.Instance?.PlayClick(); });
                    }

                    // An empty 8-high row spaces consecutive quests apart.
                    MakeListRow(_questModalContent, "", "", 8f);
                }
            }
            else
            {
                MakeListRow(_questModalContent, SeaI18n.T("no_active_quests"), "", 26f);
            }

            PushModal(_questModalOverlay);
        }

        /// <summary>
        /// Converts a plain id-to-title map into the payload shape ShowQuestPanel reads. Every
        /// entry is marked "active", Desc is not copied, and no header or rewards appear.
        /// </summary>
        public void ShowQuestModal(Dictionary<string, (string Title, string Desc)> activeQuests)
        {
            var state = new Dictionary<string, object>();
            var questsList = new List<object>();
            if (activeQuests != null)
            {
                foreach (var kv in activeQuests)
                    questsList.Add(new Dictionary<string, object>
                    {
                        ["id"] = kv.Key,
                        ["title"] = kv.Value.Title,
                        ["status"] = "active",
                    });
            }
            state["quests"] = questsList;
            ShowQuestPanel(state);
        }

        private void BuildQuestModal()
        {
            var (overlay, panel) = MakeModalFrame("Quest", 600f, 440f);
            _questModalOverlay = overlay;
            MakeTitle(panel, SeaI18n.T("menu_quest") + " / Görevler", -10f);
            var (scroll, content) = MakeScrollView(panel, 10f, 10f, 560f, 360f);
            _questModalContent = content;
            var rt = scroll.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // The scroll view fills the panel minus a 10 margin, with 50 reserved at the top for
            // the title.
            rt.offsetMin = new Vector2(10f, 10f);
            rt.offsetMax = new Vector2(-10f, -50f);
        }

        // EliteShipMenu

        public void ShowEliteShipPanel(ShipState ship)
        {
            // A null ship leaves the panel and the cached ship unchanged.
            if (ship == null) return;
            _cachedEliteShip = ship;
            // Opening the panel clears any skin, rank or badge choices still pending from an
            // earlier session.
            _pendingSkinId = _pendingRankId = _pendingBadgeId = null;
            if (_eliteShipOverlay == null) BuildEliteShipPanel();
            RefreshEliteShipData();
            // Depot columns are first filled from the last cached depot state, if there is one;
            // the request raised after PushModal asks for fresh data.
            if (_lastDepotState != null)
                RefreshDepotColumns(_eliteDepotShipContent, _eliteDepotDepotContent, _lastDepotState);
            // The captain-skills tab is drawn from cached data before the fresh request goes out
            // on the next line.
            RefreshEliteCaptainSkillsTab();
            OnCaptainSkillRequest?.Invoke();
            PushModal(_eliteShipOverlay);
            OnDepotRequest?.Invoke();
            Debug.Log("ELITE_SHIP_PANEL_OPENED tabs=5 (web eliteShipMenu parity + captain_skills)");
        }

        private void RefreshEliteCaptainSkillsTab()
        {
            if (_eliteCaptainSkillContent == null) return;
            // This mirrors RefreshCaptainSkillModal but reads the cached _lastCaptainPayload, so
            // the tab shows 0 crystals until a payload has been stored.
            var ps = _lastCaptainPayload != null && _lastCaptainPayload.TryGetValue("playerState", out var psObj)
                ? psObj as Dictionary<string, object>
                : null;
            int crystals = ps != null ? GetInt(ps, "crystalBalance") : 0;
            if (_eliteCaptainCrystalText != null)
                _eliteCaptainCrystalText.text = $"💎 {crystals:N0}";
            SeaCaptainSkillsPanel.Render(
                _eliteCaptainSkillContent,
                _font,
                _lastCaptainPayload,
                OnCaptainSkillUpgrade,
                OnCaptainSkillReset,
                OnBuyCrystals);
        }

    }
}
