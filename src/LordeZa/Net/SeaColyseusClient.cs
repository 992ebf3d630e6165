/*
 * Drives the client's combat visuals. It loads the extra effect frame sets and picks each
 * projectile's sprite, scale and arc from its kind, attack profile and ammo ID. Each frame it
 * moves projectile views along a lifted arc toward their targets and advances pooled effects that
 * follow an entity's position. It also emits trail puffs for ships with an active speedtones buff
 * and plays the skyfire flight as a coroutine. Projectile data is keyed by projectile id across
 * _projStates, _projViews, _projSpawnPos, _projMeta and _projAnims, and buff state is keyed by
 * ship id across the _speedtones* dictionaries. SetupProjectileVisual must run before
 * UpdateProjectileVisuals can animate a projectile, and ReleaseProjectileMeta drops its entries.
 */
using System;
using System.Collections.Generic;
using Colyseus;
using UnityEngine;

namespace LordeZa.Net
{
    public partial class SeaColyseusClient : MonoBehaviour
    {
        /// <summary>
        /// Ammo IDs checked by the profile, impact-scale and arc helpers below; each current ID and
        /// its legacy counterpart are always tested together.
        /// </summary>
        private const int AMMO_HOLLOW = 36;
        private const int AMMO_EXPLOSIVE = 37;
        private const int AMMO_HAVAI = 38;
        private const int AMMO_SHRAPNEL = 39;
        private const int AMMO_HAVAI_LEGACY = 3;
        private const int AMMO_SHRAPNEL_LEGACY = 4;
        /// <summary>
        /// Impact scale given to every projectile that is neither a harpoon nor one of the havai or
        /// shrapnel ammo IDs.
        /// </summary>
        private const float CANNON_IMPACT_REDUCED = 0.66f;

        /// <summary>
        /// Frame sets and sprites stored by the callbacks in PreloadCombatFxExtras; they stay null
        /// until those callbacks run, so each consumer checks for null or empty before use.
        /// </summary>
        private Sprite[] _fxLightball;
        private Sprite[] _fxShrapnel;
        private Sprite[] _fxRocket;
        private Sprite[] _fxSpeedtones;
        private Sprite[] _fxUserSunk;
        private Sprite[] _fxImpactBlood;
        private Sprite _harpoonImpactSprite;
        private Sprite _hollowAmmoSprite;

        /// <summary>
        /// Speedtones timings in seconds, compared against _now; the move threshold is a distance
        /// in scene units measured between consecutive updates.
        /// </summary>
        private const float SPEEDTONES_TRAIL_INTERVAL = 0.105f;
        private const float SPEEDTONES_IDLE_SPARKLE_INTERVAL = 0.07f;
        private const float SPEEDTONES_IDLE_STATIONARY_SEC = 0.12f;
        private const float SPEEDTONES_MOVE_THRESHOLD = 0.05f;
        private const float SPEEDTONES_IDLE_JITTER = 0.14f;

