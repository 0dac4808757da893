/*
 * Simulates one golf shot from launch to rest and returns a ShotResult holding sampled trajectory
 * points, timed events and summary figures. Simulate checks its inputs and gives each call a fresh
 * Run. The Run owns all per-shot state: the clock, the sample schedule, the landing flag and
 * obstacle de-duplication. The BallSimulator itself keeps only the aero model, the surfaces and
 * the options. Execute picks either a launch into flight or a putt; ExecuteFlight steps the arc
 * through obstacle contacts, water skips and bounces, and hands a dying bounce to ExecuteGround,
 * which rolls the ball, can send it back into ExecuteFlight off a ledge, and traces cup laps. Each
 * path that ends the run goes through FinishAt, which writes the rest point and the final
 * distances.
 */
using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// Simulates a ball leaving the stance, through the air, across surfaces and to rest.
    /// </summary>
    /// <remarks>
    /// One shot, terrain and wind produce one trajectory. Nothing sleeps on the calling thread;
    /// a caller that wants to watch the ball move can replay the returned trajectory over
    /// wall-clock time.
    /// </remarks>
    public sealed class BallSimulator
    {
        private readonly IAeroModel _aero;
        private readonly SurfaceSet _surfaces;
        private readonly SimulationOptions _options;

        /// <summary>
        /// Every argument is optional: a null falls back to GolfBallAeroModel,
        /// SurfaceSet.CreateDefault() or new SimulationOptions(), so none of the three fields is
        /// ever null after construction.
        /// </summary>
        public BallSimulator(IAeroModel aero = null, SurfaceSet surfaces = null, SimulationOptions options = null)
        {
            _aero = aero ?? new GolfBallAeroModel();
            _surfaces = surfaces ?? SurfaceSet.CreateDefault();
            _options = options ?? new SimulationOptions();
        }

        /// <summary>Surface properties used to resolve impacts.</summary>
        public SurfaceSet Surfaces { get { return _surfaces; } }

        /// <summary>
        /// A null shot, environment or ground throws ArgumentNullException; a null setup becomes
        /// ShotSetup.Default. A null obstacle field or cup position turns those checks off. Each
        /// call builds a new Run, so no per-shot state carries over from one shot to the next.
        /// </summary>
        public ShotResult Simulate(
            Shot shot,
            ShotSetup setup,
            FlightEnvironment environment,
            IGround ground,
            IObstacleField obstacles = null,
            Vec3? cupPosition = null)
        {
            if (shot == null) throw new ArgumentNullException("shot");
            if (environment == null) throw new ArgumentNullException("environment");
            if (ground == null) throw new ArgumentNullException("ground");

            var run = new Run(this, shot, setup ?? ShotSetup.Default, environment, ground, obstacles, cupPosition);
            return run.Execute();
        }

        /// <summary>
        /// Mutable state for one simulation. Execute is meant to run once per instance, because the
        /// clock, the point and event lists and the landing flag are never reset.
        /// </summary>
        private sealed class Run
        {
            /// <summary>
            /// Extra drop, beyond one step of free fall, that the ground must fall away by before a
            /// rolling ball leaves it as a ledge (see OffALedge).
            /// </summary>
            public const double LedgeDrop = 0.03;
            /// <summary>
            /// A rolling ball that stays within StillReach of a reference point for StillTime
            /// counts as at rest. StillTime also sets how long after a solid hit a slow flying ball
            /// can be judged stuck.
            /// </summary>
            public const double StillReach = 0.002;
            public const double StillTime = 0.3;
            /// <summary>
            /// Ball radius. It turns rolling speed into rolling spin and marks when a cup sample
            /// lies below the rim.
            /// </summary>
            private const double BallRadius = 0.021335;
            /// <summary>
            /// After a cup lap, the cup is ignored until the ball is farther than this horizontally
            /// from the cup point. This keeps a ball that has just left the cup from entering it
            /// again on the next steps.
            /// </summary>
            private const double CupReentryRadius = 0.09667;
            private readonly BallSimulator _owner;
            private readonly Shot _shot;
            private readonly ShotSetup _setup;
            private readonly FlightEnvironment _environment;
            private readonly IGround _ground;
            private readonly IObstacleField _obstacles;
            private readonly Vec3? _cupPosition;
            private readonly SimulationOptions _options;
            private readonly FlightIntegrator _integrator;

            /// <summary>
            /// Trajectory samples and events, in time order. Both lists are handed to ShotResult in
            /// the constructor and are appended to throughout the run.
            /// </summary>
            private readonly List<TrajectoryPoint> _points = new List<TrajectoryPoint>(1024);
            private readonly List<TrajectoryEvent> _events = new List<TrajectoryEvent>(8);
            private readonly ShotResult _result;
            /// <summary>
            /// The clock shared by the flight, ground and cup phases. It is wound back to
            /// interpolated crossing times, so it is not always a whole multiple of TimeStep.
            /// </summary>
            private double _time;
            /// <summary>
            /// When the next regular sample is due. Every AddPoint pushes it one SampleInterval
            /// past the current time.
            /// </summary>
            private double _nextSampleTime;
            /// <summary>
            /// Set once the ball first touches ground, either through RecordLanding or a rolling
            /// putt. Apex and carry bookkeeping are skipped after that.
            /// </summary>
            private bool _hasLanded;
            /// <summary>
            /// The id -1 and a time of negative infinity make sure the first obstacle contact is
            /// never taken as a repeat.
            /// </summary>
            private int _lastObstacleId = -1;
            private double _lastObstacleTime = double.NegativeInfinity;

            public Run(BallSimulator owner, Shot shot, ShotSetup setup,
                FlightEnvironment environment, IGround ground, IObstacleField obstacles,
                Vec3? cupPosition)
            {
                _owner = owner;
                _shot = shot;
                _setup = setup;
                _environment = environment;
                _ground = ground;
                _obstacles = obstacles;
                _cupPosition = cupPosition;
                _options = owner._options;
                _integrator = new FlightIntegrator(owner._aero, environment);
                // The result is created up front with the start position and aim heading, then
                // filled in field by field as the run proceeds.
                _result = new ShotResult(_points, _events, setup.StartPosition, setup.AimHeadingRad);
                _result.CupWasSimulated   = cupPosition.HasValue;
                _result.SimulatedCupPosition = cupPosition;
            }

            public ShotResult Execute()
            {
                Vec3 start = _setup.StartPosition;
                // The surface under the start point is reported on the Launch event.
                SurfaceType startSurface = _ground.Sample(start.X, start.Z).Surface;

                // A putt, or a ball without launch speed, starts on the ground.
                if (_shot.Kind == ShotKind.Putt || _shot.Ball.SpeedMps <= 0)
                {
                    // A putt, or a ball with zero or negative speed, takes the putt path. That
                    // path can still fly if a hop is reported.
                    ExecutePutt(start, startSurface);
                    return _result;
                }

                Vec3 direction, axis;
                // Direction and spin axis come from the ball data and the aim heading. The
                // direction value is used as the initial velocity as it stands.
                LaunchVectors.FromLaunch(_shot.Ball, _setup.AimHeadingRad, out direction, out axis);

                // Negative spin is clamped to zero, so the integrator never starts with a negative
                // rate.
                var flight = new FlightState
                {
                    Position = start,
                    Velocity = direction,
                    SpinRate = Math.Max(0, _shot.Ball.TotalSpinRadPerSec),
                    SpinAxis = axis
                };

                // The launch sample at time 0 is written before any step, which schedules the
                // first regular sample one SampleInterval later.
                AddPoint(flight.Position, flight.Velocity, flight.SpinRate, BallPhase.Flight);
                _events.Add(new TrajectoryEvent(TrajectoryEventType.Launch, 0, start, startSurface, flight.Velocity.Magnitude));

                GroundState groundState;
                // OnGround continues with the roll from the returned ground state, and InWater
                // ends at the splash point. Perched and TimedOut end wherever the flight state was
                // left; after an obstacle hold, that point is already on the ground below the
                // obstacle.
                switch (ExecuteFlight(ref flight, out groundState))
                {
                    case FlightEnd.OnGround: ExecuteGround(groundState); break;
                    case FlightEnd.InWater:  FinishAt(groundState.Position); break;
                    default:                 FinishAt(flight.Position);      break;
                }

                return _result;
            }

            private void ExecutePutt(Vec3 start, SurfaceType startSurface)
            {
                // The rolling direction adds the reported azimuth to the aim heading, and a
                // negative speed is treated as zero.
                double heading = _setup.AimHeadingRad + _shot.Ball.AzimuthRad;
                double speed = Math.Max(0, _shot.Ball.SpeedMps);
                Vec3 velocity = LaunchVectors.HeadingToDirection(heading) * speed;

                Vec3 direction, axis;
                LaunchVectors.FromLaunch(_shot.Ball, _setup.AimHeadingRad, out direction, out axis);
                // Spin is kept only when PuttRules accepts it; otherwise the putt starts with a
                // zero spin vector.
                Vec3 spin = PuttRules.HasTrustedSpin(_shot.Ball)
                    ? axis * _shot.Ball.TotalSpinRadPerSec : Vec3.Zero;

                // Without a reported hop the putt rolls from the start.
                if (!PuttRules.HasTrustedHop(_shot.Ball))
                {
                    // Without a hop the ball counts as landed at the start. Carry position and
                    // landing surface are set there, and the roll begins at once along the flat
                    // heading velocity.
                    AddPoint(start, velocity, spin.Magnitude, BallPhase.Roll);
                    _events.Add(new TrajectoryEvent(TrajectoryEventType.Launch, 0, start, startSurface, speed));
                    _hasLanded = true;
                    _result.CarryPosition = start;
                    _result.LandingSurface = startSurface;
                    ExecuteGround(new GroundState { Position = start, Velocity = velocity, Spin = spin });
                    return;
                }

                // With a hop the putt flies first, using the launch direction as velocity and the
                // accepted spin magnitude, which is zero when the spin was not accepted.
                var flight = new FlightState
                {
                    Position = start,
                    Velocity = direction,
                    SpinRate = spin.Magnitude,
                    SpinAxis = axis
                };

                AddPoint(start, direction, flight.SpinRate, BallPhase.Flight);
                _events.Add(new TrajectoryEvent(TrajectoryEventType.Launch, 0, start, startSurface, speed));

                GroundState groundState;
                switch (ExecuteFlight(ref flight, out groundState))
                {
                    case FlightEnd.OnGround: ExecuteGround(groundState); break;
                    case FlightEnd.InWater:  FinishAt(groundState.Position); break;
                    default:                 FinishAt(flight.Position);      break;
                }
            }

            /// <summary>
            /// Integrates the flight arc until the ball lands, ends up in water, or a limit is hit.
            /// </summary>
            private FlightEnd ExecuteFlight(ref FlightState flight, out GroundState groundState)
            {
                // The loop stops when the shared clock passes MaxFlightTime. Time already spent
                // rolling therefore counts against that limit when flight resumes off a ledge.
                double dt = _options.TimeStep;
                double launchHeight = _setup.StartPosition.Y;
                double maxTime = _options.MaxFlightTime;
                bool flatCarryCaptured = false;
                int consecutiveBounces = 0;
                groundState = new GroundState();

                // Height of the ball above the ground beneath it. It is given to the integrator
                // before each step and refreshed from each step's ground sample.
                double heightAboveGround = flight.Position.Y - _ground.Sample(flight.Position.X, flight.Position.Z).Height;
                // lastSolidHitTime is negative infinity until a solid hit. stuckSince is -1 while
                // the ball is not slow near such a hit, and otherwise holds the time it first
                // became slow.
                double lastSolidHitTime = double.NegativeInfinity;
                double stuckSince = -1;

                while (_time < maxTime)
                {
                    // Copy of the state before the step. It is used to interpolate crossings and
                    // supplies the landing velocity for an obstacle hold, because a contact may
                    // already have changed flight.
                    var previous = flight;

                    _integrator.HeightAboveGround = heightAboveGround;
                    _integrator.Step(ref flight, dt);
                    _time += dt;

                    // An obstacle may hold the ball in mid-air; any other contact is recorded.
                    ObstacleContact contact;
                    // Interact receives the start of the step and may change flight in place. It
                    // returns true only when there was a contact.
                    if (_obstacles != null && _obstacles.Interact(previous.Position, ref flight, out contact))
                    {
                        if (contact.Holds)
                        {
                            // HoldAt drops the ball onto the ground below and zeroes its motion;
                            // Execute then finishes at that point.
                            HoldAt(previous, ref flight, flatCarryCaptured);
                            return FlightEnd.Perched;
                        }

                        RecordObstacle(contact);

                        // Foliage only slows the ball and writes no sample at the contact.
                        if (contact.Kind != ObstacleKind.Foliage)
                        {
                            // A non-foliage contact writes a sample at once, outside the regular
                            // schedule.
                            AddPoint(flight.Position, flight.Velocity, flight.SpinRate, BallPhase.Flight);
                            if (contact.Kind == ObstacleKind.Solid) lastSolidHitTime = _time;
                        }
                    }

                    // A ball that last struck something solid and stays slow for long enough is held there.
                    if (_time - lastSolidHitTime < StillTime && flight.Velocity.Magnitude < _options.PerchedSpeed)
                    {
                        // Both conditions must hold on every step for the timer to keep running;
                        // any step that fails resets it to -1. The ball is perched once
                        // PerchedSeconds pass with the conditions holding the whole time.
                        if (stuckSince < 0) stuckSince = _time;
                        else if (_time - stuckSince >= _options.PerchedSeconds) return FlightEnd.Perched;
                    }
                    else stuckSince = -1;

                    GroundSample below;
                    double heightBefore, fraction;
                    Vec3 interpolatedPosition;
                    double interpolatedSpin;

                    if (!_hasLanded)
                    {
                        // Apex is measured from the launch height, not from the ground, and only
                        // before the first landing.
                        double height = flight.Position.Y - launchHeight;
                        if (height > _result.ApexHeight) _result.ApexHeight = height;

                        // Flat carry is taken the first time the ball descends through the launch
                        // plane. For example, 0.2 above the plane before the step and 0.6 below
                        // after gives a crossing 0.2 / 0.8 = 0.25 of the way along.
                        if (!flatCarryCaptured && flight.Velocity.Y < 0 && previous.Position.Y >= launchHeight && flight.Position.Y < launchHeight)
                        {
                            fraction = Fraction(previous.Position.Y - launchHeight, flight.Position.Y - launchHeight);
                            Vec3 crossing = Vec3.Lerp(previous.Position, flight.Position, fraction);
                            _result.CarryFlatDistance = (crossing - _setup.StartPosition).HorizontalMagnitude;
                            flatCarryCaptured = true;
                        }
                    }

                    // The ground under the end of the step decides whether there is contact. Its
                    // height also feeds the integrator on the next step.
                    below = _ground.Sample(flight.Position.X, flight.Position.Z);
                    double groundHeight = below.Height;
                    heightBefore = flight.Position.Y - groundHeight;
                    heightAboveGround = heightBefore;

                    // If the ball is still above ground, or is moving away from the surface, there
                    // is no contact. A regular sample is written only once SampleInterval has
                    // passed since the last point.
                    if (heightBefore > 0 || Vec3.Dot(flight.Velocity, below.Normal) >= 0)
                    {
                        if (_time >= _nextSampleTime)
                            AddPoint(flight.Position, flight.Velocity, flight.SpinRate, BallPhase.Flight);
                        continue;
                    }

                    // The step crossed the surface: place the impact between the two sample points
                    // rather than snapping it to the nearer one.
                    double previousHeight = previous.Position.Y - _ground.Sample(previous.Position.X, previous.Position.Z).Height;
                    // Both heights are measured from the ground under each end of the step. For
                    // example, 0.3 above before and 0.1 below after gives 0.75, and the clock
                    // moves back by 0.25 of a step to the moment of impact.
                    fraction = Fraction(previousHeight, heightBefore);
                    _time += (fraction - 1) * dt;

                    interpolatedPosition = Vec3.Lerp(previous.Position, flight.Position, fraction);
                    Vec3 impactVelocity  = Vec3.Lerp(previous.Velocity, flight.Velocity, fraction);
                    interpolatedSpin     = previous.SpinRate + (flight.SpinRate - previous.SpinRate) * fraction;

                    below    = _ground.Sample(interpolatedPosition.X, interpolatedPosition.Z);
                    // The interpolated point is moved onto the ground height at its own location,
                    // because the terrain need not follow the straight line between the two
                    // samples.
                    interpolatedPosition = new Vec3(interpolatedPosition.X, below.Height, interpolatedPosition.Z);

                    bool firstLanding = !_hasLanded;
                    if (firstLanding)
                    {
                        // The first touchdown fixes the carry figures. If the launch plane was
                        // never crossed on the way down, for example when landing above it, flat
                        // carry is extrapolated from the impact.
                        RecordLanding(interpolatedPosition, impactVelocity, interpolatedSpin, below);
                        if (!flatCarryCaptured)
                        {
                            _result.CarryFlatDistance = ComputeFlatCarry(
                                interpolatedPosition, impactVelocity, interpolatedSpin, flight.SpinAxis);
                            flatCarryCaptured = true;
                        }
                    }

                    // Water: skip off the surface if shallow and fast, otherwise splash and end.
                    if (below.Surface == SurfaceType.Water && SkipsOffWater(impactVelocity, below.Normal))
                    {
                        // The skip count also caps further skips through SkipsOffWater.
                        _result.WaterSkips++;
                        _events.Add(new TrajectoryEvent(TrajectoryEventType.WaterSkip, _time,
                            interpolatedPosition, below.Surface, impactVelocity.Magnitude));

                        // normalSpeed is positive into the water, and adding the normal times it
                        // removes that part, leaving the along-surface velocity. The skip keeps a
                        // share of that velocity, rebounds a share of the normal speed and adds
                        // lift in proportion to the along-surface speed.
                        double normalSpeed = -Vec3.Dot(impactVelocity, below.Normal);
                        Vec3 tangential = impactVelocity + below.Normal * normalSpeed;
                        Vec3 skipVelocity = tangential * _options.WaterSkipKeep
                            + below.Normal * (normalSpeed * _options.WaterSkipRebound
                                              + tangential.Magnitude * _options.WaterSkipLift);

                        // Each skip keeps 60% of the spin, and flight restarts from the surface
                        // point.
                        AddPoint(interpolatedPosition, skipVelocity, interpolatedSpin * 0.6, BallPhase.Flight);
                        flight = new FlightState
                        {
                            Position = interpolatedPosition,
                            Velocity = skipVelocity,
                            SpinRate = interpolatedSpin * 0.6,
                            SpinAxis = flight.SpinAxis
                        };
                        continue;
                    }

                    if (below.Surface == SurfaceType.Water)
                    {
                        // A splash ends the flight. groundState carries only the position, which
                        // Execute uses to finish.
                        _events.Add(new TrajectoryEvent(TrajectoryEventType.Splash, _time,
                            interpolatedPosition, below.Surface, impactVelocity.Magnitude));
                        groundState = new GroundState { Position = interpolatedPosition };
                        return FlightEnd.InWater;
                    }

                    // Ordinary bounce (or knock-down).
                    consecutiveBounces++;
                    // BounceCount is overwritten with this flight call's count, which is also
                    // checked against MaxBounces.
                    _result.BounceCount = consecutiveBounces;
                    _events.Add(new TrajectoryEvent(TrajectoryEventType.Bounce, _time,
                        interpolatedPosition, below.Surface, impactVelocity.Magnitude));

                    Vec3 newVelocity, newSpin;
                    // Spin goes in as a vector, axis times rate. Resolve returns the departing
                    // velocity and spin vector.
                    BounceModel.Resolve(impactVelocity, flight.SpinAxis * interpolatedSpin,
                        below.Normal, _owner._surfaces.Get(below.Surface), out newVelocity, out newSpin);

                    // reboundSpeed is the speed away from the surface after the bounce;
                    // impactNormalSpeed is the positive speed into it before.
                    double reboundSpeed = Vec3.Dot(newVelocity, below.Normal);
                    double impactNormalSpeed = -Vec3.Dot(impactVelocity, below.Normal);
                    // A skim is a weak rebound after a shallow impact (normal speed below
                    // SkimSlope times the impact speed) on a non-rigid surface; it goes straight
                    // to rolling.
                    bool skimming = reboundSpeed < _options.SkimReboundSpeed
                                  && impactNormalSpeed < impactVelocity.Magnitude * _options.SkimSlope
                                  && !_owner._surfaces.Get(below.Surface).rigid;

                    // On a soft surface a shallow impact drags away part of the speed along it.
                    var surface = _owner._surfaces.Get(below.Surface);
                    // dragging is positive only when the normal share of the impact speed is below
                    // SkipDragSlope. Max(1e-9, ...) avoids dividing by zero. For example, with
                    // SkipDragSlope 0.5, a speed of 20 and a normal speed of 4 give 1 - 4/10 =
                    // 0.6.
                    double dragging = 1 - impactNormalSpeed / Math.Max(1e-9, impactVelocity.Magnitude * _options.SkipDragSlope);
                    if (dragging > 0 && !surface.rigid)
                    {
                        Vec3 inPlane = newVelocity - below.Normal * reboundSpeed;
                        // The along-surface speed loses SkipDragPerResistance × rollingResistance
                        // × dragging of itself, but never more than half. The normal rebound is
                        // left unchanged.
                        double kept = Math.Max(0.5, 1.0 - _options.SkipDragPerResistance
                            * Math.Max(0.0, surface.rollingResistance) * dragging);
                        newVelocity = inPlane * kept + below.Normal * reboundSpeed;
                    }

                    // Bouncing stops on a rebound below MinBounceSpeed, a skim, or reaching
                    // MaxBounces. That final impact sample is marked Roll.
                    bool dying = reboundSpeed < _options.MinBounceSpeed
                              || skimming
                              || consecutiveBounces >= _options.MaxBounces;

                    AddPoint(interpolatedPosition, newVelocity, newSpin.Magnitude,
                        dying ? BallPhase.Roll : BallPhase.Flight);

                    if (dying)
                    {
                        // The roll starts with the normal rebound removed from the velocity, so
                        // the ground phase receives only motion along the surface.
                        groundState = new GroundState
                        {
                            Position = interpolatedPosition,
                            Velocity = newVelocity - below.Normal * reboundSpeed,
                            Spin = newSpin
                        };
                        return FlightEnd.OnGround;
                    }

                    double newSpinRate = newSpin.Magnitude;
                    // Otherwise flight continues from the impact point. A near-zero spin keeps the
                    // previous axis instead of dividing by almost zero.
                    flight = new FlightState
                    {
                        Position = interpolatedPosition,
                        Velocity = newVelocity,
                        SpinRate = newSpinRate,
                        SpinAxis = newSpinRate > 1e-9 ? newSpin / newSpinRate : flight.SpinAxis
                    };
                }

                // Reached only when the clock passes MaxFlightTime.
                return FlightEnd.TimedOut;
            }

            private bool SkipsOffWater(Vec3 velocity, Vec3 normal)
            {
                double speed = velocity.Magnitude;
                double normalSpeed = -Vec3.Dot(velocity, normal);
                // A skip needs skips left under MaxWaterSkips, at least WaterSkipSpeed of speed,
                // motion into the water, and a shallow entry, where the normal speed is below
                // WaterSkipSlope times the speed.
                return _result.WaterSkips < _options.MaxWaterSkips
                    && speed >= _options.WaterSkipSpeed
                    && normalSpeed > 0
                    && normalSpeed < speed * _options.WaterSkipSlope;
            }

            /// <summary>
            /// Ends flight where an obstacle holds the ball, placing it on the ground below.
            /// </summary>
            private void HoldAt(in FlightState previous, ref FlightState flight, bool flatCarryKnown)
            {
                // The hold point is the ground directly below where the contact left the ball.
                GroundSample below = _ground.Sample(flight.Position.X, flight.Position.Z);
                var position = new Vec3(flight.Position.X, below.Height, flight.Position.Z);

                if (!_hasLanded)
                {
                    RecordLanding(position, previous.Velocity, previous.SpinRate, below);
                    if (!flatCarryKnown)
                        _result.CarryFlatDistance = ComputeFlatCarry(position, previous.Velocity, previous.SpinRate, flight.SpinAxis);
                }

                // A hold counts as a bounce and is logged with zero speed.
                _result.BounceCount++;
                _events.Add(new TrajectoryEvent(TrajectoryEventType.Bounce, _time,
                    position, below.Surface, 0));

                // Leaving flight on the ground and still lets Execute finish at this point.
                flight.Position = position;
                flight.Velocity = Vec3.Zero;
                flight.SpinRate = 0;
            }

            /// <summary>
            /// Logs a contact once.
            /// </summary>
            /// <remarks>
            /// A contact with the same obstacle within a quarter of a second of the last one is
            /// not logged again.
            /// </remarks>
            private void RecordObstacle(ObstacleContact contact)
            {
                // SoftFloor contacts are neither logged nor stored as the last contact.
                if (contact.Kind == ObstacleKind.SoftFloor) return;

                // The last id and time are refreshed even on a repeat. A contact that recurs with
                // gaps under 0.25 s therefore stays suppressed for as long as it continues.
                bool duplicate = contact.ObstacleId == _lastObstacleId
                              && _time - _lastObstacleTime < 0.25;
                _lastObstacleId = contact.ObstacleId;
                _lastObstacleTime = _time;
                if (duplicate) return;

                // Inflatables are logged as their own event and not counted as hits.
                if (contact.Kind == ObstacleKind.Inflatable)
                {
                    // Inflatable events are labelled Fairway and leave every hit counter
                    // unchanged.
                    _events.Add(new TrajectoryEvent(TrajectoryEventType.Inflatable, _time,
                        contact.Position, SurfaceType.Fairway, contact.SpeedBefore));
                    return;
                }

                // Every other logged contact adds to ObstacleHits. Flagstick events are labelled
                // Green and the rest Rough, and a contact that is neither solid nor a flagstick is
                // logged as a Knock.
                bool solid = contact.Kind == ObstacleKind.Solid;
                bool flagstick = contact.Kind == ObstacleKind.Flagstick;
                _result.ObstacleHits++;
                if (solid) _result.SolidHits++;
                if (flagstick) _result.FlagstickHits++;
                TrajectoryEventType type = flagstick ? TrajectoryEventType.Flagstick
                    : solid ? TrajectoryEventType.Obstacle : TrajectoryEventType.Knock;
                _events.Add(new TrajectoryEvent(type, _time, contact.Position,
                    flagstick ? SurfaceType.Green : SurfaceType.Rough, contact.SpeedBefore));
            }

            /// <summary>Rolls the ball along the ground until it comes to rest.</summary>
            private void ExecuteGround(GroundState state)
            {
                double dt = _options.TimeStep;
                // The limit is counted from the start of this roll, so each ground phase gets its
                // own MaxGroundTime.
                double maxGroundTime = _time + _options.MaxGroundTime;
                SurfaceType surface = _ground.Sample(state.Position.X, state.Position.Z).Surface;
                // While firstLap is true, the cup check is armed.
                bool firstLap = true;
                _events.Add(new TrajectoryEvent(TrajectoryEventType.RollStart, _time,
                    state.Position, surface, state.Velocity.Magnitude));

                // Motion beyond StillReach from this point means the ball has moved.
                Vec3 reference = state.Position;
                double referenceTime = _time;

                while (_time < maxGroundTime)
                {
                    var previousState = state;
                    Vec3 previousPosition = state.Position;
                    // GroundMotion.Step advances state in place and reports the surface. A false
                    // return ends the roll at once, before any ledge, obstacle or cup check.
                    bool moving = GroundMotion.Step(ref state, _ground, _owner._surfaces,
                                                    _environment.Gravity, _options.RestSpeed, dt, out surface);
                    _time += dt;

                    if (!moving) break;

                    // Off a ledge into free flight, only when the ground drops away below the line
                    // the ball was on and it still has speed to leave with.
                    FlightState leaving;
                    // Running off a ledge hands the ball to a new flight. However that flight ends
                    // also ends the run, so this roll returns straight away.
                    if (OffALedge(previousState, state, dt, out leaving))
                    {
                        AddPoint(leaving.Position, leaving.Velocity, leaving.SpinRate, BallPhase.Flight);
                        GroundState after;
                        switch (ExecuteFlight(ref leaving, out after))
                        {
                            case FlightEnd.OnGround: ExecuteGround(after); return;
                            case FlightEnd.InWater:  FinishAt(after.Position); return;
                            default:                 FinishAt(leaving.Position); return;
                        }
                    }

                    // Comparing the event count afterwards tells whether RollAgainstObstacles
                    // logged a contact on this step.
                    int eventsBeforeObstacle = _events.Count;
                    if (_obstacles != null) RollAgainstObstacles(previousPosition, ref state);
                    if (_cupPosition.HasValue)
                    {
                        Vec3 cup = _cupPosition.Value;
                        // Once the ball is outside CupReentryRadius after a lap, the cup check is
                        // armed again.
                        if (!firstLap && (state.Position - cup).HorizontalMagnitude > CupReentryRadius)
                            firstLap = true;

                        // A step that already met an obstacle is not checked against the cup.
                        if (firstLap && _events.Count == eventsBeforeObstacle
                            && CupDynamics.TryEnter(previousPosition, state.Position, cup,
                                out double overshoot))
                        {
                            // overshoot is the fraction of the step at which the cup was entered.
                            // The clock moves back to that moment; for example, 0.4 moves it back
                            // 0.6 of a step.
                            firstLap = false;
                            _time -= (1 - overshoot) * dt;

                            // The state at the rim is interpolated between the two ends of the
                            // step by the same fraction.
                            GroundState crossing = new GroundState
                            {
                                Position = Vec3.Lerp(previousPosition, state.Position, overshoot),
                                Velocity = Vec3.Lerp(previousState.Velocity, state.Velocity, overshoot),
                                Spin     = Vec3.Lerp(previousState.Spin, state.Spin, overshoot)
                            };

                            // Trace returns samples timed from the crossing, plus a duration, an
                            // exit state and an outcome.
                            var lap = CupDynamics.Trace(crossing, cup, _environment.Gravity,
                                dt, _options.SampleInterval);
                            _result.CupOutcome = lap.ResultKind;

                            _events.Add(new TrajectoryEvent(TrajectoryEventType.CupRim, _time,
                                crossing.Position, SurfaceType.Green, crossing.Velocity.Magnitude));

                            // CupEntry marks the first sample on the cup wall or more than one
                            // ball radius below the cup point. Samples are added with zero spin
                            // and bypass AddPoint, so the sample schedule is not moved until the
                            // lap is done.
                            bool wallNoted = false;
                            foreach (var s in lap.Samples)
                            {
                                if (!wallNoted && (s.Phase == BallPhase.CupWall
                                    || s.Position.Y < cup.Y - BallRadius))
                                {
                                    _events.Add(new TrajectoryEvent(TrajectoryEventType.CupEntry,
                                        _time + s.Time, s.Position, SurfaceType.Green, s.Velocity.Magnitude));
                                    wallNoted = true;
                                }
                                _points.Add(new TrajectoryPoint(_time + s.Time, s.Position,
                                    s.Velocity, 0, s.Phase));
                            }

                            // The clock jumps past the lap and rolling resumes from its exit
                            // state, with the next regular sample one interval later.
                            _time += lap.Duration;
                            state = lap.ExitState;
                            _nextSampleTime = _time + _options.SampleInterval;

                            // A captured ball ends the run at the lap's exit position.
                            if (lap.Captured)
                            {
                                _events.Add(new TrajectoryEvent(TrajectoryEventType.CupBottom,
                                    _time, state.Position, SurfaceType.Green, 0));
                                _result.CupCaptureTime = _time;
                                FinishAt(state.Position);
                                return;
                            }
                            // A lip-out is logged, the roll continues, and the cup stays disarmed
                            // until the ball leaves CupReentryRadius.
                            if (lap.ResultKind == CupDynamics.Outcome.RimLipOut
                                || lap.ResultKind == CupDynamics.Outcome.HoleLipOut)
                            {
                                _events.Add(new TrajectoryEvent(TrajectoryEventType.CupLipOut,
                                    _time, state.Position, SurfaceType.Green, state.Velocity.Magnitude));
                            }
                            // Free - the ground roll continues from the new state.
                        }
                    }

                    // Standing water: the ball comes to rest in it.
                    if (_ground.Sample(state.Position.X, state.Position.Z).Surface == SurfaceType.Water)
                    {
                        // A ball rolling onto water comes to rest in it, and the run finishes
                        // there.
                        _events.Add(new TrajectoryEvent(TrajectoryEventType.Splash, _time,
                            state.Position, SurfaceType.Water, state.Velocity.Magnitude));
                        break;
                    }

                    // The ball is done once it has not left a small neighbourhood for a while.
                    if ((state.Position - reference).Magnitude > StillReach)
                    {
                        // Moving beyond StillReach resets the reference point and timer. For
                        // example, a ball that stays within reach of its reference from t = 5.0
                        // stops at the first step at or after t = 5.3.
                        reference = state.Position;
                        referenceTime = _time;
                    }
                    else if (_time - referenceTime >= StillTime)
                    {
                        break;                       // at rest
                    }

                    // A regular roll sample is written once SampleInterval has passed.
                    if (_time >= _nextSampleTime)
                        AddPoint(state.Position, state.Velocity, state.Spin.Magnitude, BallPhase.Roll);
                }

                // Set only when the time ran out while the ball was still faster than RestSpeed.
                _result.GroundTimeLimitReached = _time >= maxGroundTime
                    && state.Velocity.Magnitude > _options.RestSpeed;
                FinishAt(state.Position);
            }

            /// <summary>
            /// Detects the ball running off a ledge: the ground drops away below the roll line
            /// by more than a step of gravity while it still has speed.
            /// </summary>
            private bool OffALedge(GroundState prior, GroundState now, double dt, out FlightState flight)
            {
                flight = default(FlightState);

                // Expected height after one step of free fall from the prior state, with Gravity
                // taken as a positive magnitude. For example, at height 1.0 with no vertical
                // speed, dt 0.01 and gravity 9.81, expected is about 0.99951, and the ball leaves
                // if its new height is below about 0.96951.
                double expected = prior.Position.Y + prior.Velocity.Y * dt
                                - 0.5 * _environment.Gravity * dt * dt;
                // A ball slower than RestSpeed never leaves a ledge.
                if (now.Position.Y >= expected - LedgeDrop || prior.Velocity.Magnitude < _options.RestSpeed)
                    return false;

                double spinRate = prior.Spin.Magnitude;
                // Flight starts at the expected height, above the ground, with one step of gravity
                // added to the velocity. With no spin, the axis falls back to Vec3.Right.
                flight = new FlightState
                {
                    Position = new Vec3(now.Position.X, expected, now.Position.Z),
                    Velocity = prior.Velocity + new Vec3(0, -_environment.Gravity * dt, 0),
                    SpinRate = spinRate,
                    SpinAxis = spinRate > 1e-9 ? prior.Spin / spinRate : Vec3.Right
                };
                return true;
            }

            /// <summary>
            /// Keeps a ball on the ground pressed against a wall from slipping through it.
            /// </summary>
            private void RollAgainstObstacles(Vec3 before, ref GroundState state)
            {
                // The ground state is wrapped as spinless flight so the same Interact call can be
                // used.
                var flight = new FlightState
                {
                    Position = state.Position,
                    Velocity = state.Velocity,
                    SpinRate = 0,
                    SpinAxis = Vec3.Right
                };

                ObstacleContact contact;
                if (!_obstacles.Interact(before, ref flight, out contact)) return;
                // Foliage is ignored while rolling.
                if (contact.Kind == ObstacleKind.Foliage) return;

                // The pushed position is set onto the ground and the velocity projected onto the
                // surface plane, keeping the ball rolling on the terrain.
                GroundSample ground = _ground.Sample(flight.Position.X, flight.Position.Z);
                state.Position = new Vec3(flight.Position.X, ground.Height, flight.Position.Z);
                state.Velocity = flight.Velocity
                    - ground.Normal * Vec3.Dot(flight.Velocity, ground.Normal);
                // KeepsRoll sets spin for rolling without slipping, of magnitude speed /
                // BallRadius, for example 1 m/s to about 46.9 rad/s. Otherwise the spin is
                // cleared.
                state.Spin = contact.KeepsRoll
                    ? Vec3.Cross(ground.Normal, state.Velocity) / BallRadius
                    : Vec3.Zero;
                // The contact goes through the same de-duplication as in flight, and a Roll sample
                // is written at the contact.
                RecordObstacle(contact);
                AddPoint(state.Position, state.Velocity, state.Spin.Magnitude, BallPhase.Roll);
            }

            private void RecordLanding(Vec3 position, Vec3 velocity, double spinRate, GroundSample sample)
            {
                _hasLanded = true;
                // Carry is the horizontal distance from the start. Offline is the signed component
                // along the aim's right-hand direction.
                Vec3 offset = position - _setup.StartPosition;
                _result.CarryPosition = position;
                _result.CarryDistance = offset.HorizontalMagnitude;
                _result.CarryOffline = Vec3.Dot(offset, LaunchVectors.HeadingToRight(_setup.AimHeadingRad));
                _result.FlightTime = _time;
                _result.LandingSpeed = velocity.Magnitude;
                _result.LandingSpinRate = spinRate;
                // The landing angle is measured from the horizontal and is positive for a
                // descending ball.
                _result.LandingAngleRad = Math.Atan2(-velocity.Y, velocity.HorizontalMagnitude);
                _result.LandingSurface = sample.Surface;
            }

            /// <summary>
            /// Carry to the horizontal plane through the launch point, found by continuing the arc
            /// from the landing state until it drops below that plane.
            /// </summary>
            private double ComputeFlatCarry(Vec3 position, Vec3 velocity, double spinRate, Vec3 spinAxis)
            {
                // Continues the arc past the landing point as if no ground were there. This gives
                // the carry where the ball would have fallen through the launch plane.
                double launchHeight = _setup.StartPosition.Y;

                var probe = new FlightState
                {
                    Position = position,
                    Velocity = velocity,
                    SpinRate = spinRate,
                    SpinAxis = spinAxis
                };

                double dt = _options.TimeStep;

                for (double t = 0; t < _options.MaxFlightTime; t += dt)
                {
                    var before = probe;

                    // The integrator sees the height of the probe above the launch plane.
                    _integrator.HeightAboveGround = probe.Position.Y - launchHeight;

                    // This shares the run's integrator. ExecuteFlight sets HeightAboveGround again
                    // before its next step, so the probe's value does not carry over.
                    _integrator.Step(ref probe, dt);

                    // First step that ends below the launch plane.
                    if (probe.Position.Y < launchHeight)
                    {
                        // If the probe already starts below the plane, Fraction returns 0 and the
                        // crossing is the start of the step.
                        double fraction = Fraction(before.Position.Y - launchHeight, probe.Position.Y - launchHeight);
                        Vec3 crossing = Vec3.Lerp(before.Position, probe.Position, fraction);
                        return (crossing - _setup.StartPosition).HorizontalMagnitude;
                    }
                }

                // With no crossing within MaxFlightTime, the horizontal distance of the landing
                // point is used instead.
                return (position - _setup.StartPosition).HorizontalMagnitude;
            }

            private void FinishAt(Vec3 position)
            {
                SurfaceType finalSurface = _ground.Sample(position.X, position.Z).Surface;
                Vec3 offset = position - _setup.StartPosition;
                Vec3 downrange = LaunchVectors.HeadingToDirection(_setup.AimHeadingRad);

                // The rest sample and Rest event are written here, so each path that reaches
                // FinishAt ends with them.
                AddPoint(position, Vec3.Zero, 0, BallPhase.Rest);
                _events.Add(new TrajectoryEvent(TrajectoryEventType.Rest, _time,
                    position, finalSurface, 0));

                _result.RestPosition = position;
                _result.RestSurface = finalSurface;
                _result.TotalDistance = offset.HorizontalMagnitude;
                _result.TotalOffline = Vec3.Dot(offset, LaunchVectors.HeadingToRight(_setup.AimHeadingRad));
                // Roll distance is the movement from carry to rest projected on the aim direction,
                // so a ball that rolls back from its landing gives a negative value.
                _result.RollDistance = _hasLanded ? Vec3.Dot(position - _result.CarryPosition, downrange) : 0;
                _result.TotalTime = _time;

                // A ball that never landed has its carry at its rest position.
                if (!_hasLanded)
                {
                    _result.CarryPosition = position;
                    _result.CarryDistance = _result.TotalDistance;
                    _result.CarryFlatDistance = _result.TotalDistance;
                    _result.CarryOffline = _result.TotalOffline;
                    _result.FlightTime = _time;
                    _result.LandingSurface = finalSurface;
                }
            }

            private void AddPoint(Vec3 position, Vec3 velocity, double spinRate, BallPhase phase)
            {
                // Every point, event samples included, pushes back the next regular sample by one
                // SampleInterval.
                _points.Add(new TrajectoryPoint(_time, position, velocity, spinRate, phase));
                _nextSampleTime = _time + _options.SampleInterval;
            }

            /// <summary>
            /// How far along a crossed step a surface lies, as the fraction of the distance
            /// travelled that has been completed when the crossing is reached.
            /// </summary>
            /// <param name="before">Height above the surface before the step. Must be above it.</param>
            /// <param name="after">Height above the surface after the step. Normally below it.</param>
            private static double Fraction(double before, double after)
            {
                // Returns 0 when the start is not above the surface or the step does not descend,
                // and is capped at 1.
                if (before <= 0) return 0;
                double drop = before - after;
                if (drop <= 1e-12) return 0;
                return Math.Min(1, before / drop);
            }

            /// <summary>
            /// Perched comes from an obstacle hold or a ball stuck after a solid hit; TimedOut
            /// comes from the clock limit. Both are finished at the current flight position.
            /// </summary>
            private enum FlightEnd
            {
                TimedOut,
                OnGround,
                InWater,
                Perched
            }
        }
    }
}
