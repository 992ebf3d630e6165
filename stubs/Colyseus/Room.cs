// Stands in for the Colyseus client SDK's Room<T>: the state, the session, messages both ways and
// the leave/error/state events, over the stand-in server's JSON WebSocket protocol. Received text
// is queued by the socket thread and handled on the main thread (ColyseusDispatcher).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Colyseus.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Colyseus
{
    public class Room<T> : IRoomPump where T : Colyseus.Schema.Schema, new()
    {
        public T State { get; } = new T();
        public string RoomId { get; private set; }
        public string SessionId { get; private set; }
        /// <summary>
        /// The serializer id is fixed to "json" in this stub, while the Colyseus SDK reports the
        /// serializer that the server names when the room is joined.
        /// </summary>
        public string SerializerId => "json";

        public event Action<int> OnLeave;
        public event Action<int, string> OnError;
        public event Action<T, bool> OnStateChange;

        internal readonly StateCallbackStrategy<T> Callbacks;
        internal Task<Room<T>> Joined => _joined.Task;

        private readonly TaskCompletionSource<Room<T>> _joined =
            new TaskCompletionSource<Room<T>>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly ClientWebSocket _ws = new ClientWebSocket();
        private readonly ConcurrentQueue<JObject> _inbox = new ConcurrentQueue<JObject>();
        private readonly Dictionary<string, Action<JToken>> _handlers = new Dictionary<string, Action<JToken>>();
        private readonly object _sendLock = new object();
        private Task _sendChain = Task.CompletedTask;
        private bool _firstState = true;

        internal Room()
        {
            Callbacks = new StateCallbackStrategy<T>(State);
        }

        /// <summary>Registers the handler of a message type; its data is converted to M.</summary>
        public void OnMessage<M>(string type, Action<M> handler)
        {
            _handlers[type] = data => handler(ConvertData<M>(data));
        }

        public Task Send(string type, object payload = null)
        {
            return SendRaw(new JObject { ["op"] = "message", ["type"] = type, ["data"] = payload == null ? null : JToken.FromObject(payload) });
        }

        /// <summary>A consented leave asks the server to close the room (code 4000); otherwise the socket is closed.</summary>
        public Task Leave(bool consented = true)
        {
            if (_ws.State != WebSocketState.Open) return Task.CompletedTask;
            if (consented) return SendRaw(new JObject { ["op"] = "leave" });
            return _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }

        private Task SendRaw(JObject msg)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(msg.ToString(Formatting.None));
            lock (_sendLock)
            {
                _sendChain = _sendChain.ContinueWith(_ =>
                    _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)).Unwrap();
                return _sendChain;
            }
        }

        internal async Task Run(Uri uri, string roomName, Dictionary<string, object> options, Dictionary<string, string> headers)
        {
            int code = 1006;
            try
            {
                if (headers != null)
                {
                    foreach (var h in headers) _ws.Options.SetRequestHeader(h.Key, h.Value);
                }
                await _ws.ConnectAsync(uri, CancellationToken.None);
                await SendRaw(new JObject { ["op"] = "join", ["room"] = roomName, ["options"] = JToken.FromObject(options ?? new Dictionary<string, object>()) });
                var buffer = new byte[16384];
                var text = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        code = (int)(r.CloseStatus ?? WebSocketCloseStatus.Empty);
                        if (_ws.State == WebSocketState.CloseReceived)
                            await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                        break;
                    }
                    text.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(text.ToArray())))
                    {
                        DateParseHandling = DateParseHandling.None
                    };
                    _inbox.Enqueue(JObject.Load(reader));
                    text.SetLength(0);
                }
            }
            catch (Exception e)
            {
                _joined.TrySetException(e);
            }
            _inbox.Enqueue(new JObject { ["op"] = "close", ["code"] = code });
        }

        bool IRoomPump.Pump()
        {
            while (_inbox.TryDequeue(out JObject msg))
            {
                string op = (string)msg["op"];
                if (op == "close")
                {
                    int code = (int)msg["code"];
                    if (_joined.Task.IsCompletedSuccessfully) OnLeave?.Invoke(code);
                    else _joined.TrySetException(new Exception($"room connection closed (code {code})"));
                    return false;
                }
                try
                {
                    switch (op)
                    {
                        case "joined":
                            RoomId = (string)msg["roomId"];
                            SessionId = (string)msg["sessionId"];
                            _joined.TrySetResult(this);
                            // The rest waits for the next frame, so the caller wires its handlers first.
                            return true;
                        case "state":
                        case "patch":
                            var changes = new List<MapChange>();
                            State.Apply((JObject)msg["state"], op == "state", changes);
                            Callbacks.Dispatch(changes);
                            bool first = _firstState;
                            _firstState = false;
                            OnStateChange?.Invoke(State, first);
                            break;
                        case "message":
                            string type = (string)msg["type"];
                            if (_handlers.TryGetValue(type, out Action<JToken> handler)) handler(msg["data"]);
                            else Debug.LogWarning($"COLYSEUS_MESSAGE_UNHANDLED type={type}");
                            break;
                        case "error":
                            int code = (int)msg["code"];
                            string message = (string)msg["message"];
                            if (_joined.Task.IsCompleted) OnError?.Invoke(code, message);
                            else _joined.TrySetException(new Exception($"{message} (code {code})"));
                            break;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"COLYSEUS_CALLBACK_EXCEPTION op={op} {e}");
                }
            }
            return true;
        }

        /// <summary>
        /// The handlers take object or Dictionary: objects become Dictionary&lt;string, object&gt; (arrays
        /// List&lt;object&gt;, integers long, reals double).
        /// </summary>
        private static M ConvertData<M>(JToken data)
        {
            if (data == null || data.Type == JTokenType.Null) return default;
            return Plain(data) is M m ? m : default;
        }

        private static object Plain(JToken t)
        {
            switch (t)
            {
                case JObject o:
                    var d = new Dictionary<string, object>();
                    foreach (JProperty p in o.Properties()) d[p.Name] = Plain(p.Value);
                    return d;
                case JArray a:
                    var l = new List<object>();
                    foreach (JToken item in a) l.Add(Plain(item));
                    return l;
                default:
                    var v = (JValue)t;
                    if (v.Type == JTokenType.Integer) return Convert.ToInt64(v.Value);
                    if (v.Type == JTokenType.Float) return Convert.ToDouble(v.Value);
                    return v.Value;
            }
        }
    }
}
