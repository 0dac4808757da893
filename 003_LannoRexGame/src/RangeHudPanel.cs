/*
 * Drives a driving-range HUD on a UI Toolkit document: a header title and subtitle, a set of aim
 * controls, and a toast after each shot. OnEnable looks up the labels, rebuilds the aim controls
 * and subscribes Refresh and the two shot handlers to the controller, its app and the skills
 * challenge; OnDisable removes each of those subscriptions. HandleShotStarted grades a shot in
 * free practice and records which shot the grade belongs to, and HandleShotFinished reads that
 * pair back. Refresh picks the subtitle in priority order: a running skills game, then
 * multi-player turn rotation, then the span of target distances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    [RequireComponent(typeof(UIDocument))]
    public sealed class RangeHudPanel : MonoBehaviour
    {
        [SerializeField] private DrivingRange range;
        [SerializeField] private ShotController controller;
        [SerializeField] private HudToast toast;
        [Tooltip("Optional: while a skills game is on it says how near each ball finished itself.")]
        [SerializeField] private SkillsChallenge skills;

        /// <summary>
        /// Set together with _grade in HandleShotStarted and compared by reference in
        /// HandleShotFinished, so a grade is only shown for the shot it was computed for.
        /// </summary>
        private Shot _gradedShot;
        private RangeGrades.Graded? _grade;
        private Label _venueTitle;
        private Label _venueSubtitle;
        private RangeAimControls _aim;

        void OnEnable()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            if (root == null) return;

            _venueTitle = root.Q<Label>("venue-title");
            _venueSubtitle = root.Q<Label>("venue-subtitle");
            // Any earlier aim controls are disposed before a new set is built on the same root.
            _aim?.Dispose();
            // The aim controls need both range and controller; without either, _aim stays null and
            // Update skips Tick.
            if (range != null && controller != null)
                _aim = new RangeAimControls(root, range, controller, skills);

            if (controller != null)
            {
                controller.ShotStarted += HandleShotStarted;
                controller.ShotFinished += HandleShotFinished;
                // With no App, settings and active-player changes never reach Refresh; only Start
                // and skills changes update the header.
                if (controller.App != null)
                {
                    controller.App.SettingsChanged += Refresh;
                    controller.App.ActivePlayerChanged += Refresh;
                }
            }
            if (skills != null)
                skills.Changed += Refresh;
        }

        void OnDisable()
        {
            _aim?.Dispose();
            _aim = null;
            if (controller != null)
            {
                controller.ShotStarted -= HandleShotStarted;
                controller.ShotFinished -= HandleShotFinished;
                if (controller.App != null)
                {
                    controller.App.SettingsChanged -= Refresh;
                    controller.App.ActivePlayerChanged -= Refresh;
                }
            }
            if (skills != null)
                skills.Changed -= Refresh;
        }

        void Start()
        {
            // Start runs after the first OnEnable, so the header is filled before any event has
            // fired.
            Refresh();
        }

        void Update()
        {
            _aim?.Tick();
        }

        private void Refresh()
        {
            var app = controller != null ? controller.App : null;
            // With several players the title names the active player and a 1-based slot, so index
            // 1 reads "P2".
            if (_venueTitle != null)
                _venueTitle.text = app != null && app.PlayerCount > 1
                    ? "TO PLAY · " + app.ActivePlayer.name.ToUpperInvariant() +
                      " · P" + (app.ActivePlayerIndex + 1)
                    : "DRIVING RANGE";

            // The title is set even without a range, but the subtitle needs both its label and the
            // range, because the target path reads range.TargetGreens.
            if (_venueSubtitle == null || range == null) return;

            // A skills game owns the subtitle while it is on.
            var game = skills != null ? skills.Game : null;
            if (game != null && !game.IsOver)
            {
                _venueSubtitle.text = game.Title + "   ·   " + game.ShotsPerTurn +
                    (game.ShotsPerTurn == 1 ? " SHOT / TURN" : " SHOTS / TURN");
                return;
            }
            // With more than one player, turns rotate through the group.
            if (app != null && app.PlayerCount > 1)
            {
                // A rotation of 0 reads as manual turns; any other value is shown as the shot
                // count per turn.
                int rotation = app.Settings.rangeShotsPerTurn;
                _venueSubtitle.text = "LOCAL RANGE · " +
                    (rotation == 0
                        ? "MANUAL TURNS"
                        : rotation + (rotation == 1 ? " SHOT / TURN" : " SHOTS / TURN"));
                return;
            }

            var unit = HudText.UnitsOf(controller);
            var spans = new List<double>();
            foreach (var green in range.TargetGreens)
                spans.Add(TargetDistance(green, unit));
            // Sorting puts the nearest green first and the farthest last, which is all the span
            // below reads.
            spans.Sort();

            if (spans.Count == 0)
            {
                _venueSubtitle.text = "PRACTICE";
                return;
            }
            var near = spans[0].ToString("F0", CultureInfo.InvariantCulture);
            var far = spans[spans.Count - 1].ToString("F0", CultureInfo.InvariantCulture);
            // When both ends format alike, for example both "150", one number is shown instead of
            // "150 TO 150".
            var span = near == far ? near : near + " TO " + far;
            _venueSubtitle.text = "TARGETS   ·   " + span + (unit == DistanceUnit.Yards ? " YD" : " M");
        }

        /// Distance from the tee to a green in the unit, snapped to a multiple of 5 when close to one.
        private double TargetDistance(DrivingRange.TargetGreen green, DistanceUnit unit)
        {
            // Distance is the component along the tee's forward axis, or the range's when there is
            // no tee, so a green off to the side counts only its forward part and one behind the
            // tee comes out negative.
            var origin = range.Tee != null ? range.Tee.position : range.transform.position;
            var toward = range.Tee != null ? range.Tee.forward : range.transform.forward;
            var meters = UnitConversion.MetersTo(
                unit, Vector3.Dot(green.center - origin, toward));
            // Snap to the nearest 5 only when within 0.6 of it; otherwise round to a whole number.
            var rounded = Math.Round(meters / 5) * 5;
            // Example: 149.6 is 0.4 from 150, so 150 is returned; 148.7 is 1.3 from 150, so it
            // rounds to 149 instead.
            return Math.Abs(meters - rounded) < 0.6 ? rounded : Math.Round(meters);
        }

        private void HandleShotStarted(Shot shot, ShotResult result)
        {
            _gradedShot = shot;
            var app = controller != null ? controller.App : null;
            // A grade is made only with an app present and in free practice; otherwise _grade is
            // null and the finish handler can show only the on-target toast.
            _grade = app != null && RangeGrades.InFreePractice(range, skills)
                ? RangeGrades.Of(
                    shot, result, controller.ClubInHand, app.ActivePlayer, range, app.Settings)
                : (RangeGrades.Graded?)null;
        }

        private void HandleShotFinished(Shot shot, ShotResult result)
        {
            if (toast == null || range == null) return;
            // While the skills challenge holds any game, finished or not, no shot toast is shown
            // here.
            if (skills != null && skills.Game != null) return;

            var unit = HudText.UnitsOf(controller);
            var grade = shot == _gradedShot ? _grade : null;
            var headline = grade != null ? ShotGrades.Letter(grade.Value.Grade) : string.Empty;
            var rest = VectorConversions.ToUnity(result.RestPosition);

            // Rest position and green are compared on x and z only; the first green whose radius
            // holds the ball gives the toast and returns, so the grade toast below is skipped.
            foreach (var green in range.TargetGreens)
            {
                var offset = new Vector2(rest.x - green.center.x, rest.z - green.center.z);
                if (offset.magnitude > green.radius) continue;

                // Yards mode gives the flag distance in whole feet, metres mode in metres to one
                // decimal.
                var away = unit == DistanceUnit.Yards
                    ? UnitConversion.MetersToFeet(offset.magnitude).ToString("F0", CultureInfo.InvariantCulture) + " FT"
                    : offset.magnitude.ToString("F1", CultureInfo.InvariantCulture) + " M";
                toast.Show(
                    headline.Length > 0 ? headline + " · On target" : "On target",
                    TargetDistance(green, unit).ToString("F0", CultureInfo.InvariantCulture) +
                        (unit == DistanceUnit.Yards ? " YD" : " M") + " GREEN   ·   " + away + " FROM THE FLAG",
                    3.5f, true, null);
                return;
            }

            if (grade == null) return;
            // Only the Scratch grading setting makes GradeLine compare against scratch instead of
            // the player's usual miss.
            var shaped = controller.App != null && controller.App.Settings != null &&
                controller.App.Settings.shotGrades == ShotGrading.Scratch;
            var handedness = controller.App != null
                ? controller.App.ActivePlayer.handedness
                : Handedness.Right;
            toast.Show(
                headline + " · " + ClubInsight.ShapeOf(shot.Ball, handedness),
                GradeLine(
                    grade.Value.MissMeters, grade.Value.UsualMissMeters,
                    range.ActiveTarget >= 0, shaped, unit),
                3.5f, ShotGrades.IsGood(grade.Value.Grade), null);
        }

        /// "3 FT FROM THE FLAG   ·   SCRATCH IS 14 FT" at a target, or
        /// "MISSED BY ..." away from one.
        public static string GradeLine(
            double missMeters, double usualMissMeters, bool atFlag,
            bool scratch, DistanceUnit unit)
        {
            var miss = UnitFormat.Distance(missMeters, unit, 0);
            var line = atFlag ? miss + " FROM THE FLAG" : "MISSED BY " + miss;
            return line + "   ·   " + (scratch ? "SCRATCH IS " : "YOUR USUAL IS ") +
                UnitFormat.Distance(usualMissMeters, unit, 0);
        }
    }
}
