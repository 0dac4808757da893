namespace LannoRex.Physics
{
    /// <summary>
    /// Steps, limits and thresholds that <see cref="BallSimulator"/> runs a shot with. Times are
    /// seconds, speeds metres per second.
    /// </summary>
    public sealed class SimulationOptions
    {
        /// <summary>Fixed step of the flight and roll integration.</summary>
        public double TimeStep = 0.001;
        /// <summary>Time between periodic trajectory samples.</summary>
        public double SampleInterval = 0.02;
        /// <summary>Flight is given up after this long on the shot's clock.</summary>
        public double MaxFlightTime = 20.0;
        /// <summary>The roll is given up this long after it starts.</summary>
        public double MaxGroundTime = 30.0;
        /// <summary>A rolling ball slower than this, and not held moving by the slope, stops.</summary>
        public double RestSpeed = 0.02;

        /// <summary>A rebound slower than this along the normal ends the bounces.</summary>
        public double MinBounceSpeed = 0.4;
        public int MaxBounces = 12;
        /// <summary>A soft-surface rebound slower than this, from an impact whose normal speed is
        /// under <see cref="SkimSlope"/> of its speed, skims straight into the roll.</summary>
        public double SkimReboundSpeed = 1.0;
        public double SkimSlope = 0.15;
        /// <summary>Impacts shallower than this share of their speed drag along a soft surface,
        /// losing this much along it per unit of rolling resistance.</summary>
        public double SkipDragSlope = 0.2;
        public double SkipDragPerResistance = 1.0;

        /// <summary>A ball skips off water at most this often, when at least this fast and
        /// shallower than this share of its speed.</summary>
        public int MaxWaterSkips = 3;
        public double WaterSkipSpeed = 20.0;
        public double WaterSkipSlope = 0.2;
        /// <summary>Share of the along-water speed a skip keeps, of the normal speed it gives
        /// back, and lift added per unit of along-water speed.</summary>
        public double WaterSkipKeep = 0.8;
        public double WaterSkipRebound = 0.3;
        public double WaterSkipLift = 0.05;

        /// <summary>A ball that has just struck something solid and stays slower than this for
        /// this long is held where it is.</summary>
        public double PerchedSpeed = 0.5;
        public double PerchedSeconds = 0.5;
    }
}
