/*
 * Holds one drill shot as settable properties: player, station, ball, strokes, holed state, rest
 * distance and lie, distances, points and club code, with no checks or logic.
 */
namespace LannoRex.Core
{
    public sealed class DrillAttempt
    {
        public int Player { get; set; }
        public int Station { get; set; }
        public int Ball { get; set; }
        public int Strokes { get; set; }
        public bool Holed { get; set; }
        public double RestMeters { get; set; }
        public DrillLie RestLie { get; set; }
        public double TotalMeters { get; set; }
        public double CarryMeters { get; set; }
        public double OffLineMeters { get; set; }
        public int Points { get; set; }
        public string ClubCode { get; set; }
    }
}
