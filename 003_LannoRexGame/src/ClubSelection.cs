using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Holds the chosen club and swing length between shots and hands the club to the shot
    /// controller. It also suggests a club for each new lie on the hole and fires mock
    /// shots from the keys.
    /// </summary>
    public sealed class ClubSelection : MonoBehaviour
    {
        [Tooltip("Optional: suggests a club for every new lie on the hole.")]
        [SerializeField] private HoleController hole;
        [Tooltip("Optional: the golfer by the ball. With one, a mock shot is a swing and the "
                 + "ball leaves at impact.")]
        [SerializeField] private GolferAvatar golfer;
        [SerializeField] private ShotController controller;

        private int _index;

        /// <summary>The club and length that were suggested, while they still stand.</summary>
        private Club _suggestedClub;
        private SwingLength _suggestedSwing = SwingLength.Full;

        public event Action<Club> Changed;

        public bool KeysEnabled { get; set; } = true;

        /// <summary>The caddie's read of this lie for this player - none when there is
        /// nothing to say.</summary>
        public CaddieAdvice Advice => _advisor.Advice;

        public event Action AdviceChanged
        {
            add => _advisor.Changed += value;
            remove => _advisor.Changed -= value;
        }

        private readonly CaddieAdvisor _advisor = new CaddieAdvisor();
        private readonly LatePress _hit = new LatePress();

        public Club Current => ClubSet.Standard[_index];
        public int CurrentIndex => _index;

        /// <summary>
        /// How to carry it: the suggested length, until the hand chooses a club of its own.
        /// After that - or where nothing was suggested - a full swing.
        /// </summary>
        public SwingLength SwingInHand
        {
            get
            {
                // The reference check means reselecting the same club by hand keeps the suggested
                // swing, while any other club falls back to full.
                if (_suggestedClub == null || !ReferenceEquals(_suggestedClub, Current))
                    return SwingLength.Full;
                return _suggestedSwing;
            }
        }

        private void OnEnable()
        {
            if (controller == null) return;
            controller.BallReady += HandleBallReady;
            controller.ShotStarted += HandleShotStarted;
            controller.ClubInHand = Current;
        }

        private void OnDisable()
        {
            if (controller != null)
            {
                controller.BallReady -= HandleBallReady;
                controller.ShotStarted -= HandleShotStarted;
            }
            // The advice is quietly reset without firing AdviceChanged while the component is
            // going down.
            _advisor.Clear(announce: false);
        }

        private void Start() => HandleBallReady();

        private void HandleBallReady()
        {
            Suggest();
            // The caddie plans for this lie once the ball is ready, against the club in hand.
            if (hole != null)
                _advisor.Plan(controller != null ? controller.App : null, hole, Current);
        }

        /// <summary>A shot under way clears the caddie's advice.</summary>
        private void HandleShotStarted(Shot shot, ShotResult result) => _advisor.Clear();

        private void Update()
        {
            if (hole != null)
                _advisor.Tick(controller != null ? controller.App : null, hole);

            var ready = KeysFree(KeysEnabled);
            // The hit is recorded in Update but fired in LateUpdate, so a club key pressed in the
            // same frame wins over the swing.
            _hit.Early(ready && GameControls.Pressed(GameAction.Hit), Time.frameCount);

            // The club keys wait for the gameplay keys to be free.
            if (!ready) return;

            // One press is one club.
            if (GameControls.Pressed(GameAction.ClubUp)) Step(-1);
            else if (GameControls.Pressed(GameAction.ClubDown)) Step(1);
        }

        /// <summary>
        /// The hit key fires a mock shot, read in its own pass after the club keys.
        /// </summary>
        private void LateUpdate()
        {
            // A hit pressed together with a club key does not swing.
            var hit = KeysFree(KeysEnabled) && GameControls.Pressed(GameAction.Hit)
                && !GameControls.Pressed(GameAction.ClubUp)
                && !GameControls.Pressed(GameAction.ClubDown);
            // LatePress pairs this frame's early read with the late one, so one press fires at
            // most once.
            if (_hit.Late(hit, Time.frameCount)) SwingMockShot();
        }

        /// <summary>The gameplay keys are free: enabled, not blocked, and no round being watched.</summary>
        public static bool KeysFree(bool keysEnabled)
            => keysEnabled && !GameInput.GameplayKeysBlocked && !RoundWatch.IsSelected;

        public void Select(int index)
        {
            // Out-of-range indices are clamped, never wrapped; reselecting the current club sends
            // no Changed.
            index = Mathf.Clamp(index, 0, ClubSet.Standard.Count - 1);
            if (index == _index) return;
            _index = index;
            if (controller != null) controller.ClubInHand = Current;
            Changed?.Invoke(Current);
        }

        public void Select(Club club)
        {
            var found = ClubSet.IndexOf(club);
            // A club not in the standard set is ignored, leaving the current selection.
            if (found >= 0) Select(found);
        }

        public void Step(int direction)
        {
            var n = ClubSet.Standard.Count;
            // The double modulo keeps the index in range for negative steps: from 0 going up by
            // one gives n - 1.
            Select(((_index + direction) % n + n) % n);
        }

        /// <summary>The active player's carry profile.</summary>
        public IReadOnlyDictionary<string, double> Carries
        {
            get
            {
                var app = controller != null ? controller.App : null;
                return app != null && app.Settings != null ? app.ActivePlayer.carries : null;
            }
        }

        /// <summary>
        /// Arms a suggested club for the lie this ball sits on. With the caddie off, only the
        /// putter on the green, and a club in place of a putter off the tee.
        /// </summary>
        public void Suggest()
        {
            // Nothing is suggested on a holed-out hole, so the last club stays in hand.
            if (hole == null || hole.IsHoledOut) return;

            var app = controller != null ? controller.App : null;
            if (app != null && app.Settings != null && app.Settings.caddie == CaddieMode.Off)
            {
                if (hole.Lie == SurfaceType.Green)
                    Hand(new ClubSuggestion(ClubSet.Putter, SwingLength.Full));
                else if (hole.Strokes == 0 && Current.IsPutter)
                    Hand(new ClubSuggestion(ShotPlaysLike.Suggest(hole, app), SwingLength.Full));
                return;
            }

            Hand(ShotPlaysLike.SuggestSwing(hole, app));
        }

        /// <summary>Arms the suggested club and swing, and announces it.</summary>
        private void Hand(ClubSuggestion pick)
        {
            // Taken before the suggestion is stored, since SwingInHand reads the stored club.
            var before = SwingInHand;
            _suggestedClub = pick.Club;
            _suggestedSwing = pick.Swing;
            var was = _index;
            Select(pick.Club);
            // A relength is news too, even where the club was already there.
            if (_index == was && SwingInHand != before) Changed?.Invoke(Current);
        }

        /// <summary>
        /// Takes a mock shot. With a golfer, the shot runs behind the swing and the ball
        /// leaves at impact; while a swing is already under way nothing is fired.
        /// </summary>
        public void SwingMockShot()
        {
            if (!CanHitMockShot()) return;
            // A second press during a swing is dropped rather than fired at once.
            if (golfer != null && golfer.IsSwinging) return;

            // When the golfer cannot swing, the shot is fired straight away so a press is never
            // lost.
            if (golfer == null || !golfer.Swing(() => HitMockShot())) HitMockShot();
        }

        /// <summary>
        /// Runs an action behind the golfer's swing; without a golfer, or while one is
        /// already swinging, it runs at once.
        /// </summary>
        public void SwingThen(Action hit)
        {
            if (hit == null) return;
            // Unlike the mock shot, an action asked for mid-swing runs at once instead of being
            // dropped.
            if (golfer == null || golfer.IsSwinging || !golfer.Swing(hit)) hit();
        }

        private bool CanHitMockShot()
        {
            var app = controller != null ? controller.App : null;
            if (app == null || app.MockSource == null || controller.PlayArea == null || !controller.PlayArea.CanPlay)
                return false;
            if (app.ActivePlayer != null && app.ActivePlayer.IsComputer) return false;
            // Shots are refused while the ball rolls, unless it is a replay or the play area takes
            // shots during play.
            return !controller.IsBallMoving || controller.IsReplaying || controller.AcceptsShotsWhilePlaying;
        }

        /// <summary>
        /// Fires a mock shot: a putt paced to the target, or a shot powered for its distance.
        /// </summary>
        public Shot HitMockShot()
        {
            var app = controller != null ? controller.App : null;
            if (app == null || app.MockSource == null || controller.PlayArea == null || !controller.PlayArea.CanPlay)
                return null;
            // Checked again here because HitMockShot runs later at impact, and the ball or play
            // area may have changed during the swing.
            if (controller.IsBallMoving && !controller.IsReplaying && !controller.AcceptsShotsWhilePlaying) return null;

            var area = controller.PlayArea;
            var setup = area.GetShotSetup();

            var simulator = new BallSimulator(surfaces: app.Surfaces);
            // The green test applies only with a hole, so on a range without one only the putter
            // putts.
            if (Current.IsPutter
                || area.Ground.Sample(setup.StartPosition.X, setup.StartPosition.Z).Surface == SurfaceType.Green
                    && hole != null)
            {
                // A putt is paced for the distance to the target, 6 m when there is none.
                var distance = area.TargetPosition.HasValue
                    ? (area.TargetPosition.Value - setup.StartPosition).HorizontalMagnitude
                    : 6d;
                // The 0.35 is passed as given to the pacing; 6 m stands in when there is no
                // target.
                return app.MockSource.FirePutt(MockCaddie.PuttSpeedFor(distance, 0.35, simulator, setup,
                    app.Environment, area.Ground));
            }

            // Without a target the shot goes at full power.
            var power = 1d;
            if (area.TargetPosition.HasValue)
            {
                var distance = (area.TargetPosition.Value - setup.StartPosition).HorizontalMagnitude;
                var handedness = app.ActivePlayer.handedness;
                power = MockCaddie.PowerFor(Current, distance, simulator, setup, app.Environment, area.Ground,
                    app.Settings == null || app.Settings.liePenalties,
                    UnevenLies.For(area, app.Settings, handedness, ShotKind.Full), handedness);
            }

            return app.MockSource.Fire(Current, power);
        }
    }
}
