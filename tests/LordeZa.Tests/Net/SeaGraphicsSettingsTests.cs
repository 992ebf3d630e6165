/*
 * Tests how SeaGraphicsSettings normalizes, stores and applies graphics options: the frame limit
 * snaps to fixed steps, the HUD scale is clamped and rounded to five-percent steps, cannon effect
 * modes are made consistent, and the result is written to the engine's frame rate and vSync
 * settings. Saved settings must survive an engine reset because they are also kept in a file. Each
 * test restarts the engine so prefs and runtime values start clean.
 */
using LordeZa.Net;
using UnityEngine;
using Xunit;

namespace LordeZa.Tests.Net
{
    [Collection("StandInEngine")]
    public class SeaGraphicsSettingsTests
    {
        public SeaGraphicsSettingsTests() => TestEngine.Start();

        [Fact]
        public void Save_StoresNormalizedSettings_ThatReadBackAfterRestart()
        {
            // 45 snaps to 40, 0.93 rounds to 0.95, and with both cannon effect modes on only the
            // single mode is kept; saving also applies the 40 fps limit to the engine.
            var saved = SeaGraphicsSettings.Save(new SeaGfxSettings
            {
                fpsLimitEnabled = true, fpsLimit = 45, vSyncEnabled = false, hudUserScale = 0.93f,
                singleCannonFxEnabled = true, multiShotFxEnabled = true
            });
            Assert.Equal(40, saved.fpsLimit);
            Assert.Equal(0.95f, saved.hudUserScale);
            Assert.False(saved.multiShotFxEnabled);
            Assert.Equal(40, Application.targetFrameRate);

            StandInEngine.Reset(); // drops the in-memory prefs; the file under persistentDataPath stays
            Assert.Equal(saved, SeaGraphicsSettings.Read());
        }

        [Fact]
        public void Read_WithNothingStored_GivesDefaults()
        {
            var s = SeaGraphicsSettings.Read();
            Assert.True(s.fpsLimitEnabled && s.vSyncEnabled && s.singleCannonFxEnabled);
            Assert.False(s.multiShotFxEnabled);
            Assert.Equal(120, s.fpsLimit);
            Assert.Equal(1f, s.hudUserScale);
        }

        [Fact]
        public void ApplyRuntime_VSyncOrNoLimit_LeavesFrameRateToPlatform()
        {
            // With vSync on, the frame limit is ignored: the target frame rate becomes -1 and the
            // vSync count 1; with no limit and vSync off, the target is -1 and the vSync count 0.
            SeaGraphicsSettings.ApplyRuntime(new SeaGfxSettings { vSyncEnabled = true, fpsLimitEnabled = true, fpsLimit = 60 });
            Assert.Equal(-1, Application.targetFrameRate);
            Assert.Equal(1, QualitySettings.vSyncCount);
            SeaGraphicsSettings.ApplyRuntime(new SeaGfxSettings { fpsLimitEnabled = false, fpsLimit = 60 });
            Assert.Equal(-1, Application.targetFrameRate);
            Assert.Equal(0, QualitySettings.vSyncCount);
        }

        [Theory]
        [InlineData(45, 40)]  // tie goes to the lower step
        [InlineData(200, 120)]
        [InlineData(-5, 30)]
        [InlineData(74, 75)]
        public void ClampFps_SnapsToNearestStep(int fps, int expected)
        {
            Assert.Equal(expected, SeaGraphicsSettings.ClampFps(fps));
        }

        [Theory]
        [InlineData(float.NaN, 1f)]
        [InlineData(2f, 1.3f)]
        [InlineData(0.1f, 0.7f)]
        [InlineData(0.93f, 0.95f)]
        public void ClampHudScale_ClampsAndSnapsToFivePercent(float scale, float expected)
        {
            Assert.Equal(expected, SeaGraphicsSettings.ClampHudScale(scale));
        }

        [Fact]
        public void Normalize_NoCannonFxMode_PicksSingle()
        {
            // With neither cannon effect mode on, single mode is turned on.
            var none = SeaGraphicsSettings.Normalize(new SeaGfxSettings { fpsLimit = 60, hudUserScale = 1f });
            Assert.True(none.singleCannonFxEnabled);
        }

        [Fact]
        public void ResolutionKey_OnlyKnownSizesKept()
        {
            // A stored size the settings recognize is read back as it is, while applying an
            // unrecognized size stores "fullscreen" instead.
            PlayerPrefs.SetString(SeaGraphicsSettings.ResolutionStorageKey, "1280x1050");
            Assert.Equal("1280x1050", SeaGraphicsSettings.ReadResolutionKey());
            SeaGraphicsSettings.ApplyResolution("800x600");
            Assert.Equal("fullscreen", SeaGraphicsSettings.ReadResolutionKey());
        }

    }
}
