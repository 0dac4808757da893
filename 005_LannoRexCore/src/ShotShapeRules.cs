/*
 * Scores shot-shaping attempts for each player, holding per-player state in parallel arrays
 * indexed by player number. Evaluate checks a measured delivery, fixes the player's speed band on
 * the first usable one, builds the stage's goal from Target and scores the shot against it. The
 * shell then passes the result back through ISkillsRules.Apply, which stores it as the player's
 * last result and advances the stage only on a match. Because Evaluate compares against the last
 * stored result, it must be called before Apply for the same shot.
 */
using System;
using System.Globalization;

namespace LannoRex.Core
{
    /// <summary>Three levels, six measured outcomes: a draw and a fade
    /// at each level, mirrored for a left-handed player.</summary>
    public sealed class ShotShapeRules : ISkillsRules
    {
        /// <summary>
        /// Stages run 0 to 5 in pairs: even stages are draws and odd stages are fades, with each
        /// pair one level harder.
        /// </summary>
        public const int Stages = 6;

        private readonly int[] _stage;
        private readonly int[] _balls;
        private readonly ShapeEvaluation[] _last;
        private readonly ShapeSpeedBand?[] _band;
        /// <summary>
        /// True when the band was fixed without a usable club speed and so fell back to Medium.
        /// </summary>
        private readonly bool[] _defaultBand;
        /// <summary>
        /// Holds the retry message after a rejected shot; Evaluate clears it to null once a shot is
        /// accepted.
        /// </summary>
        private readonly string[] _status;

        public ShotShapeRules(int players)
        {
            _stage = new int[players];
            _balls = new int[players];
            _last = new ShapeEvaluation[players];
            _band = new ShapeSpeedBand?[players];
            _status = new string[players];
            _defaultBand = new bool[players];
        }

        public int Completed(int player) => _stage[player];
        public ShapeEvaluation Last(int player) => _last[player];
        public ShapeSpeedBand Band(int player) =>
            _band[player] ?? ShapeSpeedBand.Medium;
        public bool Calibrated(int player) => _band[player] != null;
        public bool UsesDefaultBand(int player) => _defaultBand[player];
        public string Status(int player) => _status[player];

        /// <summary>
        /// Stage 3 reads "FADE · LEVEL 2" because 3 is odd and 3 / 2 + 1 = 2.
        /// </summary>
        public static string Name(int stage) =>
            ((stage % 2 == 0) ? "DRAW" : "FADE") + " · LEVEL " +
            (Math.Min(Stages - 1, stage) / 2 + 1);

        /// <summary>
        /// Lower bounds are inclusive: 70 mph is Medium and 95 mph is Faster.
        /// </summary>
        public static ShapeSpeedBand BandFor(double mph)
        {
            if (mph < 70) return ShapeSpeedBand.Slower;
            if (mph < 95) return ShapeSpeedBand.Medium;
            return ShapeSpeedBand.Faster;
        }

        public static string BandName(ShapeSpeedBand band) => band switch
        {
            ShapeSpeedBand.Faster => "FASTER · 95+ MPH",
            ShapeSpeedBand.Slower => "SLOWER · UNDER 70 MPH",
            _ => "MEDIUM · 70–94 MPH",
        };

        /// <summary>
        /// The format always shows a sign on nonzero values, so 2 reads "+2.0°" and zero reads
        /// "0.0°".
        /// </summary>
        public static string Degrees(double value) =>
            value.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + "°";

        /// <summary>The player's next target, including the right-handed
        /// target path and the tolerances for his speed band.</summary>
        public ShapeEvaluation Target(int player, bool leftHanded)
        {
            // After all stages are matched, the player's stage is capped at 5, so Target keeps
            // returning the last fade.
            int stage = Math.Min(Stages - 1, _stage[player]);
            // Gives +1 for a right-handed draw and -1 for a right-handed fade, and left-handed
            // play flips the sign.
            double shape = (stage % 2 == 0 ? 1.0 : -1.0) *
                (leftHanded ? -1.0 : 1.0);
            var band = Band(player);
            // Each level shrinks the tolerances by 15 percent; stages 4 and 5 use 0.7, so a Medium
            // path tolerance there is 0.7 × 1.25 = 0.875°.
            double level = 1.0 - (stage / 2) * 0.15;
            var target = new ShapeEvaluation
            {
                Stage = stage,
                LeftHanded = leftHanded,
                Band = band,
                PathTarget = shape * 4.0,
                FaceToPathTarget = -shape * 2.0,
                PathTolerance = level * band switch
                {
                    ShapeSpeedBand.Faster => 1.0,
                    ShapeSpeedBand.Slower => 1.5,
                    _ => 1.25,
                },
                FaceTolerance = level * band switch
                {
                    ShapeSpeedBand.Faster => 0.7,
                    ShapeSpeedBand.Slower => 1.0,
                    _ => 0.85,
                },
                LineTolerance = level * band switch
                {
                    ShapeSpeedBand.Faster => 2.0,
                    ShapeSpeedBand.Slower => 3.0,
                    _ => 2.5,
                },
            };
            return target;
        }

