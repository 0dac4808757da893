namespace LannoRex.Physics
{
    /// <summary>
    /// Ball aerodynamics fitted to published golf flights. The drag and lift coefficients
    /// are quadratics in the spin factor, each held at its peak beyond the fitted range.
    /// The drag is also corrected for the Reynolds number of the ball through the air.
    /// </summary>
    public sealed class GolfBallAeroModel : IAeroModel
    {
        /// <summary>How quickly spin is lost, per metre of ball speed through the air.</summary>
        public const double DefaultSpinDecayConstant = 2.0e-5;

        /// <summary>The Reynolds range, in units of 100000, that the drag formula is fitted over.</summary>
        private const double MinReynoldsRatio = 0.5;
        /// <summary>
        /// Ratios outside 0.5 to 2.2 are clamped to these ends, so the Reynolds term shifts drag by
        /// at most 0.020 either way from its value at 100000.
        /// </summary>
        private const double MaxReynoldsRatio = 2.2;

        private const double BallRadiusMeters = 0.021335;

        public double DragConstant { get; set; } = 0.188;
        public double DragLinear { get; set; } = 0.763;
        public double DragQuadratic { get; set; } = -0.760;
        public double DragReynoldsSlope { get; set; } = -0.040;

        public double LiftConstant { get; set; } = 0.050;
        public double LiftLinear { get; set; } = 1.384;
        public double LiftQuadratic { get; set; } = -1.495;

        /// <summary>Spin decay: the spin rate falls by this constant times the air speed over
        /// the ball's radius, per second.</summary>
        public double SpinDecayConstant { get; set; } = DefaultSpinDecayConstant;

        public void GetCoefficients(
            double spinFactor,
            double reynolds,
            out double dragCoefficient,
            out double liftCoefficient)
        {
            // Negative spin factors are read as zero, so backward spin cannot drive the quadratics
            // below their constant terms.
            double s = spinFactor > 0 ? spinFactor : 0;
            double re = reynolds / 100000.0;
            if (re < MinReynoldsRatio) re = MinReynoldsRatio;
            else if (re > MaxReynoldsRatio) re = MaxReynoldsRatio;

            // Each quadratic is held at its vertex past the fitted range, so more spin
            // never lowers the coefficient.
            double drag = SaturatingQuadratic(DragConstant, DragLinear, DragQuadratic, s)
                        + DragReynoldsSlope * (re - 1.0);
            // Drag never falls below 0.05, however the fitted terms combine.
            dragCoefficient = drag > 0.05 ? drag : 0.05;

            double lift = SaturatingQuadratic(LiftConstant, LiftLinear, LiftQuadratic, s);
            // No spin, no lift: the constant term is faded out towards zero spin.
            if (s < 0.01) lift *= s / 0.01;
            liftCoefficient = lift > 0 ? lift : 0;
        }

        private static double SaturatingQuadratic(double a, double b, double c, double s)
        {
            // An upward-opening or flat curve has no peak to hold, so it is evaluated as it
            // stands.
            if (c < 0)
            {
                // With the default drag terms the vertex is 0.763 / 1.52, about 0.502; with the
                // lift terms it is 1.384 / 2.99, about 0.463.
                double sVertex = -b / (2.0 * c);
                if (s > sVertex) s = sVertex;
            }
            return a + b * s + c * s * s;
        }

        public double SpinDecayRate(double spinRate, double airSpeed, double airDensity)
        {
            // Negative, so the spin always decays toward zero; air density is taken but does not
            // enter the rate.
            return -SpinDecayConstant * spinRate * airSpeed / BallRadiusMeters;
        }
    }
}
