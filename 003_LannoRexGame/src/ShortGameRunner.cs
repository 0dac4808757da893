using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Runs a short-game practice session (putting, chipping or bunker shots):
    /// where the hole is cut, where the ball is put down for each shot, and the
    /// record of each ball played.
    /// </summary>
    public sealed class ShortGameRunner
    {
        private const string LogCategory = "Practice";
        private readonly CoursePlayer _course;
        private readonly HoleController _hole;
        private readonly PlayerTurns _turns;
        private readonly ShotController _controller;
        private ShortGameSetup _setup;
        private ShortGamePlan _plan;
        private readonly System.Random _random;
        private readonly string _session;
        private ShortGameGreenMap _map;
        private HudToast _toast;
        private bool _toastLookedUp;
        private bool _attached;
        private bool _started;
        private Vec3? _spot;
        private double _spotMeters;
        private bool _spotChosen;
        private int _player;
        private int _playedFromSpot;

        // The shot under way, taken when it starts and read when it finishes.
        private bool _shotFromSpot;
        private Vec3 _shotFrom;
        private Vec3 _shotCup;
        private bool _shotMock;
        private ShortGameBall _playingOut;

        // Set after a shot finishes, until the next ball is put down.
        private bool _placePending;

        // Set when the hole is restarted: the ball goes back on the spot once
        // it has stopped moving.
        private bool _replacePending;
        private bool _placing;
        private bool _rebuilding;
        private bool _listeningToPractice;
        private readonly List<Vec3> _rests = new List<Vec3>();
        private readonly Dictionary<int, int> _balls = new Dictionary<int, int>();
        private string _spotWhat = string.Empty;
        private string _lastResult = string.Empty;

        public ShortGameRunner(CoursePlayer course, HoleController hole, PlayerTurns turns,
                               ShotController controller, ShortGameSetup setup)
        {
            _course = course ?? throw new ArgumentNullException(nameof(course));
            _hole = hole;
            _turns = turns;
            _controller = controller;
            // A copy is kept, so later changes to the caller's object do not reach the running
            // drill.
            _setup = (setup ?? throw new ArgumentNullException(nameof(setup))).Clone();
            _setup.Sanitize();
            // Seeded from the tick count, so each session gets different spots.
            _random = new System.Random(Environment.TickCount);
            _session = ShortGameStore.NewSession();
            _plan = new ShortGamePlan(_setup, Units, _random.Next());
        }

        /// <summary>Raised when something the HUD shows changes: a spot taken, a
        /// shot, a finish.</summary>
        public event Action Changed;

        public ShortGameSetup Setup { get { return _setup; } }
        public ShortGameKind Kind { get { return _setup.Kind; } }
        public string Session { get { return _session; } }

        /// <summary>The hole the session is of.</summary>
        public int FirstHole { get { return _setup.HolePlayed; } }

        /// <summary>Where the ball is put down to play.</summary>
        public Vec3? Spot { get { return _spot; } }

        /// <summary>Where the balls have come to rest, most recent last.</summary>
        public IReadOnlyList<Vec3> Rests { get { return _rests; } }

        /// <summary>Whether the spot was taken from where the player moved the ball.</summary>
        public bool SpotChosen { get { return _spotChosen; } }

        /// <summary>True while the ball is waiting to be put down or being put down.</summary>
        public bool BallNotReady { get { return _placePending || _replacePending || _placing || _rebuilding; } }

        public DistanceUnit Units { get { return _course.Units; } }

        /// <summary>The name of a hole number for the running drill: the practice
        /// ground's own name there, HOLE N otherwise.</summary>
        public string HoleName(int hole)
        {
            // HOLE N counts from 1 for a zero-based hole index.
            return _setup.OnPracticeGround ? PracticeGround.HoleName(hole)
                                           : "HOLE " + (hole + 1);
        }

        #region Lifecycle -----------------------------------------------------

        internal void Attach()
        {
            // Attaching twice would subscribe every handler twice.
            if (_attached)
            {
                return;
            }
            _attached = true;

            if (_controller != null)
            {
                _controller.ShotStarted += HandleShotStarted;
                _controller.ShotFinished += HandleShotFinished;
                _controller.BallReady += HandleBallReady;
            }
            if (_hole != null)
            {
                _hole.Restarted += HandleHoleRestarted;
            }
            _course.HoleBuilt += HandleHoleBuilt;

            // The drill hands out the turns itself while it runs.
            if (_turns != null)
            {
                // Turns stay suspended while the drill is attached and are handed back in Detach.
                _turns.TurnsSuspended = true;
            }
        }

        internal void Detach()
        {
            if (!_attached)
            {
                return;
            }
            _attached = false;

            // A ball left while being played out is kept, without a stroke count.
            KeepPlayingOut(null);

            if (_controller != null)
            {
                _controller.ShotStarted -= HandleShotStarted;
                _controller.ShotFinished -= HandleShotFinished;
                _controller.BallReady -= HandleBallReady;
            }
            if (_hole != null)
            {
                _hole.Restarted -= HandleHoleRestarted;
            }
            _course.HoleBuilt -= HandleHoleBuilt;
            if (_turns != null)
            {
                _turns.TurnsSuspended = false;
            }
            ListenToPractice(false);
            _map?.Dispose();
            _map = null;
        }

        /// <summary>Per-frame: starts the drill on the first frame, and puts a
        /// restarted ball back on the spot once it has stopped moving.</summary>
        internal void Tick()
        {
            // Begin runs from the first Tick, not from Attach, so the scene is fully built before
            // the drill starts.
            if (!_started)
            {
                _started = true;
                Begin();
            }
            // With no shot controller there is no movement to wait for, so the ball goes down on
            // the first Tick.
            if (_replacePending && (_controller == null || !_controller.IsBallMoving))
            {
                _replacePending = false;
                PutDown(_player, false);
            }
            _map?.Tick();
        }

        private void Begin()
        {
            // No flyover: the drill starts at once.
            _course.SkipFlyover();
            ListenToPractice(true);

            // The conditions that were selected when the session is opened
            // apply before its first ball, not from the second.
            ApplyConditions();

            _map = new ShortGameGreenMap(this, _course, _hole, _controller);
            NewSpot(settingsChanged: false);
            PutDown(0, fade: false);

            Show(ShortGameText.Title(Kind), SetupLine(), 4f);
            GolfLog.Info(LogCategory,
                "Short game: " + ShortGameText.Title(Kind).ToLowerInvariant() + " on the " +
                HoleName(_course.HoleIndex).ToLowerInvariant() +
                (_setup.OnPracticeGround ? " of the practice ground" : " of " + _course.Course.name) + ", " +
                ShortGameText.Range(_setup, Units).ToLowerInvariant() + ", " +
                ShortGameText.OrderName(_setup.Order).ToLowerInvariant() + ".");
        }

        /// <summary>The chosen set-up as one line, in the same order the Play rows use.</summary>
        private string SetupLine()
        {
            List<string> parts = new List<string>
            {
                ShortGameText.Range(_setup, Units),
                ShortGameText.OrderName(_setup.Order),
            };
            if (_setup.Kind == ShortGameKind.Putting && _setup.Slope != ShortGameSlope.Any)
            {
                parts.Add(ShortGameText.SlopeName(_setup.Slope));
            }
            // Only non-default choices are listed, so the line stays short.
            if (_setup.Kind == ShortGameKind.Chipping && _setup.Lie != ShortGameLie.Any)
            {
                parts.Add(ShortGameText.LieName(_setup.Lie));
            }
            if (_setup.Kind != ShortGameKind.Putting && _setup.Side != ShortGameSide.Any)
            {
                parts.Add(ShortGameText.SideName(_setup.Side) + " SIDE");
            }
            if (_setup.Finish == ShortGameFinish.PlayItOut)
            {
                parts.Add(ShortGameText.FinishName(_setup.Finish));
            }
            return String.Join("   ·   ", parts);
        }
        #endregion

        #region Where the hole is --------------------------------------------

        /// <summary>Where the hole is cut on this green: its own usual pin, a
        /// custom place on the green, or the place that the chosen setting names
        /// in the layout's pin sheet. Null where there is no layout.</summary>
        public Vector2? PinFor(IHoleLayout layout, Vector3 origin)
        {
            if (layout == null)
            {
                return null;
            }
            if (_setup.Pin == ShortGamePin.Usual)
            {
                return layout.UsualPin;
            }
            if (_setup.Pin == ShortGamePin.OnTheMap)
            {
                // A custom place off the green falls back to the usual pin.
                Vector2 place = new Vector2(
                    (float)(_setup.PinX - origin.x), (float)(_setup.PinZ - origin.z));
                // A custom place off the green falls back to the usual pin.
                return layout.SurfaceAt(place.x, place.y) == SurfaceType.Green
                    ? place : layout.UsualPin;
            }
            PinPlace wanted = PlaceOf(_setup.Pin);
            // A pin sheet that throws while being read falls back to the usual pin instead of
            // stopping the drill.
            try
            {
                foreach (PinSpot spot in layout.Pins.Spots)
                {
                    if (spot.Place == wanted)
                    {
                        return new Vector2((float)spot.X, (float)spot.Z);
                    }
                }
            }
            catch (Exception problem)
            {
                GolfLog.Warn(LogCategory,
                    "The green's pin sheet could not be worked out, so the hole is cut at its usual pin: " + problem.Message);
            }
            // Also reached when the sheet has no spot for the wanted place.
            return layout.UsualPin;
        }

        private static PinPlace PlaceOf(ShortGamePin pin)
        {
            switch (pin)
            {
                case ShortGamePin.Front: return PinPlace.Front;
                case ShortGamePin.Middle: return PinPlace.Middle;
                case ShortGamePin.Back: return PinPlace.Back;
                case ShortGamePin.Left: return PinPlace.Left;
                case ShortGamePin.Right: return PinPlace.Right;
                // Any setting without a named place asks for the usual pin.
                default: return PinPlace.Usual;
            }
        }

        /// <summary>A tap on the hole's green moves the hole there during the
        /// drill. Taps elsewhere say why they do nothing.</summary>
        /// <returns>Whether the hole moves.</returns>
        public bool MovePin(Vector3 world)
        {
            if (_hole == null || _hole.Ground == null ||
                _hole.Ground.Sample(world.x, world.z).Surface != SurfaceType.Green)
            {
                Show("Move the hole", "THE HOLE CAN ONLY BE CUT ON THE GREEN.", 2.6f, false);
                return false;
            }
            // The setting is left unchanged while a rebuild, a placing, a moving ball or the
            // course moving on is under way.
            if (BusyForAChange())
            {
                return false;
            }
            ShortGameSetup next = _setup.Clone();
            next.Pin = ShortGamePin.OnTheMap;
            next.PinX = world.x;
            next.PinZ = world.z;
            Apply(next);
            return true;
        }

        /// <summary>Applies new settings between shots. The kind, course and hole
        /// stay; a moved hole rebuilds the station, otherwise a new spot is
        /// taken and the ball is put down on it.</summary>
        public void Apply(ShortGameSetup setup)
        {
            if (setup == null)
            {
                return;
            }
            ShortGameSetup next = setup.Clone();
            // Kind, course and hole come from the running session whatever the new settings say.
            next.Kind = _setup.Kind;
            next.Course = _setup.Course;
            next.Hole = _setup.Hole;
            next.Sanitize();
            // The hole counts as moved when the pin setting changes, or when a custom pin shifts
            // more than 0.01 in X or Z; smaller shifts are treated as the same place.
            bool holeMoved = next.Pin != _setup.Pin
                || (next.Pin == ShortGamePin.OnTheMap
                    && (Math.Abs(next.PinX - _setup.PinX) > 0.01 || Math.Abs(next.PinZ - _setup.PinZ) > 0.01));

            _setup = next;
            ShortGameSession.Change(next);
            _plan = new ShortGamePlan(_setup, Units, _random.Next());
            // A ball being played out is stored, without a stroke count, before the settings
            // change under it.
            KeepPlayingOut(null);

            // The drill's own conditions apply now that it is under way.
            ApplyConditions();

            // The spot is taken again under the new settings.
            _spotChosen = false;
            _playedFromSpot = 0;

            if (holeMoved)
            {
                Rebuild();
                return;
            }

            NewSpot(settingsChanged: true);
            PutDown(_player, fade: true);
            Changed?.Invoke();
        }

        /// <summary>Makes the scene's conditions refresh from the drill's settings.</summary>
        private void ApplyConditions()
        {
            ConditionsController conditions = UnityEngine.Object.FindFirstObjectByType<ConditionsController>();
            if (conditions != null)
            {
                conditions.Refresh();
            }
        }

        /// <summary>Whether the drill may not be changed now: a rebuild or a
        /// placing under way, the ball moving, or the course moving on.</summary>
        private bool BusyForAChange()
        {
            return _rebuilding || _placing ||
                   (_controller != null && _controller.IsBallMoving) ||
                   _course.MovingOn;
        }

        /// <summary>The hole has moved: the station is rebuilt, under the fade
        /// where there is one, and a spot at the same distance is taken again.</summary>
        private void Rebuild()
        {
            _rebuilding = true;
            // The rebuild runs under the fade where it can, so the flag stays set until it
            // actually runs.
            void Build()
            {
                try
                {
                    _course.PlayStation(_course.HoleIndex);
                }
                finally
                {
                    // Cleared in finally so a failed station build does not leave every handler
                    // ignoring events.
                    _rebuilding = false;
                }
                _course.SkipFlyover();
                // The previous distance is reused so moving the hole keeps the ball at about the
                // same range; the plan supplies one only when there is none yet.
                double meters = _spotMeters > 0 ? _spotMeters : _plan.Next();
                NewSpotAt(meters);
                PutDown(_player, fade: false);
                Changed?.Invoke();
            }

            CoursePractice practice = _course.Practice;
            if (practice == null || !practice.MoveUnderFade(Build))
            {
                Build();
            }
        }

        #endregion

        #region The spot ------------------------------------------------------

        /// <summary>Takes a new spot from the plan, unless the order keeps the
        /// current spot and the settings have not changed.</summary>
        private void NewSpot(bool settingsChanged)
        {
            // OneGoAtATime keeps the current spot unless there is none yet or the settings have
            // changed.
            if (_setup.Order != ShortGameOrder.SameSpot || !_spot.HasValue || settingsChanged)
            {
                NewSpotAt(_plan.Next());
            }
        }

        /// <summary>Takes a spot at about <paramref name="meters"/> from the hole;
        /// where nothing fits, the ball stays where it is.</summary>
        private void NewSpotAt(double meters)
        {
            // Cleared before any early return, so a failed search still starts the count afresh.
            _spotChosen = false;
            _playedFromSpot = 0;
            if (_hole == null || _hole.Ground == null || _course.Layout == null)
            {
                return;
            }

            Vec3 cup = _hole.CupPosition;
            Vector2 pin = new Vector2((float)cup.X, (float)cup.Z);
            Vector2 upTheHole = DrillDrops.ApproachDirection(_course.Layout.LineOfPlay, _course.Layout.Pin);
            ShortGameSpots.Ground ground = SearchGround();
            if (!ShortGameSpots.Find(_setup, meters, pin, upTheHole, ground, _random, out ShortGameSpots.Spot found))
            {
                GolfLog.Warn(LogCategory,
                    "No spot for a " + ShortGameText.KindName(Kind).ToLowerInvariant() +
                    " ball " + meters.ToString("F1", CultureInfo.InvariantCulture) +
                    " m from the hole: the ball stays where it is.");
                Show(ShortGameText.Title(Kind),
                    Kind == ShortGameKind.Bunker ? "THERE IS NO SAND NEAR THIS GREEN." : "THERE IS NOWHERE TO PLAY FROM AT THAT DISTANCE.",
                    3f, false);
                // When no spot fits, the previous spot is kept; with none at all, the ball's
                // current place is used.
                _spot = _spot ?? _hole.BallPosition;
                return;
            }

            // The height comes from the ground at the found point, so the ball sits on the
            // surface.
            _spot = new Vec3(found.At.x, _hole.Ground.Sample(found.At.x, found.At.y).Height, found.At.y);
            _spotMeters = found.Meters;
            _spotWhat = Describe(found);

            // Said when the spot does not match what was asked, or falls well
            // short of the asked distance.
            bool shortfall = found.Meters < meters * 0.85;
            if (!found.Matched || shortfall)
            {
                Show(ShortGameText.Title(Kind),
                    ShortGameText.NotFound(_setup, meters, Units), 3.6f, false);
            }
            GolfLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Short game spot {0:F1} m from the hole (asked {1:F1} m){2}{3}.",
                found.Meters, meters,
                Kind == ShortGameKind.Putting
                    ? ", " + ShortGameText.PuttForLog(found.Grade, found.SideFall)
                    : ", on " + found.Surface + (found.Fringe ? " (fringe)" : string.Empty),
                found.Matched ? string.Empty : ", the nearest to what was asked"));
        }

        /// <summary>The surface and slope of a spot as the lie board reads it.</summary>
        private string Describe(ShortGameSpots.Spot spot)
        {
            if (Kind == ShortGameKind.Putting)
            {
                return ShortGameText.Putt(spot.Grade, spot.SideFall);
            }
            if (Kind == ShortGameKind.Bunker)
            {
                return "SAND";
            }
            if (spot.Fringe)
            {
                return "FRINGE";
            }
            return spot.Surface == SurfaceType.Rough ? "ROUGH" : "FAIRWAY";
        }

        /// <summary>The course, asked the way the drill's drops are: its surface,
        /// its height, and where a ball may be placed within its boundary and
        /// clear of its trees.</summary>
        private ShortGameSpots.Ground SearchGround()
        {
            IGround ground = _hole.Ground;
            // A heightfield ground is read directly and shares one drop ground; other ground is
            // sampled per query.
            if (ground is HeightfieldGround field)
            {
                DropGround drop = new DropGround(ground, _hole.InBounds, _hole.Trees);
                return new ShortGameSpots.Ground
                {
                    Surface = field.SurfaceAt,
                    Height = field.HeightAt,
                    Allowed = (x, z) => BallPlacement.Allowed(drop, x, z),
                };
            }
            return new ShortGameSpots.Ground
            {
                Surface = (x, z) => ground.Sample(x, z).Surface,
                Height = (x, z) => ground.Sample(x, z).Height,
                Allowed = (x, z) => BallPlacement.Allowed(new DropGround(ground, _hole.InBounds, _hole.Trees), x, z),
            };
        }

        /// <summary>Puts every player's ball down on the spot and makes the given
        /// player the one to play; under the practice ground's fade when asked
        /// for and there is one, at once otherwise.</summary>
        private void PutDown(int player, bool fade)
        {
            if (!_spot.HasValue || _hole == null)
            {
                return;
            }
            int count = PlayerCount;
            // The player index is kept in range even if the number of players has dropped since it
            // was set.
            player = Mathf.Clamp(player, 0, count - 1);

            void Place()
            {
                _placing = true;
                try
                {
                    PlayerHoleState at = HoleController.PlacedAt(_spot.Value);
                    // Every other player is put on the spot first and the player to play is
                    // activated last, so the active one is the last state set.
                    if (_turns != null && _turns.PlayerCount > 0)
                    {
                        for (int i = 0; i < _turns.PlayerCount; i++)
                        {
                            if (i != player)
                            {
                                _turns.SetState(i, at);
                            }
                        }
                        _turns.Activate(player, at);
                    }
                    else
                    {
                        // Without turns the single hole state takes the ball directly.
                        _hole.ResumeState(at);
                    }
                }
                finally
                {
                    // The flag is cleared even if placing throws, or shot and restart handlers
                    // would stay muted for good.
                    _placing = false;
                }
                _player = player;
                _placePending = false;
                _replacePending = false;
                _lastResult = string.Empty;
                // The distance is taken from where the ball actually lies, which can differ from
                // the asked distance.
                _spotMeters = (_hole.CupPosition - _hole.BallPosition).HorizontalMagnitude;
                Changed?.Invoke();
            }

            CoursePractice practice = _course.Practice;
            // The fade is skipped when not asked for, when there is no practice ground, or when it
            // cannot run; the ball is then placed at once.
            if (!fade || practice == null || !practice.MoveUnderFade(Place))
            {
                Place();
            }
        }

        /// <summary>Subscribes to the practice ground's ball moves, or unsubscribes.</summary>
        private void ListenToPractice(bool on)
        {
            CoursePractice practice = _course.Practice;
            // The flag keeps the handler from being added twice or removed when it was never
            // added; with no practice ground nothing changes.
            if (practice == null || on == _listeningToPractice)
            {
                return;
            }
            _listeningToPractice = on;
            if (on)
            {
                practice.BallMoved += HandlePracticeMoved;
            }
            else
            {
                practice.BallMoved -= HandlePracticeMoved;
            }
        }

        /// <summary>The drill's ball was moved on the practice ground. The player
        /// moving it becomes the one to play, and a ball not yet struck makes its
        /// new place the spot.</summary>
        private void HandlePracticeMoved(int player, bool again)
        {
            // A move caused by the drill placing the ball, or by a rebuild, is not a player's
            // choice of spot.
            if (_placing || _rebuilding || _hole == null)
            {
                return;
            }
            KeepPlayingOut(null);
            _placePending = false;
            _replacePending = false;
            _player = player;

            // Once the ball has been struck, moving it only passes the turn; the spot stays where
            // it was.
            if (_hole.Strokes > 0)
            {
                return;
            }
            _spot = _hole.BallPosition;
            _spotMeters = _hole.DistanceToPin;
            _spotChosen = true;
            _playedFromSpot = 0;
            _spotWhat = DescribeHere();
            Changed?.Invoke();
        }

        /// <summary>What the ball is on where it lies now: the putt's slope on the
        /// green, the fringe for chipping grass next to the green, else its surface.</summary>
        private string DescribeHere()
        {
            Vec3 ball = _hole.BallPosition;
            SurfaceType lie = _hole.Lie;
            Vector2 at = new Vector2((float)ball.X, (float)ball.Z);
            if (lie != SurfaceType.Green)
            {
                ShortGameSpots.Ground near = SearchGround();
                // Chipping grass within 2 of the green reads as fringe.
                return ShortGameSpots.IsChipGrass(lie) && ShortGameSpots.NearGreen(at, near, 2d)
                    ? "FRINGE" : HudText.Surface(lie);
            }
            ShortGameSpots.Ground ground = SearchGround();
            Vec3 cup = _hole.CupPosition;
            ShortGameSpots.Slope(at, new Vector2((float)cup.X, (float)cup.Z), ground,
                ground.Height(cup.X, cup.Z), out double grade, out double sideFall);
            return ShortGameText.Putt(grade, sideFall);
        }
        #endregion

        #region Shots and holings --------------------------------------------

        private void HandleShotStarted(Shot shot, ShotResult result)
        {
            if (_hole == null || result == null)
            {
                return;
            }
            // Zero strokes before the shot means it is played from the spot; this decides whether
            // a new ball record is made when it finishes.
            _shotFromSpot = _hole.Strokes == 0;
            _shotFrom = _hole.BallPosition;
            _shotCup = _hole.CupPosition;

            // A shot that does not qualify for the records is kept as a mock.
            _shotMock = shot == null || !SkillsBests.Qualifies(shot.Source);
        }

        private void HandleShotFinished(Shot shot, ShotResult result)
        {
            if (_hole == null || result == null || _placing || _rebuilding)
            {
                return;
            }

            HoleOutcome outcome = _hole.LastOutcome;
            // Holed needs both the hole's state and the last outcome, so a ball in water or out of
            // bounds is never counted as holed.
            bool holed = _hole.IsHoledOut && outcome == HoleOutcome.HoledOut;

            // Where the ball came to rest: the water or out-of-bounds point,
            // else wherever it stopped.
            bool inTrouble = outcome == HoleOutcome.Water || outcome == HoleOutcome.OutOfBounds;
            Vec3 rest = inTrouble ? result.RestPosition : _hole.BallPosition;

            // Null, not zero, marks a ball in water or out of bounds, so "no distance" stays
            // distinct from "holed".
            double? left = holed ? 0 : inTrouble ? (double?)null : (_shotCup - rest).HorizontalMagnitude;

            if (holed)
            {
                _rests.Add(_shotCup);
            }
            else if (!inTrouble)
            {
                _rests.Add(rest);
            }
            // Only the last 24 resting places are kept; the oldest goes first.
            if (_rests.Count > 24)
            {
                _rests.RemoveAt(0);
            }

            // Only the first stroke from the spot makes a new record; later strokes belong to a
            // ball being played out, or to no ball.
            if (_shotFromSpot)
            {
                ShortGameBall ball = new ShortGameBall
                {
                    player = PlayerName(_player),
                    kind = Kind,
                    session = _session,
                    date = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                    from = (_shotCup - _shotFrom).HorizontalMagnitude,
                    holed = holed,
                    rest = left,

                    // On the green: holed, or at rest on the green out of trouble.
                    onGreen = holed || (!inTrouble && _hole.Lie == SurfaceType.Green),
                    mock = _shotMock,

                    // Only a putt left short of the hole or past it is told apart.
                    past = Kind != ShortGameKind.Putting || holed || inTrouble
                        ? (bool?)null : Past(_shotFrom, _shotCup, rest),
                };

                // The count of balls played by this player goes up only for shots from the spot,
                // which the strip's BALL number reads.
                _balls[_player] = (_balls.TryGetValue(_player, out int done) ? done : 0) + 1;
                // A missed ball in play-it-out is held open instead of stored, and the next ball
                // waits until it is holed or in trouble.
                if (_setup.Finish == ShortGameFinish.PlayItOut && !holed && !inTrouble)
                {
                    _playingOut = ball;
                    Say(ball, outcome);
                    Changed?.Invoke();
                    return;
                }
                // A ball holed at its first stroke in play-it-out still gets a stroke count of 1.
                if (_setup.Finish == ShortGameFinish.PlayItOut && holed)
                {
                    ball.strokes = _hole.Strokes;
                }
                Keep(ball, outcome);
            }
            else if (_playingOut != null)
            {
                // A ball being played out is kept once it is holed or in trouble.
                if (!holed && !inTrouble)
                {
                    Changed?.Invoke();
                    return;
                }
                KeepPlayingOut(holed ? (int?)_hole.Strokes : null, outcome);
            }

            // The next ball is put down only when the controller reports the ball ready.
            _placePending = true;
            Changed?.Invoke();
        }

        /// <summary>Whether the ball came to rest further along the line from
        /// where it was struck than the hole is.</summary>
        private static bool Past(Vec3 from, Vec3 cup, Vec3 rest)
        {
            double dx = cup.X - from.X;
            // Projects the rest point's offset from the cup onto the from-to-cup direction:
            // positive means beyond the hole. E.g. struck from (0,0), cup at (10,0), rest at
            // (11,0.5): (1)(10) + (0.5)(0) = 10 > 0, so past.
            double dz = cup.Z - from.Z;
            // A rest exactly level with the cup across the line gives zero and counts as short,
            // not past.
            return (rest.X - cup.X) * dx + (rest.Z - cup.Z) * dz > 0;
        }

        /// <summary>Keeps a ball that was being played out, with how many shots
        /// it took in all.</summary>
        private void KeepPlayingOut(int? strokes, HoleOutcome outcome = HoleOutcome.None)
        {
            ShortGameBall ball = _playingOut;
            // Cleared before storing, so a second call cannot store the same ball twice.
            _playingOut = null;
            if (ball == null)
            {
                return;
            }
            ball.strokes = strokes;
            Keep(ball, outcome);
        }

        private void Keep(ShortGameBall ball, HoleOutcome outcome)
        {
            ShortGameStore.Add(ball);
            Say(ball, outcome);
            GolfLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Short game ball for {0} from {1:F1} m: {2}{3}{4}.",
                ball.player, ball.from,
                ball.holed ? "holed" : ball.rest.HasValue ? ball.rest.Value.ToString("F2", CultureInfo.InvariantCulture) + " m from the hole" : "in trouble",
                ball.strokes.HasValue ? ", down in " + ball.strokes.Value : string.Empty,
                ball.mock ? " (mock)" : string.Empty));
        }

        private void Say(ShortGameBall ball, HoleOutcome outcome)
        {
            DistanceUnit u = Units;
            string line = ShortGameText.Result(ball, u, outcome == HoleOutcome.OutOfBounds);

            // A ball played out reads as the strokes it took, bar a hole-in-one.
            if (ball.strokes.HasValue && !(ball.holed && ball.strokes.Value == 1))
            {
                line = "DOWN IN " + ball.strokes.Value;
            }
            _lastResult = line;
            if (Several)
            {
                line = _turns.NameOf(_player).ToUpperInvariant() + "   ·   " + line;
            }

            ShortGameBand band = ShortGameRecord.BandFor(
                ShortGameStore.Record.Of(ball.player, Kind, _session), Kind, u, ball.from);
            Show(line, ShortGameText.Today(Kind, band, u), 3.2f,
                good: ball.holed || (ball.strokes.HasValue && ball.strokes.Value <= 2));
        }

        private void HandleBallReady()
        {
            // Ignored unless a shot has finished, so a ball-ready from a placement or a rebuild
            // does not pass the turn.
            if (_placing || _rebuilding || !_placePending)
            {
                return;
            }
            _placePending = false;
            _playedFromSpot++;

            // Turns go round in order and wrap to the first player after the last.
            int next = (_player + 1) % PlayerCount;

            // Once every player has played from the spot, a fresh one is taken
            // unless the order keeps it.
            if (_playedFromSpot >= PlayerCount)
            {
                _playedFromSpot = 0;
                // OneGoAtATime keeps the same spot for every round while one exists.
                if (_setup.Order != ShortGameOrder.SameSpot || !_spot.HasValue)
                {
                    NewSpotAt(_plan.Next());
                }
            }
            PutDown(next, fade: true);
        }

        private void HandleHoleRestarted()
        {
            // A restart before the drill has begun, or one caused by the drill's own placing or
            // rebuilding, is not a player's restart.
            if (_placing || _rebuilding || !_started)
            {
                return;
            }
            // The ball goes back on the spot once it has stopped moving.
            KeepPlayingOut(null);
            // Putting the ball down waits for Tick, which waits until the ball has stopped moving.
            _replacePending = true;
        }

        private void HandleHoleBuilt()
        {
            _rests.Clear();
            _map?.Rebuilt();
        }
        #endregion

        #region The strip -----------------------------------------------------

        /// <summary>The strip's title: the kind of shot and which ball it is.</summary>
        public string StripTitle
        {
            get
            {
                // After a shot, and while a ball is played out, the ball just
                // struck is the one shown; otherwise the next one.
                _balls.TryGetValue(_player, out int played);
                bool inPlay = _placePending || _playingOut != null;
                string ball = ShortGameText.KindName(Kind) + "   ·   BALL " +
                    (inPlay ? Math.Max(1, played) : played + 1);
                return Several ? _turns.NameOf(_player).ToUpperInvariant() + "   ·   " + ball : ball;
            }
        }

        /// <summary>Where the ball is played from and what it lies on; after the
        /// shot, the last result; while played out, the distance left.</summary>
        public string StripWhere
        {
            get
            {
                if (_hole == null)
                {
                    return string.Empty;
                }
                string from = "FROM " + ShortGameText.Distance(_spotMeters, Kind, Units);

                if (_placePending)
                {
                    return string.IsNullOrEmpty(_lastResult) ? from : from + "   ·   " + _lastResult;
                }
                if (_playingOut != null || _hole.Strokes > 0)
                {
                    // Once on the green, the distance left is given as for a putt, whatever kind
                    // the drill is.
                    ShortGameKind measure = Kind == ShortGameKind.Putting || _hole.Lie == SurfaceType.Green
                        ? ShortGameKind.Putting : Kind;
                    return "PLAYING IT OUT   ·   " + ShortGameText.Distance(_hole.DistanceToPin, measure, Units) + " LEFT";
                }
                return !string.IsNullOrEmpty(_spotWhat) ? from + "   ·   " + _spotWhat : from;
            }
        }

        /// <summary>The middle line of the strip: today's record for this
        /// distance where there is one, otherwise the drill's set-up.</summary>
        public string StripRecord
        {
            get
            {
                ShortGameBand band = ShortGameRecord.BandFor(
                    ShortGameStore.Record.Of(PlayerName(_player), Kind, _session), Kind, Units, _spotMeters);
                string today = ShortGameText.Today(Kind, band, Units);
                // With no record yet for this distance, the set-up line is shown instead.
                return string.IsNullOrEmpty(today) ? SetupLine() : today;
            }
        }

        private int PlayerCount
        {
            // There is always at least one player, so the modulo and the clamp never see zero.
            get { return _turns != null && _turns.PlayerCount > 0 ? _turns.PlayerCount : 1; }
        }

        private bool Several
        {
            get { return _turns != null && _turns.IsMultiplayer; }
        }

        private string PlayerName(int player)
        {
            LannoRexApp app = _controller != null ? _controller.App : null;
            PlayerProfile profile = app != null && app.Settings != null ? app.Settings.PlayerAt(player) : null;
            // A missing or blank profile name falls back to "Player N", numbered from 1.
            return profile == null || string.IsNullOrWhiteSpace(profile.name)
                ? "Player " + (player + 1) : profile.name.Trim();
        }

        /// <summary>The name of the player whose turn it is.</summary>
        public string PlayerUpName
        {
            get { return PlayerName(_player); }
        }
        #endregion

        #region The card ------------------------------------------------------

        /// <summary>A short notice over the course view.</summary>
        private void Show(string title, string detail, float seconds, bool good = true)
        {
            // The lookup happens only once; if no toast exists then, notices are dropped for the
            // rest of the session.
            if (_toast == null && !_toastLookedUp)
            {
                _toastLookedUp = true;
                _toast = UnityEngine.Object.FindFirstObjectByType<HudToast>();
            }
            if (_toast != null)
            {
                _toast.Show(title, detail, seconds, good, null);
            }
        }
        #endregion
    }
}
