/*
 * Feeds the sea HUD from the networked room state once the client has it. UpdateHud is the main
 * refresh: it pushes own-ship stats, wallet, reload, zoom, ammo and the speed-buff state, then
 * rebuilds the minimap and re-resolves the current target. UpdateMarkers and UpdateCombatBars
 * place the selection ellipses and build the combat bars from the same target fields and per-kind
 * state dictionaries. TrackEntity watches each entity's hp and death flag between calls to spawn
 * hit or sink effects and to hide or reveal an entity together with its labels and icons. A grid
 * of numbered columns and lettered rows turns world positions into readable coordinates and back
 * again for navigation.
 */
using System;
using System.Collections.Generic;
using Colyseus;
using Colyseus.Schema;
using UnityEngine;

namespace LordeZa.Net
{
    public partial class SeaColyseusClient : MonoBehaviour
    {
        /// <summary>
        /// Builds the row labels once and caches them in _vLabels, giving 62 entries: index 0 is
        /// "A0", 1 to 26 are "AA" to "AZ", 27 to 52 are "BA" to "BZ", and 53 to 61 are "CA" to
        /// "CI". Any row index used with this array has to stay below 62.
        /// </summary>
        internal static string[] VLabels()
        {
            if (_vLabels != null) return _vLabels;
            List<string> labels = new List<string> { "A0" };
            for (int i = 0; i < 26; i++) labels.Add("A" + (char)(65 + i));
            for (int i = 0; i < 26; i++) labels.Add("B" + (char)(65 + i));
            for (int i = 0; i < 9; i++) labels.Add("C" + (char)(65 + i));
            _vLabels = labels.ToArray();
            return _vLabels;
        }
        /// <summary>
        /// Maps a world position to a grid cell by scaling each axis to COORD_STEPS cells,
        /// flooring, and clamping to the last cell so the far edge stays in range. Column 5 in row
        /// 1 is formatted as "05 / AA".
        /// </summary>
        static string CoordLabel(float wx, float wy)
        {
            int cx = Mathf.Clamp(Mathf.FloorToInt(wx / WORLD_W * COORD_STEPS), 0, COORD_STEPS - 1);
            int cy = Mathf.Clamp(Mathf.FloorToInt(wy / WORLD_H * COORD_STEPS), 0, COORD_STEPS - 1);
            return string.Format("{0:00} / {1}", cx, VLabels()[cy]);
        }
        /// <summary>
        /// Does the reverse of CoordLabel and sails to the centre of the named cell. Nothing
        /// happens without a room, an own ship, or while dead.
        /// </summary>
        void NavigateToCoord(int h, string vLabel)
        {
            if (_room == null || _ownShip == null || _isDead) return;
            // Trimming and upper-casing lets input such as " aa" match the "AA" label, and a null
            // label becomes empty, which matches no label.
            string vKey = (vLabel ?? "").Trim().ToUpperInvariant();
            int vIndex = System.Array.IndexOf(VLabels(), vKey);
            if (vIndex < 0)
            {
                if (_hud != null) _hud.ShowToast("Geçerli koordinat gir: örn. 50 / AA", 3.5f, false);
                Debug.Log(string.Format("NAV_COORD_INVALID h={0} v='{1}'", h, vLabel));
                return;
            }
            // The column is clamped, but the row is not, because an unknown row label has already
            // been rejected above.
            h = Mathf.Clamp(h, 0, COORD_STEPS - 1);
            // Adding 0.5 aims at the middle of the cell, so column 0 targets 0.5 / COORD_STEPS of
            // WORLD_W rather than the map edge.
            float tx = (h + 0.5f) / COORD_STEPS * WORLD_W, ty = (vIndex + 0.5f) / COORD_STEPS * WORLD_H;
            HandleWorldMove(tx, ty);
            if (_hud != null) _hud.CloseMinimapPanels();
            Debug.Log(string.Format("NAV_COORD_MOVE {0:00}/{1} -> world=({2:0},{3:0})", h, vKey, tx, ty));
        }

