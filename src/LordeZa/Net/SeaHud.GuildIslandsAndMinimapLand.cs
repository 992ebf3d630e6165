/*
 * Turns server guild messages into cached dictionaries and HUD rows, and draws island land dots on
 * the minimap. The messages covered are guild search results, relations, island ownership, the
 * island overview and siege progress. Map labels are reduced to an "a/b" key so ownership and
 * siege lookups by label agree. Ownership, label and flag caches are rebuilt from scratch on each
 * ownership message, while siege tags carry a Unix-millisecond expiry and are dropped lazily when
 * read. Each land dot stores normalized minimap coordinates next to its Image, so positions can be
 * recomputed when the minimap rect changes size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Colyseus;

namespace LordeZa.Net
{
    public partial class SeaHud : MonoBehaviour
    {
        /// <summary>
        /// The cached result list is replaced on every call, even when m is null, so rows from an
        /// earlier search are never redrawn. _guildSearchForRelations decides which of the two
        /// panels receives the rows: the relations panel with ally/enemy buttons, or the general
        /// search panel with apply rows.
        /// </summary>
        public void SetGuildSearchResults(Dictionary<string, object> m)
        {
            _lastGuildSearchResults = new List<Dictionary<string, object>>();
            if (m != null)
            {
                object raw;
                // Only elements that are Dictionary<string, object> are kept; other element types
                // in "results" are skipped without error.
                if (m.TryGetValue("results", out raw) && raw is IList ilist)
                    foreach (var o in ilist)
                    {
                        if (o is Dictionary<string, object> row)
                            _lastGuildSearchResults.Add(row);
                    }
            }
            if (_guildSearchForRelations)
            {
                // If the relations panel is not built yet, results stay cached but nothing is
                // drawn, and the debug log at the end is skipped as well.
                if (_guildRelationsSearchContent == null) return;
                // Destroy takes effect at the end of the frame, so the old children still exist
                // during this call; the new rows are simply appended after them.
                foreach (Transform c in _guildRelationsSearchContent)
                    UnityEngine.Object.Destroy(c.gameObject);
                if (_lastGuildSearchResults.Count == 0)
                {
                    MakeListRow(_guildRelationsSearchContent, SeaI18n.T("guild_search_no_results"), "", 26f);
                    return;
                }
                foreach (var g in _lastGuildSearchResults)
                {
                    var tag = GetStr(g, "tag");
                    var name = GetStr(g, "name");
                    int gid = GetInt(g, "id");
                    var row = MakeListRow(_guildRelationsSearchContent, $"[{tag}] {name}", "", 24f);
                    var parent = row.Item1;
                    // Both buttons are 28 wide and pivoted on their right edge, so the minus spans
                    // x -32 to -4 and the plus spans -64 to -36, leaving a 4 pixel gap between
                    // them.
                    var btnAlly = MakeBtn(parent.transform, "+", new Color(0.16f, 0.35f, 0.2f), 0f, 0f, 28f, 22f);
                    var rAlly = btnAlly.GetComponent<RectTransform>();
                    rAlly.anchorMin = new Vector2(1, 0.5f); rAlly.anchorMax = new Vector2(1, 0.5f);
                    rAlly.pivot = new Vector2(1, 0.5f); rAlly.anchoredPosition = new Vector2(-36, 0);
                    var btnWar = MakeBtn(parent.transform, "−", new Color(0.45f, 0.16f, 0.12f), 0f, 0f, 28f, 22f);
                    var rWar = btnWar.GetComponent<RectTransform>();
                    rWar.anchorMin = new Vector2(1, 0.5f); rWar.anchorMax = new Vector2(1, 0.5f);
                    rWar.pivot = new Vector2(1, 0.5f); rWar.anchoredPosition = new Vector2(-4, 0);
                    // The lambdas capture these copies, so each button reports the guild id and
                    // tag of its own row rather than those of a later iteration.
                    string cTag = tag;
                    int cGid = gid;
                    btnAlly.onClick.AddListener(() =>
                    {
                        // "ally" and "enemy" are the relation kinds handed to subscribers; with no
                        // subscriber the click only plays the sound.
                        OnGuildSetRelation?.Invoke("ally", cGid, cTag);
                        SeaAudioManager.Instance?.PlayClick();
                    });
                    btnWar.onClick.AddListener(() =>
                    {
                        OnGuildSetRelation?.Invoke("enemy", cGid, cTag);
                        SeaAudioManager.Instance?.PlayClick();
                    });
                }
                return;
            }
            else
            {
                if (_guildSearchContent == null) return;
                foreach (Transform c in _guildSearchContent)
                    UnityEngine.Object.Destroy(c.gameObject);
                if (_lastGuildSearchResults.Count == 0)
                {
                    MakeListRow(_guildSearchContent, SeaI18n.T("guild_search_no_results"), "", 26f);
                    return;
                }
                foreach (var g in _lastGuildSearchResults)
                {
                    var tag = GetStr(g, "tag");
                    var name = GetStr(g, "name");
                    var memberCount = GetInt(g, "memberCount");
                    var recruiting = GetBool(g, "recruiting");
                    var status = recruiting ? "Açık" : "Kapalı";
                    // For tag "ABC", name "Sea", memberCount 42 and recruiting true, this yields
                    // "[ABC] Sea  —  42/100  (Açık)". The 100 is a fixed display figure, not read
                    // from the message.
                    var label = $"[{tag}] {name}  —  {memberCount}/100  ({status})";
                    int captId = GetInt(g, "id");
                    string captName = name;
                    var row = MakeListRow(
                        _guildSearchContent,
                        label,
                        recruiting ? "Başvur" : "Kapalı",
                        24f);
                    var rowObj = row.Item1;
                    // Rows of guilds that are not recruiting get no click handler, so no apply
                    // action can be sent from them.
                    if (recruiting)
                        AddClickToRow(rowObj, () =>
                        {
                            OnGuildAction?.Invoke("apply_to_guild", captId, captName);
                            SeaAudioManager.Instance?.PlayClick();
                        });
                }
            }
            // Reached only on the general search path. It logs when the guild overlay exists but
            // is hidden, which means the rows were filled without being shown.
            if (_guildOverlay != null && !_guildOverlay.activeSelf)
                Debug.Log("GUILD_SEARCH_RESULTS received — open Filo Ara tab manually");
        }
        /// <summary>
        /// A null message leaves the cache untouched. Any other message clears it first, so a
        /// message without a "relations" list empties the cache. The modal is refreshed before
        /// subscribers receive the raw message.
        /// </summary>
        public void SetGuildRelations(Dictionary<string, object> m)
        {
            if (m == null) return;
            _guildRelationsCache.Clear();
            if (m.TryGetValue("relations", out var rel))
            {
                if (rel is IList list)
                    foreach (var item in list)
                    {
                        if (item is Dictionary<string, object> d)
                            _guildRelationsCache.Add(d);
                    }
            }
            RefreshGuildModal();
            OnGuildRelationsUpdated?.Invoke(m);
        }
        /// <summary>
        /// Existing land dots are cleared before the mapId check. This means map 100, a missing
        /// layout or no usable entries all leave the minimap with no land dots at all.
        /// </summary>
        public void SetIslandLayout(Dictionary<string, object> m)
        {
            if (_miniInner == null || m == null) return;
            ClearIslandLandMarkers();
            int mapId = GetInt(m, "mapId");
            if (mapId == 100) return;
            var layout = SeaMsgParse.AsList(m.TryGetValue("layout", out var lv) ? lv : null);
            var seeds = new List<MinimapIslandSeed>();
            var seen = new HashSet<int>();
            if (layout != null)
            {
                foreach (var entry in layout)
                {
                    // An entry becomes a seed only when it parses, both tile coordinates are
                    // positive and its island id has not been seen. seen.Add returns false on a
                    // repeat, so the first entry for an id wins.
                    if (SeaIslandLayoutResolver.TryParseLayoutEntry(entry, out int islandId, out int tileU, out int tileV)
                        && tileU > 0 && tileV > 0 && seen.Add(islandId))
                    {
                        // The radius is a circle of tiles. Radius 7 gives at most 149 dots per
                        // island; the guild island uses 12 for a larger patch.
                        int radius = islandId == SeaIslandLayoutResolver.GuildIslandId ? 12 : 7;
                        seeds.Add(new MinimapIslandSeed { islandId = islandId, tileU = tileU, tileV = tileV, scanRadius = radius });
                    }
                }
            }
            // On guild-island maps, the layout may lack the guild island. In that case its tile is
            // resolved separately and added with the larger radius.
            if (SeaIslandLayoutResolver.IsGuildIslandMap(mapId) && !seen.Contains(SeaIslandLayoutResolver.GuildIslandId)
                && SeaIslandLayoutResolver.TryResolveGuildIslandTile(mapId, layout, out int guildU, out int guildV))
            {
                seeds.Add(new MinimapIslandSeed { islandId = SeaIslandLayoutResolver.GuildIslandId, tileU = guildU, tileV = guildV, scanRadius = 12 });
            }
            if (seeds.Count == 0) return;
            // Forcing a canvas and layout rebuild makes _miniInner.rect report its current size
            // before PlaceIslandLandDot reads width and height. Without it, dots could be placed
            // using a stale or zero size.
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(_miniInner);
            BuildIslandLandMarkers(seeds);
            RefreshIslandLandColors();
            Debug.Log($"MINIMAP_ISLAND_LAND islands={seeds.Count} mapId={mapId} (filter-independent)");
        }
        /// <summary>
        /// Null or whitespace gives "". Otherwise the value is trimmed and backslashes become
        /// slashes, so " 4\4 " becomes "4/4".
        /// </summary>
        public static string NormalizeMapLabel(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            return raw.Trim().Replace('\\', '/');
        }
        static string MapLabelFromMapId(int mapId)
        {
            // Non-positive or unknown map ids give "" rather than null, matching the Length checks
            // used by callers.
            return mapId > 0 && WorldMapLabelByMapId.TryGetValue(mapId, out var lbl) ? lbl : "";
        }
        static string ToWorldMapLabelKey(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Takes the first two digit runs separated by '-', '/' or '\' with optional spaces, so
            // "Map 5 - 1" becomes "5/1". Text without such a pair falls back to NormalizeMapLabel.
            var m = System.Text.RegularExpressions.Regex.Match(raw.Trim(), @"(\d+)\s*[-\\/]\s*(\d+)");
            if (!m.Success) return NormalizeMapLabel(raw);
            return $"{m.Groups[1].Value}/{m.Groups[2].Value}";
        }
        public string GetOwnerTagForMapLabel(string mapLabel)
        {
            // The input is canonicalized first, then looked up as the slash key and, failing that,
            // its backslash form. It returns null, not "", when neither key exists or the label is
            // empty.
            mapLabel = ToWorldMapLabelKey(mapLabel);
            if (mapLabel.Length > 0 && _ownerTagByMapLabel.TryGetValue(mapLabel, out var tag))
                return tag;
            var backslash = mapLabel.Replace('/', '\\');
            if (backslash.Length > 0 && _ownerTagByMapLabel.TryGetValue(backslash, out tag))
                return tag;
            return null;
        }
        public string GetSiegeTagForMapLabel(string mapLabel)
        {
            // Only trimming and slash conversion apply here, not the digit-pair extraction, so the
            // label must already be in the same form as the keys written by the siege setters.
            mapLabel = NormalizeMapLabel(mapLabel);
            if (mapLabel.Length == 0 || !_siegeTagByMapLabel.TryGetValue(mapLabel, out var entry))
                return null;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Expiry is compared in Unix milliseconds. An expired entry is removed at read time
            // and treated as absent, so entries that are never read stay in the dictionary.
            if (entry.Item2 <= now)
            {
                _siegeTagByMapLabel.Remove(mapLabel);
                return null;
            }
            return entry.Item1;
        }
        /// <summary>
        /// The out values are set to defaults (empty url, x 0, y -160, scale 1) before the lookup,
        /// so callers get them when this returns false. It returns true only for a stored non-empty
        /// emblem.
        /// </summary>
        public bool TryGetGuildFlagForMap(int mapId, out string emblemUrl, out float ox, out float oy, out float scale)
        {
            emblemUrl = "";
            ox = 0f; oy = -160f; scale = 1f;
            if (!_guildFlagByMapId.TryGetValue(mapId, out var entry))
                return false;
            emblemUrl = entry.Item1;
            ox = entry.Item2;
            oy = entry.Item3;
            scale = entry.Item4;
            return !string.IsNullOrEmpty(emblemUrl);
        }
        /// <summary>Lonca ada sahipliği: island_id ve/veya mapLabel (4/4, 5/1) ile rozet ataması.</summary>
        public void SetGuildIslandWorldTags(Dictionary<string, object> m)
        {
            // Four caches are cleared and rebuilt from this message alone. Siege tags are not
            // cleared; only labels that now have an owner lose their siege tag.
            if (m == null) return;
            _islandGuildTag.Clear();
            _ownerTagByMapLabel.Clear();
            _islandIdToMapLabel.Clear();
            _guildFlagByMapId.Clear();
            var islands = SeaMsgParse.AsList(m.TryGetValue("islands", out var iv) ? iv : null);
            if (islands != null)
            {
                foreach (var o in islands)
                {
                    var d = SeaMsgParse.AsDict(o);
                    if (d == null) continue;
                    int islandId = GetInt(d, "islandId");
                    // Each field is read under its camelCase key first. A zero or empty result
                    // falls back to the snake_case key.
                    if (islandId == 0) islandId = GetInt(d, "island_id");
                    int mapId = GetInt(d, "mapId");
                    if (mapId == 0) mapId = GetInt(d, "map_id");
                    var guildTag = GetStr(d, "guildTag");
                    if (guildTag.Length == 0) guildTag = GetStr(d, "guild_tag");
                    var mapLabel = ToWorldMapLabelKey(GetStr(d, "mapLabel"));
                    if (mapLabel.Length == 0) mapLabel = ToWorldMapLabelKey(GetStr(d, "map_label"));
                    // With no label in the message, the label comes from the static mapId table;
                    // an unknown id leaves it empty, and the label-based caches are then skipped.
                    if (mapLabel.Length == 0 && mapId > 0)
                        mapLabel = MapLabelFromMapId(mapId);
                    if (islandId > 0 && !string.IsNullOrEmpty(guildTag))
                        _islandGuildTag[islandId] = guildTag;
                    if (islandId > 0 && mapLabel.Length > 0)
                        _islandIdToMapLabel[islandId] = mapLabel;
                    if (mapLabel.Length > 0 && !string.IsNullOrEmpty(guildTag))
                    {
                        _ownerTagByMapLabel[mapLabel] = guildTag;
                        // Both the slash and backslash forms are stored, so GetOwnerTagForMapLabel
                        // matches either spelling. For a label with no slash, the two are equal
                        // and one write suffices.
                        var back = mapLabel.Replace('/', '\\');
                        if (back != mapLabel) _ownerTagByMapLabel[back] = guildTag;
                        // A known owner for this label supersedes any pending siege tag on it.
                        _siegeTagByMapLabel.Remove(mapLabel);
                    }
                    if (mapId > 0 && !string.IsNullOrEmpty(guildTag))
                    {
                        string emblem = SeaMsgParse.NormalizeAssetPath(GetStr(d, "guildAvatarUrl"));
                        if (emblem.Length == 0) emblem = SeaMsgParse.NormalizeAssetPath(GetStr(d, "guild_avatar_url"));
                        int emId = GetInt(d, "flagEmblemId");
                        if (emId == 0) emId = GetInt(d, "flag_emblem_id");
                        // With no avatar url, the emblem id builds a path, so id 7 gives
                        // "ui/guildemblems/7.svg" before normalization.
                        if (string.IsNullOrEmpty(emblem) && emId > 0)
                            emblem = SeaMsgParse.NormalizeAssetPath($"ui/guildemblems/{emId}.svg");
                        // Offsets and scale are read through GetInt, so they are whole numbers. A
                        // y offset of 0 counts as missing and becomes -160, and a scale of 0 or
                        // less becomes 1.
                        float ox = GetInt(d, "flagOffsetX");
                        if (ox == 0f) ox = GetInt(d, "flag_offset_x");
                        float oy = GetInt(d, "flagOffsetY");
                        if (oy == 0f) oy = GetInt(d, "flag_offset_y");
                        if (oy == 0f) oy = -160f;
                        float scale = GetInt(d, "flagScale");
                        if (scale <= 0f) scale = GetInt(d, "flag_scale");
                        if (scale <= 0f) scale = 1f;
                        // Flags are stored only with a non-empty emblem, which is what lets
                        // TryGetGuildFlagForMap treat a found entry as usable.
                        if (!string.IsNullOrEmpty(emblem))
                            _guildFlagByMapId[mapId] = (emblem, ox, oy, scale);
                    }
                }
            }
            // Refreshes run after every cache is rebuilt, so dots, world map tags and subscribers
            // all see one consistent state.
            RefreshIslandDotColors();
            RefreshWorldMapTags();
            OnGuildIslandTagsUpdated?.Invoke();
            if (_ownerTagByMapLabel.Count > 0)
                Debug.Log($"WORLD_MAP_OWNER_TAGS loaded={_ownerTagByMapLabel.Count}");
        }
        /// <summary>
        /// The overview is cached and marked as requested, and the guild modal is refreshed first.
        /// When the guild overlay is open, the method stops there. Otherwise it fills the separate
        /// island modal and pushes it.
        /// </summary>
        public void SetGuildIslandOverview(Dictionary<string, object> m)
        {
            if (m == null) return;
            _guildIslandOverview = m;
            _guildIslandOverviewRequested = true;
            RefreshGuildModal();
            if (_guildOverlay != null && _guildOverlay.activeSelf) return;
            // The island modal is built lazily on first use; building it is also what assigns
            // _guildIslandContent, which the loop below needs.
            if (_guildIslandOverlay == null) BuildGuildIslandModal();
            foreach (Transform c in _guildIslandContent)
                UnityEngine.Object.Destroy(c.gameObject);
            int bal = GetInt(m, "clanVirtualCurrency");
            int real = GetInt(m, "clanRealCurrency");
            MakeListRow(_guildIslandContent, SeaI18n.T("guild_island_title"),
                $"G:{bal:N0} İ:{real:N0}", 26f);
            if (m.TryGetValue("islands", out var il) && il is IList ilist)
            {
                foreach (var o in ilist)
                {
                    if (o is Dictionary<string, object> d)
                    {
                        string name = GetStr(d, "islandName");
                        if (name.Length == 0) name = GetStr(d, "name");
                        int mapId = GetInt(d, "mapId");
                        var ownerTag = GetStr(d, "ownerGuildTag");
                        // Islands with no name under either key are shown as "Map {mapId}", for
                        // example "Map 12".
                        var row = MakeListRow(_guildIslandContent, name.Length > 0 ? name : $"Map {mapId}",
                            ownerTag.Length > 0 ? $"[{ownerTag}]" : "-", 28f);
                        var rowObj = row.Item1;
                        AddClickToRow(rowObj, () =>
                        {
                            // mapId and name are declared inside the loop, so each row's handler
                            // sends its own island's values.
                            OnGuildAction?.Invoke("guild_island_overview", mapId, name);
                            SeaAudioManager.Instance?.PlayClick();
                        });
                    }
                }
            }
            else
                MakeListRow(_guildIslandContent, "-", SeaI18n.T("guild_search_no_results"), 26f);
            PushModal(_guildIslandOverlay);
        }
        void BuildGuildIslandModal()
        {
            // The scroll view is then stretched to the whole panel. It keeps 10 pixel side and
            // bottom margins and a 50 pixel top margin under the title.
            var (go, panel) = MakeModalFrame("GuildIslands", 560, 420);
            _guildIslandOverlay = go;
            MakeTitle(panel, SeaI18n.T("guild_island_title"), -10f);
            var (scroll, content) = MakeScrollView(panel, 10, 10, 520, 340);
            _guildIslandContent = content;
            var sr = scroll.GetComponent<RectTransform>();
            sr.anchorMin = Vector2.zero; sr.anchorMax = Vector2.one;
            sr.offsetMin = new Vector2(10, 10); sr.offsetMax = new Vector2(-10, -50);
        }
        /// <summary>
        /// The map label comes from the ownership cache. If it is absent, it is taken from a digit
        /// pair in the island name, so "Isle 4-4" gives "4/4". With neither, nothing is stored.
        /// </summary>
        public void ApplySiegeAlertTag(int islandId, string attackerTag, string islandName)
        {
            if (islandId <= 0 || string.IsNullOrEmpty(attackerTag)) return;
            string mapLabel = "";
            if (!_islandIdToMapLabel.TryGetValue(islandId, out mapLabel) || mapLabel.Length == 0)
            {
                if (!string.IsNullOrEmpty(islandName))
                {
                    var lm = System.Text.RegularExpressions.Regex.Match(islandName, @"(\d+)\s*[-/\\]\s*(\d+)");
                    if (lm.Success) mapLabel = $"{lm.Groups[1].Value}/{lm.Groups[2].Value}";
                }
            }
            if (string.IsNullOrEmpty(mapLabel)) return;
            // Normalizing keeps the key in slash form whichever source it came from, matching what
            // GetSiegeTagForMapLabel looks up.
            mapLabel = NormalizeMapLabel(mapLabel);
            var expires = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + WorldMapSiegeTagTtlMs;
            _siegeTagByMapLabel[mapLabel] = (attackerTag, expires);
            RefreshWorldMapTags();
        }
        /// <summary>
        /// A shallow copy of the message is stored per island id, so later changes to the caller's
        /// dictionary do not alter the cached entry. The world map siege tag is set only for
        /// islands whose label is already known from an ownership message.
        /// </summary>
        public void SetSiegeProgress(Dictionary<string, object> m)
        {
            if (m == null) return;
            int islandId = GetInt(m, "islandId");
            if (islandId <= 0) return;
            _guildSiegeByIslandId[islandId] = new Dictionary<string, object>(m);
            if (_guildOverlay != null && _guildOverlay.activeSelf)
                RefreshGuildModal();
            int progress = GetInt(m, "progress");
            string atk = GetStr(m, "attackerGuildTag");
            if (!string.IsNullOrEmpty(atk) && _islandIdToMapLabel.TryGetValue(islandId, out var siegeLabel) && siegeLabel.Length > 0)
            {
                var expires = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + WorldMapSiegeTagTtlMs;
                _siegeTagByMapLabel[siegeLabel] = (atk, expires);
                RefreshWorldMapTags();
            }
            if (progress >= 50)
            {
                // Missing tags show as "?". For island 3 at progress 75 with only a besieging tag
                // "X", the toast reads "[X] vs [?] Ada #3: %75".
                if (atk.Length == 0) atk = "?";
                var def = GetStr(m, "defenderGuildTag");
                if (def.Length == 0) def = "?";
                ShowToast($"[{atk}] vs [{def}] Ada #{islandId}: %{progress}", 4f, false);
            }
        }
        /// <summary>
        /// Destroys every dot's GameObject before clearing the dictionary, so no dot stays on
        /// screen without a group that tracks it.
        /// </summary>
        void ClearIslandLandMarkers()
        {
            foreach (var g in _islandLandGroups.Values)
            {
                foreach (var d in g.dots)
                    if (d.img != null) UnityEngine.Object.Destroy(d.img.gameObject);
            }
            _islandLandGroups.Clear();
        }
        /// <summary>
        /// Each seed scans a square of side 2r+1 around its tile and keeps the points inside the
        /// circle that are valid grid tiles. An island with no valid tiles is not registered.
        /// </summary>
        void BuildIslandLandMarkers(List<MinimapIslandSeed> seeds)
        {
            if (_islandLandRoot == null) return;
            const float dotSize = 2f;
            foreach (var seed in seeds)
            {
                var group = new IslandLandGroup { islandId = seed.islandId };
                int r = seed.scanRadius;
                // With r 7, offset (3,5) is kept because 9+25 = 34 ≤ 49, while (5,5) is skipped
                // because 50 > 49.
                for (int di = -r; di <= r; di++)
                for (int dj = -r; dj <= r; dj++)
                {
                    if (di * di + dj * dj > r * r) continue;
                    int cu = seed.tileU + di;
                    int cv = seed.tileV + dj;
                    if (!SeaIsoGrid.IsValidTile(cu, cv)) continue;
                    var wp = SeaIsoGrid.TileCenter(cu, cv);
                    // The tile center's world position is divided by the minimap world size and
                    // clamped, so tiles beyond the edge sit on the border instead of off the map.
                    float nx = Mathf.Clamp01(wp.x / MINIMAP_WORLD_W);
                    float ny = Mathf.Clamp01(wp.y / MINIMAP_WORLD_H);
                    var dot = MakeIslandLandDot(dotSize);
                    group.dots.Add(new IslandLandDot { img = dot, nx = nx, ny = ny });
                    PlaceIslandLandDot(dot, nx, ny);
                }
                if (group.dots.Count > 0)
                    _islandLandGroups[seed.islandId] = group;
            }
        }
        Image MakeIslandLandDot(float size)
        {
            var img = MkImage(_islandLandRoot, "iland", MINI_LAND_NEUTRAL);
            img.raycastTarget = false;
            var rt = img.rectTransform;
            // Anchoring to the top-left corner means x grows to the right and y must be negative
            // to move down, which PlaceIslandLandDot relies on.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            return img;
        }
        /// <summary>
        /// For a 200×150 rect, nx 0.25 and ny 0.5 place the dot at (50, -75).
        /// </summary>
        void PlaceIslandLandDot(Image d, float nx, float ny)
        {
            if (_miniInner == null || d == null) return;
            float w = _miniInner.rect.width;
            float h = _miniInner.rect.height;
            d.rectTransform.anchoredPosition = new Vector2(
                Mathf.Clamp01(nx) * w,
                -Mathf.Clamp01(ny) * h);
        }
        /// <summary>
        /// Re-applies the stored normalized coordinates after the minimap is resized. A zero-sized
        /// rect is skipped so the dots keep their last positions instead of collapsing to the
        /// corner.
        /// </summary>
        void RefreshIslandLandMarkerPositions()
        {
            if (_miniInner == null) return;
            float w = _miniInner.rect.width;
            float h = _miniInner.rect.height;
            if (w <= 0f || h <= 0f) return;
            foreach (var g in _islandLandGroups.Values)
            {
                foreach (var d in g.dots)
                {
                    if (d.img == null) continue;
                    d.img.rectTransform.anchoredPosition = new Vector2(
                        Mathf.Clamp01(d.nx) * w,
                        -Mathf.Clamp01(d.ny) * h);
                }
            }
        }
        /// <summary>
        /// Every dot is reset to the neutral land color; no per-guild tint is applied here.
        /// </summary>
        void RefreshIslandLandColors()
        {
            foreach (var g in _islandLandGroups.Values)
                foreach (var d in g.dots)
                    if (d.img != null) d.img.color = MINI_LAND_NEUTRAL;
        }
        public void SetIslandLandMarkersVisible(bool visible)
        {
            if (_islandLandRoot != null)
                _islandLandRoot.gameObject.SetActive(visible);
        }
        void RefreshIslandDotColors()
        {
            RefreshIslandLandColors();
        }
        /// <summary>
        /// Builds a top-left panel at (6, -82), 180×200, holding eight row slots. Each slot has a
        /// name text, a horizontal HP fill and an HP text. Slots and panel start inactive.
        /// </summary>
        public void BuildPartyHud()
        {
            _partyHud = new GameObject("PartyHud");
            _partyHud.transform.SetParent(transform, false);
            var ph = _partyHud.AddComponent<Image>();
            ph.color = new Color(0.05f, 0.04f, 0.02f, 0.82f);
            AddClickToRow(_partyHud, () => OnPartyHudClicked?.Invoke());
            var r = _partyHud.GetComponent<RectTransform>();
            r.anchorMin = new Vector2(0, 1);
            r.anchorMax = new Vector2(0, 1);
            r.pivot = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(6, -82);
            r.sizeDelta = new Vector2(180, 200);
            var vlg = _partyHud.AddComponent<VerticalLayoutGroup>();
            vlg.childForceExpandWidth = true; vlg.childForceExpandHeight = false;
            vlg.spacing = 2; vlg.padding = new RectOffset(4, 4, 4, 4);
            // The list is cleared so indices 0 to 7 refer to the rows created by this call.
            _partyRows.Clear();
            for (int i = 0; i < 8; i++)
            {
                var rowGo = new GameObject("PR_" + i);
                rowGo.transform.SetParent(_partyHud.transform, false);
                var bg = rowGo.AddComponent<Image>();
                bg.color = new Color(0.1f, 0.08f, 0.05f, 0.6f);
                var le = rowGo.AddComponent<LayoutElement>();
                le.preferredHeight = 22f; le.flexibleWidth = 1;
                var nameGo = new GameObject("N");
                nameGo.transform.SetParent(rowGo.transform, false);
                var nt = nameGo.AddComponent<Text>();
                nt.font = _font; nt.fontSize = 10; nt.color = new Color(0.9f, 0.88f, 0.75f);
                nt.alignment = TextAnchor.MiddleLeft;
                var nr = nameGo.GetComponent<RectTransform>();
                // The row is split by anchors: name in 0–45% of the width, HP bar in 45–88%, HP
                // text in 88–100%.
                nr.anchorMin = Vector2.zero; nr.anchorMax = new Vector2(0.45f, 1);
                nr.offsetMin = new Vector2(4, 0); nr.offsetMax = Vector2.zero;
                var hpBgGo = new GameObject("HpBg");
                hpBgGo.transform.SetParent(rowGo.transform, false);
                var hb = hpBgGo.AddComponent<Image>();
                hb.color = new Color(0.16f, 0.1f, 0.1f);
                var hr = hpBgGo.GetComponent<RectTransform>();
                hr.anchorMin = new Vector2(0.45f, 0.2f); hr.anchorMax = new Vector2(0.88f, 0.8f);
                hr.offsetMin = hr.offsetMax = Vector2.zero;
                var hpFillGo = new GameObject("HpFill");
                hpFillGo.transform.SetParent(hpBgGo.transform, false);
                var hf = hpFillGo.AddComponent<Image>();
                hf.color = new Color(0.37f, 0.7f, 0.28f);
                // As a horizontally filled image, fillAmount from 0 to 1 sets how much of the bar
                // shows; it starts full.
                hf.type = Image.Type.Filled; hf.fillMethod = Image.FillMethod.Horizontal;
                hf.fillAmount = 1;
                var fr = hpFillGo.GetComponent<RectTransform>();
                fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
                fr.offsetMin = fr.offsetMax = Vector2.zero;
                var htGo = new GameObject("HT");
                htGo.transform.SetParent(rowGo.transform, false);
                var ht = htGo.AddComponent<Text>();
                ht.font = _font; ht.fontSize = 9; ht.color = new Color(0.8f, 0.95f, 0.8f);
                ht.alignment = TextAnchor.MiddleLeft;
                var htRt = htGo.GetComponent<RectTransform>();
                htRt.anchorMin = new Vector2(0.88f, 0); htRt.anchorMax = Vector2.one;
                htRt.offsetMin = new Vector2(2, 0); htRt.offsetMax = Vector2.zero;
                _partyRows.Add((nt, hf, ht));
                rowGo.SetActive(false);
            }
            _partyHud.SetActive(false);
        }
    }
}
