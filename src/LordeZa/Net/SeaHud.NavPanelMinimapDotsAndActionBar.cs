/*
 * Builds and drives part of a sea-mode HUD: a world-map fog overlay and position marker, a
 * navigation panel with two coordinate inputs, pooled minimap dots with optional outline rings,
 * and a bottom action bar whose slots raise events or open submenus. The Build methods create the
 * UI objects and keep references to them in fields. The public setters (UpdateWorldMapFog,
 * SetMinimap, SetCoord, SetActionSlotIcon) then only restyle, reposition or show and hide those
 * stored objects. Lock, minimized and drag-position state for each submenu is kept in dictionaries
 * keyed by slot key, so it outlives the submenu object when RefreshOpenActionSubmenu destroys and
 * rebuilds it.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace LordeZa.Net
{
    public partial class SeaHud : MonoBehaviour
    {
        /// <summary>
        /// Each fog entry pairs a required level (Item1) with an image (Item2). A tile is shown as
        /// a 0.28-alpha black veil while the player's level is below the requirement, and hidden
        /// otherwise. The level is clamped up to 1 first, so a playerLevel of 0 unlocks tiles that
        /// require level 1 but keeps level-2 tiles fogged. Null images are skipped without stopping
        /// the loop.
        /// </summary>
        public void UpdateWorldMapFog(int playerLevel)
        {
            _worldMapPlayerLevel = Mathf.Max(1, playerLevel);
            foreach (var kv in _worldMapFogTiles)
            {
                int gridReq = kv.Item1;
                Image fog = kv.Item2;
                if (fog == null)
                    continue;
                bool locked = _worldMapPlayerLevel < gridReq;
                fog.color = locked ? new Color(0f, 0f, 0f, 0.28f) : new Color(0f, 0f, 0f, 0f);
                fog.gameObject.SetActive(locked);
            }
        }

        /// <summary>
        /// Both anchors collapse onto the normalized point and anchoredPosition is zeroed, so the
        /// marker's centre sits exactly at that fraction of its parent's rect, whatever the
        /// parent's size. A label that can't be mapped hides the marker.
        /// </summary>
        private void PositionWorldMarker(string label)
        {
            if (_worldMarker == null)
                return;
            float xn;
            float yn;
            if (!TryGetWorldMapPos(label, out xn, out yn))
            {
                _worldMarker.gameObject.SetActive(false);
                return;
            }

            _worldMarker.gameObject.SetActive(true);
            RectTransform mrt = _worldMarker.rectTransform;
            mrt.anchorMin = new Vector2(xn, yn);
            mrt.anchorMax = new Vector2(xn, yn);
            mrt.pivot = new Vector2(0.5f, 0.5f);
            mrt.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Parses a "a/b" label into a grid row and column, then into normalized map coordinates
        /// taken from fixed percentage tables. The outputs are set to 0.5 even when it returns
        /// false. Text after the slash must parse whole, so "2/3/4" fails. Example: "2/3" gives row
        /// 8 and column 3, so x = 60.2/100 = 0.602 and y = 1 - 73.52/100 = 0.2648.
        /// </summary>
        private static bool TryGetWorldMapPos(string label, out float xNorm, out float yNorm)
        {
            xNorm = yNorm = 0.5f;
            if (string.IsNullOrEmpty(label))
                return false;
            int slash = label.IndexOf('/');
            if (slash < 0)
                return false;
            int a;
            int b;
            if (!int.TryParse(label.Substring(0, slash), out a))
            return false;
            if (!int.TryParse(label.Substring(slash + 1), out b))
            return false;
            int gridR;
            int gridC;
            // Labels "1/b" to "3/b" map straight onto grid rows 9 down to 7. Every other label has
            // to appear in UpperTierCellByLabel, or the marker is hidden.
            if (a >= 1 && a <= 3)
            {
                gridR = 10 - a;
                gridC = b;
            }
            else
            {
                System.ValueTuple<int, int> st;
                if(UpperTierCellByLabel.TryGetValue(label, out st))
            {
                    gridR = st.Item1;
                    gridC = st.Item2;
                }
                else
            {
                    return false;
                }
            }
            // This guards the array lookups below. It rejects columns outside 1–4 (such as "1/5")
            // and any upper-tier table entry that falls off the 9x4 grid.
            if (gridR < 1 || gridR > 9 || gridC < 1 || gridC > 4)
            {
                return false;
            }
            float[] colX = { 20.04f, 40.03f, 60.2f, 80.29f };
            float[] rowY = { 15.57f, 23.91f, 32.18f, 40.51f, 48.73f, 56.85f, 65.14f, 73.52f, 81.79f };
            xNorm = colX[gridC - 1] / 100f;
            // The row percentages count downward from the top, so they are subtracted from 1 to
            // match Unity's bottom-origin anchor space.
            yNorm = 1f - rowY[gridR - 1] / 100f;
            return true;
        }

        /// <summary>
        /// Creates the top-right navigation panel at a fixed width of 193. Its height follows the
        /// sprite's aspect ratio, so a 386x176 sprite gives 193*176/386 = 88. Without the sprite,
        /// the height falls back to 88 and a flat dark background is used. The panel is left
        /// inactive, and ToggleNavPanel shows it.
        /// </summary>
        private void BuildNavPanel()
        {
            _navPanel = new GameObject("NavPanel");
            _navPanel.transform.SetParent(transform, false);
            RectTransform prt = _navPanel.AddComponent<RectTransform>();
            prt.anchorMax = prt.anchorMin = new Vector2(1f, 1f); prt.pivot = new Vector2(0.5f, 1f);
            float panelX = -98.48f;
            prt.anchoredPosition = new Vector2(panelX, -266f);
            var navArt = Resources.Load<Sprite>("SeaUi/nav_menu");
            float navW = 193f;
            float navH = navArt != null && navArt.rect.width > 0f
                ? navW * (navArt.rect.height / navArt.rect.width)
                : 88f;
            prt.sizeDelta = new Vector2(navW, navH);
            if (navArt != null)
            {
                var navBg = MkSpriteImage(_navPanel.transform, "navArt", navArt);
                navBg.preserveAspect = true;
                navBg.raycastTarget = false;
                var navBgRt = navBg.rectTransform;
                navBgRt.anchorMin = Vector2.zero;
                navBgRt.anchorMax = Vector2.one;
                navBgRt.offsetMin = Vector2.zero;
                navBgRt.offsetMax = Vector2.zero;
            }
            else
            {
                var bg = _navPanel.AddComponent<Image>();
                bg.color = new Color(0.06f, 0.05f, 0.03f, 0.96f);
            }

            var controlsHost = new GameObject("NavControls");
            controlsHost.transform.SetParent(_navPanel.transform, false);
            _navControlsRt = controlsHost.AddComponent<RectTransform>();
            // The controls host covers the upper 65% of the panel, leaving the bottom 35% to the
            // background art.
            _navControlsRt.anchorMin = new Vector2(0f, 0.35f);
            _navControlsRt.anchorMax = new Vector2(1f, 1f);
            _navControlsRt.offsetMin = _navControlsRt.offsetMax = Vector2.zero;

            _navH = MkNavInput(controlsHost.transform, "00", new Vector2(-24f, -4f), true);
            _navV = MkNavInput(controlsHost.transform, "AA", new Vector2( 6f, -4f), false);
            var goBtn = MakeSmallButton(controlsHost.transform, "GO", new Vector2(50f, -4f), new Vector2(0.5f, 0.5f));
            goBtn.GetComponent<RectTransform>().sizeDelta = new Vector2(36f, 22f);
            // The GO button and Enter in either field all funnel into SubmitNavCoord.
            goBtn.onClick.AddListener(() => SubmitNavCoord());
            _navH.onSubmit.AddListener((_) => SubmitNavCoord());
            _navV.onSubmit.AddListener((_) => SubmitNavCoord());
            // The horizontal field keeps digits only and keeps the last two typed, so "123"
            // becomes "23". Writing the cleaned text back fires onValueChanged again. That second
            // pass finds the text already clean, and the inequality check ends the loop.
            _navH.onValueChanged.AddListener((v) =>
            {
                if (_navH == null)
                    return;
                string cleaned = Regex.Replace(v ?? "", @"\D", "");
                if (cleaned.Length > 2)
                    cleaned = cleaned.Substring(cleaned.Length - 2);
                if (_navH.text != cleaned)
                    _navH.text = cleaned;
            });
            // The vertical field is uppercased and reduced to letters and digits. Unlike the
            // horizontal field, it keeps the first two characters, so "a-b9" becomes "AB". The
            // inequality check stops the re-entry caused by assigning text.
            _navV.onValueChanged.AddListener((v) =>
            {
                if (_navV == null)
                    return;
                string raw = (v ?? "").ToUpperInvariant();
                string cleaned = Regex.Replace(raw, @"[^A-Z0-9]", "");
                if (cleaned.Length > 2)
                    cleaned = cleaned.Substring(0, 2);
                if (_navV.text != cleaned)
                    _navV.text = cleaned;
            });
            _navPanel.SetActive(false);
        }

        /// <summary>
        /// Flips the nav panel's visibility. Showing it closes the world panel, raises the panel
        /// and its controls to draw last, turns off raycasts on the minimap "nav" button, and fills
        /// the inputs from the current coordinate. Hiding it turns those raycasts back on. Both
        /// paths then refresh the minimap blocker and reapply the current filter mode.
        /// </summary>
        public void ToggleNavPanel()
        {
            if (_navPanel == null)
            {
                return;
            }

            bool show = !_navPanel.activeSelf;
            _navPanel.SetActive(show);
            if (show)
            {
                if (_worldPanel != null)
                {
                    _worldPanel.SetActive(false);
                }

                // Being last among its siblings makes the panel draw above them and receive
                // pointer events first.
                _navPanel.transform.SetAsLastSibling();
                if (_navControlsRt != null)
                {
                    _navControlsRt.SetAsLastSibling();
                }

                Image navBtn;
                if (_miniBtns.TryGetValue("nav", out navBtn))
                {
                    navBtn.raycastTarget = false;
                }

                SyncNavInputsFromCurrentCoord();
            }
            else
            {
                Image navBtn;
                if (_miniBtns.TryGetValue("nav", out navBtn))
                {
                    navBtn.raycastTarget = true;
                }
            }

            UpdateMinimapPanelBlocker();
            SetMinimapFilterActive(_miniFilterActiveMode);
        }

        /// <summary>
        /// Builds one two-character input. A near-invisible 0.01-alpha image acts as its target
        /// graphic, so the field has a rect and a transition target without any visible box. The
        /// typed text and the placeholder share a colour and a 2 px side inset, and the placeholder
        /// is drawn at 0.45 alpha. The numeric variant uses IntegerNumber content type, which the
        /// horizontal digit filter in BuildNavPanel backs up.
        /// </summary>
        private InputField MkNavInput(Transform parent, string ph, Vector2 pos, bool numericOnly)
        {
            var go = new GameObject("navin");
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.color = new Color(0, 0, 0, 0.01f);
            var rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f); rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(40f, 24f);
            var input = go.AddComponent<InputField>();
            input.contentType = numericOnly ? InputField.ContentType.IntegerNumber : InputField.ContentType.Standard;
            input.lineType = InputField.LineType.SingleLine;
            input.characterLimit = 2;

            var txt = MkText(go.transform, "t", 14, TextAnchor.MiddleCenter, NavInputColor);
            var trt = txt.rectTransform;
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(2f, 0f); trt.offsetMax = new Vector2(-2f, 0f);
            var placeholder = MkText(go.transform, "p", 14, TextAnchor.MiddleCenter, new Color(NavInputColor.r, NavInputColor.g, NavInputColor.b, 0.45f));
            placeholder.text = ph;
            var placeholderRt = placeholder.rectTransform;
            placeholderRt.anchorMin = Vector2.zero; placeholderRt.anchorMax = Vector2.one;
            placeholderRt.offsetMin = new Vector2(2f, 0f); placeholderRt.offsetMax = new Vector2(-2f, 0f);
            input.textComponent = txt; input.placeholder = placeholder;
            input.targetGraphic = img;
            return input;
        }

        /// <summary>
        /// The anchor is also used as the pivot, so pos is measured from that anchor point on the
        /// parent. The default size is 46x26, and callers may resize afterwards, as the GO button
        /// does to 36x22.
        /// </summary>
        private Button MakeSmallButton(Transform parent, string label, Vector2 pos, Vector2 anchor)
        {
            var go = new GameObject("sbtn");
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.color = new Color(0.45f, 0.30f, 0.10f, 1f);
            var rt = img.rectTransform;
            rt.anchorMin = anchor; rt.anchorMax = anchor; rt.pivot = anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(46f, 26f);
            var t = MkText(go.transform, "l", 12, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.7f));
            t.text = label;
            var trt = t.rectTransform; trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero; trt.offsetMax = Vector2.zero;
            var btn = go.AddComponent<Button>(); btn.targetGraphic = img;
            return btn;
        }

        /// <summary>
        /// Forces a canvas layout pass first, so the rect reports sizes after any pending layout
        /// changes rather than stale ones. When the inner minimap is missing, it falls back to a
        /// 96.38 square.
        /// </summary>
        public void GetMinimapInnerSize(out float w, out float h)
        {
            Canvas.ForceUpdateCanvases();
            if (_miniInner == null)
            {
                w = 96.380005f;
                h = w;
                return;
            }

            w = _miniInner.rect.width;
            h = _miniInner.rect.height;
        }

        /// <summary>
        /// Reuses pooled dot images by index and only creates new ones when the list is longer than
        /// the pool. Pool entries past the list length are hidden and their rings are cleared.
        /// Normalized positions are clamped to 0–1 and scaled by the inner rect. Y is negated
        /// because dots are anchored top-left, so nx 0.5, ny 0.25 in a 100x80 rect lands at (50,
        /// -20). Boss hits are rebuilt on every call and keep the unclamped nx/ny.
        /// </summary>
        public void SetMinimap(List<MiniDot> dots)
        {
            if (_miniInner == null)
            {
                return;
            }

            RefreshIslandLandMarkerPositions();

            float iw = _miniInner.rect.width;
            float ih = _miniInner.rect.height;
            _bossHits.Clear();
            for (int i = 0; i < dots.Count; i++)
            {
                MiniDot d = dots[i];
                Image dot = i < _miniDots.Count ? _miniDots[i] : MakeMiniDot();
                dot.gameObject.SetActive(true);
                dot.color = d.color;
                RectTransform rt = dot.rectTransform;
                rt.sizeDelta = new Vector2(d.size, d.size);
                float px = Mathf.Clamp01(d.nx) * iw;
                float py = -Mathf.Clamp01(d.ny) * ih;
                rt.anchoredPosition = new Vector2(px, py);
                ApplyMiniDotRing(dot, d.ring, d.size);
                if (d.isBoss)
                {
                    _bossHits.Add(new MinimapBossHit { nx = d.nx, ny = d.ny, worldX = d.worldX, worldY = d.worldY });
                }
            }
            for (int j = dots.Count; j < _miniDots.Count; j++)
            {
                _miniDots[j].gameObject.SetActive(false);
                ApplyMiniDotRing(_miniDots[j], 0, 0f);
            }
        }

        /// <summary>
        /// A ring style of 0 or below disables the Outline component but keeps it for reuse. Style
        /// 1 draws a 2 px ring in the leader colour, and style 2 a 5 px ring in the selected
        /// colour. Any other positive value, such as 3, draws a 5 px ring in the followed colour.
        /// </summary>
        private void ApplyMiniDotRing(Image dot, int ringStyle, float innerSize)
        {
            if (dot == null)
            {
                return;
            }

            Outline outline = dot.GetComponent<Outline>();
            if (ringStyle <= 0)
            {
                if (outline != null)
                {
                    outline.enabled = false;
                }

                return;
            }

            if (outline == null)
            {
                outline = dot.gameObject.AddComponent<Outline>();
            }

            outline.enabled = true;
            float inset = ringStyle == 1 ? 2f : 5f;
            outline.effectDistance = new Vector2(inset, -inset);
            outline.effectColor = ringStyle == 2
                ? MINI_RING_SELECTED
                : (ringStyle == 1 ? MINI_RING_LEADER : MINI_RING_FOLLOWED);
            outline.useGraphicAlpha = true;
        }

        /// <summary>
        /// The dot is anchored to the top-left corner to match SetMinimap's negative-y placement.
        /// It ignores raycasts so it can't swallow minimap clicks. Adding it to _miniDots keeps the
        /// pool index equal to the dot's list index.
        /// </summary>
        private Image MakeMiniDot()
        {
            var dot = MkImage(_miniInner, "dot", Color.white);
            var rt = dot.rectTransform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            dot.type = Image.Type.Simple;
            dot.raycastTarget = false;
            _miniDots.Add(dot);
            return dot;
        }

        /// <summary>
        /// The last label is remembered (null stored as empty) even when no text element exists.
        /// The visible text is written only when it differs.
        /// </summary>
        public void SetCoord(string txt)
        {
            _lastCoordLabel = txt ?? "";
            if (_coordText != null && _coordText.text != txt)
            {
                _coordText.text = txt;
            }
        }

        /// <summary>
        /// Builds the bottom-centre action bar, 364 wide and raised 8 px. Each slot from Slots
        /// spans its own normalized left and width, and every slot shares one vertical band from
        /// 0.1288 to 0.8717 of the bar's height. Missing icon art falls back to a tinted plain
        /// image. artCount tallies only the icons that loaded, for the log line.
        /// </summary>
        private void BuildActionMenu()
        {
            var bgSprite = Resources.Load<Sprite>("SeaUi/act_bg");
            float actionBarW = 364f;
            float actionBarH = 49.256878f;
            var menu = bgSprite != null
                ? MkSpriteImage(transform, "ActionMenu", bgSprite)
                : MkImage(transform, "ActionMenu", new Color(0.1f, 0.08f, 0.04f, 0.9f));
            var mrt = menu.rectTransform;
            mrt.anchorMin = new Vector2(0.5f, 0f);
            mrt.anchorMax = new Vector2(0.5f, 0f);
            mrt.pivot = new Vector2(0.5f, 0f);
            mrt.anchoredPosition = new Vector2(0f, 8f);
            mrt.sizeDelta = new Vector2(actionBarW, actionBarH);

            int artCount = 0;
            foreach (var sp in Slots)
            {
                var iconSprite = Resources.Load<Sprite>("SeaUi/" + sp.asset);
                var slot = iconSprite != null
                    ? MkSpriteImage(menu.transform, "act_" + sp.key, iconSprite)
                    : MkImage(menu.transform, "act_" + sp.key, new Color(0.2f, 0.16f, 0.08f, 0.9f));
                var srt = slot.rectTransform;
                float slotTop = 0.8717f;
                float slotBot = slotTop - 0.7429f;
                srt.anchorMin = new Vector2(sp.left, slotBot);
                srt.anchorMax = new Vector2(sp.left + sp.width, slotTop);
                srt.offsetMin = srt.offsetMax = Vector2.zero;
                if (iconSprite != null)
                {
                    artCount++;
                }

                // Four keys raise events directly. The five listed submenu keys toggle a submenu
                // anchored at their slot and are registered in _actionSlotBtns so
                // OpenActionSubmenuByKey can find them. Any other key gets no Button and is dimmed
                // to 0.82 alpha.
                switch (sp.key)
                {
                    case "attack":
                        slot.gameObject.AddComponent<Button>().onClick
                            .AddListener(() => { OnFirePressed?.Invoke(); });
                        // The radial reload overlay starts empty (fillAmount 0) and sweeps
                        // counter-clockwise from the top (Radial360 origin 2). It is kept in
                        // _attackReloadFill so other code can drive the fill.
                        var fill = MkImage(slot.transform, "reload_fill", new Color(0f, 0f, 0f, 0.55f));
                        fill.sprite = _white;
                        fill.type = Image.Type.Filled;
                        fill.fillMethod = Image.FillMethod.Radial360;
                        fill.fillOrigin = 2;
                        fill.fillClockwise = false;
                        fill.fillAmount = 0f;
                        var frt = fill.rectTransform;
                        frt.anchorMin = Vector2.zero;
                        frt.anchorMax = Vector2.one;
                        frt.offsetMin = frt.offsetMax = Vector2.zero;
                        _attackReloadFill = fill;
                        break;
                    case "board":
                        slot.gameObject.AddComponent<Button>().onClick
                            .AddListener(() => { OnBoardPressed?.Invoke(); });
                        break;
                    case "stopattack":
                        slot.gameObject.AddComponent<Button>().onClick.AddListener(() => { OnCancelPressed?.Invoke(); });
                        break;
                    case "repair":
                        slot.gameObject.AddComponent<Button>().onClick
                            .AddListener(() => { OnRepairPressed?.Invoke(); });
                        break;
                    case "voodoo":
                    case "cannonball":
                    case "harpoon":
                    case "firework":
                    case "item":
                        // The key and rect are copied into locals that each listener captures, so
                        // every slot's click opens its own submenu at its own position.
                        string menuKey = sp.key;
                        RectTransform anchorRt = srt;
                        slot.gameObject.AddComponent<Button>().onClick.AddListener(() => ToggleActionSubmenu(menuKey, anchorRt));
                        _actionSlotBtns[menuKey] = anchorRt;
                        break;
                    default:
                        slot.color = new Color(1f, 1f, 1f, 0.82f);
                        break;
                }

                // Only the cannonball and harpoon slots get a quantity label and an overlay icon.
                // SetActionSlotIcon can target only these two.
                if (sp.key == "cannonball")
                {
                    _cannonQty = MkQty(slot.transform);
                    _cannonSlotIcon = MkActionSlotIcon(slot.transform);
                }

                if (sp.key == "harpoon")
                {
                    _harpoonQty = MkQty(slot.transform);
                    _harpoonSlotIcon = MkActionSlotIcon(slot.transform);
                }

                if (sp.key == "repair")
                {
                    // The lock overlay covers the whole repair slot and starts fully transparent.
                    // It gets a sprite only if _lockSprite was loaded.
                    _repairLock = MkImage(slot.transform, "lock", new Color(1f, 1f, 1f, 0f));
                    if (_lockSprite != null)
                    {
                        _repairLock.sprite = _lockSprite;
                        _repairLock.type = Image.Type.Simple;
                    }

                    var lrt = _repairLock.rectTransform;
                    lrt.anchorMin = Vector2.zero;
                    lrt.anchorMax = Vector2.one;
                    lrt.offsetMin = Vector2.zero;
                    lrt.offsetMax = Vector2.zero;
                }
            }

            Debug.Log($"ACTION_PANEL_PARITY_RENDERED bar=15_bgmenu buttons={Slots.Length} realArt={artCount}/10 (attack/board/cancel/repair aktif; cannon/harpoon/firework/voodoo/item/inventory submenu->görsel)");
        }

        /// <summary>
        /// The quantity text sits bottom-centred at size 11 and is lifted 2 px by shifting both
        /// offsets equally, so its size is unchanged. A 1 px dark drop shadow is added under it.
        /// </summary>
        private Text MkQty(Transform parent)
        {
            var qty = MkText(parent, "qty", 11, TextAnchor.LowerCenter, TextWhite);
            qty.rectTransform.anchorMin = Vector2.zero;
            qty.rectTransform.anchorMax = Vector2.one;
            qty.rectTransform.offsetMin = new Vector2(0f, 2f);
            qty.rectTransform.offsetMax = new Vector2(0f, 2f);
            var shQty = qty.gameObject.AddComponent<Shadow>();
            shQty.effectColor = new Color(0f, 0f, 0f, 0.9f);
            shQty.effectDistance = new Vector2(1f, -1f);
            return qty;
        }

        /// <summary>
        /// The icon is inset to 12–88% of the slot's width and 18–82% of its height. It starts at
        /// zero alpha, so it stays invisible until SetActionSlotIcon assigns a sprite and sets it
        /// to white.
        /// </summary>
        private Image MkActionSlotIcon(Transform parent)
        {
            var go = new GameObject("slot_icon");
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.preserveAspect = true;
            img.raycastTarget = false;
            var rt = img.rectTransform;
            rt.anchorMin = new Vector2(0.12f, 0.18f);
            rt.anchorMax = new Vector2(0.88f, 0.82f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            img.color = new Color(1f, 1f, 1f, 0f);
            return img;
        }

        /// <summary>
        /// Only "cannonball" and "harpoon" have targets, so other keys are ignored. An empty path
        /// clears the icon and hides it. Otherwise the sprite loads through _assets with a
        /// callback. A failed load leaves the previous icon in place, and the callback rechecks
        /// target in case the image was destroyed while loading. Without _assets, nothing changes.
        /// </summary>
        public void SetActionSlotIcon(string key, string iconPath)
        {
            var target = key == "cannonball" ? _cannonSlotIcon : (key == "harpoon" ? _harpoonSlotIcon : null);
            if (target == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(iconPath))
            {
                target.sprite = null;
                target.color = new Color(1f, 1f, 1f, 0f);
                return;
            }

            if (_assets == null)
            {
                return;
            }

            _assets.GetSprite(iconPath, sp =>
            {
                if (sp != null && target != null)
                {
                    target.sprite = sp;
                    target.color = Color.white;
                }
            });
        }

        /// <summary>
        /// An empty key, or a key with no stored entry, counts as unlocked. IsSubmenuMinimized
        /// below treats missing keys the same way.
        /// </summary>
        private bool IsSubmenuLocked(string key)
        {
            return !string.IsNullOrEmpty(key) && _submenuLocked.TryGetValue(key, out var v) && v;
        }

        private bool IsSubmenuMinimized(string key)
        {
            return !string.IsNullOrEmpty(key) && _submenuMinimized.TryGetValue(key, out var v) && v;
        }

        /// <summary>
        /// A locked submenu survives ordinary close calls, and only force = true removes it. Every
        /// reference into the destroyed hierarchy is nulled and the cooldown fills are cleared, so
        /// later updates see no open submenu. Unity's Destroy takes effect at the end of the frame.
        /// </summary>
        public void CloseActionSubmenu(bool force = false)
        {
            if (_actionSubmenu == null)
            {
                return;
            }

            if (!force && IsSubmenuLocked(_actionSubmenuKey))
            {
                return;
            }

            Destroy(_actionSubmenu);
            _actionSubmenu = null;
            _actionSubmenuList = null;
            _actionSubmenuTitleText = null;
            _actionSubmenuStickyIcon = null;
            _actionSubmenuKey = null;
            _actionSubmenuRowCount = 0;
            _submenuCooldownFills.Clear();
        }

        /// <summary>
        /// Keys that BuildActionMenu did not register as submenu slots are ignored.
        /// </summary>
        public void OpenActionSubmenuByKey(string key)
        {
            RectTransform anchor;
            if (_actionSlotBtns.TryGetValue(key, out anchor))
            {
                ToggleActionSubmenu(key, anchor);
            }
        }

        /// <summary>
        /// Rebuilds the open submenu in place. It records the lock and minimized flags, saves the
        /// current position if the submenu was ever dragged or is being dragged, force-closes the
        /// submenu (so a lock can't block it), writes the flags back, and reopens it through
        /// ToggleActionSubmenu at the same anchor.
        /// </summary>
        public void RefreshOpenActionSubmenu()
        {
            if (_actionSubmenu == null || string.IsNullOrEmpty(_actionSubmenuKey))
            {
                return;
            }

            string key = _actionSubmenuKey;
            RectTransform anchor;
            if (!_actionSlotBtns.TryGetValue(key, out anchor))
            {
                return;
            }

            bool locked = IsSubmenuLocked(key);
            bool minimized = IsSubmenuMinimized(key);
            var rt = _actionSubmenu.GetComponent<RectTransform>();
            if (rt != null && (_submenuDraggedKeys.Contains(key) || _submenuIsDragging))
            {
                _submenuDragPos[key] = rt.anchoredPosition;
                _submenuDraggedKeys.Add(key);
            }

            CloseActionSubmenu(true);
            _submenuCooldownFills.Clear();
            _submenuLocked[key] = locked;
            _submenuMinimized[key] = minimized;
            ToggleActionSubmenu(key, anchor);
        }

        /// <summary>
        /// A locked submenu's title gets a slightly deeper gold tint. The sticky-button sprite
        /// loads asynchronously, and the callback rechecks the field because the submenu may close
        /// before loading finishes.
        /// </summary>
        private void UpdateSubmenuLockVisual()
        {
            if (_actionSubmenuTitleText != null)
            {
                _actionSubmenuTitleText.color = IsSubmenuLocked(_actionSubmenuKey)
                    ? new Color(0.97f, 0.85f, 0.53f, 1f)
                    : new Color(0.98f, 0.92f, 0.74f, 1f);
            }

            if (_actionSubmenuStickyIcon == null || _assets == null)
            {
                return;
            }

            string path = IsSubmenuLocked(_actionSubmenuKey)
                ? "ui/submenu/175_stickyBtn_bmpref1.png"
                : "ui/submenu/174_stickyBtn_bmpref0.png";
            _assets.GetSprite(path, sp =>
            {
                if (sp != null && _actionSubmenuStickyIcon != null)
                {
                    _actionSubmenuStickyIcon.sprite = sp;
                }
            });
        }

        /// <summary>
        /// The height is rows times SubmenuRowH, capped at SubmenuMaxListH. A minimized list, or
        /// zero or negative rows, takes no height.
        /// </summary>
        private float CalcSubmenuListHeight(int rowCount, bool minimized)
        {
            if (minimized || rowCount <= 0)
            {
                return 0f;
            }

            return Mathf.Min(rowCount * SubmenuRowH, SubmenuMaxListH);
        }

        /// <summary>
        /// Empty keys are ignored, so positions are stored only for a real slot key.
        /// </summary>
        private void SaveSubmenuDragPosition(string key, Vector2 pos)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            _submenuDragPos[key] = pos;
            _submenuDraggedKeys.Add(key);
        }

        /// <summary>
        /// The key is marked as dragged as soon as dragging starts. RefreshOpenActionSubmenu can
        /// then capture the live position even before the drag ends.
        /// </summary>
        private void BeginSubmenuDrag(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            _submenuIsDragging = true;
            _submenuDraggedKeys.Add(key);
        }

        /// <summary>
        /// After a real move, a suppression deadline is set 0.16 s ahead in unscaled time. This
        /// keeps the deadline independent of Time.timeScale and lets the release that ends a drag
        /// be told apart from a toggle click.
        /// </summary>
        private void EndSubmenuDrag(string key, Vector2 pos, bool moved)
        {
            _submenuIsDragging = false;
            SaveSubmenuDragPosition(key, pos);
            if (moved)
            {
                _submenuSuppressToggleUntil = Time.unscaledTime + 0.16f;
            }
        }

        /// <summary>
        /// The height is the title plus the list, and the list part is dropped when minimized. The
        /// row count is raised to at least 1, so an empty list still reserves one row of height.
        /// </summary>
        private void RefreshSubmenuHeight()
        {
            if (_actionSubmenu == null)
            {
                return;
            }

            var rt = _actionSubmenu.GetComponent<RectTransform>();
            int rows = Mathf.Max(1, _actionSubmenuRowCount);
            float height = SubmenuTitleH;
            if (!IsSubmenuMinimized(_actionSubmenuKey))
            {
                height += CalcSubmenuListHeight(rows, false);
            }

            rt.sizeDelta = new Vector2(SubmenuW, height);
        }

        /// <summary>
        /// The list object's visibility follows the minimized flag, and the total height is then
        /// recalculated to match.
        /// </summary>
        private void ApplySubmenuMinimizedVisual()
        {
            if (_actionSubmenuList != null)
            {
                _actionSubmenuList.SetActive(!IsSubmenuMinimized(_actionSubmenuKey));
            }

            RefreshSubmenuHeight();
        }
    }
}
