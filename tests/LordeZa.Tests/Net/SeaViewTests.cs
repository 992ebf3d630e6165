using LordeZa.Net;
using UnityEngine;
using Xunit;

namespace LordeZa.Tests.Net
{
    [Collection("StandInEngine")]
    public class SeaViewTests
    {
        public SeaViewTests() => TestEngine.Start();

        [Fact]
        public void EntityView_GlidesBetweenServerPositions_AndSnapsOnTeleport()
        {
            var view = new GameObject("ship").AddComponent<SeaEntityView>();
            StandInEngine.Frame(0.016f);
            // The first sample has nothing to interpolate from, so the view jumps straight to it
            // at z -2.
            view.PushServerPos(0f, 0f);
            Assert.Equal(new Vector3(0f, 0f, -2f), view.transform.position);
            StandInEngine.Frame(0.05f);
            view.PushServerPos(10f, 0f); // 0.2 scene units east
            StandInEngine.Frame(0.016f);
            float x = view.transform.position.x;
            // One 16 ms frame after the second sample, x must lie strictly between the two
            // positions and not at either end.
            Assert.True(x > 0f && x < 0.2f, "x=" + x);
            Assert.True(view.LastStepWasInterpolated);
            view.IsMoving = true;
            // Sets the speed used beyond the newest sample: 0.2 units over the 0.05 s between
            // samples is 4 units/s.
            view.DisplaySnapSc = 0f; // shows the target as is
            StandInEngine.Frame(0.03f); // render time 8.5 ms past the newest sample: 0.2 + 4 units/s × 8.5 ms
            Assert.Equal(0.234f, view.transform.position.x, 3);
            // World (1000, 500) is scene (20, -10), 20 units off, so the view snaps there instead
            // of gliding.
            view.PushServerPos(1000f, 500f); // 20 units away: a teleport
            StandInEngine.Frame(0.016f);
            Assert.Equal(new Vector3(20f, -10f, -2f), view.transform.position);
        }

        [Fact]
        public void HealthBar_ShrinksFillFromTheRight()
        {
            var bar = new GameObject("hp").AddComponent<SeaHealthBar>();
            // Bar width 1; at half health the fill is 0.5 wide and moves -0.25, so its left edge
            // stays at -0.5 and only the right side shrinks.
            bar.Build(null, 1f, 10);
            bar.Set(0.5f);
            var fill = bar.transform.Find("fill");
            Assert.Equal(new Vector2(0.5f, 0.05f), fill.GetComponent<SpriteRenderer>().size);
            Assert.Equal(new Vector3(-0.25f, 0f, 0f), fill.localPosition);
            bar.Set(-1f);
            // A negative health value clamps to a 0.001 minimum width, not zero or less.
            Assert.Equal(0.001f, fill.GetComponent<SpriteRenderer>().size.x);
        }

        [Fact]
        public void InputManager_FireCancelAndRepairKeys()
        {
            var input = new SeaInputManager();
            StandInEngine.TapKey(KeyCode.F);
            StandInEngine.TapKey(KeyCode.Escape);
            StandInEngine.Frame(0.016f);
            Assert.True(input.GetKeyFire());
            Assert.True(input.GetKeyCancelAttack());
            // Repair stays false because no repair key was tapped in this frame.
            Assert.False(input.GetKeyRepair());
        }

        [Theory]
        [InlineData(41, true, true)]   // storm
        [InlineData(29, true, false)]  // fog: no rain streaks
        [InlineData(1, false, false)]  // clear
        public void WeatherOverlay_ShownOnlyOnWeatherMaps(int map, bool shown, bool rain)
        {
            var canvas = new GameObject("c").AddComponent<Canvas>();
            var weather = new SeaWeatherOverlay();
            weather.Ensure(canvas);
            weather.SetMapId(map);
            Assert.Equal(shown, canvas.transform.Find("WeatherOverlay").gameObject.activeSelf);
            // activeInHierarchy is used so that rain counts as hidden whenever its parent overlay
            // is hidden.
            Assert.Equal(rain, canvas.transform.Find("WeatherOverlay/Rain").gameObject.activeInHierarchy);
        }

        [Fact]
        public void FxFloat_RisesFadesAndHandsBackWhenDone()
        {
            var go = new GameObject("pop");
            go.AddComponent<SpriteRenderer>().color = Color.red;
            var fx = go.AddComponent<SeaFxFloat>();
            GameObject done = null;
            fx.onDone = g => done = g;
            fx.Begin();
            StandInEngine.Frame(0.5f);
            // After 0.5 s the alpha is down from 1 to 0.5 and y has risen to 0.75.
            Assert.Equal(0.5f, go.GetComponent<SpriteRenderer>().color.a, 3);
            Assert.Equal(0.75f, go.transform.position.y, 3);
            // At 1.1 s in all, the effect has ended and passes its own object to onDone.
            StandInEngine.Frame(0.6f);
            Assert.Same(go, done);
        }

        [Fact]
        public void AudioSettings_PersistAcrossRuns_SecondManagerRemovesItself()
        {
            var a = new GameObject("audio").AddComponent<SeaAudioManager>();
            Assert.False(a.GetEnabled()); // sound starts off
            a.SetEnabled(true);
            // 1.5 is clamped to the maximum of 1, as the reloaded volume shows.
            a.SetVolume(1.5f);
            a.SetCategory(SeaAudioManager.SoundCat.Cannon, false);
            var b = new GameObject("audio2").AddComponent<SeaAudioManager>();
            StandInEngine.Frame(0.016f);
            // Unity's overloaded == reports the second manager as null once it has destroyed
            // itself in the frame.
            Assert.True(b == null);
            Assert.Same(a, SeaAudioManager.Instance);
            StandInEngine.Reset();
            // After the reset a new manager reads back the saved switch, volume and per-category
            // flags; Heal was never changed, so it stays on.
            var c = new GameObject("audio").AddComponent<SeaAudioManager>();
            Assert.True(c.GetEnabled());
            Assert.Equal(1f, c.GetVolume());
            Assert.False(c.GetCategory(SeaAudioManager.SoundCat.Cannon));
            Assert.True(c.GetCategory(SeaAudioManager.SoundCat.Heal));
        }

        [Fact]
        public void ModalShell_StartsHidden_DimAndCloseButtonClose()
        {
            var canvas = new GameObject("c").AddComponent<Canvas>();
            int closed = 0;
            // The shell returns the overlay and the named panel, and both the dim backdrop and the
            // header close button call the same close callback.
            var (overlay, panel) = SeaMenuTheme.CreateModalShell(canvas.transform, null, null, "Shop", 400f, 300f, () => closed++);
            Assert.False(overlay.activeSelf);
            Assert.Equal("ShopPanel", panel.name);
            // The frame and the panel are each inset by 2 on every side of the frame around them.
            var frame = (RectTransform)panel.parent;
            Assert.Equal((new Vector2(2f, 2f), new Vector2(-2f, -2f)), (frame.offsetMin, frame.offsetMax));
            Assert.Equal((new Vector2(2f, 2f), new Vector2(-2f, -2f)), (((RectTransform)panel).offsetMin, ((RectTransform)panel).offsetMax));
            overlay.transform.Find("Dim").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            panel.Find("Header/CloseBtn").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.Equal(2, closed);
        }
    }
}
