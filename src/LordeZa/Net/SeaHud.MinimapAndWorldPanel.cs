/*
 * Builds the minimap in the top-right corner of the HUD, the draggable world-map panel that opens
 * from it, and the typed-coordinate navigation helpers. BuildMinimap creates everything once: a
 * frame with a clipped sea area, a sea sprite and tint, a dot layer holding the island layer, the
 * viewport rectangle and the player's dot, plus five corner buttons. It then builds the world and
 * nav panels and the dismiss blocker. Callers drive the minimap with normalized 0..1 values that
 * are scaled by the current size of _miniInner. While either panel is open, a full-screen blocker
 * button sits just under it and closes both panels on any outside click.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Colyseus;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using InputField = UnityEngine.UI.InputField;
using MaskableGraphic = UnityEngine.UI.MaskableGraphic;
using Outline = UnityEngine.UI.Outline;
using RectMask2D = UnityEngine.UI.RectMask2D;
using Text = UnityEngine.UI.Text;

namespace LordeZa.Net
{
    /// <summary>HUD + minimap + inbox + loot popup + dünya haritası + koordinat.</summary>
    public partial class SeaHud : MonoBehaviour
    {
        private void BuildMinimap()
        {
            // Resources.Load returns null when the sprite asset is absent, so the frame falls back
            // to a plain dark image and the rest of the build is unchanged.
            var miniFrameSprite = Resources.Load<Sprite>("SeaUi/minimap_frame");
            var frameHost = miniFrameSprite != null
                ? MkSpriteImage(transform, "Minimap", miniFrameSprite)
                : MkImage(transform, "Minimap", new Color(0.08f, 0.07f, 0.04f, 0.95f));
            var mini = frameHost.rectTransform;
            _minimapFrameRt = mini;
            mini.anchorMin = new Vector2(1f, 1f);
            mini.anchorMax = new Vector2(1f, 1f);
            mini.pivot = new Vector2(1f, 1f);
            // Anchored and pivoted at the top-right corner, the frame hangs 10 px in from the
            // right edge and TopBarH below the top, so it sits under the top bar.
            mini.anchoredPosition = new Vector2(-10f, -TopBarH);
            mini.sizeDelta = new Vector2(MINI_SIZE, MINI_SIZE);

            var seaRect = MkImage(frameHost.transform, "MiniSea", new Color(0.027f, 0.071f, 0.102f, 0.96f));
            var seaRt = seaRect.rectTransform;
            // The sea area covers only the part of the frame between the MINI_SEA_* fractions,
            // with zero offsets, so it resizes with the frame and leaves the frame border visible
            // around it.
            seaRt.anchorMin = new Vector2(MINI_SEA_L, MINI_SEA_B);
            seaRt.anchorMax = new Vector2(MINI_SEA_R, MINI_SEA_T);
            seaRt.offsetMin = Vector2.zero;
            seaRt.offsetMax = Vector2.zero;
            // The sea area goes first among the frame's children, so anything else parented to the
            // frame draws above it.
            seaRect.transform.SetAsFirstSibling();
            // RectMask2D clips everything under the sea area, including dots, islands and the
            // viewport rectangle, to the sea's rectangle.
            seaRect.gameObject.AddComponent<RectMask2D>();
            seaRect.raycastTarget = true;

            // Starts fully transparent; SetMinimapSea makes it visible once a sprite is supplied.
            _miniSeaImg = MkImage(seaRect.transform, "MiniSeaImg", new Color(1f, 1f, 1f, 0f));
            var miniSeaRt = _miniSeaImg.rectTransform;
            miniSeaRt.anchorMin = Vector2.zero;
            miniSeaRt.anchorMax = Vector2.one;
            miniSeaRt.offsetMin = Vector2.zero;
            miniSeaRt.offsetMax = Vector2.zero;
            _miniSeaImg.type = Image.Type.Simple;
            _miniSeaImg.preserveAspect = false;

            _miniSeaTint = MkImage(seaRect.transform, "MiniSeaTint", new Color(0.027f, 0.071f, 0.102f, 0.18f));
            var tintRt = _miniSeaTint.rectTransform;
            tintRt.anchorMin = Vector2.zero;
            tintRt.anchorMax = Vector2.one;
            tintRt.offsetMin = tintRt.offsetMax = Vector2.zero;
            _miniSeaTint.raycastTarget = false;

            // _miniInner fills the sea area exactly. Every normalized position on the minimap is
            // multiplied by its width and height, so it is the coordinate space for the viewport
            // rectangle and the player's dot.
            var inner = new GameObject("MiniDots");
            inner.transform.SetParent(seaRect.transform, false);
            _miniInner = inner.AddComponent<RectTransform>();
            _miniInner.anchorMin = Vector2.zero;
            _miniInner.anchorMax = Vector2.one;
            _miniInner.offsetMin = Vector2.zero;
            _miniInner.offsetMax = Vector2.zero;

            var land = new GameObject("IslandLand");
            land.transform.SetParent(_miniInner, false);
            _islandLandRoot = land.AddComponent<RectTransform>();
            _islandLandRoot.anchorMin = Vector2.zero;
            _islandLandRoot.anchorMax = Vector2.one;
            _islandLandRoot.offsetMin = Vector2.zero;
            _islandLandRoot.offsetMax = Vector2.zero;
            // The island layer is moved to the front of _miniInner's children, so it draws beneath
            // the viewport rectangle and the dots added after it.
            land.transform.SetAsFirstSibling();

            var ptr = seaRect.gameObject.AddComponent<MinimapPointer>();
            // The pointer component works against _miniInner and forwards the two values it
            // reports to OnMinimapNavigate. The null-conditional call means nothing happens when
            // no handler is attached.
            ptr.Init(_miniInner, (nx, ny) =>
            {
                OnMinimapNavigate?.Invoke(nx, ny);
            }, this);

            var viewportGo = new GameObject("Viewport");
            viewportGo.transform.SetParent(_miniInner, false);
            _viewportRect = viewportGo.AddComponent<RectTransform>();
            // The viewport's anchors and pivot are at the top-left of _miniInner, matching how
            // SetMinimapViewportStrokeRect places it with a positive x and a negative y.
            _viewportRect.anchorMin = new Vector2(0f, 1f);
            _viewportRect.anchorMax = new Vector2(0f, 1f);
            _viewportRect.pivot = new Vector2(0f, 1f);

            var viewportEdgeColor = new Color(0.941f, 0.792f, 0.447f, 0.95f);
            // The four edges are children of the viewport object, so SetMinimapViewportStrokeRect
            // only has to resize the viewport, and each edge follows it through its anchors.
            _vpT = MkViewportEdge(viewportGo.transform, "vpT", viewportEdgeColor);
            _vpB = MkViewportEdge(viewportGo.transform, "vpB", viewportEdgeColor);
            _vpL = MkViewportEdge(viewportGo.transform, "vpL", viewportEdgeColor);
            _vpR = MkViewportEdge(viewportGo.transform, "vpR", viewportEdgeColor);

            _miniOwnDot = MakeMiniDot();
            _miniOwnDot.color = new Color(0.224f, 0.851f, 0.435f);
            var outline = _miniOwnDot.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.85f);
            outline.effectDistance = new Vector2(1f, -1f);
            // The dot stays hidden until SetMinimapOwnDot is called with visible set to true.
            _miniOwnDot.gameObject.SetActive(false);

            // Left and top are fractions of the frame. A negative top such as -0.043 puts the
            // button partly above the frame's upper edge.
            MkMinimapButton("world", "mini_world", frameHost.transform, 0.367f, -0.043f, () => OnMinimapWorld?.Invoke());
            MkMinimapButton("treasure", "mini_treasure", frameHost.transform, 0.761f, 0.277f, () => OnMinimapFilter?.Invoke("glitters"));
            MkMinimapButton("ship", "mini_ship", frameHost.transform, 0.764f, 0.443f, () => OnMinimapFilter?.Invoke("npcs"));
            MkMinimapButton("nav", "mini_nav", frameHost.transform, 0.451f, 0.772f, () => OnMinimapNav?.Invoke());
            // Casus mini‑butonu
            MkMinimapButton("spy", "mini_spy", frameHost.transform, 0.2766962f, 0.77934176f, () => ToggleSpyModal());

            // The panels and the blocker are built after the frame, so they are later siblings and
            // draw over the minimap.
            BuildWorldPanel();
            BuildNavPanel();
            EnsureMinimapDismissBlocker();
            Debug.Log("MINIMAP_RENDERED (13_minimap çerçeve + dot + viewport rect + butonlar: world/treasure/ship/nav/spy)");
        }

        private Image MkEdge(Transform parent, Color c)
        {
            var edge = MkImage(parent, "edge", c);
            edge.type = Image.Type.Simple;
            var r = edge.rectTransform;
            r.anchorMin = new Vector2(0f, 1f);
            r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0.5f, 0.5f);
            return edge;
        }

        private Image MkViewportEdge(Transform parent, string name, Color c)
        {
            var edge = MkImage(parent, name, c);
            edge.type = Image.Type.Simple;
            edge.raycastTarget = false;
            return edge;
        }

        /// <summary>Viewport kenarını anchor ve offset ile yerleştirir.</summary>
        private static void LayoutViewportEdge(Image edge, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            if (edge == null)
                return;

            var r = edge.rectTransform;
            r.anchorMin = anchorMin;
            r.anchorMax = anchorMax;
            r.offsetMin = offsetMin;
            r.offsetMax = offsetMax;
        }

        /// <summary>
        /// Each button spans 0.252 of the frame's width and 0.231 of its height, measured from the
        /// given top-left fractions. With left 0.367 and top -0.043, the anchors run from x 0.367
        /// to 0.619 and from y 0.812 to 1.043. The Image is stored in _miniBtns under key, and
        /// SetMinimapFilterActive recolors it there. Reusing a key overwrites the earlier entry.
        /// </summary>
        private void MkMinimapButton(string key, string asset, Transform frame, float left, float top, Action onClick)
        {
            var sp = Resources.Load<Sprite>("SeaUi/" + asset);
            var go = new GameObject("mini_btn_" + key);
            go.transform.SetParent(frame, false);
            var img = go.AddComponent<Image>();
            if (sp != null)
            {
                img.sprite = sp;
                img.preserveAspect = true;
                img.color = Color.white;
            }
            else
            {
                img.color = new Color(0.2f, 0.16f, 0.08f, 0.9f);
            }

            var rt = img.rectTransform;
            rt.anchorMin = new Vector2(left, 1f - top - 0.231f);
            rt.anchorMax = new Vector2(left + 0.252f, 1f - top);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            var col = btn.colors;
            col.highlightedColor = new Color(1.14f, 1.14f, 1.14f, 1f);
            btn.colors = col;
            btn.onClick.AddListener(() => onClick.Invoke());

            _miniBtns[key] = img;
        }

        /// <summary>
        /// A null sprite makes the image transparent but keeps the previous sprite assigned, so the
        /// sea disappears without leaving stale artwork visible.
        /// </summary>
        public void SetMinimapSea(Sprite sp)
        {
            if (_miniSeaImg == null)
                return;
            if (sp == null)
            {
                _miniSeaImg.color = new Color(1f, 1f, 1f, 0f);
                return;
            }
            _miniSeaImg.sprite = sp;
            _miniSeaImg.color = Color.white;
        }

        /// <summary>
        /// Viewport dikdörtgenini minimap içinde normalize (sol, üst, genişlik, yükseklik) değerlerle yerleştirir.
        /// </summary>
        public void SetMinimapViewportStrokeRect(float left, float top, float width, float height)
        {
            if (_viewportRect == null || _miniInner == null)
                return;

            // Forcing a canvas update makes _miniInner.rect reflect the current layout before it
            // is read. A size of 1 px or less means layout has not happened yet, so the call does
            // nothing rather than placing the rectangle at zero scale.
            Canvas.ForceUpdateCanvases();
            float iw = _miniInner.rect.width;
            float ih = _miniInner.rect.height;
            if (iw <= 1f || ih <= 1f)
                return;

            // Sizes are kept between 0.001 and 1, and the top-left corner is clamped so the
            // rectangle never extends past the right or bottom edge. With width 0.3 and left 0.9,
            // left becomes 0.7; on a 200 px inner area the rectangle starts at x 140 and is 60 px
            // wide.
            width = Mathf.Clamp(width, 0.001f, 1f);
            height = Mathf.Clamp(height, 0.001f, 1f);
            left = Mathf.Clamp(left, 0f, Mathf.Max(0f, 1f - width));
            top = Mathf.Clamp(top, 0f, Mathf.Max(0f, 1f - height));

            float px = width * iw;
            float py = height * ih;

            _viewportRect.pivot = new Vector2(0f, 1f);
            _viewportRect.anchorMin = new Vector2(0f, 1f);
            _viewportRect.anchorMax = new Vector2(0f, 1f);
            _viewportRect.anchoredPosition = new Vector2(left * iw, -top * ih);
            _viewportRect.sizeDelta = new Vector2(px, py);

            // Kenarlar — dikdörtgenin içinde 1.5px kalınlık
            const float viewportBleed = 1.5f;
            // Each edge is stretched along one side with a 1.5 px offset inward. For the top edge,
            // anchors at y 1 with offsetMin.y -1.5 and offsetMax.y 0 give a strip from the top
            // down to 1.5 px below it.
            LayoutViewportEdge(_vpT, new Vector2(0f, 1f), new Vector2(1f, 1f),
                new Vector2(0f, -viewportBleed), new Vector2(0f, 0f));
            LayoutViewportEdge(_vpB, new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(0f, 0f), new Vector2(0f, viewportBleed));
            LayoutViewportEdge(_vpL, new Vector2(0f, 0f), new Vector2(0f, 1f),
                new Vector2(0f, 0f), new Vector2(viewportBleed, 0f));
            LayoutViewportEdge(_vpR, new Vector2(1f, 0f), new Vector2(1f, 1f),
                new Vector2(-viewportBleed, 0f), new Vector2(0f, 0f));
        }

        /// <summary>Oyuncunun minimap noktasını normalize konuma yerleştirir.</summary>
        public void SetMinimapOwnDot(float nx, float ny, bool visible = true)
        {
            if (_miniOwnDot == null || _miniInner == null)
                return;

            if (!visible)
            {
                _miniOwnDot.gameObject.SetActive(false);
                return;
            }

            Canvas.ForceUpdateCanvases();
            float iw = _miniInner.rect.width;
            float ih = _miniInner.rect.height;
            if (iw <= 1f || ih <= 1f)
                return;

            // The marker scales as 11/512 of the inner width, with a floor of 4.5 px. A 512 px
            // inner area gives 11 px, while 150 px would give about 3.2 px and is raised to 4.5.
            float marker = Mathf.Max(4.5f, iw * (11f / 512f));
            _miniOwnDot.rectTransform.sizeDelta = new Vector2(marker, marker);

            _miniOwnDot.gameObject.SetActive(true);
            // Moving the dot last among its siblings keeps it drawn above the islands and the
            // viewport rectangle.
            _miniOwnDot.transform.SetAsLastSibling();

            // Yatay: nx sol→sağ. Dikey: ny okyanus yukarı ⇒ aşağı tersi (+Y Unity yukarı).
            _miniOwnDot.rectTransform.anchoredPosition =
                new Vector2(Mathf.Clamp01(nx) * iw, -Mathf.Clamp01(ny) * ih);
        }

        /// <summary>
        /// Only the treasure and ship buttons depend on mode ("glitters" and "npcs"). The world,
        /// nav and spy buttons reflect whether their panel or modal is currently open. That is why
        /// this method runs after every panel open or close, and any button missing from _miniBtns
        /// is skipped.
        /// </summary>
        public void SetMinimapFilterActive(string mode)
        {
            var active = new Color(1f, 0.96f, 0.7f);
            if (_miniBtns.TryGetValue("treasure", out var tb))
                tb.color = mode == "glitters" ? active : Color.white;
            if (_miniBtns.TryGetValue("ship", out var sb))
                sb.color = mode == "npcs" ? active : Color.white;
            if (_miniBtns.TryGetValue("world", out var wb))
                wb.color = _worldPanel != null && _worldPanel.activeSelf ? active : Color.white;
            if (_miniBtns.TryGetValue("nav", out var nb))
                nb.color = _navPanel != null && _navPanel.activeSelf ? active : Color.white;
            if (_miniBtns.TryGetValue("spy", out var spyBtn))
                spyBtn.color = IsSpyModalOpen ? active : Color.white;
        }

        /// <summary>Casus modalı şu an açık mı?</summary>
        public bool IsSpyModalOpen => _spyOverlay != null && _spyOverlay.activeSelf;

        /// <summary>Public wrapper around PositionWorldMarker.</summary>
        public void PositionWorldMarkerPublic(string label) => PositionWorldMarker(label);

        /// <summary>Dünya haritası açık mı.</summary>
        public bool IsWorldPanelOpen => _worldPanel != null && _worldPanel.activeSelf;

        private void BuildWorldPanel()
        {
            _worldPanel = new GameObject("WorldPanel");
            _worldPanel.transform.SetParent(transform, false);
            _worldPanelRt = _worldPanel.AddComponent<RectTransform>();
            _worldPanelRt.anchorMin = new Vector2(1f, 1f);
            _worldPanelRt.anchorMax = new Vector2(1f, 1f);
            _worldPanelRt.pivot = new Vector2(1f, 1f);
            // The panel is anchored and pivoted at the screen's top-right, so its saved position
            // is an offset from that corner.
            _worldPanelRt.sizeDelta = new Vector2(WorldMapPanelW, WorldMapPanelH);

            // Only the X key is checked. If X is saved but Y is not, Y falls back to -190 on its
            // own.
            if (PlayerPrefs.HasKey(WorldPanelPosXKey))
                _worldPanelRt.anchoredPosition = new Vector2(
                    PlayerPrefs.GetFloat(WorldPanelPosXKey, -10f),
                    PlayerPrefs.GetFloat(WorldPanelPosYKey, -190f));
            else
                _worldPanelRt.anchoredPosition = new Vector2(-10f, -190f);

            var mapSpr = Resources.Load<Sprite>("SeaUi/worldmap");
            var map = MkSpriteImage(_worldPanel.transform, "wm", mapSpr);
            map.preserveAspect = false;
            map.type = Image.Type.Simple;
            map.color = Color.white;
            // The map image takes raycasts because the drag component is attached to it.
            map.raycastTarget = true;
            var mapRt = map.rectTransform;
            mapRt.anchorMin = Vector2.zero;
            mapRt.anchorMax = Vector2.one;
            mapRt.offsetMin = Vector2.zero;
            mapRt.offsetMax = Vector2.zero;

            var markerGo = new GameObject("WmMarker");
            markerGo.transform.SetParent(_worldPanel.transform, false);
            _worldMarker = markerGo.AddComponent<Image>();
            var sp = Resources.Load<Sprite>("SeaUi/worldmap_ship");
            if (sp != null)
            {
                _worldMarker.sprite = sp;
                _worldMarker.color = Color.white;
                _worldMarker.preserveAspect = true;
                _worldMarker.type = Image.Type.Simple;
            }
            else
            {
                _worldMarker.color = new Color(1f, 0.92f, 0.7f, 0.95f);
            }
            var mr = _worldMarker.rectTransform;
            mr.pivot = new Vector2(0.5f, 0.5f);
            mr.sizeDelta = new Vector2(50f, 47f);
            _worldMarker.raycastTarget = false;
            // The ship marker starts hidden and is positioned only through PositionWorldMarker.
            markerGo.SetActive(false);

            BuildWorldMapTagTiles(_worldPanel.transform);
            // The tag root is moved after the ship marker, so tile fog and labels draw above it.
            if (_worldMapTagsRoot != null)
                _worldMapTagsRoot.SetAsLastSibling();

            // The drag component gets the panel's rect and the same two PlayerPrefs keys read
            // above.
            map.gameObject.AddComponent<WorldPanelDrag>().Init(_worldPanelRt, WorldPanelPosXKey, WorldPanelPosYKey);

            _worldPanel.SetActive(false);
        }

        /// <summary>
        /// The three collections are cleared before any tiles are added, so a repeated build does
        /// not keep entries for objects from an earlier one. Owner and siege texts are keyed by the
        /// cell label, so duplicate labels in WorldMapCells would leave only the last tile's texts
        /// in the dictionaries.
        /// </summary>
        private void BuildWorldMapTagTiles(Transform mapParent)
        {
            var root = new GameObject("WorldMapTags");
            root.transform.SetParent(mapParent, false);
            _worldMapTagsRoot = root.AddComponent<RectTransform>();
            _worldMapTagsRoot.anchorMin = Vector2.zero;
            _worldMapTagsRoot.anchorMax = Vector2.one;
            _worldMapTagsRoot.offsetMin = Vector2.zero;
            _worldMapTagsRoot.offsetMax = Vector2.zero;
            _worldMapOwnerTags.Clear();
            _worldMapSiegeTags.Clear();
            _worldMapFogTiles.Clear();

            foreach (var (label, row, col) in WorldMapCells)
            {
                var go = new GameObject("tile_" + label.Replace("/", "_"));
                go.transform.SetParent(_worldMapTagsRoot, false);
                var tile = go.AddComponent<RectTransform>();
                // Row and column are 1-based indexes into percentage tables. For example, a column
                // with left 25 and width 25 and a row with top 10 and height 20 give anchors from
                // (0.25, 0.7) to (0.5, 0.9), measured downward from the top.
                float left = WmColLeft[col - 1] / 100f;
                float w = WmColWidth[col - 1] / 100f;
                float top = WmRowTop[row - 1] / 100f;
                float h = WmRowHeight[row - 1] / 100f;
                tile.anchorMin = new Vector2(left, 1f - top - h);
                tile.anchorMax = new Vector2(left + w, 1f - top);
                tile.offsetMin = tile.offsetMax = Vector2.zero;

                // The tier is the integer before the first slash in the label, for example
                // "3/..." gives 3. It stays 1 when there is no slash, the slash is first, or the
                // prefix does not parse.
                int tier = 1;
                int slash = label.IndexOf('/');
                if (slash > 0 && int.TryParse(label.Substring(0, slash), out var n))
                    tier = n;

                // Each tile gets a hidden 28% black overlay, stored with its tier in
                // _worldMapFogTiles. The tier is computed here and kept only in this list.
                var fogImg = MkImage(go.transform, "fog", new Color(0f, 0f, 0f, 0.28f));
                fogImg.rectTransform.anchorMin = Vector2.zero;
                fogImg.rectTransform.anchorMax = Vector2.one;
                fogImg.rectTransform.offsetMin = fogImg.rectTransform.offsetMax = Vector2.zero;
                fogImg.raycastTarget = false;
                fogImg.gameObject.SetActive(false);
                _worldMapFogTiles.Add((tier, fogImg));

                // Siege and owner texts occupy the same strip at the top of the tile.
                // RefreshWorldMapTags shows at most one of them for a label, and the owner text is
                // placed last so it would draw on top.
                var siegeTag = MkWorldMapTagText(go.transform, "siege", 10, TextAnchor.UpperLeft,
                    WorldMapSiegeColor, wrap: true);
                siegeTag.text = "";
                var siegeTagRt = siegeTag.rectTransform;
                siegeTagRt.anchorMin = new Vector2(0f, 1f);
                siegeTagRt.anchorMax = new Vector2(1f, 1f);
                siegeTagRt.pivot = new Vector2(0f, 1f);
                siegeTagRt.anchoredPosition = new Vector2(0f, -2.1f);
                siegeTagRt.sizeDelta = new Vector2(0f, WorldMapFontPx(10) + 4f);
                siegeTag.raycastTarget = false;
                _worldMapSiegeTags[label] = siegeTag;

                var ownerTag = MkWorldMapTagText(go.transform, "owner", WebWorldMapOwnerFontPx, TextAnchor.UpperLeft,
                    WorldMapOwnerColor, wrap: false);
                ownerTag.text = "";
                var ownerTagRt = ownerTag.rectTransform;
                ownerTagRt.anchorMin = new Vector2(0f, 1f);
                ownerTagRt.anchorMax = new Vector2(1f, 1f);
                ownerTagRt.pivot = new Vector2(0f, 1f);
                ownerTagRt.anchoredPosition = new Vector2(0f, -2.1f);
                ownerTagRt.sizeDelta = new Vector2(0f, WorldMapFontPx(WebWorldMapOwnerFontPx) + 4f);
                ownerTag.raycastTarget = false;
                ownerTag.transform.SetAsLastSibling();
                _worldMapOwnerTags[label] = ownerTag;
            }
        }

        /// <summary>Dünya haritasındaki sahip ve kuşatma etiketlerini yeniler.</summary>
        public void RefreshWorldMapTags()
        {
            if (_worldMapTagsRoot != null)
                _worldMapTagsRoot.SetAsLastSibling();

            // Owner texts keep their GameObject active and switch only Text.enabled. An empty or
            // null owner tag disables the text and clears it.
            foreach (KeyValuePair<string, Text> entry in _worldMapOwnerTags)
            {
                var tag = entry.Value;
                var ownerTag = GetOwnerTagForMapLabel(entry.Key);
                var show = !string.IsNullOrEmpty(ownerTag);
                tag.text = show ? ownerTag : "";
                tag.color = WorldMapOwnerColor;

                tag.fontSize = WorldMapFontPx(WebWorldMapOwnerFontPx);
                tag.gameObject.SetActive(true);
                tag.enabled = show;
                if (show)
                    tag.transform.SetAsLastSibling();
            }

            // A siege tag appears only on cells with no owner tag, wrapped in brackets. An empty
            // owner with siege tag "ABC" shows "[ABC]", while any owner hides the siege text by
            // deactivating its object.
            foreach (KeyValuePair<string, Text> entry in _worldMapSiegeTags)
            {
                var tag = entry.Value;
                var siegeGuildTag = GetSiegeTagForMapLabel(entry.Key);
                var show = string.IsNullOrEmpty(GetOwnerTagForMapLabel(entry.Key)) && !string.IsNullOrEmpty(siegeGuildTag);
                tag.text = show ? "[" + siegeGuildTag + "]" : "";
                tag.fontSize = WorldMapFontPx(10);
                tag.gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// Opening the world panel closes the nav panel, so at most one of them is open after this
        /// call. The marker, tags and fog are refreshed only on opening. The blocker and button
        /// colors are updated last because they read the panels' new active state.
        /// </summary>
        public void ToggleWorldPanel(string currentLabel)
        {
            if (_worldPanel == null)
                return;
            var show = !_worldPanel.activeSelf;
            _worldPanel.SetActive(show);
            if (show && _navPanel != null)
                _navPanel.SetActive(false);
            if (show)
            {
                PositionWorldMarker(currentLabel);
                RefreshWorldMapTags();
                UpdateWorldMapFog(_worldMapPlayerLevel);
            }
            UpdateMinimapPanelBlocker();
            SetMinimapFilterActive(_miniFilterActiveMode);
        }

        public void CloseMinimapPanels()
        {
            if (_navPanel != null)
                _navPanel.SetActive(false);
            if (_worldPanel != null)
                _worldPanel.SetActive(false);
            // The nav button is made clickable again here, since closing panels from the blocker
            // resets it.
            if (_miniBtns.TryGetValue("nav", out var navBtn))
                navBtn.raycastTarget = true;
            UpdateMinimapPanelBlocker();
            SetMinimapFilterActive(_miniFilterActiveMode);
        }

        /// <summary>
        /// Builds the blocker at most once. It is a full-screen, almost transparent image with a
        /// Button that calls CloseMinimapPanels. It starts as the first sibling and inactive, so it
        /// neither draws over nor catches clicks meant for the HUD until a panel opens.
        /// </summary>
        private void EnsureMinimapDismissBlocker()
        {
            if (_minimapDismissBlocker != null)
                return;
            _minimapDismissBlocker = new GameObject("MinimapDismiss");
            _minimapDismissBlocker.transform.SetParent(transform, false);
            var rt = _minimapDismissBlocker.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var img = _minimapDismissBlocker.AddComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0.001f);
            var btn = _minimapDismissBlocker.AddComponent<Button>();
            btn.onClick.AddListener(CloseMinimapPanels);
            _minimapDismissBlocker.transform.SetAsFirstSibling();
            _minimapDismissBlocker.SetActive(false);
        }

        private void UpdateMinimapPanelBlocker()
        {
            if (_minimapDismissBlocker == null)
                return;
            var navOpen = _navPanel != null && _navPanel.activeSelf;
            var worldOpen = _worldPanel != null && _worldPanel.activeSelf;
            var need = navOpen || worldOpen;
            // When a panel is open, the blocker is moved last and then the open panel is moved
            // after it. The panel stays clickable, while a click anywhere else lands on the
            // blocker and closes the panels.
            _minimapDismissBlocker.SetActive(need);
            if (!need)
                return;
            _minimapDismissBlocker.transform.SetAsLastSibling();
            if (worldOpen)
                _worldPanel.transform.SetAsLastSibling();
            else if (navOpen && _navPanel != null)
                _navPanel.transform.SetAsLastSibling();
            else if (navOpen && _minimapFrameRt != null)
                _minimapFrameRt.transform.SetAsLastSibling();
        }

        private void SyncNavInputsFromCurrentCoord()
        {
            // Fills the nav inputs from the last coordinate label, such as "12/ab", upper-cased
            // and split at the first slash. Without a slash, nothing changes.
            if (_navH == null || _navV == null || string.IsNullOrEmpty(_lastCoordLabel))
                return;
            var t = _lastCoordLabel.Trim().ToUpperInvariant();
            var slash = t.IndexOf('/');
            if (slash < 0)
                return;
            var hPart = t.Substring(0, slash).Trim();
            var vPart = t.Substring(slash + 1).Trim();
            if (hPart.Length > 0)
            {
                // The horizontal part keeps its last two characters or is zero-padded, and the
                // vertical part keeps its first two. "5/C" gives "05" and "C", and "123/ABC" gives
                // "23" and "AB".
                _navH.text = hPart.Length >= 2
                    ? hPart.Substring(hPart.Length - 2)
                    : hPart.PadLeft(2, '0');
            }

            if (vPart.Length > 0)
                _navV.text = vPart.Length > 2 ? vPart.Substring(0, 2) : vPart;
        }

        private void SubmitNavCoord()
        {
            if (_navH == null || _navV == null)
                return;
            // Non-digits are removed from the horizontal input, and everything except A-Z and 0-9
            // is removed from the upper-cased vertical input. If either part ends up empty, a
            // toast is shown and nothing is sent.
            var hDigits = Regex.Replace(_navH.text ?? "", @"\D", "");
            var vAlnum = Regex.Replace((_navV.text ?? "").ToUpperInvariant(), @"[^A-Z0-9]", "");
            if (hDigits.Length == 0 || vAlnum.Length == 0)
            {
                ShowToast("Koordinat gir: örn. 50 / AA", 3f, false);
                return;
            }

            // The horizontal value keeps its last two digits and is padded to two, and the
            // vertical value keeps its first two characters. For example, "7" and "ab!" give h 7
            // and "AB", while "123" and "XYZ" give h 23 and "XY".
            if (hDigits.Length > 2)
                hDigits = hDigits.Substring(hDigits.Length - 2);
            hDigits = hDigits.PadLeft(2, '0');
            if (vAlnum.Length > 2)
                vAlnum = vAlnum.Substring(0, 2);

            if (!int.TryParse(hDigits, out var h))
                h = 0;
            OnNavigateCoord?.Invoke(h, vAlnum);
        }

        /// <summary>Seçenek geri dönüşünde işaretli minimap butonunda yeniden render için.</summary>
        public void RememberMinimapFilterMode(string mode) => _miniFilterActiveMode = mode;
    }
}
