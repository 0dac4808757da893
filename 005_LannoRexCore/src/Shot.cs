using System;
using System.Globalization;

namespace LannoRex.Core
{
    /// <summary>One shot reported by a launch monitor route.</summary>
    public sealed class Shot
    {
        /// <summary>
        /// Every argument but the ball and source is optional; a missing timestamp is taken when
        /// the shot is built, not when it was hit.
        /// </summary>
        public Shot(BallLaunch ball, string source, int shotNumber = 0, ShotKind kind = ShotKind.Full, ClubDelivery club = null, double? reportedCarryMeters = null, DateTime? timestampUtc = null)
        {
            Ball = ball;
            // Null or empty source is stored as "Unknown", which ShotProvenance.OriginOf reads as
            // an unknown origin.
            Source = string.IsNullOrEmpty(source) ? "Unknown" : source;
            ShotNumber = shotNumber;
            Kind = kind;
            Club = club;
            ReportedCarryMeters = reportedCarryMeters;
            // Passed on by WithKind and WithBall, so copies keep the original time rather than
            // taking a new one.
            TimestampUtc = timestampUtc ?? DateTime.UtcNow;
        }

        public BallLaunch Ball { get; }
        public string Source { get; }
        public int ShotNumber { get; }
        public ShotKind Kind { get; }

        /// <summary>Club and strike data when the monitor measures it, or null when it does not.</summary>
        public ClubDelivery Club { get; }

        /// <summary>Carry distance the launch monitor reported, or null when it did not.</summary>
        public double? ReportedCarryMeters { get; }

        public DateTime TimestampUtc { get; }

        /// <summary>This shot played as <paramref name="kind"/>, or unchanged when it already is.</summary>
        public Shot WithKind(ShotKind kind)
        {
            // Returns the same instance when nothing changes, so callers may compare by reference
            // to see whether the kind moved.
            return kind == Kind ? this : new Shot(Ball, Source, ShotNumber, kind, Club, ReportedCarryMeters, TimestampUtc);
        }

        /// <summary>The same shot with its ball data swapped.</summary>
        public Shot WithBall(BallLaunch ball)
        {
            // Always a new instance, even when the ball is the same one.
            return new Shot(ball, Source, ShotNumber, Kind, Club, ReportedCarryMeters, TimestampUtc);
        }

        public override string ToString()
        {
            // Carry is held in metres and shown in yards; with none reported the suffix is
            // dropped.
            string carry = ReportedCarryMeters.HasValue
                ? string.Format(CultureInfo.InvariantCulture, ", LM carry {0:F1} yd", UnitConversion.MetersToYards(ReportedCarryMeters.Value))
                : string.Empty;
            // Invariant culture keeps the decimal point the same whatever the machine's locale, so
            // logs read alike everywhere.
            return string.Format(
                CultureInfo.InvariantCulture,
                "#{0} [{1}/{2}] {3:F1} mph, VLA {4:F1} deg, HLA {5:F1} deg, {6:F0} rpm, axis {7:F1} deg{8}",
                ShotNumber,
                Source,
                Kind,
                Ball.SpeedMph,
                Ball.LaunchAngleDeg,
                Ball.AzimuthDeg,
                Ball.TotalSpinRpm,
                Ball.SpinAxisDeg,
                carry);
        }
    }

    /// <summary>
    /// The rule that decides whether a shot may enter Home Nine's play at all. Pure: the same answer
    /// app-side and in tests.
    /// </summary>
    public static class ShotEntryPolicy
    {
        /// <summary>
        /// Anything other than Mock, Manual or Unknown counts as measured and is allowed in every
        /// context. Unknown origin is treated like a synthetic shot.
        /// </summary>
        public static ShotEntryVerdict Check(ShotOrigin origin, PlayContext context, bool isDeveloper)
        {
            if (origin != ShotOrigin.Mock && origin != ShotOrigin.Manual && origin != ShotOrigin.Unknown)
            {
                return ShotEntryVerdict.Allowed;
            }
            // Outside casual play a synthetic shot is refused even for developers; this is checked
            // before the developer flag so it wins.
            if (context != PlayContext.Offline)
            {
                return ShotEntryVerdict.SyntheticNeverCounts;
            }
            // In casual play only developers may use synthetic shots.
            if (!isDeveloper)
            {
                return ShotEntryVerdict.SyntheticNotAllowed;
            }
            return ShotEntryVerdict.Allowed;
        }

        public static bool MayEnterByHand(PlayContext context, bool isDeveloper)
        {
            // Hand entry follows the same rule as a Manual origin, so the two answers cannot
            // disagree.
            return Check(ShotOrigin.Manual, context, isDeveloper) == ShotEntryVerdict.Allowed;
        }

