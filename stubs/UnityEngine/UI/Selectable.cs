// Stand-in for Unity's UnityEngine.UI controls (Selectable, Button, InputField, Toggle, Slider): state kept, UnityEvents fired as in Unity.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
        };

        /// <summary>
        /// Only the interactable flag counts here. Unity's IsInteractable also turns false when a
        /// parent CanvasGroup disallows interaction.
        /// </summary>
        public bool IsInteractable() => interactable;
    }

    // A left click on an active, interactable button fires onClick.
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>
        /// Only pointer clicks reach onClick here. Unity's Button also fires it on a submit event
        /// from the keyboard or a controller.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    // Setting text applies the line type, content type and character limit, shows the value in
    // textComponent (masked for passwords; placeholder only while empty) and fires onValueChanged when it changed.
    public class InputField : Selectable
    {
        public enum ContentType { Standard = 0, IntegerNumber = 2, EmailAddress = 6, Password = 7 }
        public enum LineType { SingleLine }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string _text = "";
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public string text
        {
            get => _text;
            set
            {
                string v = value ?? "";
                if (lineType == LineType.SingleLine) v = v.Replace("\n", "").Replace("\r", "").Replace("\t", "");
                // Only IntegerNumber filters characters here. Unity's setter also filters input
                // for EmailAddress.
                if (contentType == ContentType.IntegerNumber)
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (char c in v) if (char.IsDigit(c) || c == '-' && sb.Length == 0) sb.Append(c);
                    v = sb.ToString();
                }
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == _text) return;
                _text = v;
                if (textComponent != null) textComponent.text = contentType == ContentType.Password ? new string('*', v.Length) : v;
                if (placeholder != null) placeholder.enabled = v.Length == 0;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool _isOn;
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get => _isOn;
            set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) isOn = !isOn;
        }
    }

    // value stays within minValue..maxValue (rounded when wholeNumbers) and onValueChanged fires when it changes.
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        float _value, _min, _max = 1f;
        bool _whole;
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue { get => _min; set { _min = value; Set(_value); } }
        public float maxValue { get => _max; set { _max = value; Set(_value); } }
        public bool wholeNumbers { get => _whole; set { _whole = value; Set(_value); } }
        public float value { get => _value; set => Set(value); }

        /// <summary>
        /// Nothing here moves the value from pointer input, unlike Unity's Slider, which follows
        /// drags. fillRect and handleRect are not updated to match the value.
        /// </summary>
        void Set(float input)
        {
            float v = Mathf.Clamp(input, _min, _max);
            if (_whole) v = Mathf.Round(v);
            if (v == _value) return;
            _value = v;
            onValueChanged.Invoke(v);
        }
    }
}
