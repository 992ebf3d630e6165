/*
 * Tests drive the sea client through its public members: the login screen through UI objects found
 * by name, movement prediction against a navigation grid edited in place, the move throttle
 * through timed calls, JSON parsing with good and malformed text, and island building keyed by map
 * id. Tests that use the scene call StandInEngine.Reset first, and the movement test rebuilds the
 * grid at its end because that grid is shared state.
 */
using System.Collections.Generic;
using LordeZa.Net;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LordeZa.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so these tests can share the scene
    /// behind StandInEngine.
    /// </summary>
    [Collection("StandInEngine")]
    public class SeaNetClassesTests
    {
        /// <summary>
        /// These helpers rely on the screen having created objects under exactly these names.
        /// </summary>
        static void Type(string field, string text) => GameObject.Find(field).GetComponent<InputField>().text = text;
        static void Click(string button) => GameObject.Find(button).GetComponent<Button>().onClick.Invoke();
        static string Message() => GameObject.Find("LoginMessage").GetComponent<Text>().text;

        [Fact]
        public void LoginScreen_RefusesEmptyFields_ThenSubmitsTrimmedUser()
        {
            StandInEngine.Reset();
            var login = SeaLoginScreen.Create(null, null);
            (string u, string p)? sent = null;
            bool registered = false;
            login.OnSubmit = (u, p) => sent = (u, p);
            login.OnRegister = (u, e, p) => registered = true;
            // With both fields empty, OnSubmit must not fire and the message label must change.
            Click("LoginButton");
            Assert.Null(sent);
            Assert.Equal("Kullanıcı adı ve şifre gerekli.", Message());
            Type("LoginUsername", " kaptan ");
            Type("LoginPassword", "deniz123");
            // Register is refused even with a username and password filled in, so OnRegister needs
            // more than these two fields.
            Click("RegisterButton");
            Assert.False(registered);
            Click("LoginButton");
            // The username arrives with its surrounding spaces trimmed, and the password arrives
            // exactly as typed.
            Assert.Equal(("kaptan", "deniz123"), sent);
        }

        [Fact]
        public void Movement_NoRouteSendsNothing_AndPredictionLeadsServerAlongRoute()
        {
            SeaPathfinding.BuildNavGrid();
            // The snapshot is a flat array indexed v * NAV_GRID_COLS + u. Writing 1 along the
            // border of the block from 98 to 102 walls off tile (100,100).
            byte[] nav = SeaPathfinding.BuildNavGridSnapshot();
            // Ring of land around tile (100,100).
            for (int u = 98; u <= 102; u++)
            for (int v = 98; v <= 102; v++)
                if (u == 98 || u == 102 || v == 98 || v == 102) nav[v * SeaIsoGrid.NAV_GRID_COLS + u] = 1;
            SeaPathfinding.ApplyNavGridSnapshot(nav);
            // The grid is read back so the checks run against the applied grid.
            nav = SeaPathfinding.GetNavGridSnapshot();
            Assert.False(SeaPathfinding.IsWalkableTile(98, 100, nav));
            Assert.False(SeaPathfinding.IsWalkableTile(-1, 5, nav));

            var mc = new SeaMovementClient();
            Vector2 from = SeaIsoGrid.TileCenter(60, 60), inside = SeaIsoGrid.TileCenter(100, 100), open = SeaIsoGrid.TileCenter(60, 90);
            // No route reaches the walled tile, so prediction does not start and the update that
            // follows reports nothing.
            Assert.False(mc.StartLocalPrediction(inside.x, inside.y, from.x, from.y, nav));
            Assert.False(mc.UpdatePrediction(from.x, from.y, 0.1f, out _, out _));
            Assert.True(mc.StartLocalPrediction(open.x, open.y, from.x, from.y, nav));
            Assert.True(mc.UpdatePrediction(from.x, from.y, 0.1f, out float px, out float py));
            float lead = Vector2.Distance(new Vector2(px, py), from);
            // After 0.1 seconds the predicted point has moved off the start, but by no more than
            // 48 units.
            Assert.True(lead > 0f && lead <= 48f);
            // Once the server position given is the target itself, prediction reports nothing
            // further.
            Assert.False(mc.UpdatePrediction(open.x, open.y, 0.1f, out _, out _));
            SeaPathfinding.BuildNavGrid();
        }

        [Fact]
        public void ShouldSendMove_ThrottlesRepeatsOfTheSameTile()
        {
            var mc = new SeaMovementClient();
            // At 1.05 any tile is refused, 0.05 seconds after a send. At 1.3 the same tile is
            // still refused while a new tile passes. By 2.0 the same tile passes again.
            Assert.True(mc.ShouldSendMove(10, 10, 1f));
            Assert.False(mc.ShouldSendMove(11, 10, 1.05f));
            Assert.False(mc.ShouldSendMove(10, 10, 1.3f));
            Assert.True(mc.ShouldSendMove(11, 10, 1.3f));
            Assert.True(mc.ShouldSendMove(11, 10, 2f));
        }

        [Fact]
        public void MiniJson_GivesPlainTrees_AndNullForBadText()
        {
            // Nested objects come back as Dictionary<string, object> and arrays as lists of mixed
            // values. Malformed text and a top-level array both give null.
            var d = SeaMiniJson.ParseObject("{\"config\":{\"ship_1\":{\"0\":{\"px\":0.5}}},\"islands\":[1,\"a\"]}");
            Assert.IsType<Dictionary<string, object>>(SeaMsgParse.AsDict(d["config"])["ship_1"]);
            Assert.Equal(2, SeaMsgParse.AsList(d["islands"]).Count);
            Assert.Null(SeaMiniJson.ParseObject("{oops"));
            Assert.Null(SeaMiniJson.ParseObject("[1]"));
        }

        [Fact]
        public void WorldIslands_KeepLayoutOfNextMap_UntilThatMapIsSynced()
        {
            StandInEngine.Reset();
            var islands = new GameObject("WorldIslands").AddComponent<SeaWorldIslands>();
            islands.Init(null, 1);
            // The layout belongs to map 2 while map 1 is current, so no island is built yet.
            islands.ApplyLayout(new Dictionary<string, object>
            {
                { "mapId", 2 },
                { "layout", new List<object> { new Dictionary<string, object> { { "islandId", 5 }, { "tileU", 40 }, { "tileV", 50 } } } },
            });
            Assert.Null(GameObject.Find("Island_5"));
            islands.Init(null, 2);
            islands.OnMapIdSynced(2);
            Assert.NotNull(GameObject.Find("Island_5"));
            islands.Clear();
            // Islands removed by Clear stay findable until a frame has run.
            StandInEngine.Frame(0.016f);
            Assert.Null(GameObject.Find("Island_5"));
        }
    }
}