        private SeaMovementClient _movement;
        private SeaCameraController _cameraCtrl;
        private SeaInputManager _inputMgr;
        private SeaMobileHud _mobileHud;
        private SeaWeatherOverlay _weather;
        private SeaPerformanceHud _perfHud;
        private SeaModalManager _modalMgr;
        private SeaWorldIslands _worldIslands;
        private const int HARPOON_AMMO_TYPE_ID = 900;
        private int _selectedHarpoonDamage;
        private const int HARPOON_TYPEID_BASE = 1000;
        private Canvas _dmgCanvas;
        private const float NATIVE = 1f;
        private const float SHIP_PPU = 50f;
        private static readonly int[,] SHEET_ROW;
        private static readonly int[,] SHEET_COL;
        private static readonly float[] DIR_ANGLE;
        private static readonly int[] DIR_COL;
        private const float IDLE_SAIL_HP = 0.35f;
        private const float SHIP_FIRE_HP_PLAYER_MAX = 0.5f;
        private const float FIRE_EFFECT_ANIM_SPEED = 0.22f;
        private static readonly Dictionary<int, int[]> MAP_TRANSITIONS;
        private Client _client;
        private Room<GameRoomState> _room;
        private SeaLoginScreen _login;
        private bool _interactiveLogin;
        private bool _fontLogged;
        private bool _glitterLogged;
        private bool _minimapLogged;
        private bool _glitterAnimLogged;
        private bool _miniNavLogged;
        private bool _towerLogged;
        internal const float WORLD_W = 12710f;
        internal const float WORLD_H = 9300f;
        private const float WORLD_OFFX = 6355f;
        private ShipState _ownShip;
        private SeaEntityView _ownView;
        private System.Collections.IEnumerator _afkCoroutine;
        private Camera _cam;
        private Sprite[] _shipDir;
        private Sprite[] _monsterVariants;
        private Sprite _seaSprite;
        private Sprite _projSprite;
        private Sprite _fxSprite;
        private Sprite _cannonballSprite;
        private Sprite _harpoonSprite;
        private SeaAssetRegistry _assets;
        private const float MONSTER_SCALE = 0.45f;
        private Sprite[] _fxHit;
        private Sprite[] _fxExplosion;
        private Sprite[] _fxHeal;
        private Sprite[] _fxElectric;
        private Sprite[] _fxFire;
        private Sprite _fxMuzzle;
        private Sprite _diamondSprite;
        private SpriteRenderer _clickTileSr;
        private Color _clickTileColor;
        private Vector2 _clickTileBaseScale;
        /// <summary>
        /// Default frames per second for looping follow effects; one-shot effects ignore it and
        /// spread their frames across their duration.
        /// </summary>
        private const float FX_FPS = 30f;
        private bool _fxAnimLogged;
        private bool _clickMarkerLogged;
        private int _fxAnimCount;
        private SeaKeyBindingsData _keyBindings;
        private SeaGfxSettings _gfxSettings;
        private Vector3 _lastEntityClickScreen;
        private SpriteRenderer _ownMarker;
        private SpriteRenderer _targetMarker;
        private Sprite _markerOwn;
        private Sprite _markerTarget;
        private string _outId;
        private string _outKind;
        private float _outExpiry;
        private const float COMBAT_RETENTION = 10f;
        private bool _monsterLogged;
        private bool _markerLogged;
        private bool _attackerBarLogged;
        private bool _shipClassLogged;
        private bool _dirParityLogged;
        private bool _rankBadgeLogged;
        private bool _interpParityLogged;
        private int _shipClassMapped;
        private Font _font;
        private static Font _dmgFloatFont;
        private const string DmgFloatPowderIconPath = "gfxcommon/images/1_powdericon_bmpref0.png";
        private const string DmgFloatShieldIconPath = "gfxcommon/images/45_platesicon_bmpref0.png";
        private Sprite _dmgPowderIcon;
        private Sprite _dmgShieldIcon;
        private bool _realShip;
        private static readonly Color SeaColor;
        private SeaPool _projPool;
        private SeaPool _hitPool;
        private SeaPool _dmgPool;
        private SeaPool _sinkPool;
        private SeaHud _hud;
        private bool _playerRendered;
        private bool _cameraFollowed;
        private bool _realShipLogged;
        private bool _realNpcLogged;
        private bool _rotLogged;
        private bool _seaLogged;
        private Vector3 _camPos;
        private int _npcCount;
        private int _entityBarCount;
        /// <summary>
        /// Clock that follow-effect start times and all speedtones timers are measured against; it
        /// is assigned outside these methods.
        /// </summary>
        private float _now;
        private bool _isAttacking;
        private bool _logoutCountdownActive;
        private int _logoutRemaining;
        private bool _playerIsVip;
        private Coroutine _logoutCoroutine;
        private bool _isDead;
        private bool _isSwitchingMap;
        private int _pendingMapChangeTarget;
        private bool _suppressMapBannerUntilAway;
        private const float MAP_EDGE_ZONE = 90f;
        private const float MOVE_THROTTLE_SEC = 0.08f;
        private const float SAME_TILE_SUPPRESS_SEC = 0.6f;
        private const float TILE_SZ = 30f;
        private const float GLITTER_PICKUP_RADIUS = 12f;
        private const float GLITTER_DISPLAY_PX = 72f;
        private const float GLITTER_ANIM_FPS = 13.2f;
        private const string GLITTER_JACKPOT_ICON = "gfxcommon/images/31_jackpoticon.png";
        private const string GLITTER_DROP_ICON = "gfxcommon/images/25_drop.png";
        private const float GLITTER_CLICK_RADIUS = 34.5f;
        private const float SINK_FX_RANGE = 1500f;
        private int _bossMaxHp;
        private Dictionary<string, object> _lastQuestState;
        private bool _dailyAutoConsumed;
        private int _projCount;
        private int _projRemovedCount;
        private int _dmgFloatCount;
        private int _hitCount;
        private int _projPooledCount;
        private int _effectPooledCount;
        private int _dupSuppressed;
        private int _projTimeoutCount;
        private bool _projLogged;
        private bool _projPoolLogged;
        private bool _hpLogged;
        private bool _dmgLogged;
        private bool _hitLogged;
        private bool _effLogged;
        private bool _dupLogged;
        private string _currentTargetId;
        private bool _repairing;
        private bool _shortcutLogged;
        private float _preClickX;
        private float _preClickY;
        private bool _awaitMove;
        private bool _logbookOpenPending;
        private bool _hudHpLogged;
        private bool _hudInfoLogged;
        private bool _targetLogged;
        private bool _barLogged;
        private bool _fireBtnReady;
        private bool _hudCombatSync;
        private bool _labelLogged;
        private bool _npcLabelLogged;
        private bool _monsterLabelLogged;
        private bool _statBarsLogged;
        private bool _ammoStateLogged;
        private long _lastHudSpeedtonesEndsAt;
        private bool _actionPanelRendered;
        private bool _clickMoveSent;
        private bool _posChangedAfterClick;
        private bool _entityTargetSelected;
        private bool _uiBlockedLogged;
        private bool _firePressed;
        private bool _fireSentManual;
        private bool _chatHistoryReceived;
        private bool _marketStateReceived;
        private bool _depotStateReceived;
        private bool _auctionStateReceived;
        private bool _dailyLoginStateReceived;
        private bool _guildStateReceived;
        private bool _spyListStateReceived;
        private bool _rankingStateReceived;
        private bool _partyStateReceived;
        private bool _islandLayoutReceived;
        private bool _killRewardReceived;
        private bool _mapTransitionBannerShown;
        private bool _playerSunkReceived;
        private bool _respawnReceived;
        private const float ZOOM_NEAR = 9.75f;
        private const float ZOOM_FAR = 30f;
        private Vector3 _lastMouse;
        private const float TOUCH_PAN_SPEED = 166f;
        private const float JOYSTICK_DEAD_ZONE = 0.25f;
        private const float JOYSTICK_RADIUS_PX = 100f;
        private Vector2 _touchJoystickOrigin;
        private Vector2 _touchJoystickAxis;
        private const float DIR_MOVE_THRESH = 2f;
        private const float DIR_MOVE_THRESH_NPC = 0.25f;
        private string _pendingGlitterPickupId;
        private const float TOWER_LABEL_OFFSET_SC = 0.19999999f;
        private const float TOWER_HP_BAR_OFFSET_SC = 0.59999996f;
        private const float NET_REMOTE_RENDER_DELAY_MS = 55f;
        private const float NET_LOCAL_RENDER_DELAY_MS = 50f;
        private const float NET_NPC_RENDER_DELAY_MS = 52f;
        private const float NET_REMOTE_POS_SNAP_SC = 7.2f;
        private const float NET_LOCAL_POS_SNAP_SC = 4.8f;
        private const float NET_REMOTE_DISP_SNAP_SC = 0.72f;
        private const float NET_LOCAL_DISP_SNAP_SC = 0.56f;
        private const float NET_REMOTE_SMOOTH_MOV = 0.34f;
        private const float NET_REMOTE_SMOOTH_IDLE = 0.2f;
        private const float NET_LOCAL_SMOOTH_MOV = 0.42f;
        private const float NET_LOCAL_SMOOTH_IDLE = 0.24f;
        private const string REPAIR_STATUS_ICON_PATH = "gfxcommon/images/49_repairbutton_bmpref0.png";
        private SpriteRenderer _ownRepairIcon;
        private bool _repairIconLoadReq;
        private bool _repairIconLogged;
        internal static readonly Dictionary<int, string> MAP_LABELS;
        private static readonly long[] EXP_THRESH;
        private static readonly long[] BP_THRESH;
        private static readonly long[] ELITE_THRESH;
        private static readonly Color MINI_OWN;
        private static readonly Color MINI_ENEMY;
        private static readonly Color MINI_PARTY;
        private static readonly Color MINI_NPC;
        private static readonly Color MINI_GLITTER;
        private static readonly Color MINI_BOSS;
        private const int COORD_STEPS = 62;
        private static string[] _vLabels;