        /// <summary>
        /// Any type id at or above HARPOON_TYPEID_BASE counts as a harpoon. Only AMMO_HOLLOW gets
        /// the plain cannonball name, and any other cannon id has its number appended.
        /// </summary>
        static string AmmoName(int id)
        {
            if (id >= HARPOON_TYPEID_BASE) return "Zıpkın";
            if (id == AMMO_HOLLOW) return "Gülle";
            return string.Format("Gülle ({0})", id);
        }

        /// <summary>
        /// Shows the count for the selected cannon type, or 0 when that type is not in the catalog.
        /// </summary>
        void RefreshAmmoCount()
        {
            int cannonCount = _ammoCatalog.TryGetValue(_selectedCannonTypeId, out AmmoEntry selected) ? selected.quantity : 0;
            int harpoonCount = 0;
            string harpoonIcon = "";
            // Takes the first harpoon entry in dictionary order whose damage equals
            // _selectedHarpoonDamage. When that damage is 0, any harpoon entry matches, and its
            // icon is not used.
            foreach (var kv in _ammoCatalog)
            {
                if (kv.Key < HARPOON_TYPEID_BASE) continue;
                if (kv.Value.damage != _selectedHarpoonDamage && _selectedHarpoonDamage != 0) continue;
                harpoonCount = kv.Value.quantity;
                if (_selectedHarpoonDamage > 0) harpoonIcon = kv.Value.icon;
                break;
            }
            _hud?.SetAmmoCount(cannonCount, harpoonCount);
            if (_hud != null)
            {
                // Icons are only set when non-empty, so a missing icon leaves whatever icon the
                // slot already shows.
                if (_ammoCatalog.TryGetValue(_selectedCannonTypeId, out AmmoEntry cannon) && !string.IsNullOrEmpty(cannon.icon))
                    _hud.SetActionSlotIcon("cannonball", cannon.icon);
                if (!string.IsNullOrEmpty(harpoonIcon))
                    _hud.SetActionSlotIcon("harpoon", harpoonIcon);
            }
        }

