using UnityEngine;

namespace LordeZa.Net
{
    /// <summary>Full-screen layer of the HUD canvas that modals open in, kept above the HUD content.</summary>
    public class SeaModalManager : MonoBehaviour
    {
        public void Init(Canvas canvas)
        {
            if (canvas == null) return;
            var rt = GetComponent<RectTransform>();
            if (rt == null) rt = gameObject.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            transform.SetAsLastSibling();
        }
    }
}