        /// <summary>
        /// Does nothing without an asset registry. Each request hands over a callback that stores
        /// the result in its field, so the fields are filled only when the registry calls back.
        /// </summary>
        private void PreloadCombatFxExtras()
        {
            if (_assets == null) return;
            _assets.GetEffect("lightball", 1, 19, 2, f => _fxLightball = f);
            _assets.GetEffect("ammoshrapnel", 1, 74, 2, f => _fxShrapnel = f);
            _assets.GetEffect("rocket", 1, 43, 2, f => _fxRocket = f);
            _assets.GetEffect("speedtones", 1, 23, 1, f => _fxSpeedtones = f);
            _assets.GetEffect("usersunk", 1, 45, 2, f => _fxUserSunk = f);
            _assets.GetEffect("impactblood", 1, 47, 2, f => _fxImpactBlood = f);
            _assets.GetSprite("projectiles/harpoon_effect.png", s => _harpoonImpactSprite = s);
            _assets.GetSprite("projectiles/10_ammonormal_bmpref0.png", s => _hollowAmmoSprite = s);
        }

        /// <summary>
        /// Resolution order: null gives "cannon_default", a harpoon kind (case-insensitive) gives
        /// "harpoon", and a non-blank attackProfileId wins over any ammo ID. For example, "
        /// Shrapnel " becomes "shrapnel", an empty profile with ammo 37 gives "oyuk", and ammo 38
        /// with no profile falls through to "cannon_default".
        /// </summary>
        private static string ResolveProjectileProfile(ProjectileState p)
        {
            if (p == null) return "cannon_default";
            if (string.Equals(p.kind, "harpoon", StringComparison.OrdinalIgnoreCase))
                return "harpoon";
            // Trimmed and lower-cased so that server spelling and padding don't matter; null is
            // treated as empty.
            string raw = (p.attackProfileId ?? "").Trim().ToLowerInvariant();
            if (raw.Length > 0) return raw;
            if (p.ammoTypeId == AMMO_SHRAPNEL || p.ammoTypeId == AMMO_SHRAPNEL_LEGACY)
                return "shrapnel";
            if (p.ammoTypeId == AMMO_HOLLOW || p.ammoTypeId == AMMO_EXPLOSIVE)
                return "oyuk";
            return "cannon_default";
        }

