namespace LannoRex.Connectors.Direct
{
    // Says once that the battery is low. It says it again only after a reading
    // above RechargedPercent, so a battery hovering near the low mark is not
    // reported over and over.
    public sealed class BatteryWatch
    {
        public const int LowPercent = 20;
        public const int RechargedPercent = 30;

        private bool _warned;

        // True the moment to tell the golfer. Feed it every new reading, in order.
        public bool Observe(int? percent)
        {
            if (percent == null) return false;

            // Only a reading above 30 re-arms the warning; readings from 21 to 30 keep whatever
            // state there is. So 19, 25, 19 warns once, and 19, 31, 19 warns twice.
            if (percent.Value > RechargedPercent)
            {
                _warned = false;
                return false;
            }

            // Readings from 21 to 30 never raise the warning, even when it is armed.
            if (_warned || percent.Value > LowPercent) return false;

            _warned = true;
            return true;
        }

        // True when a reading is at or below the low mark.
        public static bool IsLow(int? percent)
        {
            return percent != null && percent.Value <= LowPercent;
        }
    }
}
