using System.Collections.Generic;
using UnityEngine;

namespace LordeZa.Net
{
    /// <summary>
    /// Local movement prediction for the own ship: after a click the ship starts along the nav
    /// grid route at once, ahead of the server, and hands back to the server position when the
    /// server arrives or stops answering.
    /// </summary>
    public class SeaMovementClient
    {
        /// <summary>Sends closer together than this are dropped; the same tile needs 0.6 s.</summary>
        const float MinSendInterval = 0.12f;
        const float SameTileInterval = 0.6f;
        /// <summary>World units per second until the server's own speed has been measured.</summary>
        const float DefaultSpeed = 150f;
        /// <summary>The prediction never runs further than this ahead of the server position.</summary>
        const float MaxLead = 48f;
        /// <summary>A server position that stays still this long ends the prediction.</summary>
        const float ServerStallSec = 0.6f;

        float _lastSendAt = -999f;
        int _lastTileU = int.MinValue, _lastTileV = int.MinValue;

        bool _active;
        readonly List<Vector2> _route = new List<Vector2>();
        int _next;
        float _predX, _predY;
        float _lastServerX, _lastServerY, _stillFor;
        float _speed = DefaultSpeed;

        public bool ShouldSendMove(int tileU, int tileV, float now)
        {
            float since = now - _lastSendAt;
            if (since < MinSendInterval) return false;
            if (tileU == _lastTileU && tileV == _lastTileV && since < SameTileInterval) return false;
            _lastSendAt = now;
            _lastTileU = tileU;
            _lastTileV = tileV;
            return true;
        }

        /// <summary>
        /// False when the nav grid has no route from the ship to the target; the caller then sends
        /// nothing, so the client and server routes cannot diverge.
        /// </summary>
        public bool StartLocalPrediction(float targetX, float targetY, float fromX, float fromY, byte[] nav)
        {
            var tiles = SeaPathfinding.FindTilePath(SeaIsoGrid.WorldToGridClamped(fromX, fromY),
                SeaIsoGrid.WorldToGridClamped(targetX, targetY), nav);
            if (tiles == null)
            {
                Debug.Log($"MOVE_PREDICTION_NO_ROUTE target=({targetX:0},{targetY:0})");
                return false;
            }
            _route.Clear();
            // Inner tiles become waypoints at their centres; the exact click point ends the route.
            for (int i = 1; i < tiles.Count - 1; i++) _route.Add(SeaIsoGrid.TileCenter(tiles[i].x, tiles[i].y));
            _route.Add(new Vector2(targetX, targetY));
            _next = 0;
            _predX = _lastServerX = fromX;
            _predY = _lastServerY = fromY;
            _stillFor = 0f;
            _active = true;
            return true;
        }

        /// <summary>
        /// Advances the prediction by dt and gives the position to show. False when no prediction
        /// runs; the caller then shows the server position unchanged.
        /// </summary>
        public bool UpdatePrediction(float serverX, float serverY, float dt, out float predX, out float predY)
        {
            predX = serverX;
            predY = serverY;
            if (!_active) return false;

            float moved = Vector2.Distance(new Vector2(serverX, serverY), new Vector2(_lastServerX, _lastServerY));
            if (moved > 0.01f && dt > 0f)
            {
                _speed = Mathf.Lerp(_speed, moved / dt, 0.2f);
                _stillFor = 0f;
            }
            else
            {
                _stillFor += dt;
            }
            _lastServerX = serverX;
            _lastServerY = serverY;

            Vector2 end = _route[_route.Count - 1];
            bool serverArrived = Vector2.Distance(new Vector2(serverX, serverY), end) < 2f;
            if (serverArrived || _stillFor > ServerStallSec)
            {
                _active = false;
                return false;
            }

            float step = _speed * dt;
            while (step > 0f && _next < _route.Count)
            {
                Vector2 wp = _route[_next];
                float dx = wp.x - _predX, dy = wp.y - _predY;
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                if (d <= step)
                {
                    _predX = wp.x; _predY = wp.y;
                    step -= d;
                    _next++;
                }
                else
                {
                    _predX += dx / d * step;
                    _predY += dy / d * step;
                    step = 0f;
                }
            }

            float lx = _predX - serverX, ly = _predY - serverY;
            float lead = Mathf.Sqrt(lx * lx + ly * ly);
            if (lead > MaxLead)
            {
                _predX = serverX + lx / lead * MaxLead;
                _predY = serverY + ly / lead * MaxLead;
            }
            predX = _predX;
            predY = _predY;
            return true;
        }
    }
}