        /// <summary>
        /// Needs both _hud and _ownShip, so this runs only after the own ship's state has arrived.
        /// </summary>
        void UpdateHud()
        {
            if (_hud == null || _ownShip == null) return;
            // The displayed maximum includes the hull bonus, so 100 base hp plus a 20 bonus shows
            // as a bar out of 120.
            int maxHp = _ownShip.maxHp + _ownShip.hullBonusHp;
            _hud.SetPlayerHp(_ownShip.hp, maxHp);
            UpdateStatBars();
            // The _hudHpLogged flag makes this log fire once. TrackEntity also reads the flag to
            // decide whether to log combat sync.
            if (!_hudHpLogged && maxHp > 0) { _hudHpLogged = true; Debug.Log(string.Format("HUD_PLAYER_HP_RENDERED {0}/{1} +bars(ELP/BP/EXP)", _ownShip.hp, maxHp)); }
            _hud.SetWallet(_ownShip.gold, _ownShip.pearls);
            _hud.SetMapInfo(MapLabel());
            // Fog is revealed by level, with a floor of 1 so a level-0 ship is treated as level 1.
            _hud.UpdateWorldMapFog(Mathf.Max(1, (int)_ownShip.level));
            if (_hud.IsWorldPanelOpen)
            {
                _hud.RefreshWorldMapTags();
                _hud.PositionWorldMarkerPublic(MapLabel());
            }
            if (!_hudInfoLogged) { _hudInfoLogged = true; Debug.Log("HUD_TOPBAR_RENDERED gold/map(" + MapLabel() + ")/pearl ORTA; isim/level kaldırıldı"); }
            // A negative _lastFireT means the ship has never fired, so reload shows full.
            // Otherwise the elapsed time is divided by the reload length: with _reloadMs 2000 and
            // 1 s since the last shot, the value is 0.5.
            _hud.SetReload(_lastFireT < 0 ? 1f : Mathf.Clamp01((_now - _lastFireT) / (_reloadMs / 1000f)));
            // The repair sound is stopped only on the change from repairing to not repairing, not
            // on every frame that the ship is idle.
            if (_ownShip != null && _repairing != _ownShip.isRepairing){_repairing = _ownShip.isRepairing;
                if (!_repairing)SeaAudioManager.Instance?.StopRepair();}
            _hud.SetRepairing(_repairing);
            // Maps the target zoom linearly so that ZOOM_FAR gives 0 and ZOOM_NEAR gives 1.
            _hud.SetZoom01((ZOOM_FAR - _targetZoom) / (ZOOM_FAR - ZOOM_NEAR));
            if (_hud != null) _hud.SetCrystals(_ownShip.crystals);
            RefreshAmmoCount();

            if (_ownView != null)
            {
                var ownRenderer = _ownView.GetComponent<SpriteRenderer>();
                if (ownRenderer != null)
                {
                    // A slow factor strictly between 0 and 0.99 tints the own sprite blue.
                    // Comparing colours first avoids reassigning the same colour every frame.
                    var ownColor = _ownShip.slowFactor < 0.99f && _ownShip.slowFactor > 0f
                        ? new Color(0.5f, 0.6f, 1f)
                        : Color.white;
                    if (ownRenderer.color != ownColor) ownRenderer.color = ownColor;
                    // Current Unix time in milliseconds, the same scale as speedtonesBuffEndsAt
                    // from the server.
                    double nowMs = (System.DateTime.UtcNow
                        - new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc)).TotalMilliseconds;
                    long buffEndsAt = _ownShip.speedtonesBuffEndsAt;
                    if (buffEndsAt > (long)nowMs)
                    {
                        // The HUD buff timer is resynced only when the server end time changes,
                        // not on every refresh.
                        if (buffEndsAt != _lastHudSpeedtonesEndsAt)
                        {
                            _lastHudSpeedtonesEndsAt = buffEndsAt;
                            _hud?.SyncSpeedtonesBuff(buffEndsAt);
                        }
                        if (!string.IsNullOrEmpty(_ownSessionId))
                        {
                            // Converts the server end time into the local _now timebase: for
                            // example, 3000 ms remaining becomes _now + 3. The stored end only
                            // moves forward when it grows by more than 0.05 s, so small server
                            // jitter does not keep resetting the effect.
                            float serverEndLocal = _now + (buffEndsAt - (long)nowMs) / 1000f;
                            if (!_speedtonesFxEnd.TryGetValue(_ownSessionId, out float prevEnd)
                                || serverEndLocal > prevEnd + 0.05f)
                            {
                                _speedtonesFxEnd[_ownSessionId] = serverEndLocal;
                            }
                        }
                    }
                    else if (_lastHudSpeedtonesEndsAt > 0 && (long)nowMs >= _lastHudSpeedtonesEndsAt)
                    {
                        _lastHudSpeedtonesEndsAt = 0;
                        _hud?.SyncSpeedtonesBuff(0);
                        if (!string.IsNullOrEmpty(_ownSessionId))
                        {
                            _speedtonesFxEnd.Remove(_ownSessionId);
                            _speedtonesLastPos.Remove(_ownSessionId);
                            _speedtonesLastTrailAt.Remove(_ownSessionId);
                            _speedtonesStationarySec.Remove(_ownSessionId);
                            _speedtonesLastIdleSparkleAt.Remove(_ownSessionId);
                        }

                        StopSpeedtonesLoopFollowFx();
                    }
                }

            }

            // MINIMAP: web UpdateMinimap — harita ici dot'lar (filter all/glitters).
            UpdateMinimap();
            if (_hud != null && _cam != null)
            {
                _hud.UpdateCoordRulers(_cam, _hud.SeaTopFraction());
            }

