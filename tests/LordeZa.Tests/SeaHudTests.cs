using System.Collections.Generic;
using System.Linq;
using LordeZa.Net;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LordeZa.Tests
{
    [Collection("StandInEngine")]
    public class SeaHudTests
    {
        static SeaHud NewHud()
        {
            StandInEngine.Reset();
            var hud = new GameObject("SeaHud").AddComponent<SeaHud>();
            hud.Build(null, null, null, null, null);
            return hud;
        }

        static int ToastCount() => Object.FindObjectsOfType<Text>().Count(t => t.name == "ToastText");

        [Fact]
        public void Build_PutsCanvasOnHud_AndTopBarButtonsSendTheirMenuKey()
        {
            var hud = NewHud();
            Assert.NotNull(hud.GetComponent<Canvas>());
            Assert.NotNull(hud.GetComponent<CanvasScaler>());
            var keys = new List<string>();
            hud.OnMenuClicked = keys.Add;
            GameObject.Find("Menu_cikis").GetComponent<Button>().onClick.Invoke();
            GameObject.Find("Menu_sohbet").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(new[] { "cikis", "sohbet" }, keys);
        }

        [Fact]
        public void MenuHub_BlocksInputUntilClosed_AndCardClosesHubBeforeSendingKey()
        {
            var hud = NewHud();
            string key = null;
            hud.OnMenuClicked = k => { key = k; Assert.False(hud.IsModalBlockingInput()); };
            hud.ToggleGameMenuHub();
            Assert.True(hud.IsModalBlockingInput());
            GameObject.Find("Menu_market").GetComponent<Button>().onClick.Invoke();
            Assert.Equal("market", key);
            hud.ToggleGameMenuHub();
            hud.CloseTopModal();
            Assert.False(hud.IsModalBlockingInput());
        }

        [Fact]
        public void Toasts_RepeatOnlyWhenPriority_AndExpire()
        {
            var hud = NewHud();
            hud.ShowToast("a", 2f);
            hud.ShowToast("a", 2f);
            Assert.Equal(1, ToastCount());
            hud.ShowToast("a", 2f, true);
            Assert.Equal(2, ToastCount());
            hud.UpdateToasts(Time.time + 3f);
            StandInEngine.Frame(0.016f);
            Assert.Equal(0, ToastCount());
        }

        [Fact]
        public void Hotkey_SendsTheShortcutTokenFromActionItemState()
        {
            var hud = NewHud();
            var got = new List<string>();
            hud.OnShortcutActivate = (token, slot) => got.Add(slot + "=" + token);
            hud.SetActionItemState(new Dictionary<string, object> { { "shortcuts", new List<object> { "", "item:speedtones" } } });
            hud.TryShortcutHotkey(0);
            hud.TryShortcutHotkey(1);
            Assert.Equal(new[] { "1=item:speedtones" }, got);
        }
    }
}
