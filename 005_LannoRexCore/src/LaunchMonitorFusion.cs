using System;

namespace LannoRex.Core
{
    /// <summary>
    /// The ball's part of a shot as a launch monitor reports it, in SI units and radians.
    /// </summary>
    public readonly struct BallLaunch
    {
        public BallLaunch(double speedMps, double launchAngleRad, double azimuthRad, double totalSpinRadPerSec, double spinAxisRad)
        {
            SpeedMps = speedMps;
            LaunchAngleRad = launchAngleRad;
            AzimuthRad = azimuthRad;
            TotalSpinRadPerSec = totalSpinRadPerSec;
            SpinAxisRad = spinAxisRad;
        }

        /// <summary>Ball speed, in meters per second.</summary>
        public double SpeedMps { get; }

        /// <summary>Vertical launch angle. Radians.</summary>
        public double LaunchAngleRad { get; }

        /// <summary>Horizontal launch angle. Radians.</summary>
        public double AzimuthRad { get; }

        /// <summary>Total spin. Radians/second.</summary>
        public double TotalSpinRadPerSec { get; }

        /// <summary>Tilt of the spin axis. Radians.</summary>
        public double SpinAxisRad { get; }

        /// <summary>The back spin part of the total spin. Radians/second.</summary>
        public double BackSpinRadPerSec { get { return TotalSpinRadPerSec * Math.Cos(SpinAxisRad); } }

        /// <summary>The side spin part of the total spin. Radians/second.</summary>
        public double SideSpinRadPerSec { get { return TotalSpinRadPerSec * Math.Sin(SpinAxisRad); } }

        /// <summary>Builds a launch from the units monitors display: mph, degrees and rpm.</summary>
        public static BallLaunch FromLaunchMonitorUnits(double speedMph, double vlaDeg, double hlaDeg, double totalSpinRpm, double spinAxisDeg)
        {
            return new BallLaunch(
                UnitConversion.MphToMps(speedMph),
                UnitConversion.DegToRad(vlaDeg),
                UnitConversion.DegToRad(hlaDeg),
                UnitConversion.RpmToRadPerSec(totalSpinRpm),
                UnitConversion.DegToRad(spinAxisDeg));
        }

        /// <summary>Turns back and side spin into a total spin and a spin axis, the axis 0 when there is no spin.</summary>
        public static void SpinFromComponents(double backSpin, double sideSpin, out double totalSpin, out double spinAxisRad)
        {
            totalSpin = Math.Sqrt(backSpin * backSpin + sideSpin * sideSpin);
            // Below 1e-9 Atan2 of two near-zero values would give an arbitrary axis, so no spin
            // reports axis 0.
            spinAxisRad = totalSpin > 1e-9 ? Math.Atan2(sideSpin, backSpin) : 0.0;
        }

        /// <summary>Ball speed, in miles per hour.</summary>
        public double SpeedMph { get { return UnitConversion.MpsToMph(SpeedMps); } }

        /// <summary>Vertical launch angle, in degrees.</summary>
        public double LaunchAngleDeg { get { return UnitConversion.RadToDeg(LaunchAngleRad); } }

        /// <summary>Horizontal launch angle, in degrees.</summary>
        public double AzimuthDeg { get { return UnitConversion.RadToDeg(AzimuthRad); } }

        /// <summary>Total spin, in rpm.</summary>
        public double TotalSpinRpm { get { return UnitConversion.RadPerSecToRpm(TotalSpinRadPerSec); } }

        /// <summary>Tilt of the spin axis, in degrees.</summary>
        public double SpinAxisDeg { get { return UnitConversion.RadToDeg(SpinAxisRad); } }
    }

    /// <summary>
    /// What a launch monitor delivers about the club for a shot, which many monitors do not report.
    /// </summary>
    /// <remarks>
    /// Any member may be <see langword="null"/> when the device did not report it.
    /// </remarks>
    public sealed class ClubDelivery
    {
        /// <summary>Club head speed, in meters per second.</summary>
        public double? SpeedMps { get; set; }

        /// <summary>
        /// Club head speed at impact, in meters per second, used when <see cref="SpeedMps"/> is not reported.
        /// </summary>
        public double? SpeedAtImpactMps { get; set; }

