// Stand-in for the game's server (a plain console program, not the real one): login/register over
// HTTP with accounts from data/accounts.json, the ship-geometry config, blank placeholder PNGs, a page
// for the launcher, and the "game" room on ws://127.0.0.1:PORT/game speaking the JSON protocol of the
// Colyseus stand-in (stubs/Colyseus). Ships move toward their move target on a 10/s tick and changes go
// out as patches; every other message is answered from data/replies.json. No game rules beyond that.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    internal sealed class Room
    {
        public string Id;
        public JObject State;
        public JObject Sent;
        public readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
    }

    internal sealed class Session
    {
        public string Id;
        public Room Room;
        public string Username;
        public JObject Ship;
        public bool Moving;
        public float TargetX, TargetY;
        // Outgoing frames in order: a string is a text message, an int a close code.
        public readonly Channel<object> Out = Channel.CreateUnbounded<object>();

        /// <summary>
        /// Each message goes out as one JSON text frame. A Colyseus server sends binary frames
        /// instead: a protocol code byte, then msgpack or schema-encoded bytes.
        /// </summary>
        public void Post(JObject msg) => Out.Writer.TryWrite(msg.ToString(Formatting.None));
    }

    internal static class Program
    {
        private const float DefaultSpeed = 150f;
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        private static readonly Dictionary<int, Room> Rooms = new Dictionary<int, Room>();
        private static string _accountsPath;
        private static JArray _accounts;
        private static JObject _maps, _replies, _geometry;
        private static byte[] _png;
        private static Timer _tick;

        private static void Main(string[] args)
        {
            int port = 2567;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
            }
            string dataDir = Path.Combine(AppContext.BaseDirectory, "data");
            // Registrations go to a writable copy next to the binary, never to the data file.
            _accountsPath = Path.Combine(AppContext.BaseDirectory, "accounts.json");
            if (!File.Exists(_accountsPath)) File.Copy(Path.Combine(dataDir, "accounts.json"), _accountsPath);
            _accounts = JArray.Parse(File.ReadAllText(_accountsPath));
            _maps = JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "maps.json")));
            _replies = JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "replies.json")));
            _geometry = JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "ship-geometry.json")));
            _png = BlankPng(64, 64);

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Log($"LISTENING http://127.0.0.1:{port}/ room=game ws://127.0.0.1:{port}/game accounts={_accountsPath}");
            // State patches go out every 100 ms here. A Colyseus room's default patch rate is 50
            // ms.
            _tick = new Timer(_ => Tick(), null, 100, 100);
            new Thread(ConsoleLoop) { IsBackground = true }.Start();
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                Task.Run(() => Handle(ctx));
            }
        }

        private static void Log(string line) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");

        // ---------------------------------------------------------------- HTTP

        private static async Task Handle(HttpListenerContext ctx)
        {
            string method = ctx.Request.HttpMethod;
            string path = ctx.Request.Url.AbsolutePath;
            try
            {
                // The client opens the socket straight on /game and names the room in its first
                // "join" frame. Colyseus first reserves a seat with a matchmaking HTTP request,
                // then has the client connect to the room's own id with the reserved session id.
                if (ctx.Request.IsWebSocketRequest && path == "/game")
                {
                    Log($"WS {path} open");
                    await RunSocket((await ctx.AcceptWebSocketAsync(null)).WebSocket);
                    return;
                }
                int status;
                if (method == "POST" && path == "/api/auth/login") status = Login(ctx);
                else if (method == "POST" && path == "/api/auth/register") status = Register(ctx);
                else if (method == "GET" && path == "/api/auth/public/ship-geometry") status = Json(ctx, 200, new JObject { ["config"] = _geometry.DeepClone() });
                else if (method == "GET" && path.StartsWith("/r/")) status = Reply(ctx, 200, "image/png", _png);
                else if (method == "GET" && (path == "/" || path == "/play" || path == "/store")) status = Reply(ctx, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Page(path)));
                else status = Json(ctx, 404, new JObject { ["error"] = "not found" });
                Log($"HTTP {method} {path} -> {status}");
            }
            catch (Exception e)
            {
                Log($"HTTP {method} {path} failed: {e.Message}");
            }
        }

        private static int Reply(HttpListenerContext ctx, int status, string type, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
            return status;
        }

        private static int Json(HttpListenerContext ctx, int status, JObject body) =>
            Reply(ctx, status, "application/json", Encoding.UTF8.GetBytes(body.ToString(Formatting.None)));

        private static JObject ReadBody(HttpListenerContext ctx)
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            return JObject.Parse(reader.ReadToEnd());
        }

        private static JObject FindAccount(Func<JObject, bool> match)
        {
            foreach (JObject a in _accounts)
            {
                if (match(a)) return a;
            }
            return null;
        }

        private static int Login(HttpListenerContext ctx)
        {
            JObject body = ReadBody(ctx);
            string user = (string)body["username"], pass = (string)body["password"];
            lock (Gate)
            {
                JObject acc = FindAccount(a => (string)a["username"] == user);
                if (acc == null || (string)acc["password"] != pass)
                    return Json(ctx, 401, new JObject { ["error"] = "invalid username or password" });
                if ((bool?)acc["pending"] == true)
                    return Json(ctx, 403, new JObject { ["error"] = "account awaiting approval" });
                string token = Guid.NewGuid().ToString("N");
                Tokens[token] = user;
                Log($"LOGIN user={user}");
                return Json(ctx, 200, new JObject
                {
                    ["token"] = token,
                    ["username"] = user,
                    ["playerDbId"] = acc["playerDbId"],
                    ["currentMap"] = acc["currentMap"],
                });
            }
        }

        private static int Register(HttpListenerContext ctx)
        {
            JObject body = ReadBody(ctx);
            string user = (string)body["username"], email = (string)body["email"];
            lock (Gate)
            {
                if (FindAccount(a => (string)a["username"] == user || (string)a["email"] == email) != null)
                    return Json(ctx, 409, new JObject { ["error"] = "username or email already registered" });
                _accounts.Add(new JObject
                {
                    ["username"] = user,
                    ["email"] = email,
                    ["password"] = body["password"],
                    ["pending"] = true,
                    ["playerDbId"] = _accounts.Count + 1,
                    ["currentMap"] = 1,
                });
                File.WriteAllText(_accountsPath, _accounts.ToString());
                Log($"REGISTER user={user} pending");
                return Json(ctx, 201, new JObject { ["status"] = "pending", ["message"] = "registration received, awaiting approval" });
            }
        }

        private static string Page(string path) =>
            "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>LordeZa</title></head><body>" +
            $"<h1>LordeZa</h1><p>Stand-in game server page: {WebUtility.HtmlEncode(path)}</p>" +
            "<p><a href=\"/play\">play</a> | <a href=\"/store\">store</a></p></body></html>";

        /// <summary>A fully transparent RGBA PNG of the given size.</summary>
        private static byte[] BlankPng(int w, int h)
        {
            var raw = new byte[(w * 4 + 1) * h];
            var idat = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            byte[] ihdr = new byte[13];
            BigEndian(ihdr, 0, (uint)w);
            BigEndian(ihdr, 4, (uint)h);
            ihdr[8] = 8; // bit depth
            ihdr[9] = 6; // RGBA
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", idat.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] head = new byte[8];
            BigEndian(head, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head);
            s.Write(data);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= i < 8 ? head[i] : data[i - 8];
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            byte[] tail = new byte[4];
            BigEndian(tail, 0, ~crc);
            s.Write(tail);
        }

        private static void BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        // ---------------------------------------------------------------- room "game"

        private static async Task RunSocket(WebSocket ws)
        {
            var s = new Session();
            Task writer = Task.Run(async () =>
            {
                await foreach (object item in s.Out.Reader.ReadAllAsync())
                {
                    if (item is int code)
                    {
                        if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                            await ws.CloseOutputAsync((WebSocketCloseStatus)code, "", CancellationToken.None);
                        return;
                    }
                    await ws.SendAsync(Encoding.UTF8.GetBytes((string)item), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            });
            try
            {
                var buffer = new byte[16384];
                var text = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    text.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    JObject msg = JObject.Parse(Encoding.UTF8.GetString(text.ToArray()));
                    text.SetLength(0);
                    lock (Gate)
                    {
                        switch ((string)msg["op"])
                        {
                            case "join":
                                Join(s, (string)msg["room"], msg["options"] as JObject ?? new JObject());
                                break;
                            case "message":
                                if (s.Room != null) OnMessage(s, (string)msg["type"], msg["data"]);
                                break;
                            case "leave":
                                Log($"ROOM {s.Room?.Id} leave session={s.Id} (consented)");
                                s.Out.Writer.TryWrite(4000);
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log($"WS session={s.Id} error: {e.Message}");
            }
            lock (Gate)
            {
                if (s.Room != null)
                {
                    s.Room.Sessions.Remove(s.Id);
                    ((JObject)s.Room.State["ships"]).Remove(s.Id);
                    Log($"ROOM {s.Room.Id} closed session={s.Id} ships={((JObject)s.Room.State["ships"]).Count}");
                }
            }
            // Answers a close the client started; ignored once the server closed first.
            s.Out.Writer.TryWrite(1000);
            s.Out.Writer.TryComplete();
            try { await writer; } catch { }
            ws.Dispose();
        }

        private static void Fail(Session s, int code, string message)
        {
            Log($"JOIN refused: {message}");
            s.Post(new JObject { ["op"] = "error", ["code"] = code, ["message"] = message });
            // In Colyseus, an unknown room name is refused by the matchmaking HTTP request before
            // any socket opens. Here the socket is already open, so the refusal is an error frame
            // followed by a close that carries the same code.
            s.Out.Writer.TryWrite(code);
        }

        private static void Join(Session s, string roomName, JObject options)
        {
            if (roomName != "game")
            {
                Fail(s, 4212, $"no room named '{roomName}'");
                return;
            }
            string token = (string)options["token"] ?? "";
            if (!Tokens.TryGetValue(token, out string user))
            {
                Fail(s, 4401, "invalid or missing token");
                return;
            }
            JObject acc = FindAccount(a => (string)a["username"] == user);
            int mapId = (int?)options["mapId"] ?? (int)acc["currentMap"];
            if (!(_maps[mapId.ToString()] is JObject map))
            {
                Fail(s, 4404, $"no map {mapId}");
                return;
            }
            if (!Rooms.TryGetValue(mapId, out Room room))
            {
                room = new Room { Id = "game-" + mapId };
                room.State = new JObject
                {
                    ["mapId"] = mapId,
                    ["mapName"] = map["mapName"],
                    ["mapWidth"] = map["mapWidth"],
                    ["mapHeight"] = map["mapHeight"],
                    ["tick"] = 0,
                    ["ships"] = new JObject(),
                    ["npcs"] = map["npcs"]?.DeepClone() ?? new JObject(),
                    ["monsters"] = map["monsters"]?.DeepClone() ?? new JObject(),
                    ["glitters"] = map["glitters"]?.DeepClone() ?? new JObject(),
                    ["projectiles"] = new JObject(),
                    ["towers"] = map["towers"]?.DeepClone() ?? new JObject(),
                    ["parties"] = new JObject(),
                };
                room.Sent = (JObject)room.State.DeepClone();
                Rooms[mapId] = room;
                Log($"ROOM {room.Id} created map='{map["mapName"]}'");
            }
            s.Id = Guid.NewGuid().ToString("N").Substring(0, 9);
            s.Room = room;
            s.Username = user;
            JObject ship = (JObject)(acc["ship"]?.DeepClone() ?? new JObject());
            ship["sessionId"] = s.Id;
            ship["name"] ??= user;
            ship["playerDbId"] = acc["playerDbId"];
            if (options["spawnX"] != null && options["spawnY"] != null)
            {
                ship["x"] = options["spawnX"];
                ship["y"] = options["spawnY"];
            }
            ship["targetX"] = ship["x"];
            ship["targetY"] = ship["y"];
            s.Ship = ship;
            ((JObject)room.State["ships"])[s.Id] = ship;
            room.Sessions[s.Id] = s;
            s.Post(new JObject { ["op"] = "joined", ["roomId"] = room.Id, ["sessionId"] = s.Id });
            s.Post(new JObject { ["op"] = "state", ["state"] = room.State.DeepClone() });
            Log($"ROOM {room.Id} join user={user} session={s.Id} pos=({ship["x"]},{ship["y"]}) ships={room.Sessions.Count}");
            // What the room pushes on its own after a join (ammo, action items) is listed under "join".
            OnMessage(s, "join", options);
        }

        private static void OnMessage(Session s, string type, JToken data)
        {
            if (type == "move")
            {
                s.TargetX = (float)data["targetX"];
                s.TargetY = (float)data["targetY"];
                s.Moving = true;
                s.Ship["targetX"] = s.TargetX;
                s.Ship["targetY"] = s.TargetY;
                Log($"ROOM {s.Room.Id} move session={s.Id} -> ({s.TargetX:0},{s.TargetY:0})");
                return;
            }
            // A picked-up glitter leaves the map; the client retries a pickup until the patch says it is gone,
            // and those repeats get no second loot.
            if (type == "pickup" && !((JObject)s.Room.State["glitters"]).Remove((string)data?["glitterId"] ?? "")) return;
            // A request with an "action" may have replies of its own under "type:action".
            if (!((_replies[type + ":" + (data as JObject)?["action"]] ?? _replies[type]) is JArray replies))
            {
                Log($"ROOM {s.Room.Id} message session={s.Id} type={type} (no reply listed)");
                return;
            }
            foreach (JObject reply in replies)
            {
                // An entry {"ship": {...}} sets those fields of the sender's ship (sent with the next patch).
                if (reply["ship"] is JObject set)
                {
                    foreach (JProperty p in set.Properties()) s.Ship[p.Name] = Fill(p.Value, data, s);
                    continue;
                }
                JToken filled = Fill(reply["data"], data, s);
                // A request with a limit gets the page of the listed entries from its offset: partial past the
                // first page, with hasMore while more follow.
                if ((data as JObject)?["limit"] != null && filled["entries"] is JArray rows)
                {
                    int offset = (int)data["offset"], limit = (int)data["limit"];
                    filled["entries"] = new JArray(rows.Skip(offset).Take(limit));
                    filled["offset"] = offset;
                    filled["partial"] = offset > 0;
                    filled["hasMore"] = offset + limit < rows.Count;
                }
                s.Post(new JObject { ["op"] = "message", ["type"] = reply["type"], ["data"] = filled });
            }
            Log($"ROOM {s.Room.Id} message session={s.Id} type={type} -> {replies.Count} replies");
        }

        /// <summary>
        /// A copy of a listed reply where a string "$field" takes the request's field of that name,
        /// or the sender's "sessionId" / "name".
        /// </summary>
        private static JToken Fill(JToken template, JToken request, Session s)
        {
            if (template == null) return null;
            JToken copy = template.DeepClone();
            var strings = new List<JValue>();
            if (copy is JValue root) strings.Add(root);
            else foreach (JToken t in ((JContainer)copy).Descendants()) if (t is JValue v) strings.Add(v);
            foreach (JValue v in strings)
            {
                if (v.Type != JTokenType.String || !((string)v).StartsWith("$")) continue;
                string field = ((string)v).Substring(1);
                JToken value = (request as JObject)?[field]
                               ?? (field == "sessionId" ? (JToken)s.Id : field == "name" ? s.Ship["name"] : null);
                if (value == null) continue;
                if (v == copy) return value.DeepClone();
                v.Replace(value.DeepClone());
            }
            return copy;
        }

        private static void Tick()
        {
            lock (Gate)
            {
                foreach (Room room in Rooms.Values)
                {
                    room.State["tick"] = (long)room.State["tick"] + 1;
                    foreach (Session s in room.Sessions.Values)
                    {
                        if (s.Moving) Move(s, 0.1f);
                    }
                    // The patch is found by comparing the whole state JSON with the copy last
                    // sent. A removed entry is marked null. Colyseus instead tracks changed fields
                    // on its schema objects and encodes only those, in binary.
                    JObject patch = Diff(room.Sent, room.State);
                    if (patch == null) continue;
                    room.Sent = (JObject)room.State.DeepClone();
                    var msg = new JObject { ["op"] = "patch", ["state"] = patch };
                    foreach (Session s in room.Sessions.Values) s.Post(msg);
                }
            }
        }

        private static void Move(Session s, float dt)
        {
            float x = (float)s.Ship["x"], y = (float)s.Ship["y"];
            float dx = s.TargetX - x, dy = s.TargetY - y;
            float dist = MathF.Sqrt(dx * dx + dy * dy);
            float speed = (float?)s.Ship["speed"] ?? 0f;
            float step = (speed > 0f ? speed : DefaultSpeed) * dt;
            if (dist <= step)
            {
                x = s.TargetX;
                y = s.TargetY;
                s.Moving = false;
            }
            else
            {
                x += dx / dist * step;
                y += dy / dist * step;
                s.Ship["rotation"] = MathF.Atan2(dy, dx);
            }
            s.Ship["x"] = x;
            s.Ship["y"] = y;
            s.Ship["isMoving"] = s.Moving;
        }

        /// <summary>The merge patch from a to b: changed fields, new entries, and null for removed entries.</summary>
        private static JObject Diff(JObject a, JObject b)
        {
            var d = new JObject();
            foreach (JProperty p in b.Properties())
            {
                JToken old = a[p.Name];
                if (old is JObject oldObj && p.Value is JObject newObj)
                {
                    JObject sub = Diff(oldObj, newObj);
                    if (sub != null) d[p.Name] = sub;
                }
                else if (old == null || !JToken.DeepEquals(old, p.Value))
                {
                    d[p.Name] = p.Value.DeepClone();
                }
            }
            foreach (JProperty p in a.Properties())
            {
                if (!b.ContainsKey(p.Name)) d[p.Name] = JValue.CreateNull();
            }
            return d.HasValues ? d : null;
        }

        private static void Merge(JObject target, JObject patch)
        {
            foreach (JProperty p in patch.Properties())
            {
                if (p.Value.Type == JTokenType.Null) target.Remove(p.Name);
                else if (target[p.Name] is JObject t && p.Value is JObject sub) Merge(t, sub);
                else target[p.Name] = p.Value.DeepClone();
            }
        }

        // ---------------------------------------------------------------- console

        /// <summary>
        /// "send &lt;type&gt; &lt;json&gt;" pushes a message to every client in the rooms;
        /// "state &lt;json&gt;" merges into every room's state (null removes an entry), sent on the next tick;
        /// "close &lt;code&gt;" closes every client's socket with that code.
        /// </summary>
        private static void ConsoleLoop()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] parts = line.Trim().Split(' ', 3);
                if (parts.Length == 2 && parts[0] == "close" && int.TryParse(parts[1], out int code))
                {
                    // e.g. 4012 idle kick
                    lock (Gate) foreach (Room room in Rooms.Values) foreach (Session s in room.Sessions.Values) s.Out.Writer.TryWrite(code);
                    Log($"CONSOLE close {code}");
                    continue;
                }
                if (parts.Length > 1 && parts[0] == "state")
                {
                    JObject merge;
                    try { merge = JObject.Parse(line.Trim().Substring(6)); }
                    catch (JsonException e)
                    {
                        Console.WriteLine("bad json: " + e.Message);
                        continue;
                    }
                    lock (Gate) foreach (Room room in Rooms.Values) Merge(room.State, merge);
                    Log("CONSOLE state merged");
                    continue;
                }
                if (parts.Length < 2 || parts[0] != "send")
                {
                    if (line.Trim().Length > 0) Console.WriteLine("usage: send <type> <json> | state <json> | close <code>");
                    continue;
                }
                JToken data;
                try { data = parts.Length == 3 ? JToken.Parse(parts[2]) : new JObject(); }
                catch (JsonException e)
                {
                    Console.WriteLine("bad json: " + e.Message);
                    continue;
                }
                lock (Gate)
                {
                    int n = 0;
                    foreach (Room room in Rooms.Values)
                    {
                        foreach (Session s in room.Sessions.Values)
                        {
                            s.Post(new JObject { ["op"] = "message", ["type"] = parts[1], ["data"] = data.DeepClone() });
                            n++;
                        }
                    }
                    Log($"CONSOLE send {parts[1]} -> {n} clients");
                }
            }
        }
    }
}
