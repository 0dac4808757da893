using System.Collections.Generic;
using LannoRex.Physics;

namespace LannoRex.Game {
    /// <summary>
    /// A chart of plays-like distances, filled as it is asked: each answer is worked out once for a
    /// whole metre of distance and of climb, at a whole degree of aim, in one air, and read back for
    /// every distance near it with the same offset.
    /// </summary>
    public sealed class PlaysLikeMemo {
        /// Past this many answers the chart starts again, so a long session's weather changes do
        /// not keep every air ever flown in.
        private const int MostAnswers = 4096;

        private readonly object _lock = new object();
        private readonly Dictionary<(double, double, double, FlightEnvironment), double> _answers =
            new Dictionary<(double, double, double, FlightEnvironment), double>();

        /// <summary>The flat distance that plays like this distance with this climb, air and aim.</summary>
        public double Distance(double distanceMeters, double climbMeters, FlightEnvironment air,
                               double aimHeadingRad) {
            // Short shots and nonsense pass through as PlaysLike passes them.
            if (air == null || double.IsNaN(distanceMeters) || distanceMeters < PlaysLike.ShortestMeters) {
                return PlaysLike.Distance(distanceMeters, climbMeters, air, aimHeadingRad);
            }
            double distance = System.Math.Round(distanceMeters);
            var key = (distance, System.Math.Round(climbMeters),
                       System.Math.Round(aimHeadingRad * 180d / System.Math.PI), air);
            double answer;
            lock (_lock) {
                if (_answers.TryGetValue(key, out answer)) { return answer + (distanceMeters - distance); }
            }
            answer = PlaysLike.Distance(distance, key.Item2, air, key.Item3 * System.Math.PI / 180d);
            lock (_lock) {
                if (_answers.Count >= MostAnswers) { _answers.Clear(); }
                _answers[key] = answer;
            }
            return answer + (distanceMeters - distance);
        }
    }
}