        /// <summary>Angle of attack, + upward. Radians.</summary>
        public double? AngleOfAttackRad { get; set; }

        /// <summary>Face angle relative to target, + toward the target's left. Radians.</summary>
        public double? FaceToTargetRad { get; set; }

        /// <summary>Club path relative to target, + toward the target's left. Radians.</summary>
        public double? PathRad { get; set; }

        /// <summary>Lie angle of the hosel.</summary>
        public double? LieRad { get; set; }

        /// <summary>Dynamic face loft close to impact. Radians.</summary>
        public double? LoftRad { get; set; }

        /// <summary>How fast the face is rotating closed through impact. Radians/second.</summary>
        public double? ClosureRateRadPerSec { get; set; }

        /// <summary>
        /// Where on the face the ball met the club, up the face positive, in the monitor's own
        /// impact-location units.
        /// </summary>
        public double? VerticalFaceImpact { get; set; }

        /// <summary>
        /// Where on the face the ball met the club, toward the heel negative, in the monitor's own
        /// impact-location units.
        /// </summary>
        public double? HorizontalFaceImpact { get; set; }

        /// <summary>True when no club value was present at all, so callers can treat an all-null delivery as absent.</summary>
        public bool IsEmpty
        {
            get
            {
                // Checks every reported member, including impact locations, so a delivery with
                // only impact data is not empty.
                return SpeedMps == null && SpeedAtImpactMps == null && AngleOfAttackRad == null
                    && FaceToTargetRad == null && PathRad == null && LieRad == null && LoftRad == null
                    && ClosureRateRadPerSec == null && VerticalFaceImpact == null && HorizontalFaceImpact == null;
            }
        }
    }

    /// <summary>
    /// Guesses whether a monitor's impact locations are in inches or millimeters from the
    /// largest value it has reported.
    /// </summary>
    public sealed class ImpactUnitGuess
    {
        /// <summary>
        /// The largest value still taken as inches; anything beyond it can only be millimeters.
        /// </summary>
        public const double MostInches = 3d;

        /// <summary>
        /// The largest impact value seen so far, in the reported unit.
        /// </summary>
        double _largest;

        /// <summary>Takes note of an impact location in the reported unit.</summary>
        public void Observe(double horizontal, double vertical)
        {
            // Starts at 0 and only grows, so once a value above 3 is seen the guess stays
            // millimeters for the rest of the session.
            _largest = Math.Max(_largest, Math.Max(Math.Abs(horizontal), Math.Abs(vertical)));
        }

        /// <summary>True once a recorded number is too large to be inches.</summary>
        public bool IsMillimeters { get { return _largest > MostInches; } }

        /// <summary>Records that the device is known to deliver millimeters.</summary>
        public void KnownMillimeters() { _largest = double.MaxValue; }

        /// <summary>How many millimeters one reported unit is, by the setting or, when it is unknown, by the guess.</summary>
        public double MillimetersPerUnit(ImpactUnit setting)
        {
            // An explicit setting overrides the guess; only Unknown falls through to it.
            if (setting == ImpactUnit.Millimeters) return 1.0;
            if (setting == ImpactUnit.Inches) return 25.4;
            return IsMillimeters ? 1.0 : 25.4;
        }
    }

    /// <summary>
    /// The face and club story of a shot, derived once so every face presents the same
    /// understanding.
    /// </summary>
    /// <remarks>
    /// The shape is always present because it needs only the ball; everything from the club
    /// is filled in only when the device sent it. The impact values are the measured impact
    /// location, not an invented one.
    /// </remarks>
    public sealed class ClubInsight
    {
        /// <summary>Club head speed at impact.</summary>
        public double? ClubSpeedMps { get; private set; }

        /// <summary>Smash factor, ball speed over club speed.</summary>
        public double? SmashFactor { get; private set; }

        /// <summary>Angle of attack, + is up. Radians.</summary>
        public double? AngleOfAttackRad { get; private set; }

        /// <summary>Club path relative to target, + is to the target's left. Radians.</summary>
        public double? PathRad { get; private set; }

