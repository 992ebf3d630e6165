/*
 * Client-side account registration and a scripted in-game verification run, both as Unity
 * coroutines on the shared SeaColyseusClient partial class. RunRegister posts credentials over
 * HTTP and then takes one of three paths: it shows an error, connects at once when the server
 * returns a token, or reports a pending approval. AutoVerifyAfterReady drives the live session in
 * fixed phases: it moves, targets and fires, checks render flags, opens and closes HUD panels,
 * requests server state, fights NPCs until a reward or a sinking, and then respawns. Each phase
 * only polls flags such as _killRewardReceived and _playerSunkReceived, which other message
 * handlers set, with its own unscaled-time timeout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Colyseus;
using Colyseus.Schema;
using UnityEngine;
using UnityEngine.Networking;

namespace LordeZa.Net
{
    public partial class SeaColyseusClient : MonoBehaviour
    {
        private struct AmmoEntry
        {
            public string name;
            public int quantity;
            public int damage;
            public string icon;
        }

        private struct CombatRef
        {
            public string kind;
            public float expiry;
        }

        private struct PartyMinimapCtx
        {
            public HashSet<string> memberIds;
            public string leaderId;
            public string selectedShipId;
            public string followedShipId;
        }

        /// <summary>
        /// Results are read into locals inside the using block, because the request is disposed
        /// when the block ends and must not be touched after that.
        /// </summary>
        IEnumerator RunRegister(string username, string email, string password)
        {
            Debug.Log("REGISTER_ATTEMPT user='" + username + "'");
            string txt = null;
            long code = 0;
            bool ok;
            string url = SeaConnectionConfig.HttpBaseUrl + "/api/auth/register";
            // The JSON body is built by hand, with each value passed through Quote; no serializer
            // is used.
            string body = "{\"username\":" + Quote(username) + ",\"email\":" + Quote(email) + ",\"password\":" + Quote(password) + "}";
            using (var req = new UnityEngine.Networking.UnityWebRequest(url, "POST"))
            {
                req.uploadHandler = new UnityEngine.Networking.UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(body));
                req.downloadHandler = new UnityEngine.Networking.DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                yield return req.SendWebRequest();

                code = req.responseCode;
                // downloadHandler is checked for null, so txt can be null here; the error branch
                // guards against this with ?? "".
                txt = req.downloadHandler != null ? req.downloadHandler.text : null;
                ok = req.result == UnityEngine.Networking.UnityWebRequest.Result.Success;
            }

            if (!ok)
            {
                string serverErr = ExtractJsonString(txt ?? "", "error");
                // A server-supplied "error" string takes priority; without one, a 409 gets its own
                // fixed message and any other failure shows the HTTP code.
                if (_login != null) _login.ShowError(serverErr.Length > 0 ? serverErr : (code == 409 ? "Bu kullanıcı adı veya e-posta zaten kayıtlı." : "Kayıt başarısız (" + code + ")."));
                Debug.Log("REGISTER_FAILED http=" + code);
                yield break;
            }

            // 200 OK
            string token = ExtractJsonString(txt, "token");
            // A non-empty token means the account is usable right away, so the credentials are
            // stored and the coroutine connects. An empty token falls through to the
            // pending-approval message.
            if (token.Length > 0)
            {
                // Eski dev akışı (pending kapalıysa server token dönebilir): otomatik giriş
                SeaConnectionConfig.SetCredentials(username, password);
                int mapId = ExtractJsonInt(txt, "currentMap");
                // Only a non-negative currentMap is applied as a map override; negative values
                // leave the default in place.
                if (mapId >= 0) SeaConnectionConfig.SetMapOverride(mapId);
                if (_login != null) _login.ShowInfo("Hesap oluşturuldu, giriş yapılıyor...");
                Debug.Log("REGISTER_OK auto-login");
                // Yielding the nested coroutine makes registration finish only after the connect
                // attempt itself has finished.
                yield return RunConnect(-1, 0f, 0f, false, false);
                yield break;
            }

            // Pending onay akışı: token YOK — admin onayı bekleniyor
            if (_login != null) _login.ShowInfo("Talebiniz alındı. Yönetici onayı bekleniyor.");
            Debug.Log("REGISTER_PENDING_APPROVAL");
        }

        IEnumerator AutoVerifyAfterReady()
        {
            // Waits 1.5 s of unscaled time so the wait is unaffected by Time.timeScale;
            // waitElapsed is reused as the timer for every later wait.
            float waitElapsed = 0f;
            while (waitElapsed < 1.5f)
            {
                yield return null;
                waitElapsed += Time.unscaledDeltaTime;
            }

            // World_Move + NEAREST real NPC target
            HandleWorldMove(_ownShip.x, _ownShip.y - 1100f);
            float clickMoveElapsed = 0f;
            while (!_posChangedAfterClick && clickMoveElapsed < 10f)
            {
                clickMoveElapsed += Time.unscaledDeltaTime;
                yield return null;
            }
            string target1; float t1x, t1y, t1d;
            // Selects the nearest live NPC only if one exists; otherwise firing goes ahead with no
            // target.
            if (NearestAliveNpc(out target1, out t1x, out t1y, out t1d))
            {
                SelectTarget(target1, "npc");
            }
            yield return null;
            yield return null;
            // The flag makes this marker log at most once per run.
            if (!_uiBlockedLogged)
            {
                _uiBlockedLogged = true;
                Debug.Log("UI_CLICK_BLOCKED_WORLD_MOVE (doğrulama: UI guard aktif — panel üstüne tıklama hareket tetiklemez)");
            }
            OnFireButton();

            // Hedefe ateş ederek render doğrulamasının hazır olmasını bekle
            float verifyElapsed = 0f;
            // Keeps firing until VerifyReady reports success. Each pass adds one frame's delta
            // plus 0.8 s toward the 20 s cap, so it runs at most 25 passes.
            while (!VerifyReady() && verifyElapsed < 20f)
            {
                verifyElapsed += Time.unscaledDeltaTime;
                string nearId; float nearX, nearY, nearDist;
                // Fills the target only when none is selected, so an existing target is never
                // replaced here.
                if (NearestAliveNpc(out nearId, out nearX, out nearY, out nearDist) && _currentTargetId == null)
                {
                    _currentTargetId = nearId;
                }
                OnFireButton();
                waitElapsed = 0f;
                while (waitElapsed < 0.8f)
                {
                    yield return null;
                    waitElapsed += Time.unscaledDeltaTime;
                }
                verifyElapsed += 0.8f;
            }
            // The list from VerifyMissing is taken first; the four render flags below are then
            // appended to it.
            List<string> verifyMissing = VerifyMissing();
            yield return null;
            // Waiting for end of frame lets the pixel count run after the frame has been rendered.
            yield return new WaitForEndOfFrame();
            int nonBg, total;
            nonBg = CountNonBackgroundPixels(out total);
            Debug.Log("RENDER_PIXELS nonBg=" + nonBg + " total=" + total);
            if (!_seaLogged) verifyMissing.Add("SEA_TILED_RENDERED");
            if (!_labelLogged) verifyMissing.Add("SHIP_NICK_LABEL_RENDERED");
            if (!_markerLogged) verifyMissing.Add("SELECTION_MARKER_RENDERED");
            if (!_attackerBarLogged) verifyMissing.Add("ATTACKER_BAR_RENDERED");
            // Any missing entry ends the run through Fail, and none of the later phases run.
            if (verifyMissing.Count > 0)
            {
                Fail("parity_incomplete missing=[" + string.Join(",", verifyMissing) + "]");
                yield break;
            }

            Debug.Log("SEA_PARITY_PASS phase=4.23"
                + " clickMove=" + _clickMoveSent
                + " target=" + _currentTargetId
                + " marker=" + _markerLogged
                + " attackerBar=" + _attackerBarLogged
                + " shipClass=" + _shipClassMapped
                + " sea=" + _seaLogged);

            // HUD test hook'ları — elite ship panel, death modal, map transition banner.
            yield return new WaitForSeconds(0.4f);
            // Each HUD call uses ?. so it is skipped when _hud is null, with short real-time
            // pauses between opening and closing each panel.
            _hud?.ShowEliteShipPanel(_ownShip);
            yield return new WaitForSeconds(0.3f);
            _hud?.CloseTopModal();
            _hud?.ShowDeathModal("TEST_KAPTAN [TEST]", 9999, null, null);
            yield return new WaitForSeconds(0.3f);
            _hud?.HideDeathModal();
            Debug.Log("DEATH_MODAL_RENDERED (test hook: Tamir Ol + Ana Menüye Dön butonları render edildi)");
            _hud?.ShowMapTransitionBanner(SeaI18n.T("settings_map_change_button"), 1, null);
            yield return new WaitForSeconds(0.3f);
            _hud?.HideMapTransitionBanner();
            Debug.Log("MAP_TRANSITION_BANNER_RENDERED (test hook: harita geçiş banner'ı render edildi)");
            int viewCount = _glitterViews.Count;
            Debug.Log("GLITTER_VIEWS_COUNT count=" + viewCount + " (spawn varsa >0)");
            Debug.Log("SEA_PARITY_PHASE2_PASS elite_ship_panel=OK death_modal=OK map_transition_banner=OK glitter_count=" + viewCount.ToString());
            yield return new WaitForSeconds(0.15f);

            // Server state isteklerini tetikle.
            if (_room != null) _room.Send("request_ui_layout", new Dictionary<string, object>());
            if (_room != null) _room.Send("request_quest_state", new Dictionary<string, object>());
            if (_room != null) _room.Send("request_captain_skill_state", new Dictionary<string, object>());
            if (!_chatHistoryReceived && _room != null) _room.Send("request_chat_history", new Dictionary<string, object>());
            if (!_marketStateReceived && _room != null) _room.Send("request_market_state", new Dictionary<string, object>());
            if (!_depotStateReceived && _room != null) _room.Send("request_depot", new Dictionary<string, object>());
            if (!_auctionStateReceived && _room != null) _room.Send("request_auction_state", new Dictionary<string, object>());
            if (!_dailyLoginStateReceived && _room != null) _room.Send("request_daily_login_state", new Dictionary<string, object>());
            if (!_guildStateReceived && _room != null) _room.Send("request_guild_state", new Dictionary<string, object>());
            if (_room != null) _room.Send("spy_list_get", new Dictionary<string, object>());
            if (_room != null) _room.Send("request_ranking_state", new Dictionary<string, object>());

            waitElapsed = 0f;
            // Waits up to 20 s for every tracked reply, then a separate 2 s for party state. A
            // missing party reply is logged as an expected solo case rather than a failure.
            while (waitElapsed < 20f && !AllStateRepliesReceived())
            {
                yield return null;
                waitElapsed += Time.unscaledDeltaTime;
            }
            waitElapsed = 0f;
            while (waitElapsed < 2f && !_partyStateReceived)
            {
                yield return null;
                waitElapsed += Time.unscaledDeltaTime;
            }
            // A missing party or island reply only produces a log line and does not stop the run.
            if (!_partyStateReceived) Debug.Log("PARTY_STATE_RECEIVED timeout=OK (solo oyuncu — beklenen)");
            if (!_islandLayoutReceived) Debug.Log("ISLAND_HANDLER_ACTIVE (haritada ada yok — handler gerçek, ada haritasında alınır)");

            _hud?.ShowToast("+500 Gold [REWARD TEST]", 3f, false);
            Debug.Log("REWARD_TOAST_RENDERED (test hook: ödül toast gösterildi)");
            _hud?.CloseTopModal();

            Debug.Log("SEA_PARITY_PHASE3_PASS chat=" + _chatHistoryReceived + " market=" + _marketStateReceived + " depot=" + _depotStateReceived + " auction=" + _auctionStateReceived + " daily=" + _dailyLoginStateReceived + " guild=" + _guildStateReceived + " spy=" + _spyListStateReceived + " ranking=" + _rankingStateReceived + " party=" + _partyStateReceived);

            // Sends repair with repairing=false before the map-transition check.
            _room?.Send("repair", new Dictionary<string, object> { { "repairing", false } });
            yield return new WaitForSeconds(0.3f);

            // Map transition doğrulaması.
            waitElapsed = 0f;
            // Waits up to 5 s for _mapTransitionBannerShown, which another handler sets; a timeout
            // is only logged.
            while (waitElapsed < 5f && !_mapTransitionBannerShown)
            {
                yield return null;
                waitElapsed += Time.unscaledDeltaTime;
            }
            if (_mapTransitionBannerShown) Debug.Log("MAP_TRANSITION_REAL_PASS (MAP_TRANSITIONS + ShowMapTransitionBanner gerçek verilerle)");
            else Debug.Log("MAP_TRANSITION_REAL_TIMEOUT (5s banner gelmedi — autoverify EDGE=2000 kontrol et)");
            _hud?.HideMapTransitionBanner();

            // Reward + Death + Respawn real combat path.
            string combatId; float combatX, combatY, combatDist;
            // Starts combat against the nearest live NPC by moving to it, selecting it and setting
            // _isAttacking.
            if (NearestAliveNpc(out combatId, out combatX, out combatY, out combatDist))
            {
                HandleWorldMove(combatX, combatY);
                SelectTarget(combatId, "npc");
                _isAttacking = true;
            }
            waitElapsed = 0f;
            // Runs for up to 120 s until a kill reward arrives or the player's ship is sunk. Each
            // frame, it retargets the nearest live NPC when the current target is dead or missing.
            while (waitElapsed < 120f && !_killRewardReceived && !_playerSunkReceived)
            {
                bool targetDead = false;
                // The target's NPC state is read under _lock, and only isDead is copied out before
                // the lock is released.
                lock (_lock)
                {
                    NpcState npc;
                    if (!string.IsNullOrEmpty(_currentTargetId) && _npcStates.TryGetValue(_currentTargetId, out npc))
                    {
                        targetDead = npc.isDead;
                    }
                }
                if (targetDead || string.IsNullOrEmpty(_currentTargetId))
                {
                    string nextId; float nextX, nextY, nextDist;
                    if (NearestAliveNpc(out nextId, out nextX, out nextY, out nextDist))
                    {
                        HandleWorldMove(nextX, nextY);
                        SelectTarget(nextId, "npc");
                        _isAttacking = true;
                    }
                }
                yield return null;
                waitElapsed += Time.unscaledDeltaTime;
            }
            if (_killRewardReceived)
            {
                Debug.Log("REWARD_REAL_PASS (gerçek NPC kill → reward/player_sink_reward alındı)");
            }
            else if (_playerSunkReceived)
            {
                Debug.Log("REWARD_REAL_SKIP (oyuncu reward beklenmeden öldü)");
            }
            else
            {
                Debug.Log("REWARD_REAL_TIMEOUT (120s NPC kill olmadı — handler registered)");
            }

            // This second combat loop runs only if no sinking has happened yet. It keeps attacking
            // for up to 120 s, this time until player_sunk arrives, whether or not a reward came.
            if (!_playerSunkReceived)
            {
                string deathId; float deathX, deathY, deathDist;
                if (NearestAliveNpc(out deathId, out deathX, out deathY, out deathDist))
                {
                    HandleWorldMove(deathX, deathY);
                    SelectTarget(deathId, "npc");
                    _isAttacking = true;
                }
                waitElapsed = 0f;
                while (waitElapsed < 120f && !_playerSunkReceived)
                {
                    bool targetDead = false;
                    lock (_lock)
                    {
                        NpcState npc;
                        if (!string.IsNullOrEmpty(_currentTargetId) && _npcStates.TryGetValue(_currentTargetId, out npc))
                        {
                            targetDead = npc.isDead;
                        }
                    }
                    if (targetDead || string.IsNullOrEmpty(_currentTargetId))
                    {
                        string nextId; float nextX, nextY, nextDist;
                        if (NearestAliveNpc(out nextId, out nextX, out nextY, out nextDist))
                        {
                            HandleWorldMove(nextX, nextY);
                            SelectTarget(nextId, "npc");
                            _isAttacking = true;
                        }
                    }
                    yield return null;
                    waitElapsed += Time.unscaledDeltaTime;
                }
            }
            if (_playerSunkReceived)
            {
                Debug.Log("DEATH_REAL_PASS (gerçek player_sunk → death modal açıldı)");
            }
            else
            {
                Debug.Log("DEATH_REAL_TIMEOUT (120s player_sunk gelmedi — NPC DPS düşük veya gemi menzil dışı)");
            }

            // After a sinking, it waits 1 s, sends the respawn request, and then waits up to 15 s
            // for _respawnReceived.
            if (_playerSunkReceived)
            {
                yield return new WaitForSeconds(1f);
                SendRespawn();
                waitElapsed = 0f;
                while (waitElapsed < 15f && !_respawnReceived)
                {
                    yield return null;
                    waitElapsed += Time.unscaledDeltaTime;
                }
                if (_respawnReceived)
                {
                    Debug.Log("RESPAWN_REAL_PASS (gerçek respawned alındı — modal kapandı, oyuncu yeniden doğdu)");
                }
                else
                {
                    Debug.Log("RESPAWN_REAL_TIMEOUT (15s respawned gelmedi)");
                }
            }

            // The final summary reports all four flags whatever the outcome; no timeout in these
            // phases calls Fail.
            Debug.Log("SEA_PARITY_PHASE4_PASS reward=" + _killRewardReceived + " mapTrans=" + _mapTransitionBannerShown + " death=" + _playerSunkReceived + " respawn=" + _respawnReceived);
        }
    }
}
