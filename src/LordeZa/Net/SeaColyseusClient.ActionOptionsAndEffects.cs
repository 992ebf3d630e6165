/*
 * Builds the option lists for the action submenu (cannon ammo, harpoon grades and usable items)
 * and applies a chosen option, then drives short-lived combat visuals: preloaded effect frame
 * sets, pooled frame animations, ship fire overlays, the click-tile marker, glitter sprites and
 * floating damage or text labels. Choosing cannon or harpoon only changes local selection fields,
 * while choosing an item sends a "use_action_item" message to the room. Each spawn stores its
 * start time from the shared _now clock, and the per-frame update methods derive frame index,
 * scale and fade from the elapsed time. Entity and glitter dictionaries are read under _lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Colyseus;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace LordeZa.Net
{
    public partial class SeaColyseusClient : MonoBehaviour
    {
        // ---- Aksiyonlar alt paneli ----
        private List<SeaHud.ActionOption> BuildActionOptions(string key)
        {
            // A new list is returned on every call. An unknown key gives an empty list, and so
            // does the item branch when _hud is null or hands back null.
            var options = new List<SeaHud.ActionOption>();
            if (key == "cannonball")
            {
                // Cannon options are the catalog entries whose id is below HARPOON_TYPEID_BASE and
                // that still have stock. Ids at or above that base belong to the harpoon branch,
                // and a quantity of zero or less hides the entry.
                foreach (KeyValuePair<int, AmmoEntry> e in _ammoCatalog)
                {
                    if (e.Key >= HARPOON_TYPEID_BASE || e.Value.quantity <= 0)
                    {
                        continue;
                    }
                    options.Add(new SeaHud.ActionOption
                    {
                        id = e.Key,
                        label = string.IsNullOrEmpty(e.Value.name) ? AmmoName(e.Key) : e.Value.name,
                        sub = e.Value.damage > 0 ? string.Format("{0}: {1}", SeaI18n.T("ammo_damage"), e.Value.damage) : "",
                        qty = e.Value.quantity,
                        selected = _selectedCannonTypeId == e.Key,
                        iconPath = SeaMsgParse.NormalizeAssetPath(e.Value.icon)
                    });
                }
                // En hasarlı üstte; eşitlikte büyük id önce.
                options.Sort((a, b) =>
                {
                    // Damage is read back from the catalog by id, and an id no longer there counts
                    // as 0. Example: id 1 with damage 50, id 2 with 30 and id 5 with 30 sort as 1,
                    // 5, 2.
                    int damageA = _ammoCatalog.TryGetValue(a.id, out AmmoEntry entryA) ? entryA.damage : 0;
                    int damageB = _ammoCatalog.TryGetValue(b.id, out AmmoEntry entryB) ? entryB.damage : 0;
                    if (damageA != damageB)
                    {
                        return damageB.CompareTo(damageA);
                    }
                    return b.id.CompareTo(a.id);
                });
            }
            else if (key == "harpoon")
            {
                // Her hasar değeri için tek girdi.
                var seenDamage = new HashSet<int>();
                foreach (KeyValuePair<int, AmmoEntry> h in _ammoCatalog)
                {
                    // Harpoon options need an id at or above the base and positive stock and
                    // damage. HashSet.Add returns false for a damage already seen, so only the
                    // first entry enumerated for each damage survives, and which one that is
                    // follows the dictionary's enumeration order.
                    if (h.Key < HARPOON_TYPEID_BASE || h.Value.quantity <= 0 || h.Value.damage <= 0
                        || !seenDamage.Add(h.Value.damage))
                    {
                        continue;
                    }
                    options.Add(new SeaHud.ActionOption
                    {
                        id = h.Key,
                        itemKey = h.Value.damage.ToString(),
                        label = string.IsNullOrEmpty(h.Value.name) ? AmmoName(h.Key) : h.Value.name,
                        sub = string.Format("{0}: {1}", SeaI18n.T("ammo_damage"), h.Value.damage),
                        qty = h.Value.quantity,
                        selected = _fireAmmoTypeId == HARPOON_AMMO_TYPE_ID && _selectedHarpoonDamage == h.Value.damage,
                        iconPath = SeaMsgParse.NormalizeAssetPath(h.Value.icon)
                    });
                }
                options.Sort((a, b) =>
                {
                    int damageA = _ammoCatalog.TryGetValue(a.id, out AmmoEntry entryA) ? entryA.damage : 0;
                    int damageB = _ammoCatalog.TryGetValue(b.id, out AmmoEntry entryB) ? entryB.damage : 0;
                    // The filter above leaves damages unique, so no tie-break is needed here; the
                    // highest damage comes first.
                    return damageB.CompareTo(damageA);
                });
            }
            else if (key == "firework" || key == "voodoo" || key == "item")
            {
                // Item options come from the HUD unchanged and are copied into the new list, so
                // the HUD's own list is not modified here.
                List<SeaHud.ActionOption> items = _hud != null ? _hud.GetActionItemOptions(key) : null;
                if (items != null)
                {
                    foreach (SeaHud.ActionOption item in items)
                    {
                        options.Add(item);
                    }
                }
            }
            return options;
        }

        /// <summary>
        /// Cannon and harpoon picks only change local selection state, while item picks send a
        /// server message. Every branch falls through to the ammo count refresh at the end.
        /// </summary>
        private void ChooseActionOption(string key, SeaHud.ActionOption opt)
        {
            if (key == "cannonball")
            {
                _selectedCannonTypeId = opt.id;
                // The chosen cannon type also becomes the firing ammo. This is what turns off the
                // harpoon highlight, because that highlight requires _fireAmmoTypeId to equal
                // HARPOON_AMMO_TYPE_ID.
                _fireAmmoTypeId = opt.id;
                Debug.Log(string.Format("CANNON_AMMO_SELECTED type={0}", opt.id));
            }
            else if (key == "harpoon")
            {
                // All harpoons fire under one shared type id, and the grade travels in
                // _selectedHarpoonDamage. It is looked up from the catalog by option id and is 0
                // when that id has left the catalog.
                _fireAmmoTypeId = HARPOON_AMMO_TYPE_ID;
                _selectedHarpoonDamage = _ammoCatalog.TryGetValue(opt.id, out AmmoEntry entry) ? entry.damage : 0;
                Debug.Log(string.Format("HARPOON_SELECTED invType={0} damage={1}", opt.id, _selectedHarpoonDamage));
            }
            else if (key == "firework" || key == "voodoo" || key == "item")
            {
                // Using an item cancels any pending logout countdown before anything is sent.
                CancelLogoutCountdown(null);
                // Without a room or an item key nothing is sent, but the submenu refresh and the
                // log line below still run.
                if (_room != null && !string.IsNullOrEmpty(opt.itemKey))
                {
                    var payload = new Dictionary<string, object>
                    {
                        { "itemKey", opt.itemKey },
                    };
                    // Target fields are added only for ship or npc targets with a known id. Other
                    // target kinds send the item key alone.
                    if ((_targetKind == "ship" || _targetKind == "npc") && !string.IsNullOrEmpty(_currentTargetId))
                    {
                        payload["targetId"] = _currentTargetId;
                        payload["targetType"] = _targetKind;
                    }
                    _room.Send("use_action_item", payload);
                }
                _hud?.RefreshOpenActionSubmenu();
                Debug.Log("ACTION_ITEM_USE key=" + key + " itemKey=" + opt.itemKey + " target=" + _currentTargetId + " kind=" + _targetKind);
            }
            RefreshAmmoCount();
        }

        /// <summary>Aynı noktaya 0.25 sn içinde gelen ikinci vuruşu bastırır.</summary>
        private bool IsDuplicateHit(Vector3 p)
        {
            // The key rounds x and y to quarter units and ignores z. Example: (1.1, 2.0) becomes
            // 4.4 and 8, which round to 4 and 8, giving "4_8". Hits near the same grid point share
            // a key.
            string hitKey = Mathf.RoundToInt(p.x * 4f).ToString() + "_" + Mathf.RoundToInt(p.y * 4f).ToString();
            // A suppressed repeat does not refresh the stored time. A steady stream of hits 0.1 s
            // apart is therefore still let through about once every 0.25 s, counted from the last
            // accepted hit.
            if (_recentHit.TryGetValue(hitKey, out float lastAt) && _now - lastAt < 0.25f)
            {
                _dupSuppressed++;
                if (!_dupLogged)
                {
                    _dupLogged = true;
                }
                return true;
            }
            _recentHit[hitKey] = _now;
            return false;
        }

        /// <summary>
        /// Requests the effect frame sets and the muzzle sprite from _assets. Each _fx field is set
        /// only when its callback runs, so code that uses them checks for null first, as the ship
        /// fire methods do for _fxFire.
        /// </summary>
        private void PreloadEffects()
        {
            // Without an asset source nothing is requested, and every effect field stays as it
            // was.
            if (_assets == null)
            {
                return;
            }
            _assets.GetEffect("hitcritical", 1, 55, 2, (f) => { _fxHit = f; });
            _assets.GetEffect("explosion", 1, 32, 1, (f) => { _fxExplosion = f; });
            _assets.GetEffect("impactheal", 1, 39, 2, (f) => { _fxHeal = f; });
            _assets.GetEffect("impactelectric", 1, 29, 2, (f) => { _fxElectric = f; });
            _assets.GetEffect("fire", 1, 59, 2, (f) => { _fxFire = f; });
            _assets.GetSprite("projectiles/cannonfire.png", (s) => { _fxMuzzle = s; });
            PreloadCombatFxExtras();
        }

        /// <summary>
        /// Every glitter shares one global frame counter taken from _now, wrapped by its own
        /// variant's frame count, so glitters of the same variant animate in lockstep.
        /// </summary>
        private void UpdateGlitters()
        {
            if (_glitterFramesByVariant.Count == 0)
            {
                return;
            }
            // The frame is the whole number of _now times GLITTER_ANIM_FPS. With 20 frames in a
            // variant, a frame value of 47 shows sprite 47 % 20 = 7.
            int frame = (int)(_now * GLITTER_ANIM_FPS);
            lock (_lock)
            {
                foreach (KeyValuePair<string, GameObject> kv in _glitterViews)
                {
                    // Skips views that Unity reports as destroyed, views without a variant, and
                    // variants with no frames.
                    if (!kv.Value || !_glitterVariant.TryGetValue(kv.Key, out int v)
                        || !_glitterFramesByVariant.TryGetValue(v, out Sprite[] fr)
                        || fr == null || fr.Length == 0)
                    {
                        continue;
                    }
                    SpriteRenderer sr = kv.Value.GetComponent<SpriteRenderer>();
                    if (sr == null)
                    {
                        continue;
                    }
                    Sprite next = fr[frame % fr.Length];
                    // The sprite is assigned only when it actually changes.
                    if (next != null && sr.sprite != next)
                    {
                        sr.sprite = next;
                    }
                    // Position and sort order are refreshed only when a GlitterState exists for
                    // the key. Without one the view keeps its last placement but still animates.
                    if (_glitterStates.TryGetValue(kv.Key, out GlitterState gst))
                    {
                        Vector3 sp = SeaCoordinates.WorldToScene(gst.x, gst.y);
                        kv.Value.transform.position = new Vector3(sp.x, sp.y, -2f);
                        SeaRenderSort.ApplyEntity(
                            sr,
                            gst.y,
                            SeaEntityKind.Monster,
                            false,
                            -5);
                    }
                }
            }
            // Logs once, on the first call that gets past the empty-variant check.
            if (!_glitterAnimLogged) { _glitterAnimLogged = true; Debug.Log("GLITTER_ANIM_RENDERED (web 5×4 ping-pong sparkle, tek parça efekt)"); }
        }

        // ========================================================
        // Efekt/etiket yardımcıları
        // ========================================================
        private Sprite DiamondSprite()
        {
            // The sprite is built once and cached; later calls return the same instance.
            if (_diamondSprite != null)
            {
                return _diamondSprite;
            }
            int w = 82;
            int h = 60;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var pix = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float u = (float)x / (w - 1);
                    float v = (float)y / (h - 1);
                    // A pixel is inside when its normalised Manhattan distance from the centre is
                    // at most 1, which fills a diamond touching the middle of each edge. The
                    // corner (0,0) gives 1 + 1 = 2 and stays transparent, while the centre gives 0
                    // and is filled.
                    bool inside = Mathf.Abs(u - 0.5f) / 0.5f + Mathf.Abs(v - 0.5f) / 0.5f <= 1f;
                    pix[y * w + x] = inside ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
                }
            }
            tex.SetPixels32(pix);
            tex.Apply();
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // With a centre pivot and 100 pixels per unit, the sprite measures 0.82 by 0.60 scene
            // units.
            _diamondSprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
            return _diamondSprite;
        }

        private void SpawnClickTile(Vector3 scenePos, Color fill)
        {
            // Only one click marker exists. It is created on the first click, and later clicks
            // move and restart the same object, so a new click replaces the previous marker.
            if (_clickTileSr == null)
            {
                var clickTileGo = new GameObject("clickTile");
                _clickTileSr = clickTileGo.AddComponent<SpriteRenderer>();
                _clickTileSr.sprite = DiamondSprite();
                SeaRenderSort.ApplyFx(_clickTileSr, 0f, 5);
            }
            const float ISO_DIAMOND_SCENE_X = 0.67239994f;
            const float ISO_DIAMOND_SCENE_Y = 0.49199998f;
            // Reads _diamondSprite directly; it was set through DiamondSprite when the renderer
            // was first created.
            float spriteW = _diamondSprite.rect.width / 100f;
            float spriteH = _diamondSprite.rect.height / 100f;
            // The base scale stretches the 0.82 by 0.60 sprite to the fixed scene size given by
            // the two constants. x is 0.6724 / 0.82 ≈ 0.82 and y is 0.492 / 0.60 ≈ 0.82.
            _clickTileBaseScale = new Vector2(ISO_DIAMOND_SCENE_X / spriteW, ISO_DIAMOND_SCENE_Y / spriteH);
            // Converts scene y back to world y with the sign flipped, the same -y/SCALE mapping
            // that SpawnDamageFloat uses.
            float sortKey = -scenePos.y / SeaCoordinates.SCALE;
            Transform t = _clickTileSr.transform;
            t.position = new Vector3(scenePos.x, scenePos.y - 0.29999998f, -3f);
            SeaRenderSort.ApplyFx(_clickTileSr, sortKey, 5);
            _clickTileColor = fill;
            // UpdateClickTile measures the pop and fade from this start time.
            _clickTileStart = _now;
            t.gameObject.SetActive(true);
            if (!_clickMarkerLogged) { _clickMarkerLogged = true; Debug.Log("CLICK_MARKER_RENDERED (web iso elmas TILE: pop+fade, FX layer)"); }
        }

        private void UpdateClickTile()
        {
            if (_clickTileSr == null || !_clickTileSr.gameObject.activeSelf)
            {
                return;
            }
            // The marker animates for 0.48 s and is hidden once the clamped progress reaches 1.
            float elapsed = _now - _clickTileStart;
            float p = Mathf.Clamp01(elapsed / 0.48f);
            if (p >= 1f)
            {
                _clickTileSr.gameObject.SetActive(false);
                return;
            }
            // Quadratic ease-out: the scale grows from 0.9 to 1.1 times the base while alpha falls
            // linearly to 0. At p = 0.5 the ease is 0.75, the scale is 1.05 and alpha is half.
            float ease = 1f - (1f - p) * (1f - p);
            Vector3 scale = _clickTileBaseScale * (0.9f + ease * 0.2f);
            // The base scale has z = 0, so adding Vector3.forward gives a z scale of 1.
            _clickTileSr.transform.localScale = scale + Vector3.forward;
            Color c = _clickTileColor;
            c.a = _clickTileColor.a * (1f - p);
            _clickTileSr.color = c;
        }

        private void UpdateFxAnims()
        {
            for (int i = 0; i < _fxAnims.Count; i++)
            {
                // Progress is the elapsed time over the slot's duration. Setting active to false
                // below frees the slot for reuse by SpawnAnimEffect.
                FxAnim f = _fxAnims[i];
                if (!f.active)
                {
                    continue;
                }
                float p = (_now - f.start) / f.dur;
                if (p >= 1f)
                {
                    f.active = false;
                    f.sr.gameObject.SetActive(false);
                    continue;
                }
                // The frame is the progress times the frame count, clamped to a valid index. With
                // 10 frames at p = 0.37 it is frame 3.
                int fi = Mathf.Clamp((int)(p * f.frames.Length), 0, f.frames.Length - 1);
                Sprite next = f.frames[fi];
                if (next != null && f.sr.sprite != next)
                {
                    f.sr.sprite = next;
                }
            }
            UpdateFollowFxAnims();
            UpdateSpeedtonesTrails();
            UpdateShipFireFxAnims();
        }

        private void EnsureShipFireFxChild(string key, SeaEntityView view)
        {
            // An existing state whose renderer is still alive is kept. Otherwise a new child is
            // made, replacing any stale entry for the key.
            if (_shipFireFx.TryGetValue(key, out ShipFireFxState st) && st.sr != null)
            {
                return;
            }
            var go = new GameObject("shipFireFx");
            // Passing false keeps the local transform, so the localPosition set in
            // UpdateShipFireFx is measured from the ship view.
            go.transform.SetParent(view.transform, false);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.color = new Color(1f, 1f, 1f, 0.96f);
            _shipFireFx[key] = new ShipFireFxState { sr = sr, animStart = _now };
        }

        /// <summary>Gemi ateş efekti: boyut gövde*0.49, HP oranı eşiğin altındayken gösterilir.</summary>
        private void UpdateShipFireFx(string key, SeaEntityView view, SpriteRenderer hullSr, float hpRatio,
            bool isPlayerShip, bool isMonster, bool isTower, bool isDead)
        {
            // Fire never shows for dead ships, towers or monsters, before the fire frames have
            // loaded, or while the hull renderer is disabled or has no sprite.
            bool want = !isDead && !isTower && !isMonster && _fxFire != null && _fxFire.Length != 0
                && hullSr != null && hullSr.enabled && hullSr.sprite != null;
            if (want)
            {
                if (isPlayerShip)
                {
                    // Player ships need hpRatio below IDLE_SAIL_HP and no higher than
                    // SHIP_FIRE_HP_PLAYER_MAX, so the stricter of the two decides. Other ships
                    // show fire at or below IDLE_SAIL_HP.
                    want = hpRatio < IDLE_SAIL_HP && hpRatio <= SHIP_FIRE_HP_PLAYER_MAX;
                }
                else
                {
                    want = hpRatio <= IDLE_SAIL_HP;
                }
            }
            if (!want)
            {
                // Hiding only disables the renderer and keeps the child, so the next time fire is
                // wanted the same object is reused.
                if (_shipFireFx.TryGetValue(key, out ShipFireFxState off) && off.sr != null)
                {
                    off.showing = false;
                    off.sr.enabled = false;
                }
                return;
            }
            EnsureShipFireFxChild(key, view);
            ShipFireFxState st = _shipFireFx[key];
            // The animation restarts from frame 0 only when the fire goes from hidden to shown.
            // Repeated calls while it burns keep their timing.
            if (!st.showing)
            {
                st.showing = true;
                st.animStart = _now;
                st.sr.sprite = _fxFire[0];
            }
            st.sr.enabled = true;

            Bounds hb = hullSr.bounds;
            // Size uses the larger hull side. Example: hull bounds of 2.0 by 1.5 give a size of
            // 0.98, and a frame height of 0.5 then gives a scale of 1.96. The 0.01 floor avoids
            // dividing by zero.
            float hull = Mathf.Max(hb.size.x, hb.size.y);
            float size = hull * 0.49f;
            float frameH = _fxFire[0].bounds.size.y;
            float scale = size / Mathf.Max(0.01f, frameH);
            st.sr.transform.localScale = Vector3.one * scale;
            // The centre sits half a scaled frame above the flame bottom. Continuing the example,
            // the bottom is 2.0×0.26−0.32 = 0.2 and the centre is 0.2 + 0.98/2 = 0.69.
            float fireBottomY = hull * 0.26f - 0.32f;
            float heightSceneFire = frameH * scale;
            st.sr.transform.localPosition = new Vector3(0f, fireBottomY + heightSceneFire * 0.5f, -0.01f);
            SeaRenderSort.MatchEntityOverlay(st.sr, hullSr, 4);
            st.sr.color = new Color(1f, 1f, 1f, isPlayerShip ? 0.96f : 0.95f);
        }

        private void UpdateShipFireFxAnims()
        {
            if (_fxFire == null || _fxFire.Length == 0)
            {
                return;
            }
            // All fires share one frame set, but each keeps its own animStart, so fires that
            // started at different times run out of phase.
            const float FIRE_ANIM_FPS = 6.6f;
            foreach (KeyValuePair<string, ShipFireFxState> kv in _shipFireFx)
            {
                ShipFireFxState st = kv.Value;
                if (!st.showing || st.sr == null || !st.sr.enabled)
                {
                    continue;
                }
                // Example: 2.0 s after start at 6.6 fps gives 13, which is frame 3 with 10 frames.
                // The check below keeps the index valid when _now is earlier than animStart.
                int idx = (int)((_now - st.animStart) * FIRE_ANIM_FPS) % _fxFire.Length;
                if (idx < 0)
                {
                    idx += _fxFire.Length;
                }
                Sprite next = _fxFire[idx];
                if (next != null && st.sr.sprite != next)
                {
                    st.sr.sprite = next;
                }
            }
        }

        private void SpawnHit(Vector3 scenePos)
        {
            // Uses a default effect scale of 0.9.
            SpawnHit(scenePos, 0.9f);
        }

        private void SpawnDamageFloat(Vector3 scenePos, int dmg)
        {
            // Converts a scene position to world units with x/SCALE and -y/SCALE. The float is
            // plain: not critical, not a powder shot and not shielded.
            SpawnDamageFloat(scenePos.x / SeaCoordinates.SCALE, -scenePos.y / SeaCoordinates.SCALE, dmg, false, false, false);
        }

        private bool TryGetEntityWorldPos(string id, string kind, out float wx, out float wy)
        {
            // Both outputs are zeroed first, so they are defined on every false return. An unknown
            // kind or a missing id returns false.
            wx = 0f;
            wy = 0f;
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            lock (_lock)
            {
                if (kind == "ship"
                    && _shipStates.TryGetValue(id, out ShipState s)) { wx = s.x; wy = s.y; return true; }
                if (kind == "npc"
                    && _npcStates.TryGetValue(id, out NpcState n)) { wx = n.x; wy = n.y; return true; }
                if (kind == "monster"
                    && _monsterStates.TryGetValue(id, out MonsterState m)) { wx = m.x; wy = m.y; return true; }
            }
            return false;
        }

        private static Font DmgFloatFont()
        {
            // One static font is created on first use and shared by every damage float. The OS
            // font names are tried as fallbacks, and 27 is the same size critical hits use.
            if (_dmgFloatFont == null)
            {
                _dmgFloatFont = Font.CreateDynamicFontFromOSFont(
                    new[] { "Tahoma", "Verdana", "Arial" }, 27);
            }
            return _dmgFloatFont;
        }

        private void SpawnDamageFloat(float worldX, float worldY, int amount, bool critical, bool powderShot, bool shielded)
        {
            // Amounts of zero or less, and positions outside visibility, are dropped before the
            // counter and the log.
            if (_cam == null || amount <= 0)
            {
                return;
            }
            if (!IsWorldInVisibility(worldX, worldY, -1))
            {
                return;
            }
            // Powder shots are shown in orange and all other hits in red.
            Color amtColor = powderShot ? new Color(1f, 0.627f, 0.125f) : new Color(1f, 0f, 0f);
            _dmgFloatCount++;
            if (!_dmgLogged) { _dmgLogged = true; Debug.Log("DAMAGE_FLOAT_RENDERED (web Tahoma 22/27 #ff0000 stroke #220000)"); }
            StartCoroutine(AnimateDmgFloat(worldX, worldY, amount.ToString(), amtColor, critical, powderShot, shielded));
        }

        /// <summary>Miktarın solunda (powder) ya da sağında (shield) yan ikon.</summary>
        private static Image PlaceDmgFloatSideIcon(
            Transform parent,
            Sprite sprite,
            float sizePx,
            float alpha,
            Vector2 pivot,
            Vector2 anchoredPos)
        {
            var go = new GameObject("sideIcon");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            var center = new Vector2(0.5f, 0.5f);
            rt.anchorMin = center;
            rt.anchorMax = center;
            // The pivot decides which edge sits at anchoredPos. A right-edge pivot with a negative
            // x extends the icon to the left of the number; a left-edge pivot with a positive x
            // extends it to the right.
            rt.pivot = pivot;
            rt.anchoredPosition = anchoredPos;
            rt.sizeDelta = new Vector2(sizePx, sizePx);
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.color = new Color(1f, 1f, 1f, alpha);
            img.raycastTarget = false;
            return img;
        }

        private IEnumerator AnimateDmgFloat(
            float worldX,
            float worldY,
            string text,
            Color col,
            bool critical,
            bool powderShot,
            bool shielded)
        {
            // One overlay canvas is created on first use, kept across scene loads and shared by
            // every float. It scales from a 1920 by 1080 reference.
            if (_dmgCanvas == null)
            {
                var go = new GameObject("DmgCanvas");
                DontDestroyOnLoad(go);
                _dmgCanvas = go.AddComponent<Canvas>();
                _dmgCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
                _dmgCanvas.sortingOrder = 200;
                var cs = go.AddComponent<CanvasScaler>();
                cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                cs.referenceResolution = new Vector2(1920f, 1080f);
            }

            var floatGo = new GameObject("df");
            floatGo.transform.SetParent(_dmgCanvas.transform, false);
            var rt = floatGo.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(240f, 56f);

            var goText = new GameObject("txt");
            goText.transform.SetParent(floatGo.transform, false);
            var rtText = goText.AddComponent<RectTransform>();
            var center = new Vector2(0.5f, 0.5f);
            rtText.anchorMin = center;
            rtText.anchorMax = center;
            rtText.pivot = center;
            rtText.anchoredPosition = Vector2.zero;
            var txt = goText.AddComponent<Text>();
            txt.font = DmgFloatFont();
            txt.fontSize = critical ? 27 : 22;
            txt.fontStyle = FontStyle.Normal;
            txt.alignment = TextAnchor.MiddleCenter;
            txt.text = text;
            txt.color = col;
            txt.horizontalOverflow = HorizontalWrapMode.Overflow;
            txt.verticalOverflow = VerticalWrapMode.Overflow;
            txt.raycastTarget = false;
            var outline = goText.AddComponent<Outline>();
            outline.effectColor = new Color(0.133f, 0f, 0f, 1f);
            float outlineW = critical ? 4f : 3f;
            outline.effectDistance = new Vector2(outlineW * 0.5f, -outlineW * 0.5f);

            // Forces a layout pass so that preferredWidth reflects the text just set; that width
            // pushes the side icons clear of the number.
            Canvas.ForceUpdateCanvases();
            float textHalf = txt.preferredWidth * 0.5f;
            float iconSize = critical ? 34f : 28f;
            const float SIDE_ICON_LEFT_GAP = 18f;
            const float SIDE_ICON_RIGHT_GAP = 14f;
            Image powderImg = null;
            Image shieldImg = null;
            if (powderShot && _dmgPowderIcon != null)
            {
                // Each icon sits a fixed minimum distance from the centre, or just past half the
                // text width when that is larger. Text 60 px wide gives a half of 30, which puts
                // the powder icon at -34 and the shield at +38.
                float gapX = Mathf.Max(SIDE_ICON_LEFT_GAP, textHalf + 4f);
                powderImg = PlaceDmgFloatSideIcon(
                    floatGo.transform,
                    _dmgPowderIcon,
                    iconSize,
                    0.55f,
                    new Vector2(1f, 0.5f),
                    new Vector2(-gapX, 0f));
            }
            if (shielded && _dmgShieldIcon != null)
            {
                float gapX = Mathf.Max(SIDE_ICON_RIGHT_GAP, textHalf + 8f);
                shieldImg = PlaceDmgFloatSideIcon(
                    floatGo.transform,
                    _dmgShieldIcon,
                    iconSize,
                    0.55f,
                    new Vector2(0f, 0.5f),
                    new Vector2(gapX, 0f));
            }

            const float BASE_RISE_WORLD = 34f;
            float driftWorld = UnityEngine.Random.Range(-6f, 6f);
            float riseWorld = critical ? BASE_RISE_WORLD + 10f : BASE_RISE_WORLD;
            float dur = critical ? 1.85f : 1.55f;
            float elapsed = 0f;
            // The start point is offset 88 world units in y from the hit before converting to
            // scene space.
            Vector3 baseScene = SeaCoordinates.WorldToScene(worldX, worldY - 88f);
            // The loop stops early if the float object or the camera goes away. After it ends, the
            // float is destroyed.
            while (elapsed < dur && floatGo != null && _cam != null)
            {
                elapsed += Time.deltaTime;
                float p = Mathf.Clamp01(elapsed / dur);
                // Rise eases out with p^0.58, so most of the height is gained early. At p = 0.5
                // the float has risen about 67% of riseWorld (34, or 44 for a critical), while the
                // sideways drift grows linearly.
                float riseOff = Mathf.Pow(p, 0.58f) * riseWorld;
                Vector3 wp = baseScene + new Vector3(
                    driftWorld * p * SeaCoordinates.SCALE,
                    riseOff * SeaCoordinates.SCALE,
                    0f);
                // The point is projected through the camera on every frame, so the label follows
                // camera movement.
                Vector3 sp = _cam.WorldToScreenPoint(wp);
                rt.position = sp;
                // Text and outline fade linearly to zero, and the icons fade from 0.55 to zero at
                // the same rate.
                txt.color = new Color(col.r, col.g, col.b, 1f - p);
                if (outline != null)
                {
                    outline.effectColor = new Color(0.133f, 0f, 0f, 1f - p);
                }
                const float SIDE_ICON_FADE_FACTOR = 0.55f;
                float iconA = SIDE_ICON_FADE_FACTOR * (1f - p);
                if (powderImg != null)
                {
                    powderImg.color = new Color(1f, 1f, 1f, iconA);
                }
                if (shieldImg != null)
                {
                    shieldImg.color = new Color(1f, 1f, 1f, iconA);
                }
                yield return null;
            }
            if (floatGo != null)
            {
                Destroy(floatGo);
            }
        }

        private void SpawnTextFloat(Vector3 scenePos, string text, Color col)
        {
            // This uses a pooled world-space TextMesh rather than the damage canvas. Position and
            // scale are reset because pooled objects are reused.
            GameObject go = _dmgPool.Get();
            go.transform.position = scenePos + new Vector3(0f, 0.5f, 0f);
            go.transform.localScale = Vector3.one;
            TextMesh tm = go.GetComponent<TextMesh>();
            tm.text = text;
            tm.color = col;
            SeaFxFloat fl = go.GetComponent<SeaFxFloat>();
            fl.lifetime = 1.55f;
            fl.rise = 0.7f;
            fl.scaleUp = 0f;
            // Begin starts the float with the lifetime and rise values set just above.
            fl.Begin();
        }

        private void SpawnDeathMarker(Vector3 scenePos, SpriteRenderer entitySr)
        {
            if (entitySr != null)
            {
                // Dims the entity's own sprite to a translucent grey before the marker appears.
                entitySr.color = new Color(0.4f, 0.4f, 0.45f, 0.7f);
            }
            GameObject go = _sinkPool.Get();
            SpriteRenderer sr = go.GetComponent<SpriteRenderer>();
            SeaRenderSort.ApplyFxAtScene(sr, scenePos, 6);
            go.transform.localScale = Vector3.one * 0.7f;
            sr.color = new Color(0.15f, 0.15f, 0.2f, 0.9f);
            SeaFxFloat fl = go.GetComponent<SeaFxFloat>();
            fl.lifetime = 1.5f;
            // The rise is negative here, opposite in sign to the text float.
            fl.rise = -0.4f;
            fl.scaleUp = 0f;
            fl.Begin();
        }

        private void SpawnAnimEffect(Sprite[] frames, Vector3 pos, float scale, float fps,
            int sortingOrder = 40, float z = -2f, float alpha = 1f)
        {
            // Empty frame sets and positions outside visibility spawn nothing.
            if (frames == null || frames.Length == 0
                || !IsScenePosInVisibility(pos, -1))
            {
                return;
            }
            // Reuses the first inactive slot. A new renderer is created only when every slot is
            // busy, so the list grows to the highest number of effects running at the same time.
            FxAnim slot = null;
            for (int i = 0; i < _fxAnims.Count; i++)
            {
                if (!_fxAnims[i].active) { slot = _fxAnims[i]; break; }
            }
            if (slot == null)
            {
                var go = new GameObject("fx");
                var r = go.AddComponent<SpriteRenderer>();
                slot = new FxAnim { sr = r };
                _fxAnims.Add(slot);
            }
            slot.frames = frames;
            slot.start = _now;
            // Duration is the frame count divided by fps, with 0.05 s as the lower bound, so a
            // short sequence or a high fps still stays visible for that minimum time.
            slot.dur = Mathf.Max(0.05f, frames.Length / fps);
            slot.active = true;
            slot.sr.gameObject.SetActive(true);
            slot.sr.transform.localScale = Vector3.one * scale;
            slot.sr.color = new Color(1f, 1f, 1f, alpha);
            // The first frame is set right away, so the effect is visible before the next
            // UpdateFxAnims tick.
            slot.sr.sprite = frames[0];
            SeaRenderSort.ApplyFxAtScene(slot.sr, pos, sortingOrder);
            _fxAnimCount++;
            if (!_fxAnimLogged) { _fxAnimLogged = true; Debug.Log("EFFECT_ANIM_RENDERED (gerçek effects/ kare dizisi: hit/explosion/heal/electric)"); }
        }
    }
}