        /// <summary>Scores a complete measured delivery. A shot without
        /// usable path, face and ball readings returns null and can be
        /// retried without using a turn.</summary>
        public ShapeEvaluation Evaluate(int player, Shot shot,
            Handedness hand, double forwardMeters, double rightMeters,
            double aimOffsetRad = 0.0)
        {
            var insight = shot == null ? null : ClubInsight.Of(shot, hand);
            // Every angle must be finite and within ±π, the carry must exceed 1 m, and putts never
            // count; any failure leaves stage, ball count and band untouched.
            if (insight == null || !Angle(insight.PathRad) ||
                !Angle(insight.FaceToPathRad) ||
                !Angle(insight.FaceToTargetRad) || shot.Kind == ShotKind.Putt ||
                !Finite(forwardMeters) || !Finite(rightMeters) ||
                forwardMeters <= 1 || !Angle(shot.Ball.SpinAxisRad) ||
                !Angle(shot.Ball.AzimuthRad) || !Finite(aimOffsetRad))
            {
                _status[player] = "PATH + FACE READINGS NEEDED · RETRY, NO TURN USED";
                return null;
            }

            double? speed = insight.ClubSpeedMps is { } value &&
                Finite(value) && value > 0 ?
                UnitConversion.MpsToMph(value) : (double?)null;
            // The band is set once, from the first accepted shot, and is never recalculated
            // afterwards.
            if (_band[player] == null)
            {
                _band[player] = speed is { } mph ? BandFor(mph) : ShapeSpeedBand.Medium;
                _defaultBand[player] = speed == null;
            }
            var target = Target(player, hand == Handedness.Left);
            // Wraps the aim offset into (-π, π], so an offset of 2π + 0.1 acts as 0.1.
            aimOffsetRad = Math.Atan2(Math.Sin(aimOffsetRad),
                Math.Cos(aimOffsetRad));
            target.Path = UnitConversion.RadToDeg(insight.PathRad.Value +
                aimOffsetRad);
            target.FaceToPath = UnitConversion.RadToDeg(
                insight.FaceToPathRad.Value);
            target.FinishAngle = UnitConversion.RadToDeg(Math.Atan2(rightMeters,
                forwardMeters));
            target.SpinAxis = UnitConversion.RadToDeg(shot.Ball.SpinAxisRad);
            target.ClubSpeedMph = speed;
            // direction is +1 or -1, so the checks below read the same for draws and fades, and
            // for either hand.
            double direction = Math.Sign(target.PathTarget);
            double finish = UnitConversion.RadToDeg(
                shot.Ball.AzimuthRad + aimOffsetRad);
            // Counts as a correct curve when the spin axis tilts the opposite way from the target
            // path, the ball starts more than 0.2° to the path side, and it finishes more than
            // 0.2° back toward the line it started on.
            target.CorrectCurve = target.SpinAxis * direction < -0.5 &&
                finish * direction > 0.2 &&
                (target.FinishAngle - finish) * direction < -0.2;
            double pathErr = Math.Abs(target.Path - target.PathTarget) /
                target.PathTolerance;
            double faceErr = Math.Abs(target.FaceToPath - target.FaceToPathTarget) /
                target.FaceTolerance;
            double lineErr = Math.Abs(target.FinishAngle) / target.LineTolerance;
            // Errors are in units of tolerance. For example, path and face each one tolerance off
            // with a dead-straight finish give 0.75, and 100 - 15 = 85 points.
            double blended = 0.40 * pathErr + 0.35 * faceErr + 0.25 * lineErr;
            target.Points = (int)Math.Round(Math.Max(0, 100 - 20 * blended));
            // Without the correct curve a shot can score at most 59 points, however close its
            // numbers are.
            if (!target.CorrectCurve)
                target.Points = Math.Min(59, target.Points);
            // A match needs a correct curve, at least 85 points and each error within its
            // tolerance, so the 85-point example above just qualifies.
            target.Matched = target.CorrectCurve && target.Points >= 85 &&
                pathErr <= 1 && faceErr <= 1 && lineErr <= 1;

            var previous = _last[player];
            // Earlier results are copied only within the same stage, so the first shot after a
            // match has nothing to compare against.
            if (previous != null && previous.Stage == target.Stage)
            {
                target.PreviousPoints = previous.Points;
                target.PreviousPath = previous.Path;
                target.PreviousFaceToPath = previous.FaceToPath;
                target.PreviousFinishAngle = previous.FinishAngle;
            }
            _status[player] = null;
            return target;
        }

        private static bool Finite(double value) =>
            !double.IsNaN(value) && !double.IsInfinity(value);

        private static bool Angle(double? value) =>
            value != null && Finite(value.Value) &&
            Math.Abs(value.Value) <= Math.PI;

        void ISkillsRules.Apply(SkillsAttempt attempt)
        {
            // Apply requires a shape result from Evaluate; an attempt without one throws.
            var shape = attempt.Shape ?? throw new InvalidOperationException(
                "Shot Shaper needs measured delivery scoring.");
            int player = attempt.Player;
            _last[player] = shape;
            _balls[player]++;
            attempt.Points = shape.Points;
            // A retry still counts as a ball and awards its points, but it does not advance the
            // stage.
            if (shape.Matched) _stage[player]++;
            attempt.Progress = _stage[player];
            attempt.Outcome = shape.Matched ? "matched" : "retry";
        }

        bool ISkillsRules.HasFinished(int player) =>
            _stage[player] >= Stages;

        bool ISkillsRules.IsDecided => false;

        int ISkillsRules.TargetOf(int player) => 0;

        int ISkillsRules.Compare(int a, int b)
        {
            // Arguments are reversed so players with more matched stages sort first; equal stages
            // compare as equal.
            int compare = _stage[b].CompareTo(_stage[a]);
            return compare == 0 ? 0 : compare;
        }

        string ISkillsRules.Feedback(int player, DistanceUnit unit) =>
            _stage[player] + "/" + Stages + " shapes matched · " +
            _balls[player] + " scored shots · " + BandName(Band(player)) +
            " · speed earns no points";
    }
}
