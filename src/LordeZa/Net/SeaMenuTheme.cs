/*
 * Holds the shared menu palette and builds a modal shell: a full-screen overlay whose dimmed
 * backdrop and header close button both call the caller's onClose, around a centered double gold
 * frame holding a panel with header bar, corner accents and content inset. The shell comes back
 * inactive with the panel's RectTransform, so the caller shows and hides the overlay and parents
 * content under the panel; neither close listener hides anything itself. AddPanelTitle and
 * StyleTabImage style elements added afterwards.
 */
using UnityEngine;
using UnityEngine.UI;

namespace LordeZa.Net
{
    /// <summary>Deniz teması — menü panelleri için ortak renkler ve kabuk oluşturma.</summary>
    public static class SeaMenuTheme
    {
        /// <summary>
        /// Channels run 0 to 1; the backdrop's 0.62 alpha leaves the scene partly visible behind a
        /// menu.
        /// </summary>
        public static readonly Color OverlayDim = new(0.02f, 0.05f, 0.1f, 0.62f);
        public static readonly Color FrameOuter = new(0.72f, 0.56f, 0.22f, 1f);
        public static readonly Color FrameInner = new(0.42f, 0.32f, 0.12f, 0.55f);
        public static readonly Color PanelBg = new(0.05f, 0.09f, 0.16f, 0.98f);
        public static readonly Color HeaderBg = new(0.07f, 0.13f, 0.22f, 1f);
        public static readonly Color HeaderLine = new(0.78f, 0.62f, 0.24f, 0.95f);
        public static readonly Color ContentInset = new(0.03f, 0.06f, 0.11f, 0.55f);
        public static readonly Color Brass = new(1f, 0.86f, 0.42f, 1f);
        public static readonly Color BrassSoft = new(0.88f, 0.74f, 0.38f, 0.9f);
        public static readonly Color Teal = new(0.28f, 0.62f, 0.68f, 1f);
        public static readonly Color TextPrimary = new(0.93f, 0.91f, 0.86f, 1f);
        public static readonly Color TextMuted = new(0.58f, 0.62f, 0.68f, 1f);
        public static readonly Color RowBg = new(0.09f, 0.13f, 0.20f, 0.92f);
        public static readonly Color RowAlt = new(0.11f, 0.16f, 0.24f, 0.92f);
        /// <summary>
        /// StyleTabImage picks between these two.
        /// </summary>
        public static readonly Color TabInactive = new(0.1f, 0.14f, 0.22f, 0.85f);
        public static readonly Color TabActive = new(0.16f, 0.30f, 0.40f, 1f);
        public static readonly Color BtnPrimary = new(0.14f, 0.28f, 0.38f, 1f);
        public static readonly Color BtnDanger = new(0.42f, 0.14f, 0.12f, 1f);
        public static readonly Color CloseBg = new(0.35f, 0.12f, 0.10f, 1f);

