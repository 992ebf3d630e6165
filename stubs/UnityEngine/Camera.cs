// Stand-in for Unity's UnityEngine.Camera (orthographic screen/world/viewport math, values kept, nothing rendered).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public class Camera : Behaviour
    {
        static readonly List<Camera> _all = new List<Camera>();

        public Camera() { _all.Add(this); }

        // The first enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                _all.RemoveAll(c => c == null);
                return _all.Find(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
            }
        }

        /// <summary>
        /// Defaults to orthographic here, unlike a new Unity camera, which starts in perspective.
        /// </summary>
        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        Rect PixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);
        public int pixelWidth => (int)PixelRect.width;
        public int pixelHeight => (int)PixelRect.height;
        float Aspect => PixelRect.width / Mathf.Max(PixelRect.height, 1f);

        // Orthographic view: the viewport spans 2*orthographicSize world units vertically around the camera.
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            // The conversions below always use this orthographic mapping, even when orthographic
            // is false, unlike Unity, which projects through the field of view for a perspective
            // camera.
            var local = new Vector3((v.x - 0.5f) * 2f * orthographicSize * Aspect, (v.y - 0.5f) * 2f * orthographicSize, v.z);
            return transform.position + transform.rotation * local;
        }
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            if (orthographicSize == 0f) return new Vector3(0.5f, 0.5f, local.z);
            return new Vector3(local.x / (2f * orthographicSize * Aspect) + 0.5f, local.y / (2f * orthographicSize) + 0.5f, local.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 s) { Rect r = PixelRect; return new Vector3((s.x - r.x) / r.width, (s.y - r.y) / r.height, s.z); }
        public Vector3 ViewportToScreenPoint(Vector3 v) { Rect r = PixelRect; return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z); }
        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(ScreenToViewportPoint(s));
        public Vector3 WorldToScreenPoint(Vector3 p) => ViewportToScreenPoint(WorldToViewportPoint(p));
    }
}
