/*
 * Holds the client's session state in one place: the token and ids, dictionaries keyed by entity
 * id that keep server states next to their views, label and health-bar anchors and per-entity
 * timers, HUD scratch lists, camera, movement and combat values, and static tables filled once by
 * the static constructor. Each frame, LateUpdate runs the modules' late updates and then the
 * overlay sync. The helpers read loosely typed message dictionaries and JSON text and fall back to
 * 0, "" or -1 instead of throwing. The message appliers replace the ammo catalog, keep the shared
 * fuel and update the quest tracker, pushing each change to the HUD when there is one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Colyseus.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LordeZa.Net
{
    /// <summary>
    /// Entity registries, session fields, data tables and the small shared helpers of the client.
    /// </summary>
    public partial class SeaColyseusClient : MonoBehaviour
    {
        // ---- Session ----
        private string _token;
        private string _ownSessionId = "";
        private readonly object _lock = new object();
        private int _currentMapId;
        // Remove the entity handlers WireEntityCallbacks registered on the current room.
        private readonly List<Action> _entityCallbackRemovers = new();

        // ---- Entity registries (raw id keys; "s:"/"n:"/"m:" prefixed keys where noted) ----
        private readonly Dictionary<string, ShipState> _shipStates = new();
        private readonly Dictionary<string, SeaEntityView> _shipViews = new();
        private readonly Dictionary<string, NpcState> _npcStates = new();
        private readonly Dictionary<string, SeaEntityView> _npcViews = new();
        private readonly Dictionary<string, MonsterState> _monsterStates = new();
        private readonly Dictionary<string, SeaEntityView> _monsterViews = new();
        private readonly Dictionary<string, GlitterState> _glitterStates = new();
        private readonly Dictionary<string, GameObject> _glitterViews = new();
        /// <summary>
        /// Each glitter id maps to a variant number, and each variant's animation frames are kept
        /// once in _glitterFramesByVariant.
        /// </summary>
        private readonly Dictionary<string, int> _glitterVariant = new();
        private readonly Dictionary<int, Sprite[]> _glitterFramesByVariant = new();
        private readonly Dictionary<string, float> _pickupAttemptAt = new();
        private readonly Dictionary<string, ProjectileState> _projStates = new();
        private readonly Dictionary<string, GameObject> _projViews = new();
        private readonly Dictionary<string, float> _projSpawnT = new();
        private readonly Dictionary<string, Vector3> _projSpawnPos = new();
        /// <summary>
        /// Per projectile id: its ammo type id and a kind string.
        /// </summary>
        private readonly Dictionary<string, (ushort ammoTypeId, string kind)> _projMeta = new();
        private readonly Dictionary<string, ProjAnimState> _projAnims = new();
        private readonly Dictionary<string, TowerState> _towerStates = new();
        private readonly Dictionary<string, GameObject> _towerViews = new();
        private readonly Dictionary<string, int> _towerLastHp = new();
        /// <summary>
        /// Per tower: the view the label row follows, its vertical offset, its guild tag and its
        /// display name.
        /// </summary>
        private readonly Dictionary<string, (SeaEntityView view, float yOffset, string guildTag, string displayName)> _towerLabelRows = new();
        private readonly Dictionary<string, Sprite> _towerCombatPortraits = new();
        private readonly Dictionary<string, int> _lastHp = new();
        private readonly Dictionary<string, bool> _lastDead = new();
        private readonly Dictionary<string, Vector2> _monsterLastPos = new();
        private readonly Dictionary<string, float> _recentHit = new();
        private readonly Dictionary<string, TextMesh> _labels = new();
        private readonly Dictionary<string, (SeaEntityView, float)> _labelAnchors = new();
        private readonly Dictionary<string, SeaHealthBar> _bars = new();
        private readonly Dictionary<string, (SeaEntityView, float)> _barAnchors = new();
        private readonly Dictionary<string, SpriteRenderer> _rankIcons = new();
        private readonly Dictionary<string, SpriteRenderer> _badgeIcons = new();
        private readonly Dictionary<string, string> _sideIconReq = new();
        /// <summary>
        /// Keyed by the view object itself rather than by an id string.
        /// </summary>
        private readonly Dictionary<SeaEntityView, float> _halfHCache = new();
        private readonly Dictionary<string, Sprite[]> _entityFrames = new();
        private readonly Dictionary<string, bool> _entityMonster = new();
        private readonly Dictionary<string, int> _entityVariant = new();
        private readonly Dictionary<string, Vector2> _entLastWorld = new();
        private readonly Dictionary<string, int> _entDirCol = new();
        private readonly Dictionary<string, float> _visFadeStart = new();
        private readonly Dictionary<string, bool> _visFadingOut = new();
        private readonly Dictionary<string, ShipFireFxState> _shipFireFx = new();
        private readonly List<FxAnim> _fxAnims = new();
        private readonly List<FollowFxAnim> _followFxAnims = new();
        private readonly Dictionary<string, float> _speedtonesFxEnd = new();
        private readonly Dictionary<string, Vector3> _speedtonesLastPos = new();
        private readonly Dictionary<string, float> _speedtonesLastTrailAt = new();
        private readonly Dictionary<string, float> _speedtonesStationarySec = new();
        private readonly Dictionary<string, float> _speedtonesLastIdleSparkleAt = new();
        private readonly Dictionary<int, ShipData> _shipShapes = new();
        private readonly Dictionary<string, CombatRef> _incoming = new();

        // ---- HUD buffers ----
        private readonly List<SeaHud.MiniDot> _miniBuf = new();
        private string _miniFilter;
        /// <summary>
        /// -999 matches none of the map ids in MAP_TRANSITIONS, which are 1 and 2.
        /// </summary>
        private int _miniSeaMapId = -999;
        private readonly List<SeaHud.CombatBar> _combatBuf = new();

        // ---- Camera / movement ----
        private Vector3 _panOffset;
        /// <summary>
        /// Target and current zoom start out equal.
        /// </summary>
        private float _targetZoom = SeaCameraController.DefaultZoom;
        private float _zoomCur = SeaCameraController.DefaultZoom;
        private float _lastMoveSentT;
        private int _lastMoveTileX;
        private int _lastMoveTileY;
        private float _clickTileStart;

        // ---- Combat / ammo ----
        private readonly Dictionary<int, AmmoEntry> _ammoCatalog = new();
        private float _autoFireNextAt = -1f;
        /// <summary>
        /// -999 seconds as a last-fire, last-click or last-attack time lies long before any game
        /// time.
        /// </summary>
        private float _lastFireT = -999f;
        /// <summary>
        /// Reload time in milliseconds; 1000 until something sets it.
        /// </summary>
        private int _reloadMs = 1000;
        /// <summary>
        /// The ammo used for firing and the selected cannon ammo both start as AMMO_HOLLOW.
        /// </summary>
        private int _fireAmmoTypeId = AMMO_HOLLOW;
        private int _selectedCannonTypeId = AMMO_HOLLOW;
        private string _targetKind;
        private float _lastEntityClickTime = -999f;
        private float _lastUnderAttackAt = -999f;

        // ---- Guild / party / quests / special map ----
        private readonly HashSet<string> _guildAllyTags = new();
        private readonly HashSet<string> _guildEnemyTags = new();
        private readonly List<(string name, int hp, int max, bool dead, string sid)> _partyMembersCache = new();
        private string _partyLootMode;
        private readonly Dictionary<string, object[]> _activeQuests = new();
        private string _trackedQuestId = "";
        private string _bossNpcId = "";
        /// <summary>Shared fuel as the server last sent it with a map change.</summary>
        private int _sharedFuel;

        // Sheet cells are read in drawn order: row r, column c. Headings east, south, west, north
        // (scene y is flipped) take columns 0..3; RotationToCol forces ±π/2 to 1 and 3 as well.
        static SeaColyseusClient()
        {
            // Both sheet rows use the same four columns; only the row, 0 or 1, differs.
            SHEET_ROW = new int[,] { { 0, 0, 0, 0 }, { 1, 1, 1, 1 } };
            SHEET_COL = new int[,] { { 0, 1, 2, 3 }, { 0, 1, 2, 3 } };
            // Headings in radians, 0, π/2, π and -π/2, one for each column in DIR_COL.
            DIR_ANGLE = new float[] { 0f, Mathf.PI * 0.5f, Mathf.PI, -Mathf.PI * 0.5f };
            DIR_COL = new int[] { 0, 1, 2, 3 };
            // left, right, top, bottom exit of each map; 0 = no exit on that edge.
            MAP_TRANSITIONS = new Dictionary<int, int[]>
            {
                { 1, new[] { 0, 2, 0, 0 } },
                { 2, new[] { 1, 0, 0, 0 } },
            };
            // In the table above, map 1's right exit leads to map 2 and map 2's left exit leads
            // back to map 1. MAP_LABELS shows them as "1/1" and "1/2".
            MAP_LABELS = new Dictionary<int, string> { { 1, "1/1" }, { 2, "1/2" } };
            // Each table is in ascending order. EXP_THRESH and ELITE_THRESH have 11 entries and
            // BP_THRESH has 15; EXP_THRESH starts with two zeros.
            EXP_THRESH = new long[] { 0, 0, 1000, 3000, 7000, 15000, 30000, 60000, 120000, 250000, 500000 };
            BP_THRESH = new long[] { 100, 300, 600, 1000, 1500, 2500, 4000, 6000, 9000, 13000, 18000, 25000, 35000, 50000, 70000 };
            ELITE_THRESH = new long[] { 0, 100, 300, 700, 1500, 3000, 6000, 12000, 25000, 50000, 100000 };
            // SeaColor is also the background that CountNonBackgroundPixels compares against when
            // there is no camera.
            SeaColor = new Color(0.05f, 0.24f, 0.38f);
            MINI_OWN = new Color(0.3f, 1f, 0.3f);
            MINI_ENEMY = new Color(1f, 0.25f, 0.25f);
            MINI_PARTY = new Color(0.3f, 0.75f, 1f);
            MINI_NPC = new Color(1f, 0.6f, 0.2f);
            MINI_GLITTER = new Color(1f, 0.9f, 0.3f);
            MINI_BOSS = new Color(0.85f, 0.3f, 1f);
        }

        void LateUpdate()
        {
            // LateUpdate runs after every Update of the frame, so the overlays are placed from
            // positions already moved this frame. The modules' late updates go first.
            OnModulesLateUpdate();
            SyncEntityOverlays();
        }

        // ---- Shared helpers ----

        static string GetStr(Dictionary<string, object> m, string key) => SeaHud.GetStr(m, key);

        static int GetInt(Dictionary<string, object> m, string key) => SeaHud.GetInt(m, key);

        /// <summary>
        /// A missing key, a null value or a value Convert can't turn into a float all give 0. The
        /// invariant culture makes the string "1.5" read as 1.5 whatever the system locale.
        /// </summary>
        static float GetFloat(Dictionary<string, object> m, string key)
        {
            if (m != null && m.TryGetValue(key, out var v) && v != null)
            {
                try { return Convert.ToSingle(v, CultureInfo.InvariantCulture); } catch { }
            }
            return 0f;
        }

        static bool GetBool(Dictionary<string, object> m, string key) => SeaHud.GetBool(m, key);

        /// <summary>JSON string literal, quotes included.</summary>
        static string Quote(string s) => JsonConvert.ToString(s ?? "");

        /// <summary>Top-level string value of a JSON object; "" when absent or not a string.</summary>
        static string ExtractJsonString(string json, string key)
        {
            // Null json is parsed as "", which throws and returns "", and a document that is not
            // an object fails the parse the same way. Example: {"a":"x"} gives "x" and {"a":5}
            // gives "".
            try { return JObject.Parse(json ?? "")[key] is JValue v && v.Type == JTokenType.String ? (string)v : ""; }
            catch (JsonException) { return ""; }
        }

        /// <summary>Top-level number of a JSON object; -1 when absent or not a number.</summary>
        static int ExtractJsonInt(string json, string key)
        {
            try
            {
                // Integer and float tokens both pass, but a string does not, so {"n":"5"} gives
                // -1.
                return JObject.Parse(json ?? "")[key] is JValue v && (v.Type == JTokenType.Integer || v.Type == JTokenType.Float)
                    ? (int)v : -1;
            }
            catch (JsonException) { return -1; }
        }

        /// <summary>
        /// Whole values get no decimals and others get one, with invariant thousands commas: 1234
        /// gives "1,234" and 1234.56 gives "1,234.6".
        /// </summary>
        static string FormatRwdNum(double v) => v.ToString(v % 1 == 0 ? "N0" : "N1", CultureInfo.InvariantCulture);

        static string ApplyTmpl(string tmpl, params (string key, string value)[] p)
        {
            // Each pair replaces every "{key}" in turn, and a null value becomes empty.
            // ("sec","5") turns "{sec} s" into "5 s"; placeholders with no pair stay as they are.
            foreach (var (key, value) in p) tmpl = tmpl.Replace("{" + key + "}", value ?? "");
            return tmpl;
        }

        /// <summary>Server entity type → "ship" / "npc" / "monster"; "" when empty.</summary>
        static string NormKind(string type)
        {
            // Unknown types come back trimmed and lower-cased rather than empty, so "  Tower "
            // gives "tower".
            string t = (type ?? "").Trim().ToLowerInvariant();
            if (t == "player" || t == "playership" || t == "ship") return "ship";
            if (t == "npc" || t == "npcship") return "npc";
            if (t == "monster") return "monster";
            return t;
        }

        /// <summary>
        /// A null map counts as 0.
        /// </summary>
        static int Count<T>(MapSchema<T> m) => m == null ? 0 : m.Count;

        // ---- Message appliers, input and render helpers ----

        /// <summary>map_change may carry the shared fuel ("fuel"); without it the last value stays.</summary>
        void ApplySharedFuelFromTransit(Dictionary<string, object> d)
        {
            // Only a present "fuel" key overwrites the value.
            if (d != null && d.ContainsKey("fuel")) _sharedFuel = GetInt(d, "fuel");
        }

        /// <summary>ammo_state: {ammo:[{itemTypeId,name,quantity,damage,icon}]} replaces the catalog.</summary>
        void ApplyAmmoState(Dictionary<string, object> d)
        {
            // The catalog is emptied first, so a message without an "ammo" list leaves no entries.
            // Items that aren't dictionaries are skipped, and a repeated itemTypeId keeps the last
            // one.
            _ammoCatalog.Clear();
            if (d != null && d.TryGetValue("ammo", out var raw) && raw is IList list)
            {
                foreach (var o in list)
                {
                    if (!(o is Dictionary<string, object> e)) continue;
                    _ammoCatalog[GetInt(e, "itemTypeId")] = new AmmoEntry
                    {
                        name = GetStr(e, "name"),
                        quantity = GetInt(e, "quantity"),
                        damage = GetInt(e, "damage"),
                        icon = GetStr(e, "icon"),
                    };
                }
            }
            // The count and any open action submenu are refreshed after the rebuild, so they read
            // the new entries.
            RefreshAmmoCount();
            _hud?.RefreshOpenActionSubmenu();
            // _ammoStateLogged lets the log line appear only for the first message.
            if (!_ammoStateLogged)
            {
                _ammoStateLogged = true;
                Debug.Log($"AMMO_STATE_RECEIVED types={_ammoCatalog.Count}");
            }
        }

        /// <summary>True when the entity behind key ("s:"/"n:"/"m:" + id) is within range of the own ship.</summary>
        bool CheckEntityInRange(string key, float range)
        {
            // The two-character prefix picks the kind and the rest of the key is the id. An
            // unknown prefix, or no own ship, counts as out of range.
            string kind = key.StartsWith("s:") ? "ship" : key.StartsWith("n:") ? "npc" : key.StartsWith("m:") ? "monster" : null;
            if (kind == null || _ownShip == null) return false;
            if (!TryGetEntityWorldPos(key.Substring(2), kind, out float wx, out float wy)) return false;
            float dx = wx - _ownShip.x, dy = wy - _ownShip.y;
            // Comparing squared distances avoids a square root, and the edge counts as inside: dx
            // 3, dy 4 and range 5 give 25 <= 25, true.
            return dx * dx + dy * dy <= range * range;
        }

        /// <summary>Keeps the tracked quest ("" = none) and shows its title and objective on the HUD tracker.</summary>
        void RefreshQuestTracker(string trackedId)
        {
            _trackedQuestId = trackedId ?? "";
            // q[0] is shown as the title, "?" when null, and q[1] as the objective. An id missing
            // from _activeQuests clears the tracker but is still kept as the tracked id.
            if (_trackedQuestId.Length > 0 && _activeQuests.TryGetValue(_trackedQuestId, out var q))
            {
                _hud?.SetQuestTracker(q[0]?.ToString() ?? "?", q[1]?.ToString());
                Debug.Log($"QUEST_TRACKER id={_trackedQuestId} title='{q[0]}' objective='{q[1]}'");
            }
            else
            {
                _hud?.SetQuestTracker(null, null);
                Debug.Log("QUEST_TRACKER none");
            }
        }

        IEnumerator AfkCountdown(int seconds)
        {
            // Shows one toast per second, counting down from seconds to 1. Real-time waits keep
            // counting while timeScale is 0, and the coroutine field is cleared after the last
            // second.
            for (int s = seconds; s > 0; s--)
            {
                _hud?.ShowToast(ApplyTmpl(SeaI18n.T("afk_warning_toast"), ("sec", s.ToString())), 1f, true);
                yield return new WaitForSecondsRealtime(1f);
            }
            _afkCoroutine = null;
        }

        /// <summary>Fallback zoom/pan when no camera controller exists.</summary>
        void HandleZoomPanInput()
        {
            // Scrolling up lowers the target zoom by 1.5 per unit of wheel delta, kept between
            // ZOOM_NEAR and ZOOM_FAR. Deltas under 0.01 are ignored.
            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) > 0.01f)
                _targetZoom = Mathf.Clamp(_targetZoom - scroll * 1.5f, ZOOM_NEAR, ZOOM_FAR);
            // Pressing the right or middle button sets the drag anchor, so the first held frame
            // moves only by the distance from the press point.
            if (Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
                _lastMouse = Input.mousePosition;
            if (Input.GetMouseButton(1) || Input.GetMouseButton(2))
            {
                Vector3 delta = Input.mousePosition - _lastMouse;
                _lastMouse = Input.mousePosition;
                // Pixels become world units at zoom*2 per screen height, and the offset moves
                // opposite to the mouse; zoom 10 on a 1080-pixel screen gives about 0.0185 per
                // pixel. Max(1, …) keeps a zero height from dividing by zero.
                _panOffset -= delta * (_zoomCur * 2f / Mathf.Max(1, Screen.height));
            }
            // The touch joystick pans at TOUCH_PAN_SPEED per second, scaled by the frame time.
            if (_touchJoystickAxis.sqrMagnitude > 0.001f)
                _panOffset += (Vector3)_touchJoystickAxis * (TOUCH_PAN_SPEED * Time.deltaTime);
        }

        /// <summary>Touch: left side drives the input manager's joystick, a right-side tap sails there.</summary>
        void UpdateTouchInput()
        {
            if (_inputMgr == null) return;
            // The input manager gets the move handler and a test that allows moves only while
            // there is a live own ship.
            _inputMgr.UpdateTouchInput(HandleWorldMove, () => _ownShip != null && !_isDead);
            _touchJoystickAxis = _inputMgr.TouchJoystickAxis;
            // A right-side touch is turned from screen into world coordinates and handled like a
            // click move.
            if (_ownShip != null && !_isDead && _inputMgr.TryGetRightTouchWorldMove(out Vector2 sp))
            {
                Vector2 w = ScreenToWorld(sp);
                HandleWorldMove(w.x, w.y);
            }
        }

        /// <summary>Pixels of the last rendered frame that differ from the camera background.</summary>
        int CountNonBackgroundPixels(out int total)
        {
            // ReadPixels copies the active render target into a screen-sized RGB texture, so alpha
            // plays no part in the comparison.
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            tex.Apply();
            Color32[] px = tex.GetPixels32();
            // The background is compared as Color32, so only exact byte matches count as
            // background.
            Color32 bg = _cam != null ? _cam.backgroundColor : SeaColor;
            int n = 0;
            foreach (var c in px)
                if (c.r != bg.r || c.g != bg.g || c.b != bg.b) n++;
            // The temporary texture is destroyed before returning, and total is width times
            // height.
            Destroy(tex);
            total = px.Length;
            return n;
        }
    }
}
