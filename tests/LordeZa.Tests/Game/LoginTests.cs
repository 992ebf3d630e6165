using System;
using UnityEngine;
using Xunit;

namespace LordeZa.Tests.Game
{
    // Jobs 1-3: boot to the login screen, log in, register.
    public class LoginTests : GameTest
    {
        public LoginTests(GameServerFixture server) : base(server) { }

        static string Message() => Find("LoginMessage").GetComponent<UnityEngine.UI.Text>().text;

        [Fact]
        public void Boot_BuildsModulesHud_AndShowsLoginScreen()
        {
            Boot();
            Assert.True(Logged("SEA_BOOT_OK"));
            Assert.True(Logged("HUD_BUILD_OK"));
            Assert.NotNull(Find("LoginButton"));
        }

        [Fact]
        public void LogIn_JoinsRoom_RendersOwnShip_CameraFollows()
        {
            LogIn();
            Assert.True(Logged("SEA_LOGIN_OK"));
            Assert.True(Logged("JOINED roomId=game-1"));
            Assert.True(Logged("CAMERA_FOLLOW_OK"));
            Assert.Null(Find("LoginButton"));
            string own = OwnView();
            // Within 3 seconds, the own ship must reach (6000, 4500) in world coordinates, with
            // the camera on it to within one unit.
            Assert.True(RunUntil(() => Vector2.Distance(WorldPos(own), new Vector2(6000, 4500)) < 1f
                && Vector2.Distance(Camera.main.transform.position, Find(own).transform.position) < 1f, 3f));
        }

        [Fact]
        public void LogIn_WrongPassword_ShowsBadCredentials_EmptyFieldsRefused()
        {
            Boot();
            Click("LoginButton");
            // Empty fields are refused before any request, with the message the test expects.
            Assert.Equal("Kullanıcı adı ve şifre gerekli.", Message());
            Type("LoginUsername", "kaptan");
            Type("LoginPassword", "yanlis");
            Click("LoginButton");
            Assert.True(RunUntil(() => Message() == "Kullanıcı adı veya şifre hatalı."), Message());
            Assert.False(Logged("JOINED"));
        }

        [Fact]
        public void Register_NewName_IsPending_TakenName_ShowsServerError()
        {
            Boot();
            // A fresh name each run, t plus eight hex digits, keeps the first registration from
            // hitting an existing account; the .invalid domain is reserved and never resolves.
            string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Type("LoginUsername", name);
            Type("LoginPassword", "sifre123");
            Type("LoginEmail", name + "@test.invalid");
            Click("RegisterButton");
            Assert.True(WaitLog("REGISTER_PENDING_APPROVAL"));
            Assert.Equal("Talebiniz alındı. Yönetici onayı bekleniyor.", Message());
            // kaptan already exists, so the server answers HTTP 409 and its message is shown
            // unchanged.
            Type("LoginUsername", "kaptan");
            Click("RegisterButton");
            Assert.True(WaitLog("REGISTER_FAILED http=409"));
            Assert.Equal("username or email already registered", Message());
        }
    }
}
