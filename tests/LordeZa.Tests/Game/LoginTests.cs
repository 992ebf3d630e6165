using Xunit;

namespace LordeZa.Tests.Game
{
    public class LoginTests : GameTest
    {
        public LoginTests(GameServerFixture server) : base(server) { }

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
        }
    }
}