        /// <summary>
        /// Uses only the ammo ID and kind, never the attack profile. For example, a projectile with
        /// profile "shrapnel" but ammo 36 still gets the reduced 0.66 scale.
        /// </summary>
        private float GetProjectileImpactScale(ushort ammoTypeId, string kind)
        {
            if (string.Equals(kind, "harpoon", StringComparison.OrdinalIgnoreCase))
                return 1f;
            if (ammoTypeId == AMMO_HAVAI || ammoTypeId == AMMO_SHRAPNEL ||
                ammoTypeId == AMMO_HAVAI_LEGACY || ammoTypeId == AMMO_SHRAPNEL_LEGACY)
                return 1f;
            return CANNON_IMPACT_REDUCED;
        }

        /// <summary>
        /// Havai and shrapnel ammo IDs, or the shrapnel profile, raise the arc by 45%. Harpoons
        /// never reach this method because UpdateProjectileVisuals skips the arc for them.
        /// </summary>
        private float GetProjectileArcMultiplier(ushort ammoTypeId, string profile)
        {
            if (ammoTypeId == AMMO_HAVAI || ammoTypeId == AMMO_HAVAI_LEGACY ||
                ammoTypeId == AMMO_SHRAPNEL || ammoTypeId == AMMO_SHRAPNEL_LEGACY)
                return 1.45f;
            if (profile == "shrapnel")
                return 1.45f;
            return 1f;
        }

        /// <summary>
        /// Returns early without a state or renderer. It records ammo ID and kind for later lookup,
        /// with kind defaulting to "cannon", and clears any animation left under the same id so a
        /// reused id doesn't keep old frames.
        /// </summary>
        private void SetupProjectileVisual(string id, ProjectileState proj, SpriteRenderer sr, GameObject go)
        {
            if (proj == null || sr == null) return;
            _projMeta[id] = (proj.ammoTypeId, proj.kind ?? "cannon");
            _projAnims.Remove(id);

            if (string.Equals(proj.kind, "harpoon", StringComparison.OrdinalIgnoreCase))
            {
                sr.sprite = _harpoonSprite;
                go.transform.localScale = Vector3.one;
            }
            else
            {
                string profile = ResolveProjectileProfile(proj);
                // Branch order matters: shrapnel frames, then the hollow sprite for "oyuk", then
                // animated lightball frames, then the static _projSprite at 1.5 scale when no
                // effect frames have loaded yet.
                if (profile == "shrapnel" && _fxShrapnel != null && _fxShrapnel.Length > 0)
                {
                    sr.sprite = _fxShrapnel[0];
                    // A random starting frame keeps several shrapnel pellets spawned together from
                    // showing the same frame.
                    _projAnims[id] = new ProjAnimState { frames = _fxShrapnel, frameIdx = UnityEngine.Random.Range(0, _fxShrapnel.Length) };
                    go.transform.localScale = Vector3.one * 0.85f;
                }
                else if (profile == "oyuk" && _hollowAmmoSprite != null)
                {
                    sr.sprite = _hollowAmmoSprite;
                    go.transform.localScale = Vector3.one * 0.55f;
                }
                else if (_fxLightball != null && _fxLightball.Length > 0)
                {
                    sr.sprite = _fxLightball[0];
                    _projAnims[id] = new ProjAnimState { frames = _fxLightball, frameIdx = 0 };
                    go.transform.localScale = Vector3.one * 0.7f;
                }
                else
                {
                    sr.sprite = _projSprite;
                    go.transform.localScale = Vector3.one * 1.5f;
                }
            }

            // Sort order comes from the projectile's world y at spawn; UpdateProjectileVisuals
            // reapplies it every frame as y changes.
            SeaRenderSort.ApplyFx(sr, proj.y, 8);
        }

