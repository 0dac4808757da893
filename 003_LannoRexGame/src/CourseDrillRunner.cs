using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Runs one drill (a <see cref="DrillGame"/>) on the course. Each station's
    /// ball is put down on its hole, and each finished <see cref="ShotResult"/>
    /// is measured and scored. The attempts are written into a CSV.
    /// </summary>
    public sealed class CourseDrillRunner
    {
        private const string LogCategory = "Drill";
        private readonly CoursePlayer _course;
        private readonly HoleController _hole;
        private readonly PlayerTurns _turns;
        private readonly ShotController _controller;
        private readonly DrillSetup _setup;
        private readonly IReadOnlyList<DrillStation> _plan;
        private HudToast _toast;
        private bool _toastLookedUp;
        private ClubSelection _clubs;
        private bool _clubsLookedUp;
        private bool _attached;
        private bool _started;
        private bool _building;
        private bool _placing;
        private bool _placePending;
        private bool _replacePending;
        private DrillStation _dropStation;
        private Vec3 _drop;
        private string _exportPath;
        private Material _paint;
        private GameObject _furniture;
        private DrillStation _furnishedStation;
        private Vec3 _furnishedDrop;
        private DistanceUnit _furnishedUnit;
        private string _clubAtLaunch = string.Empty;

        public CourseDrillRunner(
            CoursePlayer course,
            HoleController hole,
            PlayerTurns turns,
            ShotController controller,
            DrillSetup setup)
        {
            _course = course ?? throw new ArgumentNullException(nameof(course));
            _hole = hole;
            _turns = turns;
            _controller = controller;
            _setup = setup ?? throw new ArgumentNullException(nameof(setup));
            // The plan is built once here; PlayAgain and a restart after a player change reuse it,
            // while DrillGame.RemoveCurrentStation acts on each game started from it.
            _plan = DrillPlan.Build(setup.Kind, 10);
        }

        /// <summary>The game changed: a ball was struck, a rest was measured, a station started. (ui)</summary>
        public event Action Changed;

        public DrillKind Kind => _setup.Kind;
        public DrillSetup Setup => _setup;
        public DrillGame Game { get; private set; }

        /// <summary>The station the current player's ball waits on (the plan's first before the game starts).</summary>
        public DrillStation Station => Game != null ? Game.Current : (_plan.Count > 0 ? _plan[0] : null);
        public bool IsRunning => Game != null && !Game.IsOver;
        public bool IsOver => Game != null && Game.IsOver;
        /// <summary>The shot just measured, waiting for Confirm before the next ball is put down.</summary>
        public bool WaitingForNext { get; private set; }
        /// <summary>
        /// The drill is running but the ball is being put down, or waits for
        /// the next one. (ui)
        /// </summary>
        public bool BallNotReady =>
            IsRunning && (_placePending || _replacePending || _placing || _building || WaitingForNext);

        /// <summary>The attempt just measured (for the HUD). Null before the first one.</summary>
        public DrillAttempt LastAttempt { get; private set; }
        /// <summary>What the last attempt measured, in plain words.</summary>
        public string LastFeedback { get; private set; }
        /// <summary>The hole of the plan's first station (0 when the plan is empty).</summary>
        public int FirstHole => _plan.Count > 0 ? _plan[0].Hole : 0;

        /// <summary>The name of practice hole <paramref name="hole"/>.</summary>
        public static string HoleName(int hole) => PracticeGround.HoleName(hole);

        /// <summary>Full CSV path once the run has been saved, else null.</summary>
        public string ExportPath => _exportPath;
        /// <summary>Where the current station's ball is dropped.</summary>
        public Vec3 DropPosition => _drop;
        /// <summary>Yards or metres, from the course.</summary>
        public DistanceUnit Units => _course.Units;

        // --- Wiring ---

        internal void Attach()
        {
            // Attaching twice would subscribe every handler twice, so a second call returns.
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
            // A drill has no scorecard and no rounds: the turn bookkeeping is
            // benched for its length so nothing is marked done by accident.
            if (_turns != null)
            {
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
            // The run is saved before the handlers are removed, so an attempt in progress is still
            // written.
            SaveResults();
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
            ClearFurniture();
            if (_paint != null)
            {
                UnityEngine.Object.Destroy(_paint);
            }
            _paint = null;
        }

        /// <summary>
        /// Called every frame from the player: the first frame sets up the
        /// first station, and the keys advance the drill.
        /// </summary>
        internal void Tick()
        {
            // The first frame only begins the run. Keys and pending replacements are handled from
            // the next frame on.
            if (!_started)
            {
                _started = true;
                Begin();
                return;
            }
            // After a hole restart, the ball is put down again once the
            // previous one has stopped moving.
            if (_replacePending && (_controller == null || !_controller.IsBallMoving))
            {
                _replacePending = false;
                if (IsRunning && !WaitingForNext)
                {
                    PlaceCurrent();
                }
            }
            var confirm = !GameInput.HotkeysBlocked && !GameInput.CinematicActive
                          && GameControls.Pressed(GameAction.Confirm);
            if (WaitingForNext && confirm)
            {
                // The current frame is stamped so this Confirm press counts as used by the drill.
                GameInput.KeysTakenAtFrame = UnityEngine.Time.frameCount;
                Next();
            }
        }

        private void Begin()
        {
            // A drill opens without the flyover.
            _course.SkipFlyover();
            StartGame();
            if (Game.Stations.Count == 0)
            {
                GolfLog.Warn(LogCategory, DrillText.Title(Kind) + " has no station on " + _course.Course.name + ".");
                return;
            }
            var toast = Toast;
            if (toast != null)
            {
                toast.Show(DrillText.Title(Kind),
                    Game.Stations.Count + (Game.Stations.Count == 1 ? " STATION" : " STATIONS") + "   ·   " +
                    DrillText.Rule(Kind).Replace(" · ", "   ·   ").ToUpperInvariant(),
                    highlight: true);
            }
            GolfLog.Info(LogCategory, DrillText.Title(Kind) + " on the " + HoleName(FirstHole).ToLowerInvariant() + ": " +
                         Game.Stations.Count + " stations, " + Game.PlayerCount +
                         (Game.PlayerCount == 1 ? " player, " : " players, ") + Game.BallsPerStation + " a station.");
        }

        private void StartGame()
        {
            // The player count comes from the turns first, then from the app, and last from the
            // setup with a minimum of 1. This means a run always has at least one player.
            var players = _turns != null && _turns.PlayerCount > 0
                ? _turns.PlayerCount
                : (_controller != null && _controller.App != null
                    ? _controller.App.PlayerCount
                    : Math.Max(1, _setup.Players));
            // A new game resets the run's state. _exportPath is cleared so the next save creates a
            // new CSV.
            Game = new DrillGame(Kind, _plan, players, _setup.BallsPerStation);
            _exportPath = null;
            LastAttempt = null;
            LastFeedback = null;
            WaitingForNext = false;
            _placePending = false;
            _replacePending = false;
            _dropStation = null;
            PlaceCurrent();
            Changed?.Invoke();
        }

        /// <summary>Leaves "that's measured", for the next ball.</summary>
        public void Next()
        {
            if (!WaitingForNext)
            {
                return;
            }
            WaitingForNext = false;
            PlaceCurrent();
            Changed?.Invoke();
        }

        /// <summary>Saves the run and starts it again.</summary>
        public void PlayAgain()
        {
            SaveResults();
            StartGame();
        }

        /// <summary>Writes the run's CSV now; returns its full path.</summary>
        public string ExportCsv()
        {
            SaveResults();
            return _exportPath;
        }

        /// <summary>
        /// Puts the current station's ball down, each on its turn. If the players
        /// changed since the run was set up, the run cannot be resumed; it starts
        /// again, in plain words.
        /// </summary>
        private void PlaceCurrent()
        {
            if (Game == null)
            {
                return;
            }
            // A run is sized for a fixed number of players. If the turn count no longer matches,
            // the run restarts instead of indexing players it does not have.
            if (_turns != null && _turns.PlayerCount > 0 && _turns.PlayerCount != Game.PlayerCount)
            {
                GolfLog.Info(LogCategory, "The players changed: the drill starts again.");
                var t = Toast;
                if (t != null)
                {
                    t.Show("Players changed", "THE DRILL STARTS AGAIN.", seconds: 2.6f, highlight: false);
                }
                StartGame();
                return;
            }

            // Find this station's hole and its lie. A station whose lie cannot
            // be found is left out, and the next one is tried.
            for (int guard = 0; !Game.IsOver && guard++ < 64;)
            {
                var station = Game.Current;
                if (_course.HoleIndex != station.Hole || _course.Layout == null)
                {
                    // While the hole is being built, ball and shot events raised by the build are
                    // ignored by the handlers. The finally block clears the flag even if
                    // PlayStation throws.
                    _building = true;
                    try
                    {
                        _course.PlayStation(station.Hole);
                    }
                    finally
                    {
                        _building = false;
                    }
                    // A rebuilt hole means the drop found earlier no longer matches the ground, so
                    // the station is resolved again.
                    _dropStation = null;
                }
                // The station's drop is already resolved on this hole, so _drop is kept. Without
                // this, every extra ball on the same lie would search for its drop again.
                if (ReferenceEquals(_dropStation, station))
                {
                    break;
                }
                if (!ResolveDrop(station, out _drop))
                {
                    GolfLog.Warn(LogCategory, "No place for station " + (station.Index + 1) + " (" + station.Drop +
                                              ") on hole " + (station.Hole + 1) + ": left out.");
                    // RemoveCurrentStation returning false means no further station can be tried,
                    // so the loop stops; IsOver below decides whether the run finishes.
                    if (Game.RemoveCurrentStation())
                    {
                        continue;
                    }
                    break;
                }
                _dropStation = station;
                break;
            }
            if (Game.IsOver)
            {
                Finish();
                return;
            }

            var lie = Game.Current;
            // A ball on the tee is the hole's own opening ball; every other
            // lie is placed.
            var state = new PlayerHoleState
            {
                Ball = _drop,
                Strokes = 0,
                HoledOut = false,
                Placed = lie.Drop != DrillDropKind.Tee,
            };
            // HandleShotFinished and HandleBallReady skip events while this flag is set, so
            // setting the state cannot score a shot or start a second placement. It is cleared in
            // finally.
            _placing = true;
            try
            {
                // Every player gets the same fresh lie, so whoever plays next starts from the
                // station. Only then is the current player made active with it.
                if (_turns != null && _turns.PlayerCount > 0)
                {
                    for (int p = 0; p < _turns.PlayerCount; p++)
                    {
                        _turns.SetState(p, state);
                    }
                    _turns.Activate(Game.CurrentPlayer, state);
                }
                else if (_hole != null)
                {
                    _hole.ResumeState(state);
                }
            }
            finally
            {
                _placing = false;
            }
            // A tee drop is taken back from where the hole actually put the ball.
            if (lie.Drop == DrillDropKind.Tee && _hole != null)
            {
                _drop = _hole.BallPosition;
            }
            if (_hole != null)
            {
                // The lie's distance is the flat distance to the cup, measured from the final
                // drop.
                lie.Measure((_hole.CupPosition - _drop).HorizontalMagnitude);
            }
            Furnish(lie);
            // These drills keep their markings hidden until the first shot.
            if (Kind == DrillKind.WedgeMatrix || Kind == DrillKind.ApproachChallenge)
            {
                ShowFurniture(false);
            }
            _placePending = false;
            _replacePending = false;
            _clubAtLaunch = string.Empty;
            // The club is chosen last, after the ball and markings are in place.
            SelectStationClub();
        }

        /// <summary>
        /// Puts a range cell's own club in the player's hands at the lie. The
        /// player can still switch clubs; the shot is recorded with the club
        /// actually used.
        /// </summary>
        private void SelectStationClub()
        {
            var station = Game != null ? Game.Current : null;
            // Range cells only.
            if (!IsRunning || station == null || !station.IsCell) return;
            var clubs = Clubs;
            var club = ClubSet.Find(station.ClubCode);
            if (clubs != null && club != null) clubs.Select(club);
        }

        /// <summary>
        /// The station's lie, in world meters. False: the ground there cannot be
        /// measured, and the station is skipped.
        /// </summary>
        private bool ResolveDrop(DrillStation station, out Vec3 world)
        {
            world = Vec3.Zero;
            if (station.Drop == DrillDropKind.Tee)
            {
                return true;
            }
            if (!LocateDrop(station, out var local))
            {
                return false;
            }
            // The terrain's local point is lifted onto the ground with no extra height, giving a
            // world position.
            world = RuntimeHoleBuilder.OnTerrain(_course.Built.Terrain, local, 0f).ToVec3();
            return true;
        }

        /// <summary>
        /// Where a lie is, in the terrain's local horizontal plane, tested
        /// against the course ground's surfaces.
        /// </summary>
        private bool LocateDrop(DrillStation station, out Vector2 local)
        {
            local = Vector2.zero;
            var layout = _course.Layout;
            var built = _course.Built;
            if (layout == null || built == null || built.Terrain == null || built.Course == null)
            {
                return false;
            }
            var ground = built.Course.Ground;
            var origin = built.Terrain.transform.position;
            // DrillDrops works in terrain-local coordinates, so the terrain origin is added back
            // before the course ground is queried in world space.
            Func<double, double, SurfaceType> surfaceAt = (x, z) => ground.SurfaceAt(x + origin.x, z + origin.z);
            return DrillDrops.Locate(station, layout.LineOfPlay, layout.Pin, surfaceAt, out local);
        }

        /// <summary>
        /// The markings around the current station's ball. Built once per ball
        /// and thrown away with it; nothing for a drill that has none.
        /// </summary>
        private void Furnish(DrillStation station)
        {
            var units = Units;
            // The markings are rebuilt only when the station, the drop or the units change.
            if (_furniture != null && _furnishedStation == station &&
                _furnishedDrop.Equals(_drop) && _furnishedUnit == units)
            {
                return;
            }
            ClearFurniture();
            var built = _course.Built;
            var layout = _course.Layout;
            if (!DrillDressing.Furnishes(Kind) || station == null || built == null ||
                built.Root == null || built.Terrain == null || layout == null)
            {
                return;
            }
            if (station.Drop == DrillDropKind.Tee && _hole == null)
            {
                return;
            }
            var paint = Paint;
            if (paint == null)
            {
                return;
            }
            var origin = built.Terrain.transform.position;
            var pos = new Vector2((float)_drop.X - origin.x, (float)_drop.Z - origin.z);
            try
            {
                _furniture = DrillDressing.Build(built, layout, Kind, station, pos, LadderRungs(station.Hole),
                    units, paint, _course.Kit);
            }
            catch (Exception e)
            {
                GolfLog.Warn(LogCategory, "The markings for station " + (station.Index + 1) + " could not be laid: " +
                                          e.Message);
                _furniture = null;
            }
            // The station, drop and units are recorded even when building fails. The reuse test
            // above also needs markings to exist, so a failed build is tried again.
            _furnishedStation = station;
            _furnishedDrop = _drop;
            _furnishedUnit = units;
        }

        private void ClearFurniture()
        {
            DrillDressing.Remove(_furniture);
            _furniture = null;
            _furnishedStation = null;
        }

        /// <summary>Hides or shows every renderer of the markings.</summary>
        private void ShowFurniture(bool shown)
        {
            if (_furniture == null)
            {
                return;
            }
            var renderers = _furniture.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                r.enabled = shown;
            }
        }

        /// <summary>
        /// The up-and-down ladder's fringe drops of one hole, in that hole's local
        /// terrain metres. Empty for a drill that is not the ladder.
        /// </summary>
        private List<Vector2> LadderRungs(int hole)
        {
            var rungs = new List<Vector2>();
            // Only the around-the-green drill has ladder rungs. Any other drill, or no game yet,
            // gives an empty list.
            if (Kind != DrillKind.UpAndDown || Game == null)
            {
                return rungs;
            }
            foreach (var s in Game.Stations)
            {
                if (s.Hole != hole || s.Drop != DrillDropKind.Greenside)
                {
                    continue;
                }
                if (LocateDrop(s, out var local))
                {
                    rungs.Add(local);
                }
            }
            return rungs;
        }

        private Material Paint
        {
            get
            {
                if (_paint != null)
                {
                    return _paint;
                }
                var kit = _course.Kit;
                if (kit == null || kit.surroundingsMaterial == null)
                {
                    return null;
                }
                // The kit's material is copied, so recolouring does not change the kit. Detach
                // destroys the copy.
                _paint = new Material(kit.surroundingsMaterial) { name = "Drill Paint" };
                var white = new Color(0.92f, 0.92f, 0.92f, 1f);
                // Under URP, the lit shaders take their colour from _BaseColor. Material.color is
                // used only when that property is missing.
                if (_paint.HasProperty("_BaseColor"))
                {
                    _paint.SetColor("_BaseColor", white);
                }
                else
                {
                    _paint.color = white;
                }
                return _paint;
            }
        }

        /// <summary>
        /// Shows the markings once a shot is under way, and notes the club of
        /// the station's first stroke.
        /// </summary>
        private void HandleShotStarted(Shot shot, ShotResult result)
        {
            if (IsRunning)
            {
                ShowFurniture(true);
            }
            // Only a stroke made with no strokes yet on the hole records the club. Later strokes
            // at the same station keep the club of the first.
            if (!IsRunning || _hole == null || _hole.Strokes > 0)
            {
                return;
            }
            _clubAtLaunch = _controller != null && _controller.ClubInHand != null ? _controller.ClubInHand.Code : string.Empty;
        }

        private void HandleShotFinished(Shot shot, ShotResult result)
        {
            // Shots that finish while the ball is being built, placed or waiting for Confirm are
            // not scored.
            if (!IsRunning || _building || _placing || WaitingForNext || _hole == null || result == null)
            {
                return;
            }
            int strokesNow = _hole.Strokes;
            bool holed = _hole.IsHoledOut;
            // A shot that does not end the station only refreshes the UI. Scoring waits for the
            // stroke that ends the station.
            if (!DrillScoring.StationOver(Kind, strokesNow, holed))
            {
                Changed?.Invoke();
                return;
            }

            var cup = _hole.CupPosition;
            // A holed ball counts as in play on the green at zero distance.
            var outcome = holed ? HoleOutcome.InPlay : _hole.LastOutcome;
            var lie = holed ? DrillLie.Green : LieOf(outcome, _hole.Lie);
            // A ball in water is measured from where the shot came to rest, not from the hole's
            // ball, which may already have been moved.
            double rest = holed ? 0d : (outcome == HoleOutcome.Water ? (result.RestPosition - cup).HorizontalMagnitude : _hole.DistanceToPin);
            // Only a ball in play is taken where the hole holds it; water and out of bounds use
            // the shot's rest position.
            Vec3 where = holed ? cup : (outcome == HoleOutcome.InPlay ? _hole.BallPosition : result.RestPosition);
            double total = (where - _drop).HorizontalMagnitude;
            // A negative carry is clamped to 0.
            double carry = Math.Max(0d, result.CarryDistance);
            double offLine = OffLine(where);

            int player = Game.CurrentPlayer;
            LastAttempt = Game.Record(new DrillAttempt
            {
                Strokes = strokesNow,
                Holed = holed,
                RestMeters = rest,
                RestLie = lie,
                TotalMeters = total,
                ClubCode = _clubAtLaunch,
                CarryMeters = carry,
                OffLineMeters = offLine,
            });
            LastFeedback = DrillHudText.AttemptLine(Game, LastAttempt, Units, CarriesOf(player));
            var toast = Toast;
            if (toast != null)
            {
                var who = _turns != null && _turns.IsMultiplayer ? _turns.NameOf(player).ToUpperInvariant() + "   ·   " : string.Empty;
                toast.Show(who + DrillText.Points(Kind, Game.TotalPoints(player), Units), LastFeedback, 3.2f, highlight: true);
            }
            GolfLog.Info(LogCategory, "Station " + (LastAttempt.Station + 1) + ", player " + (player + 1) + ", ball " +
                                      (LastAttempt.Ball + 1) + ": " + strokesNow + (strokesNow == 1 ? " stroke, " : " strokes, ") +
                                      (holed ? "holed" : "rest " + rest.ToString("F1", CultureInfo.InvariantCulture) + " m on " + lie) +
                                      ", " + LastAttempt.Points + " points.");
            // When the run is over, it finishes. When the station changed, the runner waits for
            // Confirm. When the station is the same, the next ball is placed on BallReady.
            if (Game.IsOver)
            {
                Finish();
            }
            else if (Game.CurrentStation != LastAttempt.Station)
            {
                WaitingForNext = true;
            }
            else
            {
                _placePending = true; // another ball from the same lie.
            }
            Changed?.Invoke();
        }

        private void HandleBallReady()
        {
            if (_placing || _building)
            {
                return;
            }
            // A pending placement is done here, once the controller reports the ball ready after a
            // scored shot.
            if (_placePending)
            {
                _placePending = false;
                if (IsRunning && !WaitingForNext)
                {
                    PlaceCurrent();
                    Changed?.Invoke();
                }
                return;
            }
            // The ball is live at the station again: hand the station's club back.
            if (IsRunning && !WaitingForNext)
            {
                SelectStationClub();
            }
        }

        /// <summary>
        /// How far from the line of play the rest is.
        /// </summary>
        private double OffLine(Vec3 world)
        {
            var layout = _course.Layout;
            var built = _course.Built;
            if (layout == null || built == null || built.Terrain == null)
            {
                return 0d;
            }
            var origin = built.Terrain.transform.position;
            // The rest is moved into terrain-local coordinates before its distance from the line
            // of play is measured.
            return DrillDrops.OffLine(layout.LineOfPlay, new Vector2((float)world.X - origin.x, (float)world.Z - origin.z));
        }

        /// <summary>
        /// The player's carry distances by club, or null when there are no
        /// settings or no such player.
        /// </summary>
        private IReadOnlyDictionary<string, double> CarriesOf(int player)
        {
            var app = _controller != null ? _controller.App : null;
            if (app == null || app.Settings == null)
            {
                return null;
            }
            var profile = app.Settings.PlayerAt(player);
            return profile == null ? null : profile.carries;
        }

        /// <summary>
        /// Copies the run's measured wedge chart into the players' carry
        /// distances and applies the settings. Returns whether anything was
        /// saved; <paramref name="note"/> says what happened.
        /// </summary>
        public bool SaveDistances(out string note)
        {
            var app = _controller != null ? _controller.App : null;
            var refused = WedgeChart.Why(Game);
            if (refused != null)
            {
                note = refused;
                return false;
            }
            if (app == null || app.Settings == null)
            {
                note = "The distances could not be saved: there are no settings to write them to.";
                return false;
            }

            // One settings copy for every player's card, applied once.
            var settings = app.Settings.Clone();
            var updatedPlayers = new List<string>();
            var repaired = new List<string>();
            IReadOnlyList<string> refusedCarries = null;
            for (int p = 0; p < Game.PlayerCount; p++)
            {
                var profile = settings.PlayerAt(p);
                // refusedCarries is filled by Save and read after every player, so it holds what
                // was left out for that player.
                int written = WedgeChart.Save(Game, p, profile.carries, out refusedCarries);
                if (written > 0)
                {
                    updatedPlayers.Add(profile.name);
                }
                foreach (var refusedCarry in refusedCarries)
                {
                    repaired.Add(Game.PlayerCount > 1
                        ? DrillHudText.NameOf(new[] { profile.name }, 0) + "'s " + refusedCarry
                        : refusedCarry);
                }
            }

            if (updatedPlayers.Count == 0)
            {
                // With no card updated, the run returns false and the settings are never applied.
                note = repaired.Count > 0
                    ? "Nothing was saved." + DrillHudText.LeftOutSentence(repaired)
                    : "No cell has " + 2 + " balls in it yet: nothing was saved.";
                return false;
            }
            // A false result means the settings apply for this session only; the run still returns
            // true.
            bool persisted = app.ApplySettings(settings);
            GolfLog.Info(LogCategory, "The wedge chart was saved as the distances of " +
                                      string.Join(", ", updatedPlayers) + (persisted
                                          ? "."
                                          : " (for this session only: settings.json could not be written).") +
                                      (repaired.Count > 0
                                          ? " Left out as full swings: " + string.Join(", ", repaired) + "."
                                          : string.Empty));
            note = DrillHudText.DistancesNote(updatedPlayers, persisted, repaired);
            return true;
        }

        private void HandleHoleRestarted()
        {
            // A restart caused by the runner's own building or placing, or one before the run
            // began, is ignored.
            if (_building || _placing || !_started)
            {
                return;
            }
            // The hole restarted under the drill: the ball is put back down
            // once the previous one has stopped (see Tick).
            _replacePending = true;
        }

        private void HandleHoleBuilt()
        {
            // A new hole under this drill: the measured lie is no longer where
            // the ball is.
            _dropStation = null;
            ClearFurniture();
        }

        private void Finish()
        {
            WaitingForNext = false;
            _placePending = false;
            ClearFurniture();
            SaveResults();
            var toast = Toast;
            if (toast != null && Game != null && Game.Attempts.Count > 0)
            {
                // With several players, the closing line names the winner.
                int winner = Game.Ranking()[0];
                var head = _turns != null && _turns.IsMultiplayer
                    ? _turns.NameOf(winner).ToUpperInvariant() + " WINS   ·   " + DrillText.Points(Kind, Game.TotalPoints(winner), Units)
                    : DrillText.Points(Kind, Game.TotalPoints(0), Units);
                toast.Show("Drill over", head, highlight: true);
            }
            GolfLog.Info(LogCategory, DrillText.Title(Kind) + " over.");
            Changed?.Invoke();
        }

        /// <summary>
        /// Records the run's bests and writes its attempts into a CSV in the
        /// Practice folder. Called when the run ends, before it is played
        /// again and when the drill is detached.
        /// </summary>
        private void SaveResults()
        {
            // A run without attempts writes nothing, and no bests are recorded.
            if (Game == null || Game.Attempts.Count == 0)
            {
                return;
            }
            SkillsBestsStore.Record(Game, _controller != null ? _controller.App : null);
            try
            {
                var dir = Path.Combine(UnityEngine.Application.persistentDataPath, "Practice");
                Directory.CreateDirectory(dir);
                // One path per run: a later save of the same run overwrites it.
                _exportPath ??= Path.Combine(dir,
                    "drill-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" +
                    Guid.NewGuid().ToString("N").Substring(0, 8) + ".csv");
                File.WriteAllText(_exportPath, Game.ToCsv());
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                GolfLog.Warn(LogCategory, "Drill export failed: " + e.Message);
                if (Toast != null)
                {
                    Toast.Show("The drill could not be saved.", e.Message, seconds: 5f, highlight: true);
                }
            }
        }

        private ClubSelection Clubs
        {
            get
            {
                // The lookup happens at most once. If no ClubSelection exists then, it stays null
                // for this runner.
                if (_clubs == null && !_clubsLookedUp)
                {
                    _clubsLookedUp = true;
                    _clubs = UnityEngine.Object.FindFirstObjectByType<ClubSelection>();
                }
                return _clubs;
            }
        }

        private HudToast Toast
        {
            get
            {
                // The lookup is done once, like Clubs. A missing toast means results are logged
                // but never shown.
                if (_toast == null && !_toastLookedUp)
                {
                    _toastLookedUp = true;
                    _toast = UnityEngine.Object.FindFirstObjectByType<HudToast>();
                }
                return _toast;
            }
        }

        /// <summary>Where the ball came to rest, as the run writes it.</summary>
        public static DrillLie LieOf(HoleOutcome outcome, SurfaceType surface)
        {
            if (outcome == HoleOutcome.Water)
            {
                return DrillLie.Water;
            }
            if (outcome == HoleOutcome.OutOfBounds)
            {
                return DrillLie.Out;
            }
            // Tee and fairway count as on the course. Sand counts as a bunker, and every other
            // surface counts as rough.
            switch (surface)
            {
                case SurfaceType.Tee:
                case SurfaceType.Fairway:
                    return DrillLie.Fairway;
                case SurfaceType.Green:
                    return DrillLie.Green;
                case SurfaceType.Bunker:
                    return DrillLie.Sand;
                case SurfaceType.Water:
                    return DrillLie.Water;
                default:
                    // Rough and anything else: off the fairway.
                    return DrillLie.Rough;
            }
        }
    }
}
