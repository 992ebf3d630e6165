/*
 * Handles gameplay messages from the server. Each message arrives as a decoded dictionary, is read
 * through GetStr/GetInt/GetFloat/GetBool, and is then mostly passed on to the HUD as toasts,
 * modals, counters or boss bars, with a Debug.Log trace. Text for toasts is usually chosen in
 * order: a localization key, then the raw server text, then a default key. Some handlers share
 * state with each other. Map switching uses _isSwitchingMap, _pendingMapChangeTarget and
 * _suppressMapBannerUntilAway. The boss bar uses _bossNpcId and _bossMaxHp, which are set on
 * spawn, read on HP updates and cleared on kill. The AFK countdown is kept in _afkCoroutine.
 * Several handlers also set "received" flags for the AutoVerify logging.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using LordeZa;
using UnityEngine;
using UnityEngine.UI;
using Colyseus;

namespace LordeZa.Net
{
    /// <summary>
    /// Colyseus sunucusuna bağlanan istemci.
    /// </summary>
    public partial class SeaColyseusClient : MonoBehaviour
    {
        // ─── Server message handlers ───

        void ApplyActionItemState(Dictionary<string, object> m)
        {
            // The whole message goes to the HUD first; the open submenu is refreshed afterwards so
            // that an action menu already on screen shows the new state.
            _hud?.SetActionItemState(m);
            _hud?.RefreshOpenActionSubmenu();
        }

        void ApplyActionItemError(Dictionary<string, object> m)
        {
            // A true "silent" flag stops the toast completely; nothing else happens in this
            // handler.
            if (GetBool(m, "silent")) return;
            var errKey = GetStr(m, "errorKey");
            string err = GetStr(m, "error");
            // Text priority is the localized errorKey, then the raw error, then the default key.
            // For example, an empty errorKey with error "busy" shows "busy".
            string msg = errKey.Length > 0 ? SeaI18n.T(errKey) : (err.Length > 0 ? err : SeaI18n.T("action_item_error_default"));
            _hud?.ShowToast(msg, 3f);
        }

        void ApplyActionItemUsed(Dictionary<string, object> m)
        {
            string itemKey = GetStr(m, "itemKey");
            int cooldownMs = GetInt(m, "cooldownMs");
            // A cooldown is set only when it is positive. A zero or missing cooldownMs leaves any
            // existing HUD cooldown as it is. The used-info step and the submenu refresh run even
            // for silent messages; only the toast is skipped.
            if (cooldownMs > 0) _hud?.SetActionItemCooldown(itemKey, cooldownMs);
            _hud?.ProcessActionItemUsedInfo(m);

            if (!GetBool(m, "silent"))
            {
                string msgKey = GetStr(m, "messageKey");
                string msg = GetStr(m, "message");
                // Uses the same priority chain as the error handler: messageKey, then message,
                // then the default key.
                string text = msgKey.Length > 0 ? SeaI18n.T(msgKey) : (msg.Length > 0 ? msg : SeaI18n.T("action_item_used_default"));
                _hud?.ShowToast(text, 3f);
            }
            // The refresh comes last so the open submenu reflects both the cooldown and the used
            // info applied above.
            _hud?.RefreshOpenActionSubmenu();
        }

        void ApplySpeedtonesUsed(Dictionary<string, object> m)
        {
            string shipId = GetStr(m, "shipId");
            // An empty shipId means the effect belongs to the local player's own session.
            if (shipId.Length == 0) shipId = _ownSessionId;
            int dur = GetInt(m, "durationMs");
            // A missing or non-positive duration falls back to 4000 ms for the visual effect.
            if (dur <= 0) dur = 4000;
            PlaySpeedtonesFx(shipId, dur);
            // The end time is wall-clock now plus the duration clamped to 500..60000 ms, while the
            // effect above got the unclamped value. For example, durationMs 90000 plays the effect
            // for 90000 ms, but the HUD buff ends 60000 ms from now.
            long until = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + Mathf.Clamp(dur, 500, 60000);
            // The same end time is stored in _lastHudSpeedtonesEndsAt and sent to the HUD, so both
            // hold one value.
            _lastHudSpeedtonesEndsAt = until;
            _hud?.SyncSpeedtonesBuff(until);
            Debug.Log($"SPEEDTONES_USED shipId={shipId} durationMs={dur}");
        }

        void ApplyAsklepiosUsed(Dictionary<string, object> m)
        {
            string shipId = GetStr(m, "shipId");
            if (shipId.Length == 0) shipId = _ownSessionId;

            int heal = GetInt(m, "healAmount");

            // The effect plays whatever the heal amount is, including zero.
            PlayTritonBlessingFx(shipId);

            // Floating text appears only for a positive heal on a ship view that is found in
            // _shipViews and passes the bare `v` test. That test rejects a null or destroyed Unity
            // object.
            if (heal > 0 && _shipViews.TryGetValue(shipId, out var v) && v)
            {
                // N0 adds group separators and no decimals, so a heal of 12500 shows as "+12,500"
                // under an English culture.
                SpawnTextFloat(v.transform.position, $"+{heal:N0}",
                    new Color(0.27f, 1f, 0.47f));
            }

            Debug.Log($"ASKLEPIOS_USED shipId={shipId} heal={heal}");
        }

        void ApplySkyfireUsed(Dictionary<string, object> m)
        {
            // The whole message goes to the effect routine; the log line only reads three of its
            // fields.
            PlaySkyfireFx(m);
            Debug.Log($"SKYFIRE_USED shipId={GetStr(m, "shipId")} target={GetStr(m, "targetId")} variant={GetStr(m, "variant")}");
        }

        void ShowAfkWarning(Dictionary<string, object> m)
        {
            // A missing or zero "remainingSec" becomes 10 seconds; the time is then held at 1..60.
            int remainSec = GetInt(m, "remainingSec");
            if (remainSec <= 0) remainSec = 10;
            remainSec = Mathf.Clamp(remainSec, 1, 60);
            // A running countdown is stopped before a new one starts, so repeated warnings restart
            // the timer instead of running two countdowns side by side.
            if (_afkCoroutine != null) StopCoroutine(_afkCoroutine);
            // The IEnumerator instance is kept so that StopCoroutine later gets the same object
            // that was started.
            _afkCoroutine = AfkCountdown(remainSec);
            StartCoroutine(_afkCoroutine);
            Debug.Log($"AFK_WARNING remainingSec={remainSec}");
        }

        void DismissAfkWarning(object _)
        {
            // The field is cleared after stopping so a later warning does not stop an enumerator
            // again. The message argument is ignored.
            if (_afkCoroutine != null) { StopCoroutine(_afkCoroutine); _afkCoroutine = null; }
            Debug.Log("AFK_WARNING_CANCEL");
        }

        void ShowServerResetWarning(Dictionary<string, object> m)
        {
            // Server restart tahmini: tier key (10m/5m/1m/10s) gelir, label preserved
            var tierKey = GetStr(m, "key");
            var tierLabel = GetStr(m, "label");

            // Known tier keys map to localized strings. An unknown key shows the server's label as
            // given, and with no label it shows the generic "soon" text. For example, key "30s"
            // with label "30 sn" shows "30 sn".
            var timeStr = tierKey == "10m" ? SeaI18n.T("server_reset_time_10m")
                        : tierKey == "5m"  ? SeaI18n.T("server_reset_time_5m")
                        : tierKey == "1m"  ? SeaI18n.T("server_reset_time_1m")
                        : tierKey == "10s" ? SeaI18n.T("server_reset_time_10s")
                        : (tierLabel.Length > 0 ? tierLabel : SeaI18n.T("server_reset_time_soon"));

            // ApplyTmpl fills the "time" placeholder of the localized template with the chosen
            // string.
            var msg = ApplyTmpl(SeaI18n.T("server_reset_warning_toast"),
                ("time", timeStr));
            // Warning toast — 8s gösterim, ignoreCooldown — her tier hak toast'lanır
            _hud?.ShowToast(msg, 8f, /*ignoreCooldown*/ true);
            Debug.Log($"SERVER_RESET_WARNING key={tierKey}");
        }

        void OnRenameShipResult(Dictionary<string, object> m)
        {
            bool ok = GetBool(m, "ok");
            string name = GetStr(m, "displayName");
            // "displayName" is preferred over "name", and "message" is preferred over "error".
            if (name.Length == 0) name = GetStr(m, "name");
            string msg = GetStr(m, "message");
            if (msg.Length == 0) msg = GetStr(m, "error");

            // On success with a name, the toast is the name itself. Otherwise any message is
            // shown, and success with an empty name also falls through to the message. When both
            // are empty, only the log line remains.
            if (ok && name.Length > 0)
                _hud?.ShowToast(name, 3.5f);
            else if (msg.Length > 0)
                _hud?.ShowToast(msg, 3.5f);

            Debug.Log($"RENAME_SHIP_RESULT ok={ok} display='{name}'");
        }

        void OnPlayerSunk(Dictionary<string, object> msg)
        {
            string attackerName = GetStr(msg, "attackerName");
            // The guild tag is trimmed so a tag made only of spaces counts as missing.
            string attackerGuildTag = GetStr(msg, "attackerGuildTag").Trim();
            int attackerHp = GetInt(msg, "attackerHitPoints");
            // When the hit-points field is zero, the battle-points field is used instead.
            if (attackerHp == 0) attackerHp = GetInt(msg, "attackerBattlePoints");
            // The label takes the form "Name [TAG]" only when both parts are present, e.g. "Ahab"
            // and "SEA" give "Ahab [SEA]". A tag without a name gives an empty label.
            string attackerLabel = attackerGuildTag.Length > 0 && attackerName.Length > 0
                ? attackerName + " [" + attackerGuildTag + "]"
                : attackerName;

            // Both death flags are set before the modal opens.
            _isDead = true;
            _playerSunkReceived = true;
            SeaAudioManager.Instance?.PlaySink(1f);

            // Respawn just sends the request and the modal stays open until a respawn message
            // arrives. Exit hides the modal first, then runs ReturnToLogin as a coroutine.
            _hud?.ShowDeathModal(attackerLabel, attackerHp,
                onRespawn: () => SendRespawn(),
                onExitToLogin: () => { _hud?.HideDeathModal(); StartCoroutine(ReturnToLogin()); });

            Debug.Log($"PLAYER_SUNK attacker='{attackerLabel}' hp={attackerHp}");
        }

        void OnRespawned(Dictionary<string, object> msg)
        {
            _isDead = false;
            _respawnReceived = true;

            _hud?.HideDeathModal();

            int respMapId = GetInt(msg, "mapId");
            Debug.Log($"RESPAWNED mapId={respMapId}");
            // A map switch starts only when the server names a positive map id that differs from
            // the current one. The spawn position is passed as 0,0.
            if (respMapId > 0 && respMapId != _currentMapId)
            {
                StartCoroutine(DoMapSwitch(respMapId, 0f, 0f));
            }
        }

        void OnMapChangeMsg(Dictionary<string, object> msg)
        {
            int newMapId = GetInt(msg, "mapId");
            // A non-positive map id returns early without touching any switching state.
            if (newMapId <= 0) return;
            // A negative fuel cost is raised to 0, so it can never block travel.
            var travelCost = Math.Max(0, GetInt(msg, "travelFuelCost"));
            // Shared fuel is updated from this message before the comparison, so the check uses
            // the server's latest value.
            ApplySharedFuelFromTransit(msg);
            // With too little fuel, for example 3 held against a cost of 5, the switch is dropped.
            // The switching and banner flags are reset and no coroutine starts.
            if (_sharedFuel < travelCost)
            {
                Debug.Log($"[SeaNet] map_change BLOCKED — insufficient fuel (have {_sharedFuel}, need {travelCost})");
                _isSwitchingMap = false;
                _suppressMapBannerUntilAway = false;
                return;
            }
            // The pending target is cleared before the switch coroutine starts; OnSessionReplaced
            // reads this field together with _isSwitchingMap.
            _pendingMapChangeTarget = 0;
            StartCoroutine(DoMapSwitch(newMapId,
                GetFloat(msg, "spawnX"),
                GetFloat(msg, "spawnY")));
        }

        private void OnMapChangeDenied(Dictionary<string, object> msg)
        {
            // Resets the same three pieces of switching state as the rejected handler, but always
            // shows the fixed denied text.
            _isSwitchingMap = false;
            _pendingMapChangeTarget = 0;
            _suppressMapBannerUntilAway = false;
            _hud?.ShowToast(SeaI18n.T("map_change_denied_message"), 4.8f);
        }

        private void OnMapChangeRejected(Dictionary<string, object> msg)
        {
            _isSwitchingMap = false;
            _pendingMapChangeTarget = 0;
            _suppressMapBannerUntilAway = false;
            var reason = GetStr(msg, "reason");
            // A non-empty reason is treated as a localization key and passed to SeaI18n.T, not
            // shown as raw text.
            var key = reason.Length > 0 ? SeaI18n.T(reason) : SeaI18n.T("map_change_denied_message");
            _hud?.ShowToast(key, 4.8f);
            Debug.Log($"MAP_CHANGE_REJECTED reason={reason}");
        }

        void OnChatMessage(Dictionary<string, object> msg)
        {
            string channel = GetStr(msg, "channel");
            string nickname = GetStr(msg, "nickname");
            string text = GetStr(msg, "text");
            // Every chat message goes to the chat panel. A toast appears only for system messages
            // (6 s, skipping the toast cooldown) or for the "global" and "sohbet" channels.
            // "isSystem" must be a boxed bool true; a string "true" does not count.
            _hud?.AddChatMessage(msg);
            if (msg.TryGetValue("isSystem", out var sys) && sys is bool isSys && isSys)
            {
                _hud?.ShowToast("[SİSTEM] " + text, 6f, true);
            }
            else if (channel == "global" || channel == "sohbet")
            {
                _hud?.ShowToast(nickname + ": " + text, 4f);
            }
            Debug.Log($"CHAT ch={channel} nick='{nickname}' text='{text}'");
        }

        void OnChatCommandResult(Dictionary<string, object> msg)
        {
            string msgText = GetStr(msg, "message");
            if (msgText.Length > 0)
                _hud?.ShowToast(msgText, 3.5f);
        }

        void OnChatSystemNotice(Dictionary<string, object> msg)
        {
            string msgText = GetStr(msg, "message");
            if (msgText.Length > 0)
                _hud?.ShowToast(msgText, 5f, true);
        }

        void OnPlayerMuteStatus(Dictionary<string, object> msg)
        {
            _hud?.SetMuteStatus(msg);
        }

        void OnChatIgnoreList(Dictionary<string, object> msg)
        {
            // A HashSet drops duplicates. Each entry is parsed from its string form, so numbers
            // and numeric strings both count, while nulls, non-numbers and ids ≤ 0 are skipped.
            // For example, [5, "5", "x", 0] gives {5}. A missing or non-list field still sends an
            // empty set, which replaces the HUD's list.
            var ids = new HashSet<int>();
            if (msg.TryGetValue("ignoredPlayerIds", out var raw)
                && raw is System.Collections.IList listRaw)
            {
                foreach (var item in listRaw)
                {
                    if (item == null) continue;
                    if (int.TryParse(item.ToString(), out var pid) && pid > 0) ids.Add(pid);
                }
            }
            _hud?.SetChatIgnoreList(ids);
            Debug.Log($"CHAT_IGNORE_LIST count={ids.Count}");
        }

        void OnChatRoomState(Dictionary<string, object> msg)
        {
            _hud?.SetChatRoomState(msg);
        }

        void OnChatRoomUsersResult(Dictionary<string, object> msg)
        {
            _hud?.SetChatRoomUsers(msg);
        }

        void OnChatHistory(Dictionary<string, object> msg)
        {
            _hud?.LoadChatHistory(msg);
            // The flag is set only after the HUD has loaded the history.
            _chatHistoryReceived = true;
            if (SeaConnectionConfig.AutoVerify) Debug.Log("CHAT_HISTORY_RECEIVED (gerçek server yanıtı)");
        }

        void OnIslandLayout(Dictionary<string, object> msg)
        {
            // The layout goes to the world islands and the HUD before the guild flags are applied,
            // so the flags step runs after the HUD has the layout.
            _worldIslands?.ApplyLayout(msg);
            _hud?.SetIslandLayout(msg);
            ApplyGuildIslandFlagsFromHud();
            _islandLayoutReceived = true;
            if (SeaConnectionConfig.AutoVerify) Debug.Log("ISLAND_LAYOUT_RECEIVED (gerçek server yanıtı)");
        }

        void OnSessionReplaced(object _)
        {
            // Harita göçü sırasında gelen SessionReplaced yok sayılır.
            if (_isSwitchingMap || _pendingMapChangeTarget > 0)
            {
                Debug.Log("SESSION_REPLACED ignored (map switch handover)");
                return;
            }
            Debug.Log("SESSION_REPLACED — oturum başka cihazdan alındı");
            // The modal's first callback does nothing and its second quits the application.
            _hud?.ShowDisconnectModal(SeaI18n.T("session_replaced_message"),
                () => { },
                () => Application.Quit());
        }

        void OnSupporterHudScaleMessage(object msg)
        {
            // The message arrives untyped; a non-dictionary or a missing "hudScale" key changes
            // nothing.
            var map = msg as Dictionary<string, object>;
            if (map != null && map.TryGetValue("hudScale", out var raw))
            {
                // The value is parsed from its string form with float.TryParse, which uses the
                // current culture. It is clamped and saved to settings even when there is no HUD;
                // only applying it to the CanvasScaler needs _hud.
                if (float.TryParse(raw.ToString(), out float scale))
                {
                    scale = SeaGraphicsSettings.ClampHudScale(scale);
                    var cur = SeaGraphicsSettings.Read();
                    cur.hudUserScale = scale;
                    SeaGraphicsSettings.Save(cur);
                    if (_hud != null)
                        SeaGraphicsSettings.ApplyHudScale(scale, _hud.GetComponent<UnityEngine.UI.CanvasScaler>());
                }
            }
        }

        void OnSpyConfigMessage(Dictionary<string, object> m)
        {
            _hud?.SetSpyConfig(m);
        }

        void OnSpyListStateMessage(Dictionary<string, object> m)
        {
            _hud?.ShowSpyModal(m);
            // The flag is set after the modal is shown.
            _spyListStateReceived = true;
            if (SeaConnectionConfig.AutoVerify) Debug.Log("SPY_LIST_STATE_RECEIVED (gerçek server yanıtı)");
        }

        void OnSpySearchResultsMessage(Dictionary<string, object> m)
        {
            _hud?.SetSpySearchResults(m);
        }

        void OnSpyLocateResultMessage(Dictionary<string, object> m)
        {
            bool found = GetBool(m, "found");
            string name = GetStr(m, "playerName");
            // When the player is not found, a fixed toast is shown and the coordinates are never
            // read.
            if (!found)
            {
                _hud?.ShowToast(SeaI18n.T("spy_not_found"), 3.5f);
                return;
            }

            float x = GetFloat(m, "x");
            float y = GetFloat(m, "y");
            int mapId = GetInt(m, "mapId");
            // Coordinates are cast to int, which truncates toward zero: 123.9 shows "123" and -4.7
            // shows "-4".
            string msg = ApplyTmpl(SeaI18n.T("spy_found_message"),
                ("name", name),
                ("x", ((int)x).ToString()),
                ("y", ((int)y).ToString()),
                ("map", mapId.ToString()));
            _hud?.ShowToast(msg, 5f);
            Debug.Log($"SPY_LOCATE found='{name}' x={x} y={y} map={mapId}");
        }

        void OnSpyErrorMessage(Dictionary<string, object> m)
        {
            string err = GetStr(m, "error");
            if (err.Length > 0) _hud?.ShowToast(err, 3f);
        }

        void OnFireFeedbackMessage(Dictionary<string, object> m)
        {
            // The key is trimmed, so a key made only of spaces falls back to the raw message. Each
            // "{key}" in the localized text is replaced from "params" only when params is a
            // Dictionary<string, object>, and null values become empty. For example, "Need {n}"
            // with n=2 gives "Need 2".
            string mk = GetStr(m, "messageKey").Trim();
            string text;
            if (mk.Length > 0)
            {
                text = SeaI18n.T(mk);
                if (m.TryGetValue("params", out var prm) && prm is Dictionary<string, object> pm)
                {
                    foreach (var kv in pm)
                        text = text.Replace("{" + kv.Key + "}", kv.Value?.ToString() ?? "");
                }
            }
            else
            {
                text = GetStr(m, "message");
                if (text.Length == 0) text = SeaI18n.T("fire_no_cannon");
            }
            _hud?.ShowToast(text, 3f);
        }

        void OnRepairErrorMessage(Dictionary<string, object> m)
        {
            string mk = GetStr(m, "messageKey").Trim();
            string text = mk.Length > 0 ? SeaI18n.T(mk) : GetStr(m, "message");
            // Any empty result, whether from a key or from the raw message, falls back to the
            // default key.
            if (text.Length == 0) text = SeaI18n.T("repair_error_under_fire");
            _hud?.ShowToast(text, 3f);
        }

        void OnNpcRewardMessage(Dictionary<string, object> m)
        {
            // Amounts are read as floats into doubles, and only positive ones are listed.
            double xp = GetFloat(m, "xp");
            double gold = GetFloat(m, "gold");
            double pearls = GetFloat(m, "pearls");
            string targetName = GetStr(m, "targetName");
            if (targetName.Length == 0) targetName = SeaI18n.T("unknown_target");
            // Kind and source are lowercased and default to "npc" and "direct", so comparisons
            // below ignore case.
            string targetKind = GetStr(m, "targetKind").ToLowerInvariant();
            if (targetKind.Length == 0) targetKind = "npc";
            string source = GetStr(m, "source").ToLowerInvariant();
            if (source.Length == 0) source = "direct";
            string lootReceiver = GetStr(m, "lootReceiverName").Trim();

            var parts = new List<string>();
            if (xp > 0) parts.Add($"{FormatRwdNum(xp)} {SeaI18n.T("reward_unit_xp")}");
            if (gold > 0) parts.Add($"{FormatRwdNum(gold)} {SeaI18n.T("reward_unit_gold")}");
            if (pearls > 0) parts.Add($"{FormatRwdNum(pearls)} {SeaI18n.T("reward_unit_pearls")}");

            if (parts.Count > 0)
            {
                // Only "party_loot" and "party_xp_share" add a bracketed suffix, with the
                // recipient appended when one is named. For example, party_loot with receiver "X"
                // gives " [<loot label> - <recipient label>: X]". Other sources add nothing.
                string suffix = source == "party_loot"
                    ? (lootReceiver.Length > 0
                        ? " [" + SeaI18n.T("reward_source_party_loot") + " - " + SeaI18n.T("reward_loot_recipient_label") + ": " + lootReceiver + "]"
                        : " [" + SeaI18n.T("reward_source_party_loot") + "]")
                    : source == "party_xp_share"
                        ? (lootReceiver.Length > 0
                            ? " [" + SeaI18n.T("reward_source_party_xp_share") + " - " + SeaI18n.T("reward_loot_recipient_label") + ": " + lootReceiver + "]"
                            : " [" + SeaI18n.T("reward_source_party_xp_share") + "]")
                        : "";
                string rewardsText = string.Join(", ", parts);
                // "monster" uses its own template; every other kind uses the NPC template. The
                // suffix goes after the filled template.
                string toast = targetKind == "monster"
                    ? ApplyTmpl(SeaI18n.T("reward_monster_kill"),
                        ("targetName", targetName),
                        ("rewards", rewardsText)) + suffix
                    : ApplyTmpl(SeaI18n.T("reward_kill_npc_message"),
                        ("targetName", targetName),
                        ("rewards", rewardsText)) + suffix;
                _hud?.ShowToast(toast, 3.2f);
                Debug.Log($"REWARD_TOAST '{toast}'");
            }
            // The flag is set even when no amount was positive and no toast was shown.
            _killRewardReceived = true;
            if (SeaConnectionConfig.AutoVerify) Debug.Log("REWARD_REAL_EVENT (gerçek NPC kill → reward toast tetiklendi)");
        }

        void OnGlitterLootMessage(Dictionary<string, object> m)
        {
            string glitterId = GetStr(m, "glitterId");
            if (glitterId.Length > 0)
            {
                // Pickup tracking for this glitter id is cleared, as is the pending pickup id if
                // it matches, so the loot counts as no longer awaited.
                _pickupAttemptAt.Remove(glitterId);
                if (_pendingGlitterPickupId == glitterId) _pendingGlitterPickupId = null;
            }

            double dp = GetFloat(m, "dp");
            double xp = GetFloat(m, "xp");
            double pearls = GetFloat(m, "pearls");
            double gold = GetFloat(m, "gold");
            double crystals = GetFloat(m, "crystals");
            double mojos = GetFloat(m, "mojos");
            double speedtones = GetFloat(m, "speedtones");
            double powder = GetFloat(m, "powder");
            double shield = GetFloat(m, "shield");

            var parts = new List<string>();
            if (dp > 0) parts.Add($"{FormatRwdNum(dp)} {SeaI18n.T("reward_unit_dp")}");
            if (xp > 0) parts.Add($"{FormatRwdNum(xp)} {SeaI18n.T("reward_unit_xp")}");
            if (pearls > 0) parts.Add($"{FormatRwdNum(pearls)} {SeaI18n.T("reward_unit_pearls")}");
            if (gold > 0) parts.Add($"{FormatRwdNum(gold)} {SeaI18n.T("reward_unit_gold")}");
            if (crystals > 0) parts.Add($"{FormatRwdNum(crystals)} {SeaI18n.T("reward_unit_crystal")}");
            if (mojos > 0) parts.Add($"{FormatRwdNum(mojos)} {SeaI18n.T("reward_unit_mojo")}");
            if (speedtones > 0) parts.Add($"{FormatRwdNum(speedtones)} {SeaI18n.T("reward_unit_speedtones")}");
            if (powder > 0) parts.Add($"{FormatRwdNum(powder)} {SeaI18n.T("reward_unit_powder")}");
            if (shield > 0) parts.Add($"{FormatRwdNum(shield)} {SeaI18n.T("reward_unit_shield")}");

            // When no known field is positive, a generic "type"/"amount" pair is used, with the
            // type shown raw and not localized. If that is missing too, the toast is still shown
            // with an empty rewards list.
            if (parts.Count == 0 && m.ContainsKey("type") && m.ContainsKey("amount"))
            {
                parts.Add($"{FormatRwdNum(GetFloat(m, "amount"))} {GetStr(m, "type")}");
            }
            string msg = ApplyTmpl(SeaI18n.T("reward_glitter_message"),
                ("rewards", string.Join(", ", parts)));
            _hud?.ShowToast(msg, 3.2f);
            Debug.Log($"GLITTER_LOOT_TOAST dp={dp} xp={xp} gold={gold}");
        }

        void OnPlayerSinkRewardMessage(Dictionary<string, object> m)
        {
            double bp = GetFloat(m, "bp");
            bool capped = GetBool(m, "bpCapped");
            string victimName = GetStr(m, "victimName");
            if (victimName.Length == 0) victimName = SeaI18n.T("player_sink_victim_fallback");
            // A capped or non-positive bp uses the simple template, which leaves the bp amount
            // out.
            string toast = capped || bp <= 0
                ? ApplyTmpl(SeaI18n.T("player_sink_message_simple"), ("victim", victimName))
                : ApplyTmpl(SeaI18n.T("player_sink_message_template"),
                    ("victim", victimName), ("bp", FormatRwdNum(bp)));
            _hud?.ShowToast(toast, 3.5f);
            // The kill effect plays on the local player's own ship.
            PlayPlayerKillFxOnMyShip();
            Debug.Log($"PLAYER_SINK_REWARD victim='{victimName}' bp={bp} capped={capped}");
            _killRewardReceived = true;
            if (SeaConnectionConfig.AutoVerify) Debug.Log("PLAYER_SINK_REWARD_REAL_EVENT (gerçek oyuncu kill ödülü)");
        }

        void RelayAdmiralAnnounce(Dictionary<string, object> m)
        {
            string msg = GetStr(m, "message").Trim();
            string messageKey = GetStr(m, "messageKey").Trim();
            // The localized messageKey is preferred; the raw message is used only when the key is
            // empty.
            string text = messageKey.Length > 0 ? SeaI18n.T(messageKey) : msg;
            string name = GetStr(m, "name");
            string mapLabel = GetStr(m, "mapLabel");
            // The map label falls back from "mapLabel" to "map" before substitution.
            if (mapLabel.Length == 0) mapLabel = GetStr(m, "map");
            if (name.Length > 0) text = text.Replace("{name}", name);
            if (mapLabel.Length > 0) text = text.Replace("{map}", mapLabel);
            // Here params may be any non-generic IDictionary, which is looser than the
            // Dictionary<string, object> check in fire feedback.
            if (m.TryGetValue("params", out var prm) && prm is System.Collections.IDictionary dictPrm)
            {
                foreach (System.Collections.DictionaryEntry kv in dictPrm)
                    text = text.Replace("{" + kv.Key + "}", kv.Value?.ToString() ?? "");
            }
            // If any "{" is left after substitution and a raw message exists, the raw message
            // wins. For example, "{name} won {prize}" with no prize param shows msg. A literal "{"
            // in the text triggers this too.
            if (text.Contains("{") && msg.Length > 0) text = msg;
            // An empty result falls back to msg, and if that is also empty no toast is shown.
            if (text.Length == 0) text = msg;
            if (text.Length > 0)
                _hud?.ShowToast(text, 4.5f, true);
            Debug.Log($"ADMIRAL_ANNOUNCE '{text}' name='{name}' map='{mapLabel}'");
        }

        void OnSmMapStateMsg(Dictionary<string, object> m)
        {
            // bossActive counts only when it is a boxed bool true.
            var bossActive = m.TryGetValue("bossActive", out var b) && b is bool bb && bb;
            int kills = GetInt(m, "smallNpcKillCount");
            int required = GetInt(m, "requiredKills");
            // Required kills default to 200. The counter shows the remaining kills, floored at 0,
            // and is forced to 0 while the boss is active. For example, 150 of 200 kills shows 50,
            // and 250 shows 0.
            if (required <= 0) required = 200;
            _hud?.SetSmCounter(bossActive ? 0 : Mathf.Max(0, required - kills));
            Debug.Log($"SPECIAL_MAP_STATE bossActive={bossActive} kills={kills}/{required}");
        }

        void OnSmCounterMsg(Dictionary<string, object> m)
        {
            int kills = GetInt(m, "killCount");
            int required = GetInt(m, "requiredKills");
            if (required <= 0) required = 200;
            // Same remaining-kills maths as the state message, but without the boss check.
            _hud?.SetSmCounter(Mathf.Max(0, required - kills));
            Debug.Log($"SPECIAL_MAP_COUNTER kills={kills}/{required}");
        }

        void OnSmBossSpawnedMsg(Dictionary<string, object> m)
        {
            string name = GetStr(m, "bossName");
            int maxHp = GetInt(m, "bossMaxHp");
            // Max HP defaults to 50000. The id and max are stored for later HP messages, the bar
            // starts full, and the kill counter is set to 0.
            if (maxHp <= 0) maxHp = 50_000;
            _bossNpcId = GetStr(m, "bossNpcId");
            _bossMaxHp = maxHp;
            _hud?.SetBossHp(name, maxHp, maxHp);
            _hud?.SetSmCounter(0);
            Debug.Log($"SPECIAL_MAP_BOSS_SPAWNED name={name} npcId={_bossNpcId} maxHp={maxHp}");
        }

        void OnSmBossHpMsg(Dictionary<string, object> m)
        {
            int hp = GetInt(m, "bossHp");
            int maxHp = GetInt(m, "bossMaxHp");
            // A missing max HP falls back to the stored boss max.
            if (maxHp <= 0) maxHp = _bossMaxHp;
            string npcId = GetStr(m, "bossNpcId");
            string name = "";
            // The name comes first from the message's npc id, then from the stored boss id, using
            // nameTr when it is non-empty and name otherwise. It is "Boss" as a last resort.
            if (npcId.Length > 0 && _npcStates.TryGetValue(npcId, out var st))
                name = string.IsNullOrEmpty(st.nameTr) ? st.name : st.nameTr;
            if (name.Length == 0 && _bossNpcId.Length > 0 && _npcStates.TryGetValue(_bossNpcId, out var st2))
                name = string.IsNullOrEmpty(st2.nameTr) ? st2.name : st2.nameTr;
            if (name.Length == 0) name = "Boss";
            // The stored max is updated only when the resolved value is positive, so a zero never
            // overwrites it.
            if (maxHp > 0) _bossMaxHp = maxHp;
            _hud?.SetBossHp(name, hp, _bossMaxHp);
        }

        void OnSmBossKilledMsg(Dictionary<string, object> m)
        {
            string killer = GetStr(m, "killerName");
            if (killer.Length == 0) killer = "?";
            _hud?.ClearBossHp();
            // Boss state is reset so later HP messages do not reuse the old id or max. The counter
            // gets -1, a value separate from the 0 set while a boss is alive.
            _bossNpcId = "";
            _bossMaxHp = 0;
            _hud?.SetSmCounter(-1);
            string msg = ApplyTmpl(SeaI18n.T("special_map_boss_killed_message"), ("killer", killer));
            _hud?.ShowToast(msg, 5f, true);
            Debug.Log($"SPECIAL_MAP_BOSS_KILLED killer={killer}");
        }

        void OnSmRewardMsg(Dictionary<string, object> m)
        {
            double gold = GetFloat(m, "gold");
            double pearls = GetFloat(m, "pearls");
            double xp = GetFloat(m, "xp");
            var parts = new List<string>();
            if (gold > 0) parts.Add($"{FormatRwdNum(gold)} {SeaI18n.T("reward_unit_gold")}");
            if (pearls > 0) parts.Add($"{FormatRwdNum(pearls)} {SeaI18n.T("reward_unit_pearls")}");
            if (xp > 0) parts.Add($"{FormatRwdNum(xp)} {SeaI18n.T("reward_unit_xp")}");
            // With no positive amount there is no toast, but the log line still runs.
            if (parts.Count > 0) _hud?.ShowToast(string.Join(", ", parts), 4f);
            Debug.Log($"SPECIAL_MAP_REWARD gold={gold} pearls={pearls} xp={xp}");
        }

        void OnSmErrorMsg(Dictionary<string, object> m)
        {
            string readyMsg = GetStr(m, "message");
            // Only a non-empty message is shown; an empty one is dropped silently.
            if (readyMsg.Length > 0) _hud?.ShowToast(readyMsg, 4f);
        }

        void OnSmExitCancelledMsg(Dictionary<string, object> m)
        {
            var reason = GetStr(m, "reason");
            // A non-empty reason is shown raw; otherwise the localized default is shown.
            _hud?.ShowToast(reason.Length > 0 ? reason : SeaI18n.T("special_map_exit_cancelled"), 4f);
            Debug.Log($"SPECIAL_MAP_EXIT_CANCELLED reason={reason}");
        }
    }
}
