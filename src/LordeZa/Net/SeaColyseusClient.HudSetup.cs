/*
 * Builds the sea client's HUD and turns its button, menu and panel callbacks into room messages or
 * camera changes, creates the pooled visual effects, and provides sprite helpers. SetupHud assigns
 * every HUD delegate; most of them only act when _room is set, so actions made without a room are
 * dropped silently. RequestNpcFrames loads NPC frames through _assets, caches them in dictionaries
 * shared with the renderer and refreshes a view that already exists. SetupPools gives each effect
 * pool a factory, and ReleaseEffect sends finished effects back to their pool. SliceSheet and
 * MakeSprite build sprites from textures or from a flat colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Colyseus;
using Colyseus.Schema;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Playables;
using UnityEngine.UI;
namespace LordeZa.Net
{
    public partial class SeaColyseusClient : MonoBehaviour
    {
        /// <summary>
        /// Loads the frames for a skin and files them under "n:" plus the NPC id in the frame,
        /// monster and variant dictionaries. The view is updated inside the callback, when the
        /// loader hands the frames back.
        /// </summary>
        private void RequestNpcFrames(string id, string skin)
        {
            // Without an asset loader nothing is requested, and the view keeps the sprite it
            // already has.
            if (_assets == null) return;
            string key = "n:" + id;
            _assets.GetNpcFrames(skin, (Sprite[] frames, bool isMon) =>
            {
                // A null result leaves the caches and _shipClassMapped unchanged, so the counter
                // only goes up for loads that returned frames.
                if (frames == null) return;
                _entityFrames[key] = frames;
                _entityMonster[key] = isMon;
                // A monster keeps one fixed frame as its variant. With a hash of -7 and 4 frames,
                // Abs gives 7 and 7 % 4 = 3. Max(1, …) stops an empty array from causing a
                // division by zero.
                if (isMon)
                {
                    // Stabil varyant: id hash'i üzerinden deterministik seçim.
                    _entityVariant[key] = Mathf.Abs((id ?? "").GetHashCode()) % Mathf.Max(1, frames.Length);
                }
                SeaEntityView view;
                // The bool test on the view uses Unity's object check, so a destroyed view is
                // skipped. With no view, only the caches are filled.
                if (_npcViews.TryGetValue(id, out view) && view)
                {
                    // Ships are set back to scale 1, so an id that was earlier drawn as a monster
                    // does not keep MONSTER_SCALE.
                    view.transform.localScale = Vector3.one * (isMon ? MONSTER_SCALE : 1f);
                    SpriteRenderer sr = view.GetComponent<SpriteRenderer>();
                    NpcState npc;
                    // The sprite is only chosen when the NPC's state is known, because choosing a
                    // ship frame needs its position, rotation and HP.
                    if (sr != null && _npcStates.TryGetValue(id, out npc))
                    {
                        SeaEntityKind kind = isMon ? SeaEntityKind.Monster : SeaEntityKind.NpcShip;
                        Sprite sprite;
                        if (isMon)
                        {
                            int variant;
                            // The clamp keeps the stored variant inside the frame array. A missing
                            // variant falls back to frame 0.
                            sprite = frames[Mathf.Clamp(_entityVariant.TryGetValue(key, out variant) ? variant : 0, 0, frames.Length - 1)];
                        }
                        else
                        {
                            // A maxHp of zero or less counts as full health, which avoids dividing
                            // by zero. For example, hp 30 of 120 gives 0.25, and that ratio goes
                            // to ShipFrameByCol together with the direction column.
                            float hpRatio = npc.maxHp > 0 ? (float)npc.hp / npc.maxHp : 1f;
                            sprite = ShipFrameByCol(frames, DirColFor(key, npc.x, npc.y, npc.rotation, true), hpRatio);
                        }
                        // When no frame is found, the previous sprite and its enabled state stay
                        // as they were.
                        if (sprite != null)
                        {
                            sr.sprite = sprite;
                            sr.enabled = true;
                        }
                        // Sorting is applied even when the sprite did not change, using the NPC's
                        // y and its moving flag.
                        SeaRenderSort.ApplyEntity(sr, npc.y, kind, npc.isMoving, 0);
                    }
                }
                // Counts every non-null frame result, whether or not a view was updated.
                _shipClassMapped++;
            }, 1);
        }

        private void SetupHud()
        {
            GameObject hudGo = new GameObject("SeaHud");
            _hud = hudGo.AddComponent<SeaHud>();
            _hud.Build(_font, _fxSprite, null, null, _assets);
            _keyBindings = SeaKeyBindings.Load();
            _gfxSettings = SeaGraphicsSettings.Read();
            // Reads the CanvasScaler from the HUD object after Build has run, so the UI-scale
            // settings go to the HUD canvas.
            SeaGraphicsSettings.ApplyAll(_gfxSettings, _hud.GetComponent<CanvasScaler>());
            SeaGraphicsSettings.ApplyResolution(SeaGraphicsSettings.ReadResolutionKey());

            _hud.OnFirePressed = OnFireButton;
            _hud.OnCenterPressed = () =>
            {
                // Clearing _panOffset drops any manual pan, so focusing lands on the ship itself.
                _panOffset = Vector3.zero;
                if (_cameraCtrl != null) _cameraCtrl.FocusOnShip();
            };
            _hud.OnMinimapNavigate = (float nx, float ny) =>
            {
                if (_cameraCtrl == null) return;
                // SeaTopFraction tells the camera how much of the screen shows sea. If the HUD is
                // gone, the whole screen (1) is used.
                float seaTop = _hud != null ? _hud.SeaTopFraction() : 1f;
                // Minimap input is normalised; clamping to 0..1 keeps the camera target inside the
                // world, e.g. nx 0.5 gives wx 6355, half of WORLD_W.
                float wx = Mathf.Clamp01(nx) * WORLD_W;
                float wy = Mathf.Clamp01(ny) * WORLD_H;
                _cameraCtrl.SetCameraWorldPosition(wx, wy, WORLD_W, WORLD_H, seaTop);
                // The manual pan is reset so the new camera position is not shifted by an earlier
                // drag.
                _panOffset = Vector3.zero;
                // Only the first minimap navigation is logged; _miniNavLogged stays true after
                // that.
                if (!_miniNavLogged)
                {
                    _miniNavLogged = true;
                    Debug.Log(string.Format("MINIMAP_CAMERA_PAN nx={0:F2} ny={1:F2} wx={2:0} wy={3:0} (web kamera merkezi)", nx, ny, wx, wy));
                }
            };
            // The boss peek already supplies world coordinates, so there is no clamping here, and
            // _panOffset is left unchanged.
            _hud.OnMinimapBossPeek = (float wx, float wy) =>
            {
                if (_cameraCtrl == null) return;
                float seaTop = _hud != null ? _hud.SeaTopFraction() : 1f;
                _cameraCtrl.SetCameraWorldPosition(wx, wy, WORLD_W, WORLD_H, seaTop);
            };
            _hud.OnBoardPressed = SendBoard;
            _hud.OnRepairPressed = ToggleRepair;
            _hud.OnCancelPressed = CancelAttack;
            _hud.OnZoomChanged = (float v) =>
            {
                // The slider value is clamped to 0..1 and mapped linearly: 0 gives ZOOM_FAR, 1
                // gives ZOOM_NEAR, and 0.5 gives the midpoint. _targetZoom is stored even when
                // there is no camera controller.
                _targetZoom = Mathf.Lerp(ZOOM_FAR, ZOOM_NEAR, Mathf.Clamp01(v));
                if (_cameraCtrl != null) _cameraCtrl.TargetZoom = _targetZoom;
            };
            _hud.OnMenuClicked = (string key) => HandleMenuKey(key);
            _hud.OnMinimapFilter = (string mode) =>
            {
                // Pırıltılar yalnız gözcü takılıysa minimapta gösterilir.
                if (mode == "glitters")
                {
                    // A missing own ship counts the same as a ship with no lookout. The request is
                    // rejected with a 3.5 second toast and the earlier filter stays active.
                    if (_ownShip == null || !_ownShip.hasLookout)
                    {
                        _hud?.ShowToast("Pırıltıları minimapta görmek için gemine 1 Gözcü takmalısın.", 3.5f, false);
                        return;
                    }
                }
                // Modes other than "glitters" are accepted without a check. The mode is stored,
                // highlighted and remembered by the HUD.
                _miniFilter = mode;
                _hud.SetMinimapFilterActive(_miniFilter);
                _hud.RememberMinimapFilterMode(_miniFilter);
                Debug.Log("MINIMAP_FILTER_SET " + _miniFilter);
            };
            // The startup default is set straight on the HUD, so the filter callback, with its
            // lookout check and log line, does not run.
            _hud.RememberMinimapFilterMode("npcs");
            _hud.SetMinimapFilterActive("npcs");
            // The lambda reads _isSwitchingMap on every call, so minimap input stays blocked for
            // as long as a map switch is in progress.
            _hud.IsMinimapInputBlocked = () => _isSwitchingMap;
            _hud.OnMinimapWorld = () =>
            {
                _hud.ToggleWorldPanel(MapLabel());
                Debug.Log("MINIMAP_WORLD_PANEL_TOGGLED");
            };
            _hud.OnMinimapNav = () =>
            {
                _hud.ToggleNavPanel();
                Debug.Log("MINIMAP_NAV_PANEL_TOGGLED");
            };
            _hud.OnMinimapSpyRequest = () =>
            {
                // Only asks for the spy list; nothing here waits for the reply.
                if (_room != null) _room.Send("spy_list_get", new Dictionary<string, object>());
                Debug.Log("MINIMAP_SPY_BTN_CLICKED");
            };
            _hud.OnNavigateCoord = (int h, string v) => NavigateToCoord(h, v);
            _hud.OnActionSubmenuQuery = BuildActionOptions;
            _hud.OnActionOptionChosen = ChooseActionOption;
            _hud.OnShortcutActivate = HandleShortcutActivate;
            _hud.OnGuildIslandTagsUpdated = ApplyGuildIslandFlagsFromHud;
            _hud.OnGuildRelationsUpdated = ApplyGuildRelationsFromHud;

            // These flags are set once all action callbacks have been assigned. The log lines
            // after them are fixed status text.
            _fireBtnReady = true;
            _actionPanelRendered = true;
            Debug.Log("ACTION_FIRE_BUTTON_READY (gerçek 4_btnattack; seçili hedefe fire)");
            Debug.Log("HUD_STATBAR_PARITY_OK 4-bar (HP/VP/BP/EXP) 2_bgbar + gold/pearl üst bar");
            Debug.Log("KEYBOARD_SHORTCUTS_BOUND Space=ateş R=tamir X=iptal B=board (Z/N submenu sonraki faz)");
            Debug.Log("ACTION_MESSAGES_WIRED fire+board_target+repair (server mesajları); diğerleri submenu->görsel");

            _hud.OnChatSend = (string text, string channel) =>
            {
                // Only non-empty text is sent, together with the channel the HUD picked.
                if (_room != null && text.Length > 0)
                {
                    _room.Send("chat", new Dictionary<string, object> { { "message", text }, { "channel", channel } });
                }
            };
            // This handler and most of those below follow one pattern: with no room they do
            // nothing, and with a room they send one message whose dictionary keys are the field
            // names the server reads.
            _hud.OnMarketBuyPressed = (string category, int itemTypeId, int qty, string currency) =>
            {
                if (_room != null)
                {
                    _room.Send("market_buy", new Dictionary<string, object>
                    {
                        { "category", category }, { "itemTypeId", itemTypeId }, { "quantity", qty }, { "currency", currency }
                    });
                }
            };
            _hud.OnAuctionBidPressed = (int listingId, int bidAmount) =>
            {
                if (_room != null)
                {
                    _room.Send("auction_bid", new Dictionary<string, object> { { "listingId", listingId }, { "bidAmount", bidAmount } });
                }
            };
            _hud.OnAuctionBuyNowPressed = (int listingId) =>
            {
                if (_room != null)
                {
                    _room.Send("auction_buy_now", new Dictionary<string, object> { { "listingId", listingId } });
                }
            };
            _hud.OnDepotTransfer = (string cat, int typeId, int qty, string dir) =>
            {
                if (_room != null)
                {
                    _room.Send("depot_transfer", new Dictionary<string, object>
                    {
                        { "category", cat }, { "itemTypeId", typeId }, { "quantity", qty }, { "direction", dir }
                    });
                }
            };
            _hud.OnDailyLoginClaim = () =>
            {
                if (_room != null) _room.Send("daily_login_claim", new Dictionary<string, object>());
            };
            _hud.OnSpySearch = (string query) =>
            {
                if (_room != null && query.Length > 0)
                {
                    _room.Send("spy_search", new Dictionary<string, object> { { "query", query } });
                }
            };
            _hud.OnSpyLocate = (int targetId) =>
            {
                if (_room != null)
                {
                    _room.Send("spy_locate", new Dictionary<string, object> { { "targetPlayerId", targetId } });
                }
            };
            _hud.OnSpyListToggle = (int targetId, bool add) =>
            {
                if (_room != null)
                {
                    _room.Send(add ? "spy_list_add" : "spy_list_remove", new Dictionary<string, object> { { "targetPlayerId", targetId } });
                }
            };
            // Two actions get their own message types. "guild_search" sends only extra, as the
            // query, and "apply_to_guild" sends targetId as guildId with extra as the message.
            // Every other action is passed through as guild_action.
            _hud.OnGuildAction = (string action, int targetId, string extra) =>
            {
                if (_room == null) return;
                if (action == "guild_search")
                {
                    _room.Send("search_guilds", new Dictionary<string, object> { { "query", extra } });
                    Debug.Log("GUILD_SEARCH query='" + extra + "'");
                    return;
                }
                if (action == "apply_to_guild")
                {
                    _room.Send("apply_guild", new Dictionary<string, object> { { "guildId", targetId }, { "message", extra } });
                    Debug.Log(string.Format("GUILD_APPLY guildId={0}", targetId));
                    return;
                }
                _room.Send("guild_action", new Dictionary<string, object>
                {
                    { "action", action }, { "targetPlayerId", targetId }, { "extra", extra }
                });
            };
            _hud.OnPartyAction = (string action, string targetSId) =>
            {
                if (_room != null)
                {
                    _room.Send("party_action", new Dictionary<string, object> { { "action", action }, { "targetSessionId", targetSId } });
                }
            };
            _hud.OnLogbookRequest = () =>
            {
                // The pending flag is set before the request goes out, and it is set even when
                // there is no room.
                _logbookOpenPending = true;
                if (_room != null) _room.Send("request_logbook", new Dictionary<string, object>());
                Debug.Log("LOGBOOK_REQUESTED");
            };
            _hud.OnEliteShipChange = (Dictionary<string, object> dict) =>
            {
                // The HUD's dictionary is sent unchanged; a null dictionary is skipped.
                if (_room != null && dict != null) _room.Send("change_elite_ship", dict);
            };
            _hud.OnShipRenameRequest = (string name) =>
            {
                if (_room != null)
                {
                    _room.Send("rename_ship", new Dictionary<string, object> { { "name", name } });
                    Debug.Log("RENAME_SHIP_SENT name='" + name + "'");
                }
            };
            _hud.OnTalentUpgrade = (string key) =>
            {
                if (_room != null && key.Length > 0)
                {
                    _room.Send("talent_upgrade", new Dictionary<string, object> { { "talentKey", key } });
                }
            };
            _hud.OnTalentReset = () =>
            {
                if (_room != null) _room.Send("talent_reset", new Dictionary<string, object>());
            };
            _hud.OnCaptainSkillUpgrade = (int skillId) =>
            {
                if (_room != null)
                {
                    _room.Send("captain_skill_upgrade", new Dictionary<string, object> { { "skillId", skillId } });
                }
            };
            _hud.OnCaptainSkillReset = () =>
            {
                if (_room != null) _room.Send("captain_skill_reset", new Dictionary<string, object>());
            };
            _hud.OnBuyCrystals = (int qty) =>
            {
                if (_room != null)
                {
                    _room.Send("buy_crystals", new Dictionary<string, object> { { "quantity", qty } });
                }
            };
            _hud.OnCodeRedeem = (string code) =>
            {
                if (_room != null)
                {
                    _room.Send("code_redeem", new Dictionary<string, object> { { "code", code } });
                }
            };
            _hud.OnQuestStart = (string id) =>
            {
                if (_room != null) _room.Send("quest_start", new Dictionary<string, object> { { "questId", id } });
            };
            _hud.OnQuestClaim = (string id) =>
            {
                if (_room != null) _room.Send("quest_claim", new Dictionary<string, object> { { "questId", id } });
            };
            _hud.OnQuestCancel = (string id) =>
            {
                if (_room != null) _room.Send("quest_cancel", new Dictionary<string, object> { { "questId", id } });
            };
            _hud.OnQuestPin = (string id) =>
            {
                if (_room != null) _room.Send("quest_pin", new Dictionary<string, object> { { "questId", id } });
            };
            _hud.OnPartyLootMode = (string mode) =>
            {
                if (_room != null) _room.Send("party_set_loot_mode", new Dictionary<string, object> { { "lootMode", mode } });
            };
            // A click on the party display opens the party window with the last party state.
            _hud.OnPartyHudClicked = () => _hud.ShowPartyModal(_partyMembersCache, _partyLootMode);
            _hud.OnRankingStateRequest = (string tab, int offset, int limit) =>
            {
                if (_room != null)
                {
                    _room.Send("request_ranking_state", new Dictionary<string, object>
                    {
                        { "tab", tab }, { "offset", offset }, { "limit", limit }
                    });
                }
            };
            _hud.OnDepotRequest = () =>
            {
                if (_room != null) _room.Send("request_depot", new Dictionary<string, object>());
            };
            _hud.OnCaptainSkillRequest = () =>
            {
                if (_room != null) _room.Send("request_captain_skill_state", new Dictionary<string, object>());
            };
            _hud.OnAuctionRequest = () =>
            {
                if (_room != null) _room.Send("request_auction_state", new Dictionary<string, object>());
            };
            _hud.OnGuildTreasuryAction = (string action, int amount, string currency, int memberId) =>
            {
                if (_room == null) return;
                // memberPlayerId is added only for a positive id. Zero or a negative id means no
                // member is named in the payload.
                var payload = new Dictionary<string, object> { { "action", action }, { "amount", amount }, { "currency", currency } };
                if (memberId > 0) payload["memberPlayerId"] = memberId;
                _room.Send("guild_treasury_action", payload);
            };
            _hud.OnGuildIslandAction = (string action, int islandId, int slotIndex, int behaviourId) =>
            {
                if (_room == null) return;
                // Each number is sent only when it is positive, and behaviourId goes out under the
                // key targetLevel. For example, (action, 5, 0, 3) sends action, islandId 5 and
                // targetLevel 3, with no slotIndex.
                var payload = new Dictionary<string, object> { { "action", action } };
                if (islandId > 0) payload["islandId"] = islandId;
                if (slotIndex > 0) payload["slotIndex"] = slotIndex;
                if (behaviourId > 0) payload["targetLevel"] = behaviourId;
                _room.Send("guild_island_action", payload);
            };
            _hud.OnGuildSetRelation = (string status, int guildId, string tag) =>
            {
                if (_room == null) return;
                // The target guild can be named by id, by tag, or by both; any part that is
                // missing is left out of the payload.
                var payload = new Dictionary<string, object> { { "relationStatus", status } };
                if (guildId > 0) payload["targetGuildId"] = guildId;
                if (!string.IsNullOrEmpty(tag)) payload["targetGuildTag"] = tag;
                _room.Send("guild_set_relation", payload);
            };
            _hud.OnGuildIslandOverviewRequest = () =>
            {
                if (_room != null)
                {
                    // The overview request reuses the guild_island_action message with the fixed
                    // action "overview".
                    _room.Send("guild_island_action", new Dictionary<string, object> { { "action", "overview" } });
                }
            };
            _hud.OnGuildCreate = (string name, string tag, string desc) =>
            {
                if (_room == null) return;
                var payload = new Dictionary<string, object> { { "name", name }, { "tag", tag } };
                // The description is only added when it is non-empty.
                if (!string.IsNullOrEmpty(desc)) payload["description"] = desc;
                _room.Send("create_guild", payload);
                Debug.Log("GUILD_CREATE name='" + name + "' tag='" + tag + "'");
            };
            _hud.OnGuildEmblemUpdate = (string emblemId) =>
            {
                if (_room != null && !string.IsNullOrEmpty(emblemId))
                {
                    _room.Send("update_guild_emblem", new Dictionary<string, object> { { "emblemId", emblemId } });
                }
            };
            _hud.OnGuildReviewApplication = (int applicationId, string action) =>
            {
                if (_room != null)
                {
                    _room.Send("review_guild_application", new Dictionary<string, object>
                    {
                        { "applicationId", applicationId }, { "action", action }
                    });
                }
            };

            // The audio manager is created only if no instance exists yet. It is parented to this
            // client without keeping its world position.
            if (SeaAudioManager.Instance == null)
            {
                GameObject audioGo = new GameObject("SeaAudioManager");
                audioGo.transform.SetParent(transform, false);
                audioGo.AddComponent<SeaAudioManager>();
            }
            InitModuleUi(_hud.GetComponent<Canvas>());
            // The weather is given the configured map id; the call is skipped when there is no
            // weather object.
            _weather?.SetMapId(SeaConnectionConfig.MapId);
        }

        /// <summary>
        /// Each factory builds one object of its kind. Because the sprite and font fields are read
        /// when a factory runs, and not when SetupPools runs, later changes to those fields affect
        /// objects created afterwards.
        /// </summary>
        private void SetupPools()
        {
            _projPool = new SeaPool("proj", () =>
            {
                GameObject go = new GameObject("proj");
                SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = _projSprite;
                SeaRenderSort.ApplyFx(sr, 0f, 8);
                // Projectiles are drawn at half scale. They get no SeaFxFloat, so ReleaseEffect
                // does not return them to their pool.
                go.transform.localScale = Vector3.one * 0.5f;
                return go;
            });
            _hitPool = new SeaPool("hit", () =>
            {
                GameObject go = new GameObject("hit");
                SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = _fxSprite;
                SeaRenderSort.ApplyFx(sr, 0f, 40);
                // _hitPool is read when the factory runs, so the release callback is bound to
                // whatever that field holds at that moment.
                go.AddComponent<SeaFxFloat>().onDone = ReleaseEffect(_hitPool);
                return go;
            });
            _dmgPool = new SeaPool("dmg", () =>
            {
                // TextMesh bir kez yaratılır, sonra yalnız text set edilir.
                GameObject go = new GameObject("dmg");
                TextMesh tm = go.AddComponent<TextMesh>();
                tm.fontSize = 48;
                tm.characterSize = 0.06f;
                tm.anchor = TextAnchor.MiddleCenter;
                tm.alignment = TextAlignment.Center;
                // Adding a TextMesh brings its own MeshRenderer. The font and its material are set
                // only when _font exists.
                MeshRenderer mr = go.GetComponent<MeshRenderer>();
                if (_font != null)
                {
                    tm.font = _font;
                    mr.sharedMaterial = _font.material;
                }
                // The sorting layer and order are set on the MeshRenderer directly, since this
                // text is not handled by the SpriteRenderer sort helper.
                mr.sortingLayerName = "FX";
                mr.sortingOrder = 50;
                go.AddComponent<SeaFxFloat>().onDone = ReleaseEffect(_dmgPool);
                return go;
            });
            _sinkPool = new SeaPool("sink", () =>
            {
                GameObject go = new GameObject("sink");
                SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = _fxSprite;
                SeaRenderSort.ApplyFx(sr, 0f, 6);
                go.AddComponent<SeaFxFloat>().onDone = ReleaseEffect(_sinkPool);
                return go;
            });
        }

        /// <summary>
        /// Returns a callback bound to one pool. Each call puts the object back into that pool and
        /// increments _effectPooledCount. _effLogged is only set, and nothing is logged.
        /// </summary>
        private Action<GameObject> ReleaseEffect(SeaPool pool)
        {
            return (GameObject go) =>
            {
                pool.Release(go);
                _effectPooledCount++;
                if (!_effLogged)
                {
                    _effLogged = true;
                }
            };
        }

        /// <summary>
        /// Cuts a sheet into cols × rows equal cells, indexed row by row from the top. Unity
        /// textures start at the bottom, so y = height − (row+1)·cellH. For a 256×128 sheet with 4
        /// columns and 2 rows, each cell is 64×64, and row 0, column 1 gets the rect (64, 64).
        /// </summary>
        private static Sprite[] SliceSheet(Texture2D tex, int cols, int rows, float ppu)
        {
            Sprite[] sprites = new Sprite[cols * rows];
            float cellW = (float)tex.width / cols;
            float cellH = (float)tex.height / rows;
            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    // Each cell's pivot is at its centre. When the width does not divide evenly by
                    // cols, the cells get fractional sizes.
                    sprites[row * cols + col] = Sprite.Create(tex, new Rect(col * cellW, tex.height - (row + 1) * cellH, cellW, cellH), new Vector2(0.5f, 0.5f), ppu);
                }
            }
            return sprites;
        }

        /// <summary>
        /// Makes a solid square of the given colour. Pixels per unit equals the size, so the sprite
        /// is always one world unit wide; the default 24 gives 24 px at 1 unit. Each call creates a
        /// new texture without mipmaps.
        /// </summary>
        internal static Sprite MakeSprite(Color c, int size = 24)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[size * size];
            Color32 fill = c;
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = fill;
            }
            tex.SetPixels32(pixels);
            // Apply uploads the filled pixels; before this call the texture does not show the
            // colour.
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
        }
    }
}
