/*
 * Stores the player's sea-map key bindings as key code strings and maps them to Unity KeyCodes for
 * polling. SeaKeyBindingsData holds one string per action with defaults, reachable by action name
 * through Get and Set. SeaKeyBindings loads and saves it as JSON in PlayerPrefs, finds conflicting
 * assignments, turns codes into display labels and converts between code strings and KeyCode both
 * ways. Callers load once, then pass the data object to IsDown or WasPressed each frame; a code
 * that cannot be converted becomes KeyCode.None, which counts as not pressed unless a fallback key
 * is given.
 */
using System;
using UnityEngine;

namespace LordeZa.Net
{
    /// <summary>Keys as JS event.code strings, e.g. "KeyC", "Space", "ArrowLeft".</summary>
    [Serializable]
    public class SeaKeyBindingsData
    {
        /// <summary>
        /// Field defaults double as the fallback in Load, and the field names are the JSON keys
        /// that JsonUtility writes and reads.
        /// </summary>
        public string camLeft = "KeyA";
        public string camRight = "KeyD";
        public string camUp = "KeyW";
        public string camDown = "KeyS";
        public string camFocus = "KeyE";
        public string selectTarget = "KeyZ";
        public string routeCenter = "KeyV";
        public string capture = "KeyX";
        public string openCannonMenu = "KeyB";
        public string openHarpoonMenu = "KeyN";
        public string attack = "Space";
        public string cancelAttack = "KeyQ";
        public string repair = "KeyR";
        public string mapChange = "KeyM";

        /// <summary>
        /// Action names are the field names; an unknown name returns the empty string, which
        /// ToKeyCode turns into KeyCode.None.
        /// </summary>
        public string Get(string action)
        {
            return action switch
            {
                "camLeft" => camLeft,
                "camRight" => camRight,
                "camUp" => camUp,
                "camDown" => camDown,
                "camFocus" => camFocus,
                "selectTarget" => selectTarget,
                "routeCenter" => routeCenter,
                "capture" => capture,
                "openCannonMenu" => openCannonMenu,
                "openHarpoonMenu" => openHarpoonMenu,
                "attack" => attack,
                "cancelAttack" => cancelAttack,
                "repair" => repair,
                "mapChange" => mapChange,
                _ => ""
            };
        }

        /// <summary>
        /// An unknown action name changes nothing, and the code is stored as given without being
        /// checked.
        /// </summary>
        public void Set(string action, string code)
        {
            switch (action)
            {
                case "camLeft": camLeft = code; break;
                case "camRight": camRight = code; break;
                case "camUp": camUp = code; break;
                case "camDown": camDown = code; break;
                case "camFocus": camFocus = code; break;
                case "selectTarget": selectTarget = code; break;
                case "routeCenter": routeCenter = code; break;
                case "capture": capture = code; break;
                case "openCannonMenu": openCannonMenu = code; break;
                case "openHarpoonMenu": openHarpoonMenu = code; break;
                case "attack": attack = code; break;
                case "cancelAttack": cancelAttack = code; break;
                case "repair": repair = code; break;
                case "mapChange": mapChange = code; break;
            }
        }

        /// <summary>
        /// Field-by-field copy that Load uses to start its merge from defaults without altering the
        /// fallback instance.
        /// </summary>
        public SeaKeyBindingsData Clone()
        {
            return new SeaKeyBindingsData
            {
                camLeft = camLeft,
                camRight = camRight,
                camUp = camUp,
                camDown = camDown,
                camFocus = camFocus,
                selectTarget = selectTarget,
                routeCenter = routeCenter,
                capture = capture,
                openCannonMenu = openCannonMenu,
                openHarpoonMenu = openHarpoonMenu,
                attack = attack,
                cancelAttack = cancelAttack,
                repair = repair,
                mapChange = mapChange
            };
        }
    }

    public static class SeaKeyBindings
    {
        /// <summary>
        /// PlayerPrefs key under which Save writes the JSON.
        /// </summary>
        public const string StorageKey = "sea_legacy_keybindings";

        /// <summary>
        /// Pairs each action with its localization label key for the settings screen; selectTarget
        /// is in neither list, so FindConflictAction checks it separately.
        /// </summary>
        public static readonly (string action, string labelKey)[] MovementActions =
        {
            ("camLeft", "settings_keybind_move_left"),
            ("camRight", "settings_keybind_move_right"),
            ("camUp", "settings_keybind_move_up"),
            ("camDown", "settings_keybind_move_down"),
            ("camFocus", "settings_keybind_focus_ship")
        };