            // When the current target is gone or dead, the nearest living NPC becomes the target
            // automatically. Only when no living NPC exists is the target cleared and
            // monster-target mode switched off.
            bool aliveTarget = IsTargetAlive(_currentTargetId, _targetKind);
            if (!aliveTarget)
            {
                if (NearestAliveNpc(out string n, out _, out _, out _))
                {
                    _currentTargetId = n; _targetKind = "npc"; aliveTarget = true;
                }
                else
                {
                    _hud?.ClearTarget();
                    _currentTargetId = null; _targetKind = null;
                    _hud?.SetMonsterTargetMode(false);
                }
            }
            if (aliveTarget)
            {
                // Ship targets show their guild tag in brackets before the name. If the state for
                // the target's kind is missing, no branch matches and the HUD target is left as it
                // was.
                if (_targetKind == "ship" && _shipStates.TryGetValue(_currentTargetId, out var sh))
                    _hud.SetTarget(string.IsNullOrEmpty(sh.guildTag) ? sh.name : "[" + sh.guildTag + "] " + sh.name, sh.hp, sh.maxHp);
                else if (_targetKind == "npc" && _npcStates.TryGetValue(_currentTargetId, out var n))
                    _hud.SetTarget(NameForNpc(n), n.hp, n.maxHp);
                else if (_targetKind == "monster" && _monsterStates.TryGetValue(_currentTargetId, out var mn))
                    _hud.SetTarget(string.IsNullOrEmpty(mn.name) ? SeaI18n.T("npc_sea_monster") : mn.name, mn.hp, mn.maxHp);
                if (!_targetLogged) { _targetLogged = true; Debug.Log("TARGET_INFO_RENDERED target=" + _currentTargetId + " kind=" + _targetKind); }
            }
        }

        /// <summary>
        /// Keeps the own-ship ellipse and the target ellipse in step with their views. Each marker
        /// is shown only while its view is active, and SetActive is called only when the state
        /// actually changes.
        /// </summary>
        void UpdateMarkers()
        {
            if (_ownMarker != null && _ownView != null && _ownView.gameObject.activeInHierarchy)
            {
                if (!_ownMarker.gameObject.activeSelf) _ownMarker.gameObject.SetActive(true);
                FitMarkerToShip(_ownMarker, _ownView);
            }
            else if (_ownMarker != null && _ownMarker.gameObject.activeSelf)
            {
                _ownMarker.gameObject.SetActive(false);
            }
            if (_targetMarker == null) return;
            SeaEntityView targetView = TargetView();
            if (targetView == null)
            {
                if (_targetMarker.gameObject.activeSelf) _targetMarker.gameObject.SetActive(false);
                return;
            }
            if (!_targetMarker.gameObject.activeSelf) _targetMarker.gameObject.SetActive(true);
            FitMarkerToShip(_targetMarker, targetView);
            if (!_markerLogged) { _markerLogged = true; Debug.Log("SELECTION_MARKER_RENDERED (orange1 kesikli elips seçili hedefte; own=green1; gemiye ölçekli+ortalı)"); }
        }

        /// <summary>
        /// Places the marker at the entity's position at z -1.99 and sorts it relative to the
        /// ship's renderer with an offset of -10.
        /// </summary>
        void FitMarkerToShip(SpriteRenderer marker, SeaEntityView view)
        {
            if (marker == null || view == null) return;
            Vector3 pos = view.transform.position;
            pos.z = -1.99f;
            marker.transform.position = pos;
            var shipRenderer = view.GetComponent<SpriteRenderer>();
            if (shipRenderer != null) SeaRenderSort.MatchEntityOverlay(marker, shipRenderer, -10);
            if (marker.sprite != null)
            {
                // Scales the marker to a fixed width of about 1.98 world units. A 128 px sprite at
                // 100 pixels per unit is 1.28 units wide, giving a scale of about 1.55. The 0.01
                // floor avoids dividing by zero for an empty sprite.
                float targetWidth = 1.9799999f;
                float spriteWidth = marker.sprite.rect.width / marker.sprite.pixelsPerUnit;
                float scale = targetWidth / Mathf.Max(0.01f, spriteWidth);
                marker.transform.localScale = new Vector3(scale, scale, 1f);
            }
        }

        /// <summary>
        /// Returns the view for the current target. It returns null when there is no target id, the
        /// target is dead, the kind matches no view dictionary, or the view is inactive.
        /// </summary>
        SeaEntityView TargetView()
        {
            if (string.IsNullOrEmpty(_currentTargetId) || !IsTargetAlive(_currentTargetId, _targetKind)) return null;
            SeaEntityView view = null;
            if (_targetKind == "ship") _shipViews.TryGetValue(_currentTargetId, out view);
            else if (_targetKind == "npc") _npcViews.TryGetValue(_currentTargetId, out view);
            else if (_targetKind == "monster") _monsterViews.TryGetValue(_currentTargetId, out view);
            if (view == null || !view.gameObject.activeInHierarchy) return null;
            return view;
        }

