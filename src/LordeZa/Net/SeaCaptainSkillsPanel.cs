/*
 * Rebuilds a captain skill tree screen in a Unity UI container from a loosely typed payload of
 * nested string-keyed dictionaries. Render clears the container, then reads the tree's path list
 * and the player's per-skill levels, upgrade flags and lock reasons. It emits one header row per
 * path, one row per skill, and a footer with reset and buy-crystals buttons. User choices go back
 * only through the supplied callbacks. The helper methods build the rows, buttons and texts and
 * coerce the loose values into ints, bools, strings and colours.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LordeZa.Net
{
    /// <summary>Kaptan yetenek ağacı paneli.</summary>
    public static class SeaCaptainSkillsPanel
    {
        public static void Render(
            RectTransform content,
            Font font,
            Dictionary<string, object> payload,
            Action<int> onUpgrade,
            Action onReset,
            Action<int> onBuyCrystals)
        {
            if (content == null) return;
            // Destroy is deferred to the end of the frame, so iterating the children while
            // destroying them is allowed. The old objects still exist until then.
            foreach (Transform c in content) UnityEngine.Object.Destroy(c.gameObject);

            Dictionary<string, object> state = null;
            if (payload != null && payload.TryGetValue("playerState", out var sObj))
                state = sObj as Dictionary<string, object>;

            Dictionary<string, object> tree = null;
            if (payload != null && payload.TryGetValue("tree", out var tObj))
                tree = tObj as Dictionary<string, object>;

            // When the tree or its "paths" list is missing, only a loading text stretched to fill
            // the container is shown. No footer buttons are built in that case.
            if (tree == null || !tree.TryGetValue("paths", out var pathsObj) || !(pathsObj is IList paths))
            {
                var loading = MkText(content, font, SeaI18n.T("captain_skill_loading"), 14, TextAnchor.MiddleCenter,
                    new Color(0.7f, 0.7f, 0.7f, 1f));
                var lrt = loading.GetComponent<RectTransform>();
                lrt.anchorMin = Vector2.zero;
                lrt.anchorMax = Vector2.one;
                lrt.offsetMin = lrt.offsetMax = Vector2.zero;
                return;
            }

            // Each map is keyed by skill id parsed from string keys. With no "playerState", all
            // three maps are empty, so every skill shows level 0 and cannot be upgraded.
            var skillLevels = ReadIntMap(state, "skillLevels");
            var canUpgrade = ReadBoolMap(state, "canUpgrade");
            var lockReasons = ReadStringMap(state, "lockReason");

            float y = 0f;
            foreach (var pathObj in paths)
            {
                if (!(pathObj is Dictionary<string, object> path)) continue;
                // The label falls back to "pathKey" only when both the Turkish and the English
                // names are empty.
                string pathLabel = LocalStr(GetStr(path, "nameTr"), GetStr(path, "nameEn"));
                if (string.IsNullOrEmpty(pathLabel)) pathLabel = GetStr(path, "pathKey");
                string themeColor = GetStr(path, "themeColor");
                var hdr = MkRow(content, font, pathLabel, "", 28f, ref y, new Color(0.18f, 0.14f, 0.08f, 0.95f));
                hdr.label.color = ParseColor(themeColor, new Color(1f, 0.85f, 0.45f, 1f));

                // A path with no skills list still keeps the header row already added for it.
                if (!path.TryGetValue("skills", out var skillsObj) || !(skillsObj is IList skills)) continue;

                foreach (var skillObj in skills)
                {
                    if (!(skillObj is Dictionary<string, object> sk)) continue;
                    int skillId = GetInt(sk, "id");
                    string skillLabel = LocalStr(GetStr(sk, "nameTr"), GetStr(sk, "nameEn"));
                    if (string.IsNullOrEmpty(skillLabel)) skillLabel = GetStr(sk, "skillKey");
                    int lvl = skillLevels.TryGetValue(skillId, out var lv) ? lv : 0;
                    // Clamped to at least 1, so a skill missing "maxLevel" shows "0/1" rather than
                    // "0/0".
                    int maxLvl = Math.Max(1, GetInt(sk, "maxLevel"));
                    bool can = canUpgrade.TryGetValue(skillId, out var cu) && cu;
                    string reason = lockReasons.TryGetValue(skillId, out var lr) ? lr : "";

                    // For example, an upgradable skill at level 2 of 5 shows "+ (2/5)". A locked
                    // skill with no reason shows "2/5". A locked skill with a 30-character reason
                    // shows its first 24 characters followed by an ellipsis.
                    string valueText = can ? $"+ ({lvl}/{maxLvl})" : $"{lvl}/{maxLvl}";
                    if (!can && reason.Length > 0)
                        valueText = reason.Length > 24 ? reason.Substring(0, 24) + "…" : reason;

                    var (row, _) = MkRow(content, font, skillLabel, valueText, 26f, ref y,
                        new Color(0.1f, 0.09f, 0.06f, 0.85f));
                    // Only upgradable rows get a Button, so clicking any other row does nothing.
                    // The lambda hands this row's skill id to onUpgrade.
                    if (can)
                    {
                        int captId = skillId;
                        AddRowClick(row, () => onUpgrade?.Invoke(captId));
                    }
                }
                y += 6f;
            }

            // The footer is parented after all the path rows, so it comes last in sibling order.
            var footer = new GameObject("Footer");
            footer.transform.SetParent(content, false);
            var fle = footer.AddComponent<LayoutElement>();
            fle.preferredHeight = 36f;
            fle.flexibleWidth = 1f;
            var fhl = footer.AddComponent<HorizontalLayoutGroup>();
            fhl.spacing = 8f;
            fhl.padding = new RectOffset(4, 4, 4, 4);
            fhl.childForceExpandWidth = false;

            MkButton(footer.transform, font, SeaI18n.T("captain_skill_reset"),
                new Color(0.35f, 0.12f, 0.08f, 1f), () => onReset?.Invoke());
            // Always requests a fixed quantity of 10 crystals.
            MkButton(footer.transform, font, SeaI18n.T("captain_buy_crystals"),
                new Color(0.12f, 0.22f, 0.42f, 1f), () => onBuyCrystals?.Invoke(10));
        }

        /// <summary>
        /// Splits the row at 62% of its width: the label sits on the left with an 8-pixel inset,
        /// and the value is right-aligned with an 8-pixel inset. The label Text is returned so
        /// Render can recolour path headers. The row height is also added to y.
        /// </summary>
        private static (GameObject go, Text label) MkRow(
            Transform parent, Font font, string label, string value, float h, ref float y, Color bg)
        {
            var go = new GameObject("Row");
            go.transform.SetParent(parent, false);
            go.AddComponent<Image>().color = bg;
            var le = go.AddComponent<LayoutElement>();
            le.preferredHeight = h;
            le.flexibleWidth = 1f;

            var lblGo = MkText(go.transform, font, label, 12, TextAnchor.MiddleLeft,
                new Color(0.88f, 0.85f, 0.75f, 1f));
            var lrt = lblGo.GetComponent<RectTransform>();
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = new Vector2(0.62f, 1f);
            lrt.offsetMin = new Vector2(8f, 0f);
            lrt.offsetMax = Vector2.zero;

            var valGo = MkText(go.transform, font, value, 11, TextAnchor.MiddleRight,
                new Color(1f, 0.92f, 0.55f, 1f));
            var vrt = valGo.GetComponent<RectTransform>();
            vrt.anchorMin = new Vector2(0.62f, 0f);
            vrt.anchorMax = Vector2.one;
            vrt.offsetMin = Vector2.zero;
            vrt.offsetMax = new Vector2(-8f, 0f);

            y += h;
            return (go, lblGo);
        }

        /// <summary>
        /// Sizes each button at 140 by 28 through its LayoutElement, with a centred white caption
        /// that fills the button.
        /// </summary>
        private static Button MkButton(Transform parent, Font font, string label, Color bg, Action onClick)
        {
            var go = new GameObject("Btn_" + label);
            go.transform.SetParent(parent, false);
            go.AddComponent<Image>().color = bg;
            var le = go.AddComponent<LayoutElement>();
            le.preferredWidth = 140f;
            le.preferredHeight = 28f;

            var lt = MkText(go.transform, font, label, 11, TextAnchor.MiddleCenter, Color.white);
            var lrt = lt.GetComponent<RectTransform>();
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = Vector2.one;
            lrt.offsetMin = lrt.offsetMax = Vector2.zero;

            var btn = go.AddComponent<Button>();
            btn.onClick.AddListener(() => onClick?.Invoke());
            return btn;
        }

        /// <summary>
        /// Text wraps horizontally but overflows vertically, so a long string spills past its rect
        /// instead of being cut off. Callers set the anchors themselves.
        /// </summary>
        internal static Text MkText(
            Transform parent, Font font, string text, int size, TextAnchor align, Color color)
        {
            var go = new GameObject("T");
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.text = text;
            t.alignment = align;
            t.color = color;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        internal static void AddRowClick(GameObject row, Action onClick)
        {
            // Reuses an existing Button, and RemoveAllListeners clears any earlier handler, so
            // calling this twice on one row still fires only the latest action.
            // Unity's == null check, as a missing component can come back as a fake null object.
            var btn = row.GetComponent<Button>();
            if (btn == null) btn = row.AddComponent<Button>();
            // Makes the button's colour transitions tint the row background.
            btn.targetGraphic = row.GetComponent<Image>();
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(() => onClick?.Invoke());
        }

        /// <summary>
        /// Drops any entry whose key or value does not parse as an int. For example, {"7":"3"}
        /// gives 7→3, while {"x":1} or {"7":2.5} adds nothing.
        /// </summary>
        private static Dictionary<int, int> ReadIntMap(Dictionary<string, object> d, string key)
        {
            var outMap = new Dictionary<int, int>();
            if (d == null || !d.TryGetValue(key, out var v) || !(v is Dictionary<string, object> dict))
                return outMap;
            foreach (var kv in dict)
                if (int.TryParse(kv.Key, out var id) && kv.Value != null
                    && int.TryParse(kv.Value.ToString(), out var lv))
                    outMap[id] = lv;
            return outMap;
        }

        /// <summary>
        /// Only "True", "true" or "1" in the value's text count as true, and any other value is
        /// false. For example, {"4":1} gives 4→true and {"4":"yes"} gives 4→false. Keys that are
        /// not ints are skipped.
        /// </summary>
        private static Dictionary<int, bool> ReadBoolMap(Dictionary<string, object> d, string key)
        {
            var outMap = new Dictionary<int, bool>();
            if (d == null || !d.TryGetValue(key, out var v) || !(v is Dictionary<string, object> dict))
                return outMap;
            foreach (var kv in dict)
                if (int.TryParse(kv.Key, out var id))
                    outMap[id] = kv.Value != null && (kv.Value.ToString() == "True" || kv.Value.ToString() == "true"
                        || kv.Value.ToString() == "1");
            return outMap;
        }

        /// <summary>
        /// A null value is stored as an empty string, so callers can check Length without a null
        /// test.
        /// </summary>
        private static Dictionary<int, string> ReadStringMap(Dictionary<string, object> d, string key)
        {
            var outMap = new Dictionary<int, string>();
            if (d == null || !d.TryGetValue(key, out var v) || !(v is Dictionary<string, object> dict))
                return outMap;
            foreach (var kv in dict)
                if (int.TryParse(kv.Key, out var id))
                    outMap[id] = kv.Value?.ToString() ?? "";
            return outMap;
        }

        /// <summary>
        /// Returns an empty string when the dictionary, the key or the value is missing.
        /// </summary>
        private static string GetStr(Dictionary<string, object> d, string key)
            => d != null && d.TryGetValue(key, out var v) && v != null ? v.ToString() ?? "" : "";

        /// <summary>
        /// Casts longs and doubles directly, so a double such as 3.9 becomes 3. Anything missing or
        /// unparseable yields 0.
        /// </summary>
        private static int GetInt(Dictionary<string, object> d, string key)
        {
            if (d == null || !d.TryGetValue(key, out var v) || v == null) return 0;
            if (v is int i) return i;
            if (v is long l) return (int)l;
            if (v is double db) return (int)db;
            return int.TryParse(v.ToString(), out var r) ? r : 0;
        }

        /// <summary>
        /// Uses the Turkish text only when the current language is "tr" and that text is non-empty.
        /// Otherwise it uses English, then Turkish, and the result may still be empty.
        /// </summary>
        private static string LocalStr(string tr, string en)
            => SeaI18n.Current == "tr" && !string.IsNullOrEmpty(tr) ? tr : (!string.IsNullOrEmpty(en) ? en : tr);

        /// <summary>
        /// Accepts six hex digits with or without a leading '#'. "#FFAA00" parses, while shorthand
        /// "FA0" or an eight-digit form with alpha returns the fallback.
        /// </summary>
        private static Color ParseColor(string hex, Color fallback)
        {
            if (string.IsNullOrEmpty(hex)) return fallback;
            hex = hex.TrimStart('#');
            return hex.Length == 6 && ColorUtility.TryParseHtmlString("#" + hex, out var c) ? c : fallback;
        }
    }
}