        /// <summary>
        /// Whether a shot may be submitted. On top of <see cref="Check"/>, a measured shot outside
        /// casual play needs a launch monitor that was declared or recognised.
        /// </summary>
        public static ShotEntryVerdict CheckSubmission(ShotProvenance provenance, PlayContext context, bool isDeveloper)
        {
            if (provenance == null)
            {
                // A shot with no provenance is treated as synthetic and can never count.
                return ShotEntryVerdict.SyntheticNeverCounts;
            }
            ShotEntryVerdict origin = Check(provenance.Origin, context, isDeveloper);
            if (origin != ShotEntryVerdict.Allowed)
            {
                return origin;
            }
            // A measured shot with neither a declared nor a recognised monitor is refused outside
            // casual play; casual play lets it through.
            if (context != PlayContext.Offline && provenance.IsMeasured && string.Equals(provenance.EffectiveMonitorId, "unknown", StringComparison.OrdinalIgnoreCase))
            {
                return ShotEntryVerdict.MonitorNotDeclared;
            }
            return ShotEntryVerdict.Allowed;
        }

        public static string Explain(ShotEntryVerdict verdict)
        {
            switch (verdict)
            {
                case ShotEntryVerdict.Allowed:
                    return string.Empty;
                case ShotEntryVerdict.SyntheticNotAllowed:
                    return "Mock and hand-entered shots are a development tool and need a developer account. Connect a launch monitor to play.";
                case ShotEntryVerdict.SyntheticNeverCounts:
                    return "Only shots a launch monitor measured can count in a round, a tournament or a match.";
                case ShotEntryVerdict.MonitorNotDeclared:
                    return "Say which launch monitor you use before playing against other people, so your numbers can be set beside theirs.";
                default:
                    // Undefined verdict values still get a sentence rather than an empty string.
                    return "That shot cannot be used here.";
            }
        }
    }

    /// <summary>
    /// Estimates of spin and club data a monitor did not report, read off the shot's own ball data
    /// and the club's stock numbers.
    /// </summary>
    public static class ShotEstimates
    {
        /// <summary>Below this ball speed a shot's spin is not estimated.</summary>
        public const double MinSpeedMph = 5.0;

        /// <summary>Below this launch a shot runs along the ground and its spin is not estimated.</summary>
        public const double MinLaunchDeg = 2.0;

        /// <summary>Bounds on a shot's share of its stock club's spin.</summary>
        private const double LowestShare = 0.35;
        /// <summary>
        /// A shot's estimated spin stays between 35% and 125% of its club's stock spin. Example: 60
        /// mph against a 120 mph stock club gives half the stock spin.
        /// </summary>
        private const double HighestShare = 1.25;

        /// <summary>
        /// Not used by the estimates shown here.
        /// </summary>
        public const double LeastAxisDeg = 0.5;

        /// <summary>Whether a full shot came off with speed and launch but no measured spin.</summary>
        public static Boolean SpinMissing(Shot shot)
        {
            // Spin under 1 rpm counts as none. Chips, putts and other non-full kinds are never
            // filled in, and neither are slow or ground-hugging shots.
            return shot != null
                && shot.Kind == ShotKind.Full
                && shot.Ball.TotalSpinRpm < 1.0
                && shot.Ball.SpeedMph >= MinSpeedMph
                && shot.Ball.LaunchAngleDeg >= MinLaunchDeg;
        }

        /// <summary>
        /// The shot with estimated spin where it had none, and whether it was estimated. The estimated
        /// spin comes from the club in hand, or the nearest stock club, and its axis is zero.
        /// </summary>
        public static Shot WithSpin(Shot shot, Club inHand, out Boolean estimated)
        {
            estimated = SpinMissing(shot);
            if (!estimated)
            {
                return shot;
            }
            BallLaunch ball = shot.Ball;
            // With a putter or no club in hand, the nearest standard club stands in.
            Double rpm = SpinRpmFor(ball, ClubFor(ball, inHand));

            // Only the spin is replaced; speed, launch and azimuth are kept, and the axis is set
            // to zero, so an estimated shot curves neither way.
            return shot.WithBall(BallLaunch.FromLaunchMonitorUnits(ball.SpeedMph, ball.LaunchAngleDeg, ball.AzimuthDeg, rpm, 0.0));
        }

        /// <summary>
        /// The club's stock spin, scaled by how the ball speed compares with the club's stock ball speed.
        /// Zero with no club, a putter, or a club with no stock speed.
        /// </summary>
        public static Double SpinRpmFor(BallLaunch ball, Club club)
        {
            // A missing or zero stock speed would divide by zero in Share, so it gives no spin
            // instead.
            if (club == null || club.IsPutter || club.BallSpeedMph <= 0.0)
            {
                return 0.0;
            }
            return club.SpinRpm * Share(ball.SpeedMph, club.BallSpeedMph);
        }

