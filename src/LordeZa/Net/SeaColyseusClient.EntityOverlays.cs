/*
 * Builds and maintains the world-space overlays drawn on top of ship, NPC, monster and tower
 * views: name labels, rank and badge side icons, health bars and the own ship's repair icon.
 * Creation methods (EnsureLabel, EnsureBar, EnsureRankBadge, UpdateRepairIcon) make each overlay
 * once per string key and record its anchor view and vertical offset in _labelAnchors or
 * _barAnchors. SyncEntityOverlays later walks those anchor maps to move every overlay onto its
 * view and re-sort it relative to the entity sprite. RemoveEntityOverlays tears down everything
 * stored under one key. The file also has small helpers for NPC names and tints, view creation and
 * lookup, asset paths and nearest-target search.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Colyseus.Schema;

namespace LordeZa.Net
{
    public partial class SeaColyseusClient : MonoBehaviour
    {
        /// <summary>
        /// Only "monster" and "admiral" get a tint; every other type, "boss" included, draws
        /// untinted in white.
        /// </summary>
        private Color ResolveNpcTint(string type)
        {
            switch (type)
            {
                case "monster":
                    return new Color(1.00f, 0.72f, 0.72f);
                case "admiral":
                    return new Color(1.00f, 0.92f, 0.55f);
                default:
                    return UnityEngine.Color.white;
            }
        }

        /// <summary>
        /// Maps the NPC type to a localized display name; any unrecognized or null type falls back
        /// to the generic enemy-ship key.
        /// </summary>
        private static string TargetName(string type)
        {
            switch (type)
            {
                case "monster":
                    return SeaI18n.T("npc_sea_monster");
                case "admiral":
                    return SeaI18n.T("npc_admiral");
                case "boss":
                    return SeaI18n.T("npc_boss");
                default:
                    return SeaI18n.T("npc_enemy_ship");
            }
        }

        /// <summary>
        /// Picks the first non-empty of nameTr, then name, then the type-based localized name; a
        /// null NPC gets a fixed literal instead of a localized string.
        /// </summary>
        private static string NameForNpc(NpcState n)
        {
            if (n == null)
            {
                return "Düşman Gemi";
            }

            if (!string.IsNullOrEmpty(n.nameTr))
            {
                return n.nameTr;
            }

            if (!string.IsNullOrEmpty(n.name))
            {
                return n.name;
            }

            return TargetName(n.type);
        }

        /// <summary>
        /// Looks up the view in the dictionary that matches the kind; an unknown kind or a missing
        /// id returns null.
        /// </summary>
        private SeaEntityView ViewFor(string kind, string id)
        {
            SeaEntityView view = null;
            if (kind == "ship")
            {
                _shipViews.TryGetValue(id, out view);
            }
            else if (kind == "npc")
            {
                _npcViews.TryGetValue(id, out view);
            }
            else if (kind == "monster")
            {
                _monsterViews.TryGetValue(id, out view);
            }

            return view;
        }

        /// <summary>
        /// The sprite sits on a child named "visual", which GetEntitySpriteRenderer looks for
        /// first. It starts disabled, so nothing draws until a caller assigns a sprite and enables
        /// it through the out parameter. The timing settings match the NPC profile in CreateView,
        /// plus DirectLocalSmooth.
        /// </summary>
        private SeaEntityView CreateTowerView(string name, float wx, float wy, out SpriteRenderer sr)
        {
            GameObject go = new GameObject(name);
            GameObject visual = new GameObject("visual");
            visual.transform.SetParent(go.transform, false);
            sr = visual.AddComponent<SpriteRenderer>();
            sr.enabled = false;

            SeaEntityView view = go.AddComponent<SeaEntityView>();
            view.RenderDelayMs = NET_NPC_RENDER_DELAY_MS;
            view.SnapDistanceSc = NET_REMOTE_POS_SNAP_SC;
            view.DisplaySnapSc = NET_LOCAL_DISP_SNAP_SC;
            view.SmoothMoving = NET_LOCAL_SMOOTH_MOV;
            view.SmoothIdle = NET_REMOTE_SMOOTH_IDLE;
            view.SnapWhenStopped = true;
            view.DirectLocalSmooth = true;
            view.PushServerPos(wx, wy);

            return view;
        }

        /// <summary>
        /// Chooses one of three smoothing profiles: local player, NPC, or other remote ships.
        /// isLocal is checked first, so it wins if both flags are true. The first server position
        /// is pushed at once so the view starts at its spawn point.
        /// </summary>
        private SeaEntityView CreateView(string name, Sprite sprite, float wx, float wy, float scale, SeaEntityKind kind, Color tint, bool isLocal = false, bool isNpc = false)
        {
            GameObject go = new GameObject(name);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = tint;
            // Sort order comes from the world y at creation. The final 'false' argument's meaning
            // lives in SeaRenderSort.
            SeaRenderSort.ApplyEntity(sr, wy, kind, false);
            go.transform.localScale = UnityEngine.Vector3.one * scale;

            SeaEntityView view = go.AddComponent<SeaEntityView>();
            if (isLocal)
            {
                view.RenderDelayMs = NET_LOCAL_RENDER_DELAY_MS;
                view.SnapDistanceSc = NET_LOCAL_POS_SNAP_SC;
                view.DisplaySnapSc = NET_LOCAL_DISP_SNAP_SC;
                view.SmoothMoving = NET_LOCAL_SMOOTH_MOV;
                view.SmoothIdle = NET_LOCAL_SMOOTH_IDLE;
                view.SnapWhenStopped = false;
                view.DirectLocalSmooth = true;
            }
            else if (isNpc)
            {
                view.RenderDelayMs = NET_NPC_RENDER_DELAY_MS;
                view.SnapDistanceSc = NET_REMOTE_POS_SNAP_SC;
                view.DisplaySnapSc = NET_LOCAL_DISP_SNAP_SC;
                view.SmoothMoving = NET_LOCAL_SMOOTH_MOV;
                view.SmoothIdle = NET_REMOTE_SMOOTH_IDLE;
                view.SnapWhenStopped = true;
            }
            else
            {
                view.RenderDelayMs = NET_REMOTE_RENDER_DELAY_MS;
                view.SnapDistanceSc = NET_REMOTE_POS_SNAP_SC;
                view.DisplaySnapSc = NET_REMOTE_DISP_SNAP_SC;
                view.SmoothMoving = NET_REMOTE_SMOOTH_MOV;
                view.SmoothIdle = NET_REMOTE_SMOOTH_IDLE;
                view.SnapWhenStopped = false;
            }

            view.PushServerPos(wx, wy);

            return view;
        }

        /// <summary>
        /// Prefixes a bracketed guild tag in TextMesh rich-text color, e.g. tag "ABC" and name
        /// "Kai" give "&lt;color=#FFD347&gt;[ABC]&lt;/color&gt; Kai". Without a tag, only the name
        /// is returned.
        /// </summary>
        private static string LabelFor(ShipState s)
        {
            if (!string.IsNullOrEmpty(s.guildTag))
            {
                return "<color=#FFD347>[" + s.guildTag + "]</color> " + s.name;
            }

            return s.name;
        }

        /// <summary>
        /// Tower views keep their sprite on a "visual" child, while CreateView puts it on the root.
        /// Checking the child first lets one lookup serve both layouts.
        /// </summary>
        private static SpriteRenderer GetEntitySpriteRenderer(SeaEntityView v)
        {
            if (v == null)
            {
                return null;
            }

            Transform visual = v.transform.Find("visual");
            if (visual != null)
            {
                return visual.GetComponent<SpriteRenderer>();
            }

            return v.GetComponent<SpriteRenderer>();
        }

        /// <summary>
        /// Returns half the sprite's world height, used to place overlays above or below an entity.
        /// A value is cached only when it is above 0.1. Smaller results return 0.5 uncached, so a
        /// sprite that has not loaded yet is measured again on a later call.
        /// </summary>
        private float HalfH(SeaEntityView v)
        {
            if (v == null)
            {
                return 0.5f;
            }
            if (_halfHCache.TryGetValue(v, out float cached))
            {
                return cached;
            }

            SpriteRenderer sr = GetEntitySpriteRenderer(v);
            float h = (sr != null && sr.sprite != null) ? sr.bounds.extents.y : 0f;
            if (h > 0.1f)
            {
                _halfHCache[v] = h;
                return h;
            }
            return 0.5f;
        }

        /// <summary>
        /// Creates the TextMesh for a key once, then updates only the properties that changed. It
        /// records the view and offset in _labelAnchors so SyncEntityOverlays can follow the
        /// entity. The key must be non-empty, because its first character is read to pick the
        /// one-time log line. Empty text or a null view leaves any existing label untouched.
        /// </summary>
        private void EnsureLabel(string key, SeaEntityView view, string text, float yOffset, Color? overrideColor = null, float charSize = 0.085f)
        {
            if (view == null || string.IsNullOrEmpty(text))
            {
                return;
            }
            if (!_labels.TryGetValue(key, out TextMesh tm) || tm == null)
            {
                GameObject go = new GameObject("label_" + key);
                tm = go.AddComponent<TextMesh>();
                tm.fontSize = 40;
                tm.characterSize = charSize;
                tm.anchor = TextAnchor.MiddleCenter;
                tm.alignment = TextAlignment.Center;
                tm.color = UnityEngine.Color.white;
                MeshRenderer mr = go.GetComponent<MeshRenderer>();
                // Without a loaded _font, the TextMesh keeps its default font and material.
                if (_font != null)
                {
                    tm.font = _font;
                    mr.sharedMaterial = _font.material;
                }
                // This initial sorting is replaced once SyncEntityOverlays matches the label to
                // its entity sprite.
                mr.sortingLayerName = "Entities";
                mr.sortingOrder = 60;
                _labels[key] = tm;
                if (!_labelLogged)
                {
                    _labelLogged = true;
                    UnityEngine.Debug.Log("SHIP_NICK_LABEL_RENDERED '" + text + "' (beyaz, entity altı)");
                }
                if (key[0] == 'n' && !_npcLabelLogged)
                {
                    _npcLabelLogged = true;
                    UnityEngine.Debug.Log("NPC_NAME_LABEL_RENDERED '" + text + "' (gerçek isim, ham id değil)");
                }
                if (key[0] == 'm' && !_monsterLabelLogged)
                {
                    _monsterLabelLogged = true;
                    UnityEngine.Debug.Log("MONSTER_NAME_LABEL_RENDERED '" + text + "'");
                }
            }
            if (tm.characterSize != charSize)
            {
                tm.characterSize = charSize;
            }
            if (tm.text != text)
            {
                tm.text = text;
            }
            // Labels default to white; a passed color overrides it on every call, so omitting it
            // resets an earlier override.
            Color col = (overrideColor.HasValue ? overrideColor.Value : UnityEngine.Color.white);
            if (tm.color != col)
            {
                tm.color = col;
            }
            _labelAnchors[key] = (view, yOffset);
        }

        /// <summary>
        /// Parses the number after the last underscore, or the whole string if there is none.
        /// "rank_7" gives "ranks/rank_07.png" and "rank_12" gives "ranks/rank_12.png". An empty
        /// value, a non-number or a value of zero or less gives "".
        /// </summary>
        private static string RankPath(string selectedRank)
        {
            if (string.IsNullOrEmpty(selectedRank))
            {
                return "";
            }
            int idx = selectedRank.LastIndexOf('_');
            string numStr = idx >= 0 ? selectedRank.Substring(idx + 1) : selectedRank;
            if (!int.TryParse(numStr, out int n) || n <= 0)
            {
                return "";
            }
            return string.Format("ranks/rank_{0:00}.png", n);
        }

        /// <summary>
        /// Ids starting "bp_" map to a numbered file, so "bp_3" gives "badges/3.png" and "bp_0" or
        /// "bp_x" give "". Any other id is used as the file name as is, e.g. "gold" gives
        /// "badges/gold.png".
        /// </summary>
        private static string BadgePath(string selectedBadge)
        {
            if (string.IsNullOrEmpty(selectedBadge))
            {
                return "";
            }
            if (selectedBadge.StartsWith("bp_"))
            {
                if (!int.TryParse(selectedBadge.Substring(3), out int n) || n <= 0)
                {
                    return "";
                }
                return string.Format("badges/{0}.png", n);
            }
            return "badges/" + selectedBadge + ".png";
        }

        /// <summary>
        /// Needs the name label under the same key to exist already, since icons sit beside it.
        /// EnsureLabel must run first, or nothing happens. The rank goes to the left of the label
        /// and the badge to the right.
        /// </summary>
        private void EnsureRankBadge(string key, SeaEntityView view, string selectedRank, string selectedBadge)
        {
            if (view == null || _assets == null)
            {
                return;
            }
            if (!_labels.TryGetValue(key, out TextMesh tm) || tm == null)
            {
                return;
            }
            MeshRenderer mr = tm.GetComponent<MeshRenderer>();
            if (mr == null)
            {
                return;
            }
            UpdateSideIcon(_rankIcons, key, "rank", RankPath(selectedRank), tm, mr, true);
            UpdateSideIcon(_badgeIcons, key, "badge", BadgePath(selectedBadge), tm, mr, false);
        }

        /// <summary>
        /// Places a side icon just outside the label's rendered text, 0.16 units away. Its scale
        /// makes the sprite 0.58 units tall. Example: a label at x=2 with text 1.0 wide puts a left
        /// icon at 2 - 0.5 - 0.16 - 0.29 = 1.05. A hidden label hides its icon as well.
        /// </summary>
        private void SyncSideIconPosition(Dictionary<string, SpriteRenderer> dict, string key, TextMesh tm, MeshRenderer mr, bool isLeft)
        {
            if (!dict.TryGetValue(key, out SpriteRenderer sr) || sr == null || sr.sprite == null)
            {
                return;
            }
            if (!tm.gameObject.activeSelf)
            {
                sr.enabled = false;
                return;
            }
            UnityEngine.Vector3 labelPos = tm.transform.position;
            float halfTextW = mr.bounds.size.x * 0.5f;
            float targetW = 0.58f;
            float gap = 0.16f;
            float targetX;
            if (isLeft)
            {
                targetX = labelPos.x - halfTextW - gap - (targetW * 0.5f);
            }
            else
            {
                targetX = labelPos.x + halfTextW + gap + (targetW * 0.5f);
            }
            sr.transform.position = new UnityEngine.Vector3(targetX, labelPos.y, labelPos.z);
            float spriteH = sr.sprite.bounds.size.y;
            // Guards the division below against a zero-height sprite.
            if (spriteH <= 0.0001f)
            {
                spriteH = 1f;
            }
            float sideScale = targetW / spriteH;
            sr.transform.localScale = new UnityEngine.Vector3(sideScale, sideScale, 1f);
            if (_labelAnchors.TryGetValue(key, out (SeaEntityView, float) anchor) && anchor.Item1 != null)
            {
                // This reads the renderer on the view root only, not the "visual" child; a view
                // without one takes the else-free path and keeps its previous sorting.
                SpriteRenderer entSr = anchor.Item1.GetComponent<SpriteRenderer>();
                if (entSr != null)
                {
                    SeaRenderSort.MatchEntityOverlay(sr, entSr, 12);
                }
            }
            else
            {
                SeaRenderSort.MatchOverlay(sr, mr, 12);
            }
            sr.enabled = true;
        }

        /// <summary>
        /// Visits every key that has a rank icon, then only those badge-only keys the first loop
        /// missed, so no key is positioned twice.
        /// </summary>
        private void SyncRankBadgePositions()
        {
            foreach (var key in _rankIcons.Keys)
            {
                SyncRankBadgeForKey(key);
            }
            foreach (var key in _badgeIcons.Keys)
            {
                if (!_rankIcons.ContainsKey(key))
                {
                    SyncRankBadgeForKey(key);
                }
            }
        }

        /// <summary>
        /// Skips keys whose label is missing or inactive; the side icons keep their last position
        /// and state.
        /// </summary>
        private void SyncRankBadgeForKey(string key)
        {
            if (!_labels.TryGetValue(key, out TextMesh tm) || tm == null || !tm.gameObject.activeSelf)
            {
                return;
            }
            MeshRenderer mr = tm.GetComponent<MeshRenderer>();
            if (mr == null)
            {
                return;
            }

            SyncSideIconPosition(_rankIcons, key, tm, mr, true);
            SyncSideIconPosition(_badgeIcons, key, tm, mr, false);
        }

        /// <summary>
        /// Asks for a sprite only when the path differs from the last one requested for this key
        /// and side, stored under "key|side". Repeated calls with the same path do not reload. The
        /// renderer is created in the callback, so an icon shows up only once the asset arrives and
        /// a later SyncRankBadgePositions enables it.
        /// </summary>
        private void UpdateSideIcon(Dictionary<string, SpriteRenderer> dict, string key, string side, string path, TextMesh tm, MeshRenderer mr, bool isLeft)
        {
            dict.TryGetValue(key, out SpriteRenderer sr);
            // An empty path disables any existing icon. The last requested path stays recorded.
            if (string.IsNullOrEmpty(path))
            {
                if (sr != null)
                {
                    sr.enabled = false;
                }
                return;
            }
            string reqKey = key + "|" + side;
            if (!_sideIconReq.TryGetValue(reqKey, out string last) || last != path)
            {
                _sideIconReq[reqKey] = path;
                _assets.GetSprite(path, sp =>
                {
                    if (sp == null)
                    {
                        return;
                    }
                    // The callback runs later, so the renderer captured at request time may be
                    // null or stale. The dictionary is checked again, and a new renderer is
                    // created only if it holds none, so a second callback reuses the first's.
                    SpriteRenderer newSr;
                    if (!dict.TryGetValue(key, out newSr) || newSr == null)
                    {
                        GameObject go = new GameObject(side + "_" + key);
                        newSr = go.AddComponent<SpriteRenderer>();
                        dict[key] = newSr;
                    }
                    newSr.sprite = sp;
                    if (!_rankBadgeLogged)
                    {
                        _rankBadgeLogged = true;
                        UnityEngine.Debug.Log("SHIP_RANK_BADGE_RENDERED side=" + side + " path=" + path + " (sol=rütbe, sağ=rozet; web rankIcon/badgeIcon)");
                    }
                });
            }
            if (sr != null && string.IsNullOrEmpty(path))
            {
                sr.enabled = false;
            }
        }

        /// <summary>Repaired/disabled: 49_repairbutton ikonu (web repairStatusIcon).</summary>
        private void UpdateRepairIcon(bool show, SeaEntityView view)
        {
            // Hiding works even when no view or asset loader is given, so turning the icon off
            // never depends on them.
            if (!show)
            {
                if (_ownRepairIcon != null)
                {
                    _ownRepairIcon.enabled = false;
                }
                return;
            }
            if (view == null || _assets == null)
            {
                return;
            }
            // The first visible call starts one sprite load and returns. The flag stops repeated
            // calls from loading again while waiting. The icon appears on a later call, once the
            // callback has created it.
            if (_ownRepairIcon == null)
            {
                if (!_repairIconLoadReq)
                {
                    _repairIconLoadReq = true;
                    _assets.GetSprite(REPAIR_STATUS_ICON_PATH, sp =>
                    {
                        if (sp == null)
                        {
                            return;
                        }
                        if (_ownRepairIcon == null)
                        {
                            GameObject go = new GameObject("repair_icon");
                            _ownRepairIcon = go.AddComponent<SpriteRenderer>();
                        }
                        _ownRepairIcon.sprite = sp;
                        if (!_repairIconLogged)
                        {
                            _repairIconLogged = true;
                            UnityEngine.Debug.Log("REPAIR_STATUS_ICON_RENDERED " + REPAIR_STATUS_ICON_PATH + " (web repairStatusIcon)");
                        }
                    });
                }
                return;
            }
            // The renderer may exist before its sprite is set; showing it earlier would draw an
            // empty renderer.
            if (_ownRepairIcon.sprite == null)
            {
                return;
            }

            // On the first show the icon is still disabled at this point, so the sync returns
            // early. Placement then falls to the next SyncEntityOverlays pass.
            SyncRepairIconPosition(view);
            _ownRepairIcon.enabled = true;
        }

        /// <summary>SyncEntityOverlays'ten çağrılır; entity pozisyonuyla hizala.</summary>
        private void SyncRepairIconPosition(SeaEntityView view)
        {
            if (_ownRepairIcon == null || !_ownRepairIcon.enabled || view == null || _ownRepairIcon.sprite == null)
            {
                return;
            }
            SpriteRenderer entSr = GetEntitySpriteRenderer(view);
            if (entSr == null || entSr.sprite == null)
            {
                return;
            }
            float targetH = 0.52f;
            float spriteH = _ownRepairIcon.sprite.bounds.size.y;
            if (spriteH <= 0.0001f)
            {
                spriteH = 1f;
            }
            float iconScale = targetH / spriteH;
            _ownRepairIcon.transform.localScale = new UnityEngine.Vector3(iconScale, iconScale, 1f);
            float halfIconW = _ownRepairIcon.sprite.bounds.extents.x * iconScale;
            const float gap = 0.07f;
            // The own ship's overlays use the "s:" prefix plus the session id, the same keys
            // EnsureLabel and EnsureRankBadge were given.
            string labelKey = "s:" + _ownSessionId;
            float shipRightX = entSr.bounds.max.x;
            UnityEngine.Vector3 entPos = view.transform.position;
            float anchorZ = entPos.z;
            float anchorX;
            float anchorY;

            if (_badgeIcons.TryGetValue(labelKey, out SpriteRenderer badge) && badge != null &&
                badge.enabled && badge.sprite != null)
            {
                UnityEngine.Vector3 bp = badge.transform.position;
                float badgeLeftX = badge.bounds.min.x;
                anchorY = bp.y;
                float minX = shipRightX + gap + halfIconW;
                float maxX = badgeLeftX - gap - halfIconW;
                // Example: ship right edge 1.0, gap 0.07, half icon width 0.2 give minX 1.27. A
                // badge left edge of 2.0 gives maxX 1.73, so the icon centres at 1.5. When the gap
                // is too narrow, minX is used, which keeps the icon clear of the ship.
                anchorX = minX <= maxX ? (minX + maxX) * 0.5f : minX;
            }
            else if (_labels.TryGetValue(labelKey, out TextMesh nameTm) && nameTm != null &&
                     nameTm.gameObject.activeSelf)
            {
                UnityEngine.Vector3 lp = nameTm.transform.position;
                anchorY = lp.y;
                MeshRenderer mr = nameTm.GetComponent<MeshRenderer>();
                // A missing MeshRenderer falls back to an assumed half text width of 0.35.
                float halfTextW = mr != null ? mr.bounds.extents.x : 0.35f;
                float nameLeftX = lp.x - halfTextW;
                float minX = shipRightX + gap + halfIconW;
                float maxX = nameLeftX - gap - halfIconW;
                anchorX = minX <= maxX ? (minX + maxX) * 0.5f : minX;
            }
            else
            {
                // Offsets scale with the sprite size but never go below 0.24 horizontally or 0.2
                // vertically, so small sprites still get a visible offset.
                float hw = Mathf.Max(0.24f, entSr.bounds.extents.x * 0.82f);
                float hh = Mathf.Max(0.2f, entSr.bounds.extents.y * 0.78f);
                anchorX = entPos.x - hw;
                anchorY = entPos.y - hh;
            }

            _ownRepairIcon.transform.position = new UnityEngine.Vector3(anchorX, anchorY, anchorZ);
            SeaRenderSort.MatchEntityOverlay(_ownRepairIcon, entSr, 14);
        }

        /// <summary>
        /// Creates the bar once per key, then updates its fill as hp over maxHp. For example, 30 of
        /// 120 gives 0.25, and a maxHp of zero or less gives 0 instead of dividing by zero. The
        /// anchor is overwritten on each call, so the latest view and offset win.
        /// </summary>
        private void EnsureBar(string key, SeaEntityView view, int hp, int maxHp, float offset)
        {
            if (view == null)
            {
                return;
            }
            if (!_bars.TryGetValue(key, out SeaHealthBar bar))
            {
                GameObject go = new GameObject("hpbar_" + key);
                bar = go.AddComponent<SeaHealthBar>();
                bar.Build(_fxSprite, 1.94f, 62);
                _bars[key] = bar;
                // Counts live bars. The one-time log fires when the second bar is created, and
                // RemoveEntityOverlays decrements the count.
                _entityBarCount++;
                if (!_barLogged && _entityBarCount >= 2)
                {
                    _barLogged = true;
                    UnityEngine.Debug.Log(string.Format("ENTITY_HEALTHBAR_RENDERED count={0}", _entityBarCount));
                }
            }
            bar.Set(maxHp > 0 ? (float)hp / maxHp : 0f);
            _barAnchors[key] = (view, offset);
        }

        /// <summary>
        /// Moves every anchored label and bar to its view's position plus its stored y offset, then
        /// sorts it above the entity sprite. Bars sit 8 orders above it, and labels, side icons and
        /// the repair icon pass 10, 12 and 14 to the sort helper. Side icons run after labels
        /// because they read the label's final position and width.
        /// </summary>
        private void SyncEntityOverlays()
        {
            foreach (var kv in _labelAnchors)
            {
                (SeaEntityView v, float off) = kv.Value;
                if (v == null)
                {
                    continue;
                }
                // Overlays of inactive views are left where they were, not hidden; a destroyed
                // view is skipped by the null check above.
                if (!_labels.TryGetValue(kv.Key, out TextMesh tm) || tm == null || !tm.gameObject.activeSelf || !v.gameObject.activeInHierarchy)
                {
                    continue;
                }
                tm.transform.position = v.transform.position + new UnityEngine.Vector3(0f, off, 0f);
                SpriteRenderer entSr = GetEntitySpriteRenderer(v);
                if (entSr != null)
                {
                    MeshRenderer labelMr = tm.GetComponent<MeshRenderer>();
                    if (labelMr != null)
                    {
                        SeaRenderSort.MatchEntityOverlay(labelMr, entSr, 10);
                    }
                }
            }
            foreach (var kv in _barAnchors)
            {
                (SeaEntityView v, float off) = kv.Value;
                if (v == null)
                {
                    continue;
                }
                if (!_bars.TryGetValue(kv.Key, out SeaHealthBar bar) || bar == null || !bar.gameObject.activeSelf || !v.gameObject.activeInHierarchy)
                {
                    continue;
                }
                bar.transform.position = v.transform.position + new UnityEngine.Vector3(0f, off, 0f);
                SpriteRenderer entSr = GetEntitySpriteRenderer(v);
                if (entSr != null)
                {
                    bar.SetSortOrder(entSr.sortingOrder + 8, entSr.sortingLayerName);
                }
            }

            SyncRankBadgePositions();
            SyncTowerLabelRows();

            if (_ownRepairIcon != null && _ownRepairIcon.enabled && _ownView != null)
            {
                SyncRepairIconPosition(_ownView);
            }

            UpdateMarkers();
        }

        /// <summary>
        /// Removes every overlay and cached value for one entity key. Each Unity object is
        /// destroyed only if it is still alive, which is what the bool casts test, and its map
        /// entry is then removed either way. The key must be at least two characters, because
        /// Substring(2) drops its prefix to build the matching "sid:" key, e.g. "s:abc" gives
        /// "sid:abc".
        /// </summary>
        private void RemoveEntityOverlays(string key)
        {
            if (_bars.TryGetValue(key, out SeaHealthBar bar) && (bool)bar)
            {
                Destroy(bar.gameObject);
                _entityBarCount--;
            }
            _bars.Remove(key);
            _barAnchors.Remove(key);
            _entityFrames.Remove(key);
            _entityMonster.Remove(key);
            _entityVariant.Remove(key);
            if (_labels.TryGetValue(key, out TextMesh tm) && (bool)tm)
            {
                Destroy(tm.gameObject);
            }
            _labels.Remove(key);
            _labelAnchors.Remove(key);
            string sidKey = "sid:" + key.Substring(2);
            if (_labels.TryGetValue(sidKey, out TextMesh sidTm) && (bool)sidTm)
            {
                Destroy(sidTm.gameObject);
            }
            _labels.Remove(sidKey);
            _labelAnchors.Remove(sidKey);
            if (_rankIcons.TryGetValue(key, out SpriteRenderer ri) && (bool)ri)
            {
                Destroy(ri.gameObject);
            }
            _rankIcons.Remove(key);
            if (_badgeIcons.TryGetValue(key, out SpriteRenderer bi) && (bool)bi)
            {
                Destroy(bi.gameObject);
            }
            _badgeIcons.Remove(key);
            _sideIconReq.Remove(key + "|rank");
            _sideIconReq.Remove(key + "|badge");
            if (_shipFireFx.TryGetValue(key, out ShipFireFxState fx) && fx.sr != null)
            {
                Destroy(fx.sr.gameObject);
            }
            _shipFireFx.Remove(key);
        }

        /// <summary>
        /// Finds the nearest living NPC to the own ship, preferring any type other than "monster".
        /// A monster is returned only when no other live NPC exists, through the fallback fields.
        /// It returns false when there is no own ship or no live NPC. Ties keep the first entry the
        /// dictionary enumerates.
        /// </summary>
        private bool NearestAliveNpc(out string id, out float x, out float y, out float dist)
        {
            id = null;
            x = 0f;
            y = 0f;
            dist = float.MaxValue;
            
            string fallbackId = null;
            float fallbackX = 0f, fallbackY = 0f;
            float fallbackDist = float.MaxValue;
            
            if (_ownShip == null)
            {
                return false;
            }
            // _npcStates is only read while _lock is held.
            lock (_lock)
            {
                foreach (KeyValuePair<string, NpcState> item in _npcStates)
                {
                    NpcState n = item.Value;
                    if (n.isDead)
                    {
                        continue;
                    }
                    
                    // Plain Euclidean distance. For example, an NPC at (3,4) with the ship at
                    // (0,0) is 5 units away.
                    float d = UnityEngine.Mathf.Sqrt((n.x - _ownShip.x) * (n.x - _ownShip.x) + (n.y - _ownShip.y) * (n.y - _ownShip.y));
                    if (d < fallbackDist)
                    {
                        fallbackDist = d;
                        fallbackId = item.Key;
                        fallbackX = n.x;
                        fallbackY = n.y;
                    }
                    
                    if (n.type == "monster")
                    {
                        continue;
                    }
                    if (d < dist)
                    {
                        dist = d;
                        id = item.Key;
                        x = n.x;
                        y = n.y;
                    }
                }
            }
            
            if (id == null)
            {
                id = fallbackId;
                x = fallbackX;
                y = fallbackY;
                dist = fallbackDist;
            }
            
            return id != null;
        }
    }
}