        /// <summary>
        /// Rebuilds the combat bar list on each call: at most one outgoing bar first, then one for
        /// each incoming attacker that has not expired.
        /// </summary>
        void UpdateCombatBars()
        {
            if (_hud == null) return;
            _combatBuf.Clear();
            string outgoingId = null;
            string outgoingKind = null;
            // A target fired on within COMBAT_RETENTION seconds takes priority. Otherwise the
            // _outId entry is used until _outExpiry.
            if (!string.IsNullOrEmpty(_currentTargetId) && _now - _lastFireT < COMBAT_RETENTION)
            {
                outgoingId = _currentTargetId;
                outgoingKind = _targetKind;
            }
            else if (!string.IsNullOrEmpty(_outId) && _now < _outExpiry)
            {
                outgoingId = _outId;
                outgoingKind = _outKind;
            }
            if (outgoingId != null)
            {
                // The outgoing bar is flagged as an attacker unless the target is a ship.
                var bar = BuildCombatBar(outgoingId, outgoingKind, outgoingKind != "ship");
                if (bar.HasValue) _combatBuf.Add(bar.Value);
            }
            // Expired ids are collected and removed after the loop, because removing entries from
            // _incoming while enumerating it would throw.
            List<string> expired = null;
            foreach (var kv in _incoming)
            {
                if (_now >= kv.Value.expiry)
                {
                    if (expired == null) expired = new List<string>();
                    expired.Add(kv.Key);
                }
                else
                {
                    var bar = BuildCombatBar(kv.Key, kv.Value.kind, true);
                    if (bar.HasValue) _combatBuf.Add(bar.Value);
                }
            }
            if (expired != null)
            {
                foreach (string id in expired) _incoming.Remove(id);
            }
            _hud.SetCombatBars(_combatBuf);
            if (_combatBuf.Count > 0 && !_attackerBarLogged)
            {
                _attackerBarLogged = true;
                Debug.Log(string.Format("ATTACKER_BAR_RENDERED count={0} (server-fed)", _combatBuf.Count));
            }
        }

        /// <summary>
        /// Returns null when the kind is unknown or its state entry is missing, and callers then
        /// skip that bar.
        /// </summary>
        SeaHud.CombatBar? BuildCombatBar(string id, string kind, bool isAttacker)
        {
            string title;
            int hp, maxHp;
            if (kind == "ship" && _shipStates.TryGetValue(id, out var ship))
            {
                title = LabelFor(ship);
                hp = ship.hp;
                maxHp = ship.maxHp;
            }
            else if (kind == "npc" && _npcStates.TryGetValue(id, out var npc))
            {
                title = NameForNpc(npc);
                hp = npc.hp;
                maxHp = npc.maxHp;
            }
            else if (kind == "monster" && _monsterStates.TryGetValue(id, out var monster))
            {
                title = string.IsNullOrEmpty(monster.name) ? SeaI18n.T("npc_sea_monster") : monster.name;
                hp = monster.hp;
                maxHp = monster.maxHp;
            }
            else
            {
                return null;
            }

            Sprite portrait = null;
            // Builds the composite key ("s:", "n:" or "m:" plus the id) that the shared per-entity
            // dictionaries use.
            string key = kind == "ship" ? "s:" + id : kind == "npc" ? "n:" + id : "m:" + id;
            bool isMonster = _entityMonster.TryGetValue(key, out bool monsterFlag) && monsterFlag;
            // Tower portraits are cached per family. On a cache miss, an asynchronous load is
            // started that fills the cache later, and the tower's current sprite is used in the
            // meantime.
            if (kind == "npc" && _npcStates.TryGetValue(id, out var towerNpc) && IsTowerNpcType(towerNpc))
            {
                string family = ResolveTowerPortraitFamily(towerNpc);
                if (!_towerCombatPortraits.TryGetValue(family, out portrait) || portrait == null)
                {
                    _assets?.GetTowerSprite(towerNpc.name, TowerLevelFromFamily(family), 1f, sp =>
                    {
                        if (sp != null) _towerCombatPortraits[family] = sp;
                    });
                    var towerRenderer = GetEntitySpriteRenderer(ViewFor(kind, id));
                    if (towerRenderer != null && towerRenderer.sprite != null) portrait = towerRenderer.sprite;
                }
            }
            else
            {
                // Ships and NPCs that are not monsters and have at least four frames get a frame
                // from column 1, chosen by hp ratio. All other entities fall back to the sprite
                // their view is showing.
                if (!isMonster && kind != "monster" && _entityFrames.TryGetValue(key, out var frames) && frames != null && frames.Length >= 4)
                {
                    portrait = ShipFrameByCol(frames, 1, maxHp > 0 ? (float)hp / maxHp : 1f);
                }
                else
                {
                    var entityRenderer = GetEntitySpriteRenderer(ViewFor(kind, id));
                    if (entityRenderer != null) portrait = entityRenderer.sprite;
                }
            }
            // The ratio is 0 when maxHp is 0. A ship with 30 of 120 hp gets 0.25 and the text
            // "30/120".
            return new SeaHud.CombatBar
            {
                title = title,
                hpRatio = maxHp > 0 ? (float)hp / maxHp : 0f,
                hpText = string.Format("{0}/{1}", hp, maxHp),
                isAttacker = isAttacker,
                portrait = portrait
            };
        }

