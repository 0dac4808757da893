using UnityEngine;
using LannoRex.Core;

namespace LannoRex.Game
{
    public static class HoleLayouts
    {
        /// <summary>
        /// The layout for one hole: a surveyed course takes its layout from the
        /// survey, any other course from its hole specification.
        /// </summary>
        public static IHoleLayout Create(CourseSpec course, int holeIndex)
        {
            // holeIndex is not checked here; for other courses it must index course.holes.
            if (course.IsSurveyed) return new SurveyedHoleLayout(course, holeIndex);
            return new HoleLayout(course.holes[holeIndex]);
        }
    }
}
