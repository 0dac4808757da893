using System;
using System.Globalization;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// Small shared bits of HUD text.
    /// </summary>
    public static class HudText
    {
        /// <summary>What a readout shows for a number it doesn't have.</summary>
        public const string Pending = "–";

        /// <summary>
        /// The same string, from the first space on smaller — so "68 mph" keeps its whole width in
        /// a smaller font. Requires rich text on the label, like the strong tiles' CAPS.
        /// </summary>
        public static string WithSmallUnit(string formatted) => WithSmallUnit(formatted, 60);

        /// <summary>With an explicit size, for separators inside a label rather than the unit of it.</summary>
        public static string WithSmallUnit(string formatted, int percent)
        {
            if (string.IsNullOrEmpty(formatted))
            {
                return formatted;
            }
            int space = formatted.IndexOf(' ');
            // Splits only at a space past the first character, and only when the text starts with
            // a digit or sign, so plain words and leading-space strings come back unchanged. With
            // the default size, "68 mph" becomes "68<size=60%><color=#B1C2CF> mph</color></size>";
            // the space itself goes into the smaller run.
            if (space <= 0 || (!char.IsDigit(formatted[0]) && formatted[0] != '-' && formatted[0] != '+'))
            {
                return formatted;
            }
            return formatted.Substring(0, space) + "<size=" + percent.ToString(CultureInfo.InvariantCulture)
                + "%><color=#B1C2CF>" + formatted.Substring(space) + "</color></size>";
        }

        /// <summary>A lie, as the HUD names it: out of the rough, sand, fairway...</summary>
        public static string Surface(SurfaceType surface)
        {
            // These two surfaces have two-word names, so they are spelled out with a space. Every
            // other surface is its enum name in capitals.
            if (surface == SurfaceType.Native)
            {
                return "TALL GRASS";
            }
            if (surface == SurfaceType.CartPath)
            {
                return "CART PATH";
            }
            return surface.ToString().ToUpperInvariant();
        }

        /// <summary>Adds a key hint badge and its description; returns the badge label so a
        /// caller can mirror its state (alternating flags like "ON"/"OFF").</summary>
        public static Label AddHint(VisualElement container, string key, string description)
        {
            // A missing container adds nothing and yields null. The overload below passes that
            // null on to KeyCaps.Follow.
            if (container == null)
            {
                return null;
            }
            // Both labels ignore the pointer, so the hint strip never takes clicks meant for what
            // lies under it.
            Label keyLabel = new Label(key) { pickingMode = PickingMode.Ignore };
            keyLabel.AddToClassList("keycap");
            container.Add(keyLabel);
            Label text = new Label(description) { pickingMode = PickingMode.Ignore };
            text.AddToClassList("hint-text");
            container.Add(text);
            return keyLabel;
        }

        /// <summary>A key hint for one or more actions, following the device and the chosen style.</summary>
        public static void AddHint(VisualElement container, KeyStyle style, string description, params GameAction[] actions)
        {
            // Keys are joined with a space, so several actions share one badge, for example both
            // aim keys.
            Label caps = AddHint(container, ControlNames.Keys(style, " ", actions), description);
            // The badge is handed over so that KeyCaps can rewrite it when the device or bindings
            // change later.
            KeyCaps.Follow(caps, style, actions);
        }

        /// <summary>The yardage unit of whoever is playing this controller — the play area that owns it.</summary>
        public static DistanceUnit UnitsOf(ShotController controller)
        {
            // Any missing link from controller to settings falls back to yards rather than
            // failing.
            return controller != null && controller.App != null && controller.App.Settings != null
                ? controller.App.Settings.units : DistanceUnit.Yards;
        }
    }

    /// <summary>
    /// A transient event message: big title, small detail, gently backdropped panel (see hud.css).
    /// Driven from the shot's event bus.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class HudToast : MonoBehaviour
    {
        private const string HiddenClass = "toast--hidden";
        private const string PlainClass = "toast--plain";
        private const string ScorePrefix = "toast--score-";
        private const string ScoreUnderClass = "toast--score-under";
        private const string ScoreOverClass = "toast--score-over";
        private const string ScoreAceClass = "toast--score-ace";

        [Tooltip("Optional: announces what happens to the ball on its way (hitting a tree).")]
        [SerializeField]
        private ShotController controller;

        private VisualElement _toast;
        private Label _title;
        private Label _detail;
        /// <summary>
        /// A negative value means hidden. IsShowing and Update both rely on that sign.
        /// </summary>
        private float _hideAt = -1f;
        private bool _pathBounceShown;
        private bool _skipShown;
        /// <summary>Every toast shown: its title, whether it is highlighted, and its score tone.</summary>
        public static event Action<string, bool, string> Shown;
        /// <summary>
        /// A pinned message counts as showing, because its hide time is float.MaxValue.
        /// </summary>
        public bool IsShowing => _hideAt >= 0f;

        /// <summary>What is on screen, for tests; empty when nothing is.</summary>
        public string CurrentTitle => IsShowing && _title != null ? _title.text : string.Empty;

        private void OnEnable()
        {
            // Without a root there is nothing to bind. The fields stay null and Show then does
            // nothing.
            VisualElement root = GetComponent<UIDocument>().rootVisualElement;
            if (root == null)
            {
                return;
            }
            _toast = root.Q<VisualElement>("toast");
            _title = root.Q<Label>("toast-title");
            _detail = root.Q<Label>("toast-detail");
            if (controller != null)
            {
                // The subscriptions here must match the removals in OnDisable exactly, or a
                // disabled toast would keep reacting to shots.
                controller.BallEvent += HandleBallEvent;
                controller.ShotStarted += HandleShotStarted;
                controller.ReplayStarted += HandleReplayStarted;
                controller.ReplayFinished += Hide;
            }
            // The camera director's event is static, so it is subscribed even when no controller
            // is set. The handler itself returns early without one.
            ShotCameraDirector.ReplayAngleShown += HandleReplayAngle;
        }

        private void OnDisable()
        {
            if (controller != null)
            {
                controller.BallEvent -= HandleBallEvent;
                controller.ShotStarted -= HandleShotStarted;
                controller.ReplayStarted -= HandleReplayStarted;
                controller.ReplayFinished -= Hide;
            }
            ShotCameraDirector.ReplayAngleShown -= HandleReplayAngle;
        }

        private void HandleReplayStarted(Shot shot, ShotResult result)
        {
            // The round viewer words its own replays, with its names; and so does the reel. A
            // replay offering angles words itself as each camera takes the stage.
            if (RoundWatch.IsSelected || HighlightReel.IsPlaying || (controller != null && controller.ReplayHasAngles))
            {
                return;
            }
            string label = "Last shot";
            // A holed-out moment is named by its score against par, or plainly as holed out when
            // the hole doesn't count against par. Any other replay reads "Last shot".
            if (controller != null && controller.ReplayIsOfAMoment
                && controller.PlayArea is HoleController hole && hole.IsHoledOut)
            {
                label = hole.CountsAgainstPar ? ScorecardPanel.ScoreName(hole.Strokes, hole.Par) : "HOLED OUT";
            }
            // Zero seconds keeps the replay title up until ReplayFinished hides it.
            Show("Replay", label.ToUpperInvariant(), 0f, false);
        }

        /// <summary>Names the angle while the replay moves from one camera to the next.</summary>
        private void HandleReplayAngle(ReplayAngle angle, bool putt)
        {
            // The round viewer and the highlight reel say their own things; this is for the shot
            // through the angles, which they don't use.
            if (RoundWatch.IsSelected || HighlightReel.IsPlaying || controller == null
                || !controller.IsReplaying || !controller.ReplayHasAngles)
            {
                return;
            }
            Show("Replay", AngleLine(angle, putt), 0f, false);
        }

        /// <summary>Which angle a replay line names: the angle and, where a camera key swaps angles, the key.</summary>
        public static string AngleLine(ReplayAngle angle, bool putt)
        {
            return AngleLine(angle, putt, KeyCaps.Now(GameAction.Camera));
        }

        /// <summary>The same, against the keys the player has now.</summary>
        public static string AngleLine(ReplayAngle angle, bool putt, string cameraKey)
        {
            // With camera key "C", a putt angle reads "LAST SHOT   ·   <angle name>   ·   C:
            // ANOTHER ANGLE".
            string line = "LAST SHOT   ·   " + ReplayAngles.Name(angle, putt);
            // The key that swaps angles repeats on every angle — except where there is no key to
            // name, and the line would ask for a button that isn't there.
            return string.IsNullOrEmpty(cameraKey) ? line : line + "   ·   " + cameraKey + ": ANOTHER ANGLE";
        }

        private void HandleShotStarted(Shot shot, ShotResult result)
        {
            // These once-per-shot announcements are re-armed at every new shot, so a later shot
            // can skip or bounce and be named again.
            _pathBounceShown = false;
            _skipShown = false;
            // This handler is only subscribed when a controller is set, so the controller is not
            // checked here.
            LieEffect lie = controller.CurrentLie;
            // A shot the face didn't make announces itself before anything else — and under the
            // line it says what the lie cost on top of the miss.
            if (ShowStrike(shot, lie))
            {
                return;
            }
            if (lie.IsNone)
            {
                return;
            }
            string message = lie.Lie == SurfaceType.Bunker ? "Out of the sand"
                : lie.Lie == SurfaceType.Native ? "Out of the tall grass" : "Out of the rough";
            Show(message,
                "-" + lie.SpeedLossPercent.ToString("F0", CultureInfo.InvariantCulture) + "% BALL SPEED   ·   LESS SPIN",
                2.6f, false);
        }

        /// <summary>Announces a mishit — one the player can see — under its own headline. Flush contact says nothing.</summary>
        private bool ShowStrike(Shot shot, LieEffect lie)
        {
            StrikeAnalysis strike = controller.CurrentStrike;
            if (strike == null || !strike.IsMishit)
            {
                return false;
            }
            CultureInfo culture = CultureInfo.InvariantCulture;
            // The smash line exists only when the strike has an efficiency. Otherwise it is empty,
            // and a default-case mishit then shows no detail row at all.
            string smash = strike.Efficiency.HasValue
                ? "SMASH " + strike.SmashFactor.Value.ToString("F2", culture)
                    + "  (FLUSH " + strike.FlushSmash.Value.ToString("F2", culture) + ")"
                : string.Empty;
            string detail;
            switch (strike.Kind)
            {
                case StrikeKind.Topped:
                    // Nothing was hit out cleanly — no efficiency — so the result is the figure.
                    detail = "LAUNCHED AT " + shot.Ball.LaunchAngleDeg.ToString("F0", culture)
                              + "°   ·   IT RUNS ALONG THE GROUND";
                    break;
                case StrikeKind.Thin:
                    detail = "LOW ON THE FACE   ·   LAUNCHED AT " + shot.Ball.LaunchAngleDeg.ToString("F0", culture)
                              + "°"
                              + (strike.ExpectedLaunchRad.HasValue
                                    ? "  (USUAL " + UnitConversion.RadToDeg(strike.ExpectedLaunchRad.Value).ToString("F0", culture) + "°)"
                                    : string.Empty);
                    break;
                case StrikeKind.Fat:
                    LieEffect grass = controller.CurrentStrikeEffect;
                    detail = grass.IsNone
                        ? "THE GROUND CAME FIRST   ·   THE MAT FORGAVE IT   ·   " + smash
                        : "THE GROUND CAME FIRST   ·   -" + grass.SpeedLossPercent.ToString("F0", culture)
                            + "% BALL SPEED OFF TURF";
                    break;
                default:
                    detail = smash;
                    break;
            }
            // A lie penalty is added to whichever mishit line was built, including an empty one,
            // which then starts with the separator.
            if (!lie.IsNone)
            {
                detail += "   ·   LIE -" + lie.SpeedLossPercent.ToString("F0", culture) + "%";
            }
            // Returning true stops the caller from also showing the lie toast, so one shot never
            // shows two start messages.
            Show(strike.Title, detail, 3.2f, false);
            return true;
        }

        private void HandleBallEvent(TrajectoryEvent ballEvent)
        {
            if (ballEvent.Type == TrajectoryEventType.Knock)
            {
                Show("Hit a tree", null, 2.2f, false);
            }
            else if (ballEvent.Type == TrajectoryEventType.Obstacle
                && !(controller != null && controller.PlayArea is DrivingRange range && range.RollFromTheStart))
            {
                // At the range a ball meeting one is shown rolling off it, silently — "hit an
                // obstacle" over a ball cantering down the target line reads as a mistake. Anywhere
                // there is a hole on, it is — as for a tree.
                Show("Hit an obstacle", null, 2.2f, false);
            }
            else if (ballEvent.Type == TrajectoryEventType.Flagstick)
            {
                Show("Off the flagstick!", null, 2.6f, true);
            }
            else if (ballEvent.Type == TrajectoryEventType.CupRim)
            {
                Show("Lipped out", null, 2.4f, false);
            }
            else if (ballEvent.Type == TrajectoryEventType.WaterSkip && !_skipShown)
            {
                _skipShown = true;
                Show("Skipped off the water", null, 2.4f, true);
            }
            else if (ballEvent.Type == TrajectoryEventType.Bounce
                && ballEvent.Surface == SurfaceType.CartPath && !_pathBounceShown && ballEvent.Speed > 4.0)
            {
                _pathBounceShown = true;
                Show("Off the cart path", "A HARD BOUNCE", 2.2f, false);
            }
        }

        public void Show(string title, string detail = null, float seconds = 3.5f, bool highlight = true, string tone = null)
        {
            // Without the toast element, or with no title, nothing is shown and the hide timer is
            // left as it was.
            if (_toast == null || string.IsNullOrEmpty(title))
            {
                return;
            }
            _title.text = title.ToUpperInvariant();
            _detail.text = detail ?? string.Empty;
            // An empty or missing detail hides the second line completely rather than leaving a
            // blank row.
            _detail.style.display = string.IsNullOrEmpty(detail) ? DisplayStyle.None : DisplayStyle.Flex;
            // The pill's own colour is reserved for the hit-highlight beat; the ordinary
            // event/score toasts ride the same glassy tone as the hints panel one notch over.
            _toast.EnableInClassList(PlainClass, !highlight);
            // Every score tone is cleared first, so a tone from the previous toast never carries
            // over to one shown without a tone.
            _toast.RemoveFromClassList(ScoreUnderClass);
            _toast.RemoveFromClassList(ScoreOverClass);
            _toast.RemoveFromClassList(ScoreAceClass);
            if (!string.IsNullOrEmpty(tone))
            {
                // The tone is appended to the prefix, so only "under", "over" or "ace" match the
                // classes that are cleared above.
                _toast.AddToClassList(ScorePrefix + tone);
            }
            _toast.RemoveFromClassList(HiddenClass);
            // A non-positive duration pins the message until Hide is called. The replay toasts
            // pass 0 and are cleared by ReplayFinished. Unscaled time keeps a paused or slowed
            // game from stretching the countdown.
            _hideAt = seconds > 0f ? Time.unscaledTime + seconds : float.MaxValue;
            // Listeners get the title as passed, not the upper-cased text on screen.
            Shown?.Invoke(title, highlight, tone);
        }

        /// <summary>Hides the message now; a later Show starts fresh.</summary>
        public void Hide()
        {
            _hideAt = -1f;
            if (_toast != null)
            {
                _toast.AddToClassList(HiddenClass);
            }
        }

        private void Update()
        {
            if (_hideAt >= 0f && Time.unscaledTime >= _hideAt)
            {
                Hide();
            }
        }
    }

    /// <summary>
    /// A hint per action the scene has, drawn from the bindings in force. Refreshes on a settings
    /// change, a device change and a rebind so the catalogue stays in step.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class KeyHintsPanel : MonoBehaviour
    {
        [SerializeField]
        private LannoRexApp app;

        [Tooltip("Also list the keys of a hole: aim and restart.")]
        [SerializeField]
        private bool holeKeys;

        [Tooltip("Also list the club keys (scenes with a ClubSelection).")]
        [SerializeField]
        private bool clubKeys;

        private VisualElement _container;

        private void OnEnable()
        {
            VisualElement root = GetComponent<UIDocument>().rootVisualElement;
            _container = root != null ? root.Q<VisualElement>("hints") : null;
            if (app != null)
            {
                app.SettingsChanged += Rebuild;
            }
            GameControls.DeviceChanged += Rebuild;
            GameControls.BindingsChanged += Rebuild;
        }

        private void OnDisable()
        {
            if (app != null)
            {
                app.SettingsChanged -= Rebuild;
            }
            GameControls.DeviceChanged -= Rebuild;
            GameControls.BindingsChanged -= Rebuild;
        }

        private void Start()
        {
            // The events only cover later changes, so the first list is built here.
            Rebuild();
        }

        private void Rebuild()
        {
            if (_container == null)
            {
                return;
            }
            // Every rebuild starts from an empty container. Rebuilds fire on settings, device and
            // binding changes, so hints would pile up otherwise.
            _container.Clear();
            // The round viewer has its own short list and none of the play hints below.
            if (RoundWatch.IsSelected)
            {
                Hint("Hold / go on", GameAction.GoOn);
                Hint("Shot", GameAction.AimLeft, GameAction.AimRight);
                Hint("Next hole", GameAction.NextHole);
                Hint("Camera", GameAction.Camera);
                // To take the round out, like everything else.
                Hint("Menu", GameAction.Menu);
                return;
            }
            // The mock source has no real swing, so its hit and practice-shot keys are listed only
            // when it is present.
            bool mock = app != null && app.MockSource != null;
            // Hit is listed only where clubs are too, and ahead of the club keys.
            if (mock && clubKeys)
            {
                Hint("Hit", GameAction.Hit);
            }
            if (clubKeys)
            {
                Hint("Club", GameAction.ClubUp, GameAction.ClubDown);
                Hint("Bag", GameAction.Bag);
            }
            if (mock)
            {
                Hint("Driver / 7i / PW", GameAction.PracticeDriver, GameAction.PracticeSevenIron, GameAction.PracticeWedge);
                Hint("Fat / topped", GameAction.PracticeFat, GameAction.PracticeTopped);
            }
            if (holeKeys)
            {
                Hint("Aim", GameAction.AimLeft, GameAction.AimRight);
                Hint("Target view", GameAction.TargetView);
                Hint("Green grid on / off", GameAction.GreenGrid);
                Hint("Mulligan", GameAction.Mulligan);
                // These formats only apply with more than one player. A single player gets neither
                // the extra-ball key nor the two-ball exclusion on Unplayable.
                bool twoball = app != null && app.PlayerCount > 1 && app.Settings != null && app.Settings.roundFormat == RoundFormat.BestBall;
                bool skins = app != null && app.PlayerCount > 1 && app.Settings != null && app.Settings.roundFormat == RoundFormat.Skins;
                if (!twoball && !CourseDrill.IsSelected)   // No ball to leave in the rough at the range.
                {
                    Hint("Unplayable", GameAction.Unplayable);
                }
                Hint("Restart", GameAction.RestartHole);
                if (twoball || skins)
                {
                    Hint("Another ball", GameAction.AnotherBall);
                }
                // The flyover is a course asset; the range scene has no holes for one to frame.
                if (HasFlyover() && !CourseDrill.IsSelected)
                {
                    Hint("Flyover", GameAction.Flyover);
                }
                if (CoursePractice.Offered)
                {
                    Hint("Place ball", GameAction.PlaceBall);
                    Hint("Hit again", GameAction.HitAgain);
                }
            }
            else if (app != null && app.PlayerCount > 1)
            {
                Hint("Next player", GameAction.NextPlayer);
            }
            Hint("Stats", GameAction.Statistics);
            Hint("Manual shot", GameAction.ManualShot);
            Hint("Details", GameAction.Details);
            Hint("Camera", GameAction.Camera);
            Hint("Replay", GameAction.Replay);
            // The same key the pause panel closes on, every scene.
            Hint("Menu", GameAction.Menu);
        }

        /// <summary>A hint's key, in whichever device is in hand now: the keyboard badge case,
        /// or the pad button — the panels switch with the device.</summary>
        private void Hint(string description, params GameAction[] actions)
        {
            // An empty name means the current device has no binding for any of these actions.
            string key = GameControls.Device == ControlDevice.Gamepad
                ? ControlNames.Pads(KeyStyle.Title, GameControls.PadStyle, " ", actions)
                : ControlNames.Keys(KeyStyle.Title, " ", actions);
            // An action the device doesn't have is left out rather than asked for by name.
            if (key.Length > 0)
            {
                HudText.AddHint(_container, key, description);
            }
        }

        private bool _flyoverLookedUp;
        private bool _hasFlyover;

        /// <summary>
        /// The scene is searched once per component and the answer kept. A flyover that appears
        /// later is not picked up by this panel.
        /// </summary>
        private bool HasFlyover()
        {
            if (!_flyoverLookedUp)
            {
                _flyoverLookedUp = true;
                _hasFlyover = UnityEngine.Object.FindFirstObjectByType<HoleFlyover>() != null;
            }
            return _hasFlyover;
        }
    }
}