        /// <summary>
        /// Compares hp and the dead flag with the previous call for the same key. An entity seen
        /// for the first time has no earlier hp, so it spawns no hit effect, and if it is already
        /// dead it is hidden straight away.
        /// </summary>
        void TrackEntity(string key, int hp, bool isDead, SeaEntityView view)
        {
            if (view == null) return;
            Vector3 pos = view.transform.position;
            if (_lastHp.TryGetValue(key, out int prevHp) && hp < prevHp)
            {
                if (!_hpLogged) { _hpLogged = true; Debug.Log(string.Format("HP_CHANGE_DETECTED key={0} {1}->{2}", key, prevHp, hp)); }
                if (!_hudCombatSync && _hudHpLogged) { _hudCombatSync = true; Debug.Log("HUD_COMBAT_SYNC_OK hp-delta HUD/mini-bar'a yansidi"); }
                // A hit effect appears only when hp dropped, the entity is still alive, and its
                // position is within visibility.
                if (hp > 0 && IsScenePosInVisibility(pos, -1)) SpawnHit(pos);
            }
            _lastHp[key] = hp;
            bool wasDead = _lastDead.TryGetValue(key, out bool prevDead) && prevDead;
            if (isDead && !wasDead)
            {
                ClearTargetIfEntityDied(key);
                // The sink effect always spawns when there is no own ship; otherwise it spawns
                // only within SINK_FX_RANGE of it.
                if (_ownShip == null || CheckEntityInRange(key, SINK_FX_RANGE)) SpawnSinkFx(pos);
                SetEntityVisible(key, view, false);
                Debug.Log("SHIP_SUNK_HIDDEN key=" + key + " (batan gemi gizlendi, web container.visible=false)");
            }
            if (!isDead && wasDead)
            {
                // On revival the sprite tint is reset to white, since the slow tint or other
                // colouring may still be applied.
                var sr = view.GetComponent<SpriteRenderer>();
                if (sr) sr.color = Color.white;
                SetEntityVisible(key, view, true);
            }
            _lastDead[key] = isDead;
        }

        /// <summary>
        /// Switches an entity together with its companion objects: its bar, its label, the "sid:"
        /// label for ship keys, tower name and guild labels, its rank and badge icons, and the own
        /// repair icon. Destroyed Unity objects test false, so stale dictionary entries are
        /// skipped.
        /// </summary>
        void SetEntityVisible(string key, SeaEntityView view, bool visible)
        {
            if (view) view.gameObject.SetActive(visible);
            if (_bars.TryGetValue(key, out var bar) && bar) bar.gameObject.SetActive(visible);
            if (_labels.TryGetValue(key, out var label) && label) label.gameObject.SetActive(visible);
            if (key.StartsWith("s:", StringComparison.Ordinal))
            {
                string sid = key.Substring(2);
                if (_labels.TryGetValue("sid:" + sid, out var sidLabel) && sidLabel) sidLabel.gameObject.SetActive(visible);
            }
            if (_towerLabelRows.ContainsKey(key))
            {
                if (_labels.TryGetValue("tn:" + key, out var towerName) && towerName) towerName.gameObject.SetActive(visible);
                if (_labels.TryGetValue("tg:" + key, out var towerGuild) && towerGuild) towerGuild.gameObject.SetActive(visible);
            }
            if (_rankIcons.TryGetValue(key, out var rank) && rank) rank.gameObject.SetActive(visible);
            if (_badgeIcons.TryGetValue(key, out var badge) && badge) badge.gameObject.SetActive(visible);
            if (_ownRepairIcon != null && key.StartsWith("s:", StringComparison.Ordinal) && key.Substring(2) == _ownSessionId)
                _ownRepairIcon.enabled = visible && _ownRepairIcon.sprite != null && _repairing;
            if (_shipFireFx.TryGetValue(key, out var fx) && fx.sr != null)
            {
                // The fire effect is switched off whether the entity is being shown or hidden.
                fx.showing = false;
                fx.sr.enabled = false;
            }
        }

