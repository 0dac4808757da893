using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// Free practice on a course:  put the ball down anywhere a ball can lie, chosen on the overhead map
    /// with the arrow keys or the mouse, and play the last shot again without counting a stroke.  Both
    /// happen under a short fade to black, and the practice strip shows where the ball lies and the record
    /// of the balls hit from there.  Formats where the ball is the team's refuse both.
    /// </summary>
    [DefaultExecutionOrder(-60)]
    public sealed class CoursePractice : MonoBehaviour
    {
        const string LogCategory = "Practice";

        /// <summary>How long the screen fades to black before the ball is moved.</summary>
        const float FadeSeconds = 0.32f;
        const string FadeClass  = "screen-fade--black";

        /// <summary>One tap or key press, in metres.</summary>
        public const float StepMeters = 1f;

        /// <summary>The big steps.</summary>
        public const float ShiftStepMeters = 5f;

        /// <summary>Metres per second once the arrow has been HELD.</summary>
        public const float RunSpeed = 12f;

        /// <summary>Metres per second once the arrow has been held with big steps on.</summary>
        public const float ShiftRunSpeed = 45f;

        /// <summary>Long enough that a TAP still moves one step.</summary>
        const float RunAfterSeconds = 0.25f;

        /// <summary>The ball is marked where the line is laid, but the line is not laid every frame.</summary>
        const float SnapEverySeconds = 0.06f;

        /// <summary>How far the pointer may be from the marked ball before it is shown on its own.</summary>
        const float ShowPointedBeyond = 1.5f;

        /// <summary>A ray from high over the spot down, for the buildings the ground cannot see.</summary>
        const float LookDownFrom = 60f;

        public const string NothingToHitAgain = "THERE IS NO SHOT TO HIT AGAIN YET.";
        public const string TeamBall          = "THE BALL IS THE TEAM'S IN THIS FORMAT, SO IT STAYS WHERE IT IS.";
        /// <summary>What a SHAMBLE says when the ball is put down or a shot played again.</summary>
        public const string ShambleBall =
            "A SHAMBLE PLAYS ON FROM THE BEST DRIVE, SO THE BALL STAYS WHERE IT IS.";
        public const string ComputersTurn    = "IT IS THE COMPUTER'S TURN. YOU CAN PLACE YOUR BALL ON YOUR TURN.";
        public const string ChooseFirst       = "CHOOSE WHERE TO PLAY FROM FIRST, OR CLICK THE MAP.";
        public const string NowhereHere       =
            "THERE IS NOWHERE A BALL CAN LIE NEAR THERE.";
        /// <summary>What the card says of a ball nobody has hit yet.</summary>
        public const string NoBallsYet = "NO BALL HAS BEEN HIT FROM HERE YET.";
        public const string PickerHelp =
            "MOVE THE RING WITH THE ARROWS OR THE MOUSE. ENTER PUTS THE BALL DOWN.";

        // ----- Shared across the scene -----
        static readonly PracticeHistory s_history = new PracticeHistory();
        static CoursePractice s_live;

        /// <summary>The scene is loaded again and again, so nothing kept across holes comes with it.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Forget() { s_history.Clear(); s_live = null; ClosedAtFrame = -1; }

        public static string PlaceKey    => ControlNames.Key(GameAction.PlaceBall, KeyStyle.Upper);
        public static string AgainKey    => ControlNames.Key(GameAction.HitAgain, KeyStyle.Upper);
        public static string HitAgainLabel => AgainKey.Length > 0 ? "HIT AGAIN   (" + AgainKey + ")" : "HIT AGAIN";

        // ----- The round's history, for anything watching it -----
        public static PracticeHistory History => s_history;

        public static bool Offered =>
            s_live != null && s_live.isActiveAndEnabled && s_live.IsOffered;

        public void Watch(CoursePlayer course, HoleController hole, PlayerTurns turns,
                          ShotController controller, OverheadMapPanel map)
        {
            // Unhook from the old objects before replacing them, or their events would keep
            // calling into this component.
            Listen(false);
            _course = course;
            _hole   = hole;
            _turns  = turns;
            _controller = controller;
            _map    = map;
            // A disabled component stays unhooked; OnEnable subscribes it later.
            if (isActiveAndEnabled) Listen(true);
            Refresh();
        }

        // ----- Queries -----

        /// <summary>Offered:  the course, hole and controller are known and the round allows free practice.</summary>
        public bool IsOffered =>
            _course != null && _hole != null && _controller != null &&
            FreePractice.IsOffered(_course.Holes, _course.Format,
                _course.Drill != null || CourseDrill.IsSelected,
                _course.Watcher != null || RoundWatch.IsSelected,
                !string.IsNullOrEmpty(RoundRecorder.SelectedTournamentId) || TourWeekEntry.IsEntering);

        /// <summary>There is a shot to hit again, and it was not the computer's.</summary>
        public bool CanHitAgain => IsOffered && _canAgain && !IsComputer(_againPlayer);
        public bool Picking     => _picking;

        /// <summary>
        /// A ball has been put down or put back — for whom, and whether it was a shot played again.
        /// </summary>
        public event Action<int, bool> BallMoved;

        // ----- What the buttons do, and what a test does without the key -----

        /// <summary>Put the waiting ball down somewhere — the same as picking that spot on the map.</summary>
        public void PlaceAt(Vector3 world) => HandlePicked(world);

        /// <summary>Run an action under the fade to black.</summary>
        public bool MoveUnderFade(Action action) => action != null && Dip(action);

        // ----- Events -----

        void OnEnable() { s_live = this; Listen(true);  Refresh(); }

        void OnDisable()
        {
            // The picker and any pending move are closed before unhooking, so a fade already
            // darkened is lifted and the map is released.
            ClosePicker();
            CancelPending();
            Listen(false);
            if (s_live == this) s_live = null;
            _strip?.Hide();
        }

        void OnDestroy() { _strip?.Remove(); _strip = null; }

        void Listen(bool on)
        {
            // Subscribing twice would double every handler, so a repeated call with the same state
            // does nothing.
            if (on == _listening) return;
            // Nothing can be listened to until Watch has supplied the course, hole and controller;
            // OnEnable before Watch leaves _listening false so a later Watch subscribes.
            if (on && (_course == null || _hole == null || _controller == null)) return;
            _listening = on;

            if (on)
            {
                _controller.ShotStarted  += HandleShotStarted;
                _controller.ShotFinished += HandleShotFinished;
                _controller.BallReady    += Refresh;
                if (_controller.App != null) _controller.App.SettingsChanged += Refresh;
                _hole.Restarted          += HandleHoleStartedAgain;
                _course.HoleBuilt        += HandleHoleBuilt;
                _course.HoleCompleted    += HandleHoleCompleted;
                if (_turns != null) { _turns.MulliganTaken += HandleMulligan; _turns.Changed += Refresh; }
                if (_map != null)   { _map.Picked  += HandlePicked;  _map.Hovered += HandleHovered; }
                if (_course.ShortGame != null) _course.ShortGame.Changed += Refresh;
            }
            else
            {
                // Unhooked in the reverse direction of hooking, and the map is handed back with
                // picks, hold and marks cleared so nothing stale stays drawn.
                if (_course.ShortGame != null) _course.ShortGame.Changed -= Refresh;
                _controller.ShotStarted  -= HandleShotStarted;
                _controller.ShotFinished -= HandleShotFinished;
                _controller.BallReady    -= Refresh;
                if (_controller.App != null) _controller.App.SettingsChanged -= Refresh;
                _hole.Restarted          -= HandleHoleStartedAgain;
                _course.HoleBuilt        -= HandleHoleBuilt;
                _course.HoleCompleted    -= HandleHoleCompleted;
                if (_turns != null) { _turns.MulliganTaken -= HandleMulligan; _turns.Changed -= Refresh; }
                if (_map != null)
                {
                    _map.Picked  -= HandlePicked;
                    _map.Hovered -= HandleHovered;
                    _map.AcceptsPicks = false;
                    _map.HoldOnScreen = false;
                    _map.PickMark = null;
                    _map.PickCursor = null;
                }
            }
        }

        void Update()
        {
            // While a fade is pending nothing else runs: the picker, the hover marker and the keys
            // all wait until the pending action has run at the cut.
            if (_pending != null) { if (Time.unscaledTime >= _cutAt) RunPending(); return; }
            // The picker owns the keys while open, so the place and hit-again keys below cannot
            // fire on top of it.
            if (_picking) { UpdatePicker(); return; }
            UpdateHover();

            // Only a practice hole listens for the keys, and not in a frame another overlay has
            // taken them or holds them.
            if (_course == null || !_course.Holes.IsPractice || KeysHeld) return;
            if      (GameControls.Pressed(GameAction.PlaceBall)) OpenPicker();
            else if (GameControls.Pressed(GameAction.HitAgain))  HitAgain();
        }

        /// <summary>
        /// Another overlay has the keys, or they were taken this frame.
        /// </summary>
        static bool KeysHeld =>
            GameInput.TextEntryActive || GameInput.MenuOpen ||
            GameInput.CurtainClosed   || GameInput.CinematicActive || GameInput.LookingAhead ||
            GameInput.KeysTakenAtFrame == Time.frameCount;

        // ----- Putting the ball down -----

        /// <summary>Why this choice cannot be offered now — "" when nothing needs saying, null when it can.</summary>
        string Refusal()
        {
            // Outside a practice hole nothing is said; on a practice hole that is not offered, the
            // format says why.
            if (!IsOffered)
            {
                if (_course == null || !_course.Holes.IsPractice) return string.Empty;
                return FormatRefusal(_course.Format);
            }
            // Mid-fade, mid-flight (a replay excepted, which is cut), mid-drop or moving on:
            // refused silently with "" since the moment will pass.
            if (_pending != null || KeysHeldForTheGame ||
                (_controller.IsBallMoving && !_controller.IsReplaying) || _hole.DropInProgress || _course.MovingOn)
                return string.Empty;
            return null;
        }

        /// <summary>
        /// What a format says when the ball cannot be moved in it — nothing for a format where each
        /// plays their own ball, the shamble's own message for a shamble, and the team's ball otherwise.
        /// </summary>
        public static string FormatRefusal(RoundFormat format)
        {
            if (RoundFormats.OwnBall(format)) return string.Empty;
            return format == RoundFormat.Shamble ? ShambleBall : TeamBall;
        }

        /// <summary>Whether the game itself has the keys rather than another overlay.</summary>
        static bool KeysHeldForTheGame =>
            GameInput.MenuOpen || GameInput.CurtainClosed || GameInput.CinematicActive ||
            GameInput.LookingAhead || HighlightReel.IsPlaying || ScreenCurtain.TroubleShowing;

        /// <summary>Open the map to point at where the ball is to lie.</summary>
        public void OpenPicker()
        {
            if (_picking) return;
            string refusal = Refusal();
            // The active player is the computer and no human can take over the ball yet.
            if (refusal == null && PlayerToPlace() < 0) refusal = ComputersTurn;
            // A relief choice still waiting is made first.
            if (refusal == null && _hole.ReliefPending) refusal = ChooseFirst;
            // Keys can only steer the ring on a map; with no map the picker stays shut without a
            // message.
            if (refusal == null && _map == null) refusal = string.Empty;
            if (refusal != null) { Say("Place ball", refusal, false); return; }

            // A replay still playing is cut rather than left running under the picker.
            if (_controller.IsReplaying) _controller.CutReplay();
            // ChoiceOpen tells other overlays a choice has the keys; ClosePicker clears it again.
            _picking = true;
            // Recorded so the same key press that opened the picker is not read as a confirm in
            // this frame.
            _pickerOpenedAt = Time.frameCount;
            _heldSince = -1f;
            GameInput.ChoiceOpen = true;
            // The ring starts where the ball lies, clamped to the map so it is never off screen.
            _cursor = _map.KeepOnMap(PickerStart().ToUnity());
            _map.HoldOnScreen = true;
            ShowCard(false);
            _snapDirty = true;
            SnapIfDue(true);
            GolfLog.Info(LogCategory, "PLACE BALL: choosing where on the map.");
        }

        /// <summary>Where the picker's ring begins — where the ball lies now, or where it was left.</summary>
        Vec3 PickerStart()
        {
            // A holed-out ball has no lie of its own; the ring starts at the spot that player last
            // finished from, else last played from, else the cup.
            if (!_hole.IsHoledOut) return _hole.BallPosition;
            int player = PlayerToPlace();
            PracticeSpot spot = player < 0 ? null : s_history.FinishedOf(player) ?? s_history.OriginOf(player);
            return spot != null ? spot.From : _hole.CupPosition;
        }

        /// <summary>Move the ring, a key held being a walk.</summary>
        void UpdatePicker()
        {
            // The ball moved some other way, or the scene let go — there is nothing to point at.
            if (_hole == null || GameInput.MenuOpen || GameInput.CurtainClosed || GameInput.CinematicActive ||
                _controller.IsBallMoving || _course.MovingOn)
            { ClosePicker(chain: true); return; }

            // The key that opened the picker does not also confirm it, and typing is not steering.
            if (Time.frameCount == _pickerOpenedAt || GameInput.TextEntryActive) { SnapIfDue(false); return; }

            // Back or the place key again closes without placing; ClosedAtFrame lets other
            // handlers see that this frame's key was already spent.
            if (GameControls.Pressed(GameAction.Back) || GameControls.Pressed(GameAction.PlaceBall))
            {
                ClosedAtFrame = Time.frameCount;
                GameInput.KeysTakenAtFrame = Time.frameCount;
                ClosePicker(chain: true);
                return;
            }
            if (GameControls.Pressed(GameAction.Confirm))
            {
                // The key is marked taken so nothing else answers the same Enter this frame.
                GameInput.KeysTakenAtFrame = Time.frameCount;
                PlaceAtMark();
                return;
            }

            int east  = (GameControls.Held(GameAction.AimRight) ? 1 : 0) - (GameControls.Held(GameAction.AimLeft)   ? 1 : 0);
            int north = (GameControls.Held(GameAction.ChoiceUp) ? 1 : 0) - (GameControls.Held(GameAction.ChoiceDown) ? 1 : 0);
            // Nothing held resets the walk, so the next press is a tap again.
            if (east == 0 && north == 0) { _heldSince = -1f; SnapIfDue(true); return; }

            bool tapped = GameControls.Pressed(GameAction.ChoiceUp)   || GameControls.Pressed(GameAction.ChoiceDown) ||
                          GameControls.Pressed(GameAction.AimLeft)    || GameControls.Pressed(GameAction.AimRight);
            bool big    = GameControls.Held(GameAction.AimBigSteps);
            float now   = Time.unscaledTime;
            float step  = 0f;
            // A new press moves one whole step at once and starts the hold clock; held keys only
            // walk after RunAfterSeconds, so a quick tap moves exactly one step.
            if (tapped)
            {
                step = big ? ShiftStepMeters : StepMeters;
                if (_heldSince < 0f) _heldSince = now;
            }
            else if (_heldSince < 0f) _heldSince = now;
            else if (now - _heldSince >= RunAfterSeconds)
                step = (big ? ShiftRunSpeed : RunSpeed) * Time.unscaledDeltaTime;

            if (step > 0f)
            {
                // Normalised so a diagonal moves the same distance as a straight step, not about
                // 1.41 times as far.
                Vector3 direction = (_map.MapRight * east + _map.MapUp * north).normalized;
                _cursor = _map.KeepOnMap(_cursor + direction * step);
                _snapDirty = true;
            }
            SnapIfDue(false);
        }

        /// <summary>Lay the marked ball out — at most once every <see cref="SnapEverySeconds"/>.</summary>
        void SnapIfDue(bool now)
        {
            // The snap query is costly, so it runs at most every SnapEverySeconds unless forced;
            // the dirty flag keeps a pending move from being dropped.
            if (!_snapDirty || (!now && Time.unscaledTime < _snapAt)) return;
            _snapDirty = false;
            _snapAt = Time.unscaledTime + SnapEverySeconds;
            if (_map != null) _cursor = _map.KeepOnMap(_cursor);
            _spot = Snap(_cursor);
            Mark(_spot, _cursor);
            Refresh();
        }

        /// <summary>Put it down where the ring is.</summary>
        void PlaceAtMark()
        {
            // Forced so the ball goes exactly where the ring is now, not where it was up to 0.06 s
            // ago.
            SnapIfDue(true);
            if (_spot == null) { Say("Place ball", NowhereHere, false); return; }
            // The value is copied out before ClosePicker clears _spot, since the fade runs the
            // placement later.
            Vec3 spot = _spot.Value;
            ClosePicker(chain: false);
            Dip(() => PutDown(spot));
        }

        void ClosePicker(bool chain = true)
        {
            if (!_picking) return;
            _picking = false;
            _spot = null;
            GameInput.ChoiceOpen = false;
            if (_map != null) _map.HoldOnScreen = false;
            Mark(null, null);
            // chain decides whether the scorecard comes back now; a placement leaves it hidden
            // until the fade has run.
            if (chain) ShowCard(true);
            Refresh();
        }

        // ----- Where the ball could really lie -----

        /// <summary>The player pointed at the ground:  snap the ball to it, then start it down.</summary>
        void HandlePicked(Vector3 world)
        {
            string refusal = Refusal();
            if (refusal == null && PlayerToPlace() < 0) refusal = ComputersTurn;
            if (refusal != null) { Say("Place ball", refusal, false); return; }

            // The point is snapped again rather than trusted, so a click can only land where a
            // ball can lie.
            Vec3? spot = Snap(world);
            if (spot == null) { Say("Place ball", NowhereHere, false); return; }

            ClosePicker(chain: false);
            var landed = spot.Value;
            Dip(() => PutDown(landed));
        }

        /// <summary>Where a pointing device points at the map, or null once it leaves.</summary>
        void HandleHovered(Vector3? world)
        {
            // While picking, the mouse steers the ring itself; otherwise it only drives the hover
            // marker.
            if (_picking) { if (world != null) { _cursor = world.Value; _snapDirty = true; } return; }
            _hover = world;
            _hoverDirty = true;
        }

        /// <summary>Keep the ball marked where the pointer lies — at most once every <see cref="SnapEverySeconds"/>.</summary>
        void UpdateHover()
        {
            if (!_hoverDirty || Time.unscaledTime < _hoverAt) return;
            _hoverDirty = false;
            _hoverAt = Time.unscaledTime + SnapEverySeconds;
            // No marker is shown where a click would be refused.
            if (_hover == null || Refusal() != null || PlayerToPlace() < 0)
            { Mark(null, null); return; }
            Mark(Snap(_hover.Value), _hover);
        }

        void Mark(Vec3? spot, Vector3? pointed)
        {
            if (_map == null) return;
            _map.PickMark = spot.HasValue ? spot.Value.ToUnity() : (Vector3?)null;
            // The pointer is drawn on its own only when it is more than ShowPointedBeyond from the
            // snapped ball, or nothing snapped, so it does not cover the mark.
            bool apart = pointed.HasValue && (spot == null ||
                (new Vector2(pointed.Value.x - (float)spot.Value.X, pointed.Value.z - (float)spot.Value.Z).magnitude
                    > ShowPointedBeyond));
            _map.PickCursor = apart ? pointed : (Vector3?)null;
        }

        /// <summary>
        /// The nearest place the ball could lie to the world point, through
        /// <see cref="BallPlacement.Nearest"/>.
        /// </summary>
        Vec3? Snap(Vector3 world)
        {
            var ground = PlacementGround;
            // The height is dropped: the nearest lie is searched on the ground by X and Z only.
            return ground == null ? (Vec3?)null : BallPlacement.Nearest(ground, new Vec3(world.x, 0, world.z), _hole.CupPosition);
        }

        /// <summary>The ground the ball can be put down ON, with every building in the way of it.</summary>
        DropGround PlacementGround
        {
            get
            {
                // Built once per hole and cached; HandleHoleBuilt clears it so a new hole's ground
                // is used.
                if (_ground == null && _hole != null && _hole.Ground != null)
                {
                    _heights = _hole.Ground as HeightfieldGround;
                    _ground = new DropGround(_hole.Ground, InPlay, _hole.Trees);
                }
                return _ground;
            }
        }

        /// <summary>Inside the shot area and not under a building.</summary>
        bool InPlay(double x, double z) => _hole.InBounds(x, z) && !Built(x, z);

        /// <summary>
        /// Whether a building stands at (X,Z) — a DOWNWARD RAY onto the obstacles' own colliders.
        /// </summary>
        bool Built(double x, double z)
        {
            // A heightfield answers the height directly; any other ground is sampled.
            float groundY = _heights != null ? (float)_heights.HeightAt(x, z)
                                             : (float)_hole.Ground.Sample(x, z).Height;
            Vector3 high = new Vector3((float)x, groundY + LookDownFrom, (float)z);
            // The ray stops just short of LookDownFrom, so the ground itself at the spot is not
            // reached; only objects above it are hit. Triggers are ignored.
            int count = UnityEngine.Physics.RaycastNonAlloc(high, Vector3.down, s_hits,
                59.98f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var hit = s_hits[i].collider;
                // Only a collider under a BallObstacle counts as a building; other colliders the
                // ray meets are passed over.
                if (hit != null && hit.GetComponentInParent<BallObstacle>() != null) return true;
            }
            return false;
        }

        // ----- Putting the ball back -----

        int PlayerToPlace()
        {
            int active = ActivePlayer;
            // On a human's turn that human places; on the computer's turn a human may place only
            // once the hole is finished or waiting to move on.
            if (!IsComputer(active)) return active;
            bool round = _hole != null && (_hole.IsHoledOut ||
                (_course != null && _course.WaitingToAdvance));
            if (!round) return -1;
            for (int i = 0; i < PlayerCount; i++) if (!IsComputer(i)) return i;
            return -1;
        }

        void PutDown(Vec3 spot)
        {
            // Checked again at the cut, because the round may have changed during the fade.
            int player = IsOffered ? PlayerToPlace() : -1;
            // A round waiting to move on must be reopened for practice first, or the ball is not
            // put down.
            if (player < 0 || _course.WaitingToAdvance && !_course.ReopenForPractice()) return;
            if (_controller.IsReplaying) _controller.CutReplay();    // see OpenPicker

            // The spot's record is broken so the placed ball does not join the previous run of
            // balls.
            s_history.Break(player);
            _canAgain = false;
            _recorded = null;
            _hover    = null;
            Mark(null, null);
            // Only the first four players have a remembered spot; later indices are skipped.
            if (player < _putDownAt.Length) _putDownAt[player] = spot;

            // Two or more competitors go through PlayerTurns.
            if (_turns != null && player < _turns.PlayerCount) _turns.Activate(player, HoleController.PlacedAt(spot));
            else _hole.PlaceBall(spot);

            DistanceUnit unit = _course.Units;
            string line = HudText.Surface(_hole.Lie) + "   ·   " +
                          DrillText.Proximity(_hole.DistanceToPin, unit) + " TO THE PIN";
            GolfLog.Info(LogCategory, string.Format(CultureInfo.InvariantCulture,
                "Ball placed for player {0} on {1}, {2:F1} m from the hole.", player + 1, _hole.Lie, _hole.DistanceToPin));
            Say("Ball placed", (Several ? NameOf(player).ToUpperInvariant() + "   ·   " : string.Empty) + line, good:true);
            BallMoved?.Invoke(player, false);
            Refresh();
        }

        /// <summary>
        /// Play the last shot again, for whoever played it — the state from before that stroke comes
        /// back, and no stroke is counted.
        /// </summary>
        public bool HitAgain()
        {
            string refusal = Refusal();
            if (refusal == null && !_canAgain) refusal = NothingToHitAgain;
            if (refusal == null && IsComputer(_againPlayer)) refusal = "THE COMPUTER'S SHOT STANDS.";
            if (refusal != null) { Say("Hit again", refusal, false); return false; }

            // The picker closes with the card shown again, backing out to the shot rather than
            // past it.
            ClosePicker(chain: true);                  // back out to the shot, not past it
            int player = _againPlayer;
            // Taken now, so a shot finishing during the fade cannot change which state is
            // restored.
            PlayerHoleState state = _againState;       // snapshotted BEFORE the fade
            return Dip(() => PutBack(player, state));
        }

        void PutBack(int player, PlayerHoleState state)
        {
            // The same checks as PutDown, run again at the cut.
            if (!IsOffered || _course.WaitingToAdvance && !_course.ReopenForPractice()) return;
            if (_controller.IsReplaying) _controller.CutReplay();    // see OpenPicker

            s_history.Break(player);
            _canAgain = false;
            _recorded = null;
            _hover    = null;
            Mark(null, null);
            if (_turns != null && player < _turns.PlayerCount) _turns.Activate(player, state);
            else _hole.ResumeState(state);                // the stroke restored, not counted

            string distance = FreePractice.From(_hole.DistanceToPin, _hole.OnTee, _course.Units);
            GolfLog.Info(LogCategory, "HIT AGAIN: player " + (player + 1) + " plays the last shot again, " +
                distance.ToLowerInvariant() + ", lying " + state.Strokes + ".");
            Say("Hit again", (Several ? NameOf(player).ToUpperInvariant() + "   ·   " : string.Empty) +
                "NO STROKE COUNTED   ·   " + distance, good:true);
            BallMoved?.Invoke(player, true);
            Refresh();
        }

        // ----- Hitting again ------------------------------------------------------

        // A shot is attributed to whoever was playing when it started.
        void HandleShotStarted(Core.Shot shot, ShotResult result)
        {
            // A move under the fade was set up for the lie before this shot and is dropped.
            CancelPending();                           // its repositioning has not finished — it cannot apply
            ClosePicker(chain: true);                  // and the ring can no longer put the ball down
            _hover = null;
            Mark(null, null);
            // Without a result the finish cannot be matched, so the shot is not recorded.
            if (!IsOffered || result == null) { _started = null; return; }
            _started  = result;
            _shooter  = ActivePlayer;
            // Captured before the stroke so Hit again can restore the lie and stroke count from
            // before it.
            _before   = _hole.CaptureState();          // before the shot moves anything
            _fromTee  = _hole.OnTee;
            _cup      = _hole.CupPosition;
            _holeKey  = HoleKey;
        }

        void HandleShotFinished(Core.Shot shot, ShotResult result)
        {
            // Only the finish of the shot whose start was seen is recorded, so stray or repeated
            // finishes are ignored.
            if (_started == null || result != _started) return;
            _started = null;

            HoleOutcome outcome = _hole.LastOutcome;
            bool foul    = outcome == HoleOutcome.Water || outcome == HoleOutcome.OutOfBounds;
            // Holed out with no gimme distance records a distance of nothing to the cup.
            bool gimme = outcome == HoleOutcome.HoledOut && _hole.GimmeFromMeters <= 0;
            // Water or out of bounds records no distance; holed with no gimme records 0; holed
            // inside a gimme records the gimme distance; otherwise the distance left to the pin.
            double? from = foul ? (double?)null : gimme ? 0
                         : outcome == HoleOutcome.HoledOut ? _hole.GimmeFromMeters : _hole.DistanceToPin;
            s_history.Record(_shooter, _holeKey, result.StartPosition, _cup, _fromTee, _before.Strokes, from, gimme);
            if (outcome == HoleOutcome.HoledOut) s_history.HoledOut(_shooter, _hole.Strokes);

            _recorded = result;                        // lets a mulligan forget it again
            _canAgain     = true;
            _againPlayer  = _shooter;
            _againState   = _before;
            Refresh();
        }

        void HandleMulligan()
        {
            CancelPending();                           // its repositioning has not finished — it cannot apply
            // A shot still in the air was never recorded, so its run is only broken; a finished
            // one is taken back from the record.
            if (_started != null)     s_history.Break(_shooter);          // still in the air
            else if (_recorded != null) s_history.TakeBackLast(_againPlayer);  // already recorded
            _started  = null;
            _recorded = null;
            _canAgain = false;
            Refresh();
        }

        void HandleHoleCompleted()
        {
            Scorecard card = _course != null ? _course.Card : null;
            if (!IsOffered || card == null) return;
            for (int player = 0; player < card.PlayerCount; player++)
            {
                var state = _turns != null ? _turns.StateOf(player) : _hole.CaptureState();
                // A hole where a ball was placed by hand scores 0 for that player, so a practice
                // drop is not a real score.
                if (state.Placed) card.Record(player, _course.HoleIndex, 0);
            }
            Refresh();
        }

        void HandleHoleStartedAgain()
        {
            CancelPending();                           // its repositioning has not finished — it cannot apply
            ClosePicker(chain: true);                  // the cup it pointed at is gone
            s_history.BreakAll();
            _started  = null;
            _recorded = null;
            _canAgain = false;
            _hover    = null;
            Mark(null, null);
            // Put-down spots belong to one hole and are forgotten when it starts again.
            Array.Clear(_putDownAt, 0, _putDownAt.Length);
            Refresh();
        }

        /// <summary>
        /// A NEW hole has been built — its ground is new, so the placement ground is built again.
        /// </summary>
        void HandleHoleBuilt()
        {
            // The old ground and heights belong to the old hole, so both are dropped before
            // resetting as for a restart.
            _ground = null;
            _heights = null;
            HandleHoleStartedAgain();
        }

        // ----- The card -----

        /// <summary>
        /// One line per player with a practice spot, at most two, each that spot's record — named when
        /// there are several players.  <c>""</c> when no practice is offered, so a tournament card is
        /// unchanged.
        /// </summary>
        public string CardLines(System.Func<int, string> nameOf, int players)
        {
            if (!IsOffered) return string.Empty;
            List<string> lines = new List<string>(2);
            DistanceUnit unit  = _course.Units;
            // At most two lines are shown however many players there are.
            for (int player = 0; player < players && lines.Count < 2; player++)
            {
                PracticeSpot spot = s_history.FinishedOf(player) ?? s_history.OriginOf(player);
                if (spot == null) continue;
                string line = FreePractice.Line(spot, unit);
                lines.Add(players > 1 && nameOf != null ? nameOf(player) + "   " + line : line);
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// How far from the cup this player's ball was last put down.  <c>""</c> when nothing is known
        /// about it.
        /// </summary>
        public string PutDownFrom(int player)
        {
            // Empty for an unknown player or one beyond the four remembered spots.
            if (!IsOffered || player < 0 || player >= _putDownAt.Length || _putDownAt[player] == null) return string.Empty;
            return FreePractice.From((_hole.CupPosition - _putDownAt[player].Value).HorizontalMagnitude, false, _course.Units);
        }

        /// <summary>Play the last shot again.</summary>
        public void RequestHitAgain()
        {
            HitAgain();
        }

        /// <summary>Keep the map's picks and the practice strip in step with the practice.</summary>
        void Refresh()
        {
            bool offered = IsOffered;
            // Picks are only switched while listening, since Listen(false) hands the map back with
            // picks off.
            if (_map != null && _listening) _map.AcceptsPicks = offered;
            if (!Application.isPlaying) return;                 // no UI until there is a scene to sit over
            if (!offered) { _strip?.Hide(); return; }
            if (_strip == null) _strip = new PracticeStrip(PressFirst, PressSecond);
            // The strip may have nothing to build on yet; it tries again on the next refresh.
            if (!_strip.Build()) return;
            DistanceUnit unit = _course.Units;

            if (_picking)
            {
                string place = _spot != null
                    ? HudText.Surface(PlacementGround.SurfaceAt(_spot.Value.X, _spot.Value.Z)) + "   ·   " +
                      DrillText.Proximity((_hole.CupPosition - _spot.Value).HorizontalMagnitude, unit) + " TO THE PIN"
                    : NowhereHere;
                _strip.Show("PLACE BALL", place, PickerHelp, "PLACE   ENTER", "CANCEL   ESC", true);
                return;
            }

            ShortGameRunner short_game = _course.ShortGame;
            if (short_game != null)
            {
                _strip.Show(short_game.StripTitle, short_game.StripWhere, short_game.StripRecord,
                    "PLACE BALL   " + PlaceKey, "HIT AGAIN   " + AgainKey, CanHitAgain);
                return;
            }

            int player = ActivePlayer;
            string tag = Several ? "PRACTICE   ·   " + NameOf(player).ToUpperInvariant() : "PRACTICE";
            // The spot the ball is played from comes first; once holed out, the spot it finished
            // from.
            PracticeSpot spot = s_history.OriginOf(player) ?? (_hole.IsHoledOut ? s_history.FinishedOf(player) : null);
            string where, record;
            if (spot != null)
            {
                where = FreePractice.From(spot, unit);
                record = Record(spot, unit);
            }
            else
            {
                var ball = _hole.BallPosition; var cup = _hole.CupPosition;
                where = FreePractice.From((cup - ball).HorizontalMagnitude, _hole.OnTee, unit);
                // With no practice spot yet, the record for balls hit from exactly this lie is
                // looked up.
                record = Record(s_history.SpotAt(HoleKey, ball, cup), unit);
            }
            _strip.Show(tag, where, record,
                "PLACE BALL   " + PlaceKey, "HIT AGAIN   " + AgainKey, CanHitAgain);
        }

        static string Record(PracticeSpot spot, DistanceUnit unit) =>
            spot == null || spot.Count == 0 ? NoBallsYet
                : FreePractice.Balls(spot.Count) + "   ·   " + FreePractice.Record(spot, unit);

        void PressFirst()
        {
            if (GameInput.MenuOpen) return;
            if (_picking) { PlaceAtMark(); return; }
            OpenPicker();
        }

        void PressSecond()
        {
            if (GameInput.MenuOpen) return;
            if (_picking) { ClosePicker(); return; }
            HitAgain();
        }

        // ----- The fade, whatever puts the ball down -----

        bool Dip(Action action)
        {
            // Only one move can wait under the fade; a second request is refused rather than
            // queued.
            if (_pending != null) return false;

            var fade = Fade;
            // With no fade element, or outside play mode, the action runs at once.
            if (fade == null || !Application.isPlaying) { action(); ShowCard(true); return true; }

            fade.AddToClassList(FadeClass);
            _pending = action;
            _cutAt = Time.unscaledTime + FadeSeconds;
            return true;
        }

        void RunPending()
        {
            Action action = _pending;
            _pending = null;
            // An exception is logged and the fade still lifts, so the screen is never left black.
            try { if (action != null) action(); }
            catch (Exception e) { Debug.LogException(e, this); }
            finally { _fade?.RemoveFromClassList(FadeClass); ShowCard(true); }
        }

        void CancelPending()
        {
            if (_pending == null) return;
            // Dropped without running: the ball is never moved under a shot it was not set up for.
            _pending = null;                       // its placement must NOT run under a different shot
            _fade?.RemoveFromClassList(FadeClass);
            ShowCard(true);
        }

        VisualElement Fade
        {
            get
            {
                // Looked up again whenever the cached element has left its panel, as when the UI
                // is rebuilt.
                if (_fade == null || _fade.panel == null) _fade = HudElement("screen-fade");
                return _fade;
            }
        }

        void ShowCard(bool shown)
        {
            if (_scorecard == null || _scorecard.panel == null) _scorecard = HudElement("scorecard");
            if (_scorecard == null) return;
            // Null clears the inline value so the stylesheet's visibility applies again.
            if (shown) _scorecard.style.visibility = StyleKeyword.Null;
            else _scorecard.style.visibility = UnityEngine.UIElements.Visibility.Hidden;
        }

        static VisualElement HudElement(string name)
        {
            foreach (var doc in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                var root = doc != null && doc.isActiveAndEnabled ? doc.rootVisualElement : null;
                var hud = root?.Q<VisualElement>("hud-root");
                var element = hud?.Q<VisualElement>(name);
                if (element != null) return element;
            }
            return null;
        }

        void Say(string title, string detail, bool good = false)
        {
            if (string.IsNullOrEmpty(detail)) return;
            // The toast is searched for only once; if none is found no message is shown.
            if (_toast == null && !_toastLookedUp) { _toastLookedUp = true; _toast = UnityEngine.Object.FindFirstObjectByType<HudToast>(); }
            if (_toast != null) _toast.Show(title, detail, 2.8f, good);
        }

        int ActivePlayer => _turns != null ? _turns.ActiveIndex : 0;
        /// <summary>
        /// At least one player, even when the turns report none.
        /// </summary>
        int PlayerCount  => _turns != null ? Mathf.Max(1, _turns.PlayerCount) : 1;
        bool Several     => _turns != null && _turns.IsMultiplayer;
        bool IsComputer(int player) => _turns != null && _turns.IsComputer(player);
        string NameOf(int player) => _turns != null ? _turns.NameOf(player) : "Player " + (player + 1);
        string HoleKey => FreePractice.HoleKey(_course != null && _course.Course != null ? _course.Course.name : null,
                                             _course != null ? _course.HoleIndex : 0);

        // ----- State -----

        CoursePlayer _course;
        HoleController _hole;
        PlayerTurns _turns;
        ShotController _controller;
        OverheadMapPanel _map;
        HudToast _toast;
        bool _toastLookedUp;
        bool _listening;
        PracticeStrip _strip;

        // The held-arrow walk.
        int _pickerOpenedAt = -1;
        /// <summary>Frame count the picker was last closed by its own keys on.</summary>
        public static int ClosedAtFrame { get; private set; } = -1;
        float _heldSince = -1f;

        // Where each player's ball was last put down this hole.
        readonly Vec3?[] _putDownAt = new Vec3?[4];

        // The ball put down under a fade, and the ball given back to try again.
        float _cutAt = -1f;
        ShotResult _started;               // the shot whose landing is being watched
        int _shooter;                      // who struck it
        PlayerHoleState _before;           // captured before that stroke exists
        bool _fromTee;                     // whether the shot being watched was struck off the tee
        Vec3 _cup;                         // the cup it was played toward
        string _holeKey;                   // the hole it was played on (FreePractice.HoleKey)
        ShotResult _recorded;              // the last recorded result, which a mulligan takes back
        bool _canAgain;
        int _againPlayer;                  // whose last shot Hit again plays again
        PlayerHoleState _againState;

        // The player's ball placement.
        bool _picking;
        Vector3 _cursor;
        Vec3? _spot;                       // where the ball will lie, snapped to the ground
        bool _snapDirty;
        float _snapAt;
        Vector3? _hover;                   // where the mouse is pointed, streaming
        bool _hoverDirty;
        float _hoverAt;

        DropGround _ground;
        HeightfieldGround _heights;

        Action _pending;
        VisualElement _fade;
        VisualElement _scorecard;

        // Reusable, because a frame can ask DOWN for every building in the way of a spot:
        static readonly RaycastHit[] s_hits = new RaycastHit[8];
    }
}
