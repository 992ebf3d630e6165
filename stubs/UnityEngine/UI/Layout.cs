// Stand-in for Unity's UnityEngine.UI layout, scaling, masking and scrolling components: settings kept, canvas scale set,
// a fitted vertical group's height set; no other layout pass is run (children are not placed).
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize = 2 }
        public FitMode verticalFit { get; set; }

        // With PreferredSize over a vertical group, each frame the height becomes the group's: its padding, its
        // active children's preferred heights (a child's own height without one) and the spacing between them.
        void LateUpdate() => Fit();

        internal void Fit()
        {
            var group = GetComponent<VerticalLayoutGroup>();
            if (verticalFit != FitMode.PreferredSize || group == null) return;
            float h = group.padding.top + group.padding.bottom;
            int n = 0;
            foreach (Transform c in transform)
            {
                if (!c.gameObject.activeSelf) continue;
                var le = c.GetComponent<LayoutElement>();
                h += le != null && le.preferredHeight >= 0f ? le.preferredHeight : ((RectTransform)c).rect.height;
                n++;
            }
            var rt = (RectTransform)transform;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, h + group.spacing * Mathf.Max(0, n - 1));
        }
    }

    public static class LayoutRebuilder
    {
        // No layout pass exists in the stand-in; positions stay as the code set them.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }

        // Each frame the root canvas gets its scale: with ScaleWithScreenSize the screen-to-reference
        // ratio of width and height, mixed in log space by matchWidthOrHeight; 1 otherwise.
        void Update()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null || transform.parent != null && transform.parent.GetComponentInParent<Canvas>() != null) return;
            float s = 1f;
            if (uiScaleMode == ScaleMode.ScaleWithScreenSize)
            {
                float lw = Mathf.Log(Screen.width / referenceResolution.x), lh = Mathf.Log(Screen.height / referenceResolution.y);
                s = Mathf.Pow(2f, Mathf.Lerp(lw, lh, matchWidthOrHeight) / Mathf.Log(2f));
            }
            canvas.scaleFactor = s;
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }

    // The normalized positions are computed from the content and viewport rects, as in Unity.
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();

        RectTransform View => viewport != null ? viewport : transform as RectTransform;

        // 1 = top of the content in view, 0 = bottom; the content is a child of the viewport. A content shorter than
        // the view counts as the view's height, from its top down.
        float ContentTop => content.localPosition.y + content.rect.yMax;
        float ContentBottom => Mathf.Min(content.localPosition.y + content.rect.yMin, ContentTop - View.rect.height);
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0f;
                float hidden = content.rect.height - View.rect.height;
                if (hidden <= 0f) return View.rect.yMin > ContentBottom ? 1f : 0f;
                return (View.rect.yMin - ContentBottom) / hidden;
            }
            set
            {
                if (content == null) return;
                float hidden = Mathf.Max(0f, content.rect.height - View.rect.height);
                Move(View.rect.yMin - Mathf.Clamp01(value) * hidden - ContentBottom);
            }
        }

        // The wheel moves the content by the turn times scrollSensitivity (a turn toward the user, below zero, shows
        // what lies further down), past an end too, even on a content shorter than the view, as Unity's default
        // Elastic movement does; the next LateUpdate brings it back inside at once (Unity eases it back over some frames).
        public void OnScroll(PointerEventData data)
        {
            if (vertical && content != null) Move(-data.scrollDelta.y * scrollSensitivity);
        }

        // As Unity's, it brings the content's layout up to date before reading its bounds.
        void LateUpdate()
        {
            if (content == null) return;
            content.GetComponent<ContentSizeFitter>()?.Fit();
            Move(ContentTop < View.rect.yMax ? View.rect.yMax - ContentTop
                : ContentBottom > View.rect.yMin ? View.rect.yMin - ContentBottom : 0f);
        }

        void Move(float dy)
        {
            if (Mathf.Abs(dy) < 0.001f) return;
            content.anchoredPosition += new Vector2(0f, dy);
            onValueChanged.Invoke(new Vector2(0f, verticalNormalizedPosition));
        }
    }
}
