/*
 * Tests how SeaConnectionConfig resolves connection settings: each value comes from the
 * environment, then the page URL's query, then sea_client.json in the test directory, then a
 * built-in fallback, and blank values fall through to the next source. Every test starts and ends
 * with Clear, which unsets the environment keys, empties the page URL and resets the class's
 * cached statics, because the page URL and the file are read only once per run. Derived values
 * such as endpoints, the asset base, the map id and the decision to skip the login screen are
 * checked against this resolution order.
 */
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
        /// <summary>
        /// Every environment key these tests may set, so Clear can unset all of them.
        /// </summary>
        static readonly string[] EnvKeys = { "SEA_SERVER_HOST", "SEA_SERVER_PORT", "SEA_USE_SECURE", "SEA_MAP_ID",
            "SEA_ASSET_BASE", "SEA_USERNAME", "SEA_PASSWORD", "SEA_AUTOVERIFY", "SEA_AUTOCONNECT", "SEA_CLIENT_ORIGIN" };
        readonly string _dir = Directory.CreateTempSubdirectory("lordeza-t2-sa").FullName;

        public SeaConnectionConfigTests()
        {
            Clear();
            // Starts the engine with the test directory as streaming assets, which is where
            // sea_client.json is written.
            TestEngine.Start(_dir); // streamingAssets: the test's own sea_client.json
        }

        public void Dispose()
        {
            Clear();
            Directory.Delete(_dir, true);
        }

        static void Clear()
        {
            foreach (string k in EnvKeys) Env(k, null);
            Application.absoluteURL = "";
            // Resets the cached URL parameters, file config and credential overrides; _fileLoaded
            // false forces the file to be read again, and -1 in _ovMap means no map override.
            foreach (string f in new[] { "_urlCache", "_fileConfig", "_ovUser", "_ovPass" })
                TestEngine.SetStatic(typeof(SeaConnectionConfig), f, null);
            TestEngine.SetStatic(typeof(SeaConnectionConfig), "_fileLoaded", false);
            TestEngine.SetStatic(typeof(SeaConnectionConfig), "_ovMap", -1);
        }

        static void Env(string key, string value) => Environment.SetEnvironmentVariable(key, value);

        void WriteFile(string json) => File.WriteAllText(Path.Combine(_dir, "sea_client.json"), json);

        [Fact]
        public void Setting_ComesFromEnvironment_ThenPageUrl_ThenFile_ThenFallback_BlanksFallThrough()
        {
            // The environment host is trimmed, and both the blank environment port and the "%20"
            // query port fall through to the file's 7001; the file's asset base gains a trailing
            // slash, and the client origin comes from the fallback.
            WriteFile("{\"serverHost\":\"file.host\",\"serverPort\":\"7001\",\"assetBase\":\"https://files.test/a\"}");
            Application.absoluteURL = "https://page.test/play?host=url.host&port=%20";
            Env("SEA_SERVER_HOST", " env.host ");
            Env("SEA_SERVER_PORT", "   ");
            Assert.Equal("env.host", SeaConnectionConfig.ServerHost);
            Env("SEA_SERVER_HOST", null);
            Assert.Equal("url.host", SeaConnectionConfig.ServerHost);
            Assert.Equal("7001", SeaConnectionConfig.ServerPort);
            Assert.Equal("https://files.test/a/", SeaConnectionConfig.AssetBaseUrl);
            Assert.Equal("https://game-server.example", SeaConnectionConfig.ClientOrigin);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("{ not json")]
        public void NoOrBrokenFile_GivesNonEditorFallbacks(string json)
        {
            if (json != null) WriteFile(json);
            // With no file or an unparsable one, the fallback endpoint is secure.
            Assert.Equal("wss://game-server.example", SeaConnectionConfig.WebSocketEndpoint);
        }

        [Fact]
        public void PageUrlAndFile_AreReadOncePerRun()
        {
            WriteFile("{\"serverHost\":\"file.host\"}");
            Application.absoluteURL = "https://p.test/?port=1111";
            // The first reads cache the page URL and the file, so the later changes to both are
            // ignored.
            Assert.Equal("1111", SeaConnectionConfig.ServerPort);
            Assert.Equal("file.host", SeaConnectionConfig.ServerHost);
            Application.absoluteURL = "https://p.test/?port=2222";
            WriteFile("{\"serverHost\":\"other.host\"}");
            Assert.Equal("1111", SeaConnectionConfig.ServerPort);
            Assert.Equal("file.host", SeaConnectionConfig.ServerHost);
        }

        [Fact]
        public void UrlKeys_AnyCase_ValuesUnescaped_LastRepeatWins()
        {
            // Query keys match in any case and the last repeat wins; its value is unescaped,
            // turning "%2D" into "-".
            Application.absoluteURL = "https://p.test/?HOST=a&Host=b%2Dc.test";
            Assert.Equal("b-c.test", SeaConnectionConfig.ServerHost);
        }

        [Theory]
        [InlineData("true", "443", "wss://h.test", "https://h.test")]
        [InlineData("false", "80", "ws://h.test", "http://h.test")]
        [InlineData("true", "80", "wss://h.test:80", "https://h.test:80")] // the other scheme's default is kept
        [InlineData("false", "2567", "ws://h.test:2567", "http://h.test:2567")]
        public void Endpoints_SchemeFromSecureFlag_DefaultPortDropped(string secure, string port, string ws, string http)
        {
            Env("SEA_SERVER_HOST", "h.test");
            Env("SEA_SERVER_PORT", port);
            Env("SEA_USE_SECURE", secure);
            Assert.Equal(ws, SeaConnectionConfig.WebSocketEndpoint);
            Assert.Equal(http, SeaConnectionConfig.HttpBaseUrl);
        }

        [Theory]
        [InlineData("", true)]           // ignored without a host: non-editor default is secure
        [InlineData("file.host", false)]
        public void FileSecureFlag_CountsOnlyWithServerHost(string host, bool expected)
        {
            // The file's useSecure counts only when the same file also gives a server host; an
            // empty host leaves the secure fallback in place.
            WriteFile("{\"useSecure\":false,\"serverHost\":\"" + host + "\"}");
            Assert.Equal(expected, SeaConnectionConfig.UseSecure);
        }

        [Fact]
        public void SecureSetting_OnlyTrueMeansSecure()
        {
            // Only "true", after trimming and in any case, makes the connection secure, so "yes"
            // does not.
            Env("SEA_USE_SECURE", "yes");
            Assert.False(SeaConnectionConfig.UseSecure);
            Env("SEA_USE_SECURE", " TRUE ");
            Assert.True(SeaConnectionConfig.UseSecure);
        }

        /// <summary>
        /// The page case keeps the page origin with its port and adds "/r/"; a set asset base has
        /// its trailing slashes reduced to one; with no page, the server's http origin is used.
        /// </summary>
        [Theory]
        [InlineData(null, "https://p.test:8080/game/index.html?x=1", "https://p.test:8080/r/")]
        [InlineData("https://cdn.test/x//", "https://p.test/", "https://cdn.test/x/")]
        [InlineData(null, "", "http://h.test:8080/r/")] // no page: server origin
        public void AssetBaseUrl_FromSetting_PageOrigin_OrServer(string assetBase, string page, string expected)
        {
            Env("SEA_SERVER_HOST", "h.test");
            Env("SEA_SERVER_PORT", "8080");
            Env("SEA_USE_SECURE", "false");
            Env("SEA_ASSET_BASE", assetBase);
            Application.absoluteURL = page;
            Assert.Equal(expected, SeaConnectionConfig.AssetBaseUrl);
        }

        [Theory]
        [InlineData("7", -1, 7)]
        [InlineData("7", 3, 3)]
        [InlineData("abc", -1, 1)]
        public void MapId_OverrideThenSettingThenOne(string env, int over, int expected)
        {
            Env("SEA_MAP_ID", env);
            SeaConnectionConfig.SetMapOverride(over);
            Assert.Equal(expected, SeaConnectionConfig.MapId);
        }

        [Fact]
        public void LoginSkip_NeedsCredentialsAndAutoConnect_OrAutoVerify()
        {
            Env("SEA_USERNAME", "envuser");
            Env("SEA_PASSWORD", "envpass");
            // Non-empty credentials set through SetCredentials override the environment, and empty
            // ones restore it.
            SeaConnectionConfig.SetCredentials("u", "p");
            Assert.Equal("u", SeaConnectionConfig.Username);
            SeaConnectionConfig.SetCredentials("", ""); // empty override: settings again
            Assert.Equal("envuser", SeaConnectionConfig.Username);
            // Skipping login needs credentials with auto-connect not set to false, or AutoVerify
            // turned on; "Yes" in any case counts for AutoVerify.
            Assert.True(SeaConnectionConfig.ShouldSkipLoginScreen);
            Env("SEA_AUTOCONNECT", "false");
            Assert.False(SeaConnectionConfig.ShouldSkipLoginScreen);
            Env("SEA_AUTOVERIFY", "Yes");
            Assert.True(SeaConnectionConfig.ShouldSkipLoginScreen);
        }
    }
}
