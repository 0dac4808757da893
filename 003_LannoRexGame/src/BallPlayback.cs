namespace LannoRex.Game
{
    using System;
    using LannoRex.Physics;
    using UnityEngine;

    /// <summary>
    /// Drives the visual golf ball (a sphere primitive by default, but any prefab, e.g. a real-size mesh) along a
    /// computed <see cref="ShotResult"/>: Play(result) starts at time 0. The ball's contact point (the bottom of its
    /// mesh) sits on the trajectory's start point; the mesh is offset up by its drawn radius.
    /// Call <see cref="Stop"/> or <see cref="Play"/> again to stop.
    /// </summary>
    public sealed class BallPlayback : MonoBehaviour
    {
        [Tooltip("The rendered ball. Defaults to this transform.")]
        [SerializeField] private Transform ballVisual;
        /// <summary>The part of the ball that turns as it rolls and spins (its printing shows it). Defaults to
        /// the child named Premium Ball Visual; without one the ball is not turned.</summary>
        [Tooltip("The part of the ball that turns as it rolls and spins (its printing shows it). Defaults to the child named Premium Ball Visual; without one the ball is not turned.")]
        [SerializeField] private Transform spinVisual;
        [Tooltip("Camera used for the distance-based visual scaling. Defaults to Camera.main.")]
        [SerializeField] private Camera viewCamera;

        private const float BallDiameter = 0.04267f;
        private const float SizedForLens = 45f;

        /// <summary>Unscaled diameter of the visual mesh in meters. 1 for Unity's sphere, 0.04267 for a real-size
        /// golf ball prefab.</summary>
        [Tooltip("Unscaled diameter of the visual mesh in meters. 1 for Unity's sphere, 0.04267 for a real-size golf ball prefab.")]
        [SerializeField] private float visualMeshDiameter = 1f;
        /// <summary>1 = real time.</summary>
        [Tooltip("1 = real time.")]
        [SerializeField] private float playbackSpeed = 1f;
        /// <summary>Smallest apparent diameter of the ball up close, in degrees of view angle (0.4 deg is about
        /// 9 px at 1080p).</summary>
        [Tooltip("Smallest apparent diameter of the ball up close, in degrees of view angle (0.4 deg is about 9 px at 1080p).")]
        [SerializeField] private float minAngularSizeDeg = 0.4f;
        /// <summary>Smallest apparent diameter of a far ball, degrees (0.12 deg is about 3 px at 1080p).</summary>
        [Tooltip("Smallest apparent diameter of a far ball, degrees (0.12 deg is about 3 px at 1080p).")]
        [SerializeField] private float farAngularSizeDeg = 0.12f;
        /// <summary>How fast the drawn ball shrinks with distance once it is scaled up: 0 holds it at one size on
        /// screen, 1 is a real ball's 1/distance.</summary>
        [Tooltip("How fast the drawn ball shrinks with distance once it is scaled up: 0 holds it at one size on screen, 1 is a real ball's 1/distance.")]
        [Range(0f, 1f)]
        [SerializeField] private float shrinkWithDistance = 0.3f;

        /// <summary>
        /// The smallest apparent size the ball is drawn at, in degrees: nearDeg up to the distance at which a real
        /// ball spans nearDeg, then shrinking as (that distance / distance)^shrink, but never below the smaller of
        /// farDeg and nearDeg.
        /// </summary>
        public static float SmallestDrawnSizeDeg(float distance, float nearDeg, float farDeg, float shrink)
        {
            // A near size of zero or less turns the minimum off, so the ball is drawn at its own
            // size.
            if (nearDeg <= 0f)
            {
                return 0f;
            }

            // distance at which a 0.04267 m ball spans nearDeg: nearDeg = 2 atan(d/2 / distance).
            var cap = BallDiameter / (2f * Mathf.Tan(nearDeg * 0.5f * Mathf.Deg2Rad));
            if (distance <= cap)
            {
                return nearDeg;
            }

            // Example: at 61 m with shrink 0.3, (6.1/61)^0.3 is about 0.5, so 0.2 deg, which stays
            // above the 0.12 floor.
            var drawn = nearDeg * Mathf.Pow(cap / distance, Mathf.Clamp01(shrink));
            return Mathf.Max(Mathf.Min(farDeg, nearDeg), drawn);
        }

        private MaterialPropertyBlock _tintBlock;
        private Color? _tint;

        /// <summary>A colour laid over the albedo of every renderer in the ball. Setting it to null lets the
        /// renderers' own materials through.</summary>
        public Color? Tint
        {
            get { return _tint; }
            set
            {
                // Equal values return early, so the renderers are not walked again.
                if (_tint == value)
                {
                    return;
                }

                _tint = value;
                ApplyTint();
            }
        }

        private ShotResult _result;
        private double _time;
        private double _endTime;
        private int _nextEventIndex;
        private Vector3 _contactPoint;
        private float _tapTime = -1f;
        private Vector3 _tapFrom;
        private Vector3 _tapCup;
        private float _tapSeconds;
        private Action _tapDropped;
        private bool _putting;
        private Vector3 _puttStop;
        private bool _puttHoled;
        private float _puttRollSeconds;
        private float _puttTapSeconds;
        private Func<Vector3, Vector3> _puttGround;

        private const float DropDepth = 0.1f;     // how far the ball sinks below the edge over its last moment
        private const float CupDropSeconds = 0.14f;

        private float _dropTime = -1f;
        private Vector3 _dropSpot;
        private Action _dropLanded;

        /// <summary>How high above the spot a dropped ball is held.</summary>
        public const float DropHeight = 0.5f;

        /// <summary>A beat held at the drop height before the ball lets go.</summary>
        public const float DropHold = 0.22f;

        private const float FirstBounce = 0.06f;      // how high it bounces back up the first time (m)
        private const float SecondBounce = 0.012f;    // the little second bounce
        private const float DropSettle = 0.15f;
        private const float Gravity = 9.81f;

        /// <summary>How long a dropped ball takes to reach rest, in seconds.</summary>
        public static float DropSeconds
        {
            // With the constants here: 0.22 + 0.319 + 2 x 0.111 + 2 x 0.049 + 0.15 comes to about
            // 1.01 s.
            get { return DropHold + Fall(DropHeight) + 2f * Fall(FirstBounce) + 2f * Fall(SecondBounce) + DropSettle; }
        }

        /// <summary>
        /// The centre of a real-size ball resting on the contact point.
        /// </summary>
        public Vector3 Center
        {
            get { return _contactPoint + Vector3.up * (BallDiameter * 0.5f); }
        }

        /// <summary>The ball's size in the scene relative to a real ball. It is never drawn below a tenth of
        /// that, and may be drawn larger so it stays visible from the camera.</summary>
        public float SizeScale { get; set; } = 1f;
        public float MinAngularSizeDeg { get { return minAngularSizeDeg; } set { minAngularSizeDeg = Mathf.Max(0f, value); } }
        /// <summary>A resting ball's height above its current contact point.</summary>
        public float RestLift { get; set; }

        public bool IsPlaying { get; private set; }
        public double PlaybackTime { get { return _time; } }
        public double EndTime { get { return _endTime; } }
        public Vector3 ContactPoint { get { return _contactPoint; } }
        public float PlaybackSpeed { get { return playbackSpeed; } set { playbackSpeed = Mathf.Max(0f, value); } }

        public event Action<ShotResult> Landed;
        public event Action<TrajectoryEvent> Bounced;
        public event Action<TrajectoryEvent> EventReached;
        public event Action<ShotResult> Finished;

        private void Awake()
        {
            if (ballVisual == null)
            {
                ballVisual = transform;
            }

            // The contact point comes from where the visual was placed, assuming a real-size
            // radius.
            _contactPoint = ballVisual.position - Vector3.up * (BallDiameter * 0.5f);
            if (spinVisual == null)
            {
                var printed = ballVisual.Find("Premium Ball Visual");
                if (printed != null)
                {
                    spinVisual = printed;
                }
            }

            if (spinVisual != null)
            {
                // The authored rotation is kept, so every turn builds on it.
                _turned = spinVisual.rotation;
            }

            _turnedAt = _contactPoint;
        }

        private void ApplyTint()
        {
            var root = ballVisual != null ? ballVisual : transform;
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            for (var i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (!_tint.HasValue)
                {
                    // A null block lets the renderer's own material values through again.
                    renderer.SetPropertyBlock(null);
                    continue;
                }

                // A material instance's color can override the block, so drive both names.
                var tint = QualitySettings.activeColorSpace == ColorSpace.Linear ? _tint.Value.linear : _tint.Value;
                var color = new Vector4(tint.r, tint.g, tint.b, 1f);
                if (_tintBlock == null)
                {
                    _tintBlock = new MaterialPropertyBlock();
                }

                _tintBlock.Clear();
                _tintBlock.SetVector(BaseColorId, color);
                _tintBlock.SetVector(ColorId, color);
                renderer.SetPropertyBlock(_tintBlock);
            }
        }

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>Begins playback at time 0. Pass endTime (seconds into the shot) to stop early with the ball in
        /// the air, before bouncing and rolling (the arc view); left out, the whole shot plays.</summary>
        public void Play(ShotResult result, double? endTime = null)
        {
            _result = result ?? throw new ArgumentNullException("result");
            _endTime = endTime.HasValue ? Math.Min(endTime.Value, result.TotalTime) : result.TotalTime;
            _time = 0.0;
            _nextEventIndex = 0;
            IsPlaying = true;
            Phase = BallPhase.Flight;   // stale from the last shot until the first frame reports otherwise
            // Any pending tap-in or drop is ended first, and its callback still fires even though
            // it was cut short.
            EndTapIn();
            EndDrop();
            // Apply runs before RestartTurn, so the jump to the new start is not read as a roll.
            Apply(VectorConversions.ToUnity(result.StartPosition));
            RestartTurn();
        }

        /// <summary>Stops playback, leaving the ball where it is.</summary>
        public void Stop()
        {
            IsPlaying = false;
            EndTapIn();
            EndDrop();
        }

        /// <summary>Places the ball without playing a shot, e.g. for a drag-to-position editor.</summary>
        public void PlaceAt(Vector3 contactPoint)
        {
            IsPlaying = false;
            Phase = BallPhase.Rest;
            EndTapIn();
            EndDrop();
            Apply(contactPoint);
            RestartTurn();
        }

        public BallPhase Phase { get; private set; } = BallPhase.Rest;

        /// <summary>The last shot this ball flew: holed putts read where its stop and hole are.</summary>
        public ShotResult Current { get { return _result; } }

        /// <summary>A holed short putt finishing in the cup: from where its arc settled it rolls a few feet into
        /// the hole, and then sinks through the bottom of the cup.</summary>
        public void TapIn(Vector3 from, Vector3 cup, float seconds, Action dropped)
        {
            EndTapIn();
            EndDrop();
            IsPlaying = false;
            Phase = BallPhase.Rest;
            _tapFrom = from;
            _tapCup = cup;
            // The floor keeps at least 0.1 s of roll before the 0.14 s drop into the cup.
            _tapSeconds = Mathf.Max(CupDropSeconds + 0.1f, seconds);
            _tapTime = 0f;
            _tapDropped = dropped;
            Apply(from);
            RestartTurn();
        }

        public bool IsTappingIn { get { return _tapTime >= 0f; } }

        /// <summary>
        /// A short putt for real: it rolls out from where the arc landed and, holed, carries on into the cup,
        /// through the bottom of it; missed, it rolls out past the hole for good.
        /// </summary>
        public void Putt(Vector3 from, Vector3 stop, Vector3 cup, bool holed, float rollSeconds, float tapInSeconds,
            Func<Vector3, Vector3> ground, Action done)
        {
            EndTapIn();
            EndDrop();
            IsPlaying = false;
            Phase = BallPhase.Rest;
            _putting = true;
            _tapFrom = from;
            _tapCup = cup;
            // A holed putt heads for the cup, and stop is ignored.
            _puttStop = holed ? cup : stop;
            _puttHoled = holed;
            _puttRollSeconds = holed ? Mathf.Max(CupDropSeconds + 0.1f, rollSeconds) : Mathf.Max(DropDepth, rollSeconds);
            // A tap-in of zero or less means there is none, and the putt ends after the roll.
            _puttTapSeconds = !holed && tapInSeconds > 0f ? Mathf.Max(CupDropSeconds + 0.1f, tapInSeconds) : 0f;
            _tapSeconds = PuttSeconds(holed, _puttRollSeconds, _puttTapSeconds);
            _puttGround = ground;
            _tapTime = 0f;
            _tapDropped = done;
            Apply(from);
            RestartTurn();
        }

        /// <summary>How long a putt plays: the roll, then a short pause, then (missed) the tap-in back to the
        /// hole; just the roll when holed or with no tap-in.</summary>
        public const float PuttPause = 0.35f;

        public static float PuttSeconds(bool holed, float rollSeconds, float tapInSeconds)
        {
            return holed || tapInSeconds <= 0f ? rollSeconds : rollSeconds + PuttPause + tapInSeconds;
        }

        /// <summary>Where a putt is at a given moment: out from where it landed, and (holed) on into the cup.</summary>
        public static Vector3 PuttAt(Vector3 from, Vector3 stop, Vector3 cup, bool holed, float time, float rollSeconds,
            float tapInSeconds, out bool rolling)
        {
            if (holed)
            {
                // Rolling is false during the last 0.14 s, so the ground snap does not lift the
                // ball back out while it sinks.
                rolling = time < rollSeconds - CupDropSeconds;
                return TapInAt(from, cup, time, rollSeconds);
            }

            if (time < rollSeconds)
            {
                // Out from where it landed, decelerating to a stop past the hole.
                var u = Mathf.Clamp01(time / Mathf.Max(0.01f, rollSeconds));
                rolling = true;
                // The path eases out as u(2-u), reaching the stop at zero speed; at u = 0.5 it is
                // already 75% of the way.
                return Vector3.Lerp(from, stop, u * (2f - u));
            }

            var back = time - rollSeconds - PuttPause;
            if (tapInSeconds <= 0f || back <= 0f)
            {
                // Missed, during the pause or with no tap-in: it sits where it stopped.
                rolling = true;
                return stop;
            }

            // Missed by a hair: the tap-in, from where it stopped back to the lip.
            rolling = back < tapInSeconds - CupDropSeconds;
            return TapInAt(stop, cup, back, tapInSeconds);
        }

        private Vector3 PuttNow()
        {
            bool rolling;
            var position = PuttAt(_tapFrom, _puttStop, _tapCup, _puttHoled, _tapTime, _puttRollSeconds,
                _puttTapSeconds, out rolling);
            // The ground function is applied only while rolling, never during the sink into the
            // cup.
            return rolling && _puttGround != null ? _puttGround(position) : position;
        }

        /// <summary>Where a tap-in is at a given moment: out from where the arc landed most of the way, then the
        /// last stroke creeping the last little way to the lip of the cup, then over the edge and in.</summary>
        public static Vector3 TapInAt(Vector3 from, Vector3 cup, float time, float seconds)
        {
            // The floor of 0.01 s keeps the division below from reaching zero.
            var roll = Mathf.Max(0.01f, seconds - CupDropSeconds);
            if (time < roll)
            {
                var u = Mathf.Clamp01(time / roll);
                // At u = 1 this is 0.9 + 0.1 = 1, so the roll ends exactly on the cup.
                var along = 0.9f * u * (2f - u) + DropDepth * u;
                return Vector3.Lerp(from, cup, along);
            }

            var s = Mathf.Clamp01((time - roll) / CupDropSeconds);
            // The sink goes as s squared, speeding up to DropDepth (0.1 m) below the cup.
            return cup + Vector3.down * (DropDepth * s * s);
        }

        /// <summary>
        /// Drops the ball onto a spot: it is held a beat above it, falls, bounces twice and settles; landed is
        /// called once it is done.
        /// </summary>
        public void Drop(Vector3 spot, Action landed)
        {
            EndTapIn();
            EndDrop();
            IsPlaying = false;
            Phase = BallPhase.Rest;
            _dropSpot = spot;
            _dropTime = 0f;
            _dropLanded = landed;
            Apply(DropAt(spot, 0f));
            RestartTurn();
        }

        public bool IsDropping { get { return _dropTime >= 0f; } }

        /// <summary>Where a dropped ball is at a moment of its drop: a beat held, a fall to the ground, a small
        /// bounce up and back down (twice), and a settle.</summary>
        public static Vector3 DropAt(Vector3 spot, float time)
        {
            var t = time - DropHold;
            if (t <= 0f)
            {
                return spot + Vector3.up * DropHeight;
            }

            var fall = Fall(DropHeight);
            if (t < fall)
            {
                // The Max keeps the falling ball from going below the spot on the last frame of
                // the fall.
                return spot + Vector3.up * Mathf.Max(0f, DropHeight - 0.5f * Gravity * t * t);
            }

            t -= fall;
            var bounce = Fall(FirstBounce);
            if (t < 2f * bounce)
            {
                return spot + Vector3.up * Hop(bounce, t);
            }

            t -= 2f * bounce;
            var second = Fall(SecondBounce);
            if (t < 2f * second)
            {
                return spot + Vector3.up * Hop(second, t);
            }

            return spot;
        }

        // Height of a hop launched up at gravity*half, so it lands back exactly where it started after time 2 half.
        private static float Hop(float half, float t)
        {
            // The peak comes at t = half, at Gravity x half^2 / 2; for FirstBounce, half is about
            // 0.111 s, which gives 0.06 m.
            return Mathf.Max(0f, Gravity * half * t - 0.5f * Gravity * t * t);
        }

        private static float Fall(float height)
        {
            return Mathf.Sqrt(2f * Mathf.Max(0f, height) / Gravity);
        }

        private void EndDrop()
        {
            if (_dropTime < 0f)
            {
                return;
            }

            // State is cleared before the callback runs, so a callback that starts a new drop is
            // not undone.
            _dropTime = -1f;
            var landed = _dropLanded;
            _dropLanded = null;
            if (landed != null)
            {
                landed();
            }
        }

        private void EndTapIn()
        {
            if (_tapTime < 0f)
            {
                return;
            }

            // State is cleared before the callback runs, so a callback that starts a new tap-in or
            // putt keeps it.
            _tapTime = -1f;
            _putting = false;
            _puttGround = null;
            var dropped = _tapDropped;
            _tapDropped = null;
            if (dropped != null)
            {
                dropped();
            }
        }

        private void Update()
        {
            // Tap-ins and putts take priority over drops and shots, and run on real frame time,
            // ignoring playbackSpeed.
            if (_tapTime >= 0f)
            {
                _tapTime += Time.deltaTime;
                Apply(_putting ? PuttNow() : TapInAt(_tapFrom, _tapCup, _tapTime, _tapSeconds));
                if (_tapTime >= _tapSeconds)
                {
                    EndTapIn();
                }

                return;
            }

            if (_dropTime >= 0f)
            {
                _dropTime += Time.deltaTime;
                Apply(DropAt(_dropSpot, _dropTime));
                if (_dropTime >= DropSeconds)
                {
                    // The final Apply snaps the ball exactly onto the spot, whatever the last
                    // frame's overshoot.
                    Apply(_dropSpot);
                    EndDrop();
                }

                return;
            }

            if (!IsPlaying || _result == null)
            {
                return;
            }

            // Time is clamped to the end, so the last frame lands exactly on it and no later
            // events are raised.
            _time = Math.Min(_time + (double)(Time.deltaTime * playbackSpeed), _endTime);
            BallPhase phase;
            Apply(VectorConversions.ToUnity(_result.Evaluate(_time, out phase)));
            Phase = phase;
            RaiseEventsUpTo(_time);

            // Finished is raised once, since clearing IsPlaying stops further shot frames.
            if (_time >= _endTime)
            {
                IsPlaying = false;
                Phase = BallPhase.Rest;
                var finished = Finished;
                if (finished != null)
                {
                    finished(_result);
                }
            }
        }

        // The radius the ball is drawn at this frame; rolling turns are measured against it.
        private float _drawnRadius = BallDiameter * 0.5f;

        private void LateUpdate()
        {
            // The visual is sized again after Update so it uses this frame's camera, and
            // _drawnRadius is set before Turn reads it.
            UpdateVisual();
            Turn();
        }

        private Quaternion _turned = Quaternion.identity;

        // Where and when the visual was last turned, so each turn follows the actual motion since.
        private Vector3 _turnedAt;
        private double _turnedWhen;
        private void RestartTurn()
        {
            _turnedAt = _contactPoint;
            _turnedWhen = _time;
            _spinAxis = Vector3.zero;
        }

        // The spin axis measured from the shot's own trajectory while it flies (BackspinAxis is only a guess from
        // the velocity), so a draw or fade reads in the printing; once it stops measuring, the last one is kept.
        private Vector3 _spinAxis;

        /// <summary>
        /// Turns the ball's printed part by how far it has actually gone: rolling, by the distance travelled over
        /// the drawn radius about the horizontal axis across its travel; flying, by the spin rate over the playback
        /// time elapsed, about the measured spin axis. It stops when the ball does and follows the playback speed.
        /// </summary>
        private void Turn()
        {
            if (spinVisual == null)
            {
                return;
            }

            // The baseline moves every frame, even when nothing turns, so motion is never counted
            // twice.
            var sincePlaced = _contactPoint - _turnedAt;
            var elapsed = _time - _turnedWhen;
            _turnedAt = _contactPoint;
            _turnedWhen = _time;

            var angle = 0f;
            var axis = Vector3.zero;
            // Only tap-ins, putts and shots on the ground roll; drops never turn the ball.
            if (IsTappingIn ||
                (IsPlaying && _result != null && Phase != BallPhase.Flight))
            {
                // The spot is fixed on the ball, so it turns with its centre: about the horizontal axis at right
                // angles to where it has gone, by how far, measured against the radius actually in use.
                axis = RollAxis(sincePlaced);
                angle = RollAngle(sincePlaced.magnitude, _drawnRadius);
            }
            else if (IsPlaying && _result != null && elapsed > 0.0)
            {
                var points = _result.Points;
                var sample = SampleAt(points, _time);
                if (sample >= 0)
                {
                    var here = points[sample];
                    var velocity = VectorConversions.ToUnity(here.Velocity);

                    // The spin axis is measured from the change in velocity to the next flight sample.
                    if (sample + 1 < points.Count && points[sample + 1].Phase == BallPhase.Flight)
                    {
                        var next = points[sample + 1];
                        var secondsLater = next.Time - here.Time;

                        // Only samples close in time give a measurement.
                        if (secondsLater > 0.0001 && secondsLater < 0.05)
                        {
                            var measured = FlightSpinAxis(velocity, ((VectorConversions.ToUnity(next.Velocity) - velocity) / (float)secondsLater));
                            if (measured != Vector3.zero)
                            {
                                _spinAxis = measured;
                            }
                        }
                    }

                    var measuredAxis = _spinAxis != Vector3.zero ? _spinAxis : BackspinAxis(velocity);

                    axis = measuredAxis;
                    // SpinRate is taken as radians per second of playback time, so slow playback
                    // turns the ball slower.
                    angle = (float)(here.SpinRate * elapsed);
                }
            }

            // The clip uses real frame time, while the angle follows playback time.
            angle = ShownTurn(angle, Time.deltaTime);
            if (angle <= 0f || axis == Vector3.zero)
            {
                return;
            }

            // Normalizing stops drift from multiplying rotations frame after frame.
            _turned = Quaternion.Normalize(Quaternion.AngleAxis(angle * Mathf.Rad2Deg, axis) * _turned);
            spinVisual.rotation = _turned;
        }

        // The fastest the printing may turn, in radians a second: three hundred and sixty RPM, past which the eye
        // stops reading the turn.
        public const float MostShownSpin = 360f * Mathf.PI / 30f;

        // ...and no more than one radian between two frames, however long the frame.
        public const float MostTurnPerFrame = 1f;

        /// <summary>
        /// The turn drawn this frame: the angle clipped to the fastest shown spin over the frame's length and to
        /// the most allowed per frame; zero for no turn or no time.
        /// </summary>
        public static float ShownTurn(float angle, float frameSeconds)
        {
            if (angle <= 0f || frameSeconds <= 0f)
            {
                return 0f;
            }

            return Mathf.Min(angle, Mathf.Min(MostShownSpin * frameSeconds, MostTurnPerFrame));
        }

        private static int SampleAt(System.Collections.Generic.IReadOnlyList<TrajectoryPoint> points, double time)
        {
            var count = points.Count;
            if (count == 0)
            {
                return -1;
            }

            if (time <= points[0].Time)
            {
                return 0;
            }

            // This binary search returns the last sample at or before time, assuming the points
            // are in time order.
            int lo = 0, hi = count - 1;
            if (time >= points[hi].Time)
            {
                return hi;
            }

            while (hi - lo > 1)
            {
                var mid = (lo + hi) / 2;
                if (points[mid].Time <= time)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            return lo;
        }

        private void RaiseEventsUpTo(double time)
        {
            var events = _result.Events;
            while (_nextEventIndex < events.Count && events[_nextEventIndex].Time <= time)
            {
                var e = events[_nextEventIndex++];
                var reached = EventReached;
                if (reached != null)
                {
                    reached(e);
                }

                if (e.Type == TrajectoryEventType.Bounce)
                {
                    // Landed is raised only for the bounce at exactly FlightTime, and only when
                    // the shot bounces at all.
                    if (_result.BounceCount > 0 && Math.Abs(e.Time - _result.FlightTime) < 1e-9)
                    {
                        var landed = Landed;
                        if (landed != null)
                        {
                            landed(_result);
                        }
                    }

                    var bounced = Bounced;
                    if (bounced != null)
                    {
                        bounced(e);
                    }
                }
            }
        }

        private void Apply(Vector3 contactPoint)
        {
            _contactPoint = contactPoint;
            UpdateVisual();
        }

        private void UpdateVisual()
        {
            if (ballVisual == null)
            {
                return;
            }

            // Drawn at least big enough to span the smallest apparent size at the camera's distance.
            var size = Mathf.Max(0.1f, SizeScale);
            var view = viewCamera != null ? viewCamera : Camera.main;
            if (view != null && minAngularSizeDeg > 0f)
            {
                var distance = Vector3.Distance(view.transform.position, _contactPoint);
                var degrees = SmallestDrawnSizeDeg(distance, minAngularSizeDeg, farAngularSizeDeg, shrinkWithDistance)
                              * Mathf.Max(1f, view.fieldOfView / SizedForLens);
                // Example: at 100 m and 0.12 deg, 2 x 100 x tan(0.06 deg) is about 0.21 m, about
                // 4.9 times a real ball.
                var needed = 2f * distance * Mathf.Tan(degrees * 0.5f * Mathf.Deg2Rad);
                size = Mathf.Max(SizeScale, needed / BallDiameter);
            }

            // A resting ball is held RestLift above its contact point; once a shot plays the lift eases away
            // over its first 0.08 s.
            var lift = RestLift <= 0f ? 0f : IsPlaying ? RestLift * Mathf.Clamp01(1f - (float)_time / 0.08f) : RestLift;
            var diameter = BallDiameter * size;
            _drawnRadius = diameter * 0.5f;
            // Dividing by the mesh diameter means a unit sphere is scaled to the diameter itself.
            ballVisual.localScale = Vector3.one * (diameter / VisualMeshDiameter);
            ballVisual.position = _contactPoint + Vector3.up * (diameter * 0.5f + lift);
        }

        /// <summary>Unscaled diameter of the authored visual mesh in meters; 1 when not set.</summary>
        public float VisualMeshDiameter
        {
            // A serialized value of zero or less falls back to 1.
            get { return visualMeshDiameter > 0f ? visualMeshDiameter : 1f; }
            set { visualMeshDiameter = Mathf.Max(0.0001f, value); }
        }

        /// <summary>The axis a backspinning ball turns about: horizontal, at right angles to its heading; zero
        /// when it moves straight up or down or not at all.</summary>
        public static Vector3 BackspinAxis(Vector3 velocity)
        {
            // About the horizontal axis at right angles to where the ball is heading, so it reads as spinning backwards.
            var axis = Vector3.Cross(velocity, Vector3.up);
            return axis.sqrMagnitude <= 1e-8f ? Vector3.zero : axis.normalized;
        }

        /// <summary>The axis of the spin a ball in the air carries, measured rather than assumed: with gravity
        /// taken out of its acceleration, what is left across its heading is the lift the spin makes, and the
        /// spin axis is the heading crossed with that lift. Zero when the ball is too slow or the lift too small
        /// or too large to trust.</summary>
        public static Vector3 FlightSpinAxis(Vector3 velocity, Vector3 acceleration)
        {
            var speed = velocity.magnitude;
            if (speed < 0.5f)
            {
                return Vector3.zero;
            }

            var heading = velocity / speed;
            // Gravity is added back using 9.80665, unlike the 9.81 used for drops.
            var gravityPull = acceleration + Vector3.up * 9.80665f;
            // The part along the heading (drag) is removed, leaving only the sideways lift.
            gravityPull -= heading * Vector3.Dot(gravityPull, heading);
            var pull = gravityPull.magnitude;

            // Too little lift gives no clear direction; too much is beyond what a ball in the air feels.
            if (pull < 0.3f || pull > 120f)
            {
                return Vector3.zero;
            }

            return Vector3.Cross(heading, (gravityPull / pull)).normalized;
        }

        /// <summary>The axis a ball rolls about along a travel: up crossed with the travel, the horizontal axis
        /// at right angles to it; zero when the ball has not moved sideways.</summary>
        public static Vector3 RollAxis(Vector3 travel)
        {
            var axis = Vector3.Cross(Vector3.up, travel);
            // Purely vertical travel gives no axis, so falling and sinking never roll the ball.
            return axis.sqrMagnitude > 1e-12f ? axis.normalized : Vector3.zero;
        }

        /// <summary>The angle, in radians, a ball turns through rolling a distance: the distance over its
        /// radius.</summary>
        public static float RollAngle(float distance, float radius)
        {
            // The floor on the radius keeps a tiny drawn ball from giving a huge angle.
            return distance / Mathf.Max(0.0001f, radius);
        }
    }
}
