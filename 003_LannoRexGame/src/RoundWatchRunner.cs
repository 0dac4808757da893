using System;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Plays a <see cref="WatchedRound"/> back shot by shot on its course.
    /// </summary>
    /// <remarks>
    /// Each shot is addressed from where it was played, swung, and then run out from the round's
    /// recorded result. A shot that cannot be replayed has its ball put where it stopped. After
    /// the last hole the round is over and its scorecard is held until the player moves on.
    /// </remarks>
    public sealed class RoundWatchRunner
    {
        /// <summary>The category the watching logs under.</summary>
        private const string LogCategory = "Watch";

        /// <summary>Standing over the ball before a full swing.</summary>
        public const float AddressSeconds = 1.6f;

        /// <summary>Standing over the ball before a putt.</summary>
        public const float PuttAddressSeconds = 1.1f;

        /// <summary>Standing and waiting after a shot came to rest.</summary>
        public const float RestSeconds = 1.3f;

        /// <summary>On a holed shot, so "holed" is taken in before moving on.</summary>
        public const float HoledRestSeconds = 2.2f;

        /// <summary>On the scorecard at the end of a watched hole.</summary>
        public const float HoleOverSeconds = 3.2f;

        /// <summary>
        /// Longest a swing may hold up the watching. Past this the swing is treated as lost and
        /// the shot is launched anyway rather than hanging.
        /// </summary>
        private const float MaxSwingSeconds = 4f;

        /// <summary>
        /// Where the watching is: it moves Waiting, Addressing, Swinging, Flying, Resting, then
        /// either on to the next shot or to HoleOver, and Over after the last hole with shots.
        /// </summary>
        private enum Stage
        {
            /// <summary>Waiting for the course to be built and started.</summary>
            Waiting,

            /// <summary>Standing over a shot, waiting to see it played.</summary>
            Addressing,

            /// <summary>Waiting out the swing before the shot is seen.</summary>
            Swinging,

            /// <summary>A shot in the air or rolling.</summary>
            Flying,

            /// <summary>A shot over, its ball sitting where it came to rest.</summary>
            Resting,

            /// <summary>On the scorecard of a hole that is over.</summary>
            HoleOver,

            /// <summary>The round is over.</summary>
            Over
        }

        private readonly CoursePlayer _course;
        private readonly HoleController _hole;
        private readonly PlayerTurns _turns;
        private readonly ShotController _controller;
        private readonly WatchedRound _round;

        // Both found the first time they are wanted rather than wired in the scene. Cached,
        // including "not there", so the watching is cheap per shot.
        private ClubSelection _clubs;
        /// <summary>
        /// Set the first time the lookup runs, so a scene without a ClubSelection is searched only
        /// once and not again on every shot.
        /// </summary>
        private bool _clubsLookedUp;
        private HudToast _toast;
        private bool _toastLookedUp;

        private bool _attached;
        private Stage _stage;
        /// <summary>
        /// -1 until Begin picks a hole, so Hole and Shot give null before the round starts.
        /// </summary>
        private int _holeIndex = -1;
        private int _shotIndex = -1;
        /// <summary>
        /// Counts holes by position in the round, not by course number. Finish sets it to the full
        /// count even when trailing holes have no shots.
        /// </summary>
        private int _holesOver;
        /// <summary>
        /// The unscaled time at which the current stage may move on. Both holds and a pause of
        /// timeScale leave it unaffected.
        /// </summary>
        private float _until;
        private bool _held;
        /// <summary>
        /// Swing generation. Address, Detach, LeaveBallAtRest, EndHole and Finish all bump it, so a
        /// SwingThen callback from an earlier swing finds a different number and does nothing in
        /// Launch.
        /// </summary>
        private int _swing;

        public RoundWatchRunner(CoursePlayer course, HoleController hole, PlayerTurns turns,
            ShotController controller, WatchedRound round)
        {
            // The course is the only scene piece that must be there. Hole, turns and controller
            // may be null, and each use of them is guarded.
            _course = course ?? throw new ArgumentNullException(nameof(course));
            _hole = hole;
            _turns = turns;
            _controller = controller;
            _round = round ?? throw new ArgumentNullException(nameof(round));
        }

        /// <summary>The round being watched.</summary>
        public WatchedRound Round
        {
            get { return _round; }
        }

        /// <summary>The hole being watched, or null outside the round's holes.</summary>
        public WatchedHole Hole
        {
            get { return _holeIndex < 0 || _holeIndex >= _round.Holes.Count ? null : _round.Holes[_holeIndex]; }
        }

        /// <summary>The shot being watched, or null where there is none.</summary>
        public WatchedShot Shot
        {
            get
            {
                WatchedHole hole = Hole;
                return hole == null || _shotIndex < 0 || _shotIndex >= hole.Shots.Count
                    ? null : hole.Shots[_shotIndex];
            }
        }

        /// <summary>True while the watching is held on the current shot.</summary>
        public bool IsHeld
        {
            get { return _held; }
        }

        /// <summary>True once the whole round has been watched through and the scorecard held.</summary>
        public bool IsOver
        {
            get { return _stage == Stage.Over; }
        }

        /// <summary>True once the current shot has been played out.</summary>
        public bool ShotOver
        {
            get { return _stage == Stage.Resting || _stage == Stage.HoleOver; }
        }

        /// <summary>How many of the round's holes are over so far, for the scorecard.</summary>
        public int HolesOver
        {
            get { return _holesOver; }
        }

        /// <summary>The hole to build first, so the first hole played out is the first one played.</summary>
        public int FirstHole
        {
            get
            {
                int first = _round.NextHoleWithShots(0);
                // No hole has shots: course hole 0 is built, and Begin then finishes the round at
                // once.
                return first < 0 ? 0 : _round.Holes[first].Index;
            }
        }

        /// <summary>The unit a distance around this course is reported in.</summary>
        public DistanceUnit Units
        {
            get { return _course.Units; }
        }

        public string TitleLine
        {
            get { return WatchText.Title(_round); }
        }

        public string WhereLine
        {
            get { return IsOver ? "ROUND OVER" : WatchText.Where(Hole, Shot); }
        }

        public string ShotLine
        {
            get
            {
                if (IsOver)
                {
                    return WatchText.RoundOverDetail(_round);
                }

                WatchedShot shot = Shot;
                return shot == null ? string.Empty
                    : ShotOver ? WatchText.Shot(shot, Units)
                    : WatchText.Before(shot, ToPin(shot), Units);
            }
        }

        public string ScoreLine
        {
            get { return WatchText.Score(_round.Holes, _holesOver); }
        }

        public string KeysLine
        {
            get
            {
                if (!IsOver)
                {
                    return _held ? WatchText.HeldKeys : string.Empty;
                }

                return WatchText.OverKeys;
            }
        }

        /// <summary>Fires whenever what the watching shows changes.</summary>
        public event Action Changed;

        /// <summary>Takes over the scene: the turn order in it is set aside.</summary>
        internal void Attach()
        {
            if (_attached)
            {
                return;
            }

            _attached = true;
            if (_turns != null)
            {
                // The scene's own turn order is set aside so it does not move players while the
                // recorded shots are replayed. Detach does not restore it.
                _turns.TurnsSuspended = true;
            }
        }

        /// <summary>
        /// Lets go of the scene again; a swing still pending is no longer launched.
        /// </summary>
        internal void Detach()
        {
            if (!_attached)
            {
                return;
            }

            _attached = false;
            // A swing still pending fires Launch with a stale number and is dropped.
            _swing++;
        }

        /// <summary>Moves the watching on.</summary>
        internal void Tick()
        {
            HandleKeys();

            // A hold or an open menu stops the timed stages. A swing under way and a ball in
            // flight still run to their end, so a shot is never left half played.
            bool frozen = _held || GameInput.MenuOpen;
            float now = Time.unscaledTime;

            switch (_stage)
            {
                case Stage.Waiting:
                    // Beginning waits for any cinematic, such as a hole flyover, to end, so the
                    // first address is not shown under it.
                    if (!GameInput.CinematicActive)
                    {
                        Begin();
                    }

                    break;

                case Stage.Addressing:
                    if (!frozen && now >= _until && !GameInput.CinematicActive)
                    {
                        Swing();
                    }

                    break;

                case Stage.Swinging:
                    // Launch is called here only if the swing callback never came. After
                    // MaxSwingSeconds the shot goes out anyway, and a callback that arrives late
                    // is then stale.
                    if (now >= _until)
                    {
                        Launch(_swing);
                    }

                    break;

                case Stage.Flying:
                    // The stage ends once the controller is no longer replaying. Without a
                    // controller it ends on the next tick.
                    if (_controller == null || !_controller.IsReplaying)
                    {
                        Rest();
                    }

                    break;

                case Stage.Resting:
                    if (!frozen && now >= _until)
                    {
                        NextShot();
                    }

                    break;

                case Stage.HoleOver:
                    if (!frozen && now >= _until)
                    {
                        NextHole();
                    }

                    break;
            }
        }

        private void HandleKeys()
        {
            // Keys are ignored until the round has begun and during a cinematic. Once the round is
            // over, only replay and back are read.
            if (GameInput.HotkeysBlocked || GameInput.CinematicActive || _stage == Stage.Waiting)
            {
                return;
            }

            if (_stage == Stage.Over)
            {
                if (GameControls.Pressed(GameAction.Confirm))
                {
                    Again();
                }
                else if (GameControls.Pressed(GameAction.AimLeft))
                {
                    Back();
                }

                return;
            }

            if (GameControls.Pressed(GameAction.GoOn))
            {
                _held = !_held;
                GolfLog.Info(LogCategory, _held ? "Held." : "Going on.");
                Changed?.Invoke();
            }
            else if (GameControls.Pressed(GameAction.AimRight))
            {
                Forward();
            }
            else if (GameControls.Pressed(GameAction.AimLeft))
            {
                Back();
            }
            else if (GameControls.Pressed(GameAction.NextHole))
            {
                NextHole();
            }
        }

        /// <summary>Skips on to the next shot, or the next hole once this one is over.</summary>
        public void Forward()
        {
            switch (_stage)
            {
                case Stage.Addressing:
                case Stage.Swinging:
                case Stage.Flying:
                case Stage.Resting:
                    // Forward skips without waiting for the current shot to land. At the last shot
                    // it puts the ball at its recorded rest and goes straight to the scorecard.
                    if (Hole != null && _shotIndex + 1 < Hole.Shots.Count)
                    {
                        Address(_shotIndex + 1);
                    }
                    else
                    {
                        LeaveBallAtRest();
                        EndHole();
                    }

                    break;

                case Stage.HoleOver:
                    NextHole();
                    break;
            }
        }

        /// <summary>Skips back one shot, or from a scorecard back to the hole's last shot.</summary>
        public void Back()
        {
            switch (_stage)
            {
                case Stage.Addressing:
                case Stage.Swinging:
                    if (_shotIndex > 0)
                    {
                        Address(_shotIndex - 1);
                        break;
                    }

                    // At a hole's first shot, back to the last shot of the previous hole that has any.
                    int previous = _round.PreviousHoleWithShots(_holeIndex);
                    // At the first hole with shots, Back at its first shot stays where it is.
                    if (previous >= 0)
                    {
                        GoToHole(previous, _round.Holes[previous].Shots.Count - 1);
                    }

                    break;

                case Stage.Flying:
                case Stage.Resting:
                    // Back from a shot in flight or at rest replays that same shot from its start;
                    // it does not step back a shot.
                    Address(_shotIndex);
                    break;

                case Stage.HoleOver:
                case Stage.Over:
                    // From the final scorecard this returns to the last shot of the hole last
                    // watched, so the round becomes watchable again without restarting.
                    if (Hole != null && Hole.Shots.Count > 0)
                    {
                        GoToHole(_holeIndex, Hole.Shots.Count - 1);
                    }

                    break;
            }
        }

        /// <summary>Holds or releases the watching, as the hold button does.</summary>
        public void SetHeld(bool held)
        {
            if (_held == held)
            {
                return;
            }

            _held = held;
            Changed?.Invoke();
        }

        /// <summary>Starts the round playing once its course is there to play on.</summary>
        private void Begin()
        {
            GolfLog.Info(LogCategory, "Watching " + _round.PlayerName + "'s round on " + (_course.Course == null ? "the course" : _course.Course.name) + ".");
            HudToast toast = Toast;
            // The round records whether the course was edited after it was played, so the replay
            // on the edited course may not match where balls actually stopped.
            if (_round.CourseChanged && toast != null)
            {
                toast.Show("The course has changed", "IT WAS EDITED AFTER THIS ROUND", 3.5f, false, null);
            }

            int first = _round.NextHoleWithShots(0);
            // A round with no shots at all goes straight to its final scorecard.
            if (first < 0)
            {
                Finish();
                return;
            }

            GoToHole(first, 0);
        }

        /// <summary>Watches the round again from the start.</summary>
        private void Again()
        {
            _held = false;
            Begin();
        }

        private void GoToHole(int index, int shot)
        {
            _holeIndex = index;
            // Holes before this index count as over, so the scorecard stays right after jumping
            // back or forward.
            _holesOver = index;

            WatchedHole hole = _round.Holes[index];
            // The hole is rebuilt only when another hole is showing or nothing is built. Stepping
            // between shots of one hole keeps its scene.
            if (_course.HoleIndex != hole.Index || _course.Built == null)
            {
                _course.WatchHole(hole.Index);
            }

            // A hole with no shots clamps to index 0; Shot is then null and Address ends the hole.
            Address(Mathf.Clamp(shot, 0, Math.Max(0, hole.Shots.Count - 1)));
        }

        /// <summary>Sets the scene, the ball and the club for a shot, and starts waiting on that shot.</summary>
        private void Address(int index)
        {
            // Any swing pending for the shot being left is made stale before the new shot is set
            // up.
            _swing++;
            _shotIndex = index;

            WatchedShot shot = Shot;
            if (shot == null || _hole == null)
            {
                EndHole();
                return;
            }

            // The ball is placed at the shot's start with the strokes taken before it. For
            // example, stroke 3 shows 2 taken.
            _hole.WatchFrom(shot.Start, shot.Stroke - 1);

            // The shot's club: through the club selection where there is one, otherwise straight
            // into the controller's hand.
            ClubSelection clubs = Clubs;
            if (clubs != null && shot.Club != null)
            {
                clubs.Select(shot.Club);
            }
            else if (_controller != null && shot.Club != null)
            {
                _controller.ClubInHand = shot.Club;
            }

            _stage = Stage.Addressing;
            _until = Time.unscaledTime + (shot.IsPutt ? PuttAddressSeconds : AddressSeconds);
            Changed?.Invoke();
        }

        /// <summary>Plays the swing animation, then runs the shot out from where it was played.</summary>
        private void Swing()
        {
            WatchedShot shot = Shot;
            if (shot == null || shot.Result == null || _controller == null)
            {
                GolfLog.Warn(LogCategory, "A shot of the round could not be played again; its ball is put where it stopped.");
                LeaveBallAtRest();
                Rest();
                return;
            }

            _stage = Stage.Swinging;
            // This is only a cap on the swing. The normal path is the SwingThen callback, which
            // can come sooner.
            _until = Time.unscaledTime + MaxSwingSeconds;

            // A new swing number, so a launch still pending from an earlier swing is ignored.
            int swing = ++_swing;
            ClubSelection clubs = Clubs;
            if (clubs != null)
            {
                clubs.SwingThen(() => Launch(swing));
            }
            else
            {
                Launch(swing);
            }
        }

        /// <summary>
        /// Runs a shot out from the round's recorded result once its swing is done. A stale swing
        /// is ignored; a shot the controller cannot replay leaves the ball where it stopped.
        /// </summary>
        private void Launch(int swing)
        {
            if (swing != _swing || _stage != Stage.Swinging)
            {
                return;
            }

            WatchedShot shot = Shot;
            SurfaceType lie = _hole == null ? SurfaceType.Fairway : _hole.Lie;

            // The last argument is passed as false on every watched launch. If the controller
            // rejects the recorded result, the ball is placed at rest just as for a shot missing
            // its data.
            if (shot == null || !_controller.PlayWatched(shot.AsShot(), shot.Result, lie, false))
            {
                LeaveBallAtRest();
                Rest();
                return;
            }

            _stage = Stage.Flying;
            Changed?.Invoke();
        }

        /// <summary>The shot is over and the ball is standing still. A holed shot lingers a little longer on it.</summary>
        private void Rest()
        {
            WatchedShot shot = Shot;
            if (shot != null && shot.Holed && _hole != null)
            {
                // A holed ball is hidden rather than left sitting on the cup.
                _hole.ShowBall(false);
            }

            _stage = Stage.Resting;
            _until = Time.unscaledTime + (shot != null && shot.Holed ? HoledRestSeconds : RestSeconds);
            Changed?.Invoke();
        }

        /// <summary>Puts the ball where the round's shot left it, without playing it.</summary>
        private void LeaveBallAtRest()
        {
            WatchedShot shot = Shot;
            // Skipped when the shot is already at rest or the hole is over, so the ball is not
            // placed again or the swing number bumped twice.
            if (shot == null || _hole == null || _stage == Stage.Resting || _stage == Stage.HoleOver)
            {
                return;
            }

            _swing++;
            // Here the stroke count includes this shot, unlike at address.
            _hole.WatchFrom(shot.Rest, shot.Stroke);
            if (shot.Holed)
            {
                _hole.ShowBall(false);
            }
        }

        private void NextShot()
        {
            if (Hole != null && _shotIndex + 1 < Hole.Shots.Count)
            {
                Address(_shotIndex + 1);
                return;
            }

            EndHole();
        }

        /// <summary>Shows the scorecard for the hole that is over, and moves on after a few seconds.</summary>
        private void EndHole()
        {
            WatchedHole hole = Hole;
            _swing++;
            // Max keeps the count from shrinking when a hole is ended again after a jump back.
            _holesOver = Math.Max(_holesOver, _holeIndex + 1);
            _stage = Stage.HoleOver;
            _until = Time.unscaledTime + HoleOverSeconds;

            if (hole != null && Toast != null)
            {
                Toast.Show(WatchText.HoleOverTitle(hole), WatchText.HoleOverDetail(hole), HoleOverSeconds, false, null);
            }

            Changed?.Invoke();
        }

        private void NextHole()
        {
            int next = _round.NextHoleWithShots(_holeIndex + 1);
            if (next < 0)
            {
                // Pressing the next-hole key after the last hole would otherwise finish the round
                // again, showing the toast and logging a second time.
                if (_stage != Stage.Over)
                {
                    Finish();
                }

                return;
            }

            GoToHole(next, 0);
        }

        /// <summary>The round is over: the scorecard is held here, for as long as the player wants it.</summary>
        private void Finish()
        {
            _swing++;
            _holesOver = _round.Holes.Count;
            // Hold is cleared so the final keys line shows the replay and back options rather than
            // the held keys.
            _held = false;
            _stage = Stage.Over;

            if (Toast != null)
            {
                Toast.Show("Round over", WatchText.RoundOverDetail(_round), 6f, false, null);
            }

            GolfLog.Info(LogCategory, "The round is over: " + WatchText.RoundOverDetail(_round) + ".");
            Changed?.Invoke();
        }

        private double ToPin(WatchedShot shot)
        {
            // Horizontal distance only, so a change in height between ball and cup does not add to
            // the distance reported before a shot. With no hole it reads 0.
            return _hole == null ? 0d : (_hole.CupPosition - shot.Start).HorizontalMagnitude;
        }

        private ClubSelection Clubs
        {
            get
            {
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
                if (_toast == null && !_toastLookedUp)
                {
                    _toastLookedUp = true;
                    _toast = UnityEngine.Object.FindFirstObjectByType<HudToast>();
                }

                return _toast;
            }
        }
    }
}
