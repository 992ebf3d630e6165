/*
 * Builds a login and registration form entirely in code and hands checked input to caller-supplied
 * callbacks. Create makes a host GameObject and calls Build. Build lays out a full-screen overlay
 * canvas, a centered 420×400 panel, three input fields, two buttons and a message line, placing
 * each element with Place at a fraction of the panel's height. The buttons route to Submit or
 * Register, which check for empty fields locally and then either show an error or clear the
 * message and invoke OnSubmit or OnRegister. The client answers through ShowError, ShowInfo and
 * Hide, which all toggle the same GameObject that parents the canvas.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LordeZa.Net
{
    /// <summary>
    /// Giriş / kayıt ekranı (UGUI, kodla kurulur): kullanıcı adı, şifre, e-posta; giriş ve kayıt
    /// düğmeleri; hata / bilgi satırı. Boş alanlar gönderilmez, mesajla reddedilir.
    /// </summary>
    public sealed class SeaLoginScreen : MonoBehaviour
    {
        /// <summary>
        /// These are the message-line colors. SetMessage picks one per call, so a message keeps the
        /// color of whichever method set it last.
        /// </summary>
        static readonly Color ErrorColor = new Color(1f, 0.45f, 0.4f, 1f);
        static readonly Color InfoColor = new Color(0.55f, 0.9f, 0.75f, 1f);

        /// <summary>(username, password) — set by the client.</summary>
        public Action<string, string> OnSubmit;
        /// <summary>(username, email, password) — set by the client.</summary>
        public Action<string, string, string> OnRegister;

        /// <summary>
        /// The font and white sprite are kept because every NewImage and NewText call during Build
        /// reuses them.
        /// </summary>
        Font _font;
        Sprite _white;
        InputField _username, _password, _email;
        Text _message;

        public static SeaLoginScreen Create(Font font, SeaAssetRegistry assets)
        {
            var go = new GameObject("SeaLoginScreen");
            var screen = go.AddComponent<SeaLoginScreen>();
            screen._font = font;
            screen.Build();
            return screen;
        }

        void Build()
        {
            _white = SeaColyseusClient.MakeSprite(Color.white, 4);

            // Buttons and fields need an EventSystem; one is made only when the scene has none.
            if (EventSystem.current == null)
                new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));

            var canvasGo = new GameObject("LoginCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Parenting the canvas under this object means Hide's SetActive(false) removes the
            // whole form at once.
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Drawn over the HUD canvas and the damage-float canvas (200).
            canvas.sortingOrder = 500;
            SeaResponsiveUiScale.Apply(canvasGo.GetComponent<CanvasScaler>(), 0.5f);

            var bg = NewImage("LoginBackground", canvasGo.transform, SeaMenuTheme.OverlayDim);
            Stretch(bg.rectTransform);
            var panel = NewImage("LoginPanel", canvasGo.transform, SeaMenuTheme.PanelBg);
            Anchor(panel.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(420, 400));
            var p = panel.transform;

            // The second argument of Place is a fraction of the 400-unit panel height. At 0.90 the
            // title's center sits 360 units up, so its 36-unit height spans 342 to 378.
            Place(NewText("LoginTitle", p, SeaI18n.T("login_title"), 24, SeaMenuTheme.Brass), 0.90f, 380, 36);
            Place(NewText("LoginSubtitle", p, SeaI18n.T("login_with_account"), 14, SeaMenuTheme.TextMuted), 0.81f, 380, 24);
            // Fields sit 0.12 apart, which is 48 units, so the 38-unit fields leave a 10-unit gap.
            _username = NewInput("LoginUsername", p, SeaI18n.T("ph_username"), InputField.ContentType.Standard, 0.69f);
            _password = NewInput("LoginPassword", p, SeaI18n.T("ph_password"), InputField.ContentType.Password, 0.57f);
            _email = NewInput("LoginEmail", p, SeaI18n.T("ph_email"), InputField.ContentType.EmailAddress, 0.45f);
            Place(NewButton("LoginButton", p, SeaI18n.T("btn_login"), SeaMenuTheme.BtnPrimary, Submit), 0.31f, 320, 44);
            Place(NewButton("RegisterButton", p, SeaI18n.T("btn_register"), SeaMenuTheme.TabInactive, Register), 0.18f, 320, 40);
            // The message starts empty, and _message is the only text reassigned after Build.
            _message = NewText("LoginMessage", p, "", 14, ErrorColor);
            Place(_message, 0.07f, 390, 36);
        }

        void Submit()
        {
            // Only the username is trimmed; the password is passed exactly as typed, so spaces
            // count as content. Login ignores the e-mail field.
            string u = _username.text.Trim();
            string pw = _password.text;
            if (u.Length == 0 || pw.Length == 0)
            {
                ShowError("Kullanıcı adı ve şifre gerekli.");
                return;
            }
            // Any earlier error is cleared before the callback runs; if OnSubmit is unset,
            // clearing is the only effect.
            ShowInfo("");
            OnSubmit?.Invoke(u, pw);
        }

        void Register()
        {
            string u = _username.text.Trim();
            string em = _email.text.Trim();
            string pw = _password.text;
            // Registration also needs a non-blank e-mail, which is trimmed like the username.
            if (u.Length == 0 || em.Length == 0 || pw.Length == 0)
            {
                ShowError("Kullanıcı adı, e-posta ve şifre gerekli.");
                return;
            }
            ShowInfo("");
            OnRegister?.Invoke(u, em, pw);
        }

        /// <summary>Also brings a hidden screen back, so a later connect error is seen.</summary>
        public void ShowError(string msg)
        {
            SetMessage(msg, ErrorColor);
        }

        public void ShowInfo(string msg)
        {
            SetMessage(msg, InfoColor);
        }

        void SetMessage(string msg, Color color)
        {
            gameObject.SetActive(true);
            // A null message becomes an empty line rather than a null text.
            _message.text = msg ?? "";
            _message.color = color;
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        }

        static void Anchor(RectTransform rt, Vector2 anchor, Vector2 size)
        {
            // With both anchors at one point, sizeDelta is the element's absolute size, and a zero
            // anchoredPosition centers it on that point.
            rt.anchorMin = rt.anchorMax = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = Vector2.zero;
        }

        static void Place(Component c, float y, float w, float h)
        {
            // The cast requires c to be on a UI object with a RectTransform, as every object from
            // NewImage and NewText is.
            Anchor((RectTransform)c.transform, new Vector2(0.5f, y), new Vector2(w, h));
        }

        Image NewImage(string name, Transform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.sprite = _white; img.color = color;
            return img;
        }

        Text NewText(string name, Transform parent, string content, int size, Color color)
        {
            var t = SeaCaptainSkillsPanel.MkText(parent, _font, content, size, TextAnchor.MiddleCenter, color);
            t.gameObject.name = name;
            // Labels and placeholders ignore raycasts, so clicks fall through to the button or
            // field image beneath.
            t.raycastTarget = false;
            return t;
        }

        InputField NewInput(string name, Transform parent, string placeholder, InputField.ContentType type, float y)
        {
            var bg = NewImage(name, parent, SeaMenuTheme.RowBg);
            Place(bg, y, 320, 38);
            var ph = NewText("Placeholder", bg.transform, placeholder, 15, SeaMenuTheme.TextMuted);
            ph.fontStyle = FontStyle.Italic;
            Stretch(ph.rectTransform);
            var txt = NewText("Text", bg.transform, "", 15, SeaMenuTheme.TextPrimary);
            // Rich text is off so typed characters such as angle brackets show literally instead
            // of being parsed as markup.
            txt.supportRichText = false;
            Stretch(txt.rectTransform);
            // Added after both texts exist so it can be wired to them at once.
            var input = bg.gameObject.AddComponent<InputField>();
            input.textComponent = txt;
            input.placeholder = ph;
            input.contentType = type;
            input.lineType = InputField.LineType.SingleLine;
            return input;
        }

        Button NewButton(string name, Transform parent, string label, Color bg, Action onClick)
        {
            var img = NewImage(name, parent, bg);
            var btn = img.gameObject.AddComponent<Button>();
            // The lambda adapts the plain Action to the UnityAction that onClick expects.
            btn.onClick.AddListener(() => onClick());
            var t = NewText(name + "Label", img.transform, label, 18, SeaMenuTheme.TextPrimary);
            Stretch(t.rectTransform);
            return btn;
        }
    }
}