        public static readonly (string action, string labelKey)[] CombatActions =
        {
            ("routeCenter", "settings_keybind_set_route"),
            ("capture", "settings_keybind_capture"),
            ("openCannonMenu", "settings_keybind_open_ammo"),
            ("openHarpoonMenu", "settings_keybind_open_harpoon"),
            ("attack", "settings_keybind_attack"),
            ("cancelAttack", "settings_keybind_cancel_attack"),
            ("repair", "settings_keybind_toggle_repair"),
            ("mapChange", "settings_keybind_map_change")
        };

        public static SeaKeyBindingsData Load()
        {
            var fallback = new SeaKeyBindingsData();
            var raw = PlayerPrefs.GetString(StorageKey, "");
            // With nothing stored yet, every action keeps its default.
            if (raw.Length == 0)
                return fallback;

            try
            {
                var parsed = JsonUtility.FromJson<SeaKeyBindingsData>(raw);
                if (parsed == null)
                    return fallback;

                // Each field overrides the default only when non-empty, so JSON missing a key or
                // holding an empty value keeps that action's default; e.g. stored
                // {"attack":"KeyF"} changes only attack.
                var merged = fallback.Clone();
                if (!string.IsNullOrEmpty(parsed.camLeft)) merged.camLeft = parsed.camLeft;
                if (!string.IsNullOrEmpty(parsed.camRight)) merged.camRight = parsed.camRight;
                if (!string.IsNullOrEmpty(parsed.camUp)) merged.camUp = parsed.camUp;
                if (!string.IsNullOrEmpty(parsed.camDown)) merged.camDown = parsed.camDown;
                if (!string.IsNullOrEmpty(parsed.camFocus)) merged.camFocus = parsed.camFocus;
                if (!string.IsNullOrEmpty(parsed.selectTarget)) merged.selectTarget = parsed.selectTarget;
                if (!string.IsNullOrEmpty(parsed.routeCenter)) merged.routeCenter = parsed.routeCenter;
                if (!string.IsNullOrEmpty(parsed.capture)) merged.capture = parsed.capture;
                if (!string.IsNullOrEmpty(parsed.openCannonMenu)) merged.openCannonMenu = parsed.openCannonMenu;
                if (!string.IsNullOrEmpty(parsed.openHarpoonMenu)) merged.openHarpoonMenu = parsed.openHarpoonMenu;
                if (!string.IsNullOrEmpty(parsed.attack)) merged.attack = parsed.attack;
                if (!string.IsNullOrEmpty(parsed.cancelAttack)) merged.cancelAttack = parsed.cancelAttack;
                if (!string.IsNullOrEmpty(parsed.repair)) merged.repair = parsed.repair;
                if (!string.IsNullOrEmpty(parsed.mapChange)) merged.mapChange = parsed.mapChange;
                return merged;
            }
            catch
            {
                // Any exception while parsing or merging returns the defaults.
                return fallback;
            }
        }

