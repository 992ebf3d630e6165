using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LordeZa.Net
{
    /// <summary>
    /// Island sprites of the current map, placed from island_layout ({mapId, layout:[{islandId,
    /// tileU, tileV}]}) at their tile centres, plus the guild island (9001) on guild maps and its
    /// owner's flag. Art: islands/{islandId}/1.png, guildislands/1.png.
    /// </summary>
    public class SeaWorldIslands : MonoBehaviour
    {
        const string IslandLayer = "1.png";

        SeaAssetRegistry _assets;
        int _mapId;
        IList _layout;
        int _layoutMapId;
        readonly Dictionary<int, SpriteRenderer> _islands = new Dictionary<int, SpriteRenderer>();
        SpriteRenderer _flag;
        (int mapId, string emblem, float ox, float oy, float scale)? _pendingFlag;

        /// <summary>A different map clears the islands of the previous one.</summary>
        public void Init(SeaAssetRegistry assets, int mapId)
        {
            _assets = assets;
            if (mapId != _mapId) ClearSprites();
            _mapId = mapId;
        }

        /// <summary>Builds from the layout already received for this map (or the guild island alone).</summary>
        public void OnMapIdSynced(int mapId)
        {
            if (mapId != _mapId) Init(_assets, mapId);
            if (_islands.Count == 0) Build();
        }

        /// <summary>
        /// The layout is kept with its map id (none = this map) and shown only while that map is
        /// the current one, so a layout that comes before the map sync is not lost.
        /// </summary>
        public void ApplyLayout(Dictionary<string, object> msg)
        {
            if (msg == null) return;
            int mapId = msg.TryGetValue("mapId", out var mv) && mv != null && int.TryParse(mv.ToString(), out int m) ? m : 0;
            _layout = SeaMsgParse.AsList(msg.TryGetValue("layout", out var lv) ? lv : null);
            _layoutMapId = mapId > 0 ? mapId : _mapId;
            if (_layoutMapId != _mapId) return;
            ClearSprites();
            Build();
        }

        void Build()
        {
            if (_layout != null && _layoutMapId == _mapId)
            {
                foreach (var entry in _layout)
                {
                    if (SeaIslandLayoutResolver.TryParseLayoutEntry(entry, out int id, out int u, out int v)
                        && u > 0 && v > 0 && !_islands.ContainsKey(id))
                        Place(id, u, v);
                }
            }
            if (SeaIslandLayoutResolver.IsGuildIslandMap(_mapId) && !_islands.ContainsKey(SeaIslandLayoutResolver.GuildIslandId)
                && SeaIslandLayoutResolver.TryResolveGuildIslandTile(_mapId, _layoutMapId == _mapId ? _layout : null, out int gu, out int gv))
                Place(SeaIslandLayoutResolver.GuildIslandId, gu, gv);
            Debug.Log($"WORLD_ISLANDS_BUILT mapId={_mapId} islands={_islands.Count}");
            if (_pendingFlag is { } f) ApplyGuildFlag(f.mapId, f.emblem, f.ox, f.oy, f.scale);
        }

        void Place(int islandId, int tileU, int tileV)
        {
            Vector2 w = SeaIsoGrid.TileCenter(tileU, tileV);
            var go = new GameObject("Island_" + islandId);
            go.transform.SetParent(transform, false);
            Vector3 p = SeaCoordinates.WorldToScene(w.x, w.y);
            go.transform.position = new Vector3(p.x, p.y, SeaRenderSort.ZIslands);
            var sr = go.AddComponent<SpriteRenderer>();
            SeaRenderSort.ApplyIslands(sr, w.y);
            _islands[islandId] = sr;
            string rel = islandId == SeaIslandLayoutResolver.GuildIslandId
                ? SeaAssetRegistry.BuildIslandRelPath("guildislands", 0, IslandLayer)
                : SeaAssetRegistry.BuildIslandRelPath("islands", islandId, IslandLayer);
            _assets?.GetIslandSprite(rel, sp =>
            {
                if (sr != null) sr.sprite = sp;
            });
        }

        /// <summary>
        /// Owner flag over the guild island: offset (ox, oy) in world units from the island
        /// centre, y down. Kept until the guild island exists when it comes first.
        /// </summary>
        public void ApplyGuildFlag(int mapId, string emblemUrl, float ox, float oy, float scale)
        {
            _pendingFlag = (mapId, emblemUrl, ox, oy, scale);
            if (mapId != _mapId || !_islands.TryGetValue(SeaIslandLayoutResolver.GuildIslandId, out var island) || island == null)
                return;
            if (_flag == null)
            {
                var go = new GameObject("GuildIslandFlag");
                go.transform.SetParent(island.transform, false);
                _flag = go.AddComponent<SpriteRenderer>();
            }
            _flag.transform.localPosition = new Vector3(ox * SeaCoordinates.SCALE, -oy * SeaCoordinates.SCALE, -0.01f);
            _flag.transform.localScale = new Vector3(scale, scale, 1f);
            SeaRenderSort.MatchOverlay(_flag, island, 1);
            var flag = _flag;
            _assets?.GetSprite(SeaMsgParse.NormalizeAssetPath(emblemUrl), sp =>
            {
                if (flag != null) flag.sprite = sp;
            });
            Debug.Log($"GUILD_ISLAND_FLAG mapId={mapId} emblem={emblemUrl}");
        }

        /// <summary>Islands are never culled: each one is switched back on after the culling pass.</summary>
        public void EnsureAlwaysVisible()
        {
            foreach (var sr in _islands.Values)
            {
                if (sr == null) continue;
                if (!sr.gameObject.activeSelf) sr.gameObject.SetActive(true);
                sr.enabled = true;
            }
        }

        /// <summary>Removes the islands, the layout and the flag (map switch).</summary>
        public void Clear()
        {
            ClearSprites();
            _layout = null;
            _pendingFlag = null;
        }

        void ClearSprites()
        {
            foreach (var sr in _islands.Values)
                if (sr != null) Destroy(sr.gameObject);
            _islands.Clear();
            _flag = null;
        }
    }
}
