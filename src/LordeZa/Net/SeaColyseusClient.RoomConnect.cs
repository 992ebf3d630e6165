/*
 * Logs in over HTTP for a JWT, joins the Colyseus "game" room with that token and the chosen map
 * id, and binds every server message type to its handler on the partial class. RunConnect runs as
 * a coroutine and carries its state in shared fields: _token and _client carry over to later
 * calls, and _room is set only after a successful join. After joining it waits for the entity
 * callbacks to raise _playerRendered before the session counts as ready. With AutoVerify on,
 * RunVerify then polls the ten operator-control flags that VerifyReady and VerifyMissing read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Colyseus;
using Colyseus.Schema;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace LordeZa.Net
{
    /// <summary>
    /// Baseline: fetch JWT → OK, join WS → OK, own Ship readable, Fire key+button.
    /// Default: no movement, no fire — operator controls with Space / Fire button.
    /// Verify keys and automation are gated by AutoVerify in SeaConnectionConfig.
    /// </summary>
    public partial class SeaColyseusClient : MonoBehaviour
    {
        /// <summary>
        /// Coroutine that performs one full connect. With skipLogin it reuses the stored _token and
        /// skips the HTTP login, as for a map switch. A mapIdOverride of -1 (the default) or 0
        /// leaves the configured map unchanged. Each failure path shows or logs an error and ends
        /// the coroutine with yield break, so no room is stored.
        /// </summary>
        IEnumerator RunConnect(int mapIdOverride = -1, float spawnX = 0f, float spawnY = 0f,
            bool passSpawn = false, bool skipLogin = false)
        {
            Debug.Log($"[SeaNet] WS={SeaConnectionConfig.WebSocketEndpoint} mapId={SeaConnectionConfig.MapId} skipLogin={skipLogin}");

            // Credentials are only required when a login will actually be sent; a map switch with
            // skipLogin bypasses this check.
            if (!skipLogin && !SeaConnectionConfig.HasCredentials)
            {
                ShowConnectError("Kullanıcı adı ve şifre gerekli.");
                yield break;
            }

            // A map switch has no login step to obtain a token, so it cannot continue without one
            // saved by an earlier connect.
            if (skipLogin && string.IsNullOrEmpty(_token))
            {
                Debug.LogError("[SeaNet] map switch without token");
                yield break;
            }

            Dictionary<string, object> joinOpts;

            if (!skipLogin)
            {
                // The username and password each pass through Quote before being concatenated into
                // the JSON login body.
                var body = "{\"username\":" + Quote(SeaConnectionConfig.Username) +
                           ",\"password\":" + Quote(SeaConnectionConfig.Password) + "}";

                string resp = null;
                using (var req = new UnityWebRequest($"{SeaConnectionConfig.HttpBaseUrl}/api/auth/login", "POST")
                {
                    uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body)),
                    downloadHandler = new DownloadHandlerBuffer()
                })
                {
                    req.SetRequestHeader("Content-Type", "application/json");
                    // Yielding on the request suspends the coroutine until the HTTP round trip
                    // ends, so the frame loop keeps running during login.
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogError($"[SeaNet] Login failed: result={req.result} code={req.responseCode} err={req.error} body={req.downloadHandler?.text}");
                        // A 401 gets the wrong-credentials message. Any other failure shows the
                        // response code with the request error; for example, a refused connection
                        // shows code 0.
                        ShowConnectError(req.responseCode == 401 ? "Kullanıcı adı veya şifre hatalı."
                            : $"Bağlantı hatası ({req.responseCode}). {req.error}");
                        yield break;
                    }
                    resp = req.downloadHandler.text;
                }

                // The token is taken from the "token" field of the login response. If it comes
                // back empty, the attempt stops here before any WebSocket work.
                _token = ExtractJsonString(resp, "token");
                if (_token.Length == 0)
                {
                    ShowConnectError("Giriş başarısız (token yok).");
                    yield break;
                }

                Debug.Log($"SEA_LOGIN_OK tokenLen={_token.Length}");
                // Ship geometry loading starts in parallel and is not awaited; the join below
                // proceeds without it.
                StartCoroutine(LoadShipGeometry());

                if (_interactiveLogin)
                {
                    // Only an interactive login reads currentMap from the login response. Only a
                    // non-negative value becomes the map override, so the player rejoins the map
                    // the server reports.
                    var loginMapId = ExtractJsonInt(resp, "currentMap");
                    if (loginMapId >= 0)
                        SeaConnectionConfig.SetMapOverride(loginMapId);
                }
            }

            // Runs after the login-response override, so an explicit mapIdOverride from the caller
            // wins over currentMap.
            if (mapIdOverride > 0)
                SeaConnectionConfig.SetMapOverride(mapIdOverride);

            // The client is created once and then reused by later connects, such as map switches.
            _client ??= new Client(SeaConnectionConfig.WebSocketEndpoint);

            joinOpts = new Dictionary<string, object>
            {
                { "mapId", SeaConnectionConfig.MapId },
                { "token", _token },
            };
            // Spawn coordinates are sent only when the caller asks for them and both are strictly
            // positive. For example, spawnX=0 with spawnY=500 sends neither, and the server picks
            // the spawn.
            if (passSpawn && spawnX > 0f && spawnY > 0f)
            {
                joinOpts["spawnX"] = spawnX;
                joinOpts["spawnY"] = spawnY;
            }

            // The WebSocket headers from the config go with the join request alongside mapId and
            // token.
            var joinTask = _client.JoinOrCreate<GameRoomState>("game", joinOpts, SeaConnectionConfig.WsHeaders());
            float jt = 0f;
            // Polls once per frame in unscaled time, giving the join at most 15 seconds even if
            // timeScale is 0.
            while (!joinTask.IsCompleted && jt < 15f) { jt += Time.unscaledDeltaTime; yield return null; }
            // After a timeout the task may still complete later. Its room is never used, because
            // _room is assigned only below, so it is left as soon as it joins.
            if (!joinTask.IsCompleted)
            {
                // OnlyOnRanToCompletion means the continuation touches Result only for a late
                // successful join, never for a faulted or cancelled one.
                joinTask.ContinueWith(t => t.Result.Leave(true), System.Threading.Tasks.TaskContinuationOptions.OnlyOnRanToCompletion);
                ShowConnectError("Sunucuya bağlanılamadı (zaman aşımı).");
                yield break;
            }
            if (joinTask.IsFaulted)
            {
                // GetBaseException unwraps the task's AggregateException to the actual cause. If
                // no exception is present, the generic no-response text is shown instead.
                var ex = joinTask.Exception?.GetBaseException();
                Debug.LogError($"[SeaNet] Join failed: {ex}");
                ShowConnectError($"Bağlantı hatası: {ex?.Message ?? "sunucu yanıt vermedi"}");
                yield break;
            }

            // From here on, the room and its session id are set, and the rest of the class can
            // send on _room.
            _room = joinTask.Result;
            _ownSessionId = _room.SessionId;

            SetGameplayVisible(true);
            if (_login != null)
            {
                _login.Hide();
                Debug.Log("LOGIN_OK_GAME_STARTED (login ekranı kapandı)");
            }
            // Cleared after a successful join, so later connects do not apply currentMap from a
            // login response unless _interactiveLogin is set again.
            _interactiveLogin = false;
            Debug.Log($"JOINED roomId={_room.RoomId} sessionId={_room.SessionId} serializer={_room.SerializerId} mapId={SeaConnectionConfig.MapId}");

            // Message handlers are registered right after the join and before the wait for the own
            // ship, so messages arriving during that wait already have a handler.
            SeaMessageRouter.Register(_room, this);

            _room.OnMessage<Dictionary<string, object>>("ammo_state",  d => ApplyAmmoState(d));
            _room.OnMessage<Dictionary<string, object>>("action_item_state",  d => ApplyActionItemState(d));
            _room.OnMessage<Dictionary<string, object>>("action_item_error",  d => ApplyActionItemError(d));
            _room.OnMessage<Dictionary<string, object>>("action_item_used",  d => ApplyActionItemUsed(d));
            _room.OnMessage<Dictionary<string, object>>("speedtones_used",   d => ApplySpeedtonesUsed(d));
            _room.OnMessage<Dictionary<string, object>>("asklepios_used",     d => ApplyAsklepiosUsed(d));
            _room.OnMessage<Dictionary<string, object>>("skyfire_used",       d => ApplySkyfireUsed(d));

            // hot-reload applied (server acks). The client should drop +
            // re-create currentMap from the fresh server MapState so any new
            // island layout / world_regions reflects to the operator.
            _room.OnMessage<object>("runtime_db_hot_reload_applied", _ =>
            {
                // The dispose call has its own try block, so a failure in it still lets
                // currentMap get cleared.
                Debug.Log("[SeaNet] runtime_db_hot_reload_applied — dropping currentMap;");
                try { ClearAllEntities(); } catch (Exception e) { Debug.LogError($"[SeaNet] disposeEntities error: {e}"); }
                // Setting the map id to 0 marks that no map is current until the next MapState
                // arrives.
                _currentMapId = 0;
                Debug.Log("[SeaNet] waiting for next MapState via normal broadcast");
            });

            _room.OnMessage<Dictionary<string, object>>("afk_warning", _ => ShowAfkWarning(_));
            _room.OnMessage<object>("afk_warning_cancel", _ => DismissAfkWarning(_));

            _room.OnMessage<Dictionary<string, object>>("server_reset_warning", _ => ShowServerResetWarning(_));

            // server → client rename result.
            _room.OnMessage<Dictionary<string, object>>("rename_ship_result", _ => OnRenameShipResult(_));
            // Navigation grid and kill messages go to the shared StaticHandlers instance rather
            // than to members of this class.
            _room.OnMessage<Dictionary<string, object>>("nav_grid", d => StaticHandlers.Instance.OnNavGrid(d));
            _room.OnMessage<Dictionary<string, object>>("player_sunk", _ => OnPlayerSunk(_));
            _room.OnMessage<Dictionary<string, object>>("kill", d => StaticHandlers.Instance.OnKill(d));
            _room.OnMessage<Dictionary<string, object>>("respawned", d => OnRespawned(d));

            // The map-change messages are bound as method groups, so each handler receives the
            // payload dictionary directly.
            _room.OnMessage<Dictionary<string, object>>("map_change", OnMapChangeMsg);
            _room.OnMessage<Dictionary<string, object>>("map_change_denied", OnMapChangeDenied);
            _room.OnMessage<Dictionary<string, object>>("map_change_rejected", OnMapChangeRejected);

            _room.OnMessage<Dictionary<string, object>>("chat_message", d => OnChatMessage(d));
            _room.OnMessage<Dictionary<string, object>>("chat_command_result", d => OnChatCommandResult(d));
            _room.OnMessage<Dictionary<string, object>>("chat_system_notice", d => OnChatSystemNotice(d));
            _room.OnMessage<Dictionary<string, object>>("player_mute_status", d => OnPlayerMuteStatus(d));
            _room.OnMessage<Dictionary<string, object>>("chat_ignore_list", d => OnChatIgnoreList(d));
            _room.OnMessage<Dictionary<string, object>>("chat_room_state", d => OnChatRoomState(d));
            _room.OnMessage<Dictionary<string, object>>("chat_room_users_result", d => OnChatRoomUsersResult(d));
            _room.OnMessage<Dictionary<string, object>>("chat_history", d => OnChatHistory(d));

            _room.OnMessage<Dictionary<string, object>>("island_layout", d => OnIslandLayout(d));

            // The session_replaced payload is taken as a plain object, and OnSessionReplaced
            // receives it unchanged.
            _room.OnMessage<object>("session_replaced", OnSessionReplaced);

            // A UI layout message first applies the HUD scale and then asks the server for a fresh
            // island layout. The reply comes back as island_layout, handled above.
            _room.OnMessage<object>("ui_layout_state", _ =>
            {
                OnSupporterHudScaleMessage(_);
                Debug.Log("[SeaNet] ui_layout_state received — requesting fresh island_layout");
                try
                {
                    // Any exception from this send is swallowed; by then the HUD scale has already
                    // been applied.
                    _room.Send("island_layout_request", "refresh");
                }
                catch { }
            });

            _room.OnMessage<object>("pet_spawned", _ =>
            {
                Debug.Log("[SeaNet] pet_spawned received — player spawned a marauder pet.");
            });

            // Each spy message goes to its own handler with the full payload.
            _room.OnMessage<Dictionary<string, object>>("spy_config", OnSpyConfigMessage);
            _room.OnMessage<Dictionary<string, object>>("spy_list_state", OnSpyListStateMessage);
            _room.OnMessage<Dictionary<string, object>>("spy_search_result", OnSpySearchResultsMessage);
            _room.OnMessage<Dictionary<string, object>>("spy_locate_result", OnSpyLocateResultMessage);
            _room.OnMessage<Dictionary<string, object>>("spy_error", OnSpyErrorMessage);

            // attacks, maps, items, PvP, guilds, market, captain skill, monster events.
            _room.OnMessage<Dictionary<string, object>>("fire_error", OnFireFeedbackMessage);
            // Repair errors have their own handler, separate from fire_error's feedback handler.
            _room.OnMessage<Dictionary<string, object>>("repair_error", OnRepairErrorMessage);
            // Each reward and combat message goes to the handler that reads its payload shape.
            _room.OnMessage<Dictionary<string, object>>("reward", OnNpcRewardMessage);
            _room.OnMessage<Dictionary<string, object>>("glitter_loot", OnGlitterLootMessage);
            _room.OnMessage<Dictionary<string, object>>("player_sink_reward", OnPlayerSinkRewardMessage);
            // Admiral announcements are relayed through RelayAdmiralAnnounce. The spawn and points
            // messages that follow go to StaticHandlers.
            _room.OnMessage<Dictionary<string, object>>("admiral:announce", d => RelayAdmiralAnnounce(d));
            _room.OnMessage<object>("admiral:spawned", _ => StaticHandlers.Instance.OnAdmiralSpawned(_));
            _room.OnMessage<object>("elite_points_gained", _ => StaticHandlers.Instance.OnElitePointsGained(_));
            _room.OnMessage<object>("battle_points_gained", _ => StaticHandlers.Instance.OnBattlePointsGained(_));
            // Special-map messages each have a dedicated handler keyed by the event name after the
            // "specialMap:" prefix.
            _room.OnMessage<Dictionary<string, object>>("specialMap:state", OnSmMapStateMsg);
            _room.OnMessage<Dictionary<string, object>>("specialMap:counterUpdate", OnSmCounterMsg);
            _room.OnMessage<Dictionary<string, object>>("specialMap:bossSpawned", OnSmBossSpawnedMsg);
            _room.OnMessage<Dictionary<string, object>>("specialMap:bossDamaged", OnSmBossHpMsg);
            _room.OnMessage<Dictionary<string, object>>("specialMap:bossKilled", OnSmBossKilledMsg);
            _room.OnMessage<Dictionary<string, object>>("specialMap:rewardReceived", OnSmRewardMsg);
            _room.OnMessage<Dictionary<string, object>>("specialMap:error", OnSmErrorMsg);
            _room.OnMessage<Dictionary<string, object>>("specialMap:exitCancelled", OnSmExitCancelledMsg);
            // Event messages share the "event:" naming scheme but each is bound to its own Handle
            // method.
            _room.OnMessage<Dictionary<string, object>>("event_state", HandleEventState);
            _room.OnMessage<Dictionary<string, object>>("event:boss:announce", HandleBossAnnounce);
            _room.OnMessage<Dictionary<string, object>>("event:glitter:reward", HandleGlitterReward);
            _room.OnMessage<Dictionary<string, object>>("event:drop:announce", HandleDropAnnounce);
            _room.OnMessage<Dictionary<string, object>>("event:drop:personal", HandleDropPersonal);
            _room.OnMessage<Dictionary<string, object>>("triton_blessing_used", d => OnTritonBlessingUsed(d));
            _room.OnMessage<Dictionary<string, object>>("boarding_result", d => OnBoardingResult(d));
            _room.OnMessage<Dictionary<string, object>>("quest_state", d => OnQuestState(d));
            _room.OnMessage<Dictionary<string, object>>("quest_completed", d => OnQuestCompleted(d));
            _room.OnMessage<Dictionary<string, object>>("quest_claimed", d => OnQuestClaimed(d));
            _room.OnMessage<Dictionary<string, object>>("quest_cancelled", d => OnQuestCancelled(d));
            _room.OnMessage<Dictionary<string, object>>("quest_error", d => OnQuestError(d));
            _room.OnMessage<Dictionary<string, object>>("guild_state", d => OnGuildState(d));
            // This message and guild_island_action_result are received as plain objects rather
            // than dictionaries.
            _room.OnMessage<object>("guild_island_world_tags", d => OnGuildIslandWorldTags(d));
            _room.OnMessage<Dictionary<string, object>>("guild_search_results", d => OnGuildSearchResults(d));
            _room.OnMessage<Dictionary<string, object>>("guild_feedback", d => OnGuildFeedback(d));
            _room.OnMessage<Dictionary<string, object>>("guild_application_accepted", d => OnGuildApplicationAccepted(d));
            _room.OnMessage<Dictionary<string, object>>("guild_kicked_notice", d => OnGuildKickedNotice(d));
            _room.OnMessage<Dictionary<string, object>>("guild_metadata_changed", d => OnGuildMetadataChanged(d));
            _room.OnMessage<Dictionary<string, object>>("guild_diplomacy_changed", d => OnGuildDiplomacyChanged(d));
            _room.OnMessage<Dictionary<string, object>>("guild_relations_state", d => OnGuildRelationsState(d));
            _room.OnMessage<Dictionary<string, object>>("guild_error", d => OnGuildError(d));
            _room.OnMessage<Dictionary<string, object>>("guild_island_overview", d => OnGuildIslandOverview(d));
            _room.OnMessage<object>("guild_island_action_result", d => OnGuildIslandActionResult(d));
            _room.OnMessage<Dictionary<string, object>>("guild_island_captured", d => OnGuildIslandCaptured(d));
            _room.OnMessage<Dictionary<string, object>>("guild_island_capture_announcement", d => OnGuildIslandCaptureAnnouncement(d));
            _room.OnMessage<Dictionary<string, object>>("guild_island_siege_progress", d => OnGuildIslandSiegeProgress(d));
            _room.OnMessage<Dictionary<string, object>>("guild_siege_alert", d => OnGuildSiegeAlert(d));
            _room.OnMessage<Dictionary<string, object>>("party_invited", d => OnPartyInvited(d));
            _room.OnMessage<Dictionary<string, object>>("party_invite_sent", d => OnPartyInviteSent(d));
            // Several party notices take an untyped payload and go to Handle* methods. The
            // dictionary-shaped ones go to On* methods.
            _room.OnMessage<object>("party_joined", _ => HandlePartyJoined(_));
            _room.OnMessage<object>("party_invitation_rejected", _ => HandlePartyInviteRejected(_));
            _room.OnMessage<Dictionary<string, object>>("party_member_joined", d => OnPartyMemberJoined(d));
            _room.OnMessage<object>("party_member_left", _ => HandlePartyMemberLeft(_));
            _room.OnMessage<object>("party_kicked", _ => HandlePartyKicked(_));
            _room.OnMessage<object>("party_left", _ => HandlePartyLeft(_));
            _room.OnMessage<Dictionary<string, object>>("party_loot_mode_changed", d => OnPartyLootModeChanged(d));
            _room.OnMessage<Dictionary<string, object>>("party_loot_mode_set", d => OnPartyLootModeSet(d));
            _room.OnMessage<object>("party_leadership_transferred", _ => HandlePartyLeadershipTransferred(_));
            _room.OnMessage<object>("party_leader_changed", _ => HandlePartyLeaderChanged(_));
            _room.OnMessage<object>("party_invitation_expired", _ => HandlePartyInviteExpired(_));
            _room.OnMessage<Dictionary<string, object>>("party_error", d => OnPartyError(d));
            _room.OnMessage<Dictionary<string, object>>("party_state", d => OnPartyState(d));
            _room.OnMessage<Dictionary<string, object>>("market_state", d => OnMarketState(d));
            _room.OnMessage<Dictionary<string, object>>("market_error", d => OnMarketError(d));
            _room.OnMessage<Dictionary<string, object>>("market_buy_result", d => OnMarketBuyResult(d));
            _room.OnMessage<Dictionary<string, object>>("market_sell_result", d => OnMarketSellResult(d));
            _room.OnMessage<Dictionary<string, object>>("auction_state", d => OnAuctionState(d));
            _room.OnMessage<Dictionary<string, object>>("auction_bid_result", d => OnAuctionBidResult(d));
            _room.OnMessage<Dictionary<string, object>>("auction_win_notification", d => OnAuctionWinNotification(d));
            _room.OnMessage<Dictionary<string, object>>("auction_buy_now_result", d => OnAuctionBuyNowResult(d));
            _room.OnMessage<Dictionary<string, object>>("depot_state", d => OnDepotState(d));
            _room.OnMessage<Dictionary<string, object>>("depot_error", d => OnDepotError(d));
            _room.OnMessage<Dictionary<string, object>>("code_redeem_result", d => OnCodeRedeemResult(d));
            _room.OnMessage<Dictionary<string, object>>("captain_skill_state", d => OnCaptainSkillState(d));
            _room.OnMessage<Dictionary<string, object>>("captain_skill_upgraded", d => OnCaptainSkillUpgraded(d));
            _room.OnMessage<Dictionary<string, object>>("captain_skill_reset_done", d => OnCaptainSkillResetDone(d));
            _room.OnMessage<Dictionary<string, object>>("captain_skill_error", d => OnCaptainSkillError(d));
            _room.OnMessage<Dictionary<string, object>>("buy_crystals_error", d => OnBuyCrystalsError(d));
            _room.OnMessage<Dictionary<string, object>>("crystal_balance_update", d => OnCrystalBalanceUpdate(d));
            _room.OnMessage<Dictionary<string, object>>("vip_status", d => OnVipStatus(d));
            _room.OnMessage<Dictionary<string, object>>("daily_login_state", d => OnDailyLoginState(d));
            _room.OnMessage<Dictionary<string, object>>("daily_login_claim_result", d => OnDailyLoginClaimResult(d));
            _room.OnMessage<Dictionary<string, object>>("logbook_entries", d => OnLogbookEntries(d));
            _room.OnMessage<Dictionary<string, object>>("talent_state", d => OnTalentState(d));
            _room.OnMessage<Dictionary<string, object>>("talent_upgraded", d => OnTalentUpgraded(d));
            _room.OnMessage<object>("talent_reset_done", _ => OnTalentReset(_));
            _room.OnMessage<Dictionary<string, object>>("talent_error", d => OnTalentError(d));
            _room.OnMessage<Dictionary<string, object>>("elite_ship_saved", d => OnEliteShipSaved(d));
            _room.OnMessage<Dictionary<string, object>>("elite_ship_error", d => OnEliteShipError(d));
            _room.OnMessage<Dictionary<string, object>>("ranking_state", d => OnRankingState(d));
            // rate_limited is bound like any other message; OnRateLimited receives the server's
            // payload dictionary.
            _room.OnMessage<Dictionary<string, object>>("rate_limited", d => OnRateLimited(d));
            _room.OnMessage<Dictionary<string, object>>("pet_error", d => OnPetError(d));
            _room.OnMessage<Dictionary<string, object>>("ship_center_offsets_sync", d => OnShipCenterOffsetsSync(d));
            _room.OnMessage<Dictionary<string, object>>("combat_target", OnCombatTargetMessage);
            _room.OnMessage<Dictionary<string, object>>("under_attack", OnUnderAttack);
            _room.OnMessage<Dictionary<string, object>>("damage_float", OnDamageFloat);

            // Error and leave handlers are attached only after a successful join, since _room is
            // null before that.
            _room.OnError += OnNetError;
            _room.OnLeave += OnSocketLeave;

            _room.OnStateChange += OnStateChange;
            // State-change and entity callbacks must be wired before the wait below, because that
            // loop ends only when these callbacks set _playerRendered.
            WireEntityCallbacks();

            float wait = 0f;
            // Wait in unscaled time so a paused or slowed game still counts toward the limit. The
            // loop ends as soon as the entity callbacks report the own ship rendered, or when
            // 10 seconds have passed, whichever comes first.
            while (!_playerRendered && wait < 10f)
            {
                wait += Time.unscaledDeltaTime;
                yield return null;
            }
            if (!_playerRendered)
            {
                // Failing here leaves no fire cooldown or verify coroutine set up for this join.
                Fail("own_ship_not_rendered(10s)");
                if (_isSwitchingMap)
                {
                    // If this connect was a map switch, the switch flags are reset so the
                    // switching state does not stay set after the failure.
                    _isSwitchingMap = false;
                    _suppressMapBannerUntilAway = false;
                }
                yield break;
            }

            // Fire cooldown after room join this session.
            if (_ownShip.equipment != null && _ownShip.equipment.reloadMs > 0)
                _reloadMs = _ownShip.equipment.reloadMs;

            // Startup ends in manual mode: nothing moves or fires until the operator acts.
            Debug.Log($"MANUAL_MODE_ON otomatik hareket/ateş YOK; SOL TIK=hareket/hedef, ATEŞ butonu=ateş. autoVerify={SeaConnectionConfig.AutoVerify}");

            if (SeaConnectionConfig.AutoVerify)
            {
                // RunVerify and AutoVerifyAfterReady both start in the same frame and run side by
                // side.
                StartCoroutine(RunVerify());
                StartCoroutine(AutoVerifyAfterReady());
            }
        }

        /// <summary>
        /// Checks VerifyReady once per frame for up to 12 unscaled seconds. For example, if every
        /// flag is set by second 4, it logs OK then. If one flag is still false after 12 seconds,
        /// it logs only that flag's name as missing.
        /// </summary>
        IEnumerator RunVerify()
        {
            bool ok = false;
            float t = 0f;
            while (t < 12f)
            {
                if (VerifyReady()) { ok = true; break; }
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            if (ok)
                Debug.Log("OPERATOR_CONTROL_VERIFY_OK — SPACE/ATEŞ ve tıklama protokolü doğrulandı.");
            else
                Debug.LogError($"OPERATOR_CONTROL_VERIFY_FAIL missing={string.Join(",", VerifyMissing())}");
        }

        /// <summary>
        /// True only when all ten verification flags are set. These are the same ten flags that
        /// VerifyMissing checks, so adding a flag means updating both methods.
        /// </summary>
        bool VerifyReady()
        {
            return _clickMoveSent && _posChangedAfterClick && _entityTargetSelected && _targetLogged &&
                   _firePressed && _fireSentManual && _uiBlockedLogged &&
                   _actionPanelRendered && _fireBtnReady && _cameraFollowed;
        }

        /// <summary>
        /// Lists the name of each verification flag still false, in the same order as VerifyReady.
        /// The list is empty exactly when VerifyReady returns true.
        /// </summary>
        List<string> VerifyMissing()
        {
            var miss = new List<string>();
            if (!_clickMoveSent) miss.Add("CLICK_MOVE_SENT");
            if (!_posChangedAfterClick) miss.Add("POSITION_CHANGED_AFTER_CLICK");
            if (!_entityTargetSelected) miss.Add("ENTITY_CLICK_TARGET_SELECTED");
            if (!_targetLogged) miss.Add("TARGET_INFO_RENDERED");
            if (!_firePressed) miss.Add("ACTION_FIRE_BUTTON_PRESSED");
            if (!_fireSentManual) miss.Add("FIRE_SENT_MANUAL_TARGET");
            if (!_uiBlockedLogged) miss.Add("UI_CLICK_BLOCKED_WORLD_MOVE");
            if (!_actionPanelRendered) miss.Add("ACTION_PANEL_PARITY_RENDERED");
            if (!_fireBtnReady) miss.Add("ACTION_FIRE_BUTTON_READY");
            if (!_cameraFollowed) miss.Add("CAMERA_FOLLOW_OK");
            return miss;
        }

        void SendRespawn()
        {
            // Does nothing before a room has been joined.
            if (_room == null) return;
            // The respawn request carries an empty dictionary as its payload.
            _room.Send("respawn", new Dictionary<string, object>());
            Debug.Log("RESPAWN_SENT");
        }
    }
}
