/*
 * Handles server messages about world events, boarding, blessings, quests, guilds, guild islands
 * and sieges, parties, the market, auctions, the depot, code redemption and captain skills. Each
 * handler reads the decoded message through GetStr, GetInt, GetFloat and GetBool, and uses
 * localized default keys when fields are empty. It then passes the result to the HUD as a toast, a
 * dialog or a state update; the ?. calls make a missing HUD a silent no-op. Quest handlers share
 * _activeQuests: OnQuestState rebuilds it, and the completed and cancelled handlers read and prune
 * it, so a completion toast needs an earlier quest state that listed that quest. The state
 * handlers also set the *StateReceived flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Colyseus;
using Colyseus.Schema;
using LordeZa;

namespace LordeZa.Net
{
    public partial class SeaColyseusClient : MonoBehaviour
    {
        #region Event, boarding and blessing messages

        /// <summary>
        /// Parses the event banner state for the HUD. Two key spellings are accepted for the icon;
        /// the camelCase key is tried first and the snake_case one is used only when the first is
        /// empty.
        /// </summary>
        private void HandleEventState(Dictionary<string, object> m)
        {
            bool active = GetBool(m, "active");
            // A null message or a missing endsAt gives 0. Converting through double accepts any
            // boxed numeric type, and the cast to long drops any fraction, so 1700.9 becomes 1700.
            long endsAt = m != null && m.TryGetValue("endsAt", out var e) ? (long)Convert.ToDouble(e) : 0L;
            string icon = GetStr(m, "hudInfoIcon");
            if (icon.Length == 0) icon = GetStr(m, "hud_info_icon");
            // The name follows the current language, with the Turkish name as fallback. It feeds
            // only the log line and is not sent to the HUD.
            string eventName = SeaI18n.Current == "tr" ? GetStr(m, "nameTr") : GetStr(m, "nameEn");
            if (eventName.Length == 0) eventName = GetStr(m, "nameTr");
            _hud?.SetEventDoubleChaseState(active, endsAt, icon);
            Debug.Log($"EVENT_STATE active={active} name='{eventName}' endsAt={endsAt}");
        }

        private void HandleBossAnnounce(Dictionary<string, object> m)
        {
            // Trimming means a message made only of whitespace counts as empty and shows no toast,
            // though it is still logged.
            string message = GetStr(m, "message").Trim();
            if (message.Length > 0)
                _hud?.ShowToast(message, 5f, true);
            Debug.Log("EVENT_BOSS_ANNOUNCE '" + message + "'");
        }

        private void HandleGlitterReward(Dictionary<string, object> m)
        {
            // Only positive amounts make it into the toast, so pearls 0 and xp 40 gives a single
            // "40 <xp unit>" part, and zero on both shows nothing.
            double pearls = GetFloat(m, "pearls");
            double xp = GetFloat(m, "xp");
            var parts = new List<string>();
            if (pearls > 0) parts.Add(FormatRwdNum(pearls) + " " + SeaI18n.T("reward_unit_pearls"));
            if (xp > 0) parts.Add(FormatRwdNum(xp) + " " + SeaI18n.T("reward_unit_xp"));
            if (parts.Count > 0)
                _hud?.ShowToast(string.Join(", ", parts), 3f, false);
        }

        private void HandleDropAnnounce(Dictionary<string, object> m)
        {
            string message = GetStr(m, "message");
            if (message.Length > 0)
                _hud?.ShowToast(message, 8f, true);
        }

        private void HandleDropPersonal(Dictionary<string, object> m)
        {
            string message = GetStr(m, "message");
            if (message.Length > 0)
                _hud?.ShowToast(message, 10f, true);
        }

        /// <summary>
        /// Plays the blessing effect for any ship, but the floating text needs a live view in
        /// _shipViews. The heal sound plays only when the blessed ship is the local player's
        /// session.
        /// </summary>
        private void OnTritonBlessingUsed(Dictionary<string, object> m)
        {
            string shipId = GetStr(m, "shipId");
            if (shipId.Length == 0) return;
            PlayTritonBlessingFx(shipId);
            if (_shipViews.TryGetValue(shipId, out var view) && view != null)
                SpawnTextFloat(view.transform.position, "+5000", new Color(0.27f, 1f, 0.47f));
            if (shipId == _ownSessionId)
                SeaAudioManager.Instance?.PlayHeal();
            Debug.Log("TRITON_BLESSING shipId=" + shipId);
        }

        /// <summary>
        /// Shows one toast for a boarding attempt, whether this player boarded or was boarded.
        /// </summary>
        private void OnBoardingResult(Dictionary<string, object> m)
        {
            bool ok = GetBool(m, "success");
            string target = GetStr(m, "targetName");
            if (target.Length == 0) target = SeaI18n.T("unknown_target");
            int gold = GetInt(m, "stolenGold");
            string boardedBy = GetStr(m, "boardedBy");
            string message = GetStr(m, "message");
            string error = GetStr(m, "error");

            // Text is chosen in order: server message, server error, success template, defeat
            // template naming boardedBy, generic error. For example, success=true, no message or
            // error, target "Ana" and gold 300 fill the success template with targetName=Ana and
            // gold=300.
            string shown = message.Length > 0 ? message
                : error.Length > 0 ? error
                : ok ? ApplyTmpl(SeaI18n.T("boarding_success_message"), ("targetName", target), ("gold", FormatRwdNum(gold)))
                : !string.IsNullOrEmpty(boardedBy) ? ApplyTmpl(SeaI18n.T("boarding_defeat_message"), ("attacker", boardedBy))
                : SeaI18n.T("boarding_error_default");
            if (shown.Length > 0)
                _hud?.ShowToast(shown, 4.2f, false);
            Debug.Log($"BOARDING_RESULT success={ok} target='{target}' gold={gold}");
        }

        #endregion

        /// <summary>
        /// Rebuilds the quest tracker from a full quest snapshot. m must not be null, because
        /// quests is read through m.TryGetValue directly.
        /// </summary>
        private void OnQuestState(Dictionary<string, object> m)
        {
            // The raw message is kept as it was received, before any filtering.
            _lastQuestState = m;
            string pinnedId = GetStr(m, "pinnedQuestId");
            string activeId = GetStr(m, "activeQuestId");
            // A pinned quest wins over the active one: pinned "q7" with active "q2" tracks q7, and
            // an empty pinned id falls back to q2.
            string trackedId = pinnedId.Length > 0 ? pinnedId : activeId;
            // The dictionary is cleared before refilling, so a quest left out of this snapshot
            // drops out of the tracker and can no longer produce a completion toast.
            _activeQuests.Clear();
            if (m.TryGetValue("quests", out var qv) && qv is IList quests)
            {
                foreach (var o in quests)
                {
                    if (!(o is Dictionary<string, object> q)) continue;
                    string id = GetStr(q, "id");
                    string status = GetStr(q, "status");
                    // Only quests with status active or not_started are kept; every other status
                    // is skipped.
                    if (status != "active" && status != "not_started") continue;
                    string title = GetStr(q, "title");
                    if (title.Length == 0) title = "?";
                    int progress = GetInt(q, "progress");
                    int required = GetInt(q, "required");
                    // A required count of zero or below is shown as 1, so the text never reads
                    // "x/0"; progress is not clamped.
                    if (required <= 0) required = 1;
                    var sb = new StringBuilder();
                    // A quest without an objectiveLines list gets empty objective text.
                    if (q.TryGetValue("objectiveLines", out var lv) && lv is IList lines)
                    {
                        foreach (var line in lines)
                        {
                            if (line is Dictionary<string, object> ol)
                            {
                                int lineProgress = GetInt(ol, "progress");
                                int lineRequired = GetInt(ol, "required");
                                if (lineRequired <= 0) lineRequired = 1;
                                // Each dictionary line becomes a bullet, for example "• Sink ships
                                // (2/5)" followed by a newline.
                                sb.Append($"• {GetStr(ol, "label")} ({lineProgress}/{lineRequired})\n");
                            }
                            else
                            {
                                sb.Append($"{progress}/{required}");
                            }
                        }
                    }
                    // Each entry is stored as { title, objective text }. OnQuestCompleted
                    // reads index 0 as the title, so that order must stay. The last newline is
                    // trimmed so the tracker has no blank line at the end. A repeated id
                    // overwrites the earlier entry, and the last one wins.
                    _activeQuests[id] = new object[] { title, sb.ToString().TrimEnd() };
                }
            }
            // The tracker is redrawn only after the dictionary is complete, so it sees this
            // snapshot and not a partly built one.
            RefreshQuestTracker(trackedId);
            // An open quest window shows the new state (the menu opens it before the reply comes).
            if (_hud != null && _hud.IsQuestPanelOpen) _hud.ShowQuestPanel(m);
            Debug.Log($"QUEST_STATE quests={_activeQuests.Count} tracked='{trackedId}'");
        }

        /// <summary>
        /// The toast needs the title saved by OnQuestState. An id not in _activeQuests shows
        /// nothing and is only logged.
        /// </summary>
        private void OnQuestCompleted(Dictionary<string, object> m)
        {
            string questId = GetStr(m, "questId");
            if (_activeQuests.TryGetValue(questId, out var quest))
            {
                string title = quest[0]?.ToString() ?? "?";
                _hud?.ShowToast("✓ " + title, 4f, false);
                _activeQuests.Remove(questId);
                // An empty id is passed, so no quest is tracked after the redraw.
                RefreshQuestTracker("");
            }
            Debug.Log("QUEST_COMPLETED questId=" + questId);
        }

        /// <summary>
        /// Builds one claim toast from whichever reward amounts are positive, with a localized
        /// prefix, or a default text when none are.
        /// </summary>
        private void OnQuestClaimed(Dictionary<string, object> m)
        {
            double gold = GetFloat(m, "rewardGold");
            double pearls = GetFloat(m, "rewardPearls");
            double xp = GetFloat(m, "rewardXp");
            bool levelUp = GetBool(m, "levelUp");
            int newLevel = GetInt(m, "playerLevel");
            var parts = new List<string>();
            if (gold > 0) parts.Add(FormatRwdNum(gold) + " " + SeaI18n.T("reward_unit_gold"));
            if (pearls > 0) parts.Add(FormatRwdNum(pearls) + " " + SeaI18n.T("reward_unit_pearls"));
            if (xp > 0) parts.Add(FormatRwdNum(xp) + " " + SeaI18n.T("reward_unit_xp"));
            string shown = parts.Count > 0
                ? SeaI18n.T("quest_claimed_prefix") + " " + string.Join(", ", parts)
                : SeaI18n.T("quest_claimed_default");
            // The level-up suffix needs both the flag and a level above zero. levelUp true with
            // playerLevel 0 adds nothing.
            if (levelUp && newLevel > 0)
                shown = shown + " | " + ApplyTmpl(SeaI18n.T("level_up_message"), ("level", newLevel.ToString()));
            _hud?.ShowToast(shown, 4.5f, false);
            Debug.Log($"QUEST_CLAIMED gold={gold} pearls={pearls} xp={xp} levelUp={levelUp} newLevel={newLevel}");
        }

        /// <summary>
        /// Removing an id that is not in _activeQuests has no effect, but the tracker is still
        /// redrawn with no tracked quest.
        /// </summary>
        private void OnQuestCancelled(Dictionary<string, object> m)
        {
            string questId = GetStr(m, "questId");
            _activeQuests.Remove(questId);
            RefreshQuestTracker("");
            Debug.Log("QUEST_CANCELLED " + questId);
        }

        private void OnQuestError(Dictionary<string, object> m)
        {
            string error = GetStr(m, "error");
            if (error.Length > 0)
                _hud?.ShowToast(error, 3f, false);
            Debug.Log("QUEST_ERROR " + error);
        }

        /// <summary>
        /// The guild snapshot goes to the HUD before the received flag is set. The log line appears
        /// only when AutoVerify is on.
        /// </summary>
        private void OnGuildState(Dictionary<string, object> m)
        {
            _hud?.SetGuildState(m);
            _guildStateReceived = true;
            if (SeaConnectionConfig.AutoVerify)
                Debug.Log("GUILD_STATE_RECEIVED (gerçek server yanıtı)");
        }

        /// <summary>
        /// Takes an untyped payload: a dictionary is used as is, and a JSON string is parsed.
        /// Anything else leaves d null.
        /// </summary>
        private void OnGuildIslandWorldTags(object m)
        {
            Dictionary<string, object> d = SeaMsgParse.AsDict(m);
            if (d == null && m is string json)
                d = SeaMiniJson.ParseObject(json);
            int islands = 0;
            if (d != null && d.TryGetValue("islands", out var iv))
                islands = SeaMsgParse.AsList(iv)?.Count ?? 0;
            Debug.Log($"GUILD_ISLAND_WORLD_TAGS type={m?.GetType().Name ?? "null"} islands={islands}");
            _hud?.SetGuildIslandWorldTags(d);
        }

        private void OnGuildSearchResults(Dictionary<string, object> m)
        {
            _hud?.SetGuildSearchResults(m);
            Debug.Log("GUILD_SEARCH_RESULTS received");
        }

        /// <summary>
        /// A messageKey is looked up as a localization key and overrides the plain message. Its
        /// {name} placeholders are then filled from params.
        /// </summary>
        private void OnGuildFeedback(Dictionary<string, object> m)
        {
            string messageKey = GetStr(m, "messageKey").Trim();
            string shown;
            if (messageKey.Length > 0)
            {
                shown = SeaI18n.T(messageKey);
                if (m.TryGetValue("params", out var pv) && pv is Dictionary<string, object> ps)
                {
                    foreach (var kv in ps)
                        shown = shown.Replace("{" + kv.Key + "}", kv.Value?.ToString() ?? "");
                }
            }
            else
                shown = GetStr(m, "message");
            // The generic completion text is used when both the key lookup and the plain message
            // give nothing.
            if (shown.Length == 0) shown = SeaI18n.T("guild_action_complete");
            _hud?.ShowToast(shown, 3.5f, false);
        }

        /// <summary>
        /// Empty guild or reviewer names fall back to localized placeholders, so the template never
        /// gets an empty field.
        /// </summary>
        private void OnGuildApplicationAccepted(Dictionary<string, object> m)
        {
            string guildName = GetStr(m, "guildName");
            if (guildName.Length == 0) guildName = SeaI18n.T("guild_unknown_fleet");
            string reviewerName = GetStr(m, "reviewerName");
            if (reviewerName.Length == 0) reviewerName = SeaI18n.T("guild_unknown_official");
            _hud?.ShowToast(
                ApplyTmpl(
                    SeaI18n.T("guild_application_accepted_message"),
                    ("guildName", guildName),
                    ("reviewerName", reviewerName)),
                5f,
                false);
        }

        private void OnGuildKickedNotice(Dictionary<string, object> m)
        {
            string guildName = GetStr(m, "guildName");
            if (guildName.Length == 0) guildName = SeaI18n.T("guild_unknown_fleet");
            string actorName = GetStr(m, "actorName");
            if (actorName.Length == 0) actorName = SeaI18n.T("guild_unknown_official");
            _hud?.ShowToast(
                ApplyTmpl(
                    SeaI18n.T("guild_kicked_message"),
                    ("guildName", guildName),
                    ("actorName", actorName)),
                5f,
                false);
        }

        private void OnGuildMetadataChanged(Dictionary<string, object> m)
        {
            _hud?.RefreshGuildMeta(m);
        }

        private void OnGuildDiplomacyChanged(Dictionary<string, object> m)
        {
            string sourceTag = GetStr(m, "sourceGuildTag");
            string targetTag = GetStr(m, "targetGuildTag");
            // Status is upper-cased for display. An empty actor name falls back to a fixed label.
            string status = GetStr(m, "relationStatus").ToUpperInvariant();
            string actorName = GetStr(m, "actorName");
            if (actorName.Length == 0) actorName = "Sistem";
            _hud?.ShowToast($"[{sourceTag}] vs [{targetTag}]: {status} ({actorName})", 3.5f, false);
        }

        private void OnGuildRelationsState(Dictionary<string, object> m)
        {
            _hud?.SetGuildRelations(m);
        }

        /// <summary>
        /// Unlike OnGuildFeedback, a messageKey here is looked up without any params substitution.
        /// </summary>
        private void OnGuildError(Dictionary<string, object> m)
        {
            string messageKey = GetStr(m, "messageKey").Trim();
            string shown;
            if (messageKey.Length > 0)
                shown = SeaI18n.T(messageKey);
            else
                shown = GetStr(m, "error");
            if (shown.Length == 0) shown = SeaI18n.T("guild_action_failed");
            _hud?.ShowToast(shown, 3.5f, false);
        }

        private void OnGuildIslandOverview(Dictionary<string, object> m)
        {
            _hud?.SetGuildIslandOverview(m);
        }

        #region Guild island and siege messages

        private void OnGuildIslandActionResult(object m)
        {
            // A non-dictionary payload shows nothing. For a dictionary, message wins over error,
            // and the toast appears only when one of them is non-empty.
            string error = m is Dictionary<string, object> dx ? GetStr(dx, "message") : "";
            if (error.Length == 0 && m is Dictionary<string, object> d1)
                error = GetStr(d1, "error");
            if (error.Length > 0)
                _hud?.ShowToast(error, 4f, false);
        }

        private void OnGuildIslandCaptured(Dictionary<string, object> m)
        {
            string attackerTag = GetStr(m, "attackerGuildTag");
            string islandName = GetStr(m, "islandName");
            string message = $"[{attackerTag}] ada: {islandName}";
            _hud?.ShowToast(message, 5.2f, true);
        }

        private void OnGuildIslandCaptureAnnouncement(Dictionary<string, object> m)
        {
            // The server message is preferred. Without it, a fixed text is built from the attacker
            // tag, with "?" when the tag is empty.
            string message = GetStr(m, "message");
            if (message.Length == 0)
            {
                string attackerTag = GetStr(m, "attackerGuildTag");
                if (attackerTag.Length == 0) attackerTag = "?";
                message = attackerTag + " ada ele geçirdi!";
            }
            _hud?.ShowToast(message, 5.2f, true);
        }

        private void OnGuildIslandSiegeProgress(Dictionary<string, object> m)
        {
            _hud?.SetSiegeProgress(m);
        }

        /// <summary>
        /// The toast and the island tag are independent. The tag is applied only when islandId is
        /// above 0 and the attacker tag is non-empty.
        /// </summary>
        private void OnGuildSiegeAlert(Dictionary<string, object> m)
        {
            string message = GetStr(m, "message");
            if (message.Length > 0)
                _hud?.ShowToast(message, 6f, true);
            int islandId = GetInt(m, "islandId");
            string attackerTag = GetStr(m, "attackerGuildTag");
            if (islandId > 0 && attackerTag.Length > 0)
                _hud?.ApplySiegeAlertTag(islandId, attackerTag, GetStr(m, "islandName"));
        }

        #endregion

        #region Party and market state messages

        /// <summary>
        /// Two key spellings are accepted for the inviter, then "?" is used.
        /// </summary>
        private void OnPartyInvited(Dictionary<string, object> m)
        {
            string inviter = GetStr(m, "fromUsername");
            if (inviter.Length == 0) inviter = GetStr(m, "inviterName");
            if (inviter.Length == 0) inviter = "?";
            string partyId = GetStr(m, "partyId");
            // The accept and reject lambdas keep the partyId read now, so they answer this invite
            // even if other invites arrive before the player chooses.
            _hud?.ShowConfirmDialog(
                ApplyTmpl(SeaI18n.T("party_invite_received"), ("inviter", inviter)),
                "Kabul Et",
                "Reddet",
                () => AcceptPartyInvite(partyId),
                () => RejectPartyInvite(partyId));
        }

        private void OnPartyInviteSent(Dictionary<string, object> m)
        {
            string inviteeName = GetStr(m, "inviteeName");
            _hud?.ShowToast(ApplyTmpl(SeaI18n.T("party_invite_sent"), ("name", inviteeName)), 3f, false);
        }

        private void HandlePartyJoined(object m)
        {
            _hud?.ShowToast(SeaI18n.T("party_joined"), 3f, false);
        }

        private void HandlePartyInviteRejected(object m)
        {
            _hud?.ShowToast(SeaI18n.T("party_invite_rejected"), 3f, false);
        }

        private void OnPartyMemberJoined(Dictionary<string, object> m)
        {
            string memberName = GetStr(m, "memberName");
            _hud?.ShowToast(ApplyTmpl(SeaI18n.T("party_member_joined"), ("member", memberName)), 3f, false);
        }

        private void HandlePartyMemberLeft(object m)
        {
            _hud?.ShowToast(SeaI18n.T("party_member_left"), 3f, false);
        }

        private void HandlePartyKicked(object m)
        {
            _hud?.ShowToast(SeaI18n.T("party_kicked"), 3.5f, false);
        }

        private void HandlePartyLeft(object m)
        {
            _hud?.ShowToast(SeaI18n.T("party_left"), 3f, false);
        }

        private void OnPartyLootModeChanged(Dictionary<string, object> m)
        {
            string mode = GetStr(m, "lootMode");
            _hud?.ShowToast(ApplyTmpl(SeaI18n.T("party_loot_mode_changed"), ("mode", mode)), 3f, false);
        }

        /// <summary>
        /// Shows the same toast text as OnPartyLootModeChanged and also logs the mode.
        /// </summary>
        private void OnPartyLootModeSet(Dictionary<string, object> m)
        {
            string mode = GetStr(m, "lootMode");
            _hud?.ShowToast(ApplyTmpl(SeaI18n.T("party_loot_mode_changed"), ("mode", mode)), 3f, false);
            Debug.Log("PARTY_LOOT_MODE_SET mode=" + mode);
        }

        private void HandlePartyLeadershipTransferred(object m)
        {
            _hud?.ShowToast(SeaI18n.T("party_leadership_transferred"), 3f, false);
        }

        private void HandlePartyLeaderChanged(object m)
        {
            _hud?.ShowToast(SeaI18n.T("party_leader_changed"), 3f, false);
        }

        private void HandlePartyInviteExpired(object m)
        {
            _hud?.ShowToast(SeaI18n.T("party_invite_expired"), 3f, false);
        }

        private void OnPartyError(Dictionary<string, object> m)
        {
            string error = GetStr(m, "error");
            if (error.Length > 0)
                _hud?.ShowToast(error, 3f, false);
        }

        /// <summary>
        /// Without a HUD this returns at once, so the cache, the loot mode and _partyStateReceived
        /// are left as they were.
        /// </summary>
        private void OnPartyState(Dictionary<string, object> m)
        {
            if (_hud == null) return;
            // The same list is cleared and refilled on every call, so anything that kept a
            // reference to it sees the newer members.
            _partyMembersCache.Clear();
            if (m.TryGetValue("members", out var mv) && mv is IList list)
            {
                foreach (var o in list)
                {
                    // Entries that are not dictionaries are skipped, so the cache can hold fewer
                    // members than the list.
                    if (!(o is Dictionary<string, object> mb)) continue;
                    string username = GetStr(mb, "username");
                    int hp = GetInt(mb, "hp");
                    int maxHp = GetInt(mb, "maxHp");
                    bool dead = GetBool(mb, "isDead");
                    _partyMembersCache.Add((username, hp, maxHp, dead, GetStr(mb, "sessionId")));
                }
            }
            _partyLootMode = GetStr(m, "lootMode");
            _hud.SetPartyMembers(_partyMembersCache);
            _partyStateReceived = true;
            if (SeaConnectionConfig.AutoVerify)
                Debug.Log("PARTY_STATE_RECEIVED (gerçek server yanıtı)");
        }

        private void OnMarketState(Dictionary<string, object> m)
        {
            _hud?.ShowMarketModal(m);
            _marketStateReceived = true;
            if (SeaConnectionConfig.AutoVerify)
                Debug.Log("MARKET_STATE_RECEIVED (gerçek server yanıtı)");
        }

        #endregion

        #region Market/Depo/Arttırma

        /// <summary>
        /// The error field is preferred, then message. Nothing shows when both are empty.
        /// </summary>
        private void OnMarketError(Dictionary<string, object> m)
        {
            string error = GetStr(m, "error");
            if (error.Length == 0) error = GetStr(m, "message");
            if (error.Length > 0)
                _hud?.ShowToast(error, 3.5f, false);
        }

        private void OnMarketBuyResult(Dictionary<string, object> m)
        {
            string message = GetStr(m, "message");
            if (message.Length == 0) message = SeaI18n.T("market_buy_default_ok");
            double cost = GetFloat(m, "totalCost");
            string currency = GetStr(m, "currency");
            // Only the currency string "pearls" gets the Pearl label. An empty or any other value
            // reads as Gold, so cost 250 in pearls shows "<message> (Pearl -250)".
            if (currency.Length == 0) currency = "gold";
            string currencyLabel = currency == "pearls" ? "Pearl" : "Gold";
            string shown = message + " (" + currencyLabel + " -" + FormatRwdNum(cost) + ")";
            _hud?.ShowToast(shown, 3.5f, false);
            // The buy sound plays on every buy result, whatever the message says.
            SeaAudioManager.Instance?.PlayBuy();
            Debug.Log($"MARKET_BUY msg='{message}' cost={cost} cur={currency}");
        }

        private void OnMarketSellResult(Dictionary<string, object> m)
        {
            bool ok = GetBool(m, "ok");
            string message = GetStr(m, "message");
            if (message.Length == 0) message = GetStr(m, "error");
            if (message.Length == 0)
                message = ok ? SeaI18n.T("market_sell_default_ok") : SeaI18n.T("market_sell_default_fail");
            if (ok || message.Length > 0)
                _hud?.ShowToast(message, 3.5f, false);
        }

        private void OnAuctionState(Dictionary<string, object> m)
        {
            _hud?.ApplyAuctionState(m);
            _auctionStateReceived = true;
            if (SeaConnectionConfig.AutoVerify)
                Debug.Log("AUCTION_STATE_RECEIVED (gerçek server yanıtı)");
        }

        /// <summary>
        /// Success and failure pick their text in a different order: messageKey or errorKey first,
        /// then the plain message, then a localized default.
        /// </summary>
        private void OnAuctionBidResult(Dictionary<string, object> m)
        {
            bool ok = GetBool(m, "ok");
            string message = GetStr(m, "message");
            string messageKey = GetStr(m, "messageKey");
            string errorKey = GetStr(m, "errorKey");
            string shown;
            if (ok)
                shown = messageKey.Length > 0 ? SeaI18n.T(messageKey)
                    : message.Length > 0 ? message
                    : SeaI18n.T("auction_bid_default_ok");
            else
                shown = errorKey.Length > 0 ? SeaI18n.T(errorKey)
                    : message.Length > 0 ? message
                    : SeaI18n.T("auction_bid_default_fail");
            // Params fill {key} tokens in whichever text was chosen, including a plain server
            // message.
            if (m.TryGetValue("params", out var pv) && pv is Dictionary<string, object> ps)
            {
                foreach (var kv in ps)
                    shown = shown.Replace("{" + kv.Key + "}", kv.Value?.ToString() ?? "");
            }
            if (shown.Length > 0)
                _hud?.ShowToast(shown, 3.5f, false);
        }

        private void OnAuctionWinNotification(Dictionary<string, object> m)
        {
            string itemName = GetStr(m, "itemName");
            if (itemName.Length == 0) itemName = "?";
            // A missing or non-positive quantity is shown as 1. The bid is always labeled Gold.
            int quantity = GetInt(m, "quantity");
            if (quantity <= 0) quantity = 1;
            double bid = GetFloat(m, "bidAmount");
            string shown = ApplyTmpl(SeaI18n.T("market_auction_won"), ("qty", quantity.ToString()), ("item", itemName))
                + " (" + FormatRwdNum(bid) + " Gold)";
            _hud?.ShowToast(shown, 5f, true);
            Debug.Log($"AUCTION_WIN item='{itemName}' qty={quantity} bid={bid}");
        }

        private void OnAuctionBuyNowResult(Dictionary<string, object> m)
        {
            string message = GetStr(m, "message");
            if (message.Length == 0) message = GetStr(m, "error");
            if (message.Length > 0)
                _hud?.ShowToast(message, 3.5f, false);
        }

        private void OnDepotState(Dictionary<string, object> m)
        {
            _hud?.ApplyDepotState(m);
            _depotStateReceived = true;
            if (SeaConnectionConfig.AutoVerify)
                Debug.Log("DEPOT_STATE_RECEIVED (gerçek server yanıtı)");
        }

        /// <summary>
        /// A server error is shown as it is. When it is empty, the localized default depot error is
        /// shown instead.
        /// </summary>
        private void OnDepotError(Dictionary<string, object> m)
        {
            string error = GetStr(m, "error");
            if (error.Length > 0)
            {
                _hud?.ShowToast(error, 3f, false);
                return;
            }
            _hud?.ShowToast(SeaI18n.T("depot_error_default"), 3f, false);
        }

        #endregion

        /// <summary>
        /// The text is taken from message, then error, then a localized success or failure text
        /// chosen by ok.
        /// </summary>
        private void OnCodeRedeemResult(Dictionary<string, object> m)
        {
            bool ok = GetBool(m, "ok");
            string message = GetStr(m, "message");
            if (message.Length == 0) message = GetStr(m, "error");
            if (message.Length == 0)
                message = ok ? SeaI18n.T("code_redeem_success") : SeaI18n.T("code_redeem_fail");
            _hud?.ShowToast(message, 4f, false);
            Debug.Log($"CODE_REDEEM ok={ok} msg='{message}'");
        }

        private void OnCaptainSkillState(Dictionary<string, object> m)
        {
            // A missing or non-dictionary playerState leaves the crystal count as it was, but the
            // skill state still goes to the HUD.
            Dictionary<string, object> playerState =
                m != null && m.TryGetValue("playerState", out var pv) ? pv as Dictionary<string, object> : null;
            if (playerState != null)
            {
                int crystals = GetInt(playerState, "crystalBalance");
                // Negative balances are clamped to 0 before the cast to uint, so -3 shows as 0 and
                // not as a very large number.
                _hud?.SetCrystals((uint)Mathf.Max(0, crystals));
            }
            _hud?.UpdateCaptainSkillState(m);
        }

        private void OnCaptainSkillUpgraded(Dictionary<string, object> m)
        {
            string skillName = GetStr(m, "skillName");
            int newLevel = GetInt(m, "newLevel");
            // The template is used only when a skill name is present. Level 0 is shown as it is
            // when newLevel is missing.
            string shown = skillName.Length > 0
                ? ApplyTmpl(SeaI18n.T("captain_skill_upgraded_message"), ("skill", skillName), ("level", newLevel.ToString()))
                : SeaI18n.T("captain_skill_upgraded_default");
            _hud?.ShowToast(shown, 3.5f, false);
            Debug.Log($"CAPTAIN_SKILL_UPGRADED skill='{skillName}' level={newLevel}");
        }

        private void OnCaptainSkillResetDone(Dictionary<string, object> m)
        {
            _hud?.ShowToast(SeaI18n.T("captain_skill_reset_done"), 3f, false);
        }

        private void OnCaptainSkillError(Dictionary<string, object> m)
        {
            string error = GetStr(m, "error");
            if (error.Length > 0)
                _hud?.ShowToast(error, 3f, false);
        }

        private void OnBuyCrystalsError(Dictionary<string, object> m)
        {
            string error = GetStr(m, "error");
            if (error.Length > 0)
                _hud?.ShowToast(error, 3f, false);
        }
    }
}
