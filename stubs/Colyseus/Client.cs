// Stands in for the Colyseus client SDK's Client: joins a room of the stand-in server over a
// WebSocket (System.Net.WebSockets) at the endpoint it is given, on a JSON protocol of our own.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Colyseus
{
    public class Client
    {
        private readonly string _endpoint;

        public Client(string endpoint)
        {
            _endpoint = endpoint.TrimEnd('/');
        }

        /// <summary>
        /// Opens {endpoint}/{roomName}, sends {"op":"join","room","options"} and completes with the
        /// room once the server answers {"op":"joined","roomId","sessionId"}; an error or a close
        /// before that faults the task.
        /// </summary>
        public Task<Room<T>> JoinOrCreate<T>(string roomName, Dictionary<string, object> options = null,
            Dictionary<string, string> headers = null) where T : Schema.Schema, new()
        {
            var room = new Room<T>();
            ColyseusDispatcher.Add(room);
            _ = room.Run(new Uri(_endpoint + "/" + roomName), roomName, options, headers);
            return room.Joined;
        }
    }

    internal interface IRoomPump
    {
        /// <summary>Handles the messages received so far; false once the room is closed.</summary>
        bool Pump();
    }

    /// <summary>
    /// Hidden object whose Update hands the rooms' received messages to their callbacks, so that
    /// every callback runs on the main thread from the frame loop.
    /// </summary>
    internal sealed class ColyseusDispatcher : MonoBehaviour
    {
        private static ColyseusDispatcher _instance;
        private static readonly List<IRoomPump> Rooms = new List<IRoomPump>();

        internal static void Add(IRoomPump room)
        {
            if (_instance == null)
            {
                Rooms.Clear();
                var go = new GameObject("ColyseusDispatcher");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<ColyseusDispatcher>();
            }
            Rooms.Add(room);
        }

        private void Update()
        {
            foreach (IRoomPump room in Rooms.ToArray())
            {
                if (!room.Pump()) Rooms.Remove(room);
            }
        }
    }
}
