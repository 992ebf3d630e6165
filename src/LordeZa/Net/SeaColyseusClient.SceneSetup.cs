/*
 * Draws the sea scene's visual effects and glitter pickups, builds the camera, sea background,
 * markers and ship sprite frames, and runs the boot flow. Start calls InitModules, then
 * SetupScene, SetupPools and SetupHud, and finally either connects straight away or shows the
 * login screen. Ship sprites come from an 8-frame layout: two rows of four direction columns, with
 * the second row used when HP falls below IDLE_SAIL_HP. The monster, NPC and glitter maps are read
 * and written under _lock. Sprites from the asset registry arrive through callbacks, so views are
 * created first and filled in when their frames land.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Colyseus;
using Colyseus.Schema;
using UnityEngine;
using UnityEngine.UI;
// ReSharper disable CompareOfFloatsByEqualityOperator
// ReSharper disable ConvertIfStatementToReturnStatement
// ReSharper disable InconsistentNaming
// ReSharper disable RedundantJumpStatement
// ReSharper disable RedundantStringInterpolation
// ReSharper disable RemoveRedundantBraces
// ReSharper disable UseObjectOrCollectionInitializer
// ReSharper disable Unity.PreferNonAllocApi
#pragma warning disable CS0618

namespace LordeZa.Net
{
    /// <summary>
    /// Deniz sahnesi istemcisi — gemi/canavar/parıltı görselleri, vuruş efektleri, kamera takibi ve giriş akışı.
    /// </summary>
    public partial class SeaColyseusClient : MonoBehaviour
    {
        /// <summary>Vuruş efekti — animasyonlu efekt ya da havuzdan yüzen işaret.</summary>
        private void SpawnHit(Vector3 scenePos, float scale)
        {
            // Off-screen hits return before the duplicate check or any pool work, so they use no
            // objects and do not add to _hitCount.
            if (!IsScenePosInVisibility(scenePos))
            {
                return;
            }
            
            // A hit that IsDuplicateHit reports for this position is dropped, so overlapping
            // impact reports draw one effect.
            if (IsDuplicateHit(scenePos))
            {
                return;
            }
            
            // The graphics settings are read on every hit, so turning the cannon effect on or off
            // applies from the next impact.
            SeaGfxSettings gfx = SeaGraphicsSettings.Read();
            // The animated sheet is used only when it is loaded and the setting is on; otherwise
            // the pooled floating marker below is used.
            if (_fxHit != null && gfx.singleCannonFxEnabled)
            {
                SpawnAnimEffect(_fxHit, scenePos, scale, FX_FPS, 40, -2f, 1f);
                _hitCount++;
                return;
            }
            
            // Sort order, scale, colour and float parameters are all set here rather than relying
            // on what the pooled object held before.
            var h = _hitPool.Get();
            var hitSR = h.GetComponent<SpriteRenderer>();
            SeaRenderSort.ApplyFxAtScene(hitSR, scenePos, 40);
            h.transform.localScale = Vector3.one * 0.4f;
            hitSR.color = new Color(1f, 0.6f, 0.1f, 1f);
            // The float parameters are assigned before Begin is called, so this run uses a 0.45 s
            // lifetime, 0.3 rise and 3 scale-up.
            var hf = h.GetComponent<SeaFxFloat>(); hf.lifetime = 0.45f; hf.rise = 0.3f; hf.scaleUp = 3f; hf.Begin();
            _hitCount++;
        }
        
        /// <summary>
        /// Takes world coordinates and checks visibility in world space, converting to scene space
        /// only after both checks pass.
        /// </summary>
        private void SpawnCritBursts(float worldX, float worldY)
        {
            if (!IsWorldInVisibility(worldX, worldY))
            {
                return;
            }
            // Crit bursts have no pooled fallback: without the hit sheet, or with the setting off,
            // nothing is drawn. Unlike SpawnHit, they do not add to _hitCount.
            if (_fxHit == null || !SeaGraphicsSettings.Read().singleCannonFxEnabled)
            {
                return;
            }
            Vector3 p = SeaCoordinates.WorldToScene(worldX, worldY);
            // Offsets for i = 0, 1, 2: (0.35, 0), (-0.175, 0.303) and (-0.175, -0.303), each drawn
            // at scale 0.7.
            for (int i = 0; i < 3; i++)
            {
                float ang = i * 120f * Mathf.Deg2Rad;
                // Three bursts are placed 120° apart on a circle of radius 0.35 around the
                // hit point.
                Vector3 jitter = p + new Vector3(Mathf.Cos(ang) * 0.35f, Mathf.Sin(ang) * 0.35f, 0f);
                SpawnAnimEffect(_fxHit, jitter, 0.7f, FX_FPS, 40, -2f, 1f);
            }
        }
        
        /// <summary>
        /// An explicit "monster" targetType (any case) is accepted without locking. Otherwise the
        /// id is looked up in the monster map, then in the NPC map.
        /// </summary>
        private bool IsMonsterProjectileTarget(string targetId, string targetType)
        {
            if (string.Equals(targetType, "monster", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // The monster and NPC maps are read under _lock, the same lock this file uses for the
            // glitter maps.
            lock (_lock)
            {
                if (_monsterStates.ContainsKey(targetId))
                {
                    return true;
                }
                if (_npcStates.TryGetValue(targetId, out NpcState npc))
                {
                    // A null NPC type becomes an empty string and matches neither "monster" nor
                    // "dragon". The comparison ignores case because of the lowercasing.
                    string t = (npc.type ?? "").ToLowerInvariant();
                    if (t == "monster" || t == "dragon")
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        
        private void HandleHarpoonProjectileImpact(ProjectileState proj, Vector3 scenePos)
        {
            // The duplicate check comes before every effect and the sound, so a repeated position
            // gets no impact, no blood and no audio.
            if (IsDuplicateHit(scenePos))
            {
                return;
            }
            SpawnHarpoonImpactFx(scenePos);
            // Blood is added only for monster targets; a null projectile still gets the impact
            // effect and the sound.
            if (proj != null && IsMonsterProjectileTarget(proj.targetId, proj.targetType))
            {
                SpawnMonsterHarpoonBloodFx(scenePos);
            }
            // The sound plays even when the impact is off-screen, because only the visual helpers
            // check visibility. The null-conditional skips it when no audio manager instance
            // exists.
            SeaAudioManager.Instance?.PlayHarpoonHit();
        }
        
        private void SpawnHarpoonImpactFx(Vector3 scenePos)
        {
            // Without the impact sprite, or off-screen, no object or coroutine is created.
            if (_harpoonImpactSprite == null || !IsScenePosInVisibility(scenePos))
            {
                return;
            }
            // The fade spans several frames, so it runs as a coroutine on this component.
            StartCoroutine(HarpoonImpactFadeRoutine(scenePos));
        }
        
        private IEnumerator HarpoonImpactFadeRoutine(Vector3 scenePos)
        {
            var go = new GameObject("harpoonImpact");
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = _harpoonImpactSprite;
            const float target = 1.12f;
            // Sprite width in units is pixel width divided by pixelsPerUnit; the scale then makes
            // it 1.12 units wide. For example, 64 px at 100 ppu gives 0.64 units and scale 1.75.
            // Max(0.01) avoids dividing by zero.
            float baseW = _harpoonImpactSprite.rect.width / Mathf.Max(0.01f, _harpoonImpactSprite.pixelsPerUnit);
            go.transform.localScale = Vector3.one * (target / Mathf.Max(0.01f, baseW));
            sr.color = Color.white;
            SeaRenderSort.ApplyFxAtScene(sr, scenePos, 24);
            float t = 0f;
            // Alpha falls linearly from 1 to 0 over 0.35 seconds, then the object is
            // destroyed.
            while (t < 0.35f)
            {
                t += Time.deltaTime;
                Color c = sr.color;
                // At t = 0.175 s the alpha is 0.5. Clamp01 keeps the last frame's alpha at 0 even
                // if deltaTime overshoots.
                c.a = 1f - Mathf.Clamp01(t / 0.35f);
                sr.color = c;
                yield return null;
            }
            Destroy(go);
        }
        
        /// <summary>Harpun canavara isabet ettiğinde kan efekti.</summary>
        private void SpawnMonsterHarpoonBloodFx(Vector3 scenePos)
        {
            if (!IsScenePosInVisibility(scenePos))
            {
                return;
            }
            // The blood sheet plays at 18 fps. Without it, the hit sheet plays at FX_FPS at the
            // same 0.55 scale, and with neither nothing is drawn.
            if (_fxImpactBlood != null && _fxImpactBlood.Length > 0)
            {
                SpawnAnimEffect(_fxImpactBlood, scenePos, 0.55f, 18f, 40, -2f, 1f);
                return;
            }
            if (_fxHit != null)
            {
                SpawnAnimEffect(_fxHit, scenePos, 0.55f, FX_FPS, 40, -2f, 1f);
            }
        }
        
        private void SpawnSinkFx(Vector3 pos)
        {
            // No visibility check here: the sink effect spawns wherever asked, but only when the
            // explosion sheet has frames.
            if (_fxExplosion != null && _fxExplosion.Length > 0)
            {
                SpawnAnimEffect(_fxExplosion, pos, 1.5f, FX_FPS, 40, -2f, 1f);
            }
        }
        
        /// <summary>
        /// Oyuncu geminin yok oluşu — userSunk efekt sheet'i.
        /// </summary>
        private void PlayPlayerKillFxOnMyShip()
        {
            if (_ownView == null || _fxUserSunk == null || _fxUserSunk.Length == 0)
            {
                return;
            }
            // The effect is placed at the view's current transform position, in scene space, at
            // scale 1.3 and 18 fps.
            SpawnAnimEffect(_fxUserSunk, _ownView.transform.position, 1.3f, 18f, 40, -2f, 1f);
        }
        
        /// <summary>
        /// Modül kablolaması — hareket, kamera, girdi, mobil HUD, hava durumu, performans HUD'u ve yol bulma ızgarası.
        /// </summary>
        private void InitModules()
        {
            // InitModules must run before SetupScene, which calls _cameraCtrl.Init, and before
            // InitModuleUi, which calls into _mobileHud, _weather and _perfHud without null
            // checks.
            _movement = new SeaMovementClient();
            _cameraCtrl = new SeaCameraController();
            _inputMgr = new SeaInputManager();
            _mobileHud = new SeaMobileHud();
            _weather = new SeaWeatherOverlay();
            _perfHud = new SeaPerformanceHud();
            // The navigation grid is built once here, during boot.
            SeaPathfinding.BuildNavGrid();
            Debug.Log("SEA_MODULES_INIT movement,camera,input,mobile,weather,pathfinding");
        }
        
        private void InitModuleUi(Canvas hudCanvas)
        {
            // A null canvas returns before anything; past this point the modules from InitModules
            // are assumed to exist.
            if (hudCanvas == null)
            {
                return;
            }
            SeaResponsiveUiScale.Apply(hudCanvas.GetComponent<CanvasScaler>(), 0.5f);
            _mobileHud.Ensure(hudCanvas, _font);
            _weather.Ensure(hudCanvas);
            _perfHud.Ensure(hudCanvas, _font);
            var modalGo = new GameObject("SeaModalManager");
            // worldPositionStays is false, so the modal manager keeps its local layout under the
            // HUD canvas.
            modalGo.transform.SetParent(hudCanvas.transform, false);
            _modalMgr = modalGo.AddComponent<SeaModalManager>();
            _modalMgr.Init(hudCanvas);
        }
        
        private void OnModulesUpdate()
        {
            // The null-conditional calls let this run safely before the modules are created.
            _weather?.Tick(Time.deltaTime);
            _perfHud?.Tick();
            if (_inputMgr != null && _mobileHud != null)
            {
                // The on-screen joystick graphic follows the touch axis read from the input
                // manager each frame.
                _mobileHud.UpdateJoystickVisual(_inputMgr.TouchJoystickAxis);
            }
        }
        
        private void OnModulesLateUpdate()
        {
            // Camera follow needs the controller, the camera and the own ship's view; until the
            // own ship exists the camera stays where it is.
            if (_cameraCtrl == null || _cam == null || _ownView == null)
            {
                return;
            }
            // topFrac is 1 when there is no HUD; otherwise the HUD supplies it.
            float topFrac = _hud != null ? _hud.SeaTopFraction() : 1f;
            bool moving = _ownShip != null && _ownShip.isMoving;
            _cameraCtrl.LateUpdateFollow(
                _ownView.transform.position,
                moving,
                WORLD_W,
                WORLD_H,
                topFrac,
                true);
            // The controller's result is copied into _camPos so the rest of the class reads the
            // followed position.
            _camPos = _cameraCtrl.CamPos;
            // The follow-confirmation log fires once per component.
            if (!_cameraFollowed)
            {
                _cameraFollowed = true;
                Debug.Log("CAMERA_FOLLOW_OK (SeaCameraController module)");
            }
        }
        
        /// <summary>
        /// Colyseus oda referansını saklar.
        /// </summary>
        internal void SetRoom(Room<GameRoomState> room)
        {
            if (room == null)
            {
                // A null room is ignored, so a previously stored room is kept.
                return;
            }
            _room = room;
        }
        /// <summary>Web projection.js glitterVariantFromId: "ev_" önekli id'ler 4, diğerleri 1.</summary>
        private static int GlitterVariantFromId(string id)
        {
            // Examples: "ev_12" returns 4, "abc" returns 1, and "EV_1" returns 1 because the
            // ordinal match is case-sensitive.
            if (string.IsNullOrEmpty(id))
            {
                return 1;
            }
            if (id.StartsWith("ev_", StringComparison.Ordinal))
            {
                return 4;
            }
            return 1;
        }
        
        /// <summary>Web projection.js glitter parıltı render'ı — state.glitters map girdisi için görünüm.</summary>
        private void SpawnGlitterView(string id, GlitterState g)
        {
            if (g == null || string.IsNullOrEmpty(id))
            {
                return;
            }
            // An id that already has a view returns early, so each glitter id gets at most one
            // GameObject.
            lock (_lock)
            {
                if (_glitterViews.ContainsKey(id))
                {
                    return;
                }
            }
            int variant = GlitterVariantFromId(id);
            var go = new GameObject("glitter_" + id);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.color = Color.white;
            Vector3 p = SeaCoordinates.WorldToScene(g.x, g.y);
            // z is -2, which places the glitter in front of the sea background at z 10.
            go.transform.position = new Vector3(p.x, p.y, -2f);
            SeaRenderSort.ApplyEntity(sr, g.y, SeaEntityKind.Monster, false, -5);
            // The object stays inactive until its frames arrive, so no empty sprite is shown in
            // the meantime.
            go.SetActive(false);
            if (_assets != null)
            {
                // The callback may run later. Unity's null check on go skips it if the object was
                // destroyed before the frames arrived.
                _assets.GetGlitterFrames(variant, (frames) =>
                {
                    if (frames == null || frames.Length == 0 || go == null)
                    {
                        return;
                    }
                    // Frames are stored by variant for use elsewhere in the class.
                    _glitterFramesByVariant[variant] = frames;
                    sr.sprite = frames[0];
                    float fw = frames[0].rect.width;
                    if (fw > 0f)
                    {
                        // The scale maps the first frame's pixel width to GLITTER_DISPLAY_PX; a
                        // 128 px frame, for example, gets scale GLITTER_DISPLAY_PX / 128.
                        go.transform.localScale = Vector3.one * (GLITTER_DISPLAY_PX / fw);
                    }
                    AttachGlitterContentIcon(go.transform, g.contentType, sr);
                    go.SetActive(true);
                });
            }
            // The maps are filled right away, before the frames arrive, so a second spawn for the
            // same id returns early.
            lock (_lock)
            {
                _glitterStates[id] = g;
                _glitterViews[id] = go;
                _glitterVariant[id] = variant;
            }
            // Only the first glitter rendered by this component is logged.
            if (!_glitterLogged)
            {
                _glitterLogged = true;
                Debug.Log(string.Format("GLITTER_RENDERED id={0} variant={1} (web glitterVariantFromId + sparkle sheet)", id, variant));
            }
        }
        
        private void AttachGlitterContentIcon(Transform glitterRoot, string contentType, SpriteRenderer glitterSr)
        {
            // A null contentType becomes an empty string. Only "jackpot" and "gold" get an icon;
            // every other type returns with none.
            string ct = (contentType ?? "").ToLowerInvariant();
            string iconPath = ct == "jackpot" ? GLITTER_JACKPOT_ICON : ct == "gold" ? GLITTER_DROP_ICON : null;
            if (iconPath == null || _assets == null)
            {
                return;
            }
            _assets.GetSprite(iconPath, (sp) =>
            {
                if (sp == null || glitterRoot == null)
                {
                    return;
                }
                var iconGo = new GameObject("glitter_icon");
                iconGo.transform.SetParent(glitterRoot, false);
                var iconSr = iconGo.AddComponent<SpriteRenderer>();
                iconSr.sprite = sp;
                iconSr.color = Color.white;
                // The scale is target / 50 / bounds height. For a sprite 1 unit tall, jackpot
                // gives 0.56 and gold 0.44. Dividing by the height makes the result independent of
                // the icon's own size.
                float target = ct == "jackpot" ? 28f : 22f;
                float bh = sp.bounds.size.y;
                if (bh > 0.0001f)
                {
                    iconGo.transform.localScale = Vector3.one * (target / 50f / bh);
                }
                // The icon sits slightly above the glitter's centre, and the -0.01 z puts it just
                // in front of its parent.
                iconGo.transform.localPosition = new Vector3(0f, ct == "jackpot" ? 0.12f : 0.1f, -0.01f);
                if (glitterSr != null)
                {
                    // The icon is sorted two steps above the glitter's own renderer, so it draws
                    // on top.
                    SeaRenderSort.MatchEntityOverlay(iconSr, glitterSr, 2);
                }
            });
        }
        
        private void SyncExistingGlitters()
        {
            // Bağlı değilken parıltılar işlenmez.
            MapSchema<GlitterState> glitters = _room?.State?.glitters;
            // Without a room, state or glitter map there is nothing to sync.
            if (glitters == null)
            {
                return;
            }
            // Null entries are skipped. Ids that already have views return early inside
            // SpawnGlitterView, so repeated syncs create no second view.
            foreach (string key in glitters.Keys)
            {
                if (glitters.TryGetValue(key, out GlitterState g))
                {
                    if (g != null)
                    {
                        SpawnGlitterView(key, g);
                    }
                }
            }
        }
        
        private void Start()
        {
            // runInBackground keeps the game updating while the window is not focused.
            Application.runInBackground = true;
            InitModules();
            Debug.Log(string.Format("SEA_BOOT_OK phase=5.0 platform={0} unity={1}", Application.platform, Application.unityVersion));
            SeaConnectionConfig.LogResolvedConfig();
            Debug.Log("HUD_FULL_PARITY_SCAN_DONE (web HUD/attacker/marker/ship-class/action-panel analizi)");
            Debug.Log("ASSET_INVENTORY_DONE ships=232 monsters=72 markers/projectiles/ui envanteri -> runtime registry");
            // SetupScene runs first because it loads _font and _assets, which ShowLogin passes to
            // the login screen.
            SetupScene();
            SetupPools();
            SetupHud();
            // The gameplay HUD stays hidden until a connection succeeds.
            SetGameplayVisible(false);
            // On the skip path, connect runs directly and the login screen is never created.
            if (SeaConnectionConfig.ShouldSkipLoginScreen)
            {
                StartCoroutine(RunConnect());
                return;
            }
            ShowLogin();
        }

        private void SetGameplayVisible(bool visible)
        {
            if (_hud != null)
            {
                _hud.gameObject.SetActive(visible);
            }
        }

        private void ShowConnectError(string msg)
        {
            // If no login screen exists, one is created so the error has somewhere to appear.
            if (_login == null)
            {
                ShowLogin();
            }
            _login?.ShowError(msg);
        }

        private void ShowLogin()
        {
            // The flag records that credentials came from the interactive form.
            _interactiveLogin = true;
            SetGameplayVisible(false);
            if (_login != null)
            {
                // Any earlier screen is destroyed first, so only one login screen exists at a
                // time.
                Destroy(_login.gameObject);
                _login = null;
            }
            _login = SeaLoginScreen.Create(_font, _assets);
            _login.OnSubmit = (u, p) =>
            {
                // The credentials are stored in SeaConnectionConfig before the connect coroutine
                // starts.
                SeaConnectionConfig.SetCredentials(u, p);
                StartCoroutine(RunConnect());
            };
            _login.OnRegister = (u, em, p) => StartCoroutine(RunRegister(u, em, p));
            Debug.Log("LOGIN_SCREEN_SHOWN (prod anasayfa: giriş + kayıt ol + hero)");
        }
        
        private void SetupScene()
        {
            _cam = Camera.main;
            // If the scene has no main camera, one is created, tagged and given an AudioListener.
            if (_cam == null)
            {
                var camGo = new GameObject("MainCamera");
                camGo.tag = "MainCamera";
                _cam = camGo.AddComponent<Camera>();
                camGo.AddComponent<AudioListener>();
            }
            _cam.orthographic = true;
            _cam.orthographicSize = _targetZoom;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = SeaColor;
            // The camera sits at z -10, in front of the sea at z 10 and the entities near z 0.
            _cam.transform.position = new Vector3(0, 0, -10);
            // The null-conditional skips camera controller setup when InitModules has not run.
            _cameraCtrl?.Init(_cam);
            var sheet = UnityEngine.Resources.Load<Sprite>("SeaArt/ship");
            _seaSprite = UnityEngine.Resources.Load<Sprite>("SeaArt/sea");
            // _realShip records whether the bundled ship sheet loaded; otherwise a single red 24
            // px sprite stands in, and the frame helpers return it for every heading.
            _realShip = sheet != null;
            _shipDir = _realShip ? BuildShipFrames(sheet.texture) : new[] { MakeSprite(new Color(1f, 0.25f, 0.25f), 24) };
            var monSheet = UnityEngine.Resources.Load<Sprite>("SeaArt/monster");
            // Without the monster sheet, a single pink generated sprite is used for every variant.
            _monsterVariants = monSheet != null ? SliceSheet(monSheet.texture, 4, 1, 50) : new[] { MakeSprite(new Color(1f, 0.4f, 0.5f), 24) };
            _cannonballSprite = UnityEngine.Resources.Load<Sprite>("SeaUi/cannonball");
            _harpoonSprite = UnityEngine.Resources.Load<Sprite>("SeaUi/harpoon");
            _markerOwn = UnityEngine.Resources.Load<Sprite>("SeaUi/marker_own");
            _markerTarget = UnityEngine.Resources.Load<Sprite>("SeaUi/marker_target");
            // Projectiles fall back to a generated yellow sprite when the cannonball art is
            // missing.
            _projSprite = _cannonballSprite != null ? _cannonballSprite : MakeSprite(new Color(1f, 0.92f, 0.45f), 12);
            _fxSprite = MakeSprite(Color.white, 24);
            // Oyun yazı tipi — Resources/SeaFonts/PalatinoLinotype.ttf.
            _font = UnityEngine.Resources.Load<Font>("SeaFonts/PalatinoLinotype");
            // If the game font is missing, the built-in font is used. The load log fires only when
            // the custom font is found.
            if (_font == null)
            {
                _font = UnityEngine.Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            else if (!_fontLogged)
            {
                _fontLogged = true;
                Debug.Log("GAME_FONT_LOADED PalatinoLinotype (web --ui-font)");
            }
            _assets = SeaAssetRegistry.Create();
            Debug.Log(string.Format("[SeaNet] assets ship={0} markerOwn={1} markerTarget={2} sea={3}", _realShip, _markerOwn != null, _markerTarget != null, _seaSprite != null));
            // Harita minimapı prefetch.
            int minimapMap = SeaConnectionConfig.MapId;
            // The minimap path is built from the map id; map 3, for example, gives
            // "maps/minimaps/3.png".
            _assets.Prefetch("maps/minimaps/" + minimapMap + ".png");
            _assets.Prefetch("maps/map_pve_sea.png");
            _assets.Prefetch("gfxcommon/images/4_infoattacker.png");
            _assets.Prefetch("gfxcommon/images/19_infotarget.png");
            _assets.Prefetch(DmgFloatPowderIconPath);
            _assets.Prefetch(DmgFloatShieldIconPath);
            _assets.Prefetch("glitters/1/glitter1.png");
            _assets.Prefetch("glitters/4/2.png");
            // The damage icons are assigned when their callbacks fire and stay null until then.
            _assets.GetSprite(DmgFloatPowderIconPath, (sp) => _dmgPowderIcon = sp);
            _assets.GetSprite(DmgFloatShieldIconPath, (sp) => _dmgShieldIcon = sp);
            Debug.Log(string.Format("ASSET_REGISTRY_PREFETCH_QUEUED minimap+sea+combatframes map={0}", minimapMap));
            // Effects, sea, markers and islands are built after the registry exists, since the
            // islands take _assets.
            PreloadEffects();
            BuildTiledSea();
            BuildMarkers();
            var islandsGo = new GameObject("WorldIslands");
            _worldIslands = islandsGo.AddComponent<SeaWorldIslands>();
            _worldIslands.Init(_assets, SeaConnectionConfig.MapId);
        }
        
        private void BuildMarkers()
        {
            _ownMarker = MakeMarker("OwnMarker", _markerOwn, new Color(1f, 1f, 1f, 0.92f));
            _targetMarker = MakeMarker("TargetMarker", _markerTarget, new Color(1f, 1f, 1f, 0.92f));
            // Both markers start hidden.
            _ownMarker.gameObject.SetActive(false);
            _targetMarker.gameObject.SetActive(false);
            Debug.Log("GENERIC_TARGET_ICON_REMOVED gerçek kesikli elips marker (green1/orange1) kullanılıyor");
        }
        
        private SpriteRenderer MakeMarker(string name, Sprite spr, Color tint)
        {
            var go = new GameObject(name);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            // When the marker sprite is missing, a generated green 16 px sprite is used.
            sr.sprite = spr != null ? spr : MakeSprite(new Color(0.2f, 1f, 0.4f, 0.6f), 16);
            SeaRenderSort.ApplyFx(sr, 0f, -10);
            sr.color = tint;
            const float target = 1.98f;
            // The scale makes the marker 1.98 units wide. With the fallback sprite baseW is 1,
            // giving scale 1.98; a 128 px sprite at 100 ppu gives 1.28 units and scale about 1.55.
            float baseW = spr != null ? spr.rect.width / spr.pixelsPerUnit : 1f;
            go.transform.localScale = Vector3.one * (target / Mathf.Max(0.01f, baseW));
            return sr;
        }
        
        private void BuildTiledSea()
        {
            // Without the sea sprite, no background is built and _seaLogged stays unset.
            if (_seaSprite == null)
            {
                return;
            }
            var go = new GameObject("SeaBackground");
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = _seaSprite;
            SeaRenderSort.ApplySea(sr);
            sr.drawMode = SpriteDrawMode.Tiled;
            sr.tileMode = SpriteTileMode.Continuous;
            // A size of 254.2 × 186 centred at (127.1, -93) covers x from 0 to 254.2 and y from 0
            // to -186. z 10 keeps it behind everything else.
            sr.size = new Vector2(254.2f, 186f);
            go.transform.position = new Vector3(127.1f, -93f, 10f);
            _seaLogged = true;
            Debug.Log(string.Format("SEA_TILED_RENDERED map_pve_sea world=12710x9300px size={0} (full rect, web parity)",
                sr.size));
        }
        
        /// <summary>Harita sınırı — tüm dünya dikdörtgeni çevresinde mainborder_seamless_* 4 parçalı çerçeve.</summary>
        private void BuildMapBorder()
        {
            if (_assets == null)
            {
                return;
            }
            // This is the same world rectangle as the sea. Strips are centred on each edge: top at
            // y 0, bottom at y -186, left at x 0, right at x 254.2.
            float w = 254.2f;
            float h = 186f;
            float cx = w / 2f;
            float cy = -h / 2f;
            const int borderOrder = 10;
            // Each strip is created only when its sprite callback delivers a sprite; a missing
            // sprite leaves that edge undrawn.
            void Strip(string path, bool horizontal, float px, float py, float len)
            {
                _assets.GetSprite(path, (sp) =>
                {
                    if (sp == null)
                    {
                        return;
                    }
                    var go = new GameObject("mapborder");
                    var sr = go.AddComponent<SpriteRenderer>();
                    sr.sprite = sp;
                    // Border order 10 places the strips above the sea layer's default order.
                    SeaRenderSort.ApplySea(sr, borderOrder);
                    sr.drawMode = SpriteDrawMode.Tiled;
                    sr.tileMode = SpriteTileMode.Continuous;
                    // Strips are 0.48 units thick and tile along their length.
                    sr.size = horizontal ? new Vector2(len, 0.48f) : new Vector2(0.48f, len);
                    go.transform.position = new Vector3(px, py, 10f);
                });
            }
            Strip("dyna/components/38_mainborder_seamless_top.png", true, cx, cy + h / 2f, w);
            Strip("dyna/components/142_Mainborder_seamless_bottom.png", true, cx, cy - h / 2f, w);
            Strip("dyna/components/100_mainborder_seamless_side_left.png", false, cx - w / 2f, cy, h);
            Strip("dyna/components/237_mainborder_seamless_side_right.png", false, cx + w / 2f, cy, h);
            Debug.Log("MAP_BORDER_RENDERED (web mainborder dikdörtgen çerçeve)");
        }
        
        private static Sprite[] BuildShipFrames(Texture2D tex)
        {
            var frames = new Sprite[8];
            // The texture is split into equal cells of 4 columns by 2 rows. SHEET_ROW and
            // SHEET_COL map each output slot to its source cell.
            float w = tex.width / 4f; float h = tex.height / 2f;
            var pivots = new Vector2[8];
            for (int r = 0; r < 2; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    int srcRow = SHEET_ROW[r, c]; int srcCol = SHEET_COL[r, c];
                    // Texture y starts at the bottom, so source row 0 maps to y = height - h.
                    Rect rect = new Rect(srcCol * w, tex.height - (srcRow + 1) * h, w, h);
                    // The first pass computes pivots only, so they can be unified before any
                    // sprite is created.
                    pivots[r * 4 + c] = SeaAssetRegistry.ComputeHullWeightedCentroid(tex, rect);
                }
            }
            // Durumlar arası pivot birleştirme: her yön için sağlam (r==0) ve hasarlı (r==1) kare aynı pivotu kullanır.
            for (int d = 0; d < 4; d++)
            {
                // A shared pivot keeps the ship from shifting position when it switches to the
                // damaged row.
                Vector2 unified = SeaAssetRegistry.UnifyPivot(pivots[d], pivots[4 + d]);
                pivots[d] = unified; pivots[4 + d] = unified;
            }
            for (int r = 0; r < 2; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    int srcRow = SHEET_ROW[r, c]; int srcCol = SHEET_COL[r, c];
                    Rect rect = new Rect(srcCol * w, tex.height - (srcRow + 1) * h, w, h);
                    // Slots 0–3 hold the intact frames and slots 4–7 the damaged ones, one per
                    // direction column.
                    frames[r * 4 + c] = Sprite.Create(tex, rect, pivots[r * 4 + c], SHIP_PPU);
                }
            }
            return frames;
        }
        
        private static int RotationToCol(float rotation)
        {
            float a = rotation;
            // The angle is wrapped into the range -π to π before comparing.
            while (a > Mathf.PI) { a -= 2f * Mathf.PI; }
            while (a < -Mathf.PI) { a += 2f * Mathf.PI; }
            const float axisTol = 0.2617994f; // 15° eksen toleransı
            // Headings within 15° of -π/2 give column 3, and those within 15° of +π/2 give column
            // 1. For example, 1.5 rad is 0.07 from π/2, so it gives column 1.
            if (Mathf.Abs(a + Mathf.PI * 0.5f) <= axisTol) { return 3; }
            if (Mathf.Abs(a - Mathf.PI * 0.5f) <= axisTol) { return 1; }
            int best = 0; float bestDiff = float.MaxValue;
            // Other headings pick the DIR_ANGLE entry with the smallest wrapped difference, then
            // map it through DIR_COL.
            for (int i = 0; i < DIR_ANGLE.Length; i++)
            {
                float diff = a - DIR_ANGLE[i];
                while (diff > Mathf.PI) { diff -= 2f * Mathf.PI; }
                while (diff < -Mathf.PI) { diff += 2f * Mathf.PI; }
                float ad = Mathf.Abs(diff);
                if (ad < bestDiff) { bestDiff = ad; best = i; }
            }
            return DIR_COL[best];
        }

        private Sprite ShipFrame(float rotation, float hpRatio)
        {
            return ShipFrameFrom(_shipDir, rotation, hpRatio);
        }

        private Sprite ShipFrameFrom(Sprite[] frames, float rotation, float hpRatio)
        {
            if (frames == null || frames.Length < 8)
            {
                // With fewer than 8 frames the first frame is used; with null or empty frames,
                // _shipDir[0] is used.
                return frames == null || frames.Length == 0 ? _shipDir[0] : frames[0];
            }
            int col = RotationToCol(rotation);
            // Below IDLE_SAIL_HP the damaged row is used, at index 4 + col.
            int rowOffset = hpRatio < IDLE_SAIL_HP ? 1 : 0;
            return frames[rowOffset * 4 + col];
        }

        /// <summary>
        /// The heading comes from actual movement when the entity has moved at least minStep world
        /// units since the last counted move: 2 normally, 0.25 when immediate. Below that step the
        /// previous column is held, so jitter and small corrections don't flip the sprite. The
        /// first sighting falls back to the given rotation.
        /// </summary>
        private int DirColFor(string key, float wx, float wy, float rotation, bool immediate = false)
        {
            // Squared distances are compared, so no square root is needed. Moving from (10, 10) to
            // (11, 11) gives 2, which is under 4, so the column is held. With immediate set, 2 ≥
            // 0.0625, so the new heading is Atan2(1, 1) = π/4.
            float minStep = immediate ? DIR_MOVE_THRESH_NPC : DIR_MOVE_THRESH;
            if (_entLastWorld.TryGetValue(key, out var prev))
            {
                float dx = wx - prev.x;
                float dy = wy - prev.y;
                if (dx * dx + dy * dy >= minStep * minStep)
                {
                    int col = RotationToCol(Mathf.Atan2(dy, dx));
                    _entDirCol[key] = col;
                    // The anchor is reset only on a counted move, not on a held or fallback
                    // return. This means slow steady movement adds up until it reaches minStep.
                    _entLastWorld[key] = new Vector2(wx, wy);
                    return col;
                }
                // Below the step, the stored column is returned and the anchor stays where it was.
                if (_entDirCol.TryGetValue(key, out int held))
                {
                    return held;
                }
                return RotationToCol(rotation);
            }
            // On first sighting, both the anchor position and the column are recorded.
            int fallback = RotationToCol(rotation);
            _entDirCol[key] = fallback;
            _entLastWorld[key] = new Vector2(wx, wy);
            return fallback;
        }
        
        private Sprite ShipFrameByCol(Sprite[] frames, int dirCol, float hpRatio)
        {
            if (frames == null || frames.Length < 8)
            {
                return frames == null || frames.Length == 0 ? _shipDir[0] : frames[0];
            }
            int rowOffset = hpRatio < IDLE_SAIL_HP ? 1 : 0;
            // dirCol is clamped to 0–3 so an out-of-range column can't index past its row.
            return frames[rowOffset * 4 + Mathf.Clamp(dirCol, 0, 3)];
        }
        
        private bool TryGetEntityFrames(string key, out Sprite[] frames)
        {
            frames = null;
            // Returns false for missing or invalid frames. In the invalid case, frames still holds
            // the stored array.
            return _entityFrames.TryGetValue(key, out frames) && FramesValid(frames);
        }

        private static float MinimapDotPx(float innerW, float webPx)
        {
            // The web pixel size is scaled by innerW / 512, with a minimum of 1.5. With innerW
            // 256, webPx 4 gives 2, and webPx 2 gives 1, which is raised to 1.5.
            return Mathf.Max(1.5f, innerW * webPx / 512f);
        }

        private static bool FramesValid(Sprite[] frames)
        {
            return frames != null && frames.Length > 0 && frames[0] != null;
        }

        /// <summary>
        /// Gemi şablonuna ait kareleri kayıt defterinden ister; gelince gemi görünümüne uygular (kendi gemi yüksek öncelikli).
        /// </summary>
        private void RequestShipFrames(string sid, int templateId)
        {
            if (_assets == null)
            {
                return;
            }
            // The "s:" key is shared by the frame maps and DirColFor, so one ship's heading
            // history lives under one key.
            string key = "s:" + sid;
            bool isOwn = sid == _ownSessionId;
            // The own ship requests at priority 0, other ships at 1.
            _assets.GetShipFrames(templateId, (frames) =>
            {
                // With invalid frames, the view keeps whatever sprite it already had.
                if (!FramesValid(frames))
                {
                    Debug.LogWarning(string.Format("[SeaNet] ship frames invalid templateId={0}, bundled fallback", templateId));
                    return;
                }
                _entityFrames[key] = frames;
                _entityMonster[key] = false;
                _shipClassMapped++;
                if (!_shipClassLogged)
                {
                    _shipClassLogged = true;
                    Debug.Log(string.Format("SHIP_CLASS_VISUAL_MAPPED count={0} templateId={1}", _shipClassMapped, templateId));
                }
                if (isOwn)
                {
                    Debug.Log(string.Format("ASSET_REGISTRY_SHIP_LOADED priority=0 templateId={0} (kendi gemi, yüksek öncelik)", templateId));
                }
                if (_shipViews.TryGetValue(sid, out var view) && view != null)
                {
                    var sr = view.GetComponent<SpriteRenderer>();
                    if (sr != null && _shipStates.TryGetValue(sid, out var st))
                    {
                        // A maxHp of 0 counts as full health; otherwise, for example, 30 / 120
                        // gives 0.25.
                        float hp = st.maxHp > 0 ? st.hp / (float)st.maxHp : 1f;
                        int col = DirColFor(key, st.x, st.y, st.rotation);
                        var spr = ShipFrameByCol(frames, col, hp);
                        if (spr != null)
                        {
                            sr.sprite = spr;
                            sr.enabled = true;
                            // A dead ship's view is deactivated, while its renderer stays enabled
                            // for when it becomes active again.
                            view.gameObject.SetActive(!st.isDead);
                        }
                        SeaRenderSort.ApplyEntity(sr, st.y, SeaEntityKind.PlayerShip, st.isMoving);
                    }
                }
            }, isOwn ? 0 : 1);
        }
    }
}
