using LannoRex.Core;

namespace LannoRex.Connectors.Mevo
{
    /// <summary>
    /// What is written to the controller: the detection mode always; the ball, track and tee
    /// parameters and the radar calibration when Full; only the tee height when TeeOnly.
    /// </summary>
    public sealed class MevoAvrSettings
    {
        public bool Full;
        public bool TeeOnly;
        public byte Mode = MevoDetectionMode.Outdoor;
        public byte BallType;
        public double MinTrackFraction = LannoRexSettings.DefaultMevoMinTrackPercent / 100.0;
        public double TeeHeightMeters = LannoRexSettings.DefaultMevoTeeHeightMeters;
        public double RangeMeters = LannoRexSettings.DefaultMevoDistanceMeters;
        public double SurfaceHeightMeters;

        /// <summary>A copy that sets only the mode.</summary>
        public MevoAvrSettings ModeOnly(byte mode)
        {
            var copy = (MevoAvrSettings)MemberwiseClone();
            copy.Mode = mode;
            copy.Full = false;
            copy.TeeOnly = false;
            return copy;
        }

        /// <summary>A copy that sets the mode and the tee height.</summary>
        public MevoAvrSettings TeeChange(byte mode, double teeHeightMeters)
        {
            var copy = ModeOnly(mode);
            copy.TeeOnly = true;
            copy.TeeHeightMeters = teeHeightMeters;
            return copy;
        }
    }
}
