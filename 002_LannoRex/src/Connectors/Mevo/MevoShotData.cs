namespace LannoRex.Connectors.Mevo
{
    /// <summary>The parts of one shot as they arrive: the radar's flight or its estimate, the club and the spin.</summary>
    public sealed class MevoShotData
    {
        public MevoFlight Flight;
        public MevoFlight Estimate;
        public MevoClub Club;
        public MevoSpin Spin;
    }
}
