using System;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// The card - how long each hole plays from each tee, in meters. Table
    /// surfaces meet the scorecard here rather than reading CourseHole fields
    /// themselves, so the card exists once.
    /// </summary>
    public sealed class TeeYardage
    {
        private readonly float[,] _meters;

        public TeeYardage(CourseSpec course)
        {
            // A null course or hole list gives an empty card, and every lookup returns 0.
            int holes = course != null && course.holes != null ? course.holes.Count : 0;
            _meters = new float[holes, 4];
            var surveyed = course != null && course.IsSurveyed;
            for (int hole = 0; hole < holes; hole++)
            {
                // Surveyed courses take lengths from survey data instead, so no layout is built
                // for them.
                var layout = surveyed ? null : new HoleLayout(course.holes[hole]);
                for (int tees = 0; tees < 4; tees++)
                {
                    _meters[hole, tees] = surveyed
                        ? SurveyedHoleLayout.LengthFrom(hole < course.survey.holes.Count ? course.survey.holes[hole] : null, (TeeSet)tees)
                        : layout.LengthFrom((TeeSet)tees);
                }
            }
        }

        /// <summary>How many holes the card covers.</summary>
        public int HoleCount => _meters.GetLength(0);

        /// <summary>Length of <paramref name="hole"/> from <paramref name="tees"/>, in meters.</summary>
        public float Of(int hole, TeeSet tees)
        {
            int set = (int)tees;
            // Out-of-range holes or tee sets read as 0, so the totals below simply skip them.
            if (hole < 0 || hole >= HoleCount || set < 0 || set >= 4)
            {
                return 0f;
            }
            return _meters[hole, set];
        }

        /// <summary>Total course length on <paramref name="tees"/>, in meters.</summary>
        public float Course(TeeSet tees)
        {
            var total = 0f;
            for (int hole = 0; hole < HoleCount; hole++)
            {
                total += Of(hole, tees);
            }
            return total;
        }

        /// <summary>Total length of a round's own holes on <paramref name="tees"/>, in meters.</summary>
        public float Of(RoundHoles holes, TeeSet tees)
        {
            float total = 0;
            // The range is inclusive and clamped to the card, e.g. First = -2, Last = 20 on an
            // 18-hole card sums holes 0 to 17.
            for (int hole = Math.Max(0, holes.First); hole <= holes.Last && hole < HoleCount; hole++)
            {
                total += Of(hole, tees);
            }
            return total;
        }
    }
}