        // ---- MINIMAP (web ui.js UpdateMinimap port) ----
        void EnsureMinimapSea()
        {
            // Loads the minimap background only when the map id changes. If reading the room state
            // throws, the method returns without recording an id, so the next call tries again.
            if (_hud == null || _assets == null) return;
            int mapId = 0;
            try { if (_room != null && _room.State != null) mapId = _room.State.mapId; }
            catch { return; }
            if (mapId == _miniSeaMapId) return;
            // The id is recorded before the asynchronous load finishes, so a failed load falls
            // back once to the generic sea image and is not retried for this map.
            _miniSeaMapId = mapId;
            _assets.GetSprite("maps/minimaps/" + mapId + ".png", sp =>
            {
                if (sp != null)
                {
                    _hud.SetMinimapSea(sp);
                    _hud.SetIslandLandMarkersVisible(true);
                    Debug.Log("MINIMAP_SEA_RENDERED maps/minimaps/" + mapId + ".png (çerçeve içi, clip'li)");
                }
                else
                {
                    _assets.GetSprite("maps/map_pve_sea.png", fb =>
                    {
                        if (fb != null) { _hud.SetMinimapSea(fb); _hud.SetIslandLandMarkersVisible(true); Debug.Log("MINIMAP_SEA_RENDERED fallback maps/map_pve_sea.png"); }
                    });
                }
            });
        }

