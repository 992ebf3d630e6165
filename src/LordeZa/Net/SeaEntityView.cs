/*
 * Moves a remote entity toward positions sent by the server, converting world coordinates to scene
 * units with scaling and a flipped Y. PushServerPos keeps the two newest distinct samples and
 * their arrival times; an arrival close to the expected 50 ms tick is snapped to it. Each Update,
 * SampleBuffered reads that pair at a delayed render time, extrapolating briefly past the newest
 * sample. The displayed position then eases toward the result with a frame-rate-independent
 * exponential step. The first sample, SnapToDisplay and large jumps place the entity directly
 * instead. RenderShip is the ship-facing entry point into these methods.
 */
using UnityEngine;

namespace LordeZa.Net
{
    /// <summary>Remote entity sprite with server-time interpolation.</summary>
    [DefaultExecutionOrder(100)]
    public class SeaEntityView : MonoBehaviour
    {
        /// <summary>
        /// Expected interval between server updates; arrival times are aligned to it, and
        /// extrapolation is capped at 1.5 ticks.
        /// </summary>
        private const float TICK_RATE_MS = 50f;
        private const float EXTRAP_LIMIT_MS = 75f;

        public float RenderDelayMs = 37.5f;  // 75% of tick
        /// <summary>
        /// A sample segment longer than this, in scene units, is treated as a teleport: the newest
        /// position is used without interpolation.
        /// </summary>
        public float SnapDistanceSc = 7.2f;
        /// <summary>
        /// When the eased display lags its target by more than this, it jumps straight to the
        /// target.
        /// </summary>
        public float DisplaySnapSc = 0.72f;
        /// <summary>
        /// Fraction of the remaining gap closed per 1/60 s frame while moving or idle; Update
        /// scales it for the real frame time.
        /// </summary>
        public float SmoothMoving = 0.34f;
        public float SmoothIdle = 0.2f;
        public bool SnapWhenStopped;
        /// <summary>
        /// Skips buffered sampling: Update eases straight toward the newest sample using fixed
        /// smoothing values.
        /// </summary>
        public bool DirectLocalSmooth;
        public bool IsMoving;
        public bool LastStepWasInterpolated { get; private set; }

        bool _hasSample;
        /// <summary>
        /// _prev and _last are the two newest distinct samples in scene units; _prevAt and
        /// _serverAt are their Time.time arrival times; _disp is what was last drawn.
        /// </summary>
        float _lastX, _lastY;
        float _prevX, _prevY;
        float _serverAt;
        float _prevAt;
        bool _hasDisplay;
        float _dispX, _dispY;

        public void PushServerPos(float worldX, float worldY)
        {
            float sx = worldX * SeaCoordinates.SCALE;
            float sy = -worldY * SeaCoordinates.SCALE;
            float now = Time.time;

            if (!_hasSample)
            {
                _hasSample = true;
                _lastX = _prevX = sx; _lastY = _prevY = sy;
                _serverAt = now;
                // Places a pretend earlier sample one tick back, so the first span is 0.05 s
                // rather than zero.
                _prevAt = now - 0.05f;
                _dispX = sx; _dispY = sy;
                _hasDisplay = true;
                transform.position = new Vector3(sx, sy, SeaRenderSort.ZEntities);
                return;
            }

            // Repeats within 0.001 scene units are dropped, so an idle entity keeps its older pair
            // and timestamps.
            if (Mathf.Abs(sx - _lastX) <= 0.001f && Mathf.Abs(sy - _lastY) <= 0.001f)
                return;

            _prevX = _lastX; _prevY = _lastY;
            _prevAt = _serverAt;
            _lastX = sx; _lastY = sy;

            if (DirectLocalSmooth)
            {
                _serverAt = now;
                return;
            }

            // A sample landing within one tick of prevAt+tick is stamped with that ideal time,
            // which absorbs jitter; further off, the real arrival time is used. Example:
            // _prevAt=10.00 and now=10.07 give ideal 10.05, within ±0.05, so _serverAt=10.05;
            // now=10.12 gives _serverAt=10.12.
            float idealDelta = TICK_RATE_MS * 0.001f;
            float idealArrival = _prevAt + idealDelta;
            float threshold = idealDelta;

            if (now > idealArrival + threshold || now < idealArrival - threshold)
                _serverAt = now;
            else
                _serverAt = idealArrival;
        }

        /// <summary>Legacy API; prefer PushServerPos(worldX,worldY).</summary>
        public void SetTarget(Vector3 scenePos)
        {
            // Undoes the scale and the Y flip, so the value goes back through PushServerPos.
            float worldX = scenePos.x / SeaCoordinates.SCALE;
            float worldY = -scenePos.y / SeaCoordinates.SCALE;
            PushServerPos(worldX, worldY);
        }

        public void SnapToDisplay(float worldX, float worldY)
        {
            float sx = worldX * SeaCoordinates.SCALE;
            float sy = -worldY * SeaCoordinates.SCALE;
            // Both samples and their times are set to one point; SampleBuffered's 0.001 s floor on
            // span then avoids a zero division.
            _hasSample = _hasDisplay = true;
            _lastX = _prevX = _dispX = sx;
            _lastY = _prevY = _dispY = sy;
            _serverAt = _prevAt = Time.time;
            transform.position = new Vector3(sx, sy, SeaRenderSort.ZEntities);
        }