        /// <summary>Face angle relative to target, + is to the target's left. Radians.</summary>
        public double? FaceToTargetRad { get; private set; }

        /// <summary>Face angle minus club path. Radians.</summary>
        public double? FaceToPathRad { get; private set; }

        /// <summary>Dynamic face loft close to impact. Radians.</summary>
        public double? DynamicLoftRad { get; private set; }

        /// <summary>Spin loft, dynamic loft minus angle of attack. Radians.</summary>
        public double? SpinLoftRad { get; private set; }

        /// <summary>Where on the face the ball met the club, toward the toe positive, in millimeters, -60 to 60.</summary>
        public double? ImpactTowardToeMm { get; private set; }

        /// <summary>Where on the face the ball met the club, up the face positive, in millimeters, -40 to 40.</summary>
        public double? ImpactUpMm { get; private set; }

        /// <summary>The horizontal impact location exactly as the device reported it, before unit reconciliation. Null when it did not.</summary>
        public double? ImpactHorizontalRaw { get; private set; }

        /// <summary>The vertical impact location exactly as the device reported it, before unit reconciliation. Null when it did not.</summary>
        public double? ImpactVerticalRaw { get; private set; }

        /// <summary>True when both impact numbers arrived together.</summary>
        public bool HasImpact { get { return ImpactTowardToeMm != null && ImpactUpMm != null; } }

        /// <summary>True when no club value was reported.</summary>
        public bool IsEmpty
        {
            get
            {
                // Reads the derived values; a club that sent only a smash-free closure rate or lie
                // angle still counts as empty.
                return ClubSpeedMps == null && AngleOfAttackRad == null && PathRad == null
                    && FaceToTargetRad == null && DynamicLoftRad == null && !HasImpact;
            }
        }

        /// <summary>The shape word from <see cref="ShapeOf"/>.</summary>
        public string Shape { get; private set; } = string.Empty;

        /// <summary>
        /// Builds the insight for <paramref name="shot"/>. A <paramref name="millimetersPerImpactUnit"/>
        /// of zero or less leaves the impact unit to be guessed from the values.
        /// </summary>
        public static ClubInsight Of(Shot shot, Handedness handedness = Handedness.Right, double millimetersPerImpactUnit = 0.0)
        {
            if (shot == null) throw new ArgumentNullException(nameof(shot));

            // The shape needs only the ball, so it is set before the early return for a shot with
            // no club.
            var insight = new ClubInsight { Shape = ShapeOf(shot.Ball, handedness) };
            ClubDelivery club = shot.Club;
            if (club == null) return insight;

            // Zero or negative speeds count as unreported, which also keeps the smash factor from
            // dividing by zero.
            insight.ClubSpeedMps = Positive(club.SpeedMps) ?? Positive(club.SpeedAtImpactMps);
            if (insight.ClubSpeedMps != null)
            {
                insight.SmashFactor = shot.Ball.SpeedMps / insight.ClubSpeedMps.Value;
            }

            // A zero value is not a reading, so only an angle that differs from zero counts.
            if (NotZero(club.AngleOfAttackRad) || NotZero(club.PathRad) || NotZero(club.FaceToTargetRad)
                || NotZero(club.LoftRad))
            {
                insight.AngleOfAttackRad = club.AngleOfAttackRad;
                insight.PathRad = club.PathRad;
                insight.FaceToTargetRad = club.FaceToTargetRad;
                // Loft must be positive; a zero or negative loft stays null and so yields no spin
                // loft.
                insight.DynamicLoftRad = Positive(club.LoftRad);
                if (insight.FaceToTargetRad != null && insight.PathRad != null)
                {
                    // Face 2° left with path 1° left gives a face-to-path of 1°.
                    insight.FaceToPathRad = insight.FaceToTargetRad.Value - insight.PathRad.Value;
                }

                if (insight.DynamicLoftRad != null && insight.AngleOfAttackRad != null)
                {
                    insight.SpinLoftRad = insight.DynamicLoftRad.Value - insight.AngleOfAttackRad.Value;
                }
            }

            // The locations are ignored unless both were sent.
            if (club.HorizontalFaceImpact != null && club.VerticalFaceImpact != null
                && (NotZero(club.HorizontalFaceImpact) || NotZero(club.VerticalFaceImpact)))
            {
                double horizontal = club.HorizontalFaceImpact.Value;
                double vertical = club.VerticalFaceImpact.Value;
                double toward, up;
                // A scale of zero or less makes ImpactMillimeters guess from these two values
                // alone, not from any session history.
                ImpactMillimeters(horizontal, vertical, millimetersPerImpactUnit, out toward, out up);
                insight.ImpactTowardToeMm = toward;
                insight.ImpactUpMm = up;
                insight.ImpactHorizontalRaw = horizontal;
                insight.ImpactVerticalRaw = vertical;
            }

            return insight;
        }