        /// <summary>
        /// Holds _lock for the whole pass over _projStates. Each entry that has a live view is
        /// shown or hidden, placed on its arc, turned toward its target, re-sorted and advanced one
        /// animation step.
        /// </summary>
        private void UpdateProjectileVisuals()
        {
            float dt = Time.deltaTime;
            lock (_lock)
            {
                foreach (var kv in _projStates)
                {
                    GameObject go;
                    // Skips states whose view is missing or already destroyed; the implicit bool
                    // of a Unity object is false after destruction.
                    if (!_projViews.TryGetValue(kv.Key, out go) || !go) continue;
                    var p = kv.Value;
                    // Hidden projectiles are deactivated and skip all positioning and animation
                    // work.
                    bool visible = ShouldRenderProjectile(p);
                    if (go.activeSelf != visible) go.SetActive(visible);
                    if (!visible) continue;

                    Vector3 target = SeaCoordinates.WorldToScene(p.targetX, p.targetY);
                    Vector3 spawn3d;
                    // The arc is measured from the recorded spawn point. Without one, the start
                    // equals the current position, so progress stays 0 and the projectile flies
                    // flat.
                    Vector3 srcPos = _projSpawnPos.TryGetValue(kv.Key, out spawn3d)
                        ? spawn3d
                        : SeaCoordinates.WorldToScene(p.x, p.y);
                    Vector3 current = SeaCoordinates.WorldToScene(p.x, p.y);
                    if (!string.Equals(p.kind, "harpoon", StringComparison.OrdinalIgnoreCase))
                    {
                        // Progress is the share of the straight-line distance already covered, and
                        // the lift 4·p·(1−p) peaks at p = 0.5. For a span of 10 scene units,
                        // max(170, 10/0.02·0.24 = 120) = 170, so the midpoint lift is 170·0.02 =
                        // 3.4 units, or 4.93 with the 1.45 multiplier. A zero span forces progress
                        // to 1 and the lift to 0.
                        float span = Vector3.Distance(srcPos, target);
                        float progress = span > 0.001f
                            ? Mathf.Clamp01(Vector3.Distance(srcPos, current) / span)
                            : 1f;
                        string arcProfile = ResolveProjectileProfile(p);
                        float arcMultiplier = GetProjectileArcMultiplier(p.ammoTypeId, arcProfile);
                        float arcPeak = Mathf.Max(170f, span / 0.02f * 0.24f) * arcMultiplier;
                        current.y += arcPeak * 0.02f * 4f * progress * (1f - progress);
                    }
                    go.transform.position = current;
                    // Aims at the target from the lifted display position rather than along the
                    // arc's tangent. The rotation is skipped when almost on target, where the
                    // angle would be meaningless.
                    Vector3 dir = target - current;
                    if (dir.sqrMagnitude > 0.0001f)
                    {
                        float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
                        go.transform.rotation = Quaternion.Euler(0f, 0f, ang);
                    }

                    var projSr = go.GetComponent<SpriteRenderer>();
                    if (projSr != null)
                        SeaRenderSort.ApplyFx(projSr, p.y, 8);

                    ProjAnimState anim;
                    if (_projAnims.TryGetValue(kv.Key, out anim) && anim.frames != null && anim.frames.Length > 0)
                    {
                        // Steps at a fixed 18 frames per second, independent of FX_FPS; the while
                        // loop catches up after long frames. For example, dt 0.1 adds 1.8,
                        // advances one frame and keeps 0.8.
                        anim.frameT += dt * 18f;
                        while (anim.frameT >= 1f)
                        {
                            anim.frameT -= 1f;
                            anim.frameIdx = (anim.frameIdx + 1) % anim.frames.Length;
                        }
                        var frame = anim.frames[anim.frameIdx];
                        if (frame != null && projSr != null && projSr.sprite != frame) projSr.sprite = frame;
                    }
                }
            }
        }

        /// <summary>
        /// Call when a projectile is removed, so a later projectile with the same id starts without
        /// stale ammo or animation data.
        /// </summary>
        private void ReleaseProjectileMeta(string id)
        {
            _projMeta.Remove(id);
            _projAnims.Remove(id);
        }

        /// <summary>
        /// Falls back to the scene origin when the ship has no live view, so a follow effect on a
        /// vanished ship jumps to the origin.
        /// </summary>
        private Vector3 GetShipScenePos(string shipId)
        {
            SeaEntityView view;
            if (_shipViews.TryGetValue(shipId, out view) && view)
                return view.transform.position;
            return Vector3.zero;
        }

