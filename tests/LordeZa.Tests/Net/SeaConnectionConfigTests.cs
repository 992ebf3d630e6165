using System;
using System.IO;
using LordeZa.Net;
using UnityEngine;
using Xunit;

namespace LordeZa.Tests.Net
{
    [Collection("StandInEngine")]
    public class SeaConnectionConfigTests : IDisposable
    {
        static readonly string[] EnvKeys = { "SEA_SERVER_HOST", "SEA_SERVER_PORT", "SEA_USE_SECURE", "SEA_MAP_ID",
            "SEA_ASSET_BASE", "SEA_USERNAME", "SEA_PASSWORD", "SEA_AUTOVERIFY", "SEA_AUTOCONNECT", "SEA_CLIENT_ORIGIN" };
        readonly string _dir = Directory.CreateTempSubdirectory("lordeza-t2-sa").FullName;

        public SeaConnectionConfigTests()
        {
            Clear();
            TestEngine.Start(_dir); // a test's own sea_client.json lives in _dir
        }

        public void Dispose()
        {
            Clear();
            Directory.Delete(_dir, true);
        }

        static void Clear()
        {
            foreach (string k in EnvKeys) Environment.SetEnvironmentVariable(k, null);
            Application.absoluteURL = "";
            Type t = typeof(SeaConnectionConfig);
            TestEngine.SetStatic(t, "_urlCache", null);
            TestEngine.SetStatic(t, "_fileConfig", null);
            TestEngine.SetStatic(t, "_fileLoaded", false);
            TestEngine.SetStatic(t, "_ovMap", -1);
            TestEngine.SetStatic(t, "_ovUser", null);
            TestEngine.SetStatic(t, "_ovPass", null);
        }

        static void Env(string key, string value) => Environment.SetEnvironmentVariable(key, value);

        void WriteFile(string json) => File.WriteAllText(Path.Combine(_dir, "sea_client.json"), json);

        [Fact]
        public void Setting_ComesFromEnvironment_ThenPageUrl_ThenFile_ThenFallback_BlanksFallThrough()
        {
            WriteFile("{\"serverHost\":\"file.host\",\"serverPort\":\"7001\"}");
            Application.absoluteURL = "https://page.test/play?host=url.host&port=%20";
            Env("SEA_SERVER_HOST", " env.host ");
            Env("SEA_SERVER_PORT", "   ");
            Assert.Equal("env.host", SeaConnectionConfig.ServerHost);
            Env("SEA_SERVER_HOST", null);
            Assert.Equal("url.host", SeaConnectionConfig.ServerHost);
            Assert.Equal("7001", SeaConnectionConfig.ServerPort);
            Assert.Equal("https://game-server.example", SeaConnectionConfig.ClientOrigin);
        }

        [Fact]
        public void NoFile_GivesNonEditorFallbacks()
        {
            Assert.Equal("game-server.example", SeaConnectionConfig.ServerHost);
            Assert.Equal("wss://game-server.example", SeaConnectionConfig.WebSocketEndpoint);
        }

        [Fact]
        public void BrokenFile_FallsBack()
        {
            WriteFile("{ not json");
            Assert.Equal("443", SeaConnectionConfig.ServerPort);
        }

        [Fact]
        public void PageUrlAndFile_AreReadOncePerRun()
        {
            WriteFile("{\"serverHost\":\"file.host\"}");
            Application.absoluteURL = "https://p.test/?port=1111";
            Assert.Equal("1111", SeaConnectionConfig.ServerPort);
            Assert.Equal("file.host", SeaConnectionConfig.ServerHost);
            Application.absoluteURL = "https://p.test/?port=2222";
            WriteFile("{\"serverHost\":\"other.host\"}");
            Assert.Equal("1111", SeaConnectionConfig.ServerPort);
            Assert.Equal("file.host", SeaConnectionConfig.ServerHost);
        }

        [Fact]
        public void UrlKeys_MatchAnyCase_ValuesAreUnescaped_LastRepeatWins()
        {
            Application.absoluteURL = "https://p.test/?HOST=a&Host=b%2Dc.test";
            Assert.Equal("b-c.test", SeaConnectionConfig.ServerHost);
        }