        /// <summary>
        /// Finds the party that contains the own session and copies its member ids and leader,
        /// using an empty string when there is no leader. A targeted ship counts as selected only
        /// if it belongs to the party. Any exception while reading the state gives false.
        /// </summary>
        bool TryGetPartyMinimapCtx(out PartyMinimapCtx ctx)
        {
            ctx = default;
            try
            {
                var ps = _room?.State?.parties;
                if (ps == null || string.IsNullOrEmpty(_ownSessionId)) return false;
                foreach (string pid in ps.Keys)
                {
                    var p = ps[pid];
                    if (p?.members == null) continue;
                    foreach (var k in p.members.Keys)
                    {
                        // The member keys are cast to string, both for comparison here and when
                        // copied into the set.
                        if ((string)k != _ownSessionId) continue;
                        var set = new HashSet<string>();
                        foreach (var id in p.members.Keys) set.Add((string)id);
                        ctx.memberIds = set;
                        ctx.leaderId = p.leaderId ?? "";
                        if (_targetKind == "ship" && !string.IsNullOrEmpty(_currentTargetId) && set.Contains(_currentTargetId))
                            ctx.selectedShipId = _currentTargetId;
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Skipped while a map switch is in progress. The minimap dot list is cleared and refilled
        /// from the state dictionaries, which are read while holding _lock.
        /// </summary>
        void UpdateMinimap()
        {
            if (_hud == null) return;
            if (_isSwitchingMap) return;
            EnsureMinimapSea();
            _miniBuf.Clear();
            bool glittersFilter = string.Equals(_miniFilter, "glitters");
            float refX, refY;
            GetVisibilityReference(out refX, out refY);
            PartyMinimapCtx miniParty;
            bool hasMiniParty = TryGetPartyMinimapCtx(out miniParty);
            float innerW; int cap; float innerH;
            _hud.GetMinimapInnerSize(out innerW, out innerH);
            cap = 0;
            lock (_lock)
            {
                if (glittersFilter)
                {
                    foreach (var kv in _glitterStates)
                    {
                        // The cap counts every glitter examined, including ones outside
                        // visibility, so at most 120 entries are looked at and fewer dots may be
                        // drawn.
                        if (cap++ >= 120) break;
                        var g = kv.Value;
                        if (!SeaVisibility.IsInLocalVisibility(g.x, g.y, refX, refY, 0)) continue;
                        _miniBuf.Add(new SeaHud.MiniDot
                        {
                            nx = g.x / WORLD_W, ny = g.y / WORLD_H,
                            color = MINI_GLITTER, size = MinimapDotPx(innerW, 10f)
                        });
                    }
                }
                else
                {
                    // Bosslari local cap'tan muaftir (web: shown.push at loop head, sonra cap).
                    foreach (var kv in _npcStates)
                    {
                        // Living bosses are drawn wherever they are on the map and are not limited
                        // by the visibility check. The boss type match ignores case.
                        var n = kv.Value;
                        if (n.isDead) continue;
                        if (!string.Equals(n.type, "boss", StringComparison.OrdinalIgnoreCase)) continue;
                        _miniBuf.Add(new SeaHud.MiniDot
                        {
                            nx = n.x / WORLD_W, ny = n.y / WORLD_H,
                            worldX = n.x, worldY = n.y,
                            color = MINI_BOSS, size = MinimapDotPx(innerW, 18f),
                            isBoss = true
                        });
                    }

                    // Regular NPCs are drawn only within visibility. Bosses, already drawn above,
                    // and monsters are left out.
                    foreach (var kv in _npcStates)
                    {
                        var n = kv.Value;
                        if (n.isDead) continue;
                        string nt = (n.type ?? "").ToLowerInvariant();
                        if (nt == "boss") continue;
                        if (nt == "monster") continue;
                        if (!SeaVisibility.IsInLocalVisibility(n.x, n.y, refX, refY, 0)) continue;
                        _miniBuf.Add(new SeaHud.MiniDot
                        {
                            nx = n.x / WORLD_W, ny = n.y / WORLD_H,
                            color = MINI_NPC, size = MinimapDotPx(innerW, 9f)
                        });
                    }

                    foreach (var kv in _shipStates)
                    {
                        var s = kv.Value;
                        if (s.isDead) continue;
                        bool own = kv.Key == _ownSessionId;
                        // The own ship is always drawn. Other ships must be within visibility, and
                        // dead ships are never drawn.
                        if (!own && !SeaVisibility.IsInLocalVisibility(s.x, s.y, refX, refY, 0)) continue;
                        bool inParty = hasMiniParty && miniParty.memberIds.Contains(kv.Key);
                        bool isLeader = inParty && miniParty.leaderId == kv.Key;
                        bool isSelected = inParty && miniParty.selectedShipId == kv.Key;
                        bool isFollowed = inParty
                                          && !string.IsNullOrEmpty(miniParty.followedShipId)
                                          && miniParty.followedShipId == kv.Key;
                        // When several ring roles apply, the leader ring wins, then the selected
                        // ring, then the followed ring, and 0 means no ring.
                        int ring = isLeader ? 1 : isSelected ? 2 : isFollowed ? 3 : 0;
                        // Positions are normalised by the world size, so a ship at half of WORLD_W
                        // gets nx 0.5.
                        _miniBuf.Add(new SeaHud.MiniDot
                        {
                            nx = s.x / WORLD_W, ny = s.y / WORLD_H,
                            color = own ? MINI_OWN : inParty ? MINI_PARTY : MINI_ENEMY,
                            size = MinimapDotPx(innerW, 11f),
                            ring = ring
                        });
                    }
                }
            }

            _hud.SetMinimap(_miniBuf);
            if (_ownShip != null)
                _hud.SetCoord(CoordLabel(_ownShip.x, _ownShip.y));
            if (!_minimapLogged && _miniBuf.Count > 0) { _minimapLogged = true; Debug.Log(string.Format("MINIMAP_DOTS_RENDERED count={0} filter={1} (web renk/boyut + viewport rect)", _miniBuf.Count, _miniFilter)); }
        }
    }
}