        /// <summary>
        /// The returned closure re-reads the position on every call. It prefers the world position
        /// from TryGetEntityWorldPos using the normalized kind, and only then tries views, matched
        /// on the raw kind string "ship" or "npc". It gives the origin if nothing is found.
        /// </summary>
        private Func<Vector3> EntityScenePosProvider(string id, string kind)
        {
            return () =>
            {
                float wx, wy;
                if (TryGetEntityWorldPos(id, NormKind(kind), out wx, out wy))
                    return SeaCoordinates.WorldToScene(wx, wy);
                SeaEntityView view;
                if (kind == "ship" && _shipViews.TryGetValue(id, out view) && view)
                    return view.transform.position;
                if (kind == "npc" && _npcViews.TryGetValue(id, out view) && view)
                    return view.transform.position;
                return Vector3.zero;
            };
        }

        /// <summary>
        /// Ignores empty frame sets or a null provider. It reuses the first inactive slot, or
        /// creates a new GameObject with a SpriteRenderer that stays in _followFxAnims for good, so
        /// the pool grows to the peak number of effects playing at once and is never shrunk here.
        /// </summary>
        private void SpawnFollowAnimEffect(Sprite[] frames, Func<Vector3> getPos, float duration, float scale, bool loop = false, float fps = FX_FPS)
        {
            if (frames == null || frames.Length == 0 || getPos == null) return;
            FollowFxAnim slot = null;
            for (int i = 0; i < _followFxAnims.Count; i++)
            {
                if (!_followFxAnims[i].active)
                {
                    slot = _followFxAnims[i];
                    break;
                }
            }
            if (slot == null)
            {
                var go = new GameObject("followFx");
                var sr0 = go.AddComponent<SpriteRenderer>();
                slot = new FollowFxAnim { sr = sr0 };
                _followFxAnims.Add(slot);
            }
            slot.frames = frames;
            slot.getPos = getPos;
            slot.start = _now;
            // Duration is floored at 0.05 s so that the frame-index division in
            // UpdateFollowFxAnims never divides by zero or a near-zero value.
            slot.dur = Mathf.Max(0.05f, duration);
            slot.fps = fps;
            slot.loop = loop;
            slot.scale = scale;
            slot.active = true;
            slot.sr.gameObject.SetActive(true);
            slot.sr.sprite = frames[0];
            slot.sr.transform.localScale = Vector3.one * scale;
            // Positioned at once so the first rendered frame isn't drawn where this slot was last
            // used.
            SeaRenderSort.ApplyFxAtScene(slot.sr, getPos(), 42);
        }

        /// <summary>
        /// Runs once per frame over every active slot. One-shot effects spread their frames evenly
        /// over dur and deactivate at its end. Looping effects cycle at fps and never end here;
        /// StopSpeedtonesLoopFollowFx is the method here that turns them off.
        /// </summary>
        private void UpdateFollowFxAnims()
        {
            for (int i = 0; i < _followFxAnims.Count; i++)
            {
                var a = _followFxAnims[i];
                if (!a.active) continue;
                if (a.getPos != null)
                {
                    // Scale and position are reapplied every frame because the followed entity
                    // moves and the slot may have been reused with a different scale.
                    a.sr.transform.localScale = Vector3.one * a.scale;
                    SeaRenderSort.ApplyFxAtScene(a.sr, a.getPos(), 42);
                }
                float elapsed = _now - a.start;
                if (!a.loop && elapsed >= a.dur)
                {
                    a.active = false;
                    a.sr.gameObject.SetActive(false);
                    continue;
                }
                // Examples: a one-shot of 10 frames over 1 s at elapsed 0.35 gives index 3; a loop
                // of 8 frames at 30 fps at elapsed 0.5 gives 15 % 8 = 7.
                int idx = a.loop
                    ? (int)(elapsed * a.fps) % a.frames.Length
                    : Mathf.Clamp((int)(elapsed / a.dur * a.frames.Length), 0, a.frames.Length - 1);
                var fr = a.frames[idx];
                if (fr != null && a.sr.sprite != fr) a.sr.sprite = fr;
            }
        }

