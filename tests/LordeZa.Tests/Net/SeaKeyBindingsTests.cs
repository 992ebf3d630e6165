using LordeZa.Net;
using UnityEngine;
using Xunit;

namespace LordeZa.Tests.Net
{
    // Compiles once SeaKeyBindings is in the game assembly (its Label() needs SeaI18n from SeaHud.PointerHandlersAndI18n.cs, issue 6).
    [Collection("StandInEngine")]
    public class SeaKeyBindingsTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so the engine is started again before each
        /// one.
        /// </summary>
        public SeaKeyBindingsTests() => TestEngine.Start();

        [Fact]
        public void Rebinding_IsSaved_AndLoadsAfterRestart()
        {
            SeaKeyBindingsData data = SeaKeyBindings.Load();
            data.Set("attack", "KeyF");
            SeaKeyBindings.Save(data);
            // Only the file-backed store survives the reset, so the next Load proves Save reached
            // it; repair, never set, comes back as its default KeyR.
            StandInEngine.Reset(); // drops the in-memory prefs; the file stays
            SeaKeyBindingsData loaded = SeaKeyBindings.Load();
            Assert.Equal("KeyF", loaded.attack);
            Assert.Equal("KeyR", loaded.repair);
        }

        [Fact]
        public void Load_MergesMissingOrEmptyFieldsOntoDefaults()
        {
            // Stored JSON naming only two fields, one of them empty: the empty value is treated
            // like a missing one.
            PlayerPrefs.SetString(SeaKeyBindings.StorageKey, "{\"camLeft\":\"ArrowLeft\",\"repair\":\"\"}");
            SeaKeyBindingsData d = SeaKeyBindings.Load();
            Assert.Equal("ArrowLeft", d.camLeft);
            Assert.Equal("KeyR", d.repair);
            Assert.Equal("Space", d.attack);
        }

        [Fact]
        public void Load_BrokenJson_GivesDefaults()
        {
            // JSON that cannot be parsed gives every default instead of an error.
            PlayerPrefs.SetString(SeaKeyBindings.StorageKey, "{ not json");
            Assert.Equal("KeyA", SeaKeyBindings.Load().camLeft);
        }

        [Theory]
        [InlineData("KeyW", "camLeft", "camUp")]
        [InlineData("KeyW", "camUp", null)]              // the action's own key
        [InlineData("Space", null, "attack")]
        [InlineData("KeyZ", "attack", "selectTarget")]   // selectTarget is in neither list
        [InlineData("KeyZ", "selectTarget", null)]
        [InlineData("", null, null)]
        [InlineData("KeyL", null, null)]
        public void FindConflictAction_NamesTheOtherActionUsingTheKey(string code, string except, string expected)
        {
            // Uses the default bindings; the third argument names an action to leave out, so an
            // action never conflicts with its own key. An empty code or a key nobody uses gives
            // null.
            Assert.Equal(expected, SeaKeyBindings.FindConflictAction(new SeaKeyBindingsData(), code, except));
        }

        [Theory]
        [InlineData("KeyC", KeyCode.C)]
        [InlineData("Digit5", KeyCode.Alpha5)]
        [InlineData("ArrowLeft", KeyCode.LeftArrow)]
        [InlineData("ShiftRight", KeyCode.RightShift)]
        [InlineData("Tab", KeyCode.Tab)]
        [InlineData("F5", KeyCode.F5)] // any other KeyCode name
        public void KeyCodes_RoundTrip(string code, KeyCode key)
        {
            // Each code must map to its KeyCode and back to the same text, so the two mappings
            // stay inverse.
            Assert.Equal(key, SeaKeyBindings.ToKeyCode(code));
            Assert.Equal(code, SeaKeyBindings.FromKeyCode(key));
        }

        [Fact]
        public void ToKeyCode_UnknownCode_IsNone()
        {
            Assert.Equal(KeyCode.None, SeaKeyBindings.ToKeyCode("Bogus"));
            // Unknown and null codes both give KeyCode.None rather than throwing.
            Assert.Equal(KeyCode.None, SeaKeyBindings.ToKeyCode(null));
        }

        [Fact]
        public void Input_FollowsTheReboundKey_FallbackOnlyForUnmappable()
        {
            var data = new SeaKeyBindingsData();
            data.Set("attack", "KeyF");
            data.Set("repair", "Bogus");
            // F and T are both tapped, and one Frame makes them visible to the input queries
            // below.
            StandInEngine.TapKey(KeyCode.F);
            StandInEngine.TapKey(KeyCode.T);
            StandInEngine.Frame(0.016f);
            Assert.True(SeaKeyBindings.WasPressed(data, "attack"));
            // repair is bound to a code with no KeyCode, so the fallback T answers for it.
            Assert.True(SeaKeyBindings.IsDown(data, "repair", KeyCode.T));
            // camLeft's bound key maps, so the fallback F is not consulted even though F was
            // pressed.
            Assert.False(SeaKeyBindings.IsDown(data, "camLeft", KeyCode.F)); // bound key A is up
        }

        [Fact]
        public void Label_ShortensKeyAndDigitCodes()
        {
            Assert.Equal("C", SeaKeyBindings.Label("KeyC"));
            Assert.Equal("5", SeaKeyBindings.Label("Digit5"));
            Assert.Equal("←", SeaKeyBindings.Label("ArrowLeft"));
            // An empty code is shown as "-".
            Assert.Equal("-", SeaKeyBindings.Label(""));
        }
    }
}
