namespace LannoRex.Connectors
{
    /// <summary>The kinds of shot that can be entered by hand.</summary>
    public enum ManualShotType
    {
        /// <summary>
        /// Putt is zero, the default.
        /// </summary>
        Putt,
        Chip,
        Pitch,
        Flop
    }

    /// <summary>A shot entered by hand.</summary>
    public struct ManualShotRequest
    {
        /// <summary>
        /// The kind of shot entered.
        /// </summary>
        public ManualShotType Type;
        /// <summary>
        /// Speed in metres per second.
        /// </summary>
        public double SpeedMps;
        /// <summary>
        /// Direction in degrees.
        /// </summary>
        public double DirectionDeg;
        /// <summary>
        /// Null when not given.
        /// </summary>
        public double? LaunchAngleDeg;
        /// <summary>
        /// Null when not given.
        /// </summary>
        public double? SpinRpm;
    }
}
