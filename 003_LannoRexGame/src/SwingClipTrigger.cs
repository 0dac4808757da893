using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// Decides when a shot warrants a swing clip and what its link is: read off the shot's source,
    /// or, for a shot from the Bluetooth connection, taken from the Direct Link button's monitor.
    /// </summary>
    public static class SwingClipTrigger
    {
        /// <summary>
        /// False when there is no shot, for a shot the computer played, and while a round is being
        /// watched: a clip of any of those would be of nothing struck.
        /// </summary>
        /// <param name="shot">The shot report that just reached the app, if any.</param>
        /// <param name="roundWatched">True while a round is open in the app (RoundWatch.IsSelected).</param>
        public static bool Wants(Shot shot, bool roundWatched)
        {
            if (shot == null || roundWatched) return false;
            // Only a source of exactly "Computer" is ruled out; the comparison is exact, so any
            // other casing still gets a clip.
            return shot.Source != "Computer";
        }

        /// <summary>
        /// The link to record on a clip cut from this shot: the one its origin names, or, for a
        /// shot from the Bluetooth connection while a Direct Link monitor is chosen, that monitor's.
        /// </summary>
        public static SwingLink LinkOf(Shot shot, DirectMonitor direct, string directDeviceName)
        {
            ShotOrigin origin = ShotProvenance.OriginOf(shot?.Source);
            if (origin == ShotOrigin.Mock) return SwingLink.Mock;
            if (origin == ShotOrigin.Manual) return SwingLink.Manual;
            if (origin != ShotOrigin.Monitor) return SwingLink.Unknown;
            // A shot from the Direct Link button comes as "OpenConnect:" with the connect screen's
            // device name, or with "Bluetooth monitor" when it has none.
            if (direct != DirectMonitor.Off)
            {
                string prefix = "OpenConnect:";
                string named = prefix + (string.IsNullOrEmpty(directDeviceName) ? "Bluetooth monitor" : directDeviceName);
                // Accepted under the connect screen's current device name or under the fallback
                // name, so a shot still matches if the device name came later.
                if (string.Equals(shot.Source, named, System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(shot.Source, prefix + "Bluetooth monitor", System.StringComparison.OrdinalIgnoreCase))
                {
                    switch (direct)
                    {
                        case DirectMonitor.R10: return SwingLink.R10;
                        case DirectMonitor.Omni: return SwingLink.Omni;
                        case DirectMonitor.Mevo: return SwingLink.Mevo;
                    }
                }
            }
            return SwingLink.Unknown;
        }

        /// <summary>
        /// True when two records are the same shot: the same object, or the same source, shot
        /// number and time, since shot numbers repeat from one launch monitor to the next.
        /// </summary>
        public static bool SameShot(Shot a, Shot b)
        {
            if (a == null || b == null) return false;
            // Source, shot number and timestamp must all match, since shot numbers repeat from one
            // launch monitor to the next.
            return ReferenceEquals(a, b) || (a.Source == b.Source && a.ShotNumber == b.ShotNumber &&
                a.TimestampUtc == b.TimestampUtc);
        }
    }
}