        /// <summary>
        /// Converts a reported impact location to millimeters, clamped to the face. With no scale
        /// given, values within three units are taken as inches and larger ones as millimeters.
        /// </summary>
        public static void ImpactMillimeters(double horizontal, double vertical, double millimetersPerUnit,
            out double towardToeMm, out double upMm)
        {
            // Guess only when no scale is given: both within 3 read as inches (1.2 becomes 30.48
            // mm); either beyond 3 reads as millimeters.
            double factor = millimetersPerUnit > 0.0
                ? millimetersPerUnit
                : Math.Abs(horizontal) <= ImpactUnitGuess.MostInches && Math.Abs(vertical) <= ImpactUnitGuess.MostInches ? 25.4 : 1.0;
            // The clamps bound the result to the face range: 3 inches, 76.2 mm, is stored as 60.
            towardToeMm = Math.Max(-60.0, Math.Min(60.0, horizontal * factor));
            upMm = Math.Max(-40.0, Math.Min(40.0, vertical * factor));
        }

        /// <summary>One word for where the ball and the spin say it went: straight, push, pull, fade, slice, draw or hook.</summary>
        /// <remarks>
        /// Combines the two questions a player asks, where it started and where the spin bent
        /// it, so the word never contradicts the arrow beside it.
        /// </remarks>
        public static string ShapeOf(BallLaunch ball, Handedness handedness)
        {
            // Mirrors both angles for a left-hander so push, fade and slice keep their meaning
            // relative to the player.
            double beyondTheToe = handedness == Handedness.Left ? -1.0 : 1.0;
            double startDeg = UnitConversion.RadToDeg(ball.AzimuthRad) * beyondTheToe;
            // Using the absolute cosine keeps the curve angle in [-90°, 90°], so an axis past 90°
            // still reads by its side tilt.
            double curveDeg = UnitConversion.RadToDeg(
                Math.Atan2(Math.Sin(ball.SpinAxisRad), Math.Abs(Math.Cos(ball.SpinAxisRad)))) * beyondTheToe;

            const double straightLimit = 1.5;
            const double spinStraight = 3.0;
            const double spinBigCurve = 14.0;

            // Within ±1.5° of start direction there is no start word.
            string start = startDeg > straightLimit ? "PUSH" : startDeg < -straightLimit ? "PULL" : string.Empty;
            string curve;
            // Tilt over 14° is a slice, over 3° a fade; 3° or less either way adds no curve word.
            if (curveDeg > spinBigCurve) curve = "SLICE";
            else if (curveDeg > spinStraight) curve = "FADE";
            else if (curveDeg < -spinBigCurve) curve = "HOOK";
            else if (curveDeg < -spinStraight) curve = "DRAW";
            else curve = string.Empty;

            if (start.Length == 0 && curve.Length == 0) return "STRAIGHT";
            if (curve.Length == 0) return start;
            return start.Length == 0 ? curve : start + " " + curve;
        }

        /// <summary>
        /// The 1e-9 margin treats tiny floating noise as zero as well.
        /// </summary>
        static bool NotZero(double? value) { return value != null && Math.Abs(value.Value) > 1e-9; }

        /// <summary>
        /// Returns the original nullable, so a value just above 1e-6 passes through unchanged.
        /// </summary>
        static double? Positive(double? value) { return value != null && value.Value > 1e-6 ? value : null; }
    }
}