        /// <summary>Tam ekran overlay + merkezde altın çift çerçeve panel.</summary>
        public static (GameObject overlay, RectTransform panel) CreateModalShell(
            Transform parent, Font font, Sprite white, string name,
            float w, float h, System.Action onClose)
        {
            // Later siblings draw on top, so the order of creation matters: Dim sits behind the
            // frame, and the corner bars sit beneath the header and inset.
            var overlay = new GameObject(name + "Overlay");
            overlay.transform.SetParent(parent, false);
            var ov = overlay.AddComponent<RectTransform>();
            ov.anchorMin = Vector2.zero;
            ov.anchorMax = Vector2.one;
            ov.offsetMin = ov.offsetMax = Vector2.zero;

            var dim = new GameObject("Dim");
            dim.transform.SetParent(overlay.transform, false);
            dim.AddComponent<Image>().color = OverlayDim;
            var dimRt = dim.GetComponent<RectTransform>();
            dimRt.anchorMin = Vector2.zero;
            dimRt.anchorMax = Vector2.one;
            dimRt.offsetMin = dimRt.offsetMax = Vector2.zero;
            // A button with no transition turns the whole backdrop into a click-outside close;
            // Outer and Panel are raycast targets drawn above it, so clicks on the menu never
            // reach it.
            var dimBtn = dim.AddComponent<Button>();
            dimBtn.transition = Selectable.Transition.None;
            // A null onClose leaves both close paths doing nothing.
            dimBtn.onClick.AddListener(() => onClose?.Invoke());

            var frameOuter = new GameObject(name + "Outer");
            frameOuter.transform.SetParent(overlay.transform, false);
            var oImg = frameOuter.AddComponent<Image>();
            oImg.color = FrameOuter;
            oImg.raycastTarget = true;
            var oRt = frameOuter.GetComponent<RectTransform>();
            oRt.anchorMin = oRt.anchorMax = new Vector2(0.5f, 0.5f);
            oRt.pivot = new Vector2(0.5f, 0.5f);
            // Centered on the parent and 3 units larger per side than the requested size.
            oRt.sizeDelta = new Vector2(w + 6f, h + 6f);

            var frameInner = new GameObject(name + "Mid");
            frameInner.transform.SetParent(frameOuter.transform, false);
            frameInner.AddComponent<Image>().color = FrameInner;
            frameInner.GetComponent<Image>().raycastTarget = false;
            var iRt = frameInner.GetComponent<RectTransform>();
            iRt.anchorMin = Vector2.zero;
            iRt.anchorMax = Vector2.one;
            // Inset by 2 on every side, so the outer frame shows as an even border.
            iRt.offsetMin = new Vector2(2f, 2f);
            iRt.offsetMax = new Vector2(-2f, -2f);

            var panel = new GameObject(name + "Panel");
            panel.transform.SetParent(frameInner.transform, false);
            var pImg = panel.AddComponent<Image>();
            pImg.color = PanelBg;
            pImg.raycastTarget = true;
            var pRt = panel.GetComponent<RectTransform>();
            pRt.anchorMin = Vector2.zero;
            pRt.anchorMax = Vector2.one;
            // Each 2-per-side inset shrinks the box by 4: for w 600 the outer frame is 606 wide,
            // Mid 602 and the panel 598, so the panel ends up slightly below the requested size.
            pRt.offsetMin = new Vector2(2f, 2f);
            pRt.offsetMax = new Vector2(-2f, -2f);

            AddCornerAccents(panel.transform, white);

            var header = new GameObject("Header");
            header.transform.SetParent(panel.transform, false);
            header.AddComponent<Image>().color = HeaderBg;
            var hRt = header.GetComponent<RectTransform>();
            hRt.anchorMin = new Vector2(0, 1);
            hRt.anchorMax = new Vector2(1f, 1f);
            hRt.pivot = new Vector2(0.5f, 1f);
            hRt.anchoredPosition = Vector2.zero;
            // Full width, 50 tall, pivoted at the top edge so the height grows downward from the
            // panel top.
            hRt.sizeDelta = new Vector2(0, 50f);

            var hLine = new GameObject("HeaderLine");
            hLine.transform.SetParent(header.transform, false);
            var hlImg = hLine.AddComponent<Image>();
            hlImg.color = HeaderLine;
            hlImg.raycastTarget = false;
            var hlRt = hLine.GetComponent<RectTransform>();
            hlRt.anchorMin = new Vector2(0, 0);
            hlRt.anchorMax = new Vector2(1f, 0);
            hlRt.pivot = new Vector2(0.5f, 0);
            hlRt.sizeDelta = new Vector2(0, 2f);

            var inset = new GameObject("ContentInset");
            inset.transform.SetParent(panel.transform, false);
            var insImg = inset.AddComponent<Image>();
            insImg.color = ContentInset;
            insImg.raycastTarget = false;
            var insRt = inset.GetComponent<RectTransform>();
            // Keeps 1.2% of panel width at each side; vertically it runs from 8 above the bottom
            // to 52 below the top, just clearing the 50-unit header, and it ignores raycasts so
            // the panel still receives clicks.
            insRt.anchorMin = new Vector2(0.012f, 0.012f);
            insRt.anchorMax = new Vector2(0.988f, 1f);
            insRt.offsetMin = new Vector2(0, 8);
            insRt.offsetMax = new Vector2(0, -52f);

            var closeBtn = new GameObject("CloseBtn");
            closeBtn.transform.SetParent(header.transform, false);
            closeBtn.AddComponent<Image>().color = CloseBg;
            var closeOl = closeBtn.AddComponent<Outline>();
            closeOl.effectColor = BrassSoft;
            closeOl.effectDistance = new Vector2(1.2f, -1.2f);
            var cRt = closeBtn.GetComponent<RectTransform>();
            cRt.anchorMin = cRt.anchorMax = new Vector2(1, 0.5f);
            cRt.pivot = new Vector2(0.5f, 0.5f);
            cRt.sizeDelta = new Vector2(32f, 32f);
            // Anchored at the header's right middle and shifted 20 left, the 32-unit square spans
            // 4 to 36 units in from the right edge.
            cRt.anchoredPosition = new Vector2(-20f, 0);
            var closeB = closeBtn.AddComponent<Button>();
            var cc = closeB.colors;
            // Selectable tints multiply the image color, so components above 1 brighten it on
            // hover: red 0.35 becomes about 0.40.
            cc.highlightedColor = new Color(1.15f, 1.05f, 0.9f, 1f);
            closeB.colors = cc;
            closeB.onClick.AddListener(() => onClose?.Invoke());
            var xl = new GameObject("X");
            xl.transform.SetParent(closeBtn.transform, false);
            var xt = xl.AddComponent<Text>();
            xt.text = "✕";
            xt.font = font;
            xt.fontSize = 16;
            xt.alignment = TextAnchor.MiddleCenter;
            xt.color = TextPrimary;
            var xr = xl.GetComponent<RectTransform>();
            xr.anchorMin = Vector2.zero;
            xr.anchorMax = Vector2.one;
            xr.offsetMin = xr.offsetMax = Vector2.zero;

            // Nothing shows until the caller activates the overlay.
            overlay.SetActive(false);
            // The panel, not the inset, is returned, so content positions are relative to the full
            // panel including its header.
            return (overlay, pRt);
        }

