/*
 * Turns keyboard and pointer input into ship actions and target choices, and keeps the client's
 * per-entity dictionaries and scene objects in step with the room's synced collections.
 * WireEntityCallbacks fills the shared state and view dictionaries (ships, NPCs, monsters,
 * glitters, projectiles, towers) under _lock as entities arrive and leave. CycleTarget and
 * EntityUnderScreenPoint then read those same dictionaries to pick targets. Overlay and HP/death
 * tracking use prefixed keys ("s:", "n:", "m:", "t:") so ids from different collections never
 * collide. Tower helpers size tower sprites and lay out name and guild-tag labels, coloured by
 * relations pulled from HUD messages.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Colyseus;
using Colyseus.Schema;
using LordeZa;

namespace LordeZa.Net
{
    /// <summary>
    /// Colyseus client MonoBehaviour for LordeZa.
    /// </summary>
    public partial class SeaColyseusClient : MonoBehaviour
    {
        /// <summary>
        /// Polls key presses once per call and forwards each bound action; nothing fires without a
        /// room and an own ship, while dead, or while a HUD modal holds input.
        /// </summary>
        private void HandleKeyboard()
        {
            if (_room == null || _ownShip == null || _isDead) return;
            if (_hud != null && _hud.IsModalBlockingInput()) return;

            // Bindings are reloaded on every call, so a change saved elsewhere takes effect on the
            // next poll without a restart.
            _keyBindings = SeaKeyBindings.Load();
            // Each binding is tested on its own, so several actions can fire in the same poll if
            // their keys went down together.
            if (SeaKeyBindings.WasPressed(_keyBindings, "attack"))
                OnFireButton();

            if (SeaKeyBindings.WasPressed(_keyBindings, "repair"))
            {
                ToggleRepair();
            }

            if (SeaKeyBindings.WasPressed(_keyBindings, "cancelAttack"))
            {
                CancelAttack();
            }

            if (SeaKeyBindings.WasPressed(_keyBindings, "capture"))
            {
                SendBoard();
            }

            if (SeaKeyBindings.WasPressed(_keyBindings, "selectTarget"))
            {
                CycleTarget();
            }

            if (SeaKeyBindings.WasPressed(_keyBindings, "openCannonMenu"))
            {
                _hud?.OpenActionSubmenuByKey("cannonball");
            }

            if (SeaKeyBindings.WasPressed(_keyBindings, "openHarpoonMenu"))
            {
                _hud?.OpenActionSubmenuByKey("harpoon");
            }

            if (SeaKeyBindings.WasPressed(_keyBindings, "mapChange"))
            {
                _hud?.TryTriggerMapChangeBanner();
            }

            if (SeaKeyBindings.WasPressed(_keyBindings, "routeCenter"))
            {
                RouteViewportCenter();
            }

            // The digit row is read directly rather than through bindings; keys 1 to 9 pass their
            // own number and key 0 passes 0.
            if (Input.GetKeyDown(KeyCode.Alpha1)) _hud?.TryShortcutHotkey(1);
            if (Input.GetKeyDown(KeyCode.Alpha2)) _hud?.TryShortcutHotkey(2);
            if (Input.GetKeyDown(KeyCode.Alpha3)) _hud?.TryShortcutHotkey(3);
            if (Input.GetKeyDown(KeyCode.Alpha4)) _hud?.TryShortcutHotkey(4);
            if (Input.GetKeyDown(KeyCode.Alpha5)) _hud?.TryShortcutHotkey(5);
            if (Input.GetKeyDown(KeyCode.Alpha6)) _hud?.TryShortcutHotkey(6);
            if (Input.GetKeyDown(KeyCode.Alpha7)) _hud?.TryShortcutHotkey(7);
            if (Input.GetKeyDown(KeyCode.Alpha8)) _hud?.TryShortcutHotkey(8);
            if (Input.GetKeyDown(KeyCode.Alpha9)) _hud?.TryShortcutHotkey(9);
            if (Input.GetKeyDown(KeyCode.Alpha0)) _hud?.TryShortcutHotkey(0);
        }

        /// <summary>
        /// Steps to the next live target in nearest-first order among NPCs, monsters and other
        /// players' ships, wrapping back to the nearest after the farthest.
        /// </summary>
        private void CycleTarget()
        {
            if (_ownShip == null || _ownShip.isDead) return;
            List<(string id, float dist, string kind)> all;
            int curIdx;

            // The snapshot is taken under _lock because the room callbacks add and remove entries
            // in these same dictionaries.
            lock (_lock)
            {
                all = new List<(string, float, string)>();

                foreach (var kvp in _npcStates)
                {
                    if (kvp.Value.isDead) continue;
                    float dx = kvp.Value.x - _ownShip.x;
                    float dy = kvp.Value.y - _ownShip.y;
                    // Squared distance is enough for ordering and avoids a square root per entity.
                    all.Add((kvp.Key, dx * dx + dy * dy, "npc"));
                }

                foreach (var kvp in _monsterStates)
                {
                    if (kvp.Value.isDead) continue;
                    float dx = kvp.Value.x - _ownShip.x;
                    float dy = kvp.Value.y - _ownShip.y;
                    all.Add((kvp.Key, dx * dx + dy * dy, "monster"));
                }

                foreach (var kvp in _shipStates)
                {
                    if (kvp.Value.isDead) continue;
                    // The player's own ship is excluded so it can never become its own target.
                    if (kvp.Key == _ownSessionId) continue;
                    float dx = kvp.Value.x - _ownShip.x;
                    float dy = kvp.Value.y - _ownShip.y;
                    all.Add((kvp.Key, dx * dx + dy * dy, "ship"));
                }
            }

            // With no live candidates nothing is selected and the current target is left
            // unchanged.
            if (all.Count == 0) return;

            all.Sort(delegate((string id, float dist, string kind) a, (string id, float dist, string kind) b) { return a.dist.CompareTo(b.dist); });

            // FindIndex returns -1 when the current target is absent or no longer alive, so next
            // becomes 0 and the nearest entity is picked; with 3 candidates and the current one at
            // index 2, (2 + 1) % 3 wraps to 0.
            curIdx = all.FindIndex(delegate((string id, float dist, string kind) c) { return c.id == _currentTargetId; });
            int next = (curIdx + 1) % all.Count;
            SelectTarget(all[next].id, all[next].kind);
            Debug.Log("TAB_CYCLE_TARGET id=" + all[next].id + " kind=" + all[next].kind);
        }

        /// <summary>
        /// Converts a screen position to the server's world coordinates by sampling the camera at
        /// depth 10, dividing by 0.02 and flipping the sign of y; a scene point of (1, -2) becomes
        /// world (50, 100).
        /// </summary>
        private Vector2 ScreenToWorld(Vector3 mouse)
        {
            Vector3 wp = _cam.ScreenToWorldPoint(new Vector3(mouse.x, mouse.y, 10f));
            return new Vector2(wp.x / 0.02f, -wp.y / 0.02f);
        }

        /// <summary>
        /// Returns the id of the live entity whose view lies closest to the mouse in screen pixels,
        /// or null when none is within 48 pixels; kind reports the collection it came from and is
        /// left as "npc" on a miss.
        /// </summary>
        private string EntityUnderScreenPoint(Vector3 mouse, out string kind)
        {
            kind = "npc";
            string hit = null;
            // bestD starts at the pick radius and only shrinks, so every later candidate must beat
            // both the radius and all earlier hits.
            float bestD = 48f;

            lock (_lock)
            {
                foreach (var kvp in _npcStates)
                {
                    // Entities whose view is missing or already destroyed are skipped, since there
                    // is nothing on screen to click.
                    if (!_npcViews.TryGetValue(kvp.Key, out SeaEntityView v) || !v) continue;
                    if (kvp.Value.isDead) continue;
                    Vector3 sp = _cam.WorldToScreenPoint(v.transform.position);
                    // A non-positive z means the point is behind the camera, where the screen x
                    // and y are not meaningful.
                    if (sp.z <= 0) continue;
                    float d = Vector2.Distance(mouse, sp);
                    // The comparison is strict, so on an exact tie the earlier candidate wins:
                    // NPCs are checked before monsters and monsters before ships.
                    if (d < bestD)
                    {
                        bestD = d;
                        hit = kvp.Key;
                        kind = "npc";
                    }
                }

                foreach (var kvp in _monsterStates)
                {
                    if (!_monsterViews.TryGetValue(kvp.Key, out SeaEntityView v) || !v) continue;
                    if (kvp.Value.isDead) continue;
                    Vector3 sp = _cam.WorldToScreenPoint(v.transform.position);
                    if (sp.z <= 0) continue;
                    float d = Vector2.Distance(mouse, sp);
                    if (d < bestD)
                    {
                        bestD = d;
                        hit = kvp.Key;
                        kind = "monster";
                    }
                }

                foreach (var kvp in _shipStates)
                {
                    // The own ship is skipped before any view lookup so the player can never pick
                    // themselves.
                    if (kvp.Key == _ownSessionId) continue;
                    if (!_shipViews.TryGetValue(kvp.Key, out SeaEntityView v) || !v) continue;
                    if (kvp.Value.isDead) continue;
                    Vector3 sp = _cam.WorldToScreenPoint(v.transform.position);
                    if (sp.z <= 0) continue;
                    float d = Vector2.Distance(mouse, sp);
                    if (d < bestD)
                    {
                        bestD = d;
                        hit = kvp.Key;
                        kind = "ship";
                    }
                }
            }
            return hit;
        }

        /// <summary>
        /// Registers add and remove handlers for every synced entity collection. Passing true to
        /// OnAdd also replays entities that are already in state. The actions that remove the
        /// handlers are kept, so a failed map switch can wire the old room again without doubling them.
        /// </summary>
        private void WireEntityCallbacks()
        {
            // cb is bound to the current _room, so this must run only after _room is assigned.
            StateCallbackStrategy<GameRoomState> cb = Callbacks.Get(_room);
            // The list holds the removers of the current room's handlers only.
            _entityCallbackRemovers.Clear();

            // Ship arrival creates a view whose base sprite is hidden until the frames requested
            // for the ship template are loaded; dead ships start inactive.
            _entityCallbackRemovers.Add(cb.OnAdd(s => s.ships, delegate(string sid, ShipState ship)
            {
                bool isOwn = sid == _ownSessionId;
                SeaEntityView sv = CreateView("ship_" + sid, null, ship.x, ship.y, 1f, SeaEntityKind.PlayerShip,
                    Color.white, isOwn);
                // Ships are recorded as non-monsters and their death and HP history is seeded so
                // later change detection starts from the arrival values.
                _entityMonster["s:" + sid] = false;
                string sKeyInit = "s:" + sid;
                _lastDead[sKeyInit] = ship.isDead;

                GameObject svGo = sv.gameObject;
                svGo.SetActive(!ship.isDead);
                SpriteRenderer svBase = svGo.GetComponent<SpriteRenderer>();
                if (svBase != null) svBase.enabled = false;
                RequestShipFrames(sid, ship.activeShipTemplateId);

                lock (_lock)
                {
                    _shipStates[sid] = ship;
                    _shipViews[sid] = sv;
                    _lastHp[sKeyInit] = ship.hp;
                }

                // Only the first own-ship arrival binds _ownShip and _ownView; a later add for the
                // same session does not rebind them.
                if (isOwn && _ownShip == null)
                {
                    _ownShip = ship;
                    _ownView = sv;
                    _playerRendered = true;
                    // Snapping the view and resetting the camera keeps the camera from gliding in
                    // from the origin to the spawn point.
                    sv.SnapToDisplay(ship.x, ship.y);
                    if (_cameraCtrl != null) _cameraCtrl.ResetSnap();
                    Debug.Log(string.Format("PLAYER_SHIP_RENDERED sessionId={0} name='{1}' pos=({2:0},{3:0}) hp={4}/{5}",
                        sid, ship.name, ship.x, ship.y, ship.hp, ship.maxHp));
                    if (_realShip && !_realShipLogged)
                    {
                        _realShipLogged = true;
                        Debug.Log("REAL_SHIP_ASSET_RENDERED");
                    }
                }
            }, true));

            // Ship removal destroys the view when it is still alive, drops both dictionary
            // entries, and clears overlays under the "s:" key used at arrival.
            _entityCallbackRemovers.Add(cb.OnRemove(s => s.ships, delegate(string sid, ShipState ship)
            {
                lock (_lock)
                {
                    if (_shipViews.TryGetValue(sid, out SeaEntityView v) && v)
                        UnityEngine.Object.Destroy(v.gameObject);
                    _shipViews.Remove(sid);
                    _shipStates.Remove(sid);
                }
                RemoveEntityOverlays("s:" + sid);
            }));

            _entityCallbackRemovers.Add(cb.OnAdd(s => s.npcs, delegate(string id, NpcState npc)
            {
                // Tower-type NPCs take a separate path that uses the tower view and sprite loader
                // and returns early, so they get no _entityMonster entry and no skin frame
                // request.
                bool towerNpc = IsTowerNpcType(npc);
                string nk = "n:" + id;
                SeaEntityView nv;
                if (towerNpc)
                {
                    nv = CreateTowerView("tower_npc_" + id, npc.x, npc.y, out SpriteRenderer towerSr);
                    LoadTowerNpcVisual(npc, towerSr);
                    lock (_lock)
                    {
                        _npcStates[id] = npc;
                        _npcViews[id] = nv;
                        // _npcCount is recomputed from the view dictionary inside the lock, so it
                        // always equals the number of tracked NPC views.
                        _npcCount = _npcViews.Count;
                        _lastHp[nk] = npc.hp;
                        _lastDead[nk] = npc.isDead;
                    }
                    if (!_towerLogged)
                    {
                        _towerLogged = true;
                        Debug.Log("TOWER_NPC_RENDERED (guild island kule, web updateNpc isTowerNpc parity)");
                    }
                    return;
                }

                nv = CreateView("npc_" + id, null, npc.x, npc.y, 1f, SeaEntityKind.NpcShip, Color.white, false, isNpc: true);
                _entityMonster[nk] = false;
                // The base sprite stays hidden until the frames requested for shipSkinId arrive.
                SpriteRenderer nvSr = nv.GetComponent<SpriteRenderer>();
                if (nvSr != null) nvSr.enabled = false;

                RequestNpcFrames(id, npc.shipSkinId);

                lock (_lock)
                {
                    _npcStates[id] = npc;
                    _npcViews[id] = nv;
                    _npcCount = _npcViews.Count;
                    _lastHp[nk] = npc.hp;
                    _lastDead[nk] = npc.isDead;
                }
                if (_realShip && !_realNpcLogged)
                {
                    _realNpcLogged = true;
                    Debug.Log("REAL_NPC_ASSET_RENDERED (shipSkinId registry)");
                }
            }, true));

            _entityCallbackRemovers.Add(cb.OnRemove(s => s.npcs, delegate(string id, NpcState npc)
            {
                lock (_lock)
                {
                    if (_npcViews.TryGetValue(id, out SeaEntityView v) && v)
                        UnityEngine.Object.Destroy(v.gameObject);
                    _npcViews.Remove(id);
                    _npcStates.Remove(id);
                    _npcCount = _npcViews.Count;
                }
                RemoveEntityOverlays("n:" + id);
            }));

            _entityCallbackRemovers.Add(cb.OnAdd(s => s.monsters, delegate(string id, MonsterState m)
            {
                // The variant comes from the id's hash, so a given monster id maps to the same
                // sprite variant for as long as the process runs.
                int variant = Mathf.Abs(id.GetHashCode()) % _monsterVariants.Length;
                SeaEntityView mv = CreateView("monster_" + id, _monsterVariants[variant], m.x, m.y,
                    MONSTER_SCALE, SeaEntityKind.Monster, Color.white, isNpc: true);
                lock (_lock)
                {
                    _monsterStates[id] = m;
                    _monsterViews[id] = mv;
                    _lastHp["m:" + id] = m.hp;
                    _lastDead["m:" + id] = m.isDead;
                }
                if (!_monsterLogged)
                {
                    _monsterLogged = true;
                    Debug.Log(string.Format("MONSTER_RENDERED id={0} name='{1}' variant={2} hp={3}/{4}",
                        id, m.name, variant, m.hp, m.maxHp));
                }
            }, true));

            _entityCallbackRemovers.Add(cb.OnRemove(s => s.monsters, delegate(string id, MonsterState m)
            {
                lock (_lock)
                {
                    if (_monsterViews.TryGetValue(id, out SeaEntityView v) && v)
                        UnityEngine.Object.Destroy(v.gameObject);
                    _monsterViews.Remove(id);
                    _monsterStates.Remove(id);
                    // Monsters also drop their last known position so a reused id starts without
                    // stale movement history.
                    _monsterLastPos.Remove(id);
                }
                RemoveEntityOverlays("m:" + id);
            }));

            _entityCallbackRemovers.Add(cb.OnAdd(s => s.glitters, delegate(string id, GlitterState g)
            {
                SpawnGlitterView(id, g);
            }, true));

            // Glitter removal also forgets pickup attempt times and clears the pending pickup when
            // it pointed at this glitter, so a stale pickup is not retried.
            _entityCallbackRemovers.Add(cb.OnRemove(s => s.glitters, delegate(string id, GlitterState g)
            {
                lock (_lock)
                {
                    if (_glitterViews.TryGetValue(id, out GameObject ghv) && ghv)
                        UnityEngine.Object.Destroy(ghv);
                    _glitterViews.Remove(id);
                    _glitterStates.Remove(id);
                    _glitterVariant.Remove(id);
                }
                _pickupAttemptAt.Remove(id);
                if (_pendingGlitterPickupId == id)
                    _pendingGlitterPickupId = null;
            }));

            // Projectiles reuse pooled objects; they stay tracked even when outside visibility and
            // are only hidden with SetActive.
            _entityCallbackRemovers.Add(cb.OnAdd(s => s.projectiles, delegate(string id, ProjectileState proj)
            {
                GameObject po = _projPool.Get();
                SpriteRenderer psr = po.GetComponent<SpriteRenderer>();
                SetupProjectileVisual(id, proj, psr, po);
                psr.color = Color.white;

                Vector3 spawnPos = SeaCoordinates.WorldToScene(proj.x, proj.y);
                po.transform.position = spawnPos;
                SeaRenderSort.ApplyFx(psr, proj.y, 8);
                bool inVis = ShouldRenderProjectile(proj);
                po.SetActive(inVis);

                lock (_lock)
                {
                    _projStates[id] = proj;
                    _projViews[id] = po;
                    // Spawn time and spawn position are recorded so motion can be measured from
                    // the moment the projectile appeared.
                    _projSpawnT[id] = _now;
                    _projSpawnPos[id] = spawnPos;
                }
                _projCount++;
                if (!_projLogged)
                {
                    _projLogged = true;
                    Debug.Log(string.Format("PROJECTILE_RENDERED id={0} kind={1} ammo={2} profile={3}",
                        id, proj.kind, proj.ammoTypeId, proj.attackProfileId));
                }
            }, true));

            _entityCallbackRemovers.Add(cb.OnRemove(s => s.projectiles, delegate(string id, ProjectileState proj)
            {
                // Ammo and kind are read from _projMeta before ReleaseProjectile, which calls
                // ReleaseProjectileMeta for this id; the synced fields are the fallback when no
                // meta exists.
                ushort ammoId = proj.ammoTypeId;
                string projKind = proj.kind;
                if (_projMeta.TryGetValue(id, out (ushort ammoTypeId, string kind) m0))
                {
                    ammoId = m0.ammoTypeId;
                    projKind = m0.kind;
                }

                ReleaseProjectile(id);

                Vector3 hitSp = SeaCoordinates.WorldToScene(proj.targetX, proj.targetY);
                // An impact is shown if either the target point or the projectile's last position
                // lies within the visibility area with a margin of 4; otherwise nothing is
                // spawned.
                bool hitVis = IsScenePosInVisibility(hitSp, 4)
                    || IsWorldInVisibility(proj.x, proj.y, 4);
                if (!hitVis) return;
                // Harpoons get their own impact handling, matched without regard to case; every
                // other kind spawns a hit scaled by ammo and kind.
                if (string.Equals(projKind, "harpoon", StringComparison.OrdinalIgnoreCase))
                {
                    HandleHarpoonProjectileImpact(proj, hitSp);
                }
                else
                {
                    SpawnHit(hitSp, GetProjectileImpactScale(ammoId, projKind));
                }
            }));

            _entityCallbackRemovers.Add(cb.OnAdd(s => s.towers, delegate(string id, TowerState tower)
            {
                // Structure towers store the GameObject rather than the view and track HP
                // separately in _towerLastHp.
                SeaEntityView to = CreateTowerView("tower_" + id, tower.x, tower.y, out SpriteRenderer tsr);
                SeaRenderSort.ApplyEntity(tsr, tower.y, SeaEntityKind.Tower, false);
                lock (_lock)
                {
                    _towerStates[id] = tower;
                    _towerViews[id] = to.gameObject;
                    _towerLastHp[id] = tower.hp;
                }
                LoadTowerVisual(id, tower, tsr);
                // _towerLogged is shared with the tower-NPC branch, so only the first tower of
                // either kind is logged.
                if (!_towerLogged)
                {
                    _towerLogged = true;
                    Debug.Log("TOWER_RENDERED (guild island kule, web renderer.ts parity)");
                }
            }, true));

            _entityCallbackRemovers.Add(cb.OnRemove(s => s.towers, delegate(string id, TowerState tower)
            {
                lock (_lock)
                {
                    if (_towerViews.TryGetValue(id, out GameObject tv) && tv)
                        UnityEngine.Object.Destroy(tv);
                    _towerViews.Remove(id);
                    _towerStates.Remove(id);
                    _towerLastHp.Remove(id);
                }
                RemoveEntityOverlays("t:" + id);
            }));

            // Glitters already present in state are synced explicitly after all handlers are
            // registered.
            SyncExistingGlitters();
        }

        /// <summary>
        /// Picks a sprite height from tower level: target = 42 + clamp(level, 1, 5) * 8, so level 3
        /// gives 66 px and a missing level (0 or less) is treated as 5, giving 82 px.
        /// </summary>
        private void LoadTowerVisual(string id, TowerState tower, SpriteRenderer sr)
        {
            if (_assets == null || sr == null) return;
            // A non-positive maxHp yields ratio 1, avoiding division by zero and showing the tower
            // as undamaged.
            float hpRatio = tower.maxHp > 0 ? (float)tower.hp / tower.maxHp : 1f;
            int level = tower.level > 0 ? tower.level : 5;
            float targetPx = 42f + Mathf.Clamp(level, 1, 5) * 8f;
            // The clamp affects only the size; the unclamped level is what gets passed to the
            // sprite lookup.
            ApplyTowerSprite(tower.displayName, level, hpRatio, sr, targetPx, tower.y);
        }

        /// <summary>
        /// Tower NPCs always use level 5 and a fixed 88 px height, with damage taken from the NPC's
        /// HP ratio.
        /// </summary>
        private void LoadTowerNpcVisual(NpcState npc, SpriteRenderer sr)
        {
            if (_assets == null || sr == null || npc == null) return;
            float hpRatio = npc.maxHp > 0 ? (float)npc.hp / npc.maxHp : 1f;
            ApplyTowerSprite(npc.name, 5, hpRatio, sr, 88f, npc.y);
        }

        /// <summary>
        /// The sprite lookup delivers its result through a callback, so the renderer may be gone by
        /// then and is checked again before use.
        /// </summary>
        private void ApplyTowerSprite(string displayName, int level, float hpRatio, SpriteRenderer sr, float targetPxHeight, float worldY)
        {
            _assets.GetTowerSprite(displayName, level, hpRatio, sp =>
            {
                if (sr == null || sp == null) return;
                sr.sprite = sp;
                sr.enabled = true;
                float pxH = sp.rect.height;
                // Scale maps the sprite's pixel height to the target; a 176 px sprite with an 88
                // px target gets scale 0.5, and a zero-height rect keeps the existing scale.
                if (pxH > 0)
                    sr.transform.localScale = Vector3.one * (targetPxHeight / pxH);
                sr.transform.localPosition = Vector3.zero;
                SeaRenderSort.ApplyEntity(sr, worldY, SeaEntityKind.Tower, false);
            });
        }

        /// <summary>
        /// A null NPC is never a tower; the type is matched to "tower" without regard to case.
        /// </summary>
        private static bool IsTowerNpcType(NpcState npc)
        {
            if (npc == null) return false;
            return string.Equals(npc.type, "tower", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers the text after a "[TAG]" prefix, then the trimmed full name, and falls back to
        /// "Tower" when the name is empty.
        /// </summary>
        private static string TowerLabelFor(NpcState n)
        {
            string name = NameForNpc(n);
            if (string.IsNullOrEmpty(name)) return "Tower";
            if (TryParseGuildTagFromName(name, out _, out string rest) && rest.Length > 0)
            {
                return rest;
            }
            return name.Trim();
        }

        /// <summary>
        /// Splits "[ABC] North Tower" into tag "ABC" and rest "North Tower"; it returns true only
        /// when the name starts with "[", has a later "]", and the tag inside is non-empty.
        /// </summary>
        private static bool TryParseGuildTagFromName(string raw, out string tag, out string rest)
        {
            tag = "";
            rest = raw ?? "";
            string r = (raw ?? "").Trim();
            int end = r.IndexOf(']');
            // Without a leading bracket, rest is left as the raw input rather than the trimmed
            // copy.
            if (!r.StartsWith("[") || end <= 0) return false;
            tag = r.Substring(1, end - 1).Trim();
            rest = r.Substring(end + 1).Trim();
            // "[ABC]" alone yields rest "Tower", so a successful parse never leaves rest empty.
            if (rest.Length == 0) rest = "Tower";
            return tag.Length > 0;
        }

        /// <summary>
        /// Matches lower-cased substrings in order, so a name containing both a tharion and a
        /// mordek keyword resolves to "tharion"; anything unmatched becomes "garron".
        /// </summary>
        private static string ResolveTowerPortraitFamily(NpcState npc)
        {
            string label = (npc?.name ?? "").ToLowerInvariant();
            if (label.Contains("tharion") || label.Contains("cadoc")) return "tharion";
            if (label.Contains("mordek") || label.Contains("idris")) return "mordek";
            return "garron";
        }

        /// <summary>
        /// Any family other than mordek or tharion, including unknown strings, maps to level 1.
        /// </summary>
        private static int TowerLevelFromFamily(string family)
        {
            switch (family)
            {
                case "mordek": return 2;
                case "tharion": return 3;
                default: return 1;
            }
        }

        /// <summary>
        /// The tag is tested both normalised (brackets trimmed, upper case) and as given, because
        /// the relation sets store tags exactly as the server sent them.
        /// </summary>
        private Color ResolveGuildTagColor(string guildTag)
        {
            Color neutralGold = new Color(1f, 0.827f, 0.278f);
            if (string.IsNullOrWhiteSpace(guildTag)) return neutralGold;
            string tag = guildTag.Trim().Trim('[', ']').ToUpperInvariant();
            // Ally is checked before enemy, so a tag found in both sets gets the ally colour.
            if (_guildAllyTags.Contains(tag) || _guildAllyTags.Contains(guildTag))
                return new Color(0.176f, 0.541f, 0.176f);
            if (_guildEnemyTags.Contains(tag) || _guildEnemyTags.Contains(guildTag))
                return new Color(0.773f, 0.157f, 0.157f);
            return neutralGold;
        }

        /// <summary>
        /// Keeps up to two labels per tower: a name label under "tn:" and a coloured "[TAG]" label
        /// under "tg:"; it records the row so SyncTowerLabelRows can lay them out later.
        /// </summary>
        private void EnsureTowerLabelRow(string key, SeaEntityView view, string guildTag, string displayName, float yOffset)
        {
            if (view == null) return;
            guildTag = (guildTag ?? "").Trim().Trim('[', ']');
            displayName = string.IsNullOrEmpty(displayName) ? "Tower" : displayName;

            EnsureLabel("tn:" + key, view, displayName, yOffset, null, 0.085f);
            if (guildTag.Length > 0)
                EnsureLabel("tg:" + key, view, "[" + guildTag + "]", yOffset, ResolveGuildTagColor(guildTag), 0.085f);
            else if (_labels.TryGetValue("tg:" + key, out TextMesh existingTag) && existingTag)
                UnityEngine.Object.Destroy(existingTag.gameObject);

            _towerLabelRows[key] = (view, yOffset, guildTag, displayName);
        }

        /// <summary>
        /// Centres the tag-plus-name pair above each tower using measured text widths; rows lacking
        /// a view or a name label are skipped.
        /// </summary>
        private void SyncTowerLabelRows()
        {
            foreach (var kv in _towerLabelRows)
            {
                if (kv.Value.view == null) continue;
                if (!_labels.TryGetValue("tn:" + kv.Key, out TextMesh nameTm) || nameTm == null) continue;
                Vector3 cp = kv.Value.view.transform.position + new Vector3(0f, kv.Value.yOffset, 0f);
                float y = cp.y;
                float cx = cp.x;

                if (_labels.TryGetValue("tg:" + kv.Key, out TextMesh tagTm) && tagTm != null
                    && !string.IsNullOrEmpty(kv.Value.guildTag))
                {
                    tagTm.anchor = TextAnchor.MiddleRight;
                    nameTm.anchor = TextAnchor.MiddleCenter;
                    Renderer tr = tagTm.GetComponent<Renderer>();
                    Renderer nr = nameTm.GetComponent<Renderer>();
                    // Fallback widths of 0.35 and 0.55 apply when a label has no Renderer to
                    // measure.
                    float tw = tr != null ? tr.bounds.size.x : 0.35f;
                    float nw = nr != null ? nr.bounds.size.x : 0.55f;
                    float gap = 0.16f;
                    float total = tw + gap + nw;
                    // With tag width 0.4, name width 0.6 and gap 0.16, total is 1.16 and left is
                    // cx - 0.58; the tag's right edge lands at cx - 0.18 and the name's centre at
                    // cx + 0.28.
                    float left = cx - total * 0.5f;
                    tagTm.transform.position = new Vector3(left + tw, y, nameTm.transform.position.z);
                    nameTm.transform.position = new Vector3(left + tw + gap + nw * 0.5f, y, nameTm.transform.position.z);
                }
                else
                {
                    nameTm.anchor = TextAnchor.MiddleCenter;
                    nameTm.transform.position = new Vector3(cx, y, nameTm.transform.position.z);
                }
            }
        }

        /// <summary>
        /// Rebuilds ally and enemy tag sets from a HUD message's "relations" list; both sets are
        /// cleared first, so a missing or null list leaves no relations at all.
        /// </summary>
        private void ApplyGuildRelationsFromHud(Dictionary<string, object> m)
        {
            _guildAllyTags.Clear();
            _guildEnemyTags.Clear();
            var list = m != null && m.TryGetValue("relations", out object rel) ? SeaMsgParse.AsList(rel) : null;
            if (list == null) return;
            foreach (var item in list)
            {
                var row = SeaMsgParse.AsDict(item);
                if (row == null) continue;
                string tag = SeaMsgParse.GetStr(row, "targetGuildTag");
                if (string.IsNullOrEmpty(tag)) continue;
                string status = SeaMsgParse.GetStr(row, "relationStatus").Trim().ToLowerInvariant();
                // "ally", "friendly" and "pact" count as allies and "enemy" and "war" as enemies;
                // any other status, and rows without a tag, are ignored.
                if (status == "ally" || status == "friendly" || status == "pact")
                    _guildAllyTags.Add(tag);
                else if (status == "enemy" || status == "war")
                    _guildEnemyTags.Add(tag);
            }
        }

        private void ApplyGuildIslandFlagsFromHud()
        {
            if (_hud == null || _worldIslands == null) return;
            // The map id comes from room state and falls back to the configured map when the room
            // or state is missing or the id is not positive.
            int mapId = _room?.State?.mapId ?? SeaConnectionConfig.MapId;
            if (mapId <= 0) mapId = SeaConnectionConfig.MapId;
            if (_hud.TryGetGuildFlagForMap(mapId, out string emblemUrl, out float ox, out float oy, out float scale))
                _worldIslands.ApplyGuildFlag(mapId, emblemUrl, ox, oy, scale);
        }

        /// <summary>
        /// Returns a projectile's object to the pool and drops every per-id record under the lock,
        /// then releases its meta outside the lock.
        /// </summary>
        private void ReleaseProjectile(string id)
        {
            lock (_lock)
            {
                if (_projViews.TryGetValue(id, out GameObject po) && po)
                    _projPool.Release(po);
                _projViews.Remove(id);
                _projStates.Remove(id);
                _projSpawnT.Remove(id);
                _projSpawnPos.Remove(id);
            }
            ReleaseProjectileMeta(id);
            // The counters are incremented on every call, including when the id was no longer
            // tracked.
            _projRemovedCount++;
            _projPooledCount++;
            if (!_projPoolLogged)
            {
                _projPoolLogged = true;
            }
        }
    }
}
