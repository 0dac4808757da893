using System;
using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// A shortlist of the round's most entertaining shots, found from the recorder's
    /// finished rounds by RoundHighlights' rule and played back one at a time. Each
    /// is announced on the curtain with its place in the list and what made it
    /// shown. Every shot is rebuilt from its recorded record on its own hole. The
    /// sequence closes by rebuilding the hole the round ended on.
    ///
    /// A state machine driven by Tick: each stage lasts a fixed number of real
    /// (unscaled) seconds, and every wait for a rebuild has a deadline behind it.
    /// While it runs it holds the game's cinematic flag, PlayerTurns is suspended,
    /// and the round's own state is put back when it ends.
    /// </summary>
    public sealed class HighlightReel
    {
        /// <summary>The sequence's stage. Everything but <see cref="Off"/> is part
        /// of a running sequence.</summary>
        public enum Stage
        {
            /// <summary>Inert: the sequence is not running.</summary>
            Off,
            /// <summary>The curtain is down over the pick's card while its hole is
            /// planned and built.</summary>
            Covering,
            /// <summary>The hole is built; the curtain is held a few frames and for
            /// the card's reading time before it opens.</summary>
            Revealing,
            /// <summary>The pick is revealed: its ball ready and still, and its
            /// card up.</summary>
            Addressing,
            /// <summary>Swinging: the club's swing gesture plays, then the shot
            /// launches.</summary>
            Swinging,
            /// <summary>The shot is playing, until the replay ends.</summary>
            Flying,
            /// <summary>At rest: the reel waits before moving on.</summary>
            Resting,
            /// <summary>Back to the round: the round's own hole is rebuilt under
            /// the curtain.</summary>
            Returning,
            /// <summary>The round's state is restored under the curtain, then the
            /// sequence ends and the curtain opens.</summary>
            Reopening
        }

        /// <summary>Whether a sequence is running: one at a time.</summary>
        public static bool IsPlaying { get; private set; }

        /// <summary>
        /// This runs before scene load on every play-mode start. With domain reloading off, the
        /// static would otherwise keep a stale true and block every later Play.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Forget() { IsPlaying = false; }    // the static outlives the scene

        const string LogCategory = "Highlights";

        /// <summary>The title card's hold, in real seconds, before the curtain
        /// parts.</summary>
        public const float TitleSeconds = 2.0f;
        /// <summary>How long the ball stands at address before the swing, in real
        /// seconds.</summary>
        public const float AddressSeconds = 1.0f;
        /// <summary>How long the ball is left alone at rest before the reel moves
        /// on, in real seconds.</summary>
        public const float RestSeconds = 1.8f;
        /// <summary>Rest given to a holed pick instead, so the holing out reads
        /// before the curtain comes down on it.</summary>
        public const float HoledRestSeconds = 2.6f;
        /// <summary>The most the swing gesture may take before the shot is
        /// launched anyway, in real seconds.</summary>
        const float MaxSwingSeconds = 4.0f;
        const string CardName = "highlight-card";                // the name it is found by
        const string CardShownClass = "highlight-card--shown";   // the class that shows it

        readonly CoursePlayer _course;
        readonly HoleController _hole;
        readonly PlayerTurns _turns;
        readonly ShotController _controller;

        /// <summary>The cups of the round's holes, by 1-based number, as
        /// <see cref="HoleController"/> placed them — remembered each time a hole is
        /// built outside the sequence.</summary>
        readonly Dictionary<int, Vec3> _cups = new Dictionary<int, Vec3>();

        /// <summary>The recorder's buffer the pick list was built from, compared by
        /// identity so the list is rebuilt only when the buffer changes.</summary>
        IReadOnlyList<RoundSubmission> _pickedFrom;
        readonly List<Highlight> _picks = new List<Highlight>();
        readonly List<WatchedShot> _flights = new List<WatchedShot>();

        Stage _stage;
        int _index = -1;
        int _swing;             // identifies the current pick's motion whatever ends it
        float _until;           // the stage's deadline, in unscaled seconds
        float _coveredAt;       // when the card went up: held for at least TitleSeconds
        float _giveUpAt;        // the most any rebuild may wait in total
        int _frames;            // the reveal's and the closing lift's
        int _startedFrame = -1; // the frame Play ran in: its key press is not heard again

        int _lastHole;          // the round's hole when the sequence opened
        PlayerHoleState _standing;              // ... and how it stood
        ShotController.KeptReplay _replay;      // the replay state when it began
        bool _turnsSuspended;                   // PlayerTurns' state when it began
        Color? _ballTint;                       // the colours the round was told in,
        Color? _tracerTint;                     // kept to switch back to
        bool _aimHidden;                        // the arrow's flag when it began
        int _clubBefore = -1;                   // the club in hand when it began
        int _loads;                             // the load count when it began
        RoundRecorder _recorder;
        ShotCameraDirector _director;
        ClubSelection _clubs;
        BallTracer _tracer;
        AimIndicator _aim;
        bool _lookedUp;

        VisualElement _hudRoot;
        VisualElement _card;
        Label _cardCount;
        Label _cardWhat;

        public HighlightReel(CoursePlayer course, HoleController hole, PlayerTurns turns,
            ShotController controller)
        {
            _course = course ?? throw new ArgumentNullException(nameof(course));
            _hole = hole;
            _turns = turns;
            _controller = controller;
        }

        /// <summary>A sequence began.</summary>
        public static event Action Started;

        /// <summary>A sequence ended, with the round's own hole rebuilt and the
        /// curtain open again.</summary>
        public static event Action Finished;

        /// <summary>The pick list, held still while the sequence runs.</summary>
        public IReadOnlyList<Highlight> Picks { get { Refresh(); return _picks; } }

        /// <summary>Whether there is anything to play: picks, and nothing against
        /// the start.</summary>
        public bool HasHighlights
        {
            get { return CanPlay && Picks.Count > 0; }
        }

        /// <summary>Whether a sequence may start: the round has ended and is waiting
        /// to advance, with no drill, watcher, replay, ball in flight, hole-out moment,
        /// menu, curtain or other cinematic in the way, and no watched round
        /// selected.</summary>
        bool CanPlay
        {
            get
            {
                return _stage == Stage.Off && !IsPlaying && _course.WaitingToAdvance
                    && _course.EndsRound
                    && _course.Drill == null && _course.Watcher == null
                    && _hole != null && _controller != null
                    && !_controller.IsReplaying && !_controller.IsBallMoving && !HoleOutMoment.Busy
                    && !GameInput.MenuOpen && !GameInput.CurtainClosed && !GameInput.CinematicActive
                    && !RoundWatch.IsSelected;
            }
        }

        /// <summary>Watch for hole builds and keep their cups. A cup is recorded when
        /// a hole is built, and at once if one already is.</summary>
        internal void Attach()
        {
            _course.HoleBuilt += NoteCup;
            if (_course.Built != null)
            {
                NoteCup();
            }
        }

        /// <summary>Stop watching. If the sequence is running it is put away at once,
        /// so IsPlaying cannot outlive the scene.</summary>
        internal void Detach()
        {
            _course.HoleBuilt -= NoteCup;
            if (!IsPlaying)
            {
                return;
            }

            // Bumping the motion token means a pending swing callback's Launch sees a mismatch and
            // does nothing after the reel is gone.
            _swing++;                   // strands any motion's continuations
            _stage = Stage.Off;
            IsPlaying = false;
            GameInput.CinematicActive = false;
            SetCinematicHud(false);
            ShowCard(false);

            if (_turns != null)
            {
                _turns.TurnsSuspended = _turnsSuspended;        // back to what it was
            }
            // The curtain is opened only if no scene load began since Play. A load started
            // meanwhile owns the curtain, and opening it here would uncover a half-loaded scene.
            if (ScreenCurtain.LoadsBegun == _loads)
            {
                ScreenCurtain.Open();
            }
            // else a load is in flight — its own opening takes the curtain down.
        }

        void NoteCup()
        {
            // Holes rebuilt by the reel itself are not recorded, so the cups always reflect the
            // round's own builds.
            if (_hole != null && !IsPlaying)
            {
                // Cups are keyed by 1-based hole number, to match the recorded shots' hole field
                // that ShotsOf looks them up by.
                _cups[_course.HoleIndex + 1] = _hole.CupPosition;
            }
        }

        /// <summary>Play: does nothing when there are no picks or the sequence may
        /// not start. Otherwise the sequence takes over at once.</summary>
        public bool Play()
        {
            // Reading Picks runs Refresh, so the list is current before the sequence freezes it.
            if (!CanPlay || Picks.Count == 0)
            {
                return false;
            }

            LookUp();
            _lastHole = _course.HoleIndex;
            // The hole state, replay, turns, club, tints and aim are all captured before anything
            // changes them. PutBack restores exactly these values.
            _standing = _hole.CaptureState();
            _replay = _controller.KeepReplay();
            _turnsSuspended = _turns != null && _turns.TurnsSuspended;
            _clubBefore = _clubs != null ? _clubs.CurrentIndex : -1;
            _ballTint = _controller.Ball != null ? _controller.Ball.Tint : (Color?)null;
            _tracerTint = _tracer != null ? _tracer.Tint : (Color?)null;
            _aimHidden = _aim != null && _aim.Hidden;
            _loads = ScreenCurtain.LoadsBegun;
            // The cinematic flag is raised only after CanPlay, which requires it to be false.
            // Raising it also makes any second Play refuse to start.
            IsPlaying = true;
            _startedFrame = Time.frameCount;
            GameInput.CinematicActive = true;
            SetCinematicHud(true);
            if (_turns != null)
            {
                _turns.TurnsSuspended = true;
            }
            if (_aim != null)
            {
                _aim.Hidden = true;     // the reel aims nothing
            }
            GolfLog.Info(LogCategory, "The round's highlights: " + _picks.Count
                + (_picks.Count == 1 ? " shot." : " shots."));
            Started?.Invoke();

            // Next increments the index first, so starting at -1 makes the first pick index 0.
            _index = -1;
            Next();
            return true;
        }

        /// <summary>The sequence, once per frame while it runs. Back returns to the
        /// round at once, GoOn skips to the next pick, and Camera changes the angle
        /// over a pick's replay.</summary>
        internal void Tick()
        {
            if (!IsPlaying || HandleKeys())
            {
                return;
            }
            float now = Time.unscaledTime;
            switch (_stage)
            {
                case Stage.Covering:
                    ScreenCurtain.KeepClosed();
                    if (now >= _until && PutDown(now))
                    {
                        _stage = Stage.Revealing;
                        _frames = 0;
                    }
                    break;

                case Stage.Revealing:
                    ScreenCurtain.KeepClosed();
                    // At least four frames must pass after the build, and the card must have been
                    // up for TitleSeconds, before the curtain opens. The frame count lets the
                    // freshly built hole settle under cover. The time is measured from the Cover
                    // call, so a slow build does not lengthen the hold. For example, a cover at
                    // 10.0 s and a build done at 11.5 s opens at 12.0 s at the earliest.
                    if (++_frames > 3 && now >= _coveredAt + TitleSeconds)
                    {
                        ScreenCurtain.Open();           // the just built hole's state is final
                        ShowCard(true);                 // the pick card waits to be read
                        _stage = Stage.Addressing;
                        _until = now + AddressSeconds;
                    }
                    break;

                case Stage.Returning:
                    ScreenCurtain.KeepClosed();
                    if (now >= _until && PutBack(now))
                    {
                        _stage = Stage.Reopening;
                        _frames = 0;
                    }
                    break;

                case Stage.Reopening:
                    ScreenCurtain.KeepClosed();
                    // The same hold of at least four frames lets the restored round state settle
                    // under the curtain before End opens it.
                    if (++_frames > 3)
                    {
                        End();
                    }
                    break;

                case Stage.Addressing:
                    if (now >= _until)
                    {
                        Swing();
                    }
                    break;

                case Stage.Swinging:
                    // MaxSwingSeconds bounds a gesture that never calls back. Launch's token check
                    // keeps a late callback from firing a second time.
                    if (now >= _until)                  // the gesture ran out: launch anyway
                    {
                        Launch(_swing);
                    }
                    break;

                case Stage.Flying:
                    // A missing controller counts as a finished replay, so the reel still moves
                    // on.
                    if (_controller == null || !_controller.IsReplaying)
                    {
                        Rest();
                    }
                    break;

                case Stage.Resting:
                    if (now >= _until)
                    {
                        Next();
                    }
                    break;
            }
        }

        /// <summary>Whether a press is this reel's skip: while the sequence proper
        /// runs, and not during the close.</summary>
        public static bool HearsSkip(Stage stage)
        {
            return stage != Stage.Off && stage != Stage.Returning && stage != Stage.Reopening;
        }

        /// <summary>Whether a press changes the angle: while a pick is on screen.</summary>
        public static bool HearsAngle(Stage stage)
        {
            return stage == Stage.Addressing || stage == Stage.Swinging
                || stage == Stage.Flying || stage == Stage.Resting;
        }

        bool HandleKeys()
        {
            // Input is ignored on the frame Play ran. Otherwise the same GoOn press that started
            // the reel would also skip its first pick.
            if (GameInput.TextEntryActive || GameInput.MenuOpen || Time.frameCount == _startedFrame)
            {
                return false;
            }
            if (HearsSkip(_stage) && GameControls.Pressed(GameAction.Back))
            {
                Return();                       // the pick is forfeit; the round's place is kept
                return true;
            }
            if (HearsSkip(_stage) && GameControls.Pressed(GameAction.GoOn))
            {
                Next();                         // this pick is enough; the next one stands
                return true;
            }
            if (HearsAngle(_stage) && GameControls.Pressed(GameAction.Camera) && _director != null)
            {
                // The replay's own angles first, then the prepared ones.
                if (!_director.NextReplayAngle())
                {
                    _director.NextPreparedAngle();
                }
                return true;
            }
            return false;
        }

        /// <summary>The next pick: the curtain comes down over its card and its hole
        /// is planned — or, past the last pick, the return to the round.</summary>
        void Next()
        {
            _swing++;                           // strands the abandoned motion
            _index++;
            ShowCard(false);
            if (_index >= _picks.Count)
            {
                Return();
                return;
            }
            Highlight pick = _picks[_index];
            Cover(RoundHighlights.Count(_index, _picks.Count), RoundHighlights.Title(pick),
                RoundHighlights.Detail(pick, NameOf(pick.Shot.Player), Units));
            // Recorded holes are 1-based and HoleIndex is 0-based. A shot on hole 3 needs
            // HoleIndex 2.
            int hole = pick.Shot.Hole - 1;
            if (hole != _course.HoleIndex)
            {
                // A hole is planned only when it differs from the one built. Consecutive picks on
                // the same hole rebuild nothing.
                _course.PlanForHighlights(hole, false);
            }
            _stage = Stage.Covering;
        }

        /// <summary>Close on the round's own hole: the curtain down over the course's
        /// name and the round's title, the hole planned if it is not the one built,
        /// and the round resumed by <see cref="PutBack"/>.</summary>
        void Return()
        {
            _swing++;
            ShowCard(false);
            Scorecard card = _course.Card;
            // The closing card shows the course name and the round's title. It falls back to a
            // fixed title when there is no scorecard.
            Cover(CourseName, card != null ? RoundTally.TitleFor(card.Holes) : "ROUND COMPLETE", string.Empty);
            // If the last pick was already on the round's hole, no plan is needed and PutBack only
            // restores state.
            if (_course.HoleIndex != _lastHole)
            {
                _course.PlanForHighlights(_lastHole, false);
            }
            _stage = Stage.Returning;
        }

        /// <summary>The curtain down over a card. The card's reading time counts from
        /// the moment it goes up.</summary>
        void Cover(string over, string title, string detail)
        {
            ScreenCurtain.Close(over, title, detail, false);
            float now = Time.unscaledTime;
            _coveredAt = now;
            // The curtain's 0.3 s closing time must pass before PutDown may start the build.
            _until = now + 0.3f;                                    // the curtain going down
            // This is the total wait allowed for a planned hole, counted from the cover.
            _giveUpAt = now + 10f;
        }

        /// <summary>Build the hole the curtain is over and set the pick's shot up on
        /// it: its start, its player's colours, its club and its replay's cameras.
        /// The next hole is planned ahead. True once the hole is ready.</summary>
        bool PutDown(float now)
        {
            Highlight pick = _picks[_index];
            int hole = pick.Shot.Hole - 1;
            if (hole != _course.HoleIndex)
            {
                // PutDown waits for the planned hole until _giveUpAt, which is 10 s after the
                // cover. After that it builds without the plan rather than hang under the curtain.
                if (!_course.HighlightPlanReady && now < _giveUpAt)
                {
                    return false;       // the sequence waits for it
                }
                if (!_course.BuildForHighlights(hole))
                {
                    GolfLog.Warn(LogCategory, "Hole " + pick.Shot.Hole
                        + " could not be built again, so its highlight is passed over.");
                    // Next has already covered the following pick and set Covering. Returning
                    // false keeps that stage instead of moving to Revealing.
                    Next();
                    return false;
                }
            }
            // Shot.Index is the flight's position in _flights, as ShotsOf assigned it. Picks and
            // flights must therefore come from the same Refresh.
            WatchedShot shot = _flights[pick.Shot.Index];
            if (_tracer != null)
            {
                // Cleared before the shot, so the flight draws its own trace.
                _tracer.Clear();
            }
            _hole.WatchFrom(shot.Start, shot.Stroke - 1);
            Tint(pick.Shot.Player);
            // The club selection is preferred so its own state follows the shot. Without one, the
            // club goes straight into the controller's hand.
            if (_clubs != null && shot.Club != null)
            {
                _clubs.Select(shot.Club);
            }
            else if (shot.Club != null)
            {
                _controller.ClubInHand = shot.Club;
            }
            if (_director != null)
            {
                _director.PrepareReplay(shot.AsShot(), shot.Result);
            }

            // Planning looks one pick ahead while the current shot plays. After the last pick it
            // plans the round's own hole, so Return usually finds its plan ready.
            int next = _index + 1 < _picks.Count ? _picks[_index + 1].Shot.Hole - 1 : _lastHole;
            if (next != _course.HoleIndex)
            {
                _course.PlanForHighlights(next, true);          // planned ahead
            }

            return true;
        }

        /// <summary>The shot's own motion: the club's swing gesture, after which the
        /// shot launches; without a club selection it launches at once. A pick with
        /// no result is passed over.</summary>
        void Swing()
        {
            WatchedShot shot = Current;
            if (shot == null || shot.Result == null)
            {
                Next();
                return;
            }
            _stage = Stage.Swinging;
            _until = Time.unscaledTime + MaxSwingSeconds;       // the gesture stands until it ends
            // The token is captured for this swing alone. Any later Next, Return or Detach
            // increments _swing and orphans this callback.
            int swing = ++_swing;
            if (_clubs != null)
            {
                _clubs.SwingThen(() => Launch(swing));
            }
            else
            {
                Launch(swing);
            }
        }

        void Launch(int swing)
        {
            // A skip or a slow gesture may have moved the sequence on since. And a
            // shot the game will not take is passed over rather than waited on.
            if (swing != _swing || _stage != Stage.Swinging || !IsPlaying)
            {
                return;
            }
            WatchedShot shot = Current;
            // Fairway is the fallback lie when no hole controller is present.
            SurfaceType lie = _hole != null ? _hole.Lie : SurfaceType.Fairway;
            // A shot the controller refuses is skipped rather than waited on.
            if (shot == null || !_controller.PlayWatched(shot.AsShot(), shot.Result, lie, true))
            {
                Next();
                return;
            }
            _stage = Stage.Flying;
        }

        /// <summary>The shot's end: a holed shot hides its ball, and the reel rests,
        /// longer after a holed one.</summary>
        void Rest()
        {
            WatchedShot shot = Current;
            if (shot != null && shot.Holed && _hole != null)
            {
                // A holed shot's ball is hidden at rest so it does not sit visibly on the cup.
                _hole.ShowBall(false);
            }
            _stage = Stage.Resting;
            // A holed shot rests 2.6 s instead of 1.8 s.
            _until = Time.unscaledTime + (shot != null && shot.Holed ? HoledRestSeconds : RestSeconds);
        }

        /// <summary>The return: the round's own hole built again, its club, colours,
        /// state, replay, turns and aim put back under the curtain. True once the
        /// way is open.</summary>
        bool PutBack(float now)
        {
            if (_course.HoleIndex != _lastHole)
            {
                if (!_course.HighlightPlanReady && now < _giveUpAt)
                {
                    return false;
                }
                // If the rebuild fails, the error is logged and the rest of the round's state is
                // still put back, so the sequence can end.
                if (!_course.BuildForHighlights(_lastHole))
                {
                    GolfLog.Error(LogCategory, "The round's last hole could not be built again after its highlights.");
                }
            }
            if (_clubs != null && _clubBefore >= 0)
            {
                _clubs.Select(_clubBefore);
            }
            if (_controller.Ball != null)
            {
                _controller.Ball.Tint = _ballTint;
            }
            if (_tracer != null)
            {
                _tracer.Tint = _tracerTint;
            }
            _hole.ResumeState(_standing);
            _controller.RestoreReplay(_replay);
            // The kept replay is cleared once it has been handed back, so it is not held until the
            // next Play.
            _replay = default(ShotController.KeptReplay);
            if (_turns != null)
            {
                _turns.TurnsSuspended = _turnsSuspended;    // back to what it was
            }
            if (_aim != null)
            {
                _aim.Hidden = _aimHidden;                   // the round's own arrow, as it was
            }
            return true;
        }

        /// <summary>The ending: the cinematic flag and layout dropped, the card hidden,
        /// the curtain opened, and then Finished raised.</summary>
        void End()
        {
            _stage = Stage.Off;
            IsPlaying = false;
            GameInput.CinematicActive = false;
            SetCinematicHud(false);
            ShowCard(false);
            // The curtain opens only after the cinematic flag drops and the hud returns to its
            // normal layout, so the round is revealed already in its normal layout.
            ScreenCurtain.Open();
            GolfLog.Info(LogCategory, "The highlights are over: back to the card.");
            Finished?.Invoke();
        }

        /// <summary>Keep the pick list in step with the recorder's finished rounds. The
        /// list is rebuilt only when the recorder's buffer changes, and never while the
        /// sequence runs.</summary>
        void Refresh()
        {
            LookUp();
            IReadOnlyList<RoundSubmission> finished = _recorder != null ? _recorder.FinishedRounds : null;
            // The list is compared by reference. A new buffer from the recorder triggers a
            // rebuild, but one mutated in place does not. Picks stay frozen while playing, because
            // Current and the card index into them.
            if (IsPlaying || ReferenceEquals(finished, _pickedFrom))
            {
                return;
            }
            _pickedFrom = finished;
            _picks.Clear();
            _flights.Clear();
            if (finished == null || finished.Count == 0)
            {
                return;
            }
            List<HighlightShot> shots = ShotsOf(finished, _cups, _flights);
            _picks.AddRange(RoundHighlights.Pick(shots));
        }

        /// <summary>The finished rounds' shots, in order — round, then the round's
        /// recorded shot order — as the pick rule's shots. A shot counts only on a hole
        /// with a hole score of at least one stroke, and only with a valid path and
        /// valid start and rest positions.
        ///
        /// <paramref name="flights"/> receives the replay records, one per entry, in
        /// the same order: <see cref="HighlightShot.Index"/> names the entry's own.
        /// <paramref name="cups"/> places each shot's cup on
        /// <see cref="HighlightShot.Cup"/> by hole.</summary>
        public static List<HighlightShot> ShotsOf(
            IReadOnlyList<RoundSubmission> rounds, IReadOnlyDictionary<int, Vec3> cups, List<WatchedShot> flights)
        {
            var shots = new List<HighlightShot>();
            if (rounds == null || flights == null)
            {
                return shots;
            }
            // The round's position in the list serves as the player number that Tint and NameOf
            // use.
            for (int player = 0; player < rounds.Count; player++)
            {
                RoundSubmission round = rounds[player];
                if (round == null || round.holes == null || round.shots == null)
                {
                    continue;
                }
                var par = new Dictionary<int, CloudHoleScore>();
                foreach (CloudHoleScore score in round.holes)
                {
                    // Only the first score for a hole is kept, and holes with zero strokes are
                    // skipped. Their shots therefore find no score and are dropped below.
                    if (score != null && score.strokes >= 1 && !par.ContainsKey(score.hole))
                    {
                        par.Add(score.hole, score);
                    }
                }
                foreach (CloudShot recorded in round.shots)
                {
                    CloudHoleScore score;
                    // A shot needs a kept hole score plus a valid path and valid positions, or it
                    // can be neither picked nor replayed.
                    if (recorded == null || !par.TryGetValue(recorded.hole, out score)
                        || !ReplayRules.IsValidPath(recorded.path)
                        || !ReplayRules.IsValidPosition(recorded.startPosition)
                        || !ReplayRules.IsValidPosition(recorded.restPosition))
                    {
                        continue;
                    }
                    var watched = new WatchedShot(AsReplay(recorded));
                    Vec3 cup;
                    shots.Add(new HighlightShot
                    {
                        Index = flights.Count,
                        Player = player,
                        Hole = recorded.hole,
                        Par = score.par,
                        Stroke = watched.Stroke,
                        HoleStrokes = score.strokes,
                        Conceded = score.conceded,
                        IsPutt = watched.IsPutt,
                        Holed = watched.Holed,
                        Start = watched.Start,
                        Rest = watched.Rest,
                        Cup = cups != null && cups.TryGetValue(recorded.hole, out cup)
                            ? (Vec3?)cup : null,
                        TotalMeters = recorded.totalMeters,
                        RestLie = recorded.lie ?? string.Empty,
                        Time = recorded.timeUtc
                    });
                    flights.Add(watched);
                }
            }
            return shots;
        }

        /// <summary>One recorded shot as a replay record.</summary>
        static ReplayShot AsReplay(CloudShot shot)
        {
            return new ReplayShot
            {
                stroke = shot.stroke,
                club = shot.club ?? string.Empty,
                carryMeters = shot.carryMeters,
                totalMeters = shot.totalMeters,
                ballSpeedMps = shot.ballSpeedMps,
                launchAngleRad = shot.launchAngleRad,
                startPosition = shot.startPosition,
                restPosition = shot.restPosition,
                path = shot.path,
                events = shot.events ?? new List<float>(),
                cupTimeSeconds = shot.cupTimeSeconds,
                strike = shot.strike,
                lie = shot.lie ?? string.Empty
            };
        }

        /// <summary>The current pick's watched flight, or null when the reel is not in one.</summary>
        WatchedShot Current
        {
            get
            {
                return _index >= 0 && _index < _picks.Count
                    ? _flights[_picks[_index].Shot.Index] : null;
            }
        }

        string NameOf(int player)
        {
            Scorecard card = _course.Card;
            // A player name appears on the card only with two or more players. With one player it
            // is null.
            return card != null && card.PlayerCount >= 2 && _turns != null ? _turns.NameOf(player) : null;
        }

        string CourseName
        {
            get { return _course.Course != null && !string.IsNullOrWhiteSpace(_course.Course.name) ? _course.Course.name.Trim() : string.Empty; }
        }

        DistanceUnit Units
        {
            get { return HudText.UnitsOf(_controller); }
        }

        /// <summary>This player's colours onto the ball and the tracer. They switch back
        /// on the round's return (<see cref="PutBack"/>).</summary>
        void Tint(int player)
        {
            LannoRexApp app = _controller.App;
            PlayerProfile profile = app != null && app.Settings != null ? app.Settings.PlayerAt(player) : null;
            if (_controller.Ball != null)
            {
                _controller.Ball.Tint = CosmeticLook.BallColor(profile);
            }
            if (_tracer != null)
            {
                _tracer.Tint = CosmeticLook.TracerColor(profile);
            }
        }

        void LookUp()
        {
            if (_lookedUp)
            {
                return;
            }
            _lookedUp = true;
            _recorder = UnityEngine.Object.FindFirstObjectByType<RoundRecorder>();
            _director = UnityEngine.Object.FindFirstObjectByType<ShotCameraDirector>();
            _clubs = UnityEngine.Object.FindFirstObjectByType<ClubSelection>();
            _tracer = UnityEngine.Object.FindFirstObjectByType<BallTracer>();
            _aim = UnityEngine.Object.FindFirstObjectByType<AimIndicator>();
        }

        /// <summary>Switch the hud's cinematic layout on or off, through a class on
        /// its hud-root.</summary>
        void SetCinematicHud(bool cinematic)
        {
            FindHud();
            if (_hudRoot != null)
            {
                _hudRoot.EnableInClassList("hud--cinematic", cinematic);
            }
        }

        /// <summary>Show or hide this pick's card, filled with the pick's number in the
        /// list, its title and its detail.</summary>
        void ShowCard(bool shown)
        {
            if (shown)
            {
                FindHud();
                if (_card == null || _index < 0 || _index >= _picks.Count)
                {
                    return;
                }
                Highlight pick = _picks[_index];
                _cardCount.text = RoundHighlights.Count(_index, _picks.Count);
                _cardWhat.text = RoundHighlights.Title(pick) + "   ·   "
                    + RoundHighlights.Detail(pick, NameOf(pick.Shot.Player), Units);
            }
            if (_card != null)
            {
                _card.EnableInClassList(CardShownClass, shown);
            }
        }

        /// <summary>Find the hud-root across every document and build the card in it,
        /// once per panel. Any card already there is replaced. The card's shown state
        /// is a class the stylesheet owns.</summary>
        void FindHud()
        {
            // A root whose panel is null has been detached, for example after a UI reload. In that
            // case the hud is searched again and the card is rebuilt.
            if (_hudRoot != null && _hudRoot.panel != null)
            {
                return;
            }
            _hudRoot = null;
            _card = null;
            foreach (UIDocument document in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                VisualElement root = document != null ? document.rootVisualElement?.Q<VisualElement>("hud-root") : null;
                if (root != null)
                {
                    _hudRoot = root;
                    break;
                }
            }
            if (_hudRoot == null)
            {
                return;
            }
            // Any earlier card with this name is removed first, so repeated builds never leave two
            // cards.
            _hudRoot.Q<VisualElement>(CardName)?.RemoveFromHierarchy();     // ours to rebuild
            _card = new VisualElement { name = CardName, pickingMode = PickingMode.Ignore };
            _card.AddToClassList(CardName);
            _card.style.position = Position.Absolute;
            var inner = new VisualElement { pickingMode = PickingMode.Ignore };
            inner.AddToClassList("highlight-card-inner");
            _cardCount = new Label { pickingMode = PickingMode.Ignore };
            _cardCount.AddToClassList("highlight-card-count");
            _cardWhat = new Label { pickingMode = PickingMode.Ignore };
            _cardWhat.AddToClassList("highlight-card-what");
            inner.Add(_cardCount);
            inner.Add(_cardWhat);
            HudText.AddHint(inner, KeyStyle.Upper, "Next", GameAction.GoOn);
            HudText.AddHint(inner, KeyStyle.Upper, "Angle", GameAction.Camera);
            HudText.AddHint(inner, KeyStyle.Upper, "Card", GameAction.Back);
            _card.Add(inner);
            // Placed before the stats overlay when that is a direct child, so the
            // overlay stays above the card.
            VisualElement stats = _hudRoot.Q<VisualElement>("stats-overlay");
            if (stats != null && stats.parent == _hudRoot)
            {
                // Inserting the card at the overlay's index puts it directly beneath the overlay
                // in drawing order.
                _hudRoot.Insert(_hudRoot.IndexOf(stats), _card);
            }
            else
            {
                _hudRoot.Add(_card);
            }
        }
    }
}