        /// <summary>
        /// Skipped entirely until the speedtones frames have loaded. Ships whose buff end time has
        /// passed are collected and removed after the loop, because the dictionary can't change
        /// during foreach.
        /// </summary>
        private void UpdateSpeedtonesTrails()
        {
            if (_fxSpeedtones == null || _fxSpeedtones.Length == 0) return;
            List<string> expired = null;
            float dt = Time.deltaTime;
            foreach (var kv in _speedtonesFxEnd)
            {
                if (_now >= kv.Value)
                {
                    if (expired == null) expired = new List<string>();
                    expired.Add(kv.Key);
                    continue;
                }

                SeaEntityView view;
                if (!_shipViews.TryGetValue(kv.Key, out view) || !view) continue;
                Vector3 cur = view.transform.position;
                string sid = kv.Key;
                Vector3 last;
                // On the first update after the buff starts, this only records the position;
                // movement is judged from the next frame on.
                if (!_speedtonesLastPos.TryGetValue(sid, out last))
                {
                    _speedtonesLastPos[sid] = cur;
                    _speedtonesLastTrailAt[sid] = _now;
                    continue;
                }

                // The distance is per frame, not per second, so whether a slow ship counts as
                // moving depends on frame rate. Moving resets the stationary timer and emits puffs
                // at most once per SPEEDTONES_TRAIL_INTERVAL.
                if (Vector3.Distance(cur, last) > SPEEDTONES_MOVE_THRESHOLD)
                {
                    _speedtonesStationarySec[sid] = 0f;
                    float lastTrail = _speedtonesLastTrailAt.GetValueOrDefault(sid, 0f);
                    if (_now - lastTrail >= SPEEDTONES_TRAIL_INTERVAL)
                    {
                        Vector3 moveDir = (cur - last).normalized;
                        // moveDir is non-zero after passing the distance threshold; the downward
                        // fallback only guards the normalization.
                        if (moveDir.sqrMagnitude < 0.0001f) moveDir = Vector3.down;
                        Vector3 perp = new Vector3(-moveDir.y, moveDir.x, 0f);
                        // One puff lands 0.3–0.5 units behind the ship. The second lands at 62% of
                        // that distance and is shifted sideways by up to ±0.12 along the
                        // perpendicular.
                        float backDist = 0.3f + UnityEngine.Random.Range(0f, 0.2f);
                        float lateral = (UnityEngine.Random.value - 0.5f) * 0.24f;
                        SpawnSpeedtonesTrailPuff(cur - moveDir * backDist);
                        SpawnSpeedtonesTrailPuff(cur - moveDir * backDist * 0.62f + perp * lateral);
                        _speedtonesLastTrailAt[sid] = _now;
                    }
                }
                else
                {
                    // After 0.12 s without moving, single sparkles appear at most every 0.07 s
                    // within ±0.14 units on each axis around the ship.
                    float stationary = _speedtonesStationarySec.GetValueOrDefault(sid, 0f) + dt;
                    _speedtonesStationarySec[sid] = stationary;
                    if (stationary >= SPEEDTONES_IDLE_STATIONARY_SEC)
                    {
                        float lastIdle = _speedtonesLastIdleSparkleAt.GetValueOrDefault(sid, 0f);
                        if (_now - lastIdle >= SPEEDTONES_IDLE_SPARKLE_INTERVAL)
                        {
                            Vector3 jitter = new Vector3(
                                (UnityEngine.Random.value - 0.5f) * SPEEDTONES_IDLE_JITTER * 2f,
                                (UnityEngine.Random.value - 0.5f) * SPEEDTONES_IDLE_JITTER * 2f,
                                0f);
                            SpawnSpeedtonesTrailPuff(cur + jitter);
                            _speedtonesLastIdleSparkleAt[sid] = _now;
                        }
                    }
                }

                // Updated every frame so the next comparison measures only that frame's movement.
                _speedtonesLastPos[sid] = cur;
            }

            if (expired != null)
            {
                foreach (string sid in expired)
                {
                    _speedtonesFxEnd.Remove(sid);
                    _speedtonesLastPos.Remove(sid);
                    _speedtonesLastTrailAt.Remove(sid);
                    _speedtonesStationarySec.Remove(sid);
                    _speedtonesLastIdleSparkleAt.Remove(sid);
                }
                // Runs when any buff expires and stops every looping speedtones follow effect,
                // whichever ship it belongs to.
                StopSpeedtonesLoopFollowFx();
            }
        }

        /// <summary>
        /// Every puff uses the same fixed parameters and a 0.75 alpha.
        /// </summary>
        private void SpawnSpeedtonesTrailPuff(Vector3 scenePos)
        {
            const float puffAlpha = 0.75f;
            SpawnAnimEffect(_fxSpeedtones, scenePos, 0.38f, 22f, 38, -3f, puffAlpha);
        }

