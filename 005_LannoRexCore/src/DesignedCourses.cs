/*
 * Builds the fixed set of hand-designed courses as CourseSpec objects filled with per-hole
 * HoleSpec values, and maps each course name to a one-line description. All() calls the four
 * Create methods in a fixed order and returns their results in a new list. The same four name
 * constants go into each spec's name and serve as the switch labels in About, which ties the two
 * together. No state is shared: every method is static and builds its result only from literals.
 */
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>The hand-designed courses.</summary>
    public static class DesignedCourses
    {
        /// <summary>
        /// These strings are both the name stored in each CourseSpec and the case labels in About.
        /// C# case labels need compile-time constants, so these must stay const, and editing one
        /// changes the stored name and the About lookup together.
        /// </summary>
        public const string HeronBend = "Heron Bend";
        public const string LodgepoleRidge = "Lodgepole Ridge";
        public const string MarramPointLinks = "Marram Point Links";
        public const string CricketHollow = "Cricket Hollow";

        /// <summary>
        /// Calls the four Create methods in a fixed order (Heron Bend, Lodgepole Ridge, Marram
        /// Point Links, Cricket Hollow) and returns them in a new list of four. Each call
        /// constructs new CourseSpec and HoleSpec objects rather than reusing earlier ones.
        /// </summary>
        public static List<CourseSpec> All()
        {
            var result = new List<CourseSpec>();
            result.Add(CreateHeronBend());
            result.Add(CreateLodgepoleRidge());
            result.Add(CreateMarramPointLinks());
            result.Add(CreateCricketHollow());
            return result;
        }

        /// <summary>
        /// Matches the name exactly against the four constants, so a different letter case or extra
        /// spaces fall through to default. Any other name, including null, returns string.Empty.
        /// The texts are written by hand and not computed from the specs, so edits to a course's
        /// holes need the matching text checked by hand.
        /// </summary>
        public static string About(string name)
        {
            switch (name)
            {
                case HeronBend: return "A long championship parkland course with water on six holes.";
                case LodgepoleRidge: return "A hilly mountain course through the pines, with big drops on the par 3s.";
                case MarramPointLinks: return "An open links with wide fairways, lots of sand, and few trees.";
                case CricketHollow: return "Nine short par 3s with big greens, three of them over water.";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Heron Bend has 18 holes, par 36 out and 36 in for 72, and 6582 m in all. Water is set on
        /// holes 6, 7, 11, 12, 16 and 18, the six holes the About text refers to. Par 3s have
        /// doglegDeg 0, while the other holes bend both ways with positive and negative angles.
        /// </summary>
        public static CourseSpec CreateHeronBend()
        {
            // The course seed is separate from each hole's own seed. Most hole seeds here are 1100
            // plus the hole number, but holes 6, 11 and 18 use 1121, 1122 and 1128. All eighteen
            // are distinct.
            var spec = new CourseSpec { name = HeronBend, style = CourseStyle.Parkland, seed = 1926 };
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 365, doglegDeg = 6, elevationDropMeters = 4, hilliness = 0.35, fairwayWidthMeters = 38, fairwayBunkers = 1, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.6, greenSizeMeters = 32, seed = 1101 });
            spec.holes.Add(new HoleSpec { par = 5, lengthMeters = 490, doglegDeg = -18, elevationDropMeters = 2, hilliness = 0.45, fairwayWidthMeters = 34, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.65, greenSizeMeters = 30, seed = 1102 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 400, doglegDeg = 26, elevationDropMeters = -3, hilliness = 0.5, fairwayWidthMeters = 32, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.7, greenSizeMeters = 28, seed = 1103 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 205, doglegDeg = 0, elevationDropMeters = 6, hilliness = 0.4, fairwayWidthMeters = 34, fairwayBunkers = 0, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.6, greenSizeMeters = 32, seed = 1104 });
            // Hole 5 is a 255 m par 4 with three fairway and three greenside bunkers and the
            // course's smallest green, 24 m. Hole 13 is a similar 262 m par 4.
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 255, doglegDeg = -10, elevationDropMeters = 3, hilliness = 0.4, fairwayWidthMeters = 30, fairwayBunkers = 3, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.65, greenSizeMeters = 24, seed = 1105 });
            // Hole 6 is the first hole with water, set to WaterKind.Right, and has the largest
            // elevationDropMeters on the front nine, 8.
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 425, doglegDeg = 18, elevationDropMeters = 8, hilliness = 0.55, fairwayWidthMeters = 30, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.Right, treeDensity = 0.7, greenSizeMeters = 28, seed = 1121 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 145, doglegDeg = 0, elevationDropMeters = 4, hilliness = 0.35, fairwayWidthMeters = 34, fairwayBunkers = 0, greensideBunkers = 2, water = WaterKind.Front, treeDensity = 0.6, greenSizeMeters = 28, seed = 1107 });
            spec.holes.Add(new HoleSpec { par = 5, lengthMeters = 550, doglegDeg = -22, elevationDropMeters = 5, hilliness = 0.5, fairwayWidthMeters = 32, fairwayBunkers = 3, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.75, greenSizeMeters = 28, seed = 1108 });
            // elevationDropMeters can be negative, as here at -4; holes 3 and 17 also carry
            // negative values.
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 415, doglegDeg = 12, elevationDropMeters = -4, hilliness = 0.45, fairwayWidthMeters = 32, fairwayBunkers = 2, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.65, greenSizeMeters = 30, seed = 1109 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 390, doglegDeg = -6, elevationDropMeters = 7, hilliness = 0.45, fairwayWidthMeters = 36, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.7, greenSizeMeters = 30, seed = 1110 });
            spec.holes.Add(new HoleSpec { par = 5, lengthMeters = 560, doglegDeg = 20, elevationDropMeters = 3, hilliness = 0.5, fairwayWidthMeters = 32, fairwayBunkers = 3, greensideBunkers = 2, water = WaterKind.Left, treeDensity = 0.75, greenSizeMeters = 28, seed = 1122 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 150, doglegDeg = 0, elevationDropMeters = 5, hilliness = 0.4, fairwayWidthMeters = 34, fairwayBunkers = 0, greensideBunkers = 2, water = WaterKind.Front, treeDensity = 0.6, greenSizeMeters = 30, seed = 1112 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 262, doglegDeg = 10, elevationDropMeters = 2, hilliness = 0.4, fairwayWidthMeters = 30, fairwayBunkers = 3, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.6, greenSizeMeters = 26, seed = 1113 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 435, doglegDeg = -24, elevationDropMeters = 6, hilliness = 0.55, fairwayWidthMeters = 30, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.75, greenSizeMeters = 28, seed = 1114 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 215, doglegDeg = 0, elevationDropMeters = 8, hilliness = 0.45, fairwayWidthMeters = 34, fairwayBunkers = 0, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.65, greenSizeMeters = 32, seed = 1115 });
            // Hole 16 is the only par 5 here with WaterKind.Front. The other two front-water
            // holes, 7 and 12, are par 3s.
            spec.holes.Add(new HoleSpec { par = 5, lengthMeters = 480, doglegDeg = -12, elevationDropMeters = 4, hilliness = 0.4, fairwayWidthMeters = 34, fairwayBunkers = 2, greensideBunkers = 1, water = WaterKind.Front, treeDensity = 0.6, greenSizeMeters = 30, seed = 1116 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 400, doglegDeg = 20, elevationDropMeters = -2, hilliness = 0.5, fairwayWidthMeters = 32, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.7, greenSizeMeters = 28, seed = 1117 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 440, doglegDeg = -16, elevationDropMeters = 5, hilliness = 0.45, fairwayWidthMeters = 30, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.Left, treeDensity = 0.65, greenSizeMeters = 28, seed = 1128 });
            return spec;
        }

        /// <summary>
        /// Lodgepole Ridge is Woodland style with 18 holes, par 36 out and 35 in for 71, and 6305 m
        /// in all. Every hole has hilliness 0.8 to 0.9, treeDensity 0.9 to 1.0 and a fairway 24 to
        /// 30 m wide, the narrowest range of the four courses. The four par 3s, holes 3, 6, 11 and
        /// 15, drop 18, 22, 20 and 16 m, which is what About's big drops refer to.
        /// </summary>
        public static CourseSpec CreateLodgepoleRidge()
        {
            // Hole seeds are 2100 plus the hole number except on holes 9, 13 and 17, which use
            // 2119, 2120 and 2121. All are distinct within the course.
            var spec = new CourseSpec { name = LodgepoleRidge, style = CourseStyle.Woodland, seed = 1958 };
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 370, doglegDeg = -14, elevationDropMeters = 14, hilliness = 0.8, fairwayWidthMeters = 30, fairwayBunkers = 1, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.9, greenSizeMeters = 30, seed = 2101 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 340, doglegDeg = 22, elevationDropMeters = -8, hilliness = 0.85, fairwayWidthMeters = 26, fairwayBunkers = 1, greensideBunkers = 1, water = WaterKind.None, treeDensity = 0.95, greenSizeMeters = 28, seed = 2102 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 165, doglegDeg = 0, elevationDropMeters = 18, hilliness = 0.85, fairwayWidthMeters = 30, fairwayBunkers = 0, greensideBunkers = 2, water = WaterKind.Front, treeDensity = 0.95, greenSizeMeters = 30, seed = 2103 });
            spec.holes.Add(new HoleSpec { par = 5, lengthMeters = 500, doglegDeg = -24, elevationDropMeters = 6, hilliness = 0.8, fairwayWidthMeters = 28, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.95, greenSizeMeters = 28, seed = 2104 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 390, doglegDeg = 30, elevationDropMeters = 10, hilliness = 0.85, fairwayWidthMeters = 26, fairwayBunkers = 1, greensideBunkers = 2, water = WaterKind.None, treeDensity = 1.0, greenSizeMeters = 28, seed = 2105 });
            // Hole 6, a 200 m par 3 with a 22 m drop, has the largest elevationDropMeters of any
            // hole in the four courses.
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 200, doglegDeg = 0, elevationDropMeters = 22, hilliness = 0.9, fairwayWidthMeters = 30, fairwayBunkers = 0, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.95, greenSizeMeters = 32, seed = 2106 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 330, doglegDeg = -8, elevationDropMeters = -10, hilliness = 0.9, fairwayWidthMeters = 28, fairwayBunkers = 0, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.95, greenSizeMeters = 26, seed = 2107 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 410, doglegDeg = -22, elevationDropMeters = 15, hilliness = 0.85, fairwayWidthMeters = 28, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.95, greenSizeMeters = 28, seed = 2108 });
            spec.holes.Add(new HoleSpec { par = 5, lengthMeters = 520, doglegDeg = 18, elevationDropMeters = -6, hilliness = 0.8, fairwayWidthMeters = 28, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.Right, treeDensity = 0.9, greenSizeMeters = 30, seed = 2119 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 380, doglegDeg = 25, elevationDropMeters = 16, hilliness = 0.85, fairwayWidthMeters = 28, fairwayBunkers = 1, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.95, greenSizeMeters = 28, seed = 2110 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 185, doglegDeg = 0, elevationDropMeters = 20, hilliness = 0.9, fairwayWidthMeters = 30, fairwayBunkers = 0, greensideBunkers = 2, water = WaterKind.None, treeDensity = 1.0, greenSizeMeters = 30, seed = 2111 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 355, doglegDeg = -20, elevationDropMeters = -7, hilliness = 0.85, fairwayWidthMeters = 26, fairwayBunkers = 1, greensideBunkers = 1, water = WaterKind.None, treeDensity = 0.95, greenSizeMeters = 26, seed = 2112 });
            spec.holes.Add(new HoleSpec { par = 5, lengthMeters = 530, doglegDeg = -28, elevationDropMeters = 10, hilliness = 0.8, fairwayWidthMeters = 28, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.Left, treeDensity = 0.9, greenSizeMeters = 28, seed = 2120 });
            // Hole 14 has the sharpest dogleg across the four courses, 35 degrees. It is a 300 m
            // par 4 with the narrowest fairway, 24 m, treeDensity 1.0 and a 24 m green.
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 300, doglegDeg = 35, elevationDropMeters = 4, hilliness = 0.9, fairwayWidthMeters = 24, fairwayBunkers = 1, greensideBunkers = 2, water = WaterKind.None, treeDensity = 1.0, greenSizeMeters = 24, seed = 2114 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 140, doglegDeg = 0, elevationDropMeters = 16, hilliness = 0.85, fairwayWidthMeters = 30, fairwayBunkers = 0, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.95, greenSizeMeters = 28, seed = 2115 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 420, doglegDeg = -15, elevationDropMeters = 18, hilliness = 0.85, fairwayWidthMeters = 30, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.9, greenSizeMeters = 30, seed = 2116 });
            // Hole 17 uses a negative elevationDropMeters (-9), as do holes 2, 7, 9 and 12.
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 365, doglegDeg = 12, elevationDropMeters = -9, hilliness = 0.85, fairwayWidthMeters = 26, fairwayBunkers = 1, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.95, greenSizeMeters = 26, seed = 2121 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 405, doglegDeg = -20, elevationDropMeters = 8, hilliness = 0.8, fairwayWidthMeters = 28, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.Front, treeDensity = 0.9, greenSizeMeters = 30, seed = 2118 });
            return spec;
        }

        /// <summary>
        /// Marram Point Links is Links style with 18 holes, par 36 out and 36 in for 72, and 6660 m
        /// in all, the longest of the four courses. Fairways are 40 to 48 m, treeDensity stays at
        /// 0.04 or 0.05 and hilliness at 0.25 to 0.35. Bunker counts run higher than elsewhere:
        /// each of the four par 5s has four fairway bunkers.
        /// </summary>
        public static CourseSpec CreateMarramPointLinks()
        {
            // Hole seeds are 3100 plus the hole number except on holes 4, 11 and 13, which use
            // 3122, 3121 and 3119.
            var spec = new CourseSpec { name = MarramPointLinks, style = CourseStyle.Links, seed = 1891 };
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 375, doglegDeg = 0, elevationDropMeters = 2, hilliness = 0.25, fairwayWidthMeters = 48, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.05, greenSizeMeters = 34, seed = 3101 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 400, doglegDeg = -18, elevationDropMeters = 1, hilliness = 0.3, fairwayWidthMeters = 44, fairwayBunkers = 3, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.05, greenSizeMeters = 32, seed = 3102 });
            spec.holes.Add(new HoleSpec { par = 5, lengthMeters = 495, doglegDeg = 20, elevationDropMeters = 3, hilliness = 0.3, fairwayWidthMeters = 46, fairwayBunkers = 4, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.04, greenSizeMeters = 34, seed = 3103 });
            // Par 3s on this course have no fairway bunkers but up to four greenside bunkers, as
            // on holes 4 and 11.
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 165, doglegDeg = 0, elevationDropMeters = 2, hilliness = 0.3, fairwayWidthMeters = 40, fairwayBunkers = 0, greensideBunkers = 4, water = WaterKind.None, treeDensity = 0.04, greenSizeMeters = 30, seed = 3122 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 330, doglegDeg = -24, elevationDropMeters = 3, hilliness = 0.35, fairwayWidthMeters = 42, fairwayBunkers = 3, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.05, greenSizeMeters = 30, seed = 3105 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 425, doglegDeg = 6, elevationDropMeters = -2, hilliness = 0.25, fairwayWidthMeters = 46, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.04, greenSizeMeters = 34, seed = 3106 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 195, doglegDeg = 0, elevationDropMeters = 4, hilliness = 0.35, fairwayWidthMeters = 40, fairwayBunkers = 0, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.05, greenSizeMeters = 32, seed = 3107 });
            spec.holes.Add(new HoleSpec { par = 5, lengthMeters = 530, doglegDeg = -22, elevationDropMeters = 2, hilliness = 0.3, fairwayWidthMeters = 44, fairwayBunkers = 4, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.04, greenSizeMeters = 34, seed = 3108 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 410, doglegDeg = 16, elevationDropMeters = 0, hilliness = 0.3, fairwayWidthMeters = 44, fairwayBunkers = 2, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.05, greenSizeMeters = 32, seed = 3109 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 390, doglegDeg = 20, elevationDropMeters = 2, hilliness = 0.3, fairwayWidthMeters = 44, fairwayBunkers = 3, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.05, greenSizeMeters = 32, seed = 3110 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 140, doglegDeg = 0, elevationDropMeters = 5, hilliness = 0.35, fairwayWidthMeters = 40, fairwayBunkers = 0, greensideBunkers = 4, water = WaterKind.None, treeDensity = 0.04, greenSizeMeters = 30, seed = 3121 });
            // Only holes 12 (WaterKind.Left) and 17 (WaterKind.Front) have water on this course.
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 425, doglegDeg = -12, elevationDropMeters = 1, hilliness = 0.25, fairwayWidthMeters = 46, fairwayBunkers = 3, greensideBunkers = 2, water = WaterKind.Left, treeDensity = 0.04, greenSizeMeters = 34, seed = 3112 });
            spec.holes.Add(new HoleSpec { par = 5, lengthMeters = 515, doglegDeg = 26, elevationDropMeters = 3, hilliness = 0.3, fairwayWidthMeters = 44, fairwayBunkers = 4, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.05, greenSizeMeters = 34, seed = 3119 });
            // Hole 14, a 285 m par 4, is the one par 4 here with four fairway bunkers. It also has
            // the course's smallest green, 28 m.
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 285, doglegDeg = -10, elevationDropMeters = 2, hilliness = 0.35, fairwayWidthMeters = 42, fairwayBunkers = 4, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.04, greenSizeMeters = 28, seed = 3114 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 430, doglegDeg = 14, elevationDropMeters = -1, hilliness = 0.25, fairwayWidthMeters = 46, fairwayBunkers = 2, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.05, greenSizeMeters = 34, seed = 3115 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 210, doglegDeg = 0, elevationDropMeters = 1, hilliness = 0.3, fairwayWidthMeters = 42, fairwayBunkers = 0, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.04, greenSizeMeters = 34, seed = 3116 });
            spec.holes.Add(new HoleSpec { par = 4, lengthMeters = 420, doglegDeg = -18, elevationDropMeters = 2, hilliness = 0.3, fairwayWidthMeters = 44, fairwayBunkers = 2, greensideBunkers = 2, water = WaterKind.Front, treeDensity = 0.05, greenSizeMeters = 32, seed = 3117 });
            // Hole 18's 36 m green is the largest on this course.
            spec.holes.Add(new HoleSpec { par = 5, lengthMeters = 520, doglegDeg = 20, elevationDropMeters = 2, hilliness = 0.3, fairwayWidthMeters = 46, fairwayBunkers = 4, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.04, greenSizeMeters = 36, seed = 3118 });
            return spec;
        }

        /// <summary>
        /// Cricket Hollow has nine par 3s for par 27, covering 1075 m in all, with holes from 90 m
        /// (hole 7) to 150 m (hole 6). Every hole has doglegDeg 0 and no fairway bunkers. Greens
        /// are 34 to 38 m, and 38 is larger than any green on the other three courses. Water is
        /// WaterKind.Front on holes 2, 6 and 9 and WaterKind.Right on hole 4.
        /// </summary>
        public static CourseSpec CreateCricketHollow()
        {
            // Uses the same Parkland style as Heron Bend with a course seed of 27, and the hole
            // seeds run 4101 to 4109 in hole order.
            var spec = new CourseSpec { name = CricketHollow, style = CourseStyle.Parkland, seed = 27 };
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 105, doglegDeg = 0, elevationDropMeters = 2, hilliness = 0.3, fairwayWidthMeters = 38, fairwayBunkers = 0, greensideBunkers = 1, water = WaterKind.None, treeDensity = 0.55, greenSizeMeters = 36, seed = 4101 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 125, doglegDeg = 0, elevationDropMeters = 3, hilliness = 0.3, fairwayWidthMeters = 38, fairwayBunkers = 0, greensideBunkers = 1, water = WaterKind.Front, treeDensity = 0.55, greenSizeMeters = 36, seed = 4102 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 95, doglegDeg = 0, elevationDropMeters = 5, hilliness = 0.35, fairwayWidthMeters = 36, fairwayBunkers = 0, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.6, greenSizeMeters = 38, seed = 4103 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 140, doglegDeg = 0, elevationDropMeters = 1, hilliness = 0.3, fairwayWidthMeters = 38, fairwayBunkers = 0, greensideBunkers = 1, water = WaterKind.Right, treeDensity = 0.55, greenSizeMeters = 34, seed = 4104 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 110, doglegDeg = 0, elevationDropMeters = -4, hilliness = 0.35, fairwayWidthMeters = 36, fairwayBunkers = 0, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.6, greenSizeMeters = 38, seed = 4105 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 150, doglegDeg = 0, elevationDropMeters = 4, hilliness = 0.3, fairwayWidthMeters = 38, fairwayBunkers = 0, greensideBunkers = 2, water = WaterKind.Front, treeDensity = 0.55, greenSizeMeters = 34, seed = 4106 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 90, doglegDeg = 0, elevationDropMeters = 6, hilliness = 0.4, fairwayWidthMeters = 36, fairwayBunkers = 0, greensideBunkers = 3, water = WaterKind.None, treeDensity = 0.6, greenSizeMeters = 36, seed = 4107 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 130, doglegDeg = 0, elevationDropMeters = 2, hilliness = 0.3, fairwayWidthMeters = 38, fairwayBunkers = 0, greensideBunkers = 2, water = WaterKind.None, treeDensity = 0.55, greenSizeMeters = 36, seed = 4108 });
            spec.holes.Add(new HoleSpec { par = 3, lengthMeters = 130, doglegDeg = 0, elevationDropMeters = 3, hilliness = 0.3, fairwayWidthMeters = 38, fairwayBunkers = 0, greensideBunkers = 1, water = WaterKind.Front, treeDensity = 0.55, greenSizeMeters = 38, seed = 4109 });
            return spec;
        }
    }
}
