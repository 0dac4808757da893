using System.Globalization;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// Where a computer opponent means a shot to finish, what it expects that shot to cost in
    /// strokes, and the club, power and aim that would be struck to make the shot.
    ///
    /// This is a <em>plan</em>, not an outcome: the ball has not been hit, and nothing here depends
    /// on luck.
    /// </summary>
    public sealed class OpponentPlan
    {
        public OpponentPlan(
            Club club,
            double power,
            double aimHeadingRad,
            Vec3 target,
            OpponentIntent intent,
            double expectedStrokes,
            SurfaceType lie,
            bool teedUp,
            double mishitScale,
            double paceSpeedMps = 0.0,
            double breakRad = 0.0,
            PuttRead? read = null)
        {
            // Values are stored as given; nothing is checked or clamped here.
            Club = club;
            Power = power;
            AimHeadingRad = aimHeadingRad;
            Target = target;
            Intent = intent;
            ExpectedStrokes = expectedStrokes;
            Lie = lie;
            TeedUp = teedUp;
            MishitScale = mishitScale;
            PaceSpeedMps = paceSpeedMps;
            BreakRad = breakRad;
            Read = read;
        }

        /// <summary>
        /// The putter for a putt; may be null, which ToString reports as no club.
        /// </summary>
        public Club Club { get; }

        /// <summary>How hard the swing is played, as a share of a full swing.</summary>
        public double Power { get; }

        /// <summary>The world heading the ball is struck along, ahead of the shape it draws back.</summary>
        public double AimHeadingRad { get; }

        /// <summary>Where the ball is meant to finish: the cup for a putt, often not for anything else.</summary>
        public Vec3 Target { get; }

        public OpponentIntent Intent { get; }

        /// <summary>
        /// The mean strokes expected to remain, counting this one, as the plan was scored.
        /// </summary>
        public double ExpectedStrokes { get; }

        public SurfaceType Lie { get; }

        /// <summary>
        /// Teed up only for shots from the tee; putts are never teed up.
        /// </summary>
        public bool TeedUp { get; }

        /// <summary>How much more often this lie makes the strike go wrong than the fairway would.</summary>
        public double MishitScale { get; }

        /// <summary>Metres per second the ball is struck at, for a putt; 0 otherwise.</summary>
        public double PaceSpeedMps { get; }

        /// <summary>Radians of putt aim off the straight line to the cup; 0 otherwise.</summary>
        public double BreakRad { get; }

        /// <summary>The read behind a putt, when there was one.</summary>
        public PuttRead? Read { get; }

        public bool IsPutt => Intent == OpponentIntent.Putt;

        public override string ToString()
        {
            // Invariant culture keeps decimal points fixed in logs regardless of the machine's
            // locale.
            var culture = CultureInfo.InvariantCulture;
            return string.Format(culture, "{0} {1}, power {2:F2}, aim {3:F1} deg, to ({4:F1}, {5:F1}), {6:F2} strokes to go",
                Club != null ? Club.Name : "no club",
                Intent, Power, UnitConversion.RadToDeg(AimHeadingRad), Target.X, Target.Z, ExpectedStrokes);
        }
    }
}
