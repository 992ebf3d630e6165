/*
 * Builds a whole screen-space overlay UI in code at runtime. Create makes a GameObject that
 * persists across scenes, and Build adds a font, a white sprite, an event system if none exists,
 * and one canvas. The canvas holds a stretched WebViewRoot first, then home, loading, error and
 * settings panels and a small exit bar; later siblings draw over earlier ones, so the full-screen
 * panels cover anything placed under WebViewRoot. Each Show method sets which panel is active, and
 * ShowWeb hides them all except the exit bar. Buttons only raise the public events, so a
 * subscriber must call the Show methods to change screens.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LordeZa.Launcher
{
    /// <summary>
    /// Native UGUI overlay: menü, ayarlar, çıkış ve hata ekranları.
    /// WebView, Canvas içindeki WebViewRoot altına yerleşir; paneller onun üstünde çizilir.
    /// </summary>
    public sealed class SeaLauncherUI : MonoBehaviour
    {
        static readonly Color NavyBg = new Color(0.024f, 0.043f, 0.071f, 1f);
        static readonly Color PanelBg = new Color(0.04f, 0.07f, 0.11f, 0.96f);
        static readonly Color Gold = new Color(0.85f, 0.69f, 0.36f, 1f);
        static readonly Color Teal = new Color(0.36f, 0.78f, 0.79f, 1f);
        static readonly Color TextDim = new Color(0.78f, 0.82f, 0.88f, 1f);
        static readonly Color BtnGold = new Color(0.82f, 0.66f, 0.33f, 1f);
        static readonly Color BtnDark = new Color(0.10f, 0.16f, 0.23f, 1f);

        Font _font;
        Sprite _white;
        /// <summary>
        /// All these references are set during Build, and the Show methods use the panel fields
        /// without null checks, so the component must be built through Create before any of them is
        /// called.
        /// </summary>
        GameObject _homePanel, _statusPanel, _errorPanel, _settingsPanel, _exitBar;
        Text _statusText, _errorText, _fsLabel;
        RectTransform _spinner;
        GameObject _openBrowserBtn;

        /// <summary>
        /// Parent for the web view content. It is the canvas's first child and is stretched over
        /// all of it, so every panel renders above it.
        /// </summary>
        public Transform WebViewRoot { get; private set; }

        /// <summary>
        /// Raised by button clicks; with no subscriber a click does nothing. OnQuit is raised by
        /// both quit buttons, and OnExitToMenu by both the exit bar and the error panel's back
        /// button.
        /// </summary>
        public event Action OnPlay, OnLogin, OnProfile, OnStore, OnSettings, OnQuit;
        public event Action OnExitToMenu, OnSettingsBack, OnToggleFullscreen, OnRetry, OnOpenBrowser;

        public static SeaLauncherUI Create()
        {
            var go = new GameObject("SeaLauncherUI");
            // The canvas is a child of this object, so the whole UI survives scene loads with it.
            DontDestroyOnLoad(go);
            var ui = go.AddComponent<SeaLauncherUI>();
            ui.Build();
            return ui;
        }

        void Build()
        {
            // The second builtin font name is tried when the first one yields no font.
            _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");

            // A 4x4 opaque white texture, so an Image using it shows its colour as the exact fill;
            // panels, buttons and sprite-less images all use it.
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            var px = new Color32[16];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
            tex.SetPixels32(px); tex.Apply();
            _white = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f);

            // Buttons receive no clicks without an EventSystem; one is made only if none exists,
            // and kept across scenes.
            if (EventSystem.current == null)
                DontDestroyOnLoad(new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule)));

            var canvasGo = new GameObject("LauncherCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32760, near the top of the sorting range, so this canvas draws above overlay
            // canvases with a lower order.
            canvas.sortingOrder = short.MaxValue - 7;
            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // All sizes and offsets below are in 1920x1080 reference units; a match value of 0.5
            // weighs width and height equally when scaling to the real screen.
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            // Created before the panels so that it sits beneath them in draw order.
            var root = NewRect("WebViewRoot", canvasGo.transform);
            Stretch(root);
            WebViewRoot = root.transform;

            BuildHomePanel(canvasGo.transform);
            BuildStatusPanel(canvasGo.transform);
            BuildErrorPanel(canvasGo.transform);
            BuildSettingsPanel(canvasGo.transform);
            BuildExitBar(canvasGo.transform);
            ShowHome();
        }

        void BuildHomePanel(Transform parent)
        {
            _homePanel = NewPanel("HomePanel", parent, NavyBg);
            var logo = Resources.Load<Sprite>("SeaUi/logo") ?? Resources.Load<Sprite>("SeaArt/logo");
            if (logo != null)
            {
                var img = NewImage("Logo", _homePanel.transform, logo, Color.white);
                var rt = img.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.82f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                float w = 460f;
                // Keeps the logo's aspect ratio at a width of 460, so a 1000x250 sprite becomes
                // 460x115; Max(1, ...) prevents division by zero for a zero-width rect.
                float h = w * (logo.rect.height / Mathf.Max(1f, logo.rect.width));
                rt.sizeDelta = new Vector2(w, h);
            }
            else
            {
                Anchor(NewText("Title", _homePanel.transform, "LORDEZA", 64, Gold, TextAnchor.MiddleCenter).rectTransform,
                    new Vector2(0.5f, 0.82f), new Vector2(1100, 120));
            }
            Anchor(NewText("Sub", _homePanel.transform, "Denizleri Fethet", 24, Teal, TextAnchor.MiddleCenter).rectTransform,
                new Vector2(0.5f, 0.73f), new Vector2(900, 50));

            // The y values are fractions of the canvas height from the bottom, ordered top to
            // bottom; only the first button uses the larger primary style.
            MenuButton("OYNA", 0.58f, true, () => OnPlay?.Invoke());
            MenuButton("GİRİŞ", 0.47f, false, () => OnLogin?.Invoke());
            MenuButton("PROFİL", 0.38f, false, () => OnProfile?.Invoke());
            MenuButton("MAĞAZA", 0.29f, false, () => OnStore?.Invoke());
            MenuButton("AYARLAR", 0.20f, false, () => OnSettings?.Invoke());
            MenuButton("ÇIKIŞ", 0.10f, false, () => OnQuit?.Invoke());

            Anchor(NewText("Ver", _homePanel.transform, "LordeZa Launcher", 18, new Color(0.5f, 0.55f, 0.62f, 1f), TextAnchor.MiddleCenter).rectTransform,
                new Vector2(0.5f, 0.035f), new Vector2(800, 36));
        }

        void MenuButton(string label, float y, bool primary, Action onClick)
        {
            var btn = NewButton("Menu_" + label, _homePanel.transform, label, onClick, primary ? BtnGold : BtnDark,
                primary ? new Color(0.05f, 0.06f, 0.08f) : TextDim, primary ? 40 : 30);
            // A primary button is 460x92 with a gold background and a dark label; the others are
            // 380x66 with a dark background and dim text.
            Anchor(btn.transform as RectTransform, new Vector2(0.5f, y), new Vector2(primary ? 460 : 380, primary ? 92 : 66));
        }

        void BuildStatusPanel(Transform parent)
        {
            _statusPanel = NewPanel("StatusPanel", parent, NavyBg);
            Anchor(NewText("Title", _statusPanel.transform, "LORDEZA", 56, Gold, TextAnchor.MiddleCenter).rectTransform,
                new Vector2(0.5f, 0.60f), new Vector2(1100, 120));
            // Passing null gives the white sprite, so the spinner is a thin 56x8 teal bar that
            // Update rotates.
            var spin = NewImage("Spinner", _statusPanel.transform, null, Teal);
            var srt = spin.rectTransform;
            srt.anchorMin = srt.anchorMax = new Vector2(0.5f, 0.42f);
            srt.pivot = new Vector2(0.5f, 0.5f);
            srt.sizeDelta = new Vector2(56, 8);
            _spinner = srt;
            _statusText = NewText("Status", _statusPanel.transform, "Yükleniyor…", 28, TextDim, TextAnchor.MiddleCenter);
            Anchor(_statusText.rectTransform, new Vector2(0.5f, 0.32f), new Vector2(1200, 80));
            // Starts hidden until ShowLoading activates it.
            _statusPanel.SetActive(false);
        }

        void BuildErrorPanel(Transform parent)
        {
            _errorPanel = NewPanel("ErrorPanel", parent, NavyBg);
            Anchor(NewText("ErrTitle", _errorPanel.transform, "⚓  Bağlantı Sorunu", 44, Gold, TextAnchor.MiddleCenter).rectTransform,
                new Vector2(0.5f, 0.64f), new Vector2(1200, 100));
            _errorText = NewText("ErrMsg", _errorPanel.transform, "LordeZa sunucularına ulaşılamıyor. Lütfen internet bağlantınızı kontrol edin.", 28, TextDim, TextAnchor.MiddleCenter);
            Anchor(_errorText.rectTransform, new Vector2(0.5f, 0.46f), new Vector2(1100, 220));
            var retry = NewButton("RetryBtn", _errorPanel.transform, "Tekrar Dene", () => OnRetry?.Invoke(), BtnGold,
                new Color(0.05f, 0.06f, 0.08f), 28);
            Anchor(retry.transform as RectTransform, new Vector2(0.5f, 0.28f), new Vector2(320, 78));
            _openBrowserBtn = NewButton("OpenBrowserBtn", _errorPanel.transform, "Tarayıcıda Aç", () => OnOpenBrowser?.Invoke(), BtnDark, TextDim, 26).gameObject;
            Anchor(_openBrowserBtn.transform as RectTransform, new Vector2(0.5f, 0.18f), new Vector2(320, 64));
            // Hidden by default; each ShowError call decides whether it shows.
            _openBrowserBtn.SetActive(false);
            var back = NewButton("ErrBack", _errorPanel.transform, "‹ Menü", () => OnExitToMenu?.Invoke(), BtnDark, TextDim, 24);
            Anchor(back.transform as RectTransform, new Vector2(0.5f, 0.08f), new Vector2(220, 56));
            _errorPanel.SetActive(false);
        }

        void BuildSettingsPanel(Transform parent)
        {
            _settingsPanel = NewPanel("SettingsPanel", parent, NavyBg);
            Anchor(NewText("SetTitle", _settingsPanel.transform, "Ayarlar", 48, Gold, TextAnchor.MiddleCenter).rectTransform,
                new Vector2(0.5f, 0.78f), new Vector2(900, 100));
            var fs = NewButton("FsBtn", _settingsPanel.transform, "Tam Ekran / Pencere", () => OnToggleFullscreen?.Invoke(), BtnDark, TextDim, 28);
            Anchor(fs.transform as RectTransform, new Vector2(0.5f, 0.56f), new Vector2(460, 74));
            // Keeps the button's label so SetFullscreenState can rename it later.
            _fsLabel = fs.GetComponentInChildren<Text>();
            var quit = NewButton("SetQuit", _settingsPanel.transform, "Uygulamadan Çık", () => OnQuit?.Invoke(), BtnDark, TextDim, 28);
            Anchor(quit.transform as RectTransform, new Vector2(0.5f, 0.44f), new Vector2(460, 74));
            Anchor(NewText("SetVer", _settingsPanel.transform, "LordeZa — WebView Launcher", 20, new Color(0.5f, 0.55f, 0.62f, 1f), TextAnchor.MiddleCenter).rectTransform,
                new Vector2(0.5f, 0.30f), new Vector2(900, 40));
            var back = NewButton("SetBack", _settingsPanel.transform, "‹ Geri", () => OnSettingsBack?.Invoke(), BtnGold,
                new Color(0.05f, 0.06f, 0.08f), 28);
            Anchor(back.transform as RectTransform, new Vector2(0.5f, 0.16f), new Vector2(300, 70));
            _settingsPanel.SetActive(false);
        }

        void BuildExitBar(Transform parent)
        {
            _exitBar = NewRect("ExitBar", parent).gameObject;
            var rt = _exitBar.transform as RectTransform;
            // Anchored and pivoted at the top-left corner, and placed 12 units in from both edges.
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.sizeDelta = new Vector2(168, 52);
            rt.anchoredPosition = new Vector2(12, -12);
            var btn = NewButton("ExitBtn", _exitBar.transform, "‹ Menü", () => OnExitToMenu?.Invoke(),
                new Color(0.04f, 0.07f, 0.11f, 0.82f), Gold, 24);
            Stretch(btn.transform as RectTransform);
            _exitBar.SetActive(false);
        }

        public void ShowHome()
        {
            // Every Show method sets all five objects explicitly, so the screen never depends on
            // which one was shown before.
            _homePanel.SetActive(true); _statusPanel.SetActive(false); _errorPanel.SetActive(false);
            _settingsPanel.SetActive(false); _exitBar.SetActive(false);
        }

        public void ShowLoading(string status)
        {
            _homePanel.SetActive(false); _settingsPanel.SetActive(false);
            _statusPanel.SetActive(true); _errorPanel.SetActive(false); _exitBar.SetActive(false);
            SetStatus(status);
        }

        public void ShowError(string message, bool offerOpenBrowser)
        {
            _homePanel.SetActive(false); _settingsPanel.SetActive(false);
            _statusPanel.SetActive(false); _errorPanel.SetActive(true); _exitBar.SetActive(false);
            // Replaces the default connection message with the caller's text.
            if (_errorText != null) _errorText.text = message;
            if (_openBrowserBtn != null) _openBrowserBtn.SetActive(offerOpenBrowser);
        }

        public void ShowWeb()
        {
            _homePanel.SetActive(false); _statusPanel.SetActive(false); _errorPanel.SetActive(false);
            _settingsPanel.SetActive(false); _exitBar.SetActive(true);
        }

        public void ShowSettings()
        {
            _homePanel.SetActive(false); _statusPanel.SetActive(false); _errorPanel.SetActive(false);
            _settingsPanel.SetActive(true); _exitBar.SetActive(false);
        }

        public void SetFullscreenState(bool fullscreen)
        {
            // The label names the action the button will take: in fullscreen it offers window
            // mode, and otherwise fullscreen.
            if (_fsLabel != null) _fsLabel.text = fullscreen ? "Pencere Moduna Geç" : "Tam Ekrana Geç";
        }

        public void SetStatus(string s) { if (_statusText != null) _statusText.text = s; }

        void Update()
        {
            // Rotates only while the loading panel is active. unscaledDeltaTime keeps it turning
            // at 180 degrees per second clockwise even when Time.timeScale is 0.
            if (_spinner != null && _statusPanel != null && _statusPanel.activeSelf)
                _spinner.Rotate(0f, 0f, -180f * Time.unscaledDeltaTime);
        }

        // ---------- Helpers ----------

        static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // worldPositionStays false keeps local values, so the rect is laid out relative to its
            // new parent.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            // Full anchors with zero offsets make the rect cover its parent exactly, at any size.
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        }

        static void Anchor(RectTransform rt, Vector2 anchor, Vector2 size)
        {
            // Centres the rect on a fractional point of its parent, with a fixed size in reference
            // units.
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = Vector2.zero;
        }

        GameObject NewPanel(string name, Transform parent, Color bg)
        {
            // The panel Image keeps its default raycast target, so a visible full-screen panel
            // blocks clicks on the web view beneath it.
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Stretch(go.transform as RectTransform);
            var img = go.GetComponent<Image>();
            img.sprite = _white; img.color = bg;
            return go;
        }

        Image NewImage(string name, Transform parent, Sprite sprite, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = sprite != null ? sprite : _white;
            img.color = color;
            // Decorative images and text do not take raycasts, so they never swallow clicks meant
            // for the buttons.
            img.raycastTarget = false;
            return img;
        }

        Text NewText(string name, Transform parent, string content, int size, Color color, TextAnchor align)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var t = go.GetComponent<Text>();
            t.font = _font; t.text = content; t.fontSize = size; t.color = color;
            t.alignment = align;
            // Long text wraps at the rect's width and may spill past its height instead of being
            // cut off.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            return t;
        }

        Button NewButton(string name, Transform parent, string label, Action onClick)
        {
            // The default is the primary style: a gold background, a dark label and size 28.
            return NewButton(name, parent, label, onClick, BtnGold, new Color(0.05f, 0.06f, 0.08f), 28);
        }

        Button NewButton(string name, Transform parent, string label, Action onClick, Color bg, Color fg, int size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = _white; img.color = bg;
            var btn = go.GetComponent<Button>();
            // Routing the click through a lambda makes a null callback harmless.
            btn.onClick.AddListener(() => onClick?.Invoke());
            var t = NewText(name + "Label", go.transform, label, size, fg, TextAnchor.MiddleCenter);
            // The label is stretched to fill the button and centred within it.
            Stretch(t.rectTransform);
            return btn;
        }
    }
}
