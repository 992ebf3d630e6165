/*
 * Plays the game's sound effects, a looping repair sound and a looping ambient bed, and lives on
 * as one instance across scene loads. A master switch, a master volume and one switch per sound
 * category are read from PlayerPrefs at startup and saved again on every change. Awake adds three
 * AudioSources (one-shots, repair loop, ambient loop) and starts a coroutine that loads the
 * preload list one clip at a time from StreamingAssets/sounds, trying mp3 before wav. Each Play
 * method goes through PlayAsync, which plays a cached clip at once or loads it first and then
 * checks the switches again. The setters stop or restart the looping sources to match the new
 * settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace LordeZa.Net
{
    public class SeaAudioManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; any later instance destroys its own GameObject in
        /// Awake.
        /// </summary>
        public static SeaAudioManager Instance { get; private set; }

        /// <summary>
        /// Master switch, read with a default of 0, so sound stays off until it is turned on and
        /// saved.
        /// </summary>
        private bool _enabled;
        /// <summary>
        /// Set by StartRepair and cleared by StopRepair, so a repair clip that finishes loading
        /// after StopRepair is not started.
        /// </summary>
        private bool _repairWanted;
        /// <summary>
        /// Master volume in 0..1, multiplied by the per-call factor for one-shots and by fixed
        /// factors for the two loops.
        /// </summary>
        private float _volume = 1f;
        /// <summary>
        /// Every lookup passes true as the default, so a category with no entry counts as on.
        /// </summary>
        private readonly Dictionary<SoundCat, bool> _catOn = new Dictionary<SoundCat, bool>();

        /// <summary>
        /// Clips cached by base name without extension, e.g. "repair" rather than "repair.mp3".
        /// </summary>
        private readonly Dictionary<string, AudioClip> _clips   = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Names with a load in progress; LoadClip returns at once for these, so one name is never
        /// requested twice at the same time.
        /// </summary>
        private readonly Dictionary<string, bool>      _loading = new Dictionary<string, bool>();

        private AudioSource _sfxSource;
        private AudioSource _repairSource;
        private AudioSource _ambientSource;

        /// <summary>
        /// Start far in the past so the first click and the first impact pass their throttles.
        /// </summary>
        private float _lastClickAt  = -999f;
        private float _lastImpactAt = -999f;

        public enum SoundCat
        {
            Cannon, Flare, Skyfire, Harpoon, Impact, Sink,
            Repair, Heal, Menu, Click, Buy, Ambient
        }

        /// <summary>
        /// Base names loaded one after another at startup, in this order.
        /// </summary>
        private static readonly string[] PRELOAD =
        {
            "cannonfire1", "cannonfire2", "cannonimpact1", "cannonimpact2",
            "flarefire1", "flarefire2",
            "harpoonimpact2", "harpoonimpact3", "harpoonfire1",
            "menuopen", "menuclose", "mouseclick",
            "repair", "shipsunk", "heal", "buy", "skyfirefire",
            "1_ambient"
        };

        // ─── Lifecycle ────────────────────────────────────────────────────────

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            DontDestroyOnLoad(gameObject);

            // A stored value of -1 (key absent) or 1 means on; 0, or any other stored value, means
            // off.
            foreach (SoundCat cat in Enum.GetValues(typeof(SoundCat)))
            {
                int stored = PlayerPrefs.GetInt("sea_snd_cat_" + cat, -1);
                _catOn[cat] = (stored < 0 || stored == 1);
            }

            // A missing key gives 0, so the master switch starts off.
            _enabled = PlayerPrefs.GetInt("sea_sound_enabled", 0) == 1;
            _volume  = Mathf.Clamp01(PlayerPrefs.GetFloat("sea_sound_volume", 1f));

            // All one-shots share this source; PlayOneShot lets them overlap instead of cutting
            // each other off.
            _sfxSource = gameObject.AddComponent<AudioSource>();
            _sfxSource.playOnAwake = false;

            _repairSource = gameObject.AddComponent<AudioSource>();
            _repairSource.playOnAwake = false;
            _repairSource.loop        = true;

            _ambientSource = gameObject.AddComponent<AudioSource>();
            _ambientSource.playOnAwake = false;
            _ambientSource.loop        = true;

            // Runs after the sources exist, because the coroutine can end in StartAmbient, which
            // uses _ambientSource.
            StartCoroutine(PreloadAll());
        }

        private IEnumerator PreloadAll()
        {
            // Each yield waits for the previous load to finish, so requests go out sequentially.
            foreach (string n in PRELOAD) yield return StartCoroutine(LoadClip(n));
            // Ambient starts only here, after loading, because StartAmbient returns silently when
            // its clip is not cached yet.
            if (_enabled && _catOn.GetValueOrDefault(SoundCat.Ambient, true)) StartAmbient();
        }

        // ─── Clip loading ─────────────────────────────────────────────────────

        private IEnumerator LoadClip(string name)
        {
            // A name already cached or being loaded ends this coroutine at once, leaving the cache
            // as it stands.
            if (_clips.ContainsKey(name) || _loading.ContainsKey(name)) yield break;
            _loading[name] = true;

            // Try mp3 then wav via StreamingAssets.
            string[] exts  = { ".mp3", ".wav" };
            AudioType[] types = { AudioType.MPEG, AudioType.WAV };
            for (int i = 0; i < exts.Length; i++)
            {
                // For name "repair" the first URL is streamingAssetsPath + "/sounds/repair.mp3",
                // then the same path ending in ".wav".
                string url = Application.streamingAssetsPath + "/sounds/" + name + exts[i];
                using (var req = UnityWebRequestMultimedia.GetAudioClip(url, types[i]))
                {
                    ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = false;
                    yield return req.SendWebRequest();
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        var clip = DownloadHandlerAudioClip.GetContent(req);
                        // The break skips the wav attempt once the mp3 loads; if both fail nothing
                        // is cached.
                        if (clip != null) { clip.name = name; _clips[name] = clip; break; }
                    }
                }
            }
            // Cleared on success and failure alike, so a name that failed to load is tried again
            // on its next play.
            _loading.Remove(name);
        }

        /// <summary>
        /// The effective volume is _volume × vol; with master 0.8 and vol 0.7 the clip plays at
        /// 0.56.
        /// </summary>
        private void PlayAsync(string name, SoundCat cat, float vol = 1f)
        {
            if (!_enabled || !_catOn.GetValueOrDefault(cat, true)) return;
            if (_clips.TryGetValue(name, out var clip) && clip != null)
            {
                _sfxSource.PlayOneShot(clip, _volume * vol);
                return;
            }
            // An uncached clip plays once its load finishes, so the first play of a name not in
            // the preload list comes late.
            StartCoroutine(LoadAndPlay(name, cat, vol));
        }

        private IEnumerator LoadAndPlay(string name, SoundCat cat, float vol)
        {
            yield return StartCoroutine(LoadClip(name));
            // The switches are read again because the master or category setting can change while
            // the clip loads.
            if (!_enabled || !_catOn.GetValueOrDefault(cat, true)) yield break;
            if (_clips.TryGetValue(name, out var c) && c != null) _sfxSource.PlayOneShot(c, _volume * vol);
        }

        // ─── Public API ───────────────────────────────────────────────────────

        public void PlayCannon()        => PlayAsync("cannonfire1", SoundCat.Cannon);
        public void PlayCannonFinisher()=> PlayAsync("cannonfire2", SoundCat.Cannon);
        public void PlayFlare()         => PlayAsync("flarefire1",  SoundCat.Flare);
        public void PlayFlareFinisher() => PlayAsync("flarefire2",  SoundCat.Flare);
        public void PlayHarpoonFire()   => PlayAsync("harpoonfire1",    SoundCat.Harpoon);
        public void PlayHarpoonHit()    => PlayAsync("harpoonimpact2",  SoundCat.Harpoon);
        public void PlayHarpoonFinisher()=> PlayAsync("harpoonimpact3", SoundCat.Harpoon);
        public void PlaySkyfire()       => PlayAsync("skyfirefire", SoundCat.Skyfire);
        public void PlayHeal()          => PlayAsync("heal",        SoundCat.Heal);
        public void PlayBuy()           => PlayAsync("buy",         SoundCat.Buy);
        public void PlayMenuOpen()      => PlayAsync("menuopen",    SoundCat.Menu);
        public void PlayMenuClose()     => PlayAsync("menuclose",   SoundCat.Menu);
        public void PlayMenuButton()    => PlayAsync("mouseclick",  SoundCat.Menu);

        /// <summary>
        /// Impacts closer than 0.052 s of game time are dropped: calls at 1.00 and 1.03 give one
        /// sound, a third at 1.06 plays again.
        /// </summary>
        public void PlayImpact(float atten = 1f)
        {
            float now = Time.time;
            if (now - _lastImpactAt < 0.052f) return;
            _lastImpactAt = now;
            PlayAsync("cannonimpact1", SoundCat.Impact, atten);
        }

        public void PlaySink(float atten = 1f) => PlayAsync("shipsunk", SoundCat.Sink, atten);

        /// <summary>
        /// Clicks are throttled to one per 0.040 s of game time and play at 0.7 of the master
        /// volume.
        /// </summary>
        public void PlayClick()
        {
            float now = Time.time;
            if (now - _lastClickAt < 0.040f) return;
            _lastClickAt = now;
            PlayAsync("mouseclick", SoundCat.Click, 0.7f);
        }

        public void StartRepair()
        {
            if (!_enabled || !_catOn.GetValueOrDefault(SoundCat.Repair, true)) return;
            // Set before the isPlaying check so repeated calls while the loop runs keep the
            // request alive without restarting the clip.
            _repairWanted = true;
            if (_repairSource.isPlaying) return;
            if (!_clips.TryGetValue("repair", out var clip) || clip == null)
            {
                StartCoroutine(LoadAndStartRepair()); return;
            }
            _repairSource.clip   = clip;
            // The repair loop runs at 0.9 of the master volume.
            _repairSource.volume = _volume * 0.9f;
            _repairSource.Play();
        }

        private IEnumerator LoadAndStartRepair()
        {
            yield return StartCoroutine(LoadClip("repair"));
            // The master switch, the Repair category and a StopRepair during the load are
            // checked again here.
            if (_clips.TryGetValue("repair", out var clip) && clip != null && _enabled && _repairWanted
                && _catOn.GetValueOrDefault(SoundCat.Repair, true))
            {
                _repairSource.clip   = clip;
                _repairSource.volume = _volume * 0.9f;
                _repairSource.Play();
            }
        }

        /// <summary>
        /// Clearing the flag first also cancels a start that LoadAndStartRepair has pending.
        /// </summary>
        public void StopRepair() { _repairWanted = false; if (_repairSource.isPlaying) _repairSource.Stop(); }

        /// <summary>
        /// Checks neither switch itself; SetEnabled, SetCategory and PreloadAll check them before
        /// calling.
        /// </summary>
        private void StartAmbient()
        {
            if (!_clips.TryGetValue("1_ambient", out var clip) || clip == null) return;
            _ambientSource.clip   = clip;
            // The ambient loop runs at a quarter of the master volume.
            _ambientSource.volume = _volume * 0.25f;
            _ambientSource.Play();
        }

        // ─── Settings ─────────────────────────────────────────────────────────

        public bool GetEnabled() => _enabled;
        public float GetVolume() => _volume;
        public bool GetCategory(SoundCat cat) => _catOn.GetValueOrDefault(cat, true);

        public void SetEnabled(bool on)
        {
            _enabled = on;
            PlayerPrefs.SetInt("sea_sound_enabled", on ? 1 : 0);
            PlayerPrefs.Save();
            // Disabling stops both loops but leaves _repairWanted set; enabling restarts only
            // ambient, so repair sounds again only on the next StartRepair.
            if (!on) { _repairSource.Stop(); _ambientSource.Stop(); }
            else if (_catOn.GetValueOrDefault(SoundCat.Ambient, true)) StartAmbient();
        }

        public void SetVolume(float vol)
        {
            _volume = Mathf.Clamp01(vol);
            PlayerPrefs.SetFloat("sea_sound_volume", _volume);
            PlayerPrefs.Save();
            // Stopped sources are left alone; StartRepair and StartAmbient set the volume again
            // whenever they start a loop.
            if (_repairSource.isPlaying)  _repairSource.volume  = _volume * 0.9f;
            if (_ambientSource.isPlaying) _ambientSource.volume = _volume * 0.25f;
        }

        public void SetCategory(SoundCat cat, bool on)
        {
            _catOn[cat] = on;
            // The key is built from the enum name, e.g. "sea_snd_cat_Repair", the same key Awake
            // reads.
            PlayerPrefs.SetInt("sea_snd_cat_" + cat, on ? 1 : 0);
            PlayerPrefs.Save();
            if (cat == SoundCat.Repair && !on) StopRepair();
            // Turning Ambient back on starts it only while the master switch is on.
            if (cat == SoundCat.Ambient) { if (!on) _ambientSource.Stop(); else if (_enabled) StartAmbient(); }
        }

        /// <summary>
        /// Builds a new array on every access.
        /// </summary>
        public SoundCat[] AllCategories => (SoundCat[])Enum.GetValues(typeof(SoundCat));
    }
}
