/*
 * Handles server messages about the player's profile and room. Most handlers read a string-keyed
 * message dictionary through the shared GetStr/GetInt/GetBool/GetFloat helpers and pass the
 * results to the HUD (skipped when _hud is null), to toasts and logs, or to flags on this client.
 * Several handlers set received flags that AllStateRepliesReceived combines. The combat handlers
 * fill _outId/_outKind and the _incoming map, each entry expiring at Time.time plus
 * COMBAT_RETENTION. Connection errors and leaves lead to a disconnect modal whose buttons return
 * to login, unless a map switch is under way; the logout coroutine counts down, asks the server to
 * exit, then returns to login.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Colyseus;
using Colyseus.Schema;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.EventSystems;
namespace LordeZa.Net
{
    public partial class SeaColyseusClient : MonoBehaviour
    {
                    void OnCrystalBalanceUpdate(Dictionary<string, object> m)
                    {
                        int cr = GetInt(m, "crystals");
                        // Negative values are kept away from the HUD because casting them to uint
                        // would wrap; for example, -1 would become 4294967295. Zero is still
                        // shown.
                        if (cr >= 0) _hud?.SetCrystals((uint)cr);
                        Debug.Log($"CRYSTAL_BALANCE_UPDATE crystals={cr}");
                    }

                    void OnVipStatus(Dictionary<string, object> m)
                    {
                        // A null message counts as non-VIP without calling GetBool. The HUD still
                        // receives m, even when it is null. LogoutCountdownRoutine reads this flag
                        // to choose the countdown length.
                        _playerIsVip = m != null && GetBool(m, "isVip");
                        _hud?.SetVipStatus(m);
                    }

                    void OnDailyLoginState(Dictionary<string, object> m)
                    {
                        // _dailyAutoConsumed lets only the first claimable reply in a session open
                        // the modal as claimable. After that, each later reply shows it as not
                        // claimable, even if the server still reports canClaimToday.
                        bool claimable = !_dailyAutoConsumed && GetBool(m, "canClaimToday");
                        if (claimable) _dailyAutoConsumed = true;
                        _hud?.ShowDailyLoginModal(m, claimable);
                        // This flag counts toward AllStateRepliesReceived even when the modal is not
                        // claimable.
                        _dailyLoginStateReceived = true;
                        if (SeaConnectionConfig.AutoVerify)
                            Debug.Log("DAILY_LOGIN_STATE_RECEIVED (gerçek server yanıtı)");
                    }

                    void OnDailyLoginClaimResult(Dictionary<string, object> m)
                    {
                        string status = GetStr(m, "status");
                        // An empty or already_claimed status returns before the toast and before
                        // the log line, so those replies leave no trace.
                        if (status.Length == 0 || status == "already_claimed") return;
                        if (m.TryGetValue("reward", out object r) && r is Dictionary<string, object> rm)
                        {
                            // Only positive amounts become toast parts, joined with commas behind
                            // the prefix. For example, gold=500, dp=0 and other amounts missing
                            // give one part for gold. If there is no reward dictionary or every
                            // amount is zero, no toast is shown.
                            double gold    = GetFloat(rm, "gold");
                            double pearls  = GetFloat(rm, "pearls");
                            double crystals= GetFloat(rm, "crystals");
                            double dp      = GetFloat(rm, "dp");
                            var parts = new List<string>();
                            if (gold > 0)     parts.Add(FormatRwdNum(gold)     + " " + SeaI18n.T("reward_unit_gold"));
                            if (pearls > 0)   parts.Add(FormatRwdNum(pearls)   + " " + SeaI18n.T("reward_unit_pearls"));
                            if (crystals > 0) parts.Add(FormatRwdNum(crystals) + " " + SeaI18n.T("reward_unit_crystals"));
                            if (dp > 0)       parts.Add(FormatRwdNum(dp)       + " " + SeaI18n.T("reward_unit_dp"));
                            if (parts.Count > 0)
                                _hud?.ShowToast(SeaI18n.T("daily_login_reward_prefix") + " " + string.Join(", ", parts), 4f);
                        }
                        Debug.Log($"DAILY_LOGIN_CLAIM status={status}");
                    }

                    void OnLogbookEntries(Dictionary<string, object> m)
                    {
                        // The pending flag makes one reply open the modal and then clears itself.
                        // Every later reply only refreshes the entries in place.
                        if (_logbookOpenPending)
                        {
                            _hud?.ShowLogbookModal(m);
                            _logbookOpenPending = false;
                        }
                        else
                        {
                            _hud?.SetLogbookEntries(m);
                        }
                    }

                    void OnTalentState(Dictionary<string, object> m)
                    {
                        _hud?.ShowTalentModal(m);
                    }

                    void OnTalentUpgraded(Dictionary<string, object> m)
                    {
                        string talentName = GetStr(m, "talentName");
                        int newLevel = GetInt(m, "newLevel");
                        // The localized template is filled with the talent name and the new level
                        // as named values before it is toasted for 3.5 seconds.
                        _hud?.ShowToast(ApplyTmpl(SeaI18n.T("talent_upgraded_message"), ("talent", talentName), ("level", $"{newLevel}")), 3.5f);
                        Debug.Log($"TALENT_UPGRADED talent='{talentName}' level={newLevel}");
                    }

                    void OnTalentReset(object _)
                    {
                        _hud?.ShowToast(SeaI18n.T("talent_reset_done"), 3f);
                    }

                    void OnTalentError(Dictionary<string, object> m)
                    {
                        // An empty error string shows nothing. Any other text is toasted exactly
                        // as the server sent it.
                        string err = GetStr(m, "error");
                        if (err.Length > 0) _hud?.ShowToast(err, 3f);
                    }

                    void OnEliteShipSaved(Dictionary<string, object> m)
                    {
                        _hud?.ShowToast(SeaI18n.T("elite_ship_saved"), 3.5f);
                        Debug.Log("ELITE_SHIP_SAVED");
                    }

                    void OnEliteShipError(Dictionary<string, object> m)
                    {
                        // Same rule as the talent error: the toast appears only when the server
                        // sends a non-empty error.
                        string err = GetStr(m, "error");
                        if (err.Length > 0) _hud?.ShowToast(err, 3f);
                    }

                    void OnRankingState(Dictionary<string, object> m)
                    {
                        _hud?.ShowRankingModal(m);
                        // Sets one of the flags that AllStateRepliesReceived requires, after the
                        // modal has been shown.
                        _rankingStateReceived = true;
                        if (SeaConnectionConfig.AutoVerify)
                            Debug.Log("RANKING_STATE_RECEIVED (gerçek server yanıtı)");
                    }

                    void OnRateLimited(Dictionary<string, object> m)
                    {
                        string msg = GetStr(m, "message");
                        // An empty server message falls back to the localized rate-limit text, so
                        // a toast is always shown.
                        if (msg.Length == 0) msg = SeaI18n.T("rate_limited_message");
                        _hud?.ShowToast(msg, 3f);
                        Debug.Log("RATE_LIMITED");
                    }

                    void OnPetError(Dictionary<string, object> m)
                    {
                        string err = GetStr(m, "error");
                        // Pet errors follow the same empty-check rule as the other error handlers.
                        if (err.Length > 0) _hud?.ShowToast(err, 3f);
                    }
            
            private void OnShipCenterOffsetsSync(Dictionary<string, object> m)
            {
                // The config must arrive as a nested dictionary under "config". Any other shape, a
                // null message or missing assets leave the ship geometry unchanged with no log.
                if (_assets != null && m != null && m.TryGetValue("config", out object cfgObj) && cfgObj is Dictionary<string, object> cfg)
                    _assets.SetShipGeometryConfig(cfg);
            }

            private void OnCombatTargetMessage(Dictionary<string, object> m)
            {
                // Each message overwrites the single outgoing target and restarts its retention
                // window. An empty targetId is stored as well.
                _outId   = GetStr(m, "targetId");
                            _outKind = NormKind(GetStr(m, "targetType"));
                            _outExpiry = Time.time + COMBAT_RETENTION;
            }

            // Inbound combat (same retention as out target).
                    private void OnUnderAttack(Dictionary<string, object> m)
                    {
                        // Entries are keyed by attacker id, so repeated attacks from one attacker
                        // refresh its kind and expiry instead of adding duplicates.
                        // _lastUnderAttackAt and the logout cancel happen even when attackerId is
                        // empty.
                        string attackerId = GetStr(m, "attackerId");
                        if (attackerId.Length > 0)
                        {
                            _incoming[attackerId] = new CombatRef { kind = NormKind(GetStr(m, "attackerType")), expiry = Time.time + COMBAT_RETENTION };
                        }
                        _lastUnderAttackAt = Time.time;
                        CancelLogoutCountdown(SeaI18n.T("logout_cancelled_attack"));
                    }

                    private void OnDamageFloat(Dictionary<string, object> m)
                    {
                        // Backend attacker/defender — incoming from server as target.
                        if (GetStr(m, "targetId") == _ownSessionId)
                        {
                            // Attackers are recorded only when the damaged target is this client's
                            // own session. This happens before the amount check, so zero-damage
                            // hits still register combat.
                            string attackerId = GetStr(m, "attackerId");
                            if (attackerId.Length > 0)
                            {
                                _incoming[attackerId] = new CombatRef { kind = NormKind(GetStr(m, "attackerType")), expiry = Time.time + COMBAT_RETENTION };
                            }
                        }
                        // The amount is clamped at zero and then rejected, so a negative or
                        // missing amount spawns no float and plays no sound.
                        int amt = Mathf.Max(0, GetInt(m, "amount"));
                        if (amt <= 0) return;
                        // VFX: floating damage number
                        SeaAudioManager.Instance?.PlayImpact(1f);
                        bool crit = GetBool(m, "critical");
                        bool powderShot = GetBool(m, "powderShot");
                        bool shielded = GetBool(m, "shielded");
                        float dx = GetFloat(m, "x"), dy = GetFloat(m, "y");
                        // A position of exactly (0, 0) is treated as missing and replaced by the
                        // target entity's world position. A real hit at the origin therefore also
                        // goes through the lookup.
                        if (dx == 0f && dy == 0f)
                            TryGetEntityWorldPos(GetStr(m, "targetId"), NormKind(GetStr(m, "targetType")), out dx, out dy);
                        if (!IsWorldInVisibility(dx, dy)) return;
                        SpawnDamageFloat(dx, dy, amt, crit, powderShot, shielded);
                        if (crit) SpawnCritBursts(dx, dy);
                    }

            private void OnNetError(int code, string message)
                    {
                        Debug.LogError($"[SeaNet] Room.OnError {code} {message}");
                        // Errors during a map switch or a pending map change show no modal. The
                        // error has already been logged above.
                        if (_isSwitchingMap || _pendingMapChangeTarget > 0) return;
                        _hud?.ShowDisconnectModal(
                            "Bağlantı hatası oluştu.",
                            () => { _hud?.HideDisconnectModal(); StartCoroutine(ReturnToLogin()); },
                            () => { _hud?.HideDisconnectModal(); StartCoroutine(ReturnToLogin()); });
                    }
                    private void OnSocketLeave(int code)
                    {
                        // Close codes 4000, 4010 and 4011 return before anything else, including
                        // the log line.
                        switch (code)
                        {
                            case 4000:
                            case 4010:
                            case 4011:
                                return;
                        }
                        if (_isSwitchingMap || _pendingMapChangeTarget > 0) return;
                        Debug.Log($"[SeaNet] Room.OnLeave code={code}");
                        // Code 4012 passes null as the first callback, so only the second action
                        // returns to login. Every other code wires both actions to the same
                        // return-to-login path.
                        if (code == 4012)
                        {
                            _hud?.ShowDisconnectModal("Uzun süre hareketsiz kaldığınız için oyundan çıkarıldınız.",
                                null, () => { _hud?.HideDisconnectModal(); StartCoroutine(ReturnToLogin()); });
                        }
                        else
                        {
                            _hud?.ShowDisconnectModal("Sunucu bağlantısı kesildi. Yeniden bağlanmak ister misiniz?",
                                () => { _hud?.HideDisconnectModal(); StartCoroutine(ReturnToLogin()); },
                                () => { _hud?.HideDisconnectModal(); StartCoroutine(ReturnToLogin()); });
                        }
                    }

                    private void OnStateChange(GameRoomState state, bool first)
                    {
                        // A mapId of zero is ignored. A new nonzero id updates the map override,
                        // the weather and the islands once, and is remembered in _currentMapId.
                        if (state.mapId > 0 && state.mapId != _currentMapId)
                        {
                            _currentMapId = state.mapId;
                            SeaConnectionConfig.SetMapOverride(state.mapId);
                            _weather?.SetMapId(state.mapId);
                            _worldIslands?.Init(_assets, state.mapId);
                            _worldIslands?.OnMapIdSynced(state.mapId);
                            Debug.Log($"CURRENT_MAP_SYNCED mapId={state.mapId}");
                        }
                        if (first)
                        {
                            // On the first state the islands are initialized whenever mapId is
                            // nonzero. If the id also differed from _currentMapId, they are
                            // initialized twice on that call.
                            if (state.mapId > 0)
                            {
                                _worldIslands?.Init(_assets, state.mapId);
                                _worldIslands?.OnMapIdSynced(state.mapId);
                            }
                            Debug.Log($"STATE_DESERIALIZED mapId={state.mapId} ships={Count<ShipState>(state.ships)} npcs={Count<NpcState>(state.npcs)} projectiles={Count<ProjectileState>(state.projectiles)}");
                        }
                    }
            
            /// <summary>
            /// A short-lived handler captures the party id and this client. Its send does nothing
            /// when no room is joined.
            /// </summary>
            void AcceptPartyInvite(string pid) => new PartyInviteHandler { pid = pid, owner = this }.Accept();
            void RejectPartyInvite(string pid) => new PartyInviteHandler { pid = pid, owner = this }.Reject();

            private sealed class PartyInviteHandler
            {
                public string pid;
                public SeaColyseusClient owner;
                internal void Accept()
                {
                    var r = owner._room;
                    if (r == null) return;
                    r.Send("party_accept", new Dictionary<string, object> { { "partyId", pid } });
                }

                internal void Reject()
                {
                    var r = owner._room;
                    if (r == null) return;
                    r.Send("party_reject", new Dictionary<string, object> { { "partyId", pid } });
                }
            }

            /// <summary>
            /// True only after every requested state reply flag has been set by its handler.
            /// </summary>
            private bool AllStateRepliesReceived()                     => _chatHistoryReceived && _marketStateReceived && _depotStateReceived && _auctionStateReceived && _dailyLoginStateReceived && _guildStateReceived && _spyListStateReceived && _rankingStateReceived;
            private void OnLogoutCancelled()
                    {
                        CancelLogoutCountdown(SeaI18n.T("logout_cancelled"));
                    }

            // Logout countdown: 10 s for VIP, 15 s otherwise; then leaves the room and returns to login.
            private IEnumerator LogoutCountdownRoutine()
            {
                _logoutCountdownActive = true;
                // The length is read from _playerIsVip when the routine starts; VIP status changes
                // after that do not shorten or lengthen a countdown already running.
                _logoutRemaining = _playerIsVip ? 10 : 15;
                _hud?.ShowLogoutCountdownBanner(OnLogoutCancelled);
                _hud?.UpdateLogoutCountdownLabel(_logoutRemaining);
                while (_logoutRemaining > 0)
                {
                    // Each tick waits one second, decrements, then checks the active flag. A
                    // cancel therefore takes effect at the next tick, without updating the label
                    // again.
                    yield return new WaitForSeconds(1f);
                    _logoutRemaining--;
                    if (!_logoutCountdownActive) yield break;
                    _hud?.UpdateLogoutCountdownLabel(_logoutRemaining);
                }
                _logoutCountdownActive = false;
                _logoutCoroutine = null;
                SeaAudioManager.Instance?.PlayMenuButton();
                _hud?.HideLogoutCountdownBanner();
                if (_room != null)
                {
                    // A failed send is swallowed so the player still returns to login. The 0.25
                    // second wait gives the exit request time to go out before leaving.
                    try { _room.Send("request_logout_exit", new Dictionary<string, object>()); } catch { }
                    yield return new WaitForSeconds(0.25f);
                }
                // ReturnToLogin runs as a nested coroutine, so the done modal appears only after
                // it has finished.
                yield return ReturnToLogin();
                _hud?.ShowLogoutDoneModal(() => { });
                Debug.Log("LOGOUT_4_24_5s_SEA_COUNTDOWN_DONE (server exact-leave+persist; login ekranı)");
            }
        
            [System.Serializable]
            private sealed class StaticHandlers
            {
                /// <summary>
                /// A single shared instance supplies handler methods that need no client state. The
                /// static delegate fields below it hold callbacks to reuse.
                /// </summary>
                public static readonly StaticHandlers Instance = new StaticHandlers();

                internal void OnDbHotReload(object _)
                {
                    Debug.Log("DB_HOT_RELOAD");
                }

                internal void OnNavGrid(Dictionary<string, object> m)
                {
                    if (m != null && m.TryGetValue("data", out object dataB64) && dataB64?.ToString() is string b64 && b64.Length > 0)
                    {
                        try
                        {
                            // The decoded bytes overwrite the start of a fresh snapshot. For
                            // example, 100 decoded bytes against an 80-byte snapshot copy 80; a
                            // shorter payload leaves the remaining cells as BuildNavGridSnapshot
                            // produced them.
                            byte[] decoded = Convert.FromBase64String(b64);
                            byte[] snap = SeaPathfinding.BuildNavGridSnapshot();
                            int copyN = Math.Min(decoded.Length, snap.Length);
                            for (int gi = 0; gi < copyN; gi++) snap[gi] = decoded[gi];
                            SeaPathfinding.ApplyNavGridSnapshot(snap);
                            Debug.Log($"NAV_GRID_APPLIED b64 bytes={copyN}");
                            return;
                        }
                        catch (Exception ex)
                        {
                            // If decoding fails, the method goes on to the "grid" list and then to
                            // a local rebuild, instead of returning.
                            Debug.LogWarning("NAV_GRID_B64_FAIL " + ex.Message);
                        }
                    }
                    if (m != null && m.TryGetValue("grid", out object gridObj) && gridObj is System.Collections.IList gridList)
                    {
                        // Legacy (pre-base64) snapshots.
                        byte[] snap = SeaPathfinding.BuildNavGridSnapshot();
                        int li = 0;
                        foreach (var cell in gridList)
                        {
                            if (li >= snap.Length) break;
                            // Only a cell whose string form is exactly "1" becomes 1; null or any
                            // other value becomes 0. Cells beyond the snapshot length are dropped.
                            snap[li++] = (cell != null && cell.ToString() == "1") ? (byte)1 : (byte)0;
                        }
                        SeaPathfinding.ApplyNavGridSnapshot(snap);
                        Debug.Log($"NAV_GRID_APPLIED legacy cells={li}");
                    }
                    else
                        SeaPathfinding.BuildNavGrid();
                }

                internal void OnKill(Dictionary<string, object> m)
                {
                    Debug.Log("KILL killer=" + GetStr(m, "killer") + " victim=" + GetStr(m, "victim"));
                }

                internal void NoOp1(object _)
                {
                }

                internal void OnAdmiralSpawned(object _)
                {
                    Debug.Log("ADMIRAL_SPAWNED");
                }

                internal void OnElitePointsGained(object _)
                {
                }

                internal void OnBattlePointsGained(object _)
                {
                }

                internal void NoOpAction()
                {
                }

                public static Action<object> dbHotReloadCache, noOp1Cache, admiralSpawnedCache, noOp2Cache, noOp3Cache;
                public static Action<Dictionary<string, object>> navGridCache, killCache;
                public static Action actionCacheA, actionCacheB, noOpActionCache;
                public static Comparison<ValueTuple<string, float, string>> sortComparison;
            }
            
            /// <summary>
            /// Holds a projectile's frame array, the time spent on the current frame and the index
            /// of that frame.
            /// </summary>
            sealed class ProjAnimState { public Sprite[] frames; public float frameT; public int frameIdx; }
        
        private sealed class FollowFxAnim
        {
            public SpriteRenderer sr;
            public Sprite[] frames;
            /// <summary>
            /// Times and the frame rate are in seconds and frames per second; loop decides whether
            /// playback restarts after dur.
            /// </summary>
            public float start, dur, fps;
            public bool active, loop;
            /// <summary>
            /// Supplies the position to follow as a delegate rather than a fixed point.
            /// </summary>
            public Func<Vector3> getPos;
            public float scale;
        }
        private sealed class ShipFireFxState
                    {
                        public SpriteRenderer sr;
                        /// <summary>
                        /// Records when the fire animation began and whether it is currently shown.
                        /// </summary>
                        public float animStart;
                        public bool showing;
                    }

        class FxAnim
        {
            public SpriteRenderer sr;
            public Sprite[] frames;
            /// <summary>
            /// A one-shot frame animation: start and dur bound its playback, and active marks
            /// whether it is still running.
            /// </summary>
            public float start, dur;
            public bool active;
        }

    }
}
