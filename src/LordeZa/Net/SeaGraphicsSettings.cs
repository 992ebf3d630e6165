/*
 * Reads, normalizes, stores and applies graphics and HUD preferences kept in PlayerPrefs. Read and
 * Save both pass values through Normalize, which snaps the frame cap to the nearest FpsSteps
 * entry, snaps HUD scale to a 0.05 step within 0.70–1.30, and leaves exactly one of the two
 * cannon-effect modes on. Save then writes every key, flushes PlayerPrefs and applies the
 * frame-rate settings at once. The double-click and resolution preferences are stored under their
 * own keys, outside SeaGfxSettings.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace LordeZa.Net
{
    /// <summary>Shared GFX/HUD settings.</summary>
    public static class SeaGraphicsSettings
    {
        /// <summary>
        /// Every frame cap stored or applied is one of these; ClampFps and the step-index helpers
        /// work against this list.
        /// </summary>
        public static readonly int[] FpsSteps = { 30, 40, 50, 60, 75, 90, 100, 120 };

        public const float HudScaleMin = 0.70f;
        public const float HudScaleMax = 1.30f;
        public const float HudScaleStep = 0.05f;

        const string FpsLimitEnabledKey = "sea_fps_limit_enabled";
        const string FpsLimitValueKey = "sea_fps_limit_value";
        const string VsyncKey = "sea_vsync_enabled";
        const string HudScaleKey = "sea_hud_user_scale";
        const string SingleFxKey = "sea_single_cannon_fx_enabled";
        const string MultiFxKey = "sea_multi_shot_fx_enabled";
        public const string ResolutionStorageKey = "sea_resolution_key";
        public const string DoubleClickStorageKey = "sea_double_click_attack_enabled";

        public static SeaGfxSettings Read()
        {
            // Missing keys give cap on at 120, vsync on, HUD scale 1.0, single-shot effects on and
            // multi-shot off.
            bool fpsLimitEnabled = PlayerPrefs.GetInt(FpsLimitEnabledKey, 1) == 1;
            int fpsLimit = ClampFps(PlayerPrefs.HasKey(FpsLimitValueKey)
                ? PlayerPrefs.GetInt(FpsLimitValueKey, 120) : 120);
            bool vSync = PlayerPrefs.GetInt(VsyncKey, 1) == 1;
            float hud = PlayerPrefs.HasKey(HudScaleKey)
                ? ClampHudScale(PlayerPrefs.GetFloat(HudScaleKey, 1f)) : 1f;
            bool single = PlayerPrefs.GetInt(SingleFxKey, 1) == 1;
            bool multi = PlayerPrefs.GetInt(MultiFxKey, 0) == 1;
            return Normalize(new SeaGfxSettings {
                fpsLimitEnabled = fpsLimitEnabled,
                fpsLimit = fpsLimit,
                vSyncEnabled = vSync,
                hudUserScale = hud,
                singleCannonFxEnabled = single,
                multiShotFxEnabled = multi
            });
        }

        public static SeaGfxSettings Save(SeaGfxSettings raw)
        {
            SeaGfxSettings s = Normalize(raw);
            PlayerPrefs.SetInt(FpsLimitEnabledKey, s.fpsLimitEnabled ? 1 : 0);
            PlayerPrefs.SetInt(FpsLimitValueKey, s.fpsLimit);
            PlayerPrefs.SetInt(VsyncKey, s.vSyncEnabled ? 1 : 0);
            PlayerPrefs.SetFloat(HudScaleKey, s.hudUserScale);
            PlayerPrefs.SetInt(SingleFxKey, s.singleCannonFxEnabled ? 1 : 0);
            PlayerPrefs.SetInt(MultiFxKey, s.multiShotFxEnabled ? 1 : 0);
            PlayerPrefs.Save();
            ApplyRuntime(s);
            return s;
        }

        public static SeaGfxSettings Normalize(SeaGfxSettings raw)
        {
            bool single = raw.singleCannonFxEnabled;
            bool multi = raw.multiShotFxEnabled;
            // Single wins when both are set, and single is turned on when neither is: (T,T)→(T,F),
            // (F,T)→(F,T), (F,F)→(T,F).
            if (single) multi = false;
            else if (!multi) single = true;
            return new SeaGfxSettings {
                fpsLimitEnabled = raw.fpsLimitEnabled,
                fpsLimit = ClampFps(raw.fpsLimit),
                vSyncEnabled = raw.vSyncEnabled,
                hudUserScale = ClampHudScale(raw.hudUserScale),
                singleCannonFxEnabled = single,
                multiShotFxEnabled = multi
            };
        }

        public static void ApplyRuntime(SeaGfxSettings s)
        {
            // With vsync on, targetFrameRate is set to -1, so vSyncCount paces frames; with vsync
            // off, the cap applies only when enabled.
            QualitySettings.vSyncCount = s.vSyncEnabled ? 1 : 0;
            if (s.vSyncEnabled)
            {
                Application.targetFrameRate = -1;
                return;
            }
            if (!s.fpsLimitEnabled)
            {
                Application.targetFrameRate = -1;
                return;
            }
            Application.targetFrameRate = s.fpsLimit;
        }

        public static void ApplyHudScale(float scale, CanvasScaler scaler)
        {
            scale = ClampHudScale(scale);
            if (scaler != null)
                scaler.referenceResolution = new Vector2(SeaResponsiveUiScale.RefW / scale, SeaResponsiveUiScale.RefH / scale);
        }

        public static void ApplyAll(SeaGfxSettings s, CanvasScaler scaler)
        {
            ApplyRuntime(s);
            ApplyHudScale(s.hudUserScale, scaler);
        }

        public static bool DoubleClickAttackEnabled
        {
            get { return PlayerPrefs.GetInt(DoubleClickStorageKey, 0) == 1; }
        }

        public static void SetDoubleClickAttack(bool enabled)
        {
            PlayerPrefs.SetInt(DoubleClickStorageKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static string ReadResolutionKey()
        {
            string k = PlayerPrefs.GetString(ResolutionStorageKey, "fullscreen");
            // Any stored value other than the two fixed sizes is read back as fullscreen.
            return k == "1024x768" || k == "1280x1050" ? k : "fullscreen";
        }

        public static void ApplyResolution(string key)
        {
            if (key != "1024x768" && key != "1280x1050") key = "fullscreen";
            PlayerPrefs.SetString(ResolutionStorageKey, key);
            PlayerPrefs.Save();
            // Fixed sizes keep the current windowed or fullscreen state; fullscreen uses
            // Screen.currentResolution.
            bool fullScreen = Screen.fullScreenMode != FullScreenMode.Windowed;
            if (key == "fullscreen")
                Screen.SetResolution(Screen.currentResolution.width, Screen.currentResolution.height, true);
            else if (key == "1024x768")
                Screen.SetResolution(1024, 768, fullScreen);
            else
                Screen.SetResolution(1280, 1050, fullScreen);
        }

        public static int GetFpsStepIndex(int fps)
        {
            // Any fps maps to the index of its nearest step, e.g. 65 → 60 → index 3.
            fps = ClampFps(fps);
            for (int i = 0; i < FpsSteps.Length; i++)
                if (FpsSteps[i] == fps) return i;
            return 3;
        }

        public static int FpsFromStepIndex(int index)
        {
            index = Mathf.Clamp(index, 0, FpsSteps.Length - 1);
            return FpsSteps[index];
        }

        public static int ClampFps(int fps)
        {
            // Only strictly closer steps replace best, so ties go to the lower step: 35 → 30, 45 →
            // 40, 200 → 120, 0 → 30.
            int best = FpsSteps[0];
            int bestDist = Math.Abs(fps - best);
            foreach (int step in FpsSteps)
            {
                int d = Math.Abs(fps - step);
                if (d < bestDist) { best = step; bestDist = d; }
            }
            return best;
        }

        public static float ClampHudScale(float scale)
        {
            // NaN or infinite values reset to 1. Example: 0.93 → (0.93−0.70)/0.05 = 4.6 → 5 →
            // 0.95; 2.0 clamps to 1.30. The final rounding to hundredths removes float error from
            // the step sum.
            if (float.IsNaN(scale) || float.IsInfinity(scale)) return 1f;
            scale = Mathf.Clamp(scale, HudScaleMin, HudScaleMax);
            int stepIndex = Mathf.RoundToInt((scale - HudScaleMin) / HudScaleStep);
            return Mathf.Round((HudScaleMin + stepIndex * HudScaleStep) * 100f) / 100f;
        }

        public static int HudScalePercent(float scale)
        {
            // Uses the snapped value, so 0.93 reports 95.
            return Mathf.RoundToInt(ClampHudScale(scale) * 100f);
        }
    }
}
