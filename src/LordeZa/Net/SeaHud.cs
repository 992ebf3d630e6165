/*
 * Builds Unity uGUI widgets in code and uses them to assemble the market modal. The helpers each
 * create a small GameObject tree parented with worldPositionStays false. They style it with the
 * shared _font and SeaMenuTheme colours and return the components the caller may reposition.
 * BuildMarketModal gets a frame from MakeModalFrame, adds a tab bar from MakeTabBar, then fills
 * the items, auction and black-market tab contents by position. It keeps the resulting texts,
 * inputs, buttons and scroll contents in fields and wires the search, buy and code-redeem controls
 * to handlers and events.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LordeZa.Net
{
    public partial class SeaHud : MonoBehaviour
    {
        /// <summary>
        /// Anchors and pivot at zero mean x and y are measured from the parent's bottom-left
        /// corner. The market modal overrides these anchors afterwards. _font must already be set,
        /// since both child Text components read it here.
        /// </summary>
        InputField MakeInputField(Transform parent, float x, float y, float w, float h, string placeholder = "...")
        {
            var go       = new GameObject("IF");
            // Passing false keeps the local layout instead of preserving the world position, so
            // the new object takes on its parent's canvas scale.
            go.transform.SetParent(parent, false);
            // Siyah zemin (UI_przedmiot_wpisz_nazwe)
            go.AddComponent<Image>().color = new Color(0.12f, 0.10f, 0.07f, 1f);
            // GetComponent finds a RectTransform here because adding a uGUI Image requires one, so
            // Unity added it with the Image.
            var rt       = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot     = Vector2.zero;
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            var phGo     = new GameObject("PH");
            phGo.transform.SetParent(go.transform, false);
            // The placeholder and the text child both stretch over the field with a 6 px
            // horizontal and 2 px vertical inset, so typed text and placeholder occupy the same
            // box.
            var phRt     = phGo.AddComponent<RectTransform>();
            phRt.anchorMin = Vector2.zero; phRt.anchorMax = Vector2.one;
            phRt.offsetMin = new Vector2(6, 2); phRt.offsetMax = new Vector2(-6, -2);
            var ph       = phGo.AddComponent<Text>();
            ph.font      = _font;
            ph.fontSize  = 12;
            ph.color     = new Color(0.45f, 0.40f, 0.30f, 1f);
            ph.text      = placeholder;
            ph.fontStyle = FontStyle.Italic;
            var txtGo    = new GameObject("TXT");
            txtGo.transform.SetParent(go.transform, false);
            var txtRt    = txtGo.AddComponent<RectTransform>();
            txtRt.anchorMin = Vector2.zero; txtRt.anchorMax = Vector2.one;
            txtRt.offsetMin = new Vector2(6, 2); txtRt.offsetMax = new Vector2(-6, -2);
            var txt      = txtGo.AddComponent<Text>();
            txt.font     = _font;
            txt.fontSize = 12;
            txt.color    = new Color(0.95f, 0.92f, 0.82f, 1f);
            // Rich text is off so that anything typed that looks like a markup tag is shown
            // literally rather than restyling the input.
            txt.supportRichText = false;
            // The InputField is added after both Text children exist, so its textComponent and
            // placeholder can be assigned right away.
            var inputField = go.AddComponent<InputField>();
            inputField.textComponent  = txt;
            inputField.placeholder    = ph;
            inputField.lineType       = InputField.LineType.SingleLine;
            return inputField;
        }

        (GameObject, List<(Button btn, GameObject content)>) MakeTabBar(Transform parent, float y, float w, string[] tabs)
        {
            // Pins a 32 px bar to the parent's top edge at offset y and gives it one equal-width
            // tab per label. For each label it also creates a full-size content object. It returns
            // the bar and (button, content) pairs in label order. At the end, only the first
            // content is active and only the first tab is styled as selected.
            var bar = new GameObject("Tabs");
            bar.transform.SetParent(parent, false);
            var barRt = bar.AddComponent<RectTransform>();
            barRt.anchorMin = new Vector2(0f, 1f); barRt.anchorMax = new Vector2(1f, 1f);
            barRt.pivot = new Vector2(0f, 1f);
            barRt.anchoredPosition = new Vector2(0, y);
            // With horizontal anchors at 0 and 1, an x size of 0 makes the bar exactly as wide as
            // the parent.
            barRt.sizeDelta = new Vector2(0, 32f);
            var hlg = bar.AddComponent<HorizontalLayoutGroup>();
            // Force-expand gives each tab an equal share of the width after 6+6 px padding and 3
            // px gaps. For example, three tabs in an 860 px panel get (860 − 12 − 6) / 3 ≈ 280.7
            // px each.
            hlg.childForceExpandWidth = true;
            hlg.childForceExpandHeight = true;
            hlg.spacing = 3f;
            hlg.padding = new RectOffset(6, 6, 3, 3);

            // These three lists are parallel: index i in each refers to the same tab, and the
            // click handlers below close over all of them.
            var buttons = new List<Button>();
            var contents = new List<GameObject>();
            var images = new List<Image>();
            foreach (var label in tabs)
            {
                var tabGo = new GameObject("Tab_" + label);
                tabGo.transform.SetParent(bar.transform, false);
                var img = tabGo.AddComponent<Image>();
                // Every tab starts with the inactive colour; the first one is restyled after the
                // loop.
                img.color = SeaMenuTheme.TabInactive;
                images.Add(img);
                var outline = tabGo.AddComponent<Outline>();
                outline.effectColor = SeaMenuTheme.TabOutlineColor;
                outline.effectDistance = new Vector2(1f, -1f);
                var btn = tabGo.AddComponent<Button>();
                var colors = btn.colors;
                // A white normal tint leaves the base colour as set; the highlighted and pressed
                // tints alter it only while hovered or pressed.
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(1.2f, 1f, 0.9f, 1f);
                colors.pressedColor = new Color(0.8f, 0.7f, 0.5f, 1f);
                btn.colors = colors;

                var tGo = new GameObject("T");
                tGo.transform.SetParent(tabGo.transform, false);
                var t = tGo.AddComponent<Text>();
                t.font = _font;
                t.fontSize = 12;
                t.text = label;
                t.alignment = TextAnchor.MiddleCenter;
                t.color = SeaMenuTheme.TabTextColor;
                var tRt = tGo.GetComponent<RectTransform>();
                tRt.anchorMin = Vector2.zero; tRt.anchorMax = Vector2.one;
                tRt.offsetMin = tRt.offsetMax = Vector2.zero;

                // The content is parented to the bar's parent, not to the bar, so it can fill the
                // panel. An offsetMax.y of y − 32 puts its top edge just under the bar. With y =
                // −38 from the market modal, the content's top is 70 px below the panel's top.
                var content = new GameObject("Content_" + label);
                content.transform.SetParent(parent, false);
                var cRt = content.AddComponent<RectTransform>();
                cRt.anchorMin = Vector2.zero; cRt.anchorMax = Vector2.one;
                cRt.offsetMin = new Vector2(0, 0);
                cRt.offsetMax = new Vector2(0, y - 32f);
                content.SetActive(false);

                buttons.Add(btn);
                contents.Add(content);
            }
            // With an empty tabs array nothing is activated or styled and the returned list is
            // empty; these guards avoid indexing an empty list.
            if (contents.Count > 0) contents[0].SetActive(true);
            if (images.Count > 0) SeaMenuTheme.StyleTabImage(images[0], true);

            var result = new List<(Button btn, GameObject content)>();
            for (int i = 0; i < buttons.Count; i++)
            {
                // The for loop's variable is shared across iterations, so it is copied here;
                // otherwise every handler would see the final value of i.
                int idx = i;
                buttons[i].onClick.AddListener(() =>
                {
                    // Each click hides every content, shows only its own and restyles every tab
                    // image, so one tab at a time appears selected. The click sound plays only
                    // when an audio manager instance exists.
                    foreach (var c in contents) c.SetActive(false);
                    contents[idx].SetActive(true);
                    for (int j = 0; j < images.Count; j++)
                        SeaMenuTheme.StyleTabImage(images[j], j == idx);
                    SeaAudioManager.Instance?.PlayClick();
                });
                result.Add((buttons[i], contents[i]));
            }
            return (bar, result);
        }

        (GameObject row, Text name, Text val) MakeListRow(Transform parent, string labelText, string valueText, float h = 26f)
        {
            // Builds a row meant for a layout group. The preferred height h (26 by default) and a
            // flexible width let a vertical layout stretch it across. The label fills the left 60
            // % and the value the right 40 %, each with an 8 px margin on its outer side. Both
            // Texts are returned so callers can change them later.
            var row = new GameObject("Row");
            row.transform.SetParent(parent, false);
            row.AddComponent<Image>().color = SeaMenuTheme.RowBg;
            var le = row.AddComponent<LayoutElement>();
            le.preferredHeight = h;
            le.flexibleWidth = 1f;

            var lblGo = new GameObject("Lbl");
            lblGo.transform.SetParent(row.transform, false);
            var lbl = lblGo.AddComponent<Text>();
            lbl.font = _font;
            lbl.fontSize = 12;
            lbl.text = labelText;
            lbl.color = SeaMenuTheme.RowLabelColor;
            lbl.alignment = TextAnchor.MiddleLeft;
            var lblRt = lblGo.GetComponent<RectTransform>();
            lblRt.anchorMin = Vector2.zero; lblRt.anchorMax = new Vector2(0.6f, 1f);
            lblRt.offsetMin = new Vector2(8, 0); lblRt.offsetMax = Vector2.zero;

            var valGo = new GameObject("Val");
            valGo.transform.SetParent(row.transform, false);
            var val = valGo.AddComponent<Text>();
            val.font = _font;
            val.fontSize = 12;
            val.text = valueText;
            val.color = SeaMenuTheme.RowValueColor;
            val.alignment = TextAnchor.MiddleRight;
            var valRt = valGo.GetComponent<RectTransform>();
            valRt.anchorMin = new Vector2(0.6f, 0f); valRt.anchorMax = Vector2.one;
            valRt.offsetMin = Vector2.zero; valRt.offsetMax = new Vector2(-8, 0);
            return (row, lbl, val);
        }

        Button MakeBtn(Transform parent, string label, Color col, float x, float y, float w, float h)
        {
            // Uses the same bottom-left positioning as MakeInputField, with an Image coloured col
            // and a centred white label. The Button is added last and returned with no click
            // listener; callers attach their own.
            var go = new GameObject("Btn_" + label);
            go.transform.SetParent(parent, false);
            go.AddComponent<Image>().color = col;
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            var tGo = new GameObject("T");
            tGo.transform.SetParent(go.transform, false);
            var t = tGo.AddComponent<Text>();
            t.font = _font;
            t.fontSize = 12;
            t.text = label;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = Color.white;
            var tRt = tGo.GetComponent<RectTransform>();
            tRt.anchorMin = Vector2.zero; tRt.anchorMax = Vector2.one;
            tRt.offsetMin = tRt.offsetMax = Vector2.zero;
            return go.AddComponent<Button>();
        }

        Text MakeTitle(Transform parent, string text, float yFromTop = -12f)
        {
            // Delegates to SeaMenuTheme.AddPanelTitle with the shared font; yFromTop defaults to
            // −12.
            return SeaMenuTheme.AddPanelTitle(parent, _font, text, yFromTop);
        }

        /// <summary>
        /// Builds the 860×600 market modal. Tab 0 gets a search row, a category column, an item
        /// list, a buy bar and a code-redeem row. Tab 1 gets an auction scroll view, and tab 2 gets
        /// a black-market scroll view with a title and a notice. Each call builds a new modal and
        /// overwrites the stored references.
        /// </summary>
        public void BuildMarketModal()
        {
            var (overlay, panel) = MakeModalFrame("Market", 860, 600);
            _marketOverlay = overlay;
            _marketPanel = panel;
            MakeTitle(panel, SeaI18n.T("menu_market"), -10f);

            // Tab order follows SeaMenuParity.MarketTabIds. The code below fills tabBtns[0], [1]
            // and [2] by position, so fewer than three ids make those indexes throw.
            var tabLabels = new string[SeaMenuParity.MarketTabIds.Length];
            for (int ti = 0; ti < SeaMenuParity.MarketTabIds.Length; ti++)
                tabLabels[ti] = SeaMenuParity.MarketTabLabel(SeaMenuParity.MarketTabIds[ti]);
            // y = −38 puts the bar below the title placed at −10; the returned bar object itself
            // is not kept.
            var (_, tabBtns) = MakeTabBar(panel, -38f, 0, tabLabels);
            _marketTabButtons.Clear();
            // The loop is bounded by both counts. The auction tab gets a second listener, added
            // after MakeTabBar's switch handler, so a click first shows its content and then
            // raises OnAuctionRequest if anyone subscribes.
            for (int ti = 0; ti < SeaMenuParity.MarketTabIds.Length && ti < tabBtns.Count; ti++)
            {
                string tabId = SeaMenuParity.MarketTabIds[ti];
                _marketTabButtons.Add(tabBtns[ti].btn);
                if (tabId == "auction")
                {
                    tabBtns[ti].btn.onClick.AddListener(() =>
                    {
                        OnAuctionRequest?.Invoke();
                    });
                }
            }

            // Gold/Pearl info — tek satirda yan yana, tiklanamaz
            var goldRow = new GameObject("GoldInfo");
            goldRow.transform.SetParent(panel, false);
            goldRow.AddComponent<Image>().color = new Color(0.10f, 0.08f, 0.05f, 0.9f);
            var goldRt = goldRow.GetComponent<RectTransform>();
            // The gold box starts 12 px from the panel's left edge and 72 px below its top. The
            // pearl box is anchored at the horizontal midpoint with a left pivot, so it starts 6
            // px right of centre.
            goldRt.anchorMin = new Vector2(0f, 1f); goldRt.anchorMax = new Vector2(0.5f, 1f);
            goldRt.pivot = new Vector2(0f, 1f);
            goldRt.anchoredPosition = new Vector2(12, -72);
            goldRt.sizeDelta = new Vector2(180, 22);
            _marketGoldTxt = new GameObject("GT").AddComponent<Text>();
            _marketGoldTxt.transform.SetParent(goldRow.transform, false);
            _marketGoldTxt.font = _font; _marketGoldTxt.fontSize = 12;
            _marketGoldTxt.color = new Color(1f, 0.86f, 0.40f, 1f);
            // Both balance texts start at zero and are kept in fields, so they can be rewritten in
            // place later.
            _marketGoldTxt.text = "Altın: 0"; _marketGoldTxt.alignment = TextAnchor.MiddleLeft;
            var goldTRt = _marketGoldTxt.GetComponent<RectTransform>();
            goldTRt.anchorMin = Vector2.zero; goldTRt.anchorMax = Vector2.one;
            goldTRt.offsetMin = new Vector2(6,0); goldTRt.offsetMax = Vector2.zero;

            var pearlRow = new GameObject("PearlInfo");
            pearlRow.transform.SetParent(panel, false);
            pearlRow.AddComponent<Image>().color = new Color(0.10f, 0.08f, 0.05f, 0.9f);
            var pearlRt = pearlRow.GetComponent<RectTransform>();
            pearlRt.anchorMin = new Vector2(0.5f, 1f); pearlRt.anchorMax = new Vector2(1f, 1f);
            pearlRt.pivot = new Vector2(0f, 1f);
            pearlRt.anchoredPosition = new Vector2(6, -72);
            pearlRt.sizeDelta = new Vector2(180, 22);
            _marketPearlTxt = new GameObject("PT").AddComponent<Text>();
            _marketPearlTxt.transform.SetParent(pearlRow.transform, false);
            _marketPearlTxt.font = _font; _marketPearlTxt.fontSize = 12;
            _marketPearlTxt.color = new Color(0.80f, 0.60f, 1f, 1f);
            _marketPearlTxt.text = "İnci: 0"; _marketPearlTxt.alignment = TextAnchor.MiddleLeft;
            var pearlTRt = _marketPearlTxt.GetComponent<RectTransform>();
            pearlTRt.anchorMin = Vector2.zero; pearlTRt.anchorMax = Vector2.one;
            pearlTRt.offsetMin = new Vector2(6,0); pearlTRt.offsetMax = Vector2.zero;

            // ── Items tab: Search box ──
            var searchRow = new GameObject("SearchRow");
            // The search row lives in the items tab content. Its offsets make it span from 8 to 40
            // px below the top (32 px high), with 8 px side margins.
            searchRow.transform.SetParent(tabBtns[0].content.transform, false);
            var searchRt = searchRow.AddComponent<RectTransform>();
            searchRt.anchorMin = new Vector2(0, 1); searchRt.anchorMax = new Vector2(1, 1);
            searchRt.pivot = new Vector2(0, 1);
            searchRt.offsetMin = new Vector2(8, -40); searchRt.offsetMax = new Vector2(-8, -8);
            // Search input
            _marketSearchInput = MakeInputField(searchRow.transform, 0, 0, 200, 28, SeaI18n.T("market_search_placeholder"));
            var siRt = _marketSearchInput.GetComponent<RectTransform>();
            siRt.anchorMin = Vector2.zero; siRt.anchorMax = Vector2.one;
            siRt.offsetMin = siRt.offsetMax = Vector2.zero;
            // Each edit stores the trimmed query, with null becoming empty, and rebuilds the items
            // tab, so filtering follows every keystroke.
            _marketSearchInput.onValueChanged.AddListener((q) => {
                _marketSearchQuery = q?.Trim() ?? "";
                RefreshMarketItemsTab();
            });

            // Kategori şeridi (sol)
            var catCol = new GameObject("CatCol");
            catCol.transform.SetParent(tabBtns[0].content.transform, false);
            catCol.AddComponent<Image>().color = new Color(0.08f, 0.07f, 0.05f, 0.92f);
            var catColRt = catCol.GetComponent<RectTransform>();
            catColRt.anchorMin = Vector2.zero;
            catColRt.anchorMax = new Vector2(0f, 1f);
            catColRt.pivot = new Vector2(0, 1);
            catColRt.offsetMin = new Vector2(8, 8);
            // The left edge is anchored and stretched vertically, so the offsets make the column
            // run from x 8 to 160 (152 px, matching the scroll width passed below). Vertically it
            // spans from 8 px above the bottom to 88 px below the top.
            catColRt.offsetMax = new Vector2(160, -88);
            var (catScroll, catContent) = MakeScrollView(catCol.transform, 0, 0, 152, 400);
            _marketCategoryContent = catContent;
            var catSvRt = catScroll.GetComponent<RectTransform>();
            catSvRt.anchorMin = Vector2.zero; catSvRt.anchorMax = Vector2.one;
            // The category scroll view is stretched to fill the column, so the 400 px height
            // passed above has no lasting effect.
            catSvRt.offsetMin = catSvRt.offsetMax = Vector2.zero;

            // Items listesi (sag) — sol şeritten sonra başlar
            var (sv, sc) = MakeScrollView(tabBtns[0].content.transform, 8, 8, 800, 420);
            _marketContent = sc;
            var svRt = sv.GetComponent<RectTransform>();
            svRt.anchorMin = Vector2.zero;
            svRt.anchorMax = Vector2.one;
            // Left 176 leaves a 16 px gap after the category column, which ends at 160. Bottom 84
            // clears the buy bar (8–48) and code row (48–80), and top −48 clears the search row,
            // which ends 40 px below the top.
            svRt.offsetMin = new Vector2(176, 84);
            svRt.offsetMax = new Vector2(-8, -48);

            // ── Items tab: alim satiri (balikci buye-satma ile ayni masaustu kalıbı) ──
            var buyRow = new GameObject("BuyBar");
            buyRow.transform.SetParent(tabBtns[0].content.transform, false);
            buyRow.AddComponent<Image>().color = new Color(0.10f, 0.08f, 0.05f, 0.95f);
            var buyRt = buyRow.GetComponent<RectTransform>();
            buyRt.anchorMin = new Vector2(0f, 0f);
            buyRt.anchorMax = new Vector2(1f, 0f);
            buyRt.pivot = new Vector2(0.5f, 0f);
            buyRt.anchoredPosition = Vector2.zero;
            buyRt.sizeDelta = new Vector2(-16, 40);
            buyRt.offsetMin = new Vector2(8, 8);
            // offsetMin and offsetMax are set last, so they win over the earlier sizeDelta and
            // position. The bar ends up 8 px in from each side and spans from 8 to 48 px above the
            // bottom, 40 px high.
            buyRt.offsetMax = new Vector2(-8, 48);

            _marketSelectedLabel = MkText(buyRow.transform, "Sel", 11, TextAnchor.MiddleLeft,
                new Color(0.85f, 0.82f, 0.72f, 1f));
            var selRt = _marketSelectedLabel.rectTransform;
            // The selected-item label fills the left 45 % of the buy bar, with an 8 px left
            // margin.
            selRt.anchorMin = Vector2.zero; selRt.anchorMax = new Vector2(0.45f, 1f);
            selRt.offsetMin = new Vector2(8, 0); selRt.offsetMax = Vector2.zero;
            _marketSelectedLabel.text = SeaI18n.T("market_select_item");

            _marketBuyQtyInput = MakeInputField(buyRow.transform, 0, 0, 48, 28, "1");
            var qtyRt = _marketBuyQtyInput.GetComponent<RectTransform>();
            // The quantity field starts exactly where the selected-item label's 45 % region ends.
            // Its caption (QtyLbl) uses a right pivot, so it sits just left of the same point.
            qtyRt.anchorMin = new Vector2(0.45f, 0.5f); qtyRt.anchorMax = new Vector2(0.45f, 0.5f);
            qtyRt.pivot = new Vector2(0, 0.5f);
            qtyRt.anchoredPosition = new Vector2(0, 0);
            qtyRt.sizeDelta = new Vector2(48, 28);
            // The quantity starts at "1", the same value its placeholder shows.
            _marketBuyQtyInput.text = "1";
            var qtyLbl = MkText(buyRow.transform, "QtyLbl", 10, TextAnchor.MiddleRight,
                new Color(0.7f, 0.68f, 0.6f, 1f));
            qtyLbl.text = SeaI18n.T("market_qty_label");
            var qlRt = qtyLbl.rectTransform;
            qlRt.anchorMin = new Vector2(0.45f, 0f); qlRt.anchorMax = new Vector2(0.45f, 1f);
            qlRt.pivot = new Vector2(1f, 0.5f);
            qlRt.anchoredPosition = new Vector2(-4, 0);
            // The caption is 36 px wide with its right edge 4 px left of the 45 % point. A y size
            // of 0 with vertical anchors 0..1 gives it the full bar height.
            qlRt.sizeDelta = new Vector2(36, 0);

            var btnBuyGold = MakeBtn(buyRow.transform, SeaI18n.T("market_buy_gold"), new Color(0.45f, 0.32f, 0.08f, 1f), 0, 0, 96, 30);
            var bgdRt = btnBuyGold.GetComponent<RectTransform>();
            bgdRt.anchorMin = new Vector2(1f, 0.5f); bgdRt.anchorMax = new Vector2(1f, 0.5f);
            bgdRt.pivot = new Vector2(1f, 0.5f);
            // Both buy buttons hang from the right edge with a right pivot. The pearl button's
            // right edge is 4 px in; the gold button's right edge is 104 px in, which is the 96 px
            // pearl width plus a 4 px gap.
            bgdRt.anchoredPosition = new Vector2(-104, 0);
            // Each buy button calls TryMarketBuy with its currency string, "gold" or "pearls".
            btnBuyGold.onClick.AddListener(() => TryMarketBuy("gold"));
            var btnBuyPearl = MakeBtn(buyRow.transform, SeaI18n.T("market_buy_pearls"), new Color(0.22f, 0.14f, 0.42f, 1f), 0, 0, 96, 30);
            var bptRt = btnBuyPearl.GetComponent<RectTransform>();
            bptRt.anchorMin = new Vector2(1f, 0.5f); bptRt.anchorMax = new Vector2(1f, 0.5f);
            bptRt.pivot = new Vector2(1f, 0.5f);
            bptRt.anchoredPosition = new Vector2(-4, 0);
            btnBuyPearl.onClick.AddListener(() => TryMarketBuy("pearls"));

            // ── Items tab: Code redeem row (code input + submit) ──
            var codeRow = new GameObject("CodeRow");
            codeRow.transform.SetParent(tabBtns[0].content.transform, false);
            var codeRt = codeRow.AddComponent<RectTransform>();
            codeRt.anchorMin = new Vector2(0, 0); codeRt.anchorMax = new Vector2(1, 0);
            codeRt.pivot = new Vector2(0.5f, 0);
            // This row spans from 48 to 80 px above the bottom, directly on top of the buy bar.
            // Inside it, the input and button use the helpers' bottom-left positioning: input at 8
            // px, button at 300 px.
            codeRt.offsetMin = new Vector2(8, 48); codeRt.offsetMax = new Vector2(-8, 80);
            codeRow.AddComponent<Image>().color = new Color(0.10f, 0.09f, 0.06f, 0.85f);
            var codeInput = MakeInputField(codeRow.transform, 8, 6, 280, 26, SeaI18n.T("code_redeem_label"));
            var btnCode = MakeBtn(codeRow.transform, SeaI18n.T("code_redeem_btn"), new Color(0.22f, 0.45f, 0.18f, 1f), 300, 6, 90, 26);
            btnCode.onClick.AddListener(() => {
                // The code is trimmed, and an empty code is not sent to OnCodeRedeem, though the
                // click sound still plays.
                var code = codeInput != null ? codeInput.text.Trim() : "";
                if (code.Length > 0) OnCodeRedeem?.Invoke(code);
                SeaAudioManager.Instance?.PlayClick();
            });

            // Auction tab
            var (svA, scA) = MakeScrollView(tabBtns[1].content.transform, 8, 8, 800, 460);
            _marketAuctionContent = scA;
            var svARt = svA.GetComponent<RectTransform>();
            // The auction list is stretched with an 8 px margin on every side, so the 800×460 size
            // passed to MakeScrollView is replaced.
            svARt.anchorMin = Vector2.zero; svARt.anchorMax = Vector2.one; svARt.offsetMin = new Vector2(8, 8); svARt.offsetMax = new Vector2(-8, -8);

            // Black Market tab
            var (svB, scB) = MakeScrollView(tabBtns[2].content.transform, 8, 8, 800, 460);
            _marketBlackmarketContent = scB;
            var svBRt = svB.GetComponent<RectTransform>();
            svBRt.anchorMin = Vector2.zero; svBRt.anchorMax = Vector2.one; svBRt.offsetMin = new Vector2(8, 8); svBRt.offsetMax = new Vector2(-8, -8);
            // The title is anchored to the vertical midline across the full width and uses a
            // larger 14 px font than the other texts.
            var bmTitle = MkText(tabBtns[2].content.transform, "BMTitle", 14, TextAnchor.MiddleCenter,
                new Color(1f, 0.85f, 0.4f, 1f));
            bmTitle.text = SeaI18n.T("market_black_market_title");
            var bmTRt = bmTitle.rectTransform;
            bmTRt.anchorMin = new Vector2(0, 0.5f); bmTRt.anchorMax = new Vector2(1, 0.5f);
            bmTRt.pivot = new Vector2(0.5f, 0.5f);
            // The title is lifted above the vertical centre by 24 px, and the notice
            // sits 20 px below the centre. Both are drawn over the black-market scroll view, which
            // is created earlier.
            bmTRt.anchoredPosition = new Vector2(0, 24);
            // An x size of −24 makes the title 12 px narrower than the content on each side; it is
            // 28 px tall.
            bmTRt.sizeDelta = new Vector2(-24, 28);
            var bmHint = MkText(tabBtns[2].content.transform, "BMHint", 12, TextAnchor.MiddleCenter,
                new Color(0.75f, 0.72f, 0.65f, 1f));
            bmHint.text = SeaI18n.T("market_black_market_notice");
            var bmHRt = bmHint.rectTransform;
            bmHRt.anchorMin = new Vector2(0, 0.5f); bmHRt.anchorMax = new Vector2(1, 0.5f);
            bmHRt.pivot = new Vector2(0.5f, 0.5f);
            bmHRt.anchoredPosition = new Vector2(0, -20);
            bmHRt.sizeDelta = new Vector2(-40, 60);
            // The notice is inset 20 px on each side and 60 px tall. Wrapping lets a long
            // translated notice break across lines instead of running past its box.
            bmHint.horizontalOverflow = HorizontalWrapMode.Wrap;
        }
    }
}