        /// <summary>Hull outline in scene units around the view's centre (from ShipData.body.polygon).</summary>
        public Vector2[] HullShape { get; private set; }
        public string ThemeFile { get; private set; }

        /// <summary>
        /// Keeps the hull outline for the life of the view (map switches do not reload it); points
        /// with fewer than two values are skipped.
        /// </summary>
        public void SetupPersistentShape(ShipData data, string themeFile)
        {
            ThemeFile = themeFile;
            var poly = data?.body?.polygon;
            // Without polygon data, any earlier HullShape is left unchanged.
            if (poly == null) return;
            var pts = new System.Collections.Generic.List<Vector2>(poly.Length);
            foreach (var p in poly)
                if (p != null && p.Length >= 2) pts.Add(new Vector2(p[0] * SeaCoordinates.SCALE, -p[1] * SeaCoordinates.SCALE));
            HullShape = pts.ToArray();
        }

        /// <summary>Places the ship at its state position (a first call snaps there) with its moving flag.</summary>
        public void RenderShip(ShipData data, ShipState ship, string label, int mapId)
        {
            if (ship == null) return;
            IsMoving = ship.isMoving;
            // The first state places the ship at once instead of easing it in from wherever the
            // transform was.
            if (!_hasSample) SnapToDisplay(ship.x, ship.y);
            else PushServerPos(ship.x, ship.y);
            Debug.Log($"SHIP_RENDERED map={mapId} pos=({ship.x:0},{ship.y:0}) hullPts={HullShape?.Length ?? 0} theme={ThemeFile ?? "-"}");
        }

        /// <summary>
        /// With renderSec = now − delay: at or before _prevAt it returns the older sample; up to
        /// _serverAt it interpolates linearly; after that it extrapolates along the last segment
        /// for at most 75 ms while moving. Example: x=0 at 1.00, x=0.1 at 1.05, now 1.0625 →
        /// renderSec 1.025, u 0.5, x 0.05.
        /// </summary>
        Vector2 SampleBuffered(float nowSec)
        {
            if (!_hasSample) return new Vector2(transform.position.x, transform.position.y);

            float segX = _lastX - _prevX;
            float segY = _lastY - _prevY;
            float segMag = Mathf.Sqrt(segX * segX + segY * segY);
            if (segMag > SnapDistanceSc)
                return new Vector2(_lastX, _lastY);

            float span = Mathf.Max(0.001f, _serverAt - _prevAt);
            float renderSec = nowSec - RenderDelayMs * 0.001f;

            if (renderSec <= _prevAt)
                return new Vector2(_prevX, _prevY);

            if (renderSec <= _serverAt)
            {
                float u = Mathf.Clamp01((renderSec - _prevAt) / span);
                return new Vector2(_prevX + segX * u, _prevY + segY * u);
            }

            // A stopped entity or a near-zero segment holds at the newest sample instead of
            // extrapolating.
            if (!IsMoving || segMag <= 0.001f)
                return new Vector2(_lastX, _lastY);

            float gapSec = Mathf.Min(EXTRAP_LIMIT_MS * 0.001f, renderSec - _serverAt);
            float speedX = segX / span, speedY = segY / span;
            return new Vector2(_lastX + speedX * gapSec, _lastY + speedY * gapSec);
        }

        void Update()
        {
            if (!_hasSample) return;

            Vector2 target = DirectLocalSmooth
                ? new Vector2(_lastX, _lastY)
                : SampleBuffered(Time.time);

            if (!_hasDisplay)
            {
                _dispX = target.x; _dispY = target.y; _hasDisplay = true;
                transform.position = new Vector3(_dispX, _dispY, SeaRenderSort.ZEntities);
                LastStepWasInterpolated = false;
                return;
            }

            float dx = target.x - _dispX;
            float dy = target.y - _dispY;
            float gap = Mathf.Sqrt(dx * dx + dy * dy);

            // Jumps to the target when far behind, or when stopped with SnapWhenStopped; while
            // idle and within 0.0005 the display stays put.
            if (gap > DisplaySnapSc)
            {
                _dispX = target.x; _dispY = target.y;
                LastStepWasInterpolated = false;
            }
            else if (!IsMoving && SnapWhenStopped)
            {
                _dispX = target.x;
                _dispY = target.y;
                LastStepWasInterpolated = false;
            }
            else if (!IsMoving && gap < 0.0005f)
            {
                LastStepWasInterpolated = false;
            }
            else
            {
                float smoothness = IsMoving ? SmoothMoving : SmoothIdle;
                if (DirectLocalSmooth)
                    smoothness = IsMoving ? 0.55f : 0.35f;
                // Turns the per-60 fps smoothness into a continuous rate: 0.34 gives rate =
                // −60·ln(0.66) ≈ 24.9/s, so a 1/60 s frame closes 34% of the gap and longer frames
                // close more. The 0.01 floor keeps the log finite when smoothness reaches 1.
                float rate = -60f * Mathf.Log(Mathf.Max(0.01f, 1f - smoothness));
                float t = 1f - Mathf.Exp(-rate * Time.deltaTime);
                _dispX += dx * t;
                _dispY += dy * t;
                LastStepWasInterpolated = gap > 0.0005f;
            }

            transform.position = new Vector3(_dispX, _dispY, SeaRenderSort.ZEntities);
        }
    }
}
