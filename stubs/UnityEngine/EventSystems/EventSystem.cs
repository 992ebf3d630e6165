// Stand-in for Unity's UnityEngine.EventSystems: EventSystem (mouse hit-testing of UI graphics, press/click dispatch), input module, event data, handler interfaces, ExecuteEvents.
using System;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    // The last enabled EventSystem is `current`, as in Unity. With an input module on the same object it
    // turns the left mouse button into pointer down/up/click events on the topmost UI graphic under the
    // mouse, and selects the control pressed.
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        GameObject _pressed, _clickTarget;

        void OnEnable() { current = this; }
        void OnDisable() { if (current == this) current = null; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        public bool IsPointerOverGameObject() => Raycast(Input.mousePosition) != null;
        public bool IsPointerOverGameObject(int pointerId) => IsPointerOverGameObject();

        void Update()
        {
            if (GetComponent<BaseInputModule>() == null) return;
            var e = new PointerEventData(this) { position = Input.mousePosition, button = PointerEventData.InputButton.Left };
            if (Input.GetMouseButtonDown(0))
            {
                GameObject hit = Input.PressTarget ?? Raycast(e.position);
                Selectable sel = hit != null ? hit.GetComponentInParent<Selectable>() : null;
                SetSelectedGameObject(sel != null ? sel.gameObject : null);
                _clickTarget = ExecuteEvents.GetEventHandler<IPointerClickHandler>(hit);
                _pressed = ExecuteEvents.ExecuteHierarchy(hit, e, ExecuteEvents.pointerDownHandler) ?? _clickTarget;
            }
            if (Input.GetMouseButtonUp(0) && _pressed != null)
            {
                e.pointerPress = _pressed;
                ExecuteEvents.ExecuteHierarchy(_pressed, e, ExecuteEvents.pointerUpHandler);
                if (_clickTarget != null && _clickTarget == ExecuteEvents.GetEventHandler<IPointerClickHandler>(Input.PressTarget ?? Raycast(e.position)))
                    ExecuteEvents.ExecuteHierarchy(_clickTarget, e, ExecuteEvents.pointerClickHandler);
                _pressed = _clickTarget = null;
            }
            // A wheel turn goes to the scroll handler at or above the object under the pointer.
            if (Input.mouseScrollDelta.y != 0f)
            {
                e.scrollDelta = Input.mouseScrollDelta;
                ExecuteEvents.ExecuteHierarchy(Raycast(e.position), e, ExecuteEvents.scrollHandler);
            }
        }

        // Topmost raycast-target graphic under a screen point on an overlay canvas with a GraphicRaycaster:
        // the highest sorting order wins, then the one drawn last (later in the hierarchy). A CanvasGroup
        // that does not block raycasts hides its subtree.
        static GameObject Raycast(Vector2 point)
        {
            GameObject best = null;
            int bestOrder = int.MinValue;
            foreach (GraphicRaycaster r in FindObjectsOfType<GraphicRaycaster>())
            {
                Canvas canvas = r.GetComponent<Canvas>();
                if (canvas == null || canvas.renderMode == RenderMode.WorldSpace || canvas.sortingOrder < bestOrder) continue;
                GameObject top = TopIn(r.transform, point);
                if (top != null) { best = top; bestOrder = canvas.sortingOrder; }
            }
            return best;
        }

        static GameObject TopIn(Transform t, Vector2 point)
        {
            if (!t.gameObject.activeInHierarchy) return null;
            CanvasGroup group = t.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && !group.blocksRaycasts) return null;
            GameObject top = null;
            Graphic g = t.GetComponent<Graphic>();
            if (g != null && g.isActiveAndEnabled && g.raycastTarget && RectTransformUtility.ScreenPointToLocalPointInRectangle(g.rectTransform, point, null, out Vector2 local) && g.rectTransform.rect.Contains(local)) top = t.gameObject;
            for (int i = 0; i < t.childCount; i++) top = TopIn(t.GetChild(i), point) ?? top;
            return top;
        }
    }

    public abstract class BaseInputModule : UIBehaviour { }
    public class StandaloneInputModule : BaseInputModule { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        public InputButton button { get; set; }
        public GameObject pointerPress { get; set; }
        public Vector2 scrollDelta { get; set; }
        // Only overlay canvases are hit-tested, and they have no event camera.
        public Camera pressEventCamera => null;
    }

    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    // An event goes to the active, enabled handlers on the nearest object (from root upward) that has any.
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, e) => h.OnPointerDown((PointerEventData)e);
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, e) => h.OnPointerUp((PointerEventData)e);
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, e) => h.OnPointerClick((PointerEventData)e);
        public static EventFunction<IScrollHandler> scrollHandler { get; } = (h, e) => h.OnScroll((PointerEventData)e);

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Array.Exists(t.GetComponents<T>(), h => h is Behaviour b && b.isActiveAndEnabled)) return t.gameObject;
            return null;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            GameObject target = GetEventHandler<T>(root);
            if (target == null) return null;
            foreach (T h in target.GetComponents<T>())
                if (h is Behaviour b && b.isActiveAndEnabled) callbackFunction(h, eventData);
            return target;
        }
    }
}
