/*
 * Turns a CourseRequest into a CourseSpec with one hole per requested hole. Create clamps the
 * request's hole count, difficulty and length scale, then seeds a single Random from the request's
 * seed. Pars draws the par list first, then Hole builds each hole in order from that same Random.
 * The same request therefore yields the same course only while the order and number of draws stays
 * the same, since adding or moving a draw shifts every later hole. Par picks the length band,
 * style picks the terrain ranges, and difficulty narrows fairways and greens and adds bunkers and
 * water.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Core {
    /// <summary>
    /// A request to generate a course.
    /// </summary>
    public sealed class CourseRequest {
        public CourseStyle style;
        public string name = "New Course";
        public int holeCount = 9;
        /// <summary>
        /// 0 (generous) through 1 (penal).
        /// </summary>
        public double difficulty = 0.5;
        /// <summary>
        /// Held between 0.7 and 1.25.
        /// </summary>
        public double lengthScale = 1.0;
        public int seed = 1;
    }

    /// <summary>
    /// Generates a course from a request: par patterns per nine holes, hole lengths per par, and the
    /// difficulty and length controls.
    /// </summary>
    public static class CourseGenerator {
        // The nine-hole par pattern; eighteen-hole courses repeat it.
        private static readonly int[] s_nine = new[] { 4, 5, 3, 4, 4, 3, 4, 5, 4 };

        public static CourseSpec Create(CourseRequest request) {
            if (request == null) throw new ArgumentNullException("request");
            // Out-of-range counts are pulled in rather than rejected: 0 gives 1 hole and 27 gives
            // 18.
            int holes = Math.Max(1, Math.Min(18, request.holeCount));
            double difficulty = Math.Max(0, Math.Min(1, request.difficulty));
            double lengthScale = Math.Max(0.7, Math.Min(1.25, request.lengthScale));
            // This one Random feeds Pars and then every Hole call.
            var random = new Random(request.seed);
            var course = new CourseSpec {
                name = String.IsNullOrWhiteSpace(request.name) ? "New Course" : request.name.Trim(),
                style = request.style,
                seed = request.seed,
            };
            List<int> pars = Pars(holes, random);
            for (int index = 0; index < holes; index++)
                course.holes.Add(Hole(pars[index], request.style, difficulty, lengthScale, random));
            course.Sanitize();
            return course;
        }

        private static List<int> Pars(int count, Random random) {
            var pars = new List<int>();
            while (pars.Count < count) {
                // Each pass starts the nine-hole pattern at a random offset and wraps around. A
                // start of 2 gives 3,4,4,3,4,5,4,4,5, and an eighteen-hole course takes two
                // passes, each with its own start.
                int start = random.Next(s_nine.Length);
                for (int i = 0; i < s_nine.Length && pars.Count < count; i++) pars.Add(s_nine[(start + i) % s_nine.Length]);
            }
            // Avoid opening on a par-3: swap it with the first later par-4 when there is one.
            if (pars[0] == 3) { int later = pars.FindIndex(par => par == 4); if (later > 0) { pars[later] = 3; pars[0] = 4; } }
            return pars;
        }

        private static HoleSpec Hole(int par, CourseStyle style, double difficulty, double lengthScale,
            Random random) {
            // NextDouble is in [0,1), so the result lies in [min,max).
            Func<double, double, double> between = (min, max) => min + (max - min) * random.NextDouble();
            // The hole's own seed is drawn from the shared Random, between 1 and Int32.MaxValue -
            // 1.
            var hole = new HoleSpec { par = par, seed = random.Next(1, Int32.MaxValue) };
            switch (par) {
                // With lengthScale 1.25, a par-3 runs from 143.75 up to just under 243.75 metres.
                case 3: hole.lengthMeters = between(115, 195) * lengthScale; break;
                case 5: hole.lengthMeters = between(445, 520) * lengthScale; break;
                default: hole.lengthMeters = between(300, 410) * lengthScale; break;
            }
            // Doglegs bend par-4s and par-5s only; par-3s stay straight.
            double doglegChance = par == 4 ? 0.6 : (par == 3 ? 0 : 0.8);
            // This chance is always drawn, but only a dogleg hole goes on to draw its angle and
            // its side. The side comes from Next(2), and the angle runs 12 to 38 degrees for
            // par-4s and 12 to 30 for par-5s.
            if (random.NextDouble() < doglegChance)
                hole.doglegDeg = between(12, par == 5 ? 30 : 38) * (random.Next(2) == 0 ? -1 : 1);

            switch (style) {
                case CourseStyle.Woodland:
                    hole.hilliness = between(0.5, 0.95);
                    hole.treeDensity = between(0.85, 1.0);
                    hole.elevationDropMeters = between(-6, 18);
                    break;
                case CourseStyle.Links:
                    hole.hilliness = between(0.12, 0.38);
                    hole.treeDensity = between(0.03, 0.15);
                    hole.elevationDropMeters = between(-2, 5);
                    break;
                default:
                    hole.hilliness = between(0.3, 0.7);
                    hole.treeDensity = between(0.5, 0.8);
                    hole.elevationDropMeters = between(-4, 12);
                    break;
            }

            // At difficulty 0.5 a parkland or woodland fairway is 31 to 37 metres wide, and a
            // links fairway is 4 metres wider.
            hole.fairwayWidthMeters = 40 - 12 * difficulty + between(-3, 3) + (style == CourseStyle.Links ? 4 : 0);
            hole.greenSizeMeters = 34 - 8 * difficulty + between(-3, 3) + (par == 3 ? 2 : 0);
            // This runs from 0.5 at difficulty 0 off links up to 2.025 at difficulty 1 on links.
            // There the greenside count reaches at most Math.Round(2.8 * 2.025) = 6.
            double bunkerScale = (style == CourseStyle.Links ? 1.35 : 1.0) * (0.5 + difficulty);
            // A par-3 skips this draw, so it takes one fewer random number than other pars.
            hole.fairwayBunkers = par == 3 ? 0 : (int)Math.Round(between(0, 2.6) * bunkerScale);
            hole.greensideBunkers = (int)Math.Round(between(0.6, 2.8) * bunkerScale);
            // Links courses get water less often.
            double waterChance = (style == CourseStyle.Links ? 0.08 : 0.16) + 0.3 * difficulty;
            if (random.NextDouble() < waterChance) {
                double pick = random.NextDouble();
                // A par-3's water crosses the line more often.
                double cross = par == 3 ? 0.5 : 0.25;
                // For a par-3 a pick below 0.5 gives Front, below 0.75 Left, and otherwise Right.
                // For other pars the cut-offs are 0.25 and 0.625.
                hole.water = pick < cross ? WaterKind.Front : (pick < cross + (1 - cross) * 0.5 ? WaterKind.Left : WaterKind.Right);
            }
            return hole;
        }
    }
}
