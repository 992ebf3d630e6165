/*
 * Drives an orthographic camera over a 2D sea map whose world coordinates run X right and Y down,
 * converted to and from scene positions by dividing by SeaCoordinates.SCALE and flipping Y. After
 * Init binds a camera, HandleScrollAndPan and HandleKeyboardPan change the target zoom and the
 * free-pan position, and LateUpdateFollow chooses the ship or that free position as the center,
 * clamps it so the view stays inside the map, and then jumps or eases the transform. The camera
 * draws only into the bottom seaTopFraction of the screen, and the orthographic size is scaled by
 * that same fraction. Manual input turns off _following; FocusOnShip turns it back on and clears
 * _snapped so the next follow jumps to the ship.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LordeZa.Net
{
    /// <summary>
    /// Orthographic sea camera: zoom (wheel), pan (RMB/MMB), touch joystick pan,
    /// map bounds clamp (viewport vis.), boat follow lerp + settled snap.
    /// </summary>
    public class SeaCameraController
    {
        /// <summary>
        /// Zoom values are orthographic half-heights before scaling by seaTopFraction.
        /// </summary>
        public const float ZoomNear = 9.75f;
        public const float ZoomFar  = 30f;
        public const float DefaultZoom = 13f;
        /// <summary>
        /// At full joystick deflection, or per held key, the view moves 166 × deltaTime / SCALE
        /// world units a frame.
        /// </summary>
        public const float TouchPanSpeed = 166f;

        private Camera _cam;
        private float _targetZoom = DefaultZoom;
        private float _zoomCur    = DefaultZoom;
        /// <summary>
        /// Offset in scene units added to the ship position while following; manual panning and
        /// FocusOnShip reset it to zero.
        /// </summary>
        private Vector3 _panOffset = Vector3.zero;
        /// <summary>
        /// Last position written to the camera transform and the starting point of each eased step.
        /// </summary>
        private Vector3 _camPos;
        private Vector3 _lastMouse;
        private bool _following = true;
        /// <summary>
        /// While false, the next LateUpdateFollow places the camera exactly instead of easing
        /// toward the target.
        /// </summary>
        private bool _snapped;

        public Vector3 PanOffset { get => _panOffset; set => _panOffset = value; }
        public float TargetZoom  { get => _targetZoom; set => _targetZoom = value; }
        public float ZoomCur     => _zoomCur;
        public Vector3 CamPos    => _camPos;
        public bool Following    => _following;

        /// <summary>
        /// Camera center in world coordinates, Y down, kept clamped to the map after each follow
        /// step.
        /// </summary>
        private float _camWorldX;
        private float _camWorldY;
        public float CamWorldX => _camWorldX;
        public float CamWorldY => _camWorldY;

        public void Init(Camera cam)
        {
            _cam = cam;
            _targetZoom = _zoomCur = DefaultZoom;
        }

        /// <summary>
        /// Makes the next LateUpdateFollow jump to its target.
        /// </summary>
        public void ResetSnap() => _snapped = false;

        /// <summary>Center viewport on a world position; no boat follow.</summary>
        public void SetCameraWorldPosition(float worldX, float worldY, float worldW, float worldH,
            float seaTopFraction)
        {
            _following = false;
            _panOffset = Vector3.zero;
            // Marked as snapped so later follow steps ease from this position instead of jumping.
            _snapped = true;
            if (_cam != null)
            {
                // The rect and size are set before measuring so the clamp uses the viewport as it
                // will be drawn.
                _cam.rect = new Rect(0f, 0f, 1f, seaTopFraction);
                _cam.orthographicSize = _zoomCur * seaTopFraction;
                GetViewWorldSize(_cam, out float vw, out float vh);
                ClampCameraWorld(ref worldX, ref worldY, worldW, worldH, vw, vh);
            }
            _camWorldX = worldX;
            _camWorldY = worldY;
            ApplyCameraToTransform();
        }

        /// <summary>Viewport size in world pixels (orthographic).</summary>
        public static void GetViewWorldSize(Camera cam, out float viewWorldW, out float viewWorldH)
        {
            if (cam == null) { viewWorldW = viewWorldH = 0f; return; }
            // With orthographicSize 10.4 the view is 20.8 / SCALE world units tall; the width
            // follows the camera's pixel aspect, and Max(1) avoids a division by zero.
            viewWorldH = 2f * cam.orthographicSize / SeaCoordinates.SCALE;
            float aspect = (float)cam.pixelWidth / Mathf.Max(1, cam.pixelHeight);
            viewWorldW = viewWorldH * aspect;
        }

        /// <summary>Centered rect around cameraWorldX/Y (X left→right, Y top→bottom in world px).</summary>
        public static void GetViewWorldRect(float camWorldX, float camWorldY, Camera cam,
            out float left, out float top, out float width, out float height)
        {
            GetViewWorldSize(cam, out width, out height);
            left = camWorldX - width * 0.5f;
            top  = camWorldY - height * 0.5f;
        }

        private void ApplyCameraToTransform()
        {
            if (_cam == null) return;
            Vector3 sp = SeaCoordinates.WorldToScene(_camWorldX, _camWorldY);
            // The camera is held at a fixed z of -10.
            _camPos = new Vector3(sp.x, sp.y, -10f);
            _cam.transform.position = _camPos;
        }

        public void FocusOnShip()
        {
            _following = true;
            _panOffset = Vector3.zero;
            _snapped = false;
        }

        private void BeginManualPan()
        {
            if (_following)
            {
                _following = false;
                _panOffset = Vector3.zero;
                // Takes the eased transform position as the new free center, so the first manual
                // pan continues from what is on screen without a jump.
                _camWorldX = _camPos.x / SeaCoordinates.SCALE;
                _camWorldY = -_camPos.y / SeaCoordinates.SCALE;
            }
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }

        private static void ClampCameraWorld(ref float x, ref float y,
            float worldW, float worldH, float viewWorldW, float viewWorldH)
        {
            // Use actual viewport pixels in world space, not a fixed ScreenW×ScreenH assumption.
            float viewHalfW = viewWorldW * 0.5f;
            float viewHalfH = viewWorldH * 0.5f;
            float minX = viewHalfW;
            float maxX = worldW - viewHalfW;
            float minY = viewHalfH;
            float maxY = worldH - viewHalfH;
            // For worldW 1000 and a view 200 wide the center stays in [100, 900]; when the view is
            // wider than the map the axis is centered at worldW / 2.
            x = minX <= maxX ? Mathf.Clamp(x, minX, maxX) : worldW * 0.5f;
            y = minY <= maxY ? Mathf.Clamp(y, minY, maxY) : worldH * 0.5f;
        }

        public void HandleScrollAndPan(float seaTopFraction, Vector2 touchJoystickAxis)
        {
            if (_cam == null) return;

            // Mouse wheel zoom
            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) > 0.01f)
            {
                // Zoom-out is capped at the visibility floor, held between ZoomNear and ZoomFar,
                // so the view cannot reveal more than SeaVisibility allows. The floor is screen px
                // per world px: at it the camera's half height is pixelHeight / floor × 0.01 units,
                // which over seaTopFraction is a zoom.
                float maxVis = Mathf.Min(ZoomFar, Mathf.Max(ZoomNear,
                    _cam.pixelHeight / SeaVisibility.ComputeVisibilityZoomFloor(_cam) * 0.01f / seaTopFraction));
                // Each wheel step changes the target by 1.5, with wheel up zooming in; maxVis is
                // at least ZoomNear, so the clamp range is always valid.
                _targetZoom = Mathf.Clamp(_targetZoom - scroll * 1.5f, ZoomNear, maxVis);
            }

            // Recorded on press so the first drag frame measures from the press point.
            if (Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
                _lastMouse = Input.mousePosition;

            if (Input.GetMouseButton(1) || Input.GetMouseButton(2))
            {
                Vector3 delta = Input.mousePosition - _lastMouse;
                _lastMouse = Input.mousePosition;
                BeginManualPan();
                // World px per screen pixel: the ortho height in world px divided by the
                // viewport's pixel height, so the map moves with the cursor. Mouse Y is up-positive
                // and world Y is down-positive, hence the plus sign.
                float worldPerPixel = _cam.orthographicSize * 2f / Mathf.Max(1, _cam.pixelHeight) / SeaCoordinates.SCALE;
                // With orthographicSize 10 and a 500-pixel viewport, one screen pixel moves the
                // view 0.04 / SCALE world units.
                _camWorldX -= delta.x * worldPerPixel;
                _camWorldY += delta.y * worldPerPixel;
            }

            // The threshold ignores stick readings below a magnitude of about 0.032.
            if (touchJoystickAxis.sqrMagnitude > 0.001f)
            {
                BeginManualPan();
                float panStep = TouchPanSpeed * Time.deltaTime / SeaCoordinates.SCALE;
                _camWorldX += touchJoystickAxis.x * panStep;
                // Stick Y is up-positive and world Y is down-positive, hence the minus sign.
                _camWorldY -= touchJoystickAxis.y * panStep;
            }

            // Frame-rate independent easing: at 60 fps each frame closes 1 - e^-0.2, about 18%, of
            // the gap to the target zoom.
            _zoomCur = Mathf.Lerp(_zoomCur, _targetZoom, 1f - Mathf.Exp(-12f * Time.deltaTime));
            _cam.orthographicSize = _zoomCur * seaTopFraction;
        }

        /// <summary>Arrow-key camera control from settings. Suppressed while any text field has focus.</summary>
        public void HandleKeyboardPan(SeaKeyBindingsData bindings)
        {
            if (_cam == null || bindings == null) return;
            // Only a selected object carrying a UI InputField counts as text input here.
            if (IsTextInputFocused()) return;

            // Keys on opposite sides cancel; two keys on different axes together move the view
            // diagonally by a full step on each axis.
            float panStep = TouchPanSpeed * Time.deltaTime / SeaCoordinates.SCALE;
            bool panned = false;
            if (SeaKeyBindings.IsDown(bindings, "camLeft",  KeyCode.LeftArrow))  { BeginManualPan(); _camWorldX -= panStep; panned = true; }
            if (SeaKeyBindings.IsDown(bindings, "camRight", KeyCode.RightArrow)) { BeginManualPan(); _camWorldX += panStep; panned = true; }
            if (SeaKeyBindings.IsDown(bindings, "camUp",    KeyCode.UpArrow))    { BeginManualPan(); _camWorldY -= panStep; panned = true; }
            if (SeaKeyBindings.IsDown(bindings, "camDown",  KeyCode.DownArrow))  { BeginManualPan(); _camWorldY += panStep; panned = true; }
            // Focus reacts to the key press rather than to holding, so it fires once per press.
            if (SeaKeyBindings.WasPressed(bindings, "camFocus")) FocusOnShip();
        }

        private static bool IsTextInputFocused()
        {
            if (EventSystem.current == null) return false;
            var go = EventSystem.current.currentSelectedGameObject;
            if (go == null) return false;
            return go.GetComponent<InputField>() != null;
        }

        public void LateUpdateFollow(Vector3 shipPos, bool shipMoving,
            float worldW, float worldH, float seaTopFraction, bool isLocalPlayer = false)
        {
            if (_cam == null) return;

            // Rect and size are reapplied every frame, so a change in seaTopFraction takes effect
            // at once.
            _cam.rect = new Rect(0f, 0f, 1f, seaTopFraction);
            _cam.orthographicSize = _zoomCur * seaTopFraction;

            // Compute view bounds from actual viewport.
            GetViewWorldSize(_cam, out float viewWorldW, out float viewWorldH);

            float targetX, targetY, ny;
            if (_following)
            {
                float nx = shipPos.x / SeaCoordinates.SCALE;
                ny = -shipPos.y / SeaCoordinates.SCALE;
                // The scene-unit pan offset is turned into world units, with its Y sign flipped
                // like the ship position.
                targetX = nx + _panOffset.x / SeaCoordinates.SCALE;
                targetY = ny - _panOffset.y / SeaCoordinates.SCALE;
            }
            else
            {
                targetX = _camWorldX;
                targetY = _camWorldY;
            }

            // The clamp uses the view size just measured, so zooming out near an edge pulls the
            // center inward.
            ClampCameraWorld(ref targetX, ref targetY, worldW, worldH, viewWorldW, viewWorldH);
            _camWorldX = targetX;
            _camWorldY = targetY;

            // An unsnapped camera, or any call with isLocalPlayer true, is placed exactly; for the
            // local player the camera therefore never eases.
            if (!_snapped || isLocalPlayer)
            {
                ApplyCameraToTransform();
                _snapped = true;
                return;
            }

            Vector3 sp = SeaCoordinates.WorldToScene(targetX, targetY);
            Vector3 newPos = new Vector3(sp.x, sp.y, -10f);

            // At 60 fps each frame closes about 28% of the gap while the ship moves and about 40%
            // while it is still.
            float speed = shipMoving ? 19.7f : 30.5f;
            _camPos = Vector3.Lerp(_camPos, newPos, 1f - Mathf.Exp(-speed * Time.deltaTime));
            _cam.transform.position = _camPos;
        }

        public Vector3 ScreenToWorld(Vector3 screen, float worldW, float worldH)
        {
            if (_cam == null) return Vector3.zero;
            Vector3 world = _cam.ScreenToWorldPoint(screen);
            float x = world.x / SeaCoordinates.SCALE;
            float y = -world.y / SeaCoordinates.SCALE;
            // Converts through the camera's viewport, then clamps the result to the map's bounds.
            return new Vector3(Mathf.Clamp(x, 0f, worldW), Mathf.Clamp(y, 0f, worldH), 0f);
        }
    }
}