        private static void AddCornerAccents(Transform panel, Sprite white)
        {
            // A null sprite skips all eight bars.
            if (white == null) return;
            float ins = 18f;
            float thick = 2f;
            // Each corner gets an L of an 18 by 2 bar and a 2 by 18 bar; AddCornerBar takes
            // absolute sizes, so the negative values passed for right corners do not flip
            // anything.
            AddCornerBar(panel, white, 0, 1, ins, thick);
            AddCornerBar(panel, white, 0, 1, thick, ins);
            AddCornerBar(panel, white, 1, 1, -ins, thick);
            AddCornerBar(panel, white, 1, 1, -thick, ins);
            AddCornerBar(panel, white, 0, 0, ins, thick);
            AddCornerBar(panel, white, 0, 0, thick, ins);
            AddCornerBar(panel, white, 1, 0, -ins, thick);
            AddCornerBar(panel, white, 1, 0, -thick, ins);
        }

        private static void AddCornerBar(Transform parent, Sprite sp, float ax, float ay, float w, float h)
        {
            var go = new GameObject("Corner");
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.sprite = sp;
            img.color = BrassSoft;
            img.raycastTarget = false;
            var rt = go.GetComponent<RectTransform>();
            var ap = new Vector2(ax, ay);
            rt.anchorMin = rt.anchorMax = ap;
            // Pivot equals anchor, so each bar grows inward from its corner, then steps 6 units in
            // on both axes: anchor (1, 0) gives offset (-6, 6).
            rt.pivot = new Vector2(ax, ay);
            rt.sizeDelta = new Vector2(Mathf.Abs(w), Mathf.Abs(h));
            rt.anchoredPosition = new Vector2(ax < 0.5f ? 6f : -6f, ay < 0.5f ? 6f : -6f);
        }

        public static Text AddPanelTitle(Transform panel, Font font, string text, float yFromTop = -12f)
        {
            var title = new GameObject("Title");
            title.transform.SetParent(panel, false);
            var tt = title.AddComponent<Text>();
            tt.font = font;
            tt.fontSize = 18;
            tt.fontStyle = FontStyle.Bold;
            tt.text = text;
            tt.alignment = TextAnchor.MiddleCenter;
            tt.color = Brass;
            var tr = title.GetComponent<RectTransform>();
            // Spans the panel width less 40 per side and 32 in height, its top yFromTop below the
            // panel top; the default -12 places it 12 to 44 down inside the header, clear of the
            // close button's 4 to 36 span at the right.
            tr.anchorMin = new Vector2(0, 1);
            tr.anchorMax = new Vector2(1, 1);
            tr.pivot = new Vector2(0.5f, 1);
            tr.anchoredPosition = new Vector2(0, yFromTop);
            tr.sizeDelta = new Vector2(-80f, 32f);
            return tt;
        }

        public static void StyleTabImage(Image img, bool active)
        {
            // A null image is ignored.
            if (img == null) return;
            img.color = active ? TabActive : TabInactive;
        }

        /// <summary>
        /// Role-named aliases of the palette; Color is a struct, so each read is a copy.
        /// </summary>
        public static Color TabOutlineColor => BrassSoft;
        public static Color RowLabelColor => TextPrimary;
        public static Color RowValueColor => Brass;
        public static Color TabTextColor => TextPrimary;
    }
}
