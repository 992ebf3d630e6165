/*
 * Turns relative asset paths under the configured base URL into Unity textures and sprites, with
 * caching at two levels. LoadTexture is the single entry point to the network. It caches finished
 * textures, merges concurrent requests for the same path, and runs at most six downloads at a
 * time, with the overflow queued by priority. The Get* methods build on it: each checks its own
 * sprite-array or sprite cache, requests textures, slices or cleans them, stores the result and
 * calls back. Ship slicing uses per-frame pivots, computed from pixels or taken from a server
 * geometry config set through SetShipGeometryConfig, which also clears the ship frame cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace LordeZa.Net
{
    /// <summary>
    /// Asset base URL üzerinden PNG'leri yükler ve sprite olarak önbelleğe alır.
    /// </summary>
    public class SeaAssetRegistry : MonoBehaviour
    {
        /// <summary>
        /// Finished textures keyed by the exact relative path passed to LoadTexture, query string
        /// included, so the same file under a different ?v= value is a separate entry.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _texCache = new();
        /// <summary>
        /// Paths whose download is queued or running, each mapped to every callback waiting on it.
        /// The entry is removed in LoadCo just before the callbacks fire.
        /// </summary>
        private readonly Dictionary<string, List<Action<Texture2D>>> _inflight = new();
        /// <summary>
        /// Sliced ship frame sets keyed by full relative URL. Player ships and npc_ NPC ships share
        /// this cache when they resolve to the same URL.
        /// </summary>
        private readonly Dictionary<string, Sprite[]> _shipFramesCache = new();
        private readonly Dictionary<string, Sprite[]> _monsterFramesCache = new();
        private readonly Dictionary<string, Sprite[]> _effectCache = new();
        /// <summary>
        /// Keyed by variant number rather than path, because the file name for variants 3 and 4
        /// differs from the atlas pattern.
        /// </summary>
        private readonly Dictionary<int, Sprite[]> _glitterCache = new();
        /// <summary>
        /// Keyed by the '|'-joined path list, so the same paths in a different order are cached
        /// separately.
        /// </summary>
        private readonly Dictionary<string, Sprite[]> _pathFramesCache = new();
        private readonly Dictionary<string, Sprite> _spriteCache = new();
        private readonly Dictionary<string, Sprite> _islandSpriteCache = new();

        // Sunucu geometri config'inden gelen pivot override'ları: folderName → frameIndex → pivot(0..1).
        private readonly Dictionary<string, Dictionary<int, Vector2>> _shipPivots = new();

        /// <summary>
        /// Prefix that LoadCo concatenates directly with the relative path, with no separator
        /// added; this is why callers strip leading slashes from relative paths.
        /// </summary>
        private string _base;
        // Aynı anda en fazla N asset indir.
        private const int MAX_CONCURRENT = 6;
        /// <summary>
        /// Number of slots in use, capped at MAX_CONCURRENT. A slot passes straight to the next
        /// queued path in OnLoadComplete and is released only when the queue is empty.
        /// </summary>
        private int _active;
        /// <summary>
        /// Waiting loads, kept sorted by ascending pri by EnqueueLoad; only the path is used once a
        /// load is dequeued.
        /// </summary>
        private readonly Queue<(string rel, int pri)> _pending = new();

        // Hedef frame (satır, kolon) → kaynak sprite-sheet hücresinin satırı / kolonu.
        private static readonly int[,] SROW = { { 0, 0, 1, 1 }, { 0, 0, 1, 1 } };
        /// <summary>
        /// Row 0 of the output takes source cells (0,0),(0,1),(1,0),(1,1), the left half of the
        /// sheet; row 1 takes (0,2),(0,3),(1,2),(1,3), the right half.
        /// </summary>
        private static readonly int[,] SCOL = { { 0, 1, 0, 1 }, { 2, 3, 2, 3 } };

        /// <summary>
        /// These constants are appended as ?v= query values, so a changed value yields new cache
        /// keys and new URLs for every affected asset.
        /// </summary>
        public const string SHIP_ASSET_VERSION = "20260607b";
        public const string ISLAND_ASSET_VERSION = "20260607";
        public const string GUILD_ASSET_VERSION = "20260606b";
        /// <summary>
        /// Pixels per world unit for every sprite created here; a 200-pixel-wide texture becomes 4
        /// units wide.
        /// </summary>
        private const float PPU = 50f;
        /// <summary>
        /// Counts successfully downloaded textures only; failed loads are never cached.
        /// </summary>
        public int LoadedTextures => _texCache.Count;
        /// <summary>
        /// Builds the registry on its own new GameObject so that coroutines can run. The base URL
        /// is read once here and not refreshed later.
        /// </summary>
        public static SeaAssetRegistry Create()
        {
            var go = new GameObject("SeaAssetRegistry");
            var reg = go.AddComponent<SeaAssetRegistry>();
            reg._base = SeaConnectionConfig.AssetBaseUrl;
            Debug.Log("SHIP_ASSET_REGISTRY_READY base=" + reg._base);
            return reg;
        }

        /// <summary>ships/ship_N/ship_N.png?v=… — id≤0 için ship_1.</summary>
        public string ShipPath(int templateId)
        {
            // Non-positive ids fall back to folder 1: templateId 0 or -3 both give
            // ships/ship_1/ship_1.png.
            int folderId = templateId > 0 ? templateId : 1;
            return $"ships/ship_{folderId}/ship_{folderId}.png?v={SHIP_ASSET_VERSION}";
        }

        /// <summary>
        /// NPC gemi yolu çözümler: monster_ ile başlayan monster klasöründen,
        /// npc_ ile başlayan ship klasöründen yükler.
        /// isMonster çıkış parametresi caller'ın yüksekliğini ayarlayabilmesi için.
        /// </summary>
        public string NpcPath(string shipSkinId, out bool isMonster)
        {
            // Defaulted first so every return path leaves the out value assigned.
            isMonster = false;
            // A null id becomes empty and falls through to the default ship_1 path.
            var raw = (shipSkinId ?? "").Trim();

            // monster_ ile başlayan → monsters/ klasörü
            if (raw.StartsWith("monster_"))
            {
                // Example: "monster_3" gives monsters/monster_3/monster_3.png with the version
                // query.
                isMonster = true;
                return $"monsters/{raw}/{raw}.png?v={SHIP_ASSET_VERSION}";
            }

            // Tam path geldi (ör: "ships/ship_9/ship_9.png" veya "monsters/.../x.png")
            if (raw.StartsWith("/") || raw.StartsWith("ships/") || raw.StartsWith("monsters/"))
            {
                // The leading slash is stripped because LoadCo joins base and path with no
                // separator. A value that starts with "/" but names neither folder is still
                // accepted here.
                var rel = raw.TrimStart('/');
                isMonster = rel.StartsWith("monsters/");
                // A path already ending in .png only gets the version appended, for example
                // "ships/ship_9/ship_9.png".
                if (rel.EndsWith(".png")) return $"{rel}?v={SHIP_ASSET_VERSION}";
                // Klasör verildi — dosya aynı isimde
                var fn = rel.Split('/').Last();
                return $"{rel}/{fn}.png?v={SHIP_ASSET_VERSION}";
            }

            // npc_ ile başlayan → ship_N klasöründen çek (NPC standart gemi)
            if (raw.StartsWith("npc_"))
            {
                // Everything after the four-character prefix is used as the folder id without
                // validation, so "npc_abc" gives ships/ship_abc/ship_abc.png.
                var folder = raw.Substring(4); // "npc_1" → "1"
                return $"ships/ship_{folder}/ship_{folder}.png?v={SHIP_ASSET_VERSION}";
            }
            // Bilinmeyen format — varsayılan ship_1
            return $"ships/ship_1/ship_1.png?v={SHIP_ASSET_VERSION}";
        }

        /// <summary>Oyuncu gemisi 8 frame sprite seti döner (PNG cache).</summary>
        public void GetShipFrames(int templateId, Action<Sprite[]> cb, int priority = 1)
        {
            // The cache key is the versioned URL, so a version change misses the old entries.
            var url = ShipPath(templateId);
            // A cache hit calls back synchronously before this method returns; a miss calls back
            // later from the loader coroutine. Callers must handle both cases.
            if (_shipFramesCache.TryGetValue(url, out var cached))
            {
                cb(cached);
                return;
            }

            // Must match ShipPath's folder choice so that pivot overrides keyed by "ship_N" apply
            // to this texture.
            var folder = $"ship_{(templateId > 0 ? templateId : 1)}";
            LoadTexture(url, tex =>
            {
                // A failed download is not cached, so a later call tries again.
                if (tex == null)
                {
                    cb(null);
                    return;
                }

                // The texture itself stays in _texCache, so re-slicing after a geometry config
                // change does not download again.
                var frames = SliceShip(tex, folder);
                _shipFramesCache[url] = frames;
                cb(frames);
            }, priority);
        }

        /// <summary>NPC gemi/monster frame seti döner; caller'a monster olup olmadığını da bildirir.</summary>
        public void GetNpcFrames(string shipSkinId, Action<Sprite[], bool> cb, int priority = 1)
        {
            // The monster flag picks both the cache and the slicer, which keeps monster strips and
            // ship sheets apart even for the same URL.
            var url = NpcPath(shipSkinId, out var isMon);
            var cache = isMon ? _monsterFramesCache : _shipFramesCache;
            if (cache.TryGetValue(url, out var cached))
            {
                cb(cached, isMon);
                return;
            }

            // Geminin klasör adını çıkar (slice pivot'u için): "npc_1" → "ship_1".
            // Bilinmiyorsa null gönderilir.
            string folder = null;
            // Only npc_ ids yield a folder name. Full-path ids and unknown ids slice with a null
            // folder and therefore get no pivot overrides.
            if (!isMon)
            {
                var raw = (shipSkinId ?? "").Trim();
                if (raw.StartsWith("npc_")) { var fn = raw.Substring(4); folder = $"ship_{fn}"; }
            }

            LoadTexture(url, tex =>
            {
                if (tex == null) { cb(null, isMon); return; }
                // Monsters use centred strip frames; ships use the 4×2 sheet with computed or
                // overridden pivots.
                var frames = isMon ? SliceMonster(tex) : SliceShip(tex, folder);
                cache[url] = frames;
                cb(frames, isMon);
            }, priority);
        }

        /// <summary>effects/folder/{first..last step}.png → frame dizisi</summary>
        public void GetEffect(string folder, int first, int last, int step, Action<Sprite[]> cb)
        {
            // The key includes every range parameter, so the same folder with a different step
            // gets its own frame set.
            var ck = $"{folder}:{first}:{last}:{step}";
            if (_effectCache.TryGetValue(ck, out var cached))
            {
                cb(cached);
                return;
            }

            var indices = new List<int>();
            // Example: first=1, last=9, step=2 loads 1,3,5,7,9.png, five frames.
            for (int j = first; j <= last; j += step) indices.Add(j);
            var frames = new Sprite[indices.Count];
            // Shared countdown across the per-frame callbacks; only the last one to finish caches
            // and reports the array.
            int remaining = indices.Count;
            for (int i = 0; i < indices.Count; i++)
            {
                // Copy of the loop index so each callback writes its own slot.
                int idx = i;
                LoadTexture($"effects/{folder}/{indices[idx]}.png", tex =>
                {
                    // A failed frame leaves a null slot, and the array is still cached and
                    // delivered with that gap.
                    if (tex != null)
                        frames[idx] = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), PPU);
                    if (--remaining == 0)
                    {
                        _effectCache[ck] = frames;
                        cb(frames);
                    }
                });
            }
        }

        /// <summary>glitters/{variant}/glitter{variant}.png — tam loop (5 kolon / 4 satır, sonra geri).</summary>
        public void GetGlitterFrames(int variant, Action<Sprite[]> cb)
        {
            if (_glitterCache.TryGetValue(variant, out var cached))
            {
                cb(cached);
                return;
            }

            // Variant 3 ve 4 tek dosya
            if (variant == 3)
            {
                LoadTexture("glitters/3/1.png", tex =>
                {
                    // Null when the download failed; only non-null results are cached, so a failed
                    // variant is retried on the next request.
                    var single = BuildSingleGlitterFrame(tex);
                    if (single != null) _glitterCache[variant] = single;
                    cb(single);
                });
                return;
            }
            if (variant == 4)
            {
                LoadTexture("glitters/4/2.png", tex =>
                {
                    var single = BuildSingleGlitterFrame(tex);
                    if (single != null) _glitterCache[variant] = single;
                    cb(single);
                });
                return;
            }

            // Diğer variant'lar: 5×4 atlas, ping-pong loop
            LoadTexture($"glitters/{variant}/glitter{variant}.png", tex =>
            {
                if (tex == null) { cb(null); return; }
                // The atlas is treated as five columns by four rows of equal cells.
                float fw = tex.width / 5f;
                float fh = tex.height / 4f;
                // 5..13 ileri sonra 12..6 geri
                var order = new List<int>();
                // Builds 16 frame numbers, 5..13 forward then 12..6 back. The endpoints are not
                // repeated, so the sequence loops smoothly.
                for (int i = 5; i <= 13; i++) order.Add(i);
                for (int i = 12; i >= 6; i--) order.Add(i);

                var frames = order.Select(n =>
                    {
                        // Frame numbers are 1-based and read left to right, top to bottom.
                        // Example: n=7 gives cell 6, col 1, row 1.
                        int cell = n - 1;
                        int col = cell % 5;
                        int row = cell / 5;
                        // Texture y runs from the bottom, so row r from the top starts at
                        // height-(r+1)*fh.
                        return Sprite.Create(tex,
                            new Rect(col * fw, tex.height - (row + 1) * fh, fw, fh),
                            new Vector2(0.5f, 0.5f), PPU);
                    }).ToArray();
                _glitterCache[variant] = frames;
                cb(frames);
            });
        }

        private static Sprite[] BuildSingleGlitterFrame(Texture2D tex)
        {
            if (tex == null) return null;
            return new[]
            {
                Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), PPU)
            };
        }

        public void GetFramesByPaths(string[] paths, Action<Sprite[]> cb)
        {
            // The arrays are fetched in parallel and matched back by index, as in GetEffect.
            var ck = string.Join("|", paths);
            if (_pathFramesCache.TryGetValue(ck, out var cached))
            {
                cb(cached);
                return;
            }

            var frames = new Sprite[paths.Length];
            int remaining = paths.Length;
            for (int i = 0; i < paths.Length; i++)
            {
                int idx = i;
                LoadTexture(paths[idx].TrimStart('/'), tex =>
                {
                    if (tex != null)
                        frames[idx] = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), PPU);
                    if (--remaining == 0)
                    {
                        _pathFramesCache[ck] = frames;
                        cb(frames);
                    }
                });
            }
        }

        public void GetSprite(string relPath, Action<Sprite> cb)
        {
            if (_spriteCache.TryGetValue(relPath, out var sp)) { cb(sp); return; }
            // Unlike the island path, the raw texture is used unchanged with a centred pivot.
            LoadTexture(relPath, tex =>
            {
                var sprite = tex != null
                    ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), PPU)
                    : null;
                // Failures are not cached, so a missing sprite is requested again on the next
                // call.
                if (sprite != null) _spriteCache[relPath] = sprite;
                cb(sprite);
            });
        }

        public static string BuildIslandRelPath(string assetBasePath, int folder, string layerFile)
        {
            // Folder 0 or below omits the folder segment: ("islands", 0, "a.png") gives
            // islands/a.png plus the island version query.
            var folderPart = folder > 0 ? $"/{folder}" : "";
            // Only bases starting with "guildislands" or exactly "islands" get a version query;
            // any other base is returned unversioned.
            var version = assetBasePath.StartsWith("guildislands")
                ? $"?v={GUILD_ASSET_VERSION}"
                : assetBasePath == "islands" ? $"?v={ISLAND_ASSET_VERSION}" : "";
            return assetBasePath + folderPart + "/" + layerFile + version;
        }

        /// <summary>Ada sprite'ını beyaz zemini temizlenmiş olarak döner (cache'li).</summary>
        public void GetIslandSprite(string relPath, Action<Sprite> cb)
        {
            if (_islandSpriteCache.TryGetValue(relPath, out var cached))
            {
                cb(cached);
                return;
            }

            // Determines load priority (guild islands 0, ahead of the default 1; other islands 2)
            // and whether the fallback is logged.
            var isGuild = relPath.StartsWith("guildislands", StringComparison.OrdinalIgnoreCase);
            LoadTexture(relPath, raw =>
            {
                if (raw == null)
                {
                    cb(null);
                    return;
                }

                // Produces a new RGBA32 texture, so the raw texture kept in _texCache is left
                // unmodified.
                Texture2D cleaned = StripIslandWhiteBackground(raw);
                // When stripping leaves under 5% visible pixels, the cleaned copy is discarded and
                // the raw PNG is used, white background and all.
                if (IsMostlyTransparent(cleaned))
                {
                    if (cleaned != raw) Destroy(cleaned);
                    cleaned = raw;
                    if (isGuild)
                        Debug.LogWarning($"GUILD_ISLAND_STRIP_FALLBACK path={relPath} (ham PNG kullanılıyor)");
                }

                // The sprite, not the texture, is cached per path, so the strip runs once per
                // path.
                var sprite = Sprite.Create(cleaned, new Rect(0, 0, cleaned.width, cleaned.height), new Vector2(0.5f, 0.5f), PPU);
                if (sprite != null) _islandSpriteCache[relPath] = sprite;
                cb(sprite);
            }, isGuild ? 0 : 2);
        }

        /// <summary>Görünür piksel oranı %5'in altındaysa true döner.</summary>
        private static bool IsMostlyTransparent(Texture2D tex)
        {
            if (tex == null) return true;
            // Alpha above 16 counts as visible. Example: a 100×100 texture needs at least 500 such
            // pixels to pass.
            var pixels = tex.GetPixels32();
            if (pixels.Length == 0) return true;
            int visible = 0;
            for (int i = 0; i < pixels.Length; i++)
                if (pixels[i].a > 16) visible++;
            return visible < pixels.Length / 20; // %5'ten az görünür piksel → bozuk çıktı
        }

        /// <summary>Adalar beyaz zemin üzerinde çizili; sahnede kare görünmesin diye opak beyazı şeffaflaştırır. Siyah çerçeve korunur.</summary>
        private static Texture2D StripIslandWhiteBackground(Texture2D source)
        {
            if (source == null) return null;

            Texture2D readable = source;
            // GetPixels works only on CPU-readable textures, so a non-readable one is copied
            // through a temporary RenderTexture first.
            if (!source.isReadable)
            {
                var rt = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(source, rt);
                // The previously active RenderTexture is restored after ReadPixels so other
                // rendering is not left pointing at the temporary one.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
                readable.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }

            var tex = new Texture2D(readable.width, readable.height, TextureFormat.RGBA32, false);
            tex.SetPixels(readable.GetPixels());
            // Only the intermediate copy made above is destroyed, never the caller's source.
            if (readable != source) Destroy(readable);

            var px = tex.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                var p = px[i];
                // Only near-white pixels, with every channel above 230, are touched, so dark
                // outlines and coloured areas keep their alpha.
                if (p.r > 230 && p.g > 230 && p.b > 230)
                {
                    var min = (byte)Mathf.Min(p.r, Mathf.Min(p.g, p.b));
                    // Fades alpha with whiteness. A minimum channel of 255 gives alpha 0; 231
                    // gives (24/25)*255 ≈ 245. Since alpha can only drop, existing transparency is
                    // kept.
                    var alpha = (byte)Mathf.RoundToInt((255 - min) / 25f * 255f);
                    if (alpha < p.a) p.a = alpha;
                    px[i] = p;
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            return tex;
        }

        /// <summary>guildislands/towers/{family}/1.png=tam HP, 3.png=hasarlı.</summary>
        public void GetTowerSprite(string displayName, int level, float hpRatio, Action<Sprite> cb)
        {
            var folder = ResolveTowerFamily(displayName, level);
            // Two visual states: a ratio of 0.5 or more loads 1.png; anything lower, NaN included,
            // loads 3.png.
            var state = hpRatio >= 0.5f ? 1 : 3;
            var rel = $"guildislands/towers/{folder}/{state}.png?v={GUILD_ASSET_VERSION}";
            LoadTexture(rel, tex =>
            {
                if (tex == null)
                {
                    cb(null);
                    return;
                }
                // The pivot is computed from the texture rather than centred. A new sprite is
                // built on every call because only the texture is cached.
                var pivot = GuildIslandTowerSlots.ComputeTowerFootPivot(tex);
                var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, PPU);
                cb(sprite);
            }, 1);
        }

        private static string ResolveTowerFamily(string displayName, int level)
        {
            // Name matches take precedence over level; a null name falls through to the level
            // rule.
            var name = (displayName ?? "").ToLowerInvariant();
            if (name.Contains("garron") || name.Contains("meinir") || name.Contains("meiner")) return "garron";
            if (name.Contains("mordek") || name.Contains("idris")) return "mordek";
            if (name.Contains("tharion") || name.Contains("cadoc")) return "tharion";
            // The level is clamped to 1..3: level 0 gives garron, level 7 gives tharion.
            var lv = Math.Max(1, Math.Min(3, level));
            return lv switch { 1 => "garron", 2 => "mordek", _ => "tharion" };
        }

        // Concurrency-limited, priority-ordered loader cache.
        public void LoadTexture(string relPath, Action<Texture2D> cb, int priority = 1)
        {
            // Hits call back synchronously; see GetShipFrames for the resulting dual timing.
            if (_texCache.TryGetValue(relPath, out var cached))
            {
                cb(cached);
                return;
            }

            // A second request for a path already queued or downloading only adds its callback, so
            // each path is fetched once. The priority of the later request is ignored.
            if (_inflight.TryGetValue(relPath, out var waiters))
            {
                waiters.Add(cb);
                return;
            }

            _inflight[relPath] = new List<Action<Texture2D>> { cb };
            EnqueueLoad(relPath, priority);
        }

        private void EnqueueLoad(string relPath, int priority)
        {
            // A free slot starts the download immediately; otherwise the path waits in _pending.
            if (_active < MAX_CONCURRENT)
            {
                _active++;
                StartCoroutine(LoadCo(relPath));
                return;
            }

            // Bekleyen kuyruğu önceliğe göre (küçük değer önce) yeniden sırala.
            var sorted = new List<(string rel, int pri)>(_pending) { (relPath, priority) };
            // Smaller values run first (0 before 1 before 2). List.Sort is unstable, so order
            // among equal priorities is not guaranteed.
            sorted.Sort((a, b) => a.pri.CompareTo(b.pri));
            _pending.Clear();
            foreach (var item in sorted) _pending.Enqueue(item);
        }

        private void OnLoadComplete()
        {
            if (_pending.Count > 0)
            {
                // The finishing load's slot is handed straight to the next path, so _active stays
                // the same.
                var (rel, _) = _pending.Dequeue();
                StartCoroutine(LoadCo(rel));
            }
            else
            {
                _active--;
            }
        }

        private IEnumerator LoadCo(string relPath)
        {
            var url = $"{_base}{relPath}";
            Texture2D tex = null;
            // Başarısız isteği 1.5 sn arayla en fazla 2 kez yeniden dene.
            for (int attempt = 0; attempt <= 2 && tex == null; attempt++)
            {
                // Up to three attempts with a 1.5-second pause before each retry. The loop stops
                // as soon as a texture is obtained.
                if (attempt > 0) yield return new WaitForSeconds(1.5f);
                // using var disposes each request at the end of its own iteration, so retries do
                // not leak requests.
                using var req = UnityWebRequestTexture.GetTexture(url);
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    tex = DownloadHandlerTexture.GetContent(req);
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Bilinear;
                    // Cached before the waiters run, so a callback that requests the same path
                    // again gets a synchronous hit.
                    _texCache[relPath] = tex;
                }
                else if (attempt < 2)
                {
                    Debug.LogWarning($"[SeaAssets] retry {attempt + 1}/{2} {url}: {req.error}");
                }
                else
                {
                    Debug.LogWarning($"[SeaAssets] yüklenemedi {url}: {req.error}");
                }
            }

            // The waiter list is taken and removed before the callbacks run, so a callback that
            // calls LoadTexture again for a failed path starts a fresh load instead of joining a
            // finished one.
            var waiters = _inflight[relPath];
            _inflight.Remove(relPath);
            foreach (var waiter in waiters)
            {
                // Each waiter is isolated so one throwing callback neither blocks the rest nor
                // skips OnLoadComplete, which would otherwise leak a slot.
                try { waiter(tex); }
                catch (Exception e) { Debug.LogWarning($"[SeaAssets] cb hata {e.Message}"); }
            }

            OnLoadComplete();
        }

        /// <summary>Düşük öncelikli arka plan ısıtması.</summary>
        public void Prefetch(string relPath) => LoadTexture(relPath, _ => {}, priority: 2);

        /// <summary>
        /// Sunucu geometri config'indeki pivotları dinamik pivot'ların üzerine uygular
        /// ("SHIP_GEOMETRY_LOADED folders=N pivots=M"). Config null ise dinamik kalır.
        /// </summary>
        public void SetShipGeometryConfig(Dictionary<string, object> config)
        {
            // A null config leaves existing overrides and cached frames untouched.
            if (config == null) return;
            // Sunucu, JSON dict ile geliyor: { "ship_1": { "0":{"px":0.5,"py":0.4}, ... }, ... }
            int pivotCount = 0;
            foreach (var kv in config)
            {
                var folder = kv.Key;
                // Entries that are not nested dictionaries are skipped, and so are frame keys that
                // are not integers.
                if (kv.Value is not Dictionary<string, object> framesDict) continue;
                var frames = new Dictionary<int, Vector2>();
                foreach (var f in framesDict)
                {
                    if (!int.TryParse(f.Key, out var i)) continue;
                    if (f.Value is not Dictionary<string, object> coord) continue;
                    // A missing or non-numeric px or py falls back to 0.5 for that axis only.
                    float px = 0.5f, py = 0.5f;
                    if (coord.TryGetValue("px", out var xRaw) && xRaw is not null)
                    {
                        try { px = (float)Convert.ToDouble(xRaw); } catch { }
                    }
                    if (coord.TryGetValue("py", out var yRaw) && yRaw is not null)
                    {
                        try { py = (float)Convert.ToDouble(yRaw); } catch { }
                    }
                    frames[i] = new Vector2(px, py);
                    pivotCount++;
                }
                // Replaces a folder's whole override set. Folders absent from this config keep any
                // overrides from earlier calls.
                if (frames.Count > 0) _shipPivots[folder] = frames;
            }
            // Mevcut sprite cache'lerini temizle ki yeni pivot'lar uygulansın.
            _shipFramesCache.Clear();
            Debug.Log($"SHIP_GEOMETRY_LOADED folders={_shipPivots.Count} pivots={pivotCount}");
        }

        /// <summary>ship_N/ship_N.png sprite-sheet'ini 4 kolon × 2 satır grid'den 8 frame'e dilimler.
        /// Pivot'lar hull-ağırlıklı centroid'den hesaplanır; iki satırda aynı kolondaki
        /// frame'lerin pivot'u ortaklaştırılır. Geometri config'inde frame için pivot
        /// varsa o kullanılır.</summary>
        private Sprite[] SliceShip(Texture2D tex, string folder = null)
        {
            // Overrides apply only when a folder name is known; a null folder yields purely
            // computed pivots.
            Dictionary<int, Vector2> overrides =
                folder != null && _shipPivots.TryGetValue(folder, out var found) ? found : null;
            var pivots = new Vector2[8];
            var frames = new Sprite[8];
            float fw = tex.width / 4f;
            float fh = tex.height / 2f;

            Rect CellRect(int row, int col)
            {
                int srcRow = SROW[row, col];
                int srcCol = SCOL[row, col];
                return new Rect(srcCol * fw, tex.height - (srcRow + 1) * fh, fw, fh);
            }

            // Output index is row*4+col. Example: index 5 (row 1, col 1) uses source cell (0,3).
            for (int row = 0; row < 2; row++)
                for (int col = 0; col < 4; col++)
                    pivots[row * 4 + col] = ComputeHullWeightedCentroid(tex, CellRect(row, col));

            for (int col = 0; col < 4; col++)
            {
                // Each output column shares one pivot across both rows, so frames 1 and 5 are
                // averaged: pivots of (0.4,0.3) and (0.6,0.5) become (0.5,0.4).
                var shared = UnifyPivot(pivots[col], pivots[4 + col]);
                pivots[col] = shared;
                pivots[4 + col] = shared;
            }

            for (int row = 0; row < 2; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    int index = row * 4 + col;
                    // A server override replaces the unified pivot for that single index only.
                    var pivot = overrides != null && overrides.TryGetValue(index, out var custom)
                        ? custom
                        : pivots[index];
                    frames[index] = Sprite.Create(tex, CellRect(row, col), pivot, PPU);
                }
            }
            return frames;
        }

        /// <summary>
        /// Frame içindeki alfa>10 piksellerin alfa ve satır ağırlıklı ağırlık merkezi (0..1).
        /// Alt satırlar daha ağırlıklı sayılır; böylece pivot gövdeye yakın kalır.
        /// </summary>
        public static Vector2 ComputeHullWeightedCentroid(Texture2D tex, Rect rect)
        {
            if (tex == null || rect.width <= 0 || rect.height <= 0)
                return new Vector2(0.5f, 0.5f);

            // Float rect values are truncated to whole pixels; width and height are kept at 1 or
            // more.
            int w = Mathf.Max(1, (int)rect.width);
            int h = Mathf.Max(1, (int)rect.height);
            int x0 = Mathf.Max(0, (int)rect.x);
            int y0 = Mathf.Max(0, (int)rect.y);

            Color32[] pixels;
            try
            {
                if (tex.isReadable)
                {
                    // The region is copied into a w×h array with row 0 at the bottom of the cell,
                    // the same orientation as sprite pivots.
                    pixels = ExtractPixelRegion(tex.GetPixels32(), tex.width, tex.height, x0, y0, w, h);
                }
                else
                {
                    // Non-readable PNG: RenderTexture üzerinden bir readable kopya al.
                    var copy = CopyTextureReadable(tex);
                    if (copy == null) return new Vector2(0.5f, 0.5f);
                    pixels = ExtractPixelRegion(copy.GetPixels32(), copy.width, copy.height, x0, y0, w, h);
                    Destroy(copy);
                }
            }
            catch { return new Vector2(0.5f, 0.5f); }

            float sumX = 0f;
            float sumY = 0f;
            float sumW = 0f;

            // Satır ağırlığı altta 1, üstte 0.22'ye iner.
            for (int rowUp = 0; rowUp < h; rowUp++)
            {
                float normY = h > 1 ? rowUp / (float)(h - 1) : 0f;
                // Weight is 1.0 at the bottom row and 0.22 at the top; midway (normY=0.5) it is
                // 0.22+0.78*0.5^1.75 ≈ 0.45.
                float rowWeight = 0.22f + 0.78f * Mathf.Pow(1f - normY, 1.75f);

                for (int cx = 0; cx < w; cx++)
                {
                    var p = pixels[rowUp * w + cx];
                    // Near-transparent pixels, including out-of-range fill, add nothing.
                    if (p.a <= 10) continue;
                    float weight = p.a * rowWeight;
                    sumX += cx * weight;
                    sumY += rowUp * weight;
                    sumW += weight;
                }
            }

            // A fully transparent cell falls back to the centre.
            if (sumW <= 0f) return new Vector2(0.5f, 0.5f);
            // Normalised by cell size so the result is a 0..1 pivot measured from the cell's
            // bottom-left corner.
            return new Vector2(sumX / sumW / w, sumY / sumW / h);
        }

        /// <summary>
        /// İki pivot'un ortalaması; aynı kolondaki iki frame'in pivot'unu ortaklaştırmak için.
        /// </summary>
        public static Vector2 UnifyPivot(Vector2 a, Vector2 b) => (a + b) * 0.5f;

        private static Color32[] ExtractPixelRegion(
            Color32[] all, int texW, int texH,
            int ox, int oy, int w, int h)
        {
            // Pixels outside the texture keep the default value with alpha 0, which the centroid's
            // alpha check then ignores.
            var arr = new Color32[w * h];
            for (int row = 0; row < h; row++)
            {
                int srcY = oy + row;
                if (srcY < 0 || srcY >= texH) continue;
                for (int col = 0; col < w; col++)
                {
                    int srcX = ox + col;
                    if (srcX < 0 || srcX >= texW) continue;
                    arr[row * w + col] = all[srcY * texW + srcX];
                }
            }
            return arr;
        }

        /// <summary>Non-readable texture'ı RenderTexture üzerinden readable bir kopyaya dönüştürür.</summary>
        private static Texture2D CopyTextureReadable(Texture2D src)
        {
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            // The active RenderTexture is captured before the try block, so the finally block
            // restores it even if reading throws.
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
                copy.Apply(false, false);
                return copy;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        /// <summary>monsters/{folder_id}/{folder_id}.png — >=2:1 yatay strip → 4 frame, aksi 1 frame; merkez pivot.</summary>
        private static Sprite[] SliceMonster(Texture2D tex)
        {
            // Only strips at least twice as wide as tall are split: 400×100 gives four 100-pixel
            // frames, while 150×100 stays a single frame.
            int cols = tex.width >= tex.height * 2 ? 4 : 1;
            var frames = new Sprite[cols];
            float fw = tex.width / (float)cols;
            for (int f = 0; f < cols; f++)
                frames[f] = Sprite.Create(tex, new Rect(f * fw, 0, fw, tex.height),
                    new Vector2(0.5f, 0.5f), PPU);
            return frames;
        }
    }
}
