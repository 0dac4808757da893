using System;
using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// What a finished round says about itself beyond its score: fairways and greens in regulation,
    /// putts — and the one a round is most often remembered by, the longest drive.
    /// </summary>
    /// <remarks>
    /// Derived from the model the round already uploads — <see cref="CloudHoleScore"/>'s own fairway
    /// and green flags, and the shot list behind them. The longest drive is the game's one judgement in
    /// here: a par-3 tee shot is an iron, so only a hole of par 4 or more counts.
    /// </remarks>
    public struct RoundStats
    {
        public int Holes;
        public int Fairways;
        public int FairwaysHit;
        public int Greens;
        public int Putts;
        public double LongestDriveMeters;

        /// <summary>The same figures, read straight off the uploaded round.</summary>
        public static RoundStats Of(RoundSubmission round)
        {
            // Null round or null hole list gives all-zero figures, which Line shows as empty text.
            var stats = new RoundStats();
            if (round == null || round.holes == null) return stats;

            // Hole by hole — a hole can count only once.
            var pars = new Dictionary<int, int>();
            foreach (CloudHoleScore hole in round.holes)
            {
                // Holes with no strokes are skipped, and a repeated hole number counts only its
                // first entry.
                if (hole == null || hole.strokes < 1 || pars.ContainsKey(hole.hole)) continue;
                // The par is kept per hole so the drive pass below can tell par 3s from longer
                // holes.
                pars[hole.hole] = hole.par;

                stats.Holes++;
                // A negative putt count is added as zero.
                stats.Putts += Math.Max(0, hole.putts);
                if (hole.greenInRegulation) stats.Greens++;
                // A hole with no fairway flag is not a fairway chance at all, so it leaves both
                // counts alone.
                if (hole.fairwayHit.HasValue)
                {
                    stats.Fairways++;
                    if (hole.fairwayHit.Value) stats.FairwaysHit++;
                }
            }

            if (round.shots == null) return stats;

            foreach (CloudShot shot in round.shots)
            {
                int par;
                // Only tee shots on holes already counted above can be a drive; shots of skipped
                // or unknown holes never count.
                if (shot == null || shot.stroke != 1 || !pars.TryGetValue(shot.hole, out par)) continue;
                if (par < 4) continue; // a par 3's tee shot is an iron — longest-drive bragging rights only mean something off a driver

                // A ball that went in the water isn't a longest drive.
                if (string.Equals(shot.lie, "Water", StringComparison.OrdinalIgnoreCase)) continue;

                // NaN and infinite distances are skipped so they cannot win the longest-drive
                // comparison.
                if (!double.IsNaN(shot.totalMeters) && !double.IsInfinity(shot.totalMeters)
                    && shot.totalMeters > stats.LongestDriveMeters)
                    stats.LongestDriveMeters = shot.totalMeters;
            }
            return stats;
        }

        /// <summary>
        /// The line, for the screens that show it — empties when there is nothing honest to say (an
        /// aborted round reads as nothing at all, not as "FAIRWAYS 0/0").
        /// </summary>
        public string Line(DistanceUnit unit)
        {
            // No counted holes gives empty text rather than zero figures.
            if (Holes <= 0) return string.Empty;

            var culture = System.Globalization.CultureInfo.InvariantCulture;
            var parts = new List<string>(4);
            // Fairways appear only when some hole had a fairway flag, e.g. a round of par 3s shows
            // none.
            if (Fairways > 0) parts.Add("FAIRWAYS " + FairwaysHit.ToString(culture) + "/" + Fairways.ToString(culture));
            parts.Add("GREENS " + Greens.ToString(culture) + "/" + Holes.ToString(culture));
            parts.Add("PUTTS " + Putts.ToString(culture));
            // A drive under one metre, including the zero of no qualifying drive, is left off.
            if (LongestDriveMeters >= 1d) parts.Add("LONGEST DRIVE " + UnitFormat.Distance(LongestDriveMeters, unit));

            return string.Join("   ·   ", parts.ToArray());
        }
    }
}
