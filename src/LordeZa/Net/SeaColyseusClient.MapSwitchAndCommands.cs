/*
 * Runs the client side of map switching, logout and return to login, and turns player input into
 * room messages: click targeting, click movement, glitter pickup, firing and auto-attack,
 * boarding, repair and menu requests. A map change is a three-step handshake. UpdateMapTransition
 * shows a banner near an exit edge, RequestMapChange sends "change_map" and arms a 1.5 s timeout,
 * and DoMapSwitch clears everything, reconnects and leaves the old room. _isSwitchingMap,
 * _pendingMapChangeTarget and _suppressMapBannerUntilAway coordinate these steps. Entity state
 * dictionaries are read and cleared under _lock, and OnFireButton and UpdateAutoAttack share one
 * reload schedule in _autoFireNextAt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using Colyseus;
using Colyseus.Schema;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Button = UnityEngine.UI.Button;

namespace LordeZa.Net
{
    /// <summary>
    /// Colyseus bağlanır + state dinler + hedef secimi + fire
    /// command'i + owner-only fire/xp/notification filter + party state listener
    /// + Grup Oluştur/Ekle/Ayrıl + reconnect logic + max 4 üye garantisi.
    /// Hasar mantığı server-side kalır.
    /// </summary>
    public partial class SeaColyseusClient : MonoBehaviour
    {
        // ---- Harita geçişi / logout / ağ temizliği ----

        /// <summary>Sahnedeki TÜM entity view'larını ve iç state sözlüklerini temizle (harita geçişi).
        /// ClearAllEntities() — sadece kendi gemimin değil sahnedeki TÜM gemilerin render/state
        /// kayıtlarını siler (client-side cleanup; server entity'lere dokunmaz).</summary>
        private void ClearAllEntities()
        {
            // Destroying views and clearing dictionaries happens under the same _lock that target,
            // glitter and liveness lookups take, so those readers never see a half-cleared set of
            // entities.
            lock (_lock)
            {
                // The Unity bool check skips entries whose GameObject is already destroyed, so
                // Destroy is only called on live objects.
                foreach (var kv in _shipViews) if (kv.Value) Destroy(kv.Value.gameObject);
                foreach (var kv in _npcViews) if (kv.Value) Destroy(kv.Value.gameObject);
                foreach (var kv in _monsterViews) if (kv.Value) Destroy(kv.Value.gameObject);
                foreach (var kv in _glitterViews) if (kv.Value) Destroy(kv.Value.gameObject);
                foreach (var kv in _projViews) if (kv.Value) Destroy(kv.Value.gameObject);
                foreach (var kv in _towerViews) if (kv.Value) Destroy(kv.Value.gameObject);
                foreach (var kv in _bars) if (kv.Value) Destroy(kv.Value.gameObject);
                foreach (var kv in _labels) if (kv.Value) Destroy(kv.Value.gameObject);
                foreach (var kv in _rankIcons) if (kv.Value) Destroy(kv.Value.gameObject);
                foreach (var kv in _badgeIcons) if (kv.Value) Destroy(kv.Value.gameObject);
                // The own repair icon is held in a single field rather than a dictionary, so it is
                // destroyed here and nulled further down.
                if (_ownRepairIcon) Destroy(_ownRepairIcon.gameObject);
                // Dictionaries are cleared only after every view has been destroyed; clearing
                // first would lose the references and leave the GameObjects in the scene.
                _shipViews.Clear(); _shipStates.Clear();
                _npcViews.Clear(); _npcStates.Clear();
                _monsterViews.Clear(); _monsterStates.Clear();
                _glitterViews.Clear(); _glitterStates.Clear();
                _projViews.Clear(); _projStates.Clear();
                _towerViews.Clear(); _towerStates.Clear(); _towerLastHp.Clear();
                _projSpawnT.Clear(); _projSpawnPos.Clear();
                _lastHp.Clear(); _lastDead.Clear(); _recentHit.Clear();
                _bars.Clear(); _barAnchors.Clear();
                _entityFrames.Clear(); _entityMonster.Clear(); _entityVariant.Clear();
                _entLastWorld.Clear(); _entDirCol.Clear();
                _glitterVariant.Clear(); _pickupAttemptAt.Clear(); _pendingGlitterPickupId = null;
                _labels.Clear(); _labelAnchors.Clear(); _incoming.Clear();
                _rankIcons.Clear(); _badgeIcons.Clear(); _sideIconReq.Clear(); _ownRepairIcon = null;
                _repairIconLoadReq = false; _halfHCache.Clear();
                // Resetting _playerRendered matters to DoMapSwitch: after reconnecting it reads
                // this flag to decide success, so only a ship rendered by the new connection can
                // set it again.
                _ownShip = null; _ownView = null; _playerRendered = false; _cameraFollowed = false;
                if (_ownMarker != null) _ownMarker.gameObject.SetActive(false);
                if (_targetMarker != null) _targetMarker.gameObject.SetActive(false);
                // Target ids belong to the old room's entities, so any selection or out-of-range
                // marker id is dropped.
                _outId = null; _outKind = null; _currentTargetId = null;
                _repairing = false;
                // -999 puts the last shot far in the past, and -1 leaves the next auto-fire time
                // ungated, so the first fire after the switch is not delayed.
                _lastFireT = -999f;
                _isAttacking = false;
                _autoFireNextAt = -1f;
                _entityBarCount = 0;
            }
            Debug.Log("CLEAR_ALL_ENTITIES (harita geçişi temizliği)");
        }

        /// <summary>Hedef harita için sunucuya geçiş talebi gönderir.</summary>
        private void RequestMapChange(int targetMapId)
        {
            // Only one request may be outstanding: nothing is sent without a room, during a
            // switch, while an earlier request awaits its reply, or for a map id of 0 or below,
            // which MAP_TRANSITIONS uses for "no exit".
            if (_room == null || _isSwitchingMap || _pendingMapChangeTarget > 0 || targetMapId <= 0) return;
            // Suppression keeps the banner hidden while the ship is still sitting on the edge that
            // triggered this request.
            _suppressMapBannerUntilAway = true;
            // A non-zero pending target makes UpdateMapTransition return early; DoMapSwitch or the
            // timeout sets it back to 0.
            _pendingMapChangeTarget = targetMapId;
            _hud?.HideMapTransitionBanner();
            _room.Send("change_map", new Dictionary<string, object> { { "targetMapId", targetMapId } });
            Debug.Log($"CHANGE_MAP_SENT target={targetMapId}");
            StartCoroutine(MapChangeAckTimeout(targetMapId));
        }

        /// <summary>
        /// Waits up to 1.5 s of unscaled time, so pausing through Time.timeScale does not stretch
        /// it, for _pendingMapChangeTarget to move off targetMapId. If it is still unchanged, the
        /// request counts as denied: the pending state and suppression are dropped and a toast is
        /// shown for 4.8 s.
        /// </summary>
        private System.Collections.IEnumerator MapChangeAckTimeout(int targetMapId)
        {
            float t = 0f;
            while (t < 1.5f && _pendingMapChangeTarget == targetMapId)
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            // DoMapSwitch sets the pending target to 0 when the switch begins, so an accepted
            // request exits here without the denial toast.
            if (_pendingMapChangeTarget != targetMapId) yield break;
            _pendingMapChangeTarget = 0;
            _suppressMapBannerUntilAway = false;
            Debug.LogWarning($"MAP_CHANGE_ACK_TIMEOUT target={targetMapId}");
            _hud?.ShowToast(SeaI18n.T("map_change_denied_message"), 4.8f, false);
        }

        /// <summary>CHANGE_MAP: eski entity'leri temizler, yeni haritaya bağlanır;
        /// bağlantı başarılıysa eski odadan çıkılır.</summary>
        private System.Collections.IEnumerator DoMapSwitch(int targetMapId, float spawnX = 0f, float spawnY = 0f)
        {
            // Guard against re-entry: a second switch request while one is running is ignored.
            if (_isSwitchingMap) yield break;
            _isSwitchingMap = true;
            // Clearing the pending target also ends MapChangeAckTimeout quietly.
            _pendingMapChangeTarget = 0;
            _hud?.HideMapTransitionBanner();
            _hud?.HideDisconnectModal();
            _hud?.CloseAllModals();

            Debug.Log($"MAP_SWITCH_START currentMap={_currentMapId} targetMap={targetMapId} spawn=({spawnX:0},{spawnY:0})");

            // Kept so that after RunConnect the code can tell whether _room was replaced, and
            // which room to leave or rewire.
            var previousRoom = _room;
            // Clearing before connecting resets _playerRendered, so the check after RunConnect
            // reflects only the new map's connection.
            ClearAllEntities();
            _worldIslands?.Clear();
            // -999 differs from every positive map id, so whatever compares against _miniSeaMapId
            // sees a change.
            _miniSeaMapId = -999;
            _currentMapId = targetMapId;   // YENİ harita
            _isDead = false;
            if (_cameraCtrl != null) _cameraCtrl.FocusOnShip();

            // A spawn point is passed only when both coordinates are positive; for example (0,
            // 500) is not passed as a spawn.
            bool passSpawn = spawnX > 0f && spawnY > 0f;
            yield return RunConnect(targetMapId, spawnX, spawnY, passSpawn, true);

            // A switch counts as failed if no own ship was rendered or there is no room after
            // RunConnect.
            if (!_playerRendered || _room == null)
            {
                _isSwitchingMap = false;
                _suppressMapBannerUntilAway = false;
                Debug.LogError($"MAP_SWITCH_FAILED target={targetMapId}");
                // If the join failed, the old room is still the client's room: its handlers are
                // wired again, which replays its entities (anything its old handlers added during
                // the switch is cleared first). OnStateChange sets the map id back from its state.
                if (_room != null && _room == previousRoom)
                {
                    // Each old callback is removed before WireEntityCallbacks runs again, so every
                    // handler stays registered once rather than twice.
                    foreach (Action remove in _entityCallbackRemovers) remove();
                    ClearAllEntities();
                    WireEntityCallbacks();
                }
                yield break;
            }

            // The old room is left only if a different room was joined; leaving when _room is
            // still previousRoom would drop the live connection.
            if (previousRoom != null && previousRoom != _room)
            {
                // A failure in Leave is logged and swallowed, so the switch still completes on the
                // new room.
                try { previousRoom.Leave(true); }
                catch (Exception e) { Debug.LogWarning($"[SeaNet] Leave error: {e.Message}"); }
            }

            _weather?.SetMapId(targetMapId);
            _hud?.CloseAllModals();
            _isSwitchingMap = false;
            // Suppression is set again so that arriving at an exit edge of the new map does not
            // show the banner until the ship has moved away from all exit edges.
            _suppressMapBannerUntilAway = true;
            Debug.Log($"MAP_SWITCH_DONE targetMap={targetMapId}");
        }

        /// <summary>Restart akışı: server odasından çıkar, lokal state'i boşalt,
        /// login ekranı aç.</summary>
        private System.Collections.IEnumerator ReturnToLogin()
        {
            // The countdown is stopped first so its coroutine cannot finish after the room is left
            // here.
            CancelLogoutCountdown();
            _isDead = false;
            _isSwitchingMap = false;
            if (_room != null)
            {
                // Errors from Leave are ignored, and _room is nulled either way, so every `_room
                // == null` guard treats the client as disconnected.
                try { _room.Leave(true); } catch { }
                _room = null;
            }
            ClearAllEntities();
            _hud?.HideDeathModal();
            _hud?.HideDisconnectModal();
            _hud?.HideMapTransitionBanner();
            _hud?.HideLogoutCountdownBanner();
            _hud?.HideLogoutDoneModal();
            _ownSessionId = "";
            _interactiveLogin = true;
            ShowLogin();
            Debug.Log("RETURN_TO_LOGIN");
            // All work happens before the first yield, so this coroutine completes in the frame
            // StartCoroutine is called.
            yield break;
        }

        private void StartLogoutCountdown()
        {
            // Starting again while a countdown is running does nothing. It does not restart the
            // countdown.
            if (_logoutCountdownActive || _room == null) return;
            // A leftover coroutine handle is stopped before a new routine starts, so two countdown
            // routines never run at once.
            if (_logoutCoroutine != null) { StopCoroutine(_logoutCoroutine); _logoutCoroutine = null; }
            _logoutCoroutine = StartCoroutine(LogoutCountdownRoutine());
        }

        /// <summary>
        /// Does nothing if no countdown is active and no coroutine is stored. Otherwise it resets
        /// the remaining time, stops the routine and hides the banner. The toast appears only when
        /// a reason is given, so callers that pass none cancel silently.
        /// </summary>
        private void CancelLogoutCountdown(string reason = null)
        {
            if (!_logoutCountdownActive && _logoutCoroutine == null) return;
            _logoutCountdownActive = false;
            _logoutRemaining = 0;
            if (_logoutCoroutine != null) { StopCoroutine(_logoutCoroutine); _logoutCoroutine = null; }
            _hud?.HideLogoutCountdownBanner();
            if (!string.IsNullOrEmpty(reason)) _hud?.ShowToast(reason, 2f, false);
        }

        /// <summary>
        /// Picks the own ship's hull geometry. It reads ships.json from StreamingAssets, indexes
        /// the "ships" array by activeShipTemplateId, and on some maps replaces the pick with a
        /// themed hull file. The result is stored in _shipShapes, and the own view is created and
        /// rendered only if it does not exist yet.
        /// </summary>
        private System.Collections.IEnumerator LoadShipGeometry()
        {
            // StreamingAssets'taki ships.json'u lokal oyuncu geminin tipiyle eşle; ownView mount et.
            int targetType = _ownShip != null ? _ownShip.activeShipTemplateId : 0;
            // The room state's map id is preferred over _currentMapId, since the state is what the
            // server reports for the joined room.
            int actualMapId = _room?.State != null ? _room.State.mapId : _currentMapId;
            // Maps 21 and 22 share one themed hull; every other map id gives null and keeps the
            // standard hull.
            string themeVisualFile = actualMapId switch
            {
                21 or 22 => "hull_lantern01.json",
                23 => "hull_spider01.json",
                24 => "hull_bone_skull.json",
                _ => null,
            };
            string url = System.IO.Path.Combine(Application.streamingAssetsPath, "ships.json");
            using var req = UnityWebRequest.Get(new System.Uri(url).AbsoluteUri);
            yield return req.SendWebRequest();
            if (req.result != UnityWebRequest.Result.Success) { Debug.LogWarning($"SHIP_GEOMETRY_JSON_LOAD_FAIL err={req.error} url={url}"); yield break; }
            JObject root;
            try { root = JObject.Parse(req.downloadHandler.text); }
            catch (Exception e) { Debug.LogWarning($"SHIP_GEOMETRY_PARSE_FAIL err={e.Message}"); yield break; }

            var arr = root["ships"] as JArray;
            if (arr == null || arr.Count == 0)
            {
                // Both branches stop loading; the only difference is whether the log reports an
                // already-known shape for this type.
                if (root["shipShapes"] is JObject so && so.Count > 0 && HasShipShape(targetType))
                    Debug.LogWarning($"SHIP_GEOMETRY_SKIP already-mounted type={targetType} (live server data)");
                else
                    Debug.LogWarning("SHIP_GEOMETRY_EMPTY serverdan 'ships' array'i boş veya yok");
                yield break;
            }
            // The template id is used directly as an array index. For example type 3 with 5
            // entries uses arr[3] if it has a polygon; type 7 with 5 entries keeps arr[0].
            ShipData picked = arr[0].ToObject<ShipData>();
            if (targetType >= 0 && targetType < arr.Count)
            {
                var p = arr[targetType].ToObject<ShipData>();
                if (p != null && p.body != null && p.body.polygon != null) picked = p;
            }
            // arr[0] itself may lack a polygon, in which case nothing is mounted.
            if (picked == null || picked.body == null || picked.body.polygon == null)
            {
                Debug.LogWarning("SHIP_GEOMETRY_PICK_FAIL body.polygon yok");
                yield break;
            }

            // A failed fetch, a parse error or a themed entry without a polygon all keep the
            // already-picked standard hull.
            if (themeVisualFile != null)
            {
                string themeUrl = System.IO.Path.Combine(Application.streamingAssetsPath, "ships_themed", themeVisualFile);
                using var themeReq = UnityWebRequest.Get(new System.Uri(themeUrl).AbsoluteUri);
                yield return themeReq.SendWebRequest();
                if (themeReq.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        var themedShip = JObject.Parse(themeReq.downloadHandler.text).ToObject<ShipData>();
                        if (themedShip?.body?.polygon != null) picked = themedShip;
                    }
                    catch (Exception e) { Debug.LogWarning($"[SeaNet] Theme hull JSON parse fail ({themeVisualFile}): {e.Message}"); }
                }
                else Debug.LogWarning($"[SeaNet] Theme hull JSON fetch fail ({themeVisualFile}): {themeReq.error}");
            }

            // The shape is cached on every call, but an existing own view is not rebuilt or
            // re-rendered here.
            _shipShapes[targetType] = picked;
            if (_ownView == null)
            {
                // The view is added as a component on this client's own GameObject.
                _ownView = gameObject.AddComponent<SeaEntityView>();
                _ownView.SetupPersistentShape(picked, themeVisualFile);
                if (_ownShip != null) _ownView.RenderShip(picked, _ownShip, "", actualMapId);
                Debug.Log($"OWN_SHIP_GEOMETRY_MOUNTED type={targetType}");
            }
        }

        /// <summary>
        /// True if a shape for this template type is already in _shipShapes.
        /// </summary>
        private bool HasShipShape(int targetType) => _shipShapes.ContainsKey(targetType);

        /// <summary>Haritanın geçişi olan bir kenarına yaklaşınca harita değişim banner'ını gösterir;
        /// banner tıklanınca RequestMapChange çağrılır.</summary>
        private void UpdateMapTransition()
        {
            // No banner is shown or hidden while a logout countdown is running, or while the ship
            // is missing, dead, switching or awaiting a map-change reply.
            if (_hud != null && _hud.IsLogoutCountdownActive) return;
            if (_ownShip == null || _isDead || _isSwitchingMap || _pendingMapChangeTarget > 0 || _hud == null) return;
            // Maps without an entry have no exits; the entry's four values are read as left,
            // right, top and bottom targets, where a value above 0 is an exit.
            if (!MAP_TRANSITIONS.TryGetValue(_currentMapId, out int[] targets))
            {
                _hud.HideMapTransitionBanner();
                return;
            }
            // AutoVerify widens the edge zone to 2000 world units.
            float zone = SeaConnectionConfig.AutoVerify ? 2000f : MAP_EDGE_ZONE;
            float x = _ownShip.x;
            float y = _ownShip.y;
            // For example, with a 2000 zone, x = 1500 makes nearLeft true only if the left target
            // is above 0.
            bool nearLeft = targets[0] > 0 && x <= zone;
            bool nearRight = targets[1] > 0 && x >= WORLD_W - zone;
            bool nearTop = targets[2] > 0 && y <= zone;
            bool nearBottom = targets[3] > 0 && y >= WORLD_H - zone;
            bool nearEdge = nearLeft || nearRight || nearTop || nearBottom;
            // Once set, suppression lasts while the ship is near any exit edge and is released the
            // first time it is away from all of them.
            if (_suppressMapBannerUntilAway)
            {
                if (!nearEdge) _suppressMapBannerUntilAway = false;
                else
                {
                    _hud.HideMapTransitionBanner();
                    return;
                }
            }
            if (!nearEdge)
            {
                _hud.HideMapTransitionBanner();
                return;
            }
            // In a corner, priority is right, left, top, then bottom; a ship near both the right
            // and bottom edges gets the right target.
            int target = nearRight ? targets[1] : nearLeft ? targets[0] : nearTop ? targets[2] : targets[3];
            if (target <= 0)
            {
                _hud.HideMapTransitionBanner();
                return;
            }
            // The banner receives RequestMapChange as its click callback together with the chosen
            // target.
            _hud.ShowMapTransitionBanner(SeaI18n.T("settings_map_change_button"), target, RequestMapChange);
            // The detection log is written only once, the first time a banner is shown.
            if (!_mapTransitionBannerShown)
            {
                _mapTransitionBannerShown = true;
                Debug.Log($"MAP_TRANSITION_BANNER_REAL targetMapId={target} (gerçek harita kenarı algılandı)");
            }
        }

        /// <summary>
        /// Writes an error log with the given reason; it does not change any state.
        /// </summary>
        private void Fail(string reason)
        {
            Debug.LogError("SEA_PARITY_FAIL phase=4.23 reason=" + reason);
        }

        /// <summary>
        /// A left click is resolved in a fixed order: UI under the pointer, then an entity (select,
        /// or fire on double click), then a glitter, and finally a plain move.
        /// </summary>
        private void HandleLeftClick()
        {
            if (_ownShip == null || _cam == null) return;
            var es = UnityEngine.EventSystems.EventSystem.current;
            // Clicks over UI never reach the world; the block is logged only once.
            if (es != null && es.IsPointerOverGameObject())
            {
                if (!_uiBlockedLogged)
                {
                    _uiBlockedLogged = true;
                    Debug.Log("UI_CLICK_BLOCKED_WORLD_MOVE (UI üstüne tıklama world-move tetiklemez)");
                }
                return;
            }
            string id, kind;
            id = EntityUnderScreenPoint(Input.mousePosition, out kind);
            if (id != null)
            {
                // A double click is detected only by time and screen distance: two entity clicks
                // within 0.35 s and 12 pixels select and fire.
                if (SeaGraphicsSettings.DoubleClickAttackEnabled)
                {
                    float now = Time.time;
                    if (now - _lastEntityClickTime < 0.35f && Vector2.Distance(Input.mousePosition, _lastEntityClickScreen) < 12f)
                    {
                        SelectTarget(id, kind);
                        OnFireButton();
                        // Resetting the click time stops a third quick click from counting as
                        // another double click.
                        _lastEntityClickTime = -999f;
                        return;
                    }
                    _lastEntityClickTime = now;
                    _lastEntityClickScreen = Input.mousePosition;
                }
                SelectTarget(id, kind);
                return;
            }
            Vector2 w = ScreenToWorld(Input.mousePosition);
            string glitterId = ClosestGlitterAtWorld(w.x, w.y);
            if (!string.IsNullOrEmpty(glitterId))
            {
                HandleGlitterClick(glitterId);
                return;
            }
            // A plain move drops any pending pickup, so ResolveGlitterPickup stops steering toward
            // the old glitter.
            _pendingGlitterPickupId = null;
            HandleWorldMove(w.x, w.y);
        }

        /// <summary>Auto Route butonu — viewport'un deniz kısmının ortasına rota gönderir.</summary>
        private void RouteViewportCenter()
        {
            // seaTop is the fraction of the viewport's height used for the sea; with 0.8 the aimed
            // viewport y is 0.4, the middle of that strip.
            if (_cam == null || _ownShip == null || _ownShip.isDead) return;
            float seaTop = _hud != null ? _hud.SeaTopFraction() : 1f;
            Vector3 vpCenter = _cam.ViewportToWorldPoint(new Vector3(0.5f, seaTop * 0.5f, 10f));
            // Scene to world conversion: divide by 0.02 and flip y, so scene (3, -2) becomes world
            // (150, 100).
            float wx = vpCenter.x / 0.02f;
            float wy = -vpCenter.y / 0.02f;
            HandleWorldMove(wx, wy);
        }

        /// <summary>
        /// A click is sent only if its tile is walkable, differs from the ship's tile, passes
        /// _movement's rate check and starts local prediction. Local prediction starts before the
        /// message is sent, and a refused prediction means nothing is sent.
        /// </summary>
        private void HandleWorldMove(float wx, float wy)
        {
            if (_room == null || _ownShip == null || _isDead) return;
            float tNow = Time.time;
            byte[] nav = SeaPathfinding.GetNavGridSnapshot();
            Vector2Int clickTile = SeaIsoGrid.WorldToGridClamped(wx, wy);
            if (!SeaPathfinding.IsWalkableTile(clickTile.x, clickTile.y, nav))
            {
                Debug.Log($"CLICK_ISLAND_IGNORED tile=({clickTile.x},{clickTile.y})");
                return;
            }
            Vector2Int shipTile = SeaIsoGrid.WorldToGridClamped(_ownShip.x, _ownShip.y);
            // Clicking the ship's own tile sends nothing.
            if (shipTile.x == clickTile.x && shipTile.y == clickTile.y) return;
            if (_movement != null && !_movement.ShouldSendMove(clickTile.x, clickTile.y, tNow)) return;
            if (_movement != null && !_movement.StartLocalPrediction(wx, wy, _ownShip.x, _ownShip.y, nav)) return;
            // The last sent time and tile are recorded, and the pre-click position is kept for
            // comparison once the server responds.
            _lastMoveSentT = tNow; _lastMoveTileX = clickTile.x; _lastMoveTileY = clickTile.y;
            _preClickX = _ownShip.x; _preClickY = _ownShip.y;
            _awaitMove = true;
            _room.Send("move", new Dictionary<string, object>
            {
                { "targetX", wx },
                { "targetY", wy },
            });
            _clickMoveSent = true;
            // A click marker is shown at the scene position of the target.
            SpawnClickTile(SeaCoordinates.WorldToScene(wx, wy), new Color(0.824f, 0.859f, 0.89f, 0.78f));
            Debug.Log($"CLICK_MOVE_SENT world=({wx:0},{wy:0}) tile=({clickTile.x},{clickTile.y}) pred=on nav=1");
        }

        // Gemi durmuş ve şekere 12 dünya birimi (= bir tile) kadar yakınsa pickup yapılabilir.
        private static bool IsShipSettledOnGlitter(ShipState ship, GlitterState glitter)
        {
            if (ship == null || glitter == null || ship.isDead) return false;
            if (ship.isMoving) return false;
            float gx = glitter.x - ship.x, gy = glitter.y - ship.y;
            // 144 is 12 squared, so squared distances are compared without a square root. An
            // offset of (8, 8) gives 128 and counts as settled; (9, 9) gives 162 and does not.
            float DEADZONE = 144f; // 12 world unit (= 1 tile)
            return gx * gx + gy * gy <= DEADZONE;
        }

        /// <summary>
        /// Returns the id of the nearest glitter strictly within GLITTER_CLICK_RADIUS of the point,
        /// or null if none is. On equal distances the first one found is kept.
        /// </summary>
        private string ClosestGlitterAtWorld(float wx, float wy)
        {
            string best = null;
            float bestDist2 = GLITTER_CLICK_RADIUS * GLITTER_CLICK_RADIUS;
            lock (_lock)
            {
                foreach (var kv in _glitterStates)
                {
                    float dx = kv.Value.x - wx, dy = kv.Value.y - wy;
                    float d2 = dx * dx + dy * dy;
                    if (d2 < bestDist2) { bestDist2 = d2; best = kv.Key; }
                }
            }
            return best;
        }

        /// <summary>
        /// Throttles per glitter id by 0.25 s of _now. A try at 10.0 blocks one at 10.2 and allows
        /// one at 10.3. Timestamps stay in _pickupAttemptAt until ClearAllEntities.
        /// </summary>
        private void TryPickupGlitter(string glitterId)
        {
            if (_room == null || string.IsNullOrEmpty(glitterId)) return;
            if (_pickupAttemptAt.TryGetValue(glitterId, out float lastAttempt) && _now - lastAttempt < 0.25f) return;
            _pickupAttemptAt[glitterId] = _now;
            _room.Send("pickup", new Dictionary<string, object> { { "glitterId", glitterId } });
            Debug.Log($"PICKUP_SENT glitterId={glitterId} settled=1");
        }
        /// <summary>Tıklanan şekerin konumuna yürü.</summary>
        private void MoveShipToGlitter(GlitterState glitter)
        {
            if (glitter == null) return;
            HandleWorldMove(glitter.x, glitter.y);
        }

        /// <summary>Şeker click — gemi şekerin üstünde durmuşsa pickup gönderir,
        /// değilse şekere doğru yürür.</summary>
        private void HandleGlitterClick(string glitterId)
        {
            if (_ownShip == null || string.IsNullOrEmpty(glitterId)) return;
            // Pending is set before the lookup; if the id is unknown, ResolveGlitterPickup clears
            // it on its next run.
            _pendingGlitterPickupId = glitterId;
            lock (_lock)
            {
                if (!_glitterStates.TryGetValue(glitterId, out var glitter)) return;
                if (IsShipSettledOnGlitter(_ownShip, glitter)) { TryPickupGlitter(glitterId); return; }
                // The move is issued while _lock is still held, so HandleWorldMove runs inside the
                // lock.
                MoveShipToGlitter(glitter);
            }
        }

        /// <summary>Update döngüsünde çağrılır — bekleyen şekere yürür ve gemi üstünde duran
        /// şekerler için pickup gönderir.</summary>
        private void ResolveGlitterPickup()
        {
            // Two passes run here. First, the pending glitter is picked up if the ship is settled
            // on it, approached again if the ship has stopped short, or forgotten if it no longer
            // exists. Second, any glitter the ship is settled on is picked up. A glitter hit in
            // both passes in the same call is sent once, because TryPickupGlitter's 0.25 s
            // throttle blocks the repeat.
            if (_room == null || _ownShip == null || _ownShip.isDead) return;
            if (!string.IsNullOrEmpty(_pendingGlitterPickupId))
            {
                lock (_lock)
                {
                    if (_glitterStates.TryGetValue(_pendingGlitterPickupId, out var pend))
                    {
                        if (IsShipSettledOnGlitter(_ownShip, pend)) { TryPickupGlitter(_pendingGlitterPickupId); }
                        else if (!_ownShip.isMoving) { MoveShipToGlitter(pend); }
                    }
                    else _pendingGlitterPickupId = null;
                }
            }
            lock (_lock)
            {
                foreach (var kv in _glitterStates)
                {
                    if (!IsShipSettledOnGlitter(_ownShip, kv.Value)) continue;
                    TryPickupGlitter(kv.Key);
                }
            }
        }

        /// <summary>
        /// Only selects; attacking starts from OnFireButton. The kind strings "ship", "npc" and
        /// "monster" are the ones UpdateAutoAttack, IsTargetAlive and SendBoard recognise.
        /// </summary>
        private void SelectTarget(string id, string kind)
        {
            _currentTargetId = id;
            _targetKind = kind;
            _hud?.SetMonsterTargetMode(kind == "monster");
            if (!_entityTargetSelected) _entityTargetSelected = true;
            Debug.Log($"ENTITY_CLICK_TARGET_SELECTED id={id} kind={kind}");
        }

        /// <summary>
        /// Turns on attack mode and fires at once if the schedule allows. After a shot, the next
        /// time keeps the rhythm if the previous slot was missed by less than one reload; otherwise
        /// it counts from now. With a 1000 ms reload and a slot at 5.0, a press at 5.3 schedules
        /// 6.0, a press at 7.0 schedules 8.0, and a slot of -1 schedules now + 1.
        /// </summary>
        private void OnFireButton()
        {
            // FIRE = logout geri sayımı iptal edilir.
            CancelLogoutCountdown();
            _firePressed = true;
            Debug.Log($"ACTION_FIRE_BUTTON_PRESSED");
            _isAttacking = true;
            if (_now >= _autoFireNextAt)
            {
                FireAtCurrentTarget();
                float paceBase = _autoFireNextAt > 0f && _now - _autoFireNextAt < _reloadMs / 1000f
                    ? _autoFireNextAt : _now;
                _autoFireNextAt = paceBase + _reloadMs / 1000f;
            }
        }

        /// <summary>Saldırı modunda seçili hedef yaşıyor ve menzildeyse reload aralığıyla ateş eder;
        /// hedef yoksa, ölmüşse veya menzil dışındaysa saldırı modu kapanır.</summary>
        private void UpdateAutoAttack()
        {
            // Runs only in attack mode with a live own ship and a room.
            if (!_isAttacking || _isDead || _room == null || _ownShip == null || _ownShip.isDead) return;
            string cur = _currentTargetId;
            // An empty target id ends attack mode.
            if (string.IsNullOrEmpty(cur)) { _isAttacking = false; return; }
            float tx = 0f, ty = 0f;
            bool found = false, targetDead = false;
            lock (_lock)
            {
                // The target is looked up only in the dictionary for its stored kind, so an id
                // present under another kind is not found.
                if (_targetKind == "npc" && _npcStates.TryGetValue(cur, out var npc))
                { tx = npc.x; ty = npc.y; targetDead = npc.isDead; found = true; }
                else if (_targetKind == "monster" && _monsterStates.TryGetValue(cur, out var mob))
                { tx = mob.x; ty = mob.y; targetDead = mob.isDead; found = true; }
                else if (_targetKind == "ship" && _shipStates.TryGetValue(cur, out var trg))
                { tx = trg.x; ty = trg.y; targetDead = trg.isDead; found = true; }
            }
            if (!found || targetDead) { _isAttacking = false; return; }
            // Without equipment or with a range of 0 or below, no range check is made.
            float effRng = (_ownShip.equipment != null && _ownShip.equipment.range > 0) ? _ownShip.equipment.range : 0f;
            if (effRng > 0f)
            {
                float dx = tx - _ownShip.x, dy = ty - _ownShip.y;
                // Squared distances are compared: with range 300, a target at offset (200, 250) is
                // 102500 away squared, above 90000, so attack mode ends.
                if (dx * dx + dy * dy > effRng * effRng)
                {
                    _isAttacking = false; return;
                }
            }
            // This uses the same pacing rule as OnFireButton, so presses and auto-fire share a
            // single reload schedule.
            if (_now < _autoFireNextAt) return;
            FireAtCurrentTarget();
            float paceBase = _autoFireNextAt > 0f && _now - _autoFireNextAt < _reloadMs / 1000f
                ? _autoFireNextAt : _now;
            _autoFireNextAt = paceBase + _reloadMs / 1000f;
        }

        /// <summary>
        /// Sends one "fire" message with the target, ammo type and own position, then plays
        /// effects. It does no reload check itself; OnFireButton and UpdateAutoAttack pace it
        /// through _autoFireNextAt.
        /// </summary>
        private void FireAtCurrentTarget()
        {
            if (_room == null || _ownShip == null || _ownShip.isDead || string.IsNullOrEmpty(_currentTargetId)) return;
            var fireMsg = new Dictionary<string, object>
            {
                { "targetId", _currentTargetId },
                { "ammoTypeId", _fireAmmoTypeId },
                { "sourceX", _ownShip.x },
                { "sourceY", _ownShip.y },
            };
            // harpoonDamage is added only for harpoon ammo with a positive selected damage.
            if (_fireAmmoTypeId == HARPOON_AMMO_TYPE_ID && _selectedHarpoonDamage > 0)
                fireMsg["harpoonDamage"] = _selectedHarpoonDamage;
            _room.Send("fire", fireMsg);
            _lastFireT = _now;
            _fireSentManual = true;
            // The muzzle effect needs its sprite, the own view and the single-cannon effect
            // setting.
            if (_fxMuzzle != null && _ownView != null
                && SeaGraphicsSettings.Read().singleCannonFxEnabled)
            {
                SpawnAnimEffect(new Sprite[] { _fxMuzzle },
                    _ownView.transform.position,
                    0.7f, 6f, 40, -2f, 1f);
            }
            // Harpoon atışında ayrı ses.
            if (_fireAmmoTypeId == HARPOON_AMMO_TYPE_ID)
            {
                SeaAudioManager.Instance?.PlayHarpoonFire();
            }
            else
            {
                SeaAudioManager.Instance?.PlayCannon();
            }
            Debug.Log($"FIRE_SENT_MANUAL_TARGET target={_currentTargetId} ammoTypeId={_fireAmmoTypeId}");
        }

        /// <summary>Seçili hedef gemiye bordalama talebi gönderir.</summary>
        private void SendBoard()
        {
            // Boarding needs a live own ship and a selected target of kind "ship".
            if (_room == null || _ownShip == null || _ownShip.isDead) return;
            if (string.IsNullOrEmpty(_currentTargetId) || _targetKind != "ship") return;
            _room.Send("board_target", new Dictionary<string, object> { { "targetId", _currentTargetId } });
            Debug.Log($"BOARD_SENT target={_currentTargetId}");
        }

        /// <summary>Menü butonları: ilgili state'i sunucudan ister veya HUD panelini açar;
        /// panel açılışlarında menü sesi çalınır.</summary>
        private void HandleMenuKey(string key)
        {
            // Cases that end with break play the menu-open sound after the switch; the cases that
            // return (menu, chat, logout and unknown keys) do not.
            switch (key)
            {
                case "market": if (_room != null) _room.Send("request_market_state", new Dictionary<string, object>()); break;
                // The ranking request asks for the first 10 entries of the "rutbe" tab.
                case "siralama": if (_room != null) _room.Send("request_ranking_state", new Dictionary<string, object> { { "tab", "rutbe" }, { "offset", 0 }, { "limit", 10 } }); break;
                case "giris": if (_room != null) _room.Send("request_daily_login_state", new Dictionary<string, object>()); break;
                case "filo":
                    _hud?.OpenGuildModal();
                    if (_room != null)
                    {
                        _room.Send("request_guild_state", new Dictionary<string, object>());
                        _room.Send("request_guild_relations_state", new Dictionary<string, object>());
                    }
                    break;
                case "gorev":
                    // Son quest state varsa onu göster, yoksa aktif görev cache'inden modal aç.
                    if (_room != null) _room.Send("request_quest_state", new Dictionary<string, object>());
                    // The request above is sent first, but what is shown right away is the last
                    // cached state, or the fallback modal if there is none.
                    if (_lastQuestState != null) _hud?.ShowQuestPanel(_lastQuestState);
                    else
                    {
                        var cache = new Dictionary<string, (string, string)>();
                        // Only the first two elements of each cached quest are used, and a null
                        // element becomes an empty string.
                        foreach (var kv in _activeQuests) cache[kv.Key] = (kv.Value[0]?.ToString() ?? "", kv.Value[1]?.ToString() ?? "");
                        _hud?.ShowQuestModal(cache);
                    }
                    break;
                case "gemi":
                    _hud?.ShowEliteShipPanel(_ownShip);
                    break;
                case "menu":
                    _hud?.ToggleGameMenuHub();
                    return;
                case "ayarlar": _hud?.ShowSettingsModal(); break;
                case "sohbet": _hud?.ToggleChatPanel(); return;
                case "cikis": StartLogoutCountdown(); return; // 10/15 sn geri sayım
                default: Debug.Log($"TOP_MENU_CLICKED menu={key}"); return;
            }
            SeaAudioManager.Instance?.PlayMenuOpen();
        }

        /// <summary>
        /// Flips repair mode and sends the new value. Turning it off is always sent.
        /// </summary>
        private void ToggleRepair()
        {
            if (_room == null || _ownShip == null) return;
            bool next = !_repairing;
            if (next)
            {
                // Son hasar 1.5 sn içindeyse onarım reddedilir.
                if (_now - _lastUnderAttackAt <= 1.5f)
                {
                    _hud?.ShowToast(SeaI18n.T("repair_error_under_fire"), 3f, false);
                    return;
                }
                // The hull bonus counts toward full HP: with maxHp 1000, bonus 200 and hp 1200,
                // nothing is sent. A total of 0 skips this check.
                int maxHp = _ownShip.maxHp + _ownShip.hullBonusHp;
                if (maxHp > 0 && _ownShip.hp >= maxHp) return;
            }
            // The local flag changes only once all refusals are passed, so the HUD sound and the
            // server message agree.
            _repairing = next;
            _room.Send("repair", new Dictionary<string, object> { { "repairing", _repairing } });
            if (_repairing) SeaAudioManager.Instance?.StartRepair(); else SeaAudioManager.Instance?.StopRepair();
            Debug.Log($"REPAIR_SENT repairing={_repairing}");
        }

        /// <summary>
        /// Ends attack mode and drops the target. Setting _autoFireNextAt to -1 lets the next fire
        /// press shoot immediately.
        /// </summary>
        private void CancelAttack()
        {
            _isAttacking = false;
            _autoFireNextAt = -1f;
            // Hedef de temizlenir.
            _currentTargetId = null;
            _targetKind = null;
            _outId = null;
            _hud?.SetMonsterTargetMode(false);
            _hud?.ClearTarget();
            if (_targetMarker != null) _targetMarker.gameObject.SetActive(false);
            Debug.Log("CANCEL_ATTACK (saldırı modu kapatıldı, hedef temizlendi)");
        }

        /// <summary>
        /// Returns false for an empty id or kind, an unknown kind, or an entity not in its kind's
        /// dictionary.
        /// </summary>
        private bool IsTargetAlive(string id, string kind)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(kind)) return false;
            lock (_lock)
            {
                if (kind == "ship" && _shipStates.TryGetValue(id, out var s)) return !s.isDead;
                if (kind == "npc" && _npcStates.TryGetValue(id, out var ns)) return !ns.isDead;
                if (kind == "monster" && _monsterStates.TryGetValue(id, out var ms)) return !ms.isDead;
            }
            return false;
        }

        /// <summary>
        /// Clears the selection only when both the id and the kind match the key. For example
        /// "s:abc" does not clear an npc target "abc", and a key without a known prefix changes
        /// nothing.
        /// </summary>
        private void ClearTargetIfEntityDied(string entityKey)
        {
            // entityKey formatı "s:abc"/"n:abc"/"m:abc" — saklanan hedefle eşleşirse temizle.
            if (string.IsNullOrEmpty(_currentTargetId)) return;
            string id = null, kind = null;
            if (entityKey.StartsWith("s:")) { kind = "ship"; id = entityKey.Substring(2); }
            else if (entityKey.StartsWith("n:")) { kind = "npc"; id = entityKey.Substring(2); }
            else if (entityKey.StartsWith("m:")) { kind = "monster"; id = entityKey.Substring(2); }
            // Unlike CancelAttack, this resets the same fields without writing a log.
            if (id == null || id != _currentTargetId || kind != _targetKind) return;
            _currentTargetId = null;
            _targetKind = null;
            _isAttacking = false;
            _autoFireNextAt = -1f;
            _outId = null;
            _hud?.SetMonsterTargetMode(false);
            _hud?.ClearTarget();
            if (_targetMarker != null) _targetMarker.gameObject.SetActive(false);
        }
    }
}