        /// <summary>
        /// Club speed estimated as ball speed over the flush smash at the club's stock spin loft. Null
        /// for putts, putters and shots with no speed.
        /// </summary>
        public static Double? ClubSpeedMpsFor(Shot shot, Club club)
        {
            if (shot == null || shot.Kind == ShotKind.Putt || club == null || club.IsPutter || shot.Ball.SpeedMps <= 0.0)
            {
                return null;
            }
            // Example: a 40° club has a stock spin loft of 30°, so the flush smash is 1.66 −
            // 0.0128·30 = 1.276, and a 60 m/s ball gives about 47 m/s of club speed.
            return shot.Ball.SpeedMps / StrikeAnalysis.FlushSmashAt(UnitConversion.DegToRad(StockSpinLoftDeg(club)));
        }

        /// <summary>
        /// Face angle and path estimated from the spin axis, the start direction and the club's stock
        /// spin loft, for a shot whose monitor did not give them.
        ///
        /// Null for putts, putters, and shots with no spin or too little speed.
        /// </summary>
        public static EstimatedDelivery? DeliveryFor(Shot shot, Club club)
        {
            if (shot == null || shot.Kind == ShotKind.Putt || club == null || club.IsPutter || shot.Ball.TotalSpinRpm < 1.0 || shot.Ball.SpeedMph < MinSpeedMph)
            {
                return null;
            }
            // Folds the axis into −90°..90° while keeping the sign of its sine, so an axis past
            // vertical still reads as the same curve direction.
            Double headSignedAxis = Math.Atan2(Math.Sin(shot.Ball.SpinAxisRad), Math.Abs(Math.Cos(shot.Ball.SpinAxisRad)));
            Double spinLoftDeg = StockSpinLoftDeg(club);
            // Face-to-path angle from the spin axis and the stock spin loft: tan(face to path) =
            // tan(axis)·tan(spin loft).
            Double faceToPathRad = Math.Atan(Math.Tan(headSignedAxis) * Math.Tan(UnitConversion.DegToRad(spinLoftDeg)));
            Double faceShare = FaceShare(spinLoftDeg);
            // The face is placed so that start direction = face share·face + (1 − face
            // share)·path, with the share weighting the face.
            Double faceRad = shot.Ball.AzimuthRad + (1.0 - faceShare) * faceToPathRad;

            // Face to target, path, and face to path, in that order; the third is face minus path.
            return new EstimatedDelivery(faceRad, faceRad - faceToPathRad, faceToPathRad);
        }

        /// <summary>
        /// The face's share of the start direction at a spin loft, falling as the loft rises and held
        /// between 0.65 and 0.88.
        /// </summary>
        public static Double FaceShare(Double spinLoftDeg)
        {
            // Example: 30° of spin loft gives 0.88 − 0.12 = 0.76; the share reaches its floor of
            // 0.65 at 57.5° and over.
            return Math.Max(0.65, Math.Min(0.88, 0.88 - 0.004 * spinLoftDeg));
        }

        /// <summary>
        /// The club's spin loft as estimated from its built loft: three quarters of it, never below
        /// fourteen degrees. Zero with no club.
        /// </summary>
        public static Double StockSpinLoftDeg(Club club)
        {
            // Example: a 10.5° driver gives 7.9°, which is raised to 14°; a 48° wedge gives 36°.
            return club == null ? 0.0 : Math.Max(14.0, 0.75 * club.LoftDeg);
        }

        /// <summary>
        /// The club in hand when it is not a putter, otherwise the standard club whose ball speed and
        /// launch are nearest the shot's.
        /// </summary>
        public static Club ClubFor(BallLaunch ball, Club inHand)
        {
            if (inHand != null && !inHand.IsPutter)
            {
                return inHand;
            }
            Club best = null;
            Double bestDistance = Double.MaxValue;
            foreach (Club c in ClubSet.Standard)
            {
                if (c.IsPutter)
                {
                    continue;
                }
                // The speed gap is taken relative to the club's stock speed; the launch gap is
                // counted in units of 10°, so both weigh about alike.
                Double speed = (ball.SpeedMph - c.BallSpeedMph) / c.BallSpeedMph;
                Double launch = (ball.LaunchAngleDeg - c.LaunchAngleDeg) / 10.0;
                Double d = speed * speed + launch * launch;
                // Strictly less, so on a tie the club met first in ClubSet.Standard is kept. Null
                // when the set holds only putters.
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = c;
                }
            }

            return best;
        }

        private static Double Share(Double speedMph, Double stockMph)
        {
            // Callers must make sure stockMph is positive; SpinRpmFor does.
            return Math.Max(LowestShare, Math.Min(HighestShare, speedMph / stockMph));
        }
    }

    /// <summary>A shot's estimated face angle to target, path, and face angle to path.</summary>
    public readonly struct EstimatedDelivery
    {
        public EstimatedDelivery(Double faceToTargetRad, Double pathRad, Double faceToPathRad)
        {
            FaceToTargetRad = faceToTargetRad;
            PathRad = pathRad;
            FaceToPathRad = faceToPathRad;
        }

        public Double FaceToTargetRad { get; }
        public Double PathRad { get; }
        public Double FaceToPathRad { get; }
    }
}