        public static void Save(SeaKeyBindingsData data)
        {
            if (data == null)
                return;
            PlayerPrefs.SetString(StorageKey, JsonUtility.ToJson(data));
            // PlayerPrefs.Save writes to disk now rather than waiting for the application to quit.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Returns the first other action bound to the same code, scanning movement, then combat,
        /// then selectTarget, or null when there is none or code is empty; exceptAction is the
        /// action being rebound, so its own binding is not reported.
        /// </summary>
        public static string FindConflictAction(SeaKeyBindingsData data, string code, string exceptAction)
        {
            if (string.IsNullOrEmpty(code))
                return null;
            foreach (var (action, _) in MovementActions)
            {
                if (action != exceptAction && data.Get(action) == code)
                    return action;
            }

            foreach (var (action, _) in CombatActions)
            {
                if (action != exceptAction && data.Get(action) == code)
                    return action;
            }

            if (exceptAction != "selectTarget" && data.selectTarget == code)
                return "selectTarget";

            return null;
        }

        public static bool IsDown(SeaKeyBindingsData data, string action)
        {
            var key = ToKeyCode(data.Get(action));
            return key != KeyCode.None && UnityEngine.Input.GetKey(key);
        }

        public static bool IsDown(SeaKeyBindingsData data, string action, KeyCode fallback)
        {
            // The fallback key is polled only when the bound code does not convert, for example
            // when the binding is empty.
            var key = ToKeyCode(data.Get(action));
            if (key != KeyCode.None)
                return UnityEngine.Input.GetKey(key);
            return UnityEngine.Input.GetKey(fallback);
        }

        public static bool WasPressed(SeaKeyBindingsData data, string action)
        {
            // GetKeyDown is true only on the frame the key goes down, while IsDown uses GetKey and
            // stays true while the key is held.
            var key = ToKeyCode(data.Get(action));
            return key != KeyCode.None && UnityEngine.Input.GetKeyDown(key);
        }

        public static string Label(string code)
        {
            if (string.IsNullOrEmpty(code))
                return "-";
            // Letter and digit codes show only their last character, "KeyC" as "C" and "Digit5" as
            // "5"; named keys use arrows or localized text, and any other code is shown unchanged.
            if (code.StartsWith("Key") && code.Length == 4)
                return code.Substring(3);
            if (code.StartsWith("Digit") && code.Length == 6)
                return code.Substring(5);
            return code switch
            {
                "ArrowLeft" => "←",
                "ArrowRight" => "→",
                "ArrowUp" => "↑",
                "ArrowDown" => "↓",
                "Space" => SeaI18n.T("keybind_space"),
                "ShiftLeft" => SeaI18n.T("keybind_shift_left"),
                "ShiftRight" => SeaI18n.T("keybind_shift_right"),
                "ControlLeft" => SeaI18n.T("keybind_ctrl_left"),
                "ControlRight" => SeaI18n.T("keybind_ctrl_right"),
                "AltLeft" => SeaI18n.T("keybind_alt_left"),
                "AltRight" => SeaI18n.T("keybind_alt_right"),
                _ => code
            };
        }

        public static KeyCode ToKeyCode(string code)
        {
            if (string.IsNullOrEmpty(code))
                return KeyCode.None;

            // Letters are parsed by name with case ignored, "KeyC" giving KeyCode.C; the length of
            // 4 limits this path to one character after "Key".
            if (code.StartsWith("Key") && code.Length == 4 &&
                Enum.TryParse(code.Substring(3), true, out KeyCode key))
                return key;

            // Digits are offset from Alpha0, so "Digit7" becomes Alpha7; a non-numeric character
            // fails the parse and falls through to the cases below.
            if (code.StartsWith("Digit") && code.Length == 6 &&
                int.TryParse(code.Substring(5), out var digit))
                return (KeyCode)((int)KeyCode.Alpha0 + digit);

            // Names that Unity spells differently are mapped explicitly; anything else is tried as
            // a KeyCode name, so "F1" gives KeyCode.F1, and unmatched text gives None.
            return code switch
            {
                "Space" => KeyCode.Space,
                "ArrowLeft" => KeyCode.LeftArrow,
                "ArrowRight" => KeyCode.RightArrow,
                "ArrowUp" => KeyCode.UpArrow,
                "ArrowDown" => KeyCode.DownArrow,
                "ShiftLeft" => KeyCode.LeftShift,
                "ShiftRight" => KeyCode.RightShift,
                "ControlLeft" => KeyCode.LeftControl,
                "ControlRight" => KeyCode.RightControl,
                "AltLeft" => KeyCode.LeftAlt,
                "AltRight" => KeyCode.RightAlt,
                "Escape" => KeyCode.Escape,
                "Tab" => KeyCode.Tab,
                _ => Enum.TryParse(code, true, out KeyCode any) ? any : KeyCode.None
            };
        }

        /// <summary>
        /// Inverse of ToKeyCode: KeyCode.C becomes "KeyC", Alpha3 becomes "Digit3", mapped keys get
        /// their browser-style names, and any other key falls back to its enum name, so F1 survives
        /// the round trip as "F1".
        /// </summary>
        public static string FromKeyCode(KeyCode key)
        {
            if (key >= KeyCode.A && key <= KeyCode.Z)
                return "Key" + key;
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
                return "Digit" + ((int)key - (int)KeyCode.Alpha0);
            return key switch
            {
                KeyCode.Space => "Space",
                KeyCode.LeftArrow => "ArrowLeft",
                KeyCode.RightArrow => "ArrowRight",
                KeyCode.UpArrow => "ArrowUp",
                KeyCode.DownArrow => "ArrowDown",
                KeyCode.LeftShift => "ShiftLeft",
                KeyCode.RightShift => "ShiftRight",
                KeyCode.LeftControl => "ControlLeft",
                KeyCode.RightControl => "ControlRight",
                KeyCode.LeftAlt => "AltLeft",
                KeyCode.RightAlt => "AltRight",
                KeyCode.Escape => "Escape",
                KeyCode.Tab => "Tab",
                _ => key.ToString()
            };
        }
    }
}
