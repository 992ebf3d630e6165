/*
 * Rebuilds the guild modal's lists from the dictionary-shaped guild state in _guildState, plus the
 * cached island overview, the siege-by-island map and the relations cache. RefreshGuildMeta merges
 * a partial update into _guildState and then calls RefreshGuildModal. RefreshGuildModal clears
 * each content container and recreates its rows through MakeListRow, MakeBtn and AddClickToRow.
 * The click handlers created here only raise the guild events and play a click sound; they do not
 * change any state themselves. AppendGuildEmblemPicker adds a grid of emblem buttons under the
 * info rows when the player's role is leader.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Colyseus;

namespace LordeZa.Net
{
    public partial class SeaHud : MonoBehaviour
    {
        /// <summary>
        /// Redraws every guild section in a fixed order: info, members, applications, treasury
        /// header, aid list and treasury log, islands, then relations. Each section reads its own
        /// keys from _guildState, so a missing or wrongly typed key empties only that section.
        /// _guildInfoContent, _guildMembersContent and _guildAppsContent are used without null
        /// checks. The other containers and the header text are skipped when unassigned.
        /// </summary>
        private void RefreshGuildModal()
        {
            // With no state at all the method returns before anything is cleared, so the rows from
            // the previous draw stay on screen.
            if (_guildState == null) return;
            // A guild counts as present only when "currentGuild" exists and holds a Dictionary.
            // Null or any other type takes the no-guild path.
            var hasGuild = _guildState.TryGetValue("currentGuild", out var curObj) && curObj is Dictionary<string, object>;
            var cur = hasGuild ? (Dictionary<string, object>)curObj : null;
            // The create panel shows only for players without a guild and hides as soon as guild
            // data arrives.
            if (_guildCreatePanel != null)
                _guildCreatePanel.SetActive(!hasGuild);
            if (!hasGuild && _guildCreateCostText != null)
            {
                // N0 groups digits by the current culture; for example, 15000 shows as "15,000"
                // where the comma is the group separator.
                var cost = GetInt(_guildState, "createCost");
                _guildCreateCostText.text = SeaI18n.T("guild_create_cost").Replace("{cost}", cost.ToString("N0"));
            }
            // Unity's Destroy takes effect at the end of the frame, so the old children still
            // exist while the new rows are added after them.
            foreach (Transform ch in _guildInfoContent) Destroy(ch.gameObject);
            if (hasGuild)
            {
                // The first info row shows the tag and name together; for example, tag "SEA" and
                // name "Tides" give "[SEA] Tides".
                MakeListRow(_guildInfoContent, SeaI18n.T("guild_tab_overview"), "[" + GetStr(cur, "tag") + "] " + GetStr(cur, "name"), 26f);
                MakeListRow(_guildInfoContent, SeaI18n.T("guild_overview_leader"), GetStr(cur, "leaderName"), 26f);
                MakeListRow(_guildInfoContent, SeaI18n.T("guild_overview_founded"), SeaMenuParity.FormatGuildFoundedDate(GetStr(cur, "createdAt")), 26f);
                var recruiting = GetBool(cur, "recruiting");
                MakeListRow(_guildInfoContent, SeaI18n.T("guild_tab_applications"), recruiting ? SeaI18n.T("guild_overview_recruiting") : SeaI18n.T("guild_overview_not_recruiting"), 26f);
                var desc = GetStr(cur, "description");
                // Descriptions longer than 80 characters are cut to their first 80 plus "...". A
                // 120-character text therefore shows 83 characters.
                if (desc.Length > 0)
                    MakeListRow(_guildInfoContent, "Açıklama", desc.Length > 80 ? desc.Substring(0, 80) + "..." : desc, 26f);
                var islandCount = GetInt(cur, "islandCount");
                var warWins = GetInt(cur, "warWins");
                var goldBonus = 0;
                var pearlBonus = 0;
                var xpBonus = 0;
                var towerBonus = 0;
                // The zero initial values are always replaced, because out parameters must be
                // assigned by GetGuildIslandBonuses. All four bonuses come only from islandCount
                // and warWins.
                SeaMenuParity.GetGuildIslandBonuses(islandCount, warWins, out goldBonus, out pearlBonus, out xpBonus, out towerBonus);
                // The percent sign goes before the number, so a bonus of 15 reads "%15". The tax
                // row below uses the same form.
                MakeListRow(_guildInfoContent, SeaI18n.T("guild_overview_gold_bonus"), string.Format("%{0}", goldBonus), 26f);
                MakeListRow(_guildInfoContent, SeaI18n.T("guild_overview_pearl_bonus"), string.Format("%{0}", pearlBonus), 26f);
                MakeListRow(_guildInfoContent, SeaI18n.T("guild_overview_xp_bonus"), string.Format("%{0}", xpBonus), 26f);
                MakeListRow(_guildInfoContent, SeaI18n.T("guild_overview_tower_bonus"), string.Format("%{0}", towerBonus), 26f);
                MakeListRow(_guildInfoContent, "Puan", GetInt(cur, "score").ToString("N0"), 26f);
                MakeListRow(_guildInfoContent, "Üye Sayısı", GetInt(cur, "memberCount").ToString(), 26f);
                MakeListRow(_guildInfoContent, SeaI18n.T("guild_treasury_gold"), GetInt(cur, "treasuryGold").ToString("N0"), 26f);
                MakeListRow(_guildInfoContent, SeaI18n.T("guild_treasury_pearls"), GetInt(cur, "treasuryPearls").ToString("N0"), 26f);
                MakeListRow(_guildInfoContent, "Vergi", string.Format("%{0}", GetInt(cur, "taxRate")), 26f);
                var announcement = GetStr(cur, "announcement");
                if (announcement.Length > 0)
                    MakeListRow(_guildInfoContent, "Duyuru", announcement.Length > 60 ? announcement.Substring(0, 60) + "..." : announcement, 26f);
                // The label falls back to the raw emblem id when no entry in GuildEmblems matches
                // it. An empty id shows as "-".
                var emblemId = SeaMenuParity.ParseEmblemIdFromUrl(GetStr(cur, "avatarUrl"));
                var emblemLabel = emblemId;
                foreach (var e in SeaMenuParity.GuildEmblems)
                {
                    if (e.Item1 == emblemId) { emblemLabel = e.Item2; break; }
                }
                MakeListRow(_guildInfoContent, SeaI18n.T("guild_emblem_title"), emblemLabel.Length > 0 ? emblemLabel : "-", 26f);
                // Only the leader role gets the emblem picker, and it is appended below the info
                // rows already created.
                if (GetStr(cur, "role") == "leader")
                    AppendGuildEmblemPicker(emblemId);
            }
            else
            {
                // Without a guild, the info section instead lists the create and application costs
                // and a status line.
                var createCost = GetInt(_guildState, "createCost");
                var appCost = GetInt(_guildState, "applicationCost");
                MakeListRow(_guildInfoContent, "Lonca Kurma Maliyeti", string.Format("{0:N0} Altın", createCost), 26f);
                MakeListRow(_guildInfoContent, "Başvuru Maliyeti", string.Format("{0:N0} Altın", appCost), 26f);
                MakeListRow(_guildInfoContent, "Durum", "Loncanız yok — aşağıdan filo kurabilir veya arama ile başvurabilirsiniz.", 26f);
            }
            // Only list items that are Dictionaries become rows; other entries are skipped
            // silently.
            foreach (Transform ch in _guildMembersContent) Destroy(ch.gameObject);
            if (_guildState.TryGetValue("members", out var membersObj) && membersObj is System.Collections.IList mList)
            {
                foreach (var item in mList)
                {
                    if (item is not Dictionary<string, object> d) continue;
                    var name = GetStr(d, "name");
                    var role = GetStr(d, "role");
                    var level = GetInt(d, "level");
                    var online = GetBool(d, "online");
                    var playerId = GetInt(d, "playerId");
                    // A filled circle marks an online member and a hollow one an offline member;
                    // for example, "●  Ada  Lv12  (officer)".
                    var displayText = string.Format("{0}  {1}  Lv{2}  ({3})", online ? "●" : "○", name, level, role);
                    var row = MakeListRow(_guildMembersContent, displayText, "", 26f);
                    var rowObj = row.Item1;
                    // Leader rows get no click handler. Every other member row raises
                    // "kick_confirm" with that member's id and name when clicked.
                    if (role != "leader")
                    {
                        // These locals are declared inside the loop body, so each click closure
                        // keeps its own row's id and name.
                        var captId = playerId;
                        var captName = name;
                        AddClickToRow(rowObj, () => { OnGuildAction?.Invoke("kick_confirm", captId, captName); SeaAudioManager.Instance?.PlayClick(); });
                    }
                }
            }
            foreach (Transform ch in _guildAppsContent) Destroy(ch.gameObject);
            if (_guildState.TryGetValue("applications", out var appsObj) && appsObj is System.Collections.IList aList)
            {
                foreach (var item in aList)
                {
                    if (item is not Dictionary<string, object> d) continue;
                    var pName = GetStr(d, "playerName");
                    var appId = GetInt(d, "id");
                    var pLevel = GetInt(d, "level");
                    var msg = GetStr(d, "message");
                    // Messages are clipped to 50 characters with no ellipsis; a message with no
                    // text leaves only the name and level.
                    var text = pName + " Lv" + pLevel + (msg.Length > 0 ? ": " + msg.Substring(0, Math.Min(50, msg.Length)) : "");
                    var row = MakeListRow(_guildAppsContent, text, "", 28f);
                    var rowObj = row.Item1;
                    var capAppId = appId;
                    // Both buttons are anchored to the row's right edge. Reject sits at -66, which
                    // is the 8 offset plus the 52 width of Accept plus a 6 gap.
                    var acceptBtn = MakeBtn(rowObj.transform, SeaI18n.T("guild_action_accept"), new Color(0.16f, 0.32f, 0.18f), 0f, 0f, 52f, 22f);
                    var acceptRt = acceptBtn.GetComponent<RectTransform>();
                    acceptRt.anchorMin = new Vector2(1f, 0.5f);
                    acceptRt.anchorMax = new Vector2(1f, 0.5f);
                    acceptRt.pivot = new Vector2(1f, 0.5f);
                    acceptRt.anchoredPosition = new Vector2(-8f, 0f);
                    acceptRt.sizeDelta = new Vector2(52f, 22f);
                    // Each button sends the same application id with "accept" or "reject"; the row
                    // itself is not removed until the next refresh.
                    acceptBtn.onClick.AddListener(() => { OnGuildReviewApplication?.Invoke(capAppId, "accept"); SeaAudioManager.Instance?.PlayClick(); });
                    var rejectBtn = MakeBtn(rowObj.transform, SeaI18n.T("guild_action_reject"), new Color(0.38f, 0.14f, 0.12f), 0f, 0f, 52f, 22f);
                    var rejectRt = rejectBtn.GetComponent<RectTransform>();
                    rejectRt.anchorMin = new Vector2(1f, 0.5f);
                    rejectRt.anchorMax = new Vector2(1f, 0.5f);
                    rejectRt.pivot = new Vector2(1f, 0.5f);
                    rejectRt.anchoredPosition = new Vector2(-66f, 0f);
                    rejectRt.sizeDelta = new Vector2(52f, 22f);
                    rejectBtn.onClick.AddListener(() => { OnGuildReviewApplication?.Invoke(capAppId, "reject"); SeaAudioManager.Instance?.PlayClick(); });
                }
            }
            // The treasury values are read from "currentGuild" again here, so without a guild they
            // show as 0 while the player's own gold and pearls still show.
            if (_guildTreasuryHeaderText != null)
            {
                var myGold = GetInt(_guildState, "myGold");
                var myPearls = GetInt(_guildState, "myPearls");
                var treasuryGold = 0;
                var treasuryPearls = 0;
                if (_guildState.TryGetValue("currentGuild", out var gCurObj) && gCurObj is Dictionary<string, object> gCur)
                {
                    treasuryGold = GetInt(gCur, "treasuryGold");
                    treasuryPearls = GetInt(gCur, "treasuryPearls");
                }
                // Gives two lines: the guild's gold and pearls, then the player's balance with "G"
                // and "İ" suffixes.
                _guildTreasuryHeaderText.text = string.Format("{0}: {1:N0}  ·  {2}: {3:N0}\n{4}: {5:N0}G / {6:N0}İ", SeaI18n.T("guild_treasury_gold"), treasuryGold, SeaI18n.T("guild_treasury_pearls"), treasuryPearls, SeaI18n.T("guild_my_balance"), myGold, myPearls);
            }
            if (_guildLogContent != null)
            {
                // The aid rows and the treasury log share _guildLogContent. It is cleared only
                // here, and the log block further down appends after the aid rows.
                foreach (Transform ch in _guildLogContent) Destroy(ch.gameObject);
                // The aid list needs both a current guild dictionary and a members list; if either
                // is missing, no aid rows or aid header appear.
                if (_guildState.TryGetValue("currentGuild", out var logCurObj) && logCurObj is Dictionary<string, object> && _guildState.TryGetValue("members", out var membObj) && membObj is System.Collections.IList membsList)
                {
                    MakeListRow(_guildLogContent, SeaI18n.T("guild_aid_members"), "", 22f);
                    foreach (var item in membsList)
                    {
                        if (item is not Dictionary<string, object> d) continue;
                        var name = GetStr(d, "name");
                        var pid = GetInt(d, "playerId");
                        // Members with a non-positive playerId get no aid row, because the id is
                        // the target of the aid event.
                        if (pid <= 0) continue;
                        var row = MakeListRow(_guildLogContent, name, SeaI18n.T("guild_aid_btn"), 24f);
                        var rowObj = row.Item1;
                        var capId = pid;
                        AddClickToRow(rowObj, () =>
                        {
                            var amt = 0;
                            // The amount is read when the row is clicked, not when it is built.
                            // Text that won't parse, zero and negatives all become 1; for example,
                            // "abc" sends 1 and "250" sends 250. The currency is always "gold".
                            int.TryParse(_guildAidAmountInput?.text ?? "", out amt);
                            if (amt <= 0) amt = 1;
                            OnGuildTreasuryAction?.Invoke("aid", amt, "gold", capId);
                            SeaAudioManager.Instance?.PlayClick();
                        });
                    }
                }
            }
            // This block does not clear the container, so the log title and entries follow any aid
            // rows added above.
            if (_guildLogContent != null)
            {
                MakeListRow(_guildLogContent, SeaI18n.T("guild_treasury_log_title"), "", 22f);
                if (_guildState.TryGetValue("treasuryLogs", out var logsObj) && logsObj is System.Collections.IList logsList)
                {
                    foreach (var item in logsList)
                    {
                        if (item is not Dictionary<string, object> d) continue;
                        var pName = GetStr(d, "playerName");
                        var type = GetStr(d, "type");
                        var currency = GetStr(d, "currency");
                        var amt = 0L;
                        // A missing or unparsable amount stays 0, because long.TryParse sets its
                        // out value to 0 on failure.
                        if (d.TryGetValue("amount", out var amtObj)) long.TryParse(amtObj?.ToString(), out amt);
                        var createdAt = GetStr(d, "createdAt");
                        // Only the first 10 characters of the timestamp are kept. For an ISO
                        // string such as "2024-05-01T12:00:00Z" that is the date part.
                        if (createdAt.Length > 10) createdAt = createdAt.Substring(0, 10);
                        // Only the currency value "pearl" gets the "İ" suffix; every other value,
                        // including empty, gets "G".
                        var curLabel = currency == "pearl" ? "İ" : "G";
                        MakeListRow(_guildLogContent, createdAt + "  " + pName, string.Format("{0}  {1:N0}{2}", type, amt, curLabel), 26f);
                    }
                }
                else
                    MakeListRow(_guildLogContent, SeaI18n.T("guild_treasury_no_activity"), "", 26f);
            }
            if (_guildIslandsContent != null)
            {
                foreach (Transform ch in _guildIslandsContent) Destroy(ch.gameObject);
                // With no island overview cached, both values are 0 and the island treasury row is
                // left out.
                var islandGold = _guildIslandOverview != null ? GetInt(_guildIslandOverview, "clanVirtualCurrency") : 0;
                var islandPearls = _guildIslandOverview != null ? GetInt(_guildIslandOverview, "clanRealCurrency") : 0;
                if (islandGold > 0 || islandPearls > 0)
                    MakeListRow(_guildIslandsContent, SeaI18n.T("guild_island_treasury"), string.Format("G:{0:N0} İ:{1:N0}", islandGold, islandPearls), 24f);
                // Tower data from the overview is indexed by islandId. If two entries share an id,
                // the later one wins.
                var overviewTowerByIsland = new Dictionary<int, Dictionary<string, object>>();
                if (_guildIslandOverview != null && _guildIslandOverview.TryGetValue("islands", out var overviewIslandsObj) && overviewIslandsObj is System.Collections.IList overviewIslandsList)
                {
                    foreach (var oi in overviewIslandsList)
                    {
                        if (oi is not Dictionary<string, object> od) continue;
                        overviewTowerByIsland[GetInt(od, "islandId")] = od;
                    }
                }
                // An absent, empty or non-list "islands" value shows the empty message instead.
                if (_guildState.TryGetValue("islands", out var islObj) && islObj is System.Collections.IList islList && islList.Count > 0)
                {
                    foreach (var item in islList)
                    {
                        if (item is not Dictionary<string, object> d) continue;
                        var islId = GetInt(d, "islandId");
                        var nm = GetStr(d, "islandName");
                        // The name falls back from islandName to mapLabel, then to "Ada #" plus
                        // the id; for example, id 7 with no names gives "Ada #7".
                        if (nm.Length == 0) nm = GetStr(d, "mapLabel");
                        if (nm.Length == 0) nm = string.Format("Ada #{0}", islId);
                        MakeListRow(_guildIslandsContent, nm, "", 24f);
                        Dictionary<string, object> siegeRow = null;
                        // A siege line appears only for islands that have an entry in
                        // _guildSiegeByIslandId with progress above 0. An empty tag on either side
                        // shows as "?".
                        if (_guildSiegeByIslandId.TryGetValue(islId, out siegeRow) && GetInt(siegeRow, "progress") > 0)
                        {
                            var att = GetStr(siegeRow, "attackerGuildTag");
                            var def = GetStr(siegeRow, "defenderGuildTag");
                            if (att.Length == 0) att = "?";
                            if (def.Length == 0) def = "?";
                            var prog = GetInt(siegeRow, "progress");
                            MakeListRow(_guildIslandsContent, "  " + SeaI18n.T("guild_siege_progress"), string.Format("[{0}] vs [{1}] {2}%", att, def, prog), 22f);
                        }
                        Dictionary<string, object> sourceTower = null;
                        // Overview tower data takes priority. The island entry's own "towerSlots"
                        // is used only when the overview has no entry for this island.
                        var towerSource = overviewTowerByIsland.TryGetValue(islId, out sourceTower) ? sourceTower : d;
                        if (towerSource.TryGetValue("towerSlots", out var towersObj) && towersObj is System.Collections.IList towersList)
                        {
                            foreach (var tw in towersList)
                            {
                                if (tw is not Dictionary<string, object> td) continue;
                                var slot = GetInt(td, "slot");
                                // A slot that is zero or negative is read from "slotIndex"
                                // instead.
                                if (slot <= 0)
                                    slot = GetInt(td, "slotIndex");
                                var lvl = GetInt(td, "level");
                                var hp = GetInt(td, "currentHp");
                                var maxHp = GetInt(td, "maxHp");
                                var towerName = GetStr(td, "name");
                                if (towerName.Length == 0) towerName = string.Format("Kule {0}", slot);
                                var repairing = GetBool(td, "repairing");
                                // With no positive maxHp the meter shows "-", and the repair
                                // branch below cannot apply.
                                var meter = maxHp > 0 ? string.Format("{0}/{1}", hp, maxHp) : "-";
                                var row = MakeListRow(_guildIslandsContent, string.Format("  #{0} {1} Lv{2}", slot, towerName, lvl), meter, 22f);
                                var rowObj = row.Item1;
                                var actionText = row.Item3;
                                var capIsl = islId;
                                var capSlot = slot;
                                // Only one action is offered per tower. Repair comes first when
                                // the tower is damaged and not repairing. Otherwise upgrade is
                                // offered for levels 1 to 9. A repairing tower only shows its
                                // status text. Level 0 or 10 at full health gets no click.
                                if (!repairing && maxHp > 0 && hp < maxHp)
                                {
                                    AddClickToRow(rowObj, () => { OnGuildIslandAction?.Invoke("tower_repair", capIsl, capSlot, 0); SeaAudioManager.Instance?.PlayClick(); });
                                    // The third element of MakeListRow's result is relabelled here
                                    // with the action name.
                                    actionText.text = SeaI18n.T("guild_tower_repair_btn");
                                }
                                else if (!repairing && lvl > 0 && lvl < 10)
                                {
                                    // The upgrade event carries the target level, so a level 3
                                    // tower requests level 4; repair sends 0 in that position.
                                    var capLvl = lvl + 1;
                                    actionText.text = SeaI18n.T("guild_tower_upgrade_btn");
                                    AddClickToRow(rowObj, () => { OnGuildIslandAction?.Invoke("tower_upgrade", capIsl, capSlot, capLvl); SeaAudioManager.Instance?.PlayClick(); });
                                }
                                else if (repairing)
                                {
                                    actionText.text = SeaI18n.T("guild_tower_repairing");
                                }
                            }
                        }
                        else
                        {
                            // Islands without tower data get a row whose click raises
                            // OnGuildIslandOverviewRequest. The overview that comes back can then
                            // fill the towers on a later refresh.
                            var row = MakeListRow(_guildIslandsContent, "  " + SeaI18n.T("guild_island_load_towers"), SeaI18n.T("guild_search_btn"), 22f);
                            var rowObj = row.Item1;
                            AddClickToRow(rowObj, () => { OnGuildIslandOverviewRequest?.Invoke(); SeaAudioManager.Instance?.PlayClick();});
                        }
                    }
                }
                else
                    MakeListRow(_guildIslandsContent, SeaI18n.T("guild_islands_empty"), "", 26f);
            }
            if (_guildRelationsContent != null)
            {
                foreach (Transform ch in _guildRelationsContent) Destroy(ch.gameObject);
                var allies = new List<Dictionary<string, object>>();
                var enemies = new List<Dictionary<string, object>>();
                // Statuses "ally", "friendly" and "pact" count as allies, and "enemy" and "war" as
                // enemies. Any other status, including neutral, is not listed.
                foreach (var r in _guildRelationsCache)
                {
                    var status = GetStr(r, "relationStatus");
                    if (status == "ally" || status == "friendly" || status == "pact")
                        allies.Add(r);
                    else if (status == "enemy" || status == "war")
                        enemies.Add(r);
                }
                // The "/10" is fixed text and the count is not capped; for example, three allies
                // show "(3/10)" and twelve show "(12/10)".
                MakeListRow(_guildRelationsContent, string.Format("{0} ({1}/10)", SeaI18n.T("guild_relations_allies"), allies.Count), "", 22f);
                foreach (var rel in allies)
                {
                    var tag = GetStr(rel, "targetGuildTag");
                    var name = GetStr(rel, "targetGuildName");
                    var gid = GetInt(rel, "targetGuildId");
                    var row = MakeListRow(_guildRelationsContent, "[" + tag + "] " + name, SeaI18n.T("guild_relations_remove"), 24f);
                    var rowObj = row.Item1;
                    var cTag = tag;
                    var cGid = gid;
                    // Removing an ally or an enemy works the same way: it requests the "neutral"
                    // relation for that guild id and tag.
                    AddClickToRow(rowObj, () => { OnGuildSetRelation?.Invoke("neutral", cGid, cTag); SeaAudioManager.Instance?.PlayClick(); });
                }
                if (allies.Count == 0) MakeListRow(_guildRelationsContent, SeaI18n.T("guild_relations_no_allies"), "", 26f);
                MakeListRow(_guildRelationsContent, string.Format("{0} ({1}/10)", SeaI18n.T("guild_relations_enemies"), enemies.Count), "", 22f);
                foreach (var rel in enemies)
                {
                    var tag = GetStr(rel, "targetGuildTag");
                    var name = GetStr(rel, "targetGuildName");
                    var gid = GetInt(rel, "targetGuildId");
                    var row = MakeListRow(_guildRelationsContent, "[" + tag + "] " + name, SeaI18n.T("guild_relations_remove"), 24f);
                    var rowObj = row.Item1;
                    var cTag = tag;
                    var cGid = gid;
                    AddClickToRow(rowObj, () => { OnGuildSetRelation?.Invoke("neutral", cGid, cTag); SeaAudioManager.Instance?.PlayClick(); });
                }
                if (enemies.Count == 0) MakeListRow(_guildRelationsContent, SeaI18n.T("guild_relations_no_enemies"), "", 26f);
            }
        }

        /// <summary>
        /// Appends a header row and then emblem buttons, five per row, to _guildInfoContent,
        /// highlighting the emblem whose id equals currentEmblemId. Each button raises
        /// OnGuildEmblemUpdate with its own id; the highlight changes only when the modal is
        /// redrawn with new data.
        /// </summary>
        private void AppendGuildEmblemPicker(string currentEmblemId)
        {
            MakeListRow(_guildInfoContent, "  " + SeaI18n.T("guild_emblem_title"), "(lider)", 22f);
            GameObject rowPanel = null;
            var cols = 0;
            foreach (var emblem in SeaMenuParity.GuildEmblems)
            {
                // A new row panel is started whenever the column count wraps to 0. The first
                // emblem always creates one, so rowPanel is never null when a button is parented to it.
                if (cols == 0)
                {
                    rowPanel = new GameObject("EmblemRow");
                    rowPanel.transform.SetParent(_guildInfoContent, false);
                    var rowLayout = rowPanel.AddComponent<LayoutElement>();
                    rowLayout.preferredHeight = 26f;
                    rowLayout.flexibleWidth = 1f;
                    var rowHlg = rowPanel.AddComponent<HorizontalLayoutGroup>();
                    rowHlg.spacing = 4f;
                    rowHlg.childForceExpandWidth = true;
                    rowHlg.childForceExpandHeight = true;
                    rowHlg.padding = new RectOffset(4, 4, 0, 0);
                }
                var id = emblem.Item1;
                var isCurrent = id == currentEmblemId;
                // The current emblem gets a brown-gold background and all others a dark blue-grey
                // one.
                var btnBg = isCurrent ? new Color(0.42f, 0.28f, 0.08f, 1f) : new Color(0.16f, 0.20f, 0.28f, 1f);
                var btnObj = new GameObject("Emblem_" + id);
                btnObj.transform.SetParent(rowPanel.transform, false);
                var btnImg = btnObj.AddComponent<Image>();
                btnImg.color = btnBg;
                var btnLayout = btnObj.AddComponent<LayoutElement>();
                btnLayout.flexibleWidth = 1f;
                btnLayout.preferredHeight = 22f;
                var lblObj = new GameObject("T");
                lblObj.transform.SetParent(btnObj.transform, false);
                // The label fills the whole button through full-stretch anchors and zero offsets,
                // using the shared _font at size 10.
                var lbl = lblObj.AddComponent<Text>();
                lbl.font = _font;
                lbl.fontSize = 10;
                lbl.text = emblem.Item2;
                lbl.alignment = TextAnchor.MiddleCenter;
                lbl.color = Color.white;
                var lRt = lblObj.GetComponent<RectTransform>();
                lRt.anchorMin = Vector2.zero;
                lRt.anchorMax = Vector2.one;
                lRt.offsetMin = lRt.offsetMax = Vector2.zero;
                var btn = btnObj.AddComponent<Button>();
                var capId = id;
                btn.onClick.AddListener(() => { OnGuildEmblemUpdate?.Invoke(capId); SeaAudioManager.Instance?.PlayClick(); });
                cols++;
                // After the fifth button the count resets to 0, so the next emblem starts a new
                // row; 12 emblems would give rows of 5, 5 and 2.
                if (cols >= 5) cols = 0;
            }
        }

        /// <summary>
        /// Shallow merge: each key in m overwrites the same key in _guildState, and keys not in m
        /// keep their earlier values. While _guildState is null the update is dropped and nothing
        /// is redrawn, because the state is never created here.
        /// </summary>
        public void RefreshGuildMeta(Dictionary<string, object> m)
        {
            if (_guildState == null) return;
            foreach (var kv in m)
                _guildState[kv.Key] = kv.Value;
            // The full modal is redrawn even if only one key changed, so every list is rebuilt and
            // its click handlers are attached again.
            RefreshGuildModal();
        }
    }
}
