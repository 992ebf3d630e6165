using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Colyseus;
using LordeZa;
using LordeZa.Core;
using LordeZa.Core.Services;
using LordeZa.Gameplay;
using LordeZa.UI;
using LordeZa.Characters;
using UnityEngine;
using UnityEngine.Networking;

namespace LordeZa.Net
{
    /// <summary>
    /// Ana Colyseus oyun baglantisi.
    /// REST login -> token al -> Colyseus WS + room.join.
    /// </summary>
    public partial class SeaColyseusClient : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that takes the client from credentials to a rendered own ship. With skipLogin
        /// true it reuses the existing token, as when switching maps. A mapIdOverride of zero or
        /// below keeps the configured map. The spawn point is sent only when passSpawn is set.
        /// </summary>
        System.Collections.IEnumerator Connect(bool skipLogin, int mapIdOverride, bool passSpawn, float spawnX, float spawnY)
        {
            Debug.Log($"[SeaNet] WS={SeaConnectionConfig.WebSocketEndpoint} mapId={SeaConnectionConfig.MapId} skipLogin={skipLogin}");
            if (!skipLogin && !SeaConnectionConfig.HasCredentials)
            {
                ShowConnectError("Kullanıcı adı ve şifre gerekli.");
                yield break;
            }
            // A map switch has no credentials step, so it needs a token left from an earlier
            // login. Without one, the method stops here and shows no error on screen.
            if (skipLogin && string.IsNullOrEmpty(_token))
            {
                Debug.LogError("[SeaNet] map switch without token");
                yield break;
            }

            if (!skipLogin)
            {
                using (var req = new UnityWebRequest($"{SeaConnectionConfig.HttpBaseUrl}/api/auth/login", "POST"))
                {
                    // The JSON body is built by hand. Quote is relied on to escape the username
                    // and password so they form valid JSON string literals.
                    req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(
                        "{\"username\":" + Quote(SeaConnectionConfig.Username)
                        + ",\"password\":" + Quote(SeaConnectionConfig.Password) + "}"));
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.SetRequestHeader("Content-Type", "application/json");
                    yield return req.SendWebRequest();

                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogError($"[SeaNet] Login failed: result={req.result} code={req.responseCode} err={req.error} body={req.downloadHandler?.text}");
                        // A 401 response is reported as wrong credentials. Any other failure,
                        // including a network error with response code 0, shows the code and the
                        // error text.
                        ShowConnectError(req.responseCode == 401
                            ? "Kullanıcı adı veya şifre hatalı."
                            : $"Bağlantı hatası ({req.responseCode}). {req.error}");
                        yield break;
                    }

                    string json = req.downloadHandler.text;
                    // The token is read with a simple string lookup instead of a full JSON parse.
                    // A missing or empty token is treated as a failed login, even when the HTTP
                    // status was a success.
                    _token = ExtractJsonString(json, "token");
                    if (string.IsNullOrEmpty(_token))
                    {
                        ShowConnectError("Giriş başarısız (token yok).");
                        yield break;
                    }

                    Debug.Log($"SEA_LOGIN_OK tokenLen={_token.Length}");

                    // Ship geometry starts loading in parallel once the token is valid. The join
                    // does not wait for it.
                    StartCoroutine(LoadShipGeometry());
                    
                    // Interaktif girisx ise harita bilgisini guncelle
                    if (_interactiveLogin)
                    {
                        // Only an interactive login takes the server's last known map from the
                        // login response. A negative value, meaning the field is absent, leaves
                        // the configured map unchanged.
                        int login_map = ExtractJsonInt(json, "currentMap");
                        if (login_map >= 0)
                        {
                            SeaConnectionConfig.SetMapOverride(login_map);
                        }
                    }
                }
            }

            // An explicit map override is applied after the login map, so it wins over the map
            // returned at login.
            if (mapIdOverride > 0)
            {
                SeaConnectionConfig.SetMapOverride(mapIdOverride);
            }

            // The Client object is created once and reused on later calls such as map switches.
            // Its endpoint therefore stays fixed from the first connect.
            if (_client == null)
                _client = new Client(SeaConnectionConfig.WebSocketEndpoint);

            var opts = new Dictionary<string, object>
            {
                { "mapId", SeaConnectionConfig.MapId },
                { "token", _token },
            };
            // Only positive coordinates are sent. A zero or negative value on either axis drops
            // both coordinates, so the server picks the spawn point.
            if (passSpawn && spawnX > 0 && spawnY > 0)
            {
                opts["spawnX"] = spawnX;
                opts["spawnY"] = spawnY;
            }

            var pending = _client.JoinOrCreate<GameRoomState>("game", opts, SeaConnectionConfig.WsHeaders());
            float waited = 0f;
            // The join task is polled once per frame rather than awaited, because a coroutine
            // cannot await a Task. Unscaled delta is used so a paused or slowed timeScale cannot
            // stretch or freeze the 15 second limit.
            while (!pending.IsCompleted && waited < 15f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }

            // Reaching this point still incomplete means the 15 seconds ran out. The task is not
            // cancelled, so a late completion is simply ignored because nothing reads it
            // afterwards.
            if (!pending.IsCompleted)
            {
                ShowConnectError("Sunucuya bağlanılamadı (zaman aşımı).");
                yield break;
            }
            if (pending.IsFaulted)
            {
                // Task exceptions arrive wrapped in an AggregateException. GetBaseException
                // unwraps it to the inner cause so the message shown is meaningful. If there is no
                // exception, a fallback text is used.
                var ex = pending.Exception?.GetBaseException();
                Debug.LogError($"[SeaNet] Join failed: {ex}");
                ShowConnectError("Bağlantı hatası: " + (ex?.Message ?? "sunucu yanıt vermedi"));
                yield break;
            }

            // The session id is stored right away so that later state callbacks can pick out the
            // player's own entity.
            _room = pending.Result;
            _ownSessionId = _room.SessionId;
            SetGameplayVisible(true);
            if (_login != null)
            {
                _login.Hide();
                Debug.Log("LOGIN_OK_GAME_STARTED (login ekranı kapandı)");
            }
            // The flag is cleared only after a successful join, so later map switches never
            // re-apply the map from the login response.
            _interactiveLogin = false;
            Debug.Log($"JOINED roomId={_room.RoomId} sessionId={_room.SessionId} serializer={_room.SerializerId} mapId={SeaConnectionConfig.MapId}");
            // Handlers are registered right after the join and before the entity callbacks are
            // wired, so messages the server sends soon after joining have a receiver. The handlers
            // that take an empty lambda only acknowledge the message type and do nothing with it.
            SeaMessageRouter.Register(_room, this);
            _room.OnMessage<Dictionary<string, object>>("ammo_state", OnAmmoState);
            _room.OnMessage<Dictionary<string, object>>("action_item_state", OnActionItemState);
            _room.OnMessage<Dictionary<string, object>>("action_item_error", OnActionItemError);
            _room.OnMessage<Dictionary<string, object>>("action_item_used", OnActionItemUsed);
            _room.OnMessage<Dictionary<string, object>>("speedtones_used", OnSpeedTonesUsed);
            _room.OnMessage<Dictionary<string, object>>("asklepios_used", OnAsklepiosUsed);
            _room.OnMessage<Dictionary<string, object>>("skyfire_used", OnSkyfireUsed);
            _room.OnMessage<object>("runtime_db_hot_reload_applied", _ => { });
            _room.OnMessage<Dictionary<string, object>>("afk_warning", OnAfkWarning);
            _room.OnMessage<object>("afk_warning_cancel", OnAfkWarningCancel);
            _room.OnMessage<Dictionary<string, object>>("server_reset_warning", OnServerResetWarning);
            _room.OnMessage<Dictionary<string, object>>("rename_ship_result", OnRenameShipResult);
            _room.OnMessage<Dictionary<string, object>>("nav_grid", OnNavGrid);
            _room.OnMessage<Dictionary<string, object>>("player_sunk", OnPlayerSunk);
            _room.OnMessage<Dictionary<string, object>>("kill", OnSeaKill);
            _room.OnMessage<Dictionary<string, object>>("respawned", OnRespawned);
            _room.OnMessage<Dictionary<string, object>>("map_change", OnMapChange);
            _room.OnMessage<Dictionary<string, object>>("map_change_denied", OnMapChangeDenied);
            _room.OnMessage<Dictionary<string, object>>("map_change_rejected", OnMapChangeRejected);
            _room.OnMessage<Dictionary<string, object>>("chat_message", OnChatMessage);
            _room.OnMessage<Dictionary<string, object>>("chat_command_result", OnChatCommandResult);
            _room.OnMessage<Dictionary<string, object>>("chat_system_notice", OnChatSystemNotice);
            _room.OnMessage<Dictionary<string, object>>("player_mute_status", OnPlayerMuteStatus);
            _room.OnMessage<Dictionary<string, object>>("chat_ignore_list", OnChatIgnoreList);
            _room.OnMessage<Dictionary<string, object>>("chat_room_state", OnChatRoomState);
            _room.OnMessage<Dictionary<string, object>>("chat_room_users_result", OnChatRoomUsersResult);
            _room.OnMessage<Dictionary<string, object>>("chat_history", OnChatHistory);
            _room.OnMessage<Dictionary<string, object>>("island_layout", OnIslandLayoutMessage);
            _room.OnMessage<object>("session_replaced", OnSessionReplaced);
            _room.OnMessage<object>("ui_layout_state", OnUiLayoutState);
            _room.OnMessage<object>("pet_spawned", _ => { });
            _room.OnMessage<Dictionary<string, object>>("spy_config", OnSpyConfig);
            _room.OnMessage<Dictionary<string, object>>("spy_list_state", OnSpyListState);
            _room.OnMessage<Dictionary<string, object>>("spy_search_result", OnSpySearchResult);
            _room.OnMessage<Dictionary<string, object>>("spy_locate_result", OnSpyLocateResult);
            _room.OnMessage<Dictionary<string, object>>("spy_error", OnSpyError);
            _room.OnMessage<Dictionary<string, object>>("fire_error", OnFireError);
            _room.OnMessage<Dictionary<string, object>>("repair_error", OnRepairError);
            _room.OnMessage<Dictionary<string, object>>("reward", OnReward);
            _room.OnMessage<Dictionary<string, object>>("glitter_loot", OnGlitterLoot);
            _room.OnMessage<Dictionary<string, object>>("player_sink_reward", OnPlayerSinkReward);
            _room.OnMessage<Dictionary<string, object>>("admiral:announce", OnAdmiralAnnounce);
            _room.OnMessage<object>("admiral:spawned", _ => { });
            _room.OnMessage<object>("elite_points_gained", OnEliteUnusedChanged);
            _room.OnMessage<object>("battle_points_gained", OnBattlePointsGained);
            _room.OnMessage<Dictionary<string, object>>("specialMap:state", OnSpecialMapState);
            _room.OnMessage<Dictionary<string, object>>("specialMap:counterUpdate", OnSpecialMapCounterUpdate);
            _room.OnMessage<Dictionary<string, object>>("specialMap:bossSpawned", OnSpecialMapBossSpawned);
            _room.OnMessage<Dictionary<string, object>>("specialMap:bossDamaged", OnSpecialMapBossDamaged);
            _room.OnMessage<Dictionary<string, object>>("specialMap:bossKilled", OnSpecialMapBossKilled);
            _room.OnMessage<Dictionary<string, object>>("specialMap:rewardReceived", OnSpecialMapRewardReceived);
            _room.OnMessage<Dictionary<string, object>>("specialMap:error", OnSpecialMapError);
            _room.OnMessage<Dictionary<string, object>>("specialMap:exitCancelled", OnSpecialMapExitCancelled);
            _room.OnMessage<Dictionary<string, object>>("event_state", OnEventState);
            _room.OnMessage<Dictionary<string, object>>("event:boss:announce", OnEventBossAnnounce);
            _room.OnMessage<Dictionary<string, object>>("event:glitter:reward", OnEventGlitterReward);
            _room.OnMessage<Dictionary<string, object>>("event:drop:announce", OnEventDropAnnounce);
            _room.OnMessage<Dictionary<string, object>>("event:drop:personal", OnEventDropPersonal);
            _room.OnMessage<Dictionary<string, object>>("triton_blessing_used", OnTritonBlessingUsed);
            _room.OnMessage<Dictionary<string, object>>("boarding_result", OnBoardingResult);
            _room.OnMessage<Dictionary<string, object>>("quest_state", OnQuestState);
            _room.OnMessage<Dictionary<string, object>>("quest_completed", OnQuestCompleted);
            _room.OnMessage<Dictionary<string, object>>("quest_claimed", OnQuestClaimed);
            _room.OnMessage<Dictionary<string, object>>("quest_cancelled", OnQuestCancelled);
            _room.OnMessage<Dictionary<string, object>>("quest_error", OnQuestError);
            _room.OnMessage<Dictionary<string, object>>("guild_state", OnGuildState);
            _room.OnMessage<object>("guild_island_world_tags", OnGuildIslandWorldTags);
            _room.OnMessage<Dictionary<string, object>>("guild_search_results", OnGuildSearchResults);
            _room.OnMessage<Dictionary<string, object>>("guild_feedback", OnGuildFeedback);
            _room.OnMessage<Dictionary<string, object>>("guild_application_accepted", OnGuildApplicationAccepted);
            _room.OnMessage<Dictionary<string, object>>("guild_kicked_notice", OnGuildKickedNotice);
            _room.OnMessage<Dictionary<string, object>>("guild_metadata_changed", OnGuildMetadataChanged);
            _room.OnMessage<Dictionary<string, object>>("guild_diplomacy_changed", OnGuildDiplomacyChanged);
            _room.OnMessage<Dictionary<string, object>>("guild_relations_state", OnGuildRelationsState);
            _room.OnMessage<Dictionary<string, object>>("guild_error", OnGuildError);
            _room.OnMessage<Dictionary<string, object>>("guild_island_overview", OnGuildIslandOverview);
            _room.OnMessage<object>("guild_island_action_result", OnGuildIslandActionResult);
            _room.OnMessage<Dictionary<string, object>>("guild_island_captured", OnGuildIslandCaptured);
            _room.OnMessage<Dictionary<string, object>>("guild_island_capture_announcement",
                OnGuildIslandCaptureAnnouncement);
            _room.OnMessage<Dictionary<string, object>>("guild_island_siege_progress", OnGuildIslandSiegeProgress);
            _room.OnMessage<Dictionary<string, object>>("guild_siege_alert", OnGuildSiegeAlert);
            _room.OnMessage<Dictionary<string, object>>("party_invited", OnPartyInvited);
            _room.OnMessage<Dictionary<string, object>>("party_invite_sent", OnPartyInviteSent);
            _room.OnMessage<object>("party_joined", OnPartyJoined);
            _room.OnMessage<object>("party_invitation_rejected", OnPartyInvitationRejected);
            _room.OnMessage<Dictionary<string, object>>("party_member_joined", OnPartyMemberJoined);
            _room.OnMessage<object>("party_member_left", OnPartyMemberLeft);
            _room.OnMessage<object>("party_kicked", OnPartyKicked);
            _room.OnMessage<object>("party_left", OnPartyLeft);
            _room.OnMessage<Dictionary<string, object>>("party_loot_mode_changed", OnPartyLootModeChanged);
            _room.OnMessage<Dictionary<string, object>>("party_loot_mode_set", OnPartyLootModeSet);
            _room.OnMessage<object>("party_leadership_transferred", OnPartyLeadershipTransferred);
            _room.OnMessage<object>("party_leader_changed", OnPartyLeaderChanged);
            _room.OnMessage<object>("party_invitation_expired", OnPartyInvitationExpired);
            _room.OnMessage<Dictionary<string, object>>("party_error", OnPartyError);
            _room.OnMessage<Dictionary<string, object>>("party_state", OnPartyState);
            _room.OnMessage<Dictionary<string, object>>("market_state", OnMarketState);
            _room.OnMessage<Dictionary<string, object>>("market_error", OnMarketError);
            _room.OnMessage<Dictionary<string, object>>("market_buy_result", OnMarketBuyResult);
            _room.OnMessage<Dictionary<string, object>>("market_sell_result", OnMarketSellResult);
            _room.OnMessage<Dictionary<string, object>>("auction_state", OnAuctionState);
            _room.OnMessage<Dictionary<string, object>>("auction_bid_result", OnAuctionBidResult);
            _room.OnMessage<Dictionary<string, object>>("auction_win_notification", OnAuctionWinNotification);
            _room.OnMessage<Dictionary<string, object>>("auction_buy_now_result", OnAuctionBuyNowResult);
            _room.OnMessage<Dictionary<string, object>>("depot_state", OnDepotState);
            _room.OnMessage<Dictionary<string, object>>("depot_error", OnDepotError);
            _room.OnMessage<Dictionary<string, object>>("code_redeem_result", OnCodeRedeemResult);
            _room.OnMessage<Dictionary<string, object>>("captain_skill_state", OnCaptainSkillState);
            _room.OnMessage<Dictionary<string, object>>("captain_skill_upgraded", OnCaptainSkillUpgraded);
            _room.OnMessage<Dictionary<string, object>>("captain_skill_reset_done", OnCaptainSkillResetDone);
            _room.OnMessage<Dictionary<string, object>>("captain_skill_error", OnCaptainSkillError);
            _room.OnMessage<Dictionary<string, object>>("buy_crystals_error", OnBuyCrystalsError);
            _room.OnMessage<Dictionary<string, object>>("crystal_balance_update", OnCrystalBalanceUpdate);
            _room.OnMessage<Dictionary<string, object>>("vip_status", OnVipStatus);
            _room.OnMessage<Dictionary<string, object>>("daily_login_state", OnDailyLoginState);
            _room.OnMessage<Dictionary<string, object>>("daily_login_claim_result", OnDailyLoginClaimResult);
            _room.OnMessage<Dictionary<string, object>>("logbook_entries", OnLogbookEntries);
            _room.OnMessage<Dictionary<string, object>>("talent_state", OnTalentState);
            _room.OnMessage<Dictionary<string, object>>("talent_upgraded", OnTalentUpgraded);
            _room.OnMessage<object>("talent_reset_done", OnTalentResetDone);
            _room.OnMessage<Dictionary<string, object>>("talent_error", OnTalentError);
            _room.OnMessage<Dictionary<string, object>>("elite_ship_saved", OnEliteShipSaved);
            _room.OnMessage<Dictionary<string, object>>("elite_ship_error", OnEliteShipError);
            _room.OnMessage<Dictionary<string, object>>("ranking_state", OnRankingState);
            _room.OnMessage<Dictionary<string, object>>("rate_limited", OnRateLimited);
            _room.OnMessage<Dictionary<string, object>>("pet_error", OnPetError);
            _room.OnMessage<Dictionary<string, object>>("ship_center_offsets_sync", OnShipCenterOffsetsSync);
            _room.OnMessage<Dictionary<string, object>>("combat_target", OnCombatTarget);
            _room.OnMessage<Dictionary<string, object>>("under_attack", OnUnderAttack);
            _room.OnMessage<Dictionary<string, object>>("damage_float", OnDamageFloat);
            _room.OnError += (code, message) => Debug.LogError($"Sea server error code={code} message={message}");
            _room.OnLeave += (code) =>
            {
                Debug.LogWarning($"Sea left room code={code}");
                // Close code 1000 is a normal closure, so only other codes are logged as a
                // server-side leave. The _disposed check skips all of this when the leave comes
                // from this client being torn down.
                if (!_disposed && code != 1000)
                    AppBootstrap.LogReconnect($"kind=server_left code={code}");

                if (!_disposed)
                {
                    Colyseus.WebSocketError normalized = SeaColyseusClient.NormalizeWebSocketCloseCode((int)code);
                    AppBootstrap.LogReconnect(
                        $"kind=ws_close rawCode={code} normalized={normalized}");
                    // Close codes classed as hard by SeaRuntimePolicy never trigger a reconnect.
                    // Any other code schedules one reconnect attempt after 0.8 seconds.
                    if (!SeaRuntimePolicy.IsHardWsCloseCode(normalized))
                    {
                        StartCoroutine(SeaSessionReconnectService.TriggerReconnectAfterDelay(this, 0.8f));
                    }
                    else
                    {
                        AppBootstrap.LogReconnect(
                            $"kind=ws_no_reconnect_hard_close code={normalized}");
                    }
                }
            };
            _room.OnStateChange += (state, isFirst) => Debug.Log($"STATE isFirst={isFirst} players={state?.players?.Count ?? 0}");
            WireEntityCallbacks();

            float waitedForBaseline = 0f;
            // The join alone does not mean the player can act. This waits until the own ship has
            // been rendered from room state, for at most COMBAT_RETENTION seconds of unscaled
            // time. The failure tag below assumes that limit is ten seconds.
            while (!_playerRendered && waitedForBaseline < COMBAT_RETENTION)
            {
                waitedForBaseline += Time.unscaledDeltaTime;
                yield return null;
            }
            if (!_playerRendered)
            {
                Fail("own_ship_not_rendered(10s)");
                // When a map switch times out here, its flags are cleared. Otherwise the client
                // would stay marked as switching, with the map banner suppressed, after the
                // attempt has already failed.
                if (_isSwitchingMap)
                {
                    _isSwitchingMap = false;
                    _suppressMapBannerUntilAway = false;
                }
                yield break;
            }

            // A reload time from the ship's equipment replaces the current value only when it is
            // positive. A zero or missing value keeps whatever was set before.
            if (_ownShip.equipment != null && _ownShip.equipment.reloadMs > 0)
                _reloadMs = _ownShip.equipment.reloadMs;

            Debug.Log($"MANUAL_MODE_ON otomatik hareket/ateş YOK; SOL TIK=hareket/hedef, ATEŞ butonu=ateş. autoVerify={SeaConnectionConfig.AutoVerify}");
            if (SeaConnectionConfig.AutoVerify) StartCoroutine(RunVerify());
        }
    }
}