        [Theory]
        [InlineData("true", "443", "wss://h.test", "https://h.test")]        // secure default port dropped
        [InlineData("false", "80", "ws://h.test", "http://h.test")]          // plain default port dropped
        [InlineData("true", "80", "wss://h.test:80", "https://h.test:80")]   // the other scheme's default is kept
        [InlineData("false", "2567", "ws://h.test:2567", "http://h.test:2567")]
        public void Endpoints_UseSchemeFromSecureFlag_AndDropDefaultPorts(string secure, string port, string ws, string http)
        {
            Env("SEA_SERVER_HOST", "h.test");
            Env("SEA_SERVER_PORT", port);
            Env("SEA_USE_SECURE", secure);
            Assert.Equal(ws, SeaConnectionConfig.WebSocketEndpoint);
            Assert.Equal(http, SeaConnectionConfig.HttpBaseUrl);
        }

        [Theory]
        [InlineData("", true)]            // file flag ignored without a host: non-editor default (secure)
        [InlineData("file.host", false)]  // with a host the file's flag counts
        public void FileSecureFlag_CountsOnlyWithServerHost(string host, bool expected)
        {
            WriteFile("{\"useSecure\":false,\"serverHost\":\"" + host + "\"}");
            Assert.Equal(expected, SeaConnectionConfig.UseSecure);
        }

        [Fact]
        public void SecureFlag_OnlyTrueMeansSecure()
        {
            Env("SEA_USE_SECURE", "yes");
            Assert.False(SeaConnectionConfig.UseSecure);
            Env("SEA_USE_SECURE", " TRUE ");
            Assert.True(SeaConnectionConfig.UseSecure);
        }

        [Theory]
        [InlineData(null, "https://p.test:8080/game/index.html?x=1", "https://p.test:8080/r/")] // page origin
        [InlineData("https://cdn.test/x//", "https://p.test/", "https://cdn.test/x/")]           // one trailing slash
        [InlineData(null, "", "http://h.test:8080/r/")]                                           // server origin
        public void AssetBaseUrl_FromSetting_PageOrigin_OrServer(string assetBase, string page, string expected)
        {
            Env("SEA_SERVER_HOST", "h.test");
            Env("SEA_SERVER_PORT", "8080");
            Env("SEA_USE_SECURE", "false");
            Env("SEA_ASSET_BASE", assetBase);
            Application.absoluteURL = page;
            Assert.Equal(expected, SeaConnectionConfig.AssetBaseUrl);
        }

        [Fact]
        public void AssetBaseUrl_FromFile()
        {
            WriteFile("{\"assetBase\":\"https://files.test/a\"}");
            Assert.Equal("https://files.test/a/", SeaConnectionConfig.AssetBaseUrl);
        }

        [Theory]
        [InlineData("7", -1, 7)]
        [InlineData("7", 3, 3)]    // override beats the setting
        [InlineData("abc", -1, 1)] // unparsable gives map 1
        public void MapId_OverrideThenSettingThenOne(string env, int over, int expected)
        {
            Env("SEA_MAP_ID", env);
            SeaConnectionConfig.SetMapOverride(over);
            Assert.Equal(expected, SeaConnectionConfig.MapId);
        }

        [Fact]
        public void Credentials_OverrideBeatsSettings_EmptyOverrideRestoresThem()
        {
            Env("SEA_USERNAME", "envuser");
            Env("SEA_PASSWORD", "envpass");
            SeaConnectionConfig.SetCredentials("u", "p");
            Assert.Equal("u", SeaConnectionConfig.Username);
            SeaConnectionConfig.SetCredentials("", "");
            Assert.Equal("envuser", SeaConnectionConfig.Username);
            Assert.True(SeaConnectionConfig.ShouldSkipLoginScreen); // credentials + auto-connect default on
            Env("SEA_AUTOCONNECT", "false");
            Assert.False(SeaConnectionConfig.ShouldSkipLoginScreen);
            Env("SEA_AUTOVERIFY", "Yes");
            Assert.True(SeaConnectionConfig.ShouldSkipLoginScreen);
        }

        [Fact]
        public void WsHeaders_SendClientOrigin()
        {
            Env("SEA_CLIENT_ORIGIN", "https://o.test");
            var h = SeaConnectionConfig.WsHeaders();
            Assert.Equal("unity", h["X-Sea-Client"]);
            Assert.Equal("https://o.test", h["Origin"]);
        }
    }
}
