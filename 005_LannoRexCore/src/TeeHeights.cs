namespace LannoRex.Core
{
    // The tee a player pegs the ball on for each kind of club, in metres. A
    // player's own height of -1 means none is chosen and the default stands:
    // the Mevo setup's driver height, 0.75 in for woods and hybrids, no tee
    // for irons and wedges.
    public static class TeeHeights
    {
        public const double Default = -1;
        public const double WoodDefaultMeters = 0.01905;   // 0.75 in
        public const double TallestMeters = 0.1016;        // 4 in

        // Puts a height no tee can have back to the default; true when it changed.
        public static bool Tidy(ref double meters)
        {
            if (meters == Default || (meters >= 0 && meters <= TallestMeters)) return false;
            meters = Default;
            return true;
        }

        // The height to tell the monitor for a club, or null for a putter, which takes no tee.
        public static double? For(PlayerProfile player, ClubCategory club, double driverDefaultMeters)
        {
            switch (club)
            {
                case ClubCategory.Putter: return null;
                case ClubCategory.Driver: return Own(player != null ? player.teeDriverMeters : Default, driverDefaultMeters);
                case ClubCategory.Wood:
                case ClubCategory.Hybrid: return Own(player != null ? player.teeWoodMeters : Default, WoodDefaultMeters);
                default: return Own(player != null ? player.teeIronMeters : Default, 0);
            }
        }

        private static double Own(double own, double fallback) => own >= 0 ? own : fallback;
    }
}
