using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LordeZa.Net;
using LordeZa.Tests.Net;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace LordeZa.Tests.Game
{
    // The stand-in server (stubs/GameServer, built with the tests) as a child process on a free loopback port,
    // one per test class; its console takes `send <type> <json>` and `state <json>` lines, its output is kept.
    public sealed class GameServerFixture : IDisposable
    {
        public readonly int Port;
        readonly Process _proc;
        readonly List<string> _lines = new List<string>();

        public GameServerFixture()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            string rel = Path.GetRelativePath(Path.Combine(TestEngine.Root, "tests", "LordeZa.Tests"), AppContext.BaseDirectory);
            string dll = Path.Combine(TestEngine.Root, "stubs", "GameServer", rel, "GameServer.dll");
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(dll);
            psi.ArgumentList.Add("--port");
            psi.ArgumentList.Add(Port.ToString());
            _proc = Process.Start(psi);
            var ready = new ManualResetEventSlim();
            _proc.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (_lines) _lines.Add(e.Data);
                if (e.Data.Contains("LISTENING")) ready.Set();
            };
            _proc.BeginOutputReadLine();
            if (!ready.Wait(20000)) throw new TimeoutException("stand-in server did not start: " + dll);
        }

        // Whether the server has printed a line containing text (e.g. "type=fire", "move session=").
        public bool Logged(string text) { lock (_lines) return _lines.Any(l => l.Contains(text)); }

        public void Send(string type, string json) => _proc.StandardInput.WriteLine($"send {type} {json}");
        // Merges json into every room's state (null removes an entry); clients get it as a patch on the next tick.
        public void State(string json) => _proc.StandardInput.WriteLine("state " + json);
        // Closes every client's socket with the code (4012 = idle kick).
        public void Close(int code) => _proc.StandardInput.WriteLine("close " + code);

        public void Dispose()
        {
            _proc.Kill();
            _proc.WaitForExit(5000);
            _proc.Dispose();
        }
    }

    // Every line written to the console (Debug.Log goes there), kept for the tests to wait on.
    sealed class LogTap : TextWriter
    {
        readonly StringBuilder _line = new StringBuilder();
        public readonly List<string> Lines = new List<string>();
        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char c)
        {
            lock (Lines)
            {
                if (c == '\n') { Lines.Add(_line.ToString()); _line.Clear(); }
                else if (c != '\r') _line.Append(c);
            }
        }
    }

    // A booted game against the class's server: env set as the README's start command, a fresh engine and client
    // statics per test, frames run until a condition, and a person's input (type, click, key, screen click).
    [Collection("StandInEngine")]
    public abstract class GameTest : IClassFixture<GameServerFixture>, IDisposable
    {
        protected const float Frame = 1f / 60f;
        static readonly LogTap Tap = new LogTap();
        static readonly TextWriter Original = Console.Out;
        protected readonly GameServerFixture Server;
        int _from;

        protected GameTest(GameServerFixture server)
        {
            Server = server;
            Environment.SetEnvironmentVariable("SEA_SERVER_HOST", "127.0.0.1");
            Environment.SetEnvironmentVariable("SEA_SERVER_PORT", server.Port.ToString());
            Environment.SetEnvironmentVariable("SEA_USE_SECURE", "false");
            Environment.SetEnvironmentVariable("SEA_AUTOCONNECT", "false");
            Type t = typeof(SeaConnectionConfig);
            TestEngine.SetStatic(t, "_ovMap", -1);
            TestEngine.SetStatic(t, "_ovUser", null);
            TestEngine.SetStatic(t, "_ovPass", null);
            TestEngine.Start();
            Console.SetOut(Tap);
            lock (Tap.Lines) _from = Tap.Lines.Count;
        }

        // The room is left (as quitting the game closes its socket) so the next test's room holds no stale ship.
        public virtual void Dispose()
        {
            var client = UnityEngine.Object.FindObjectOfType<SeaColyseusClient>();
            var room = client == null ? null : (Colyseus.Room<GameRoomState>)typeof(SeaColyseusClient)
                .GetField("_room", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(client);
            room?.Leave().Wait(2000);
            StandInEngine.Reset();
            Console.SetOut(Original);
            foreach (string k in new[] { "SEA_SERVER_HOST", "SEA_SERVER_PORT", "SEA_USE_SECURE", "SEA_AUTOCONNECT" })
                Environment.SetEnvironmentVariable(k, null);
        }

        // Lines logged since the test began.
        protected string[] Log { get { lock (Tap.Lines) return Tap.Lines.Skip(_from).ToArray(); } }
        protected bool Logged(string marker) => Log.Any(l => l.Contains(marker));
        protected string LogLine(string marker) => Log.LastOrDefault(l => l.Contains(marker));

        protected void Boot()
        {
            StandInEngine.RunInitializeMethods(typeof(SeaColyseusClient).Assembly);
            Assert.True(WaitLog("LOGIN_SCREEN_SHOWN"), "login screen not shown");
        }

        // Runs frames until cond holds (true) or the wall-clock cap passes (false); game time keeps to the wall
        // clock as in the player, so the game's own timeouts mean what they do there.
        protected bool RunUntil(Func<bool> cond, float seconds = 10f)
        {
            var clock = Stopwatch.StartNew();
            for (int n = 0; !cond(); n++)
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                StandInEngine.Frame(Frame);
                double ahead = n * Frame - clock.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
            return true;
        }

        protected bool WaitLog(string marker, float seconds = 10f) => RunUntil(() => Logged(marker), seconds);
        protected void Frames(int n) { for (int i = 0; i < n; i++) StandInEngine.Frame(Frame); }

        protected void LogIn(string user = "kaptan", string pass = "deniz123")
        {
            Boot();
            Type("LoginUsername", user);
            Type("LoginPassword", pass);
            Click("LoginButton");
            Assert.True(WaitLog("PLAYER_SHIP_RENDERED"), "own ship not rendered");
        }

        // The own ship's view, named after the session id the join logged.
        protected string OwnView() => "ship_" + LogLine("JOINED ").Split("sessionId=")[1].Split(' ')[0];

        protected static GameObject Find(string name) =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        protected static void Type(string name, string text)
        {
            InputField f = Find(name).GetComponentInChildren<InputField>();
            f.text = text;
            f.onEndEdit.Invoke(text);
            f.onSubmit.Invoke(text);
        }

        protected static void Click(string name)
        {
            GameObject go = Find(name);
            var e = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, pointerPress = go };
            Assert.NotNull(ExecuteEvents.ExecuteHierarchy(go, e, ExecuteEvents.pointerClickHandler));
        }

        protected static void Key(KeyCode k) { StandInEngine.TapKey(k); StandInEngine.Frame(Frame); StandInEngine.Frame(Frame); }
        protected static void ClickScreen(float x, float y) { StandInEngine.ClickMouse(x, y); StandInEngine.Frame(Frame); StandInEngine.Frame(Frame); }

        // A click on the sea at a world (server) position, through the game's camera.
        protected static void ClickWorld(float x, float y)
        {
            Vector3 s = Camera.main.WorldToScreenPoint(SeaCoordinates.WorldToScene(x, y));
            ClickScreen(s.x, s.y);
        }

        // Where the view named name stands, in world (server) units.
        protected static Vector2 WorldPos(string name)
        {
            Vector3 p = Find(name).transform.position;
            return new Vector2(p.x / SeaCoordinates.SCALE, -p.y / SeaCoordinates.SCALE);
        }

        // Active texts on screen (the player's `screen`, flattened).
        protected static string ScreenText() => string.Join("\n", UnityEngine.Object.FindObjectsOfType<Text>()
            .Where(t => t.enabled && t.gameObject.activeInHierarchy && !string.IsNullOrWhiteSpace(t.text)).Select(t => t.text));
    }
}
