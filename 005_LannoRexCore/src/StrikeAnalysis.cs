using System;

namespace LannoRex.Core
{
    /// <summary>
    /// Reads how well a shot was struck from its ball data, its club data and the club it was hit with.
    /// </summary>
    public sealed class StrikeAnalysis
    {
        /// <summary>Launch below this is a topped shot.</summary>
        public const Double ToppedLaunchDeg = 2.5;

        /// <summary>Below this ball speed a shot's strike is not read.</summary>
        public const Double SmallestShotMps = 11.0;

        /// <summary>How far toward the toe or heel an impact has to be to count as off centre.</summary>
        public const Double OffCentreMm = 18.0;

        /// <summary>
        /// None until a strike is read; Of leaves it None for putts, putters, slow shots and shots
        /// whose efficiency cannot be found.
        /// </summary>
        public StrikeKind Kind { get; private set; }

        /// <summary>Ball speed over club speed: the one number that says how full the strike was.</summary>
        public Double? SmashFactor { get; private set; }

        /// <summary>The smash factor this club would hit if it met the ball flush, at this spin loft.</summary>
        public Double? FlushSmash { get; private set; }

        /// <summary>This strike's smash factor over this club's flush smash at this spin loft.</summary>
        public Double? Efficiency { get; private set; }

        /// <summary>The launch the delivery, or else the club, would be expected to give.</summary>
        public Double? ExpectedLaunchRad { get; private set; }

        /// <summary>True when a strike was read and it was not clean.</summary>
        public Boolean IsMishit
        {
            get
            {
                // None is not a mishit, so a shot that was never read is never flagged.
                return Kind != StrikeKind.Clean && Kind != StrikeKind.Unknown;
            }
        }

        /// <summary>Kind as words for the strike panel. Empty when nothing is worth saying.</summary>
        public String Title
        {
            get
            {
                switch (Kind)
                {
                    case StrikeKind.Thin:
                        return "THIN";
                    case StrikeKind.Topped:
                        return "TOPPED";
                    case StrikeKind.Fat:
                        return "FAT";
                    case StrikeKind.Toe:
                        return "OFF THE TOE";
                    case StrikeKind.Heel:
                        return "OFF THE HEEL";
                    case StrikeKind.Poor:
                        return "POOR CONTACT";
                    default:
                        return String.Empty;
                }
            }
        }

        /// <summary>
        /// Read a shot's strike.
        ///
        /// Left empty for putts, for a putter, and for shots slower than <see cref="SmallestShotMps"/>.
        /// <paramref name="millimetersPerImpactUnit"/> is passed on to the club data reading.
        /// </summary>
        public static StrikeAnalysis Of(Shot shot, Club club = null, Double millimetersPerImpactUnit = 0.0)
        {
            if (shot == null)
            {
                // A null shot throws; a null club is allowed and only limits what can be read.
                throw new ArgumentNullException("shot");
            }
            var result = new StrikeAnalysis();
            // 11 m/s is about 25 mph.
            if (shot.Kind == ShotKind.Putt || shot.Ball.SpeedMps < SmallestShotMps || (club != null && club.IsPutter))
            {
                return result;
            }

            // Always read as a right-handed player.
            ClubInsight insight = ClubInsight.Of(shot, Handedness.Right, millimetersPerImpactUnit);
            Double launchRad = shot.Ball.LaunchAngleRad;

            if (insight.DynamicLoftRad.HasValue)
            {
                // With measured dynamic loft, expected launch is 85% of it plus 15% of the attack
                // angle. Example: 20° loft and −4° attack give 16.4°.
                result.ExpectedLaunchRad = 0.85 * insight.DynamicLoftRad.Value + 0.15 * (insight.AngleOfAttackRad ?? 0.0);
            }
            else if (club != null)
            {
                result.ExpectedLaunchRad = UnitConversion.DegToRad(club.LaunchAngleDeg);
            }

            if (insight.SmashFactor.HasValue)
            {
                Double? spinLoftRad = insight.SpinLoftRad;
                if (!spinLoftRad.HasValue && club != null)
                {
                    // Drivers and woods take loft + 2°, other clubs 62% of loft + 4°. Example: a
                    // 30° iron gives 22.6°.
                    Boolean straightFace = club.Category == ClubCategory.Driver || club.Category == ClubCategory.Wood;
                    spinLoftRad = UnitConversion.DegToRad(straightFace ? club.LoftDeg + 2.0 : 0.62 * club.LoftDeg + 4.0);
                }

                if (spinLoftRad.HasValue)
                {
                    result.SmashFactor = insight.SmashFactor;
                    result.FlushSmash = FlushSmashAt(spinLoftRad.Value);
                    // Efficiency is only set when both the smash factor and a spin loft are known;
                    // the later grades depend on it.
                    result.Efficiency = insight.SmashFactor.Value / result.FlushSmash.Value;
                }
            }

            // Topped is tested first and wins over every other grade.
            if (UnitConversion.RadToDeg(launchRad) < ToppedLaunchDeg)
            {
                result.Kind = StrikeKind.Topped;
                return result;
            }

            // Thin by launch is only judged when more than 6° of launch was expected. Example: 20°
            // expected means a launch under 11° reads thin.
            Boolean grounded = result.ExpectedLaunchRad.HasValue && UnitConversion.RadToDeg(result.ExpectedLaunchRad.Value) > 6.0;
            if (grounded && launchRad < 0.55 * result.ExpectedLaunchRad.Value)
            {
                result.Kind = StrikeKind.Thin;
                return result;
            }

            // With no efficiency the Kind stays None even though the shot was fast enough to read.
            if (!result.Efficiency.HasValue)
            {
                return result;
            }
            Boolean steep = insight.AngleOfAttackRad.HasValue && UnitConversion.RadToDeg(insight.AngleOfAttackRad.Value) < -8.0;
            // A steep blow, more than 8° down, needs 93% efficiency to count as clean instead of
            // 90%.
            Double needed = steep ? 0.93 : 0.9;
            if (result.Efficiency.Value >= needed)
            {
                result.Kind = StrikeKind.Clean;
                return result;
            }

            if (!insight.HasImpact)
            {
                result.Kind = StrikeKind.Poor;
            }
            else if (Math.Abs(insight.ImpactTowardToeMm.Value) >= OffCentreMm)
            {
                // Positive toward the toe, negative toward the heel; 18 mm or more either way.
                result.Kind = insight.ImpactTowardToeMm.Value > 0.0 ? StrikeKind.Toe : StrikeKind.Heel;
            }
            else if (insight.ImpactUpMm.Value <= -12.0)
            {
                // An impact 12 mm or more low on the face reads as thin; what is left over is
                // called fat.
                result.Kind = StrikeKind.Thin;
            }
            else
            {
                result.Kind = StrikeKind.Fat;
            }

            return result;
        }

        /// <summary>
        /// The smash factor a flush strike gives at this spin loft, falling as the loft rises and held
        /// between 0.9 and 1.5.
        /// </summary>
        public static Double FlushSmashAt(Double spinLoftRad)
        {
            // Example: 10° of spin loft gives 1.532, held to 1.5; a 60° loft gives 0.892, held to
            // 0.9.
            return Math.Max(0.9, Math.Min(1.5, 1.66 - 0.0128 * UnitConversion.RadToDeg(spinLoftRad)));
        }
    }
}
