/*
 * Drives the per-frame client view of the sea scene. Update runs input and effect passes first.
 * Under _lock it then walks the ship, NPC, monster and tower state dictionaries: it pushes
 * positions into their views, chooses sprite frames by heading and health, and attaches labels,
 * health bars and badges. After the lock it expires projectiles, refreshes the HUD and camera, and
 * finally culls by distance. The visibility helpers measure distance from the own ship, else the
 * camera, else the origin. They fade entities by prefixed keys ("s:", "n:", "m:", "g:") that must
 * match the keys used in the sync loops. The file also handles hotbar shortcut activation,
 * map-label formatting and stat-bar progress.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Colyseus;

namespace LordeZa.Net
{
    public partial class SeaColyseusClient : MonoBehaviour
    {
        private void Update()
        {
            // _now is captured once so toasts, fades and projectile timeouts in this frame all
            // compare against the same time.
            _now = Time.time;
            _hud?.UpdateToasts(_now);
            UpdateMapTransition();
            // While dead, everything below is skipped, including entity sync, projectile expiry,
            // HUD, camera and culling; only toasts and the map transition keep advancing.
            if (_isDead)
                return;

            if (Input.GetMouseButtonDown(0))
                HandleLeftClick();

            HandleKeyboard();
            UpdateAutoAttack();
            UpdateFxAnims();
            UpdateClickTile();
            UpdateGlitters();
            ResolveGlitterPickup();

            // The state dictionaries are read under _lock, and views are updated inside it, so the
            // whole sync pass sees one consistent snapshot.
            lock (_lock)
            {
                foreach (var kv in _shipStates)
                {
                    // The "!view" test uses Unity's object truthiness, so destroyed views are
                    // skipped as well as missing entries.
                    if (!_shipViews.TryGetValue(kv.Key, out SeaEntityView view) || !view)
                        continue;

                    ShipState ship = kv.Value;
                    string key = "s:" + kv.Key;
                    view.IsMoving = ship.isMoving;

                    float px = ship.x;
                    float py = ship.y;
                    // Only the own ship may have its server position replaced by the predicted
                    // one; the direction column below still uses the raw server x/y.
                    if (kv.Key == _ownSessionId && _movement != null
                        && _movement.UpdatePrediction(px, py, Time.deltaTime, out float predX, out float predY))
                    {
                        px = predX;
                        py = predY;
                    }
                    view.PushServerPos(px, py);

                    // A maxHp of zero or less counts as full health; for example hp 30 of maxHp
                    // 120 gives 0.25.
                    float hpFrac = ship.maxHp > 0 ? (float)ship.hp / ship.maxHp : 1f;
                    int dirCol = DirColFor(key, ship.x, ship.y, ship.rotation, false);
                    SpriteRenderer sr = view.GetComponent<SpriteRenderer>();
                    if (sr != null)
                    {
                        // With no frames loaded for this key the sprite is hidden, but fire
                        // effects below still update.
                        if (!TryGetEntityFrames(key, out Sprite[] frames))
                        {
                            sr.enabled = false;
                        }
                        else
                        {
                            Sprite frame = ShipFrameByCol(frames, dirCol, hpFrac);
                            if (frame == null)
                            {
                                sr.enabled = false;
                            }
                            else
                            {
                                if (sr.sprite != frame)
                                    sr.sprite = frame;
                                sr.enabled = true;
                            }

                            // A view deactivated by culling is revived here only while alive: the
                            // own ship unconditionally, others only inside the same padding-2
                            // visibility range that culling uses.
                            if (!view.gameObject.activeSelf && !ship.isDead)
                            {
                                if (kv.Key == _ownSessionId)
                                {
                                    view.gameObject.SetActive(true);
                                }
                                else
                                {
                                    GetVisibilityReference(out float refX, out float refY);
                                    if (SeaVisibility.IsInLocalVisibility(ship.x, ship.y, refX, refY, 2))
                                        view.gameObject.SetActive(true);
                                }
                            }
                            SeaRenderSort.ApplyEntity(sr, ship.y, SeaEntityKind.PlayerShip, ship.isMoving, 0);
                        }
                        UpdateShipFireFx(key, view, sr, hpFrac, true, false, false, ship.isDead);
                    }

                    // The flag makes this diagnostic log fire once per client instance.
                    if (!_dirParityLogged && kv.Key == _ownSessionId)
                    {
                        _dirParityLogged = true;
                        Debug.Log(string.Format("SHIP_DIRECTION_PARITY_OK dir={0} (4-yön+yelken, web velocity-tabanlı)", dirCol));
                    }
                    if (!_interpParityLogged && kv.Key == _ownSessionId && view.LastStepWasInterpolated)
                    {
                        _interpParityLogged = true;
                        Debug.Log(string.Format("POSITION_INTERPOLATED local=delay{0}ms smMov={1} (web renderer.ts birebir buffer)", NET_LOCAL_RENDER_DELAY_MS, NET_LOCAL_SMOOTH_MOV));
                    }

                    // Overlays stack at increasing offsets from the scaled half height: name at
                    // +0.12, bar at +0.52, ID at +0.72.
                    float halfH = HalfH(view) * 0.55f;
                    if (!ship.isDead)
                    {
                        EnsureLabel(key, view, LabelFor(ship), -(halfH + 0.12f), null, 0.085f);
                        EnsureBar(key, view, ship.hp, ship.maxHp, -(halfH + 0.52f));
                        // A playerDbId of 0 means no ID label is created or refreshed.
                        if (ship.playerDbId > 0u)
                        {
                            EnsureLabel("sid:" + kv.Key, view, string.Format("ID: {0}", ship.playerDbId), -(halfH + 0.72f),
                                new Color(0.78f, 0.78f, 0.78f, 0.85f), 0.055f);
                        }
                        EnsureRankBadge(key, view, ship.selectedRank, ship.selectedBadge);
                    }
                    if (kv.Key == _ownSessionId)
                        UpdateRepairIcon(ship.isRepairing && !ship.isDead, view);

                    // TrackEntity runs for dead ships too, so hp and death changes are recorded
                    // every frame.
                    TrackEntity(key, ship.hp, ship.isDead, view);
                }

                foreach (var kv in _npcStates)
                {
                    if (!_npcViews.TryGetValue(kv.Key, out SeaEntityView view) || !view)
                        continue;

                    NpcState npc = kv.Value;
                    string key = "n:" + kv.Key;
                    SpriteRenderer sr = view.GetComponent<SpriteRenderer>();

                    // Tower-type NPCs are snapped rather than interpolated. Their visual is
                    // reloaded only when hp differs from the value cached in _lastHp, or nothing
                    // is cached yet.
                    if (IsTowerNpcType(npc))
                    {
                        view.IsMoving = false;
                        view.DirectLocalSmooth = true;
                        view.SnapToDisplay(npc.x, npc.y);
                        SpriteRenderer towerSr = GetEntitySpriteRenderer(view);
                        if (towerSr != null)
                        {
                            if (!_lastHp.TryGetValue(key, out int prevHp) || prevHp != npc.hp)
                            {
                                _lastHp[key] = npc.hp;
                                LoadTowerNpcVisual(npc, towerSr);
                            }
                            SeaRenderSort.ApplyEntity(towerSr, npc.y, SeaEntityKind.Tower, false, 0);
                        }
                        TryParseGuildTagFromName(NameForNpc(npc), out string guild, out string name);
                        EnsureTowerLabelRow(key, view, guild, name, -TOWER_LABEL_OFFSET_SC);
                        EnsureBar(key, view, npc.hp, npc.maxHp, -TOWER_HP_BAR_OFFSET_SC);
                        TrackEntity(key, npc.hp, npc.isDead, view);
                    }
                    else
                    {
                        view.IsMoving = npc.isMoving;
                        view.PushServerPos(npc.x, npc.y);
                        float hpFrac = npc.maxHp > 0 ? (float)npc.hp / npc.maxHp : 1f;
                        // Monster-flagged NPCs pick a frame by stored variant, clamped to the
                        // frame range (variant 5 with 3 frames gives index 2); other NPCs pick a
                        // frame by direction and health.
                        bool isMonster = _entityMonster.TryGetValue(key, out bool monster) && monster;

                        if (sr != null)
                        {
                            if (!TryGetEntityFrames(key, out Sprite[] frames))
                            {
                                sr.enabled = false;
                            }
                            else
                            {
                                Sprite frame = isMonster
                                    ? frames[Mathf.Clamp(_entityVariant.TryGetValue(key, out int variant) ? variant : 0, 0, frames.Length - 1)]
                                    : ShipFrameByCol(frames, DirColFor(key, npc.x, npc.y, npc.rotation, true), hpFrac);
                                if (frame == null)
                                {
                                    sr.enabled = false;
                                }
                                else
                                {
                                    if (sr.sprite != frame)
                                        sr.sprite = frame;
                                    sr.enabled = true;
                                }
                            }
                        }

                        float halfH = HalfH(view) * 0.55f;
                        // The type is lowercased with null treated as empty, so "Boss" and "BOSS"
                        // both match; bosses get a sort bias of 10 and a gold label.
                        string type = (npc.type ?? "").ToLowerInvariant();
                        bool isBoss = type == "admiral" || type == "boss";
                        if (sr != null)
                        {
                            SeaRenderSort.ApplyEntity(sr, npc.y, isMonster ? SeaEntityKind.Monster : SeaEntityKind.NpcShip, npc.isMoving, isBoss ? 10 : 0);
                            UpdateShipFireFx(key, view, sr, hpFrac, false, isMonster, false, npc.isDead);
                        }

                        if (!npc.isDead)
                        {
                            Color? labelColor = null;
                            if (isBoss)
                                labelColor = new Color(1f, 0.82f, 0.22f);
                            EnsureLabel(key, view, NameForNpc(npc), -(halfH + 0.12f), labelColor, 0.085f);
                            EnsureBar(key, view, npc.hp, npc.maxHp, -(halfH + 0.52f));
                        }
                        TrackEntity(key, npc.hp, npc.isDead, view);
                    }
                }

                foreach (var kv in _monsterStates)
                {
                    if (!_monsterViews.TryGetValue(kv.Key, out SeaEntityView view) || !view)
                        continue;

                    MonsterState monster = kv.Value;
                    string key = "m:" + kv.Key;
                    Vector2 pos = new Vector2(monster.x, monster.y);
                    // Monster movement is inferred from a jump of more than 0.5 world units since
                    // last frame; on first sighting the last position equals the current one, so
                    // it starts as not moving.
                    if (!_monsterLastPos.TryGetValue(kv.Key, out Vector2 lastPos))
                        lastPos = pos;
                    view.IsMoving = Vector2.Distance(lastPos, pos) > 0.5f;
                    _monsterLastPos[kv.Key] = pos;
                    view.PushServerPos(monster.x, monster.y);

                    float halfH = HalfH(view) * 0.55f;
                    SpriteRenderer sr = view.GetComponent<SpriteRenderer>();
                    if (sr != null)
                        SeaRenderSort.ApplyEntity(sr, monster.y, SeaEntityKind.Monster, view.IsMoving, 0);

                    if (!monster.isDead)
                    {
                        // An empty server name falls back to the localized generic sea-monster
                        // name.
                        string name = string.IsNullOrEmpty(monster.name) ? SeaI18n.T("npc_sea_monster") : monster.name;
                        EnsureLabel(key, view, name, -(halfH + 0.12f), null, 0.085f);
                        EnsureBar(key, view, monster.hp, monster.maxHp, -(halfH + 0.52f));
                    }
                    TrackEntity(key, monster.hp, monster.isDead, view);
                }

                foreach (var kv in _towerStates)
                {
                    // Towers are stored as GameObjects, so the view and its renderer may be
                    // missing; each use below checks for null.
                    if (!_towerViews.TryGetValue(kv.Key, out GameObject go) || !go)
                        continue;

                    TowerState tower = kv.Value;
                    SeaEntityView view = go.GetComponent<SeaEntityView>();
                    if (view != null)
                        view.SnapToDisplay(tower.x, tower.y);

                    SpriteRenderer sr = GetEntitySpriteRenderer(view);
                    if (sr != null)
                        SeaRenderSort.ApplyEntity(sr, tower.y, SeaEntityKind.Tower, false, 0);

                    // _towerLastHp is a separate cache from _lastHp, so tower visuals reload only
                    // when hp changes or on first sight.
                    if (!_towerLastHp.TryGetValue(kv.Key, out int prevHp) || prevHp != tower.hp)
                    {
                        _towerLastHp[kv.Key] = tower.hp;
                        LoadTowerVisual(kv.Key, tower, sr);
                    }

                    if (view != null)
                    {
                        // The owner tag is trimmed of spaces and brackets, so " [ABC] " becomes
                        // "ABC". A tag parsed from the display name is used only when this is
                        // empty, but the parsed name always replaces the display name.
                        string guild = (tower.ownerGuildTag ?? "").Trim().Trim('[', ']');
                        string name = string.IsNullOrEmpty(tower.displayName) ? "Tower" : tower.displayName;
                        if (TryParseGuildTagFromName(name, out string parsedGuild, out string parsedName))
                        {
                            if (string.IsNullOrEmpty(guild))
                                guild = parsedGuild;
                            name = parsedName;
                        }
                        EnsureTowerLabelRow("t:" + kv.Key, view, guild, name, -TOWER_LABEL_OFFSET_SC);
                        EnsureBar("t:" + kv.Key, view, tower.hp, tower.maxHp, -TOWER_HP_BAR_OFFSET_SC);
                    }
                }
            }

            UpdateProjectileVisuals();

            // After a click, this watches for the own ship to move more than 2 units on either
            // axis from its pre-click position, then logs once and clears the wait.
            if (_awaitMove && _ownShip != null)
            {
                if (Math.Abs(_ownShip.x - _preClickX) > 2f || Math.Abs(_ownShip.y - _preClickY) > 2f)
                {
                    _awaitMove = false;
                    _posChangedAfterClick = true;
                    Debug.Log(string.Format("POSITION_CHANGED_AFTER_CLICK pos=({0:0},{1:0})", _ownShip.x, _ownShip.y));
                }
            }

            // Projectile ids older than 2.5 s are gathered under the lock and released only after
            // enumeration has finished.
            List<string> expired = null;
            lock (_lock)
            {
                foreach (var kv in _projSpawnT)
                {
                    if (_now - kv.Value > 2.5f)
                    {
                        if (expired == null)
                            expired = new List<string>();
                        expired.Add(kv.Key);
                    }
                }
            }
            if (expired != null)
            {
                foreach (string projectileId in expired)
                {
                    ReleaseProjectile(projectileId);
                    _projTimeoutCount++;
                }
            }

            UpdateHud();
            UpdateCombatBars();
            // The recent-hit set is bounded by clearing it entirely once it passes 400 entries.
            if (_recentHit.Count > 400)
                _recentHit.Clear();

            // When the camera controller and input manager exist, they own scroll, pan and zoom,
            // and their values are copied back into the local fields.
            if (_cameraCtrl != null && _inputMgr != null)
            {
                // Without a HUD the whole screen height counts as sea.
                float seaTop = _hud != null ? _hud.SeaTopFraction() : 1f;
                _cameraCtrl.HandleScrollAndPan(seaTop, _inputMgr.TouchJoystickAxis);
                if (_keyBindings != null)
                    _cameraCtrl.HandleKeyboardPan(_keyBindings);
                _panOffset = _cameraCtrl.PanOffset;
                _targetZoom = _cameraCtrl.TargetZoom;
                _zoomCur = _cameraCtrl.ZoomCur;
            }
            else
            {
                HandleZoomPanInput();
                // The fallback zoom uses frame-rate-independent smoothing: at 60 fps, 1 - e^(-8 x
                // 0.0167) is about 0.125, so roughly an eighth of the remaining gap closes each
                // frame.
                _zoomCur = Mathf.Lerp(_zoomCur, _targetZoom, 1f - Mathf.Exp(-8f * Time.deltaTime));
            }

            OnModulesUpdate();
            if (Input.touchSupported && Input.touchCount > 0)
                UpdateTouchInput();

            // Culling runs last, so its alpha and activation override the activation done during
            // the sync pass.
            UpdateLocalVisibilityCulling();
        }

        /// <summary>
        /// Picks the reference point for distance checks: the own ship first, then the camera's
        /// world position, else the origin.
        /// </summary>
        private void GetVisibilityReference(out float rx, out float ry)
        {
            if (_ownShip != null)
            {
                rx = _ownShip.x;
                ry = _ownShip.y;
                return;
            }
            if (_cameraCtrl != null)
            {
                rx = _cameraCtrl.CamWorldX;
                ry = _cameraCtrl.CamWorldY;
                return;
            }
            rx = ry = 0f;
        }

        /// <summary>
        /// A negative padding is a sentinel for the default of 2, matching the padding used for
        /// ship reactivation.
        /// </summary>
        private bool IsWorldInVisibility(float wx, float wy, int padding = -1)
        {
            if (padding < 0)
                padding = 2;
            GetVisibilityReference(out float refX, out float refY);
            return SeaVisibility.IsInLocalVisibility(wx, wy, refX, refY, padding);
        }

        /// <summary>
        /// Converts scene units to world units by dividing by 0.02 and flipping y; scene (1, -2)
        /// becomes world (50, 100).
        /// </summary>
        private bool IsScenePosInVisibility(Vector3 scenePos, int padding = -1)
        {
            float wx = scenePos.x / 0.02f;
            float wy = -scenePos.y / 0.02f;
            return IsWorldInVisibility(wx, wy, padding);
        }

        /// <summary>
        /// A projectile is drawn if either its current position or its target lies within a wider
        /// padding of 4, so shots entering or leaving range stay visible.
        /// </summary>
        private bool ShouldRenderProjectile(ProjectileState p)
        {
            if (p == null)
                return false;
            GetVisibilityReference(out float refX, out float refY);
            int padding = 4;
            return SeaVisibility.IsInLocalVisibility(p.x, p.y, refX, refY, padding)
                || SeaVisibility.IsInLocalVisibility(p.targetX, p.targetY, refX, refY, padding);
        }

        /// <summary>
        /// Per key, tracks a fade direction in _visFadingOut and a start time in _visFadeStart,
        /// restarting the clock only when the direction flips. Fade-in is linear over 0.5 s and
        /// fade-out over 0.6 s; for example, 0.25 s after coming into range alpha is 0.5. The own
        /// ship is always 1. Always-visible entities still fade in on first appearance. A key first
        /// seen out of range starts at 1 and fades to 0.
        /// </summary>
        private float ResolveVisibilityAlpha(string key, float wx, float wy, bool alwaysVisible, bool isOwn)
        {
            GetVisibilityReference(out float refX, out float refY);
            bool wasFadingOut = _visFadingOut.TryGetValue(key, out bool fadingOut) && fadingOut;

            if (isOwn || alwaysVisible || SeaVisibility.IsInLocalVisibility(wx, wy, refX, refY, 2))
            {
                if (wasFadingOut || !_visFadeStart.ContainsKey(key))
                    _visFadeStart[key] = _now;
                _visFadingOut[key] = false;
                float fadeIn = Mathf.Clamp01((_now - _visFadeStart[key]) / 0.5f);
                if (!isOwn)
                    return Mathf.Lerp(0f, 1f, fadeIn);
                return 1f;
            }

            if (!wasFadingOut || !_visFadeStart.ContainsKey(key))
                _visFadeStart[key] = _now;
            _visFadingOut[key] = true;
            float fadeOut = Mathf.Clamp01((_now - _visFadeStart[key]) / 0.6f);
            return Mathf.Lerp(1f, 0f, fadeOut);
        }

        /// <summary>
        /// Entities last recorded as dead are left untouched. The GameObject stays active above
        /// alpha 0.01, and its overlays show above 0.05, so labels vanish slightly before the body.
        /// </summary>
        private void ApplyVisibilityAlpha(string key, SeaEntityView view, float alpha)
        {
            if (view == null)
                return;
            if (_lastDead.TryGetValue(key, out bool dead) && dead)
                return;

            SpriteRenderer sr = GetEntitySpriteRenderer(view);
            if (sr != null)
            {
                Color color = sr.color;
                color.a = alpha;
                sr.color = color;
            }
            view.gameObject.SetActive(alpha > 0.01f);

            bool showOverlay = alpha > 0.05f;
            if (_bars.TryGetValue(key, out SeaHealthBar bar) && bar)
                bar.gameObject.SetActive(showOverlay);
            if (_labels.TryGetValue(key, out TextMesh label) && label)
                label.gameObject.SetActive(showOverlay);
            // Tower label rows keep their guild and name texts under "tg:" and "tn:" prefixed
            // keys, so they are toggled separately.
            if (_towerLabelRows.ContainsKey(key))
            {
                if (_labels.TryGetValue("tn:" + key, out TextMesh nameLabel) && nameLabel)
                    nameLabel.gameObject.SetActive(showOverlay);
                if (_labels.TryGetValue("tg:" + key, out TextMesh guildLabel) && guildLabel)
                    guildLabel.gameObject.SetActive(showOverlay);
            }
            if (_rankIcons.TryGetValue(key, out SpriteRenderer rankIcon) && rankIcon)
                rankIcon.gameObject.SetActive(showOverlay);
            if (_badgeIcons.TryGetValue(key, out SpriteRenderer badgeIcon) && badgeIcon)
                badgeIcon.gameObject.SetActive(showOverlay);
        }

        /// <summary>
        /// Does nothing until the own ship exists, so entities keep their current alpha. Dead
        /// entities are skipped here, leaving them to their death handling.
        /// </summary>
        private void UpdateLocalVisibilityCulling()
        {
            if (_ownShip == null)
                return;

            lock (_lock)
            {
                foreach (var kv in _shipStates)
                {
                    if (!_shipViews.TryGetValue(kv.Key, out SeaEntityView view) || view == null || kv.Value.isDead)
                        continue;
                    bool isOwn = kv.Key == _ownSessionId;
                    string key = "s:" + kv.Key;
                    float alpha = ResolveVisibilityAlpha(key, kv.Value.x, kv.Value.y, false, isOwn);
                    ApplyVisibilityAlpha(key, view, alpha);
                }

                foreach (var kv in _npcStates)
                {
                    if (!_npcViews.TryGetValue(kv.Key, out SeaEntityView view) || view == null || kv.Value.isDead)
                        continue;
                    // Only type "boss" and tower NPCs bypass the distance check; "admiral" is
                    // still culled by range.
                    bool alwaysVisible = (kv.Value.type ?? "").ToLowerInvariant() == "boss" || IsTowerNpcType(kv.Value);
                    string key = "n:" + kv.Key;
                    float alpha = ResolveVisibilityAlpha(key, kv.Value.x, kv.Value.y, alwaysVisible, false);
                    ApplyVisibilityAlpha(key, view, alpha);
                }

                foreach (var kv in _monsterStates)
                {
                    if (!_monsterViews.TryGetValue(kv.Key, out SeaEntityView view) || view == null || kv.Value.isDead)
                        continue;
                    string key = "m:" + kv.Key;
                    float alpha = ResolveVisibilityAlpha(key, kv.Value.x, kv.Value.y, false, false);
                    ApplyVisibilityAlpha(key, view, alpha);
                }

                // Glitters have no SeaEntityView, so alpha and activation are applied inline; they
                // show only when they have a sprite, and child renderers follow the same flag.
                foreach (var kv in _glitterStates)
                {
                    if (!_glitterViews.TryGetValue(kv.Key, out GameObject go) || go == null)
                        continue;
                    string key = "g:" + kv.Key;
                    float alpha = ResolveVisibilityAlpha(key, kv.Value.x, kv.Value.y, false, false);
                    SpriteRenderer sr = go.GetComponent<SpriteRenderer>();
                    if (sr != null)
                    {
                        Color color = sr.color;
                        color.a = alpha;
                        sr.color = color;
                        sr.enabled = alpha > 0.01f && sr.sprite != null;
                    }
                    bool show = alpha > 0.01f && sr != null && sr.sprite != null;
                    go.SetActive(show);
                    foreach (SpriteRenderer child in go.GetComponentsInChildren<SpriteRenderer>())
                    {
                        if (child != sr)
                            child.enabled = show;
                    }
                }
            }

            // Islands are told to stay visible after culling so distance fading never hides them.
            _worldIslands?.EnsureAlwaysVisible();
        }

        /// <summary>
        /// Handles shortcut tokens by case-insensitive prefix. "item:abc" sends use_action_item
        /// with itemKey "abc", adding the current target only when it is a ship or NPC with an id.
        /// "ammo:3" selects cannon ammo 3 for both selection and firing. A token whose number fails
        /// to parse does nothing.
        /// </summary>
        private void HandleShortcutActivate(string token, int slot)
        {
            if (_room == null || string.IsNullOrEmpty(token))
                return;

            if (token.StartsWith("item:", StringComparison.OrdinalIgnoreCase))
            {
                string itemKey = token.Substring(5);
                var payload = new Dictionary<string, object>
                {
                    { "itemKey", itemKey }
                };
                if (_targetKind == "ship" || _targetKind == "npc")
                {
                    if (!string.IsNullOrEmpty(_currentTargetId))
                    {
                        payload["targetId"] = _currentTargetId;
                        payload["targetType"] = _targetKind;
                    }
                }
                _room.Send("use_action_item", payload);
                return;
            }

            if (token.StartsWith("ammo:", StringComparison.OrdinalIgnoreCase) && int.TryParse(token.Substring(5), out int ammoTypeId))
            {
                _selectedCannonTypeId = ammoTypeId;
                _fireAmmoTypeId = ammoTypeId;
                RefreshAmmoCount();
                return;
            }

            // Harpoons first fall back to the generic harpoon ammo id. The first catalog entry at
            // or above HARPOON_TYPEID_BASE with matching damage then replaces it, so "harpoon:50"
            // fires the first 50-damage harpoon type found in enumeration order.
            if (token.StartsWith("harpoon:", StringComparison.OrdinalIgnoreCase) && int.TryParse(token.Substring(8), out int damage))
            {
                _fireAmmoTypeId = HARPOON_AMMO_TYPE_ID;
                _selectedHarpoonDamage = damage;
                foreach (var entry in _ammoCatalog)
                {
                    if (entry.Key >= HARPOON_TYPEID_BASE && entry.Value.damage == damage)
                    {
                        _fireAmmoTypeId = entry.Key;
                        break;
                    }
                }
                RefreshAmmoCount();
            }
        }

        /// <summary>
        /// Starts from the configured map id, overridden by room state when available. Any
        /// exception reading the state is swallowed, so the label falls back to the configured id.
        /// </summary>
        private string MapLabel()
        {
            int mapId = SeaConnectionConfig.MapId;
            string mapName = null;
            try
            {
                if (_room != null && _room.State != null)
                {
                    mapId = _room.State.mapId;
                    mapName = _room.State.mapName;
                }
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(mapName))
            {
                // A name containing two numbers joined by a dash or slash becomes "a/b"; for
                // example "Zone 3 - 2" gives "3/2".
                Match match = Regex.Match(mapName, @"(\d+)\s*[-/]\s*(\d+)");
                if (match.Success)
                    return match.Groups[1].Value + "/" + match.Groups[2].Value;
            }

            // Then tries the fixed label table, then "-" for ids of zero or less, else the bare
            // number.
            if (MAP_LABELS.TryGetValue(mapId, out string label))
                return label;
            if (mapId <= 0)
                return "-";
            return mapId.ToString();
        }

        /// <summary>
        /// Derives three progress bars from the own ship's points and sends them to the HUD; it
        /// needs both the HUD and the own ship.
        /// </summary>
        private void UpdateStatBars()
        {
            if (_hud == null || _ownShip == null)
                return;

            long elitePoints = _ownShip.elitePoints;
            int eliteLevel = 0;
            // ELITE_THRESH is indexed directly by level, so level lv is the highest of 10..1 whose
            // threshold is reached; index 0 is never read.
            for (int lv = 10; lv >= 1; lv--)
            {
                if (elitePoints >= ELITE_THRESH[lv])
                {
                    eliteLevel = lv;
                    break;
                }
            }
            long eliteNext = Math.Max(1L, ELITE_THRESH[Math.Min(10, eliteLevel + 1)]);
            // The elite fraction is points over the next level's threshold, not progress since the
            // previous level; the divisor is at least 1.
            float eliteFrac = (float)((double)elitePoints / eliteNext);
            string eliteText = string.Format("ELP: {0:N0} / {1:N0}", elitePoints, eliteNext);

            long battlePoints = _ownShip.battlePoints;
            int bpLevel = 0;
            // BP_THRESH is zero-based, so level lv needs BP_THRESH[lv-1] and 15 entries are read.
            for (int lv = 15; lv >= 1; lv--)
            {
                if (battlePoints >= BP_THRESH[lv - 1])
                {
                    bpLevel = lv;
                    break;
                }
            }
            long bpPrev = bpLevel <= 0 ? 0L : BP_THRESH[bpLevel - 1];
            long bpNext = bpLevel >= 15 ? BP_THRESH[14] : BP_THRESH[bpLevel];
            // BP progress is measured within the current band. If BP_THRESH[0] were 100 and
            // BP_THRESH[1] were 300, 200 points would be level 1 with fraction (200-100)/(300-100)
            // = 0.5. Level 15 shows a full bar and "(Max)".
            float bpFrac = bpLevel >= 15 ? 1f : (float)((double)(battlePoints - bpPrev) / Math.Max(1L, bpNext - bpPrev));
            string bpText = bpLevel >= 15
                ? string.Format("BP: {0:N0} (Max)", battlePoints)
                : string.Format("BP: {0:N0} / {1:N0}", battlePoints, bpNext);

            double exp = _ownShip.exp;
            // Level is clamped to 1..10. The bar shows total exp over the next threshold and is
            // full at level 10, while the text still shows exp against the next threshold.
            int level = Mathf.Clamp(_ownShip.level, 1, 10);
            long expNext = Math.Max(1L, EXP_THRESH[Math.Min(10, level + 1)]);
            float expFrac = level >= 10 ? 1f : (float)(exp / expNext);
            string expText = string.Format("EXP: {0:N0} / {1:N0}", (long)exp, expNext);

            _hud.SetStatBars(eliteFrac, eliteText, bpFrac, bpText, expFrac, expText);

            // The flag makes the stat-bar log fire once per client instance.
            if (!_statBarsLogged)
            {
                _statBarsLogged = true;
                Debug.Log(string.Format("STAT_BARS_RENDERED ELP={0:0.00} BP={1:0.00} EXP={2:0.00} (hesap state'inden, web eşikleri)", eliteFrac, bpFrac, expFrac));
            }
        }
    }
}
