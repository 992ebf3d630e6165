/*
 * Moves the own ship and the camera through sea clicks, keys, the mouse, the zoom slider, the
 * minimap and the coordinate fields. Each step is checked against the server's move log, the
 * ship's world position or the camera. A Unity position divided by SeaCoordinates.SCALE is on the
 * same scale as WorldPos.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace LordeZa.Tests.Game
{
    // Job 5: moving the ship by a click on the sea, the V key and coordinates; the camera keys and drag, zoom and the minimap.
    public class MoveTests : GameTest
    {
        public MoveTests(GameServerFixture server) : base(server) { }

        static Vector3 Cam => Camera.main.transform.position;

        /// <summary>
        /// Within 30 world units of the target, inside 8 seconds.
        /// </summary>
        bool Reaches(string view, float x, float y) =>
            RunUntil(() => Vector2.Distance(WorldPos(view), new Vector2(x, y)) < 30f, 8f);

        [Fact]
        public void ClickOnSea_SendsMove_ShipTravels_VKeyRoutesToViewCentre()
        {
            LogIn();
            string own = OwnView();
            ClickWorld(6250, 4650);
            Assert.True(WaitLog("CLICK_MOVE_SENT"));
            // Dropping the view name's first five characters leaves the session id under which the
            // server logs the move.
            Assert.True(RunUntil(() => Server.Logged("move session=" + own.Substring(5) + " -> (6250,4650)"), 3f));
            Assert.True(Reaches(own, 6250, 4650), WorldPos(own).ToString());
            Assert.True(WaitLog("POSITION_CHANGED_AFTER_CLICK"));

            Key(KeyCode.W);
            Key(KeyCode.W);
            Vector3 centre = Cam;
            Key(KeyCode.V);
            // V sends through the same click-move path, so the count is exactly 2 and the W
            // presses sent nothing.
            Assert.Equal(2, Log.Count(l => l.Contains("CLICK_MOVE_SENT")));
            // W panned the camera up and the ship now heads to a smaller y, so world y grows
            // downward on screen.
            Assert.True(RunUntil(() => WorldPos(own).y < 4600f, 8f), WorldPos(own).ToString());
            Assert.True(Mathf.Abs(WorldPos(own).x - centre.x / LordeZa.Net.SeaCoordinates.SCALE) < 60f);

            // Slow, 1 px a server tick (under the 2 px step that turns the sprite), the ship still turns to
            // face its course: west, frame 2, the sheet's lower-left cell.
            Server.State("{\"ships\":{\"" + own.Substring(5) + "\":{\"speed\":10}}}");
            Assert.True(RunUntil(() => Server.Logged("CONSOLE state merged"), 3f));
            // A target 200 units due west sets the course the sprite must turn to face.
            ClickWorld(WorldPos(own).x - 200f, WorldPos(own).y);
            SpriteRenderer sr = Find(own).GetComponent<SpriteRenderer>();
            Assert.True(RunUntil(() => sr.sprite.rect.x == 0f && sr.sprite.rect.y == 0f, 3f), "sprite cell " + sr.sprite.rect);
        }

        [Fact]
        public void CameraKeysZoomCentre_MinimapWorldMapAndCoordinateNavigation()
        {
            LogIn();
            string own = OwnView();
            Frames(30);
            float y0 = Cam.y, size0 = Camera.main.orthographicSize;
            Key(KeyCode.W);
            Assert.True(Cam.y > y0, "W pans the camera up");
            Key(KeyCode.D);
            Assert.True(Cam.x > Find(own).transform.position.x + 1f, "D pans the camera right");
            // A right drag keeps the sea point it grabbed under the pointer.
            Vector3 grabbed = Camera.main.ScreenToWorldPoint(new Vector3(400f, 300f, 0f));
            // Button 1 is the right button; the two frames after the press let the drag start at
            // 400,300 before the pointer moves.
            StandInEngine.HoldMouse(1, 400f, 300f);
            Frames(2);
            StandInEngine.HoldMouse(1, 300f, 200f);
            Frames(30);
            StandInEngine.ReleaseMouse(1);
            Vector3 under = Camera.main.ScreenToWorldPoint(new Vector3(300f, 200f, 0f));
            Assert.True(Vector2.Distance(under, grabbed) < 0.05f, under + " under the pointer, grabbed " + grabbed);
            Click("CenterBtn");
            Assert.True(RunUntil(() => Mathf.Abs(Cam.x - Find(own).transform.position.x) < 0.5f, 3f), "centre button refocuses");

            StandInEngine.ScrollMouse(-3f);
            Assert.True(RunUntil(() => Camera.main.orthographicSize > size0 * 1.2f, 3f), "the wheel zooms out");
            // A slider value of 0 zooms out further than the wheel did.
            Find("ZoomSlider").GetComponent<Slider>().value = 0f;
            Assert.True(RunUntil(() => Camera.main.orthographicSize > size0 * 1.5f, 3f), "zoom slider zooms out");

            Vector3 mini = Object.FindObjectsOfType<LordeZa.Net.MinimapPointer>().Single().transform.position;
            ClickScreen(mini.x, mini.y);
            // The click lands on the minimap pointer's screen position, and the logged normalized
            // place must be the middle, 0.50 by 0.50.
            Assert.True(Logged("MINIMAP_CAMERA_PAN nx=0.50 ny=0.50"), LogLine("MINIMAP_CAMERA_PAN") + " at " + mini);

            Click("mini_btn_world");
            Assert.True(Logged("MINIMAP_WORLD_PANEL_TOGGLED"));
            Assert.NotNull(Find("WorldPanel"));
            Click("mini_btn_world");

            Click("mini_btn_nav");
            // Two fields are named navin. The second gets AZ directly; typing 31 through Type then
            // logs NAV_COORD_MOVE 31/AZ, and the ship moves east past 6300.
            InputField[] nav = Object.FindObjectsOfType<InputField>().Where(f => f.name == "navin").ToArray();
            nav[1].text = "AZ";
            Type("navin", "31");
            Assert.True(Logged("NAV_COORD_MOVE 31/AZ"), string.Join("\n", Log.TakeLast(5)));
            Assert.True(RunUntil(() => WorldPos(own).x > 6300f, 8f), WorldPos(own).ToString());
        }
    }
}