        /// <summary>
        /// Matches by reference to the _fxSpeedtones array, so only looping effects built from that
        /// exact frame set are stopped; one-shot effects play out.
        /// </summary>
        private void StopSpeedtonesLoopFollowFx()
        {
            if (_fxSpeedtones == null) return;
            for (int i = 0; i < _followFxAnims.Count; i++)
            {
                var a = _followFxAnims[i];
                if (!a.active || !a.loop || a.frames != _fxSpeedtones) continue;
                a.active = false;
                a.sr.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Plays the heal frames once for 1.3 s at scale 1.1, tracking the ship's view each frame.
        /// </summary>
        private void PlayTritonBlessingFx(string shipId)
        {
            if (_fxHeal == null || _fxHeal.Length == 0) return;
            SpawnFollowAnimEffect(_fxHeal, () => GetShipScenePos(shipId), 1.3f, 1.1f, false);
        }

        /// <summary>
        /// Non-positive durations default to 4000 ms, then the value is clamped to 500–60000 ms and
        /// turned into seconds: 200 gives 0.5, 0 gives 4 and 90000 gives 60. Backdating the last
        /// trail time by one interval makes the first moving frame emit a puff at once.
        /// </summary>
        private void PlaySpeedtonesFx(string shipId, int durationMs)
        {
            float secs = Mathf.Clamp(durationMs > 0 ? durationMs : 4000,
                500, 60000) / 1000f;
            StopSpeedtonesLoopFollowFx();
            _speedtonesFxEnd[shipId] = _now + secs;
            // Clearing the last position makes the next update only record where the ship is, as
            // for a new buff.
            _speedtonesLastPos.Remove(shipId);
            _speedtonesLastTrailAt[shipId] = _now - SPEEDTONES_TRAIL_INTERVAL;
            _speedtonesStationarySec[shipId] = 0f;
            _speedtonesLastIdleSparkleAt.Remove(shipId);
        }

        /// <summary>
        /// Runs as a coroutine on this component, so it stops early if the component's GameObject
        /// is deactivated or destroyed.
        /// </summary>
        private void PlaySkyfireFx(Dictionary<string, object> m)
        {
            StartCoroutine(SkyfireFxRoutine(m));
        }

        /// <summary>
        /// Missing fields default to the own session as shooter, "ship" as target type and "flash"
        /// as variant. It ends quietly without sound or effects if either position can't be found
        /// at the start.
        /// </summary>
        private System.Collections.IEnumerator SkyfireFxRoutine(Dictionary<string, object> m)
        {
            string shooterId = GetStr(m, "shipId");
            if (shooterId.Length == 0) shooterId = _ownSessionId;
            string targetId = GetStr(m, "targetId");
            string targetType = NormKind(GetStr(m, "targetType"));
            if (targetType.Length == 0) targetType = "ship";
            string variant = GetStr(m, "variant").ToLowerInvariant();
            if (variant.Length == 0) variant = "flash";

            float sx, sy;
            if (!TryGetEntityWorldPos(shooterId, "ship", out sx, out sy))
                yield break;
            float tx, ty;
            if (!TryGetEntityWorldPos(targetId, targetType, out tx, out ty))
                yield break;

            if (shooterId == _ownSessionId)
                SeaAudioManager.Instance?.PlaySkyfire();

            float elapsed = 0f;
            // Control point of a quadratic Bezier: the midpoint of shooter and target, offset by
            // 420 world units on y.
            float mx = (sx + tx) * 0.5f;
            float my = (sy + ty) * 0.5f - 420f;
            const float SKYFIRE_WINDOW = 0.55f;
            Sprite[] trailFrames = _fxRocket != null ? _fxRocket : _fxLightball;
            float trailTimer = 0f;

            // Flies for 0.55 s. The target is re-read each frame so the curve bends toward a
            // moving target, while the shooter end stays fixed. For example, with shooter (0,0)
            // and target (1000,0), t = 0.5 gives (500, −210), half the control offset.
            while (elapsed < SKYFIRE_WINDOW)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / SKYFIRE_WINDOW);
                float wx, wy;
                if (TryGetEntityWorldPos(targetId, targetType, out wx, out wy))
                {
                    tx = wx;
                    ty = wy;
                    mx = (sx + tx) * 0.5f;
                    my = (sy + ty) * 0.5f - 420f;
                }
                float u = 1f - t;
                float qx = u * u * sx + 2f * u * t * mx + t * t * tx;
                float qy = u * u * sy + 2f * u * t * my + t * t * ty;
                Vector3 pos = SeaCoordinates.WorldToScene(qx, qy);
                trailTimer += Time.deltaTime;
                // Puffs come at most every 0.04 s; rocket frames are preferred and lightball
                // frames are the fallback, and there is no trail if neither has loaded.
                float trailAlpha = variant == "frag" ? 0.74f : 0.8f;
                if (trailFrames != null && trailFrames.Length > 0 && trailTimer >= 0.04f)
                {
                    trailTimer = 0f;
                    SpawnAnimEffect(trailFrames, pos, 0.55f, 24f, 41, -3f, trailAlpha);
                }
                yield return null;
            }

            // The impact is placed at the target's position after the flight, or at the origin if
            // it is gone. Frag uses the electric follow effect when loaded, which does nothing if
            // that set is empty, and otherwise a plain hit.
            var endProvider = EntityScenePosProvider(targetId, targetType);
            if (variant == "frag")
            {
                if (_fxElectric != null)
                    SpawnFollowAnimEffect(_fxElectric, endProvider, 1f, 1f, false);
                else
                    SpawnHit(endProvider(), 0.9f);
            }
            else
            {
                SpawnHit(endProvider(), 0.9f);
            }
        }
    }
}
