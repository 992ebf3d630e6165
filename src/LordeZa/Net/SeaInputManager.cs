/*
 * Turns raw Unity touch and keyboard input into sea-map controls: a virtual joystick driven by one
 * finger on the left 45% of the screen, tap positions from the right side, a UI hit test and fixed
 * action keys. UpdateTouchInput has to run once per frame before TouchJoystickAxis is read. The
 * axis and the tracked finger id persist between frames in the instance's fields and change only
 * when touches are processed. TryGetRightTouchWorldMove reads the same frame's touches on its own,
 * without that state.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LordeZa.Net
{
    /// <summary>
    /// Joystick virtual por toque e teclas de fallback:
    /// - Space/F: atirar
    /// - X/Esc: cancelar ataque
    /// - R: reparar
    /// </summary>
    public class SeaInputManager
    {
        /// <summary>
        /// Per-axis threshold on the normalized joystick value; with the 100 px radius, a finger
        /// must move more than 25 px along an axis before that axis leaves zero.
        /// </summary>
        public const float JoystickDeadZone = 0.25f;
        public const float JoystickRadiusPx = 100f;

        /// <summary>
        /// Finger id that owns the joystick, or -1 when no finger does; only one finger can drive
        /// it at a time.
        /// </summary>
        private int _touchJoystickId = -1;
        private Vector2 _touchJoystickOrigin;
        private Vector2 _touchJoystickAxis;
        public Vector2 TouchJoystickAxis => _touchJoystickAxis;

        public void UpdateTouchInput(Action<float, float> onWorldMove, Func<bool> canMove)
        {
            // Touch support for world map movement (mobile)
            for (var i = 0; i < UnityEngine.Input.touchCount; i++)
            {
                var touch = UnityEngine.Input.GetTouch(i);
                var isLeftHalf = touch.position.x < Screen.width * 0.45f;

                switch (touch.phase)
                {
                    case TouchPhase.Began:
                        // A new left-side touch claims the joystick only while it is free, and its
                        // position becomes the stick's center for as long as that finger stays
                        // down.
                        if (isLeftHalf && _touchJoystickId < 0)
                        {
                            _touchJoystickId = touch.fingerId;
                            _touchJoystickOrigin = touch.position;
                            _touchJoystickAxis = Vector2.zero;
                        }
                        else if (!isLeftHalf && canMove())
                        {
                            // Right-half tap is read through TryGetRightTouchWorldMove
                        }

                        break;
                    case TouchPhase.Moved:
                    case TouchPhase.Stationary:
                        if (touch.fingerId != _touchJoystickId)
                        {
                            break;
                        }

                        // Each axis is divided by the radius, clamped to [-1, 1], then zeroed
                        // inside the dead zone; e.g. a delta of (30, -150) px gives raw (0.3, -1)
                        // and axis (0.3, -1), while (20, 0) gives (0, 0).
                        var delta = touch.position - _touchJoystickOrigin;
                        var rawX = Mathf.Clamp(delta.x / JoystickRadiusPx, -1f, 1f);
                        var rawY = Mathf.Clamp(delta.y / JoystickRadiusPx, -1f, 1f);
                        _touchJoystickAxis.x = Mathf.Abs(rawX) > JoystickDeadZone ? rawX : 0f;
                        _touchJoystickAxis.y = Mathf.Abs(rawY) > JoystickDeadZone ? rawY : 0f;
                        break;

                    case TouchPhase.Ended:
                    case TouchPhase.Canceled:
                        if (touch.fingerId != _touchJoystickId)
                        {
                            break;
                        }

                        // Releasing or cancelling the owning finger frees the slot and recenters
                        // the axis, so movement stops.
                        _touchJoystickId = -1;
                        _touchJoystickAxis = Vector2.zero;
                        break;
                }
            }
        }

        public bool TryGetRightTouchWorldMove(out Vector2 screenPos)
        {
            screenPos = Vector2.zero;
            for (var i = 0; i < UnityEngine.Input.touchCount; i++)
            {
                var touch = UnityEngine.Input.GetTouch(i);
                // Only touches in their Began phase on the right 55% count, so a held finger is
                // reported on one frame only; the first match wins and its position is in screen
                // pixels.
                if (touch.phase != TouchPhase.Began || !(touch.position.x >= Screen.width * 0.45f))
                {
                    continue;
                }

                screenPos = touch.position;
                return true;
            }

            return false;
        }

        public bool IsPointerOverUI()
        {
            if (EventSystem.current == null)
            {
                return false;
            }

            // The parameterless check covers the mouse pointer; touches are then tested by finger
            // id, but only the first touch.
            if (EventSystem.current.IsPointerOverGameObject())
            {
                return true;
            }

            if (UnityEngine.Input.touchCount <= 0)
            {
                return false;
            }

            var touch = UnityEngine.Input.GetTouch(0);
            return EventSystem.current.IsPointerOverGameObject(touch.fingerId);
        }

        /// <summary>
        /// GetKeyDown is true only on the frame the key goes down, so holding it fires once; these
        /// keys are fixed here and are not read from the key bindings.
        /// </summary>
        public bool GetKeyFire()
        {
            return UnityEngine.Input.GetKeyDown(KeyCode.Space) || UnityEngine.Input.GetKeyDown(KeyCode.F);
        }

        public bool GetKeyCancelAttack()
        {
            return UnityEngine.Input.GetKeyDown(KeyCode.X) || UnityEngine.Input.GetKeyDown(KeyCode.Escape);
        }

        public bool GetKeyRepair()
        {
            return UnityEngine.Input.GetKeyDown(KeyCode.R);
        }
    }
}
