using System;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using Random = System.Random;

namespace LannoRex.Game
{
    // WHERE THE SHOT STARTS. A spot is found by testing positions: rings
    // of bearings at a distance around the cup are filtered by the ground
    // that is there, and the random source chooses among those that pass.
    public static class ShortGameSpots
    {
        /// <summary>
        /// 72 bearings put the tested spots 5° apart on every ring.
        /// </summary>
        public const int Bearings = 72;
        /// <summary>
        /// The most distance, in metres, between two points read along a putt's line.
        /// </summary>
        public const double LineStep = 0.4;
        /// <summary>
        /// Distance in metres from a sand spot to the points that must also read as sand.
        /// </summary>
        public const double SandInset = 0.75;
        // Half the angle of the near side; the sides are measured from it.
        public const double SideHalfDegrees = 50.0;

        // What can be asked of the world. Height and Allowed may be null:
        // no terrain means flat ground, no area means anywhere.
        public sealed class Ground
        {
            /// <summary>
            /// Surface must be set; Find returns false without it.
            /// </summary>
            public Func<double, double, SurfaceType> Surface;
            public Func<double, double, double> Height;
            public Func<double, double, bool> Allowed;

            internal SurfaceType At(Vector2 at)
            {
                return Surface(at.x, at.y);
            }

            internal double HeightAt(Vector2 at)
            {
                return Height == null ? 0 : Height(at.x, at.y);
            }

            internal bool May(Vector2 at)
            {
                return Allowed == null || Allowed(at.x, at.y);
            }
        }

        // Where the shot starts, what to tell about it, and whether it
        // answers what was asked (Matched).
        public struct Spot
        {
            public Vector2 At;
            public double Meters;
            public double Grade;
            public double SideFall;
            public SurfaceType Surface;
            public bool Fringe;
            public bool Matched;
        }

        // The start of one shot for the setup: a chip, a sand shot or,
        // by default, a putt.
        public static bool Find(ShortGameSetup setup, double meters, Vector2 cup,
                                Vector2 approach, Ground ground, Random random,
                                out Spot spot)
        {
            // No setup, no surface, or a length of zero or less finds nothing.
            spot = default;
            if (setup == null || ground == null || ground.Surface == null ||
                meters <= 0)
                return false;
            // With no random source a fixed seed is used, so the same ground always gives the same
            // spot.
            random = random ?? new Random(0);
            // A near-zero approach has no direction; straight up stands in so the sides can still
            // be measured.
            approach = approach.sqrMagnitude > 1e-6f
                ? approach.normalized : Vector2.up;
            switch (setup.Kind)
            {
                case ShortGameKind.Chipping:
                    return Chip(setup, meters, cup, approach, ground, random, out spot);
                case ShortGameKind.Bunker:
                    return Sand(setup.Side, meters, cup, approach, ground, random, out spot);
                default:
                    return Putt(setup.Slope, meters, cup, ground, random, out spot);
            }
        }

        // THE PUTT. 72 spots around the cup, every one green all the way
        // to the cup and around the ball before it counts. The wanted
        // length first, a tenth shorter each time none is found; at the
        // first length with putts, one matching the wanted slope is
        // picked there, or at a tenth and a fifth either side. Failing
        // that, the putt leaning most the wanted way, matched only when
        // flat was wanted.
        public static bool Putt(ShortGameSlope wanted, double meters, Vector2 cup,
                                Ground ground, Random random, out Spot spot)
        {
            spot = default;
            // Lengths tried after the first has putts but none match: a tenth shorter, a tenth
            // longer, a fifth shorter, a fifth longer.
            double[] steps = { 0.9, 1.1, 0.8, 1.2 };
            // The search stops below 0.6 m, or below the asked length when that is shorter. The
            // 1e-6 keeps an exact 0.6 inside the loop despite rounding.
            double floor = Math.Min(meters, 0.6) - 1e-6;
            // Each pass is a tenth shorter: 5 m, then 4.5, 4.05 and so on.
            for (double length = meters; length >= floor; length *= 0.9)
            {
                List<Spot> putts = Putts(length, cup, ground, random);
                if (putts.Count == 0)
                {
                    // Once under 0.6 m with nothing found, shorter lengths are not tried.
                    if (length < 0.6)
                        break;
                    continue;
                }
                if (Pick(putts, wanted, random, out spot))
                    return true;
                foreach (double step in steps)
                    if (Pick(Putts(length * step, cup, ground, random), wanted, random,
                             out spot))
                        return true;
                // Only reached when putts is not empty, so Leaning always has a first entry.
                spot = Leaning(putts, wanted);
                // Flat wanted but no flat putt found still falls back here, and is marked as
                // matched.
                spot.Matched = wanted == ShortGameSlope.Any;
                return true;
            }
            return false;
        }

        // Every reachable putt of that length, around the cup.
        private static List<Spot> Putts(double length, Vector2 cup, Ground ground,
                                        Random random)
        {
            var list = new List<Spot>();
            // A random turn of up to one 5° step, so repeated searches do not always test the same
            // bearings.
            double offset = random.NextDouble() * 2 * Math.PI / Bearings;
            // Read once; every putt on the ring is measured against the same cup height.
            double cupHeight = ground.HeightAt(cup);
            for (int i = 0; i < Bearings; i++)
            {
                double bearing = offset + i * 2 * Math.PI / Bearings;
                var at = cup + new Vector2((float)(Math.Cos(bearing) * length),
                                           (float)(Math.Sin(bearing) * length));
                if (!GreenAllTheWay(at, cup, ground) || !ground.May(at))
                    continue;
                // The ball must have green 0.3 m around it in all eight directions, not just under
                // it.
                if (!GreenAround(at, ground, 0.3))
                    continue;
                Slope(at, cup, ground, cupHeight, out double grade, out double sideFall);
                list.Add(new Spot
                {
                    At = at,
                    Meters = length,
                    Grade = grade,
                    SideFall = sideFall,
                    Surface = SurfaceType.Green
                });
            }
            return list;
        }

        // How the ground runs between ball and cup. Grade is the cup's
        // height over the ball's per metre of length, positive = uphill.
        // SideFall is the fall of the ground to the right of the line,
        // read over a one-metre bracket at a quarter, half and three
        // quarters of the way and averaged.
        public static void Slope(Vector2 ball, Vector2 cup, Ground ground,
                                 double cupHeight, out double grade, out double sideFall)
        {
            Vector2 along = cup - ball;
            float length = along.magnitude;
            // Example: cup 0.2 m above a ball 4 m away gives a grade of 0.05. Under 1 mm of
            // length, the grade is 0.
            grade = length > 1e-3f ? (cupHeight - ground.HeightAt(ball)) / length : 0;
            sideFall = 0;
            // Without terrain the ground is flat and there is no side fall.
            if (length <= 1e-3f || ground.Height == null)
                return;

            Vector2 dir = along / length;
            // The direction to the right of the line from ball to cup.
            Vector2 side = new Vector2(dir.y, -dir.x);
            foreach (float share in new[] { 0.25f, 0.5f, 0.75f })
            {
                var at = ball + along * share;
                double acrossX = ground.HeightAt(at + new Vector2(0.5f, 0))
                                 - ground.HeightAt(at - new Vector2(0.5f, 0));
                double acrossY = ground.HeightAt(at + new Vector2(0, 0.5f))
                                 - ground.HeightAt(at - new Vector2(0, 0.5f));
                // Height change across the 1 m bracket in the right-hand direction; its negative
                // is the fall to the right.
                sideFall += -(acrossX * side.x + acrossY * side.y);
            }
            sideFall /= 3;
        }

        // A random putt among those that match the wanted slope.
        private static bool Pick(List<Spot> putts, ShortGameSlope wanted,
                                 Random random, out Spot spot)
        {
            spot = default;
            // Which grades and side falls count for each slope is decided by
            // ShortGameText.Matches.
            var lying = putts.FindAll(p => ShortGameText.Matches(wanted, p.Grade, p.SideFall));
            if (lying.Count == 0)
                return false;
            spot = lying[random.Next(lying.Count)];
            spot.Matched = true;
            return true;
        }

        /// <summary>
        /// The putt leaning furthest toward the wanted slope. For Flat or any other slope every
        /// lean is 0, so the first putt is returned.
        /// </summary>
        private static Spot Leaning(List<Spot> putts, ShortGameSlope wanted)
        {
            Spot best = putts[0];
            // Starts below every value, so the first putt always replaces the starting choice.
            double bestLean = double.NegativeInfinity;
            foreach (var p in putts)
            {
                double lean;
                switch (wanted)
                {
                    case ShortGameSlope.Downhill: lean = -p.Grade; break;
                    case ShortGameSlope.Uphill: lean = p.Grade; break;
                    case ShortGameSlope.RightToLeft: lean = -p.SideFall; break;
                    case ShortGameSlope.LeftToRight: lean = p.SideFall; break;
                    default: lean = 0; break;
                }
                if (lean > bestLean)
                {
                    bestLean = lean;
                    best = p;
                }
            }
            return best;
        }

        // THE CHIP. On the wanted side of the pin and the wanted lie;
        // failing that any lie, then all around. Matched = the wanted
        // side and lie, within three metres of the wanted length.
        private static bool Chip(ShortGameSetup setup, double meters, Vector2 cup,
                                 Vector2 approach, Ground ground, Random random,
                                 out Spot spot)
        {
            // Order: wanted side with wanted lie, wanted side with any lie, then all around with
            // the wanted lie, then all around with any lie. The first that finds a spot wins.
            foreach (ShortGameSide side in new[] { setup.Side, ShortGameSide.Any })
            {
                foreach (ShortGameLie asked in new[] { setup.Lie, ShortGameLie.Any })
                {
                    if (ChipAt(asked, side, meters, cup, approach, ground, random, out spot))
                    {
                        // A spot from a fallback is still returned, but is marked unmatched.
                        spot.Matched = side == setup.Side && asked == setup.Lie &&
                                       Math.Abs(spot.Meters - meters) <= 3.0;
                        return true;
                    }
                }
            }
            spot = default;
            return false;
        }

        private static bool ChipAt(ShortGameLie lie, ShortGameSide side, double meters,
                                   Vector2 cup, Vector2 approach, Ground ground,
                                   Random random, out Spot spot)
        {
            spot = default;
            for (int ring = 0; ring <= 12; ring++)
            {
                // Rings move out from the asked length by whole metres, alternating sides: +1, -1,
                // +2, -2 and so on up to ±6. Example for 10 m: 10, 11, 9, 12, 8.
                double length = meters + (ring % 2 == 1 ? 1 : -1) * ((ring + 1) / 2);
                // Rings shorter than 1.5 m are skipped.
                if (length < 1.5)
                    continue;
                var found = new List<Spot>();
                var poor = new List<Spot>(); // crosses a bunker or the water
                double offset = random.NextDouble() * 2 * Math.PI / Bearings;
                for (int i = 0; i < Bearings; i++)
                {
                    double bearing = offset + i * 2 * Math.PI / Bearings;
                    var at = cup + new Vector2((float)(Math.Cos(bearing) * length),
                                               (float)(Math.Sin(bearing) * length));
                    SurfaceType surface = ground.At(at);
                    if (!IsChipGrass(surface) || !OnSide(at, cup, approach, side) ||
                        !ground.May(at))
                        continue;
                    // A spot counts as fringe if green lies within 2 m of it.
                    bool fringe = NearGreen(at, ground, 2.0);
                    if (!LieIs(lie, surface, fringe))
                        continue;
                    var candidate = new Spot { At = at, Meters = length, Surface = surface, Fringe = fringe };
                    if (Crosses(at, cup, ground, SurfaceType.Bunker) ||
                        Crosses(at, cup, ground, SurfaceType.Water))
                        poor.Add(candidate);
                    else
                        found.Add(candidate);
                }
                // Spots whose line to the cup crosses a bunker or water are used only when no
                // other spot on the ring is found.
                List<Spot> pool = found.Count > 0 ? found : poor;
                if (pool.Count > 0)
                {
                    spot = pool[random.Next(pool.Count)];
                    return true;
                }
            }
            return false;
        }

        // Every surface a chip may start on: fairway, rough, or the
        // unmarked ground.
        public static bool IsChipGrass(SurfaceType surface)
        {
            return surface == SurfaceType.Fairway ||
                   surface == SurfaceType.Rough ||
                   surface == SurfaceType.Tee;
        }

        // Does this spot answer the asked lie? Anywhere takes any; fringe
        // wants a green within reach; tight wants fairway and rough wants
        // rough, both away from the fringe.
        public static bool LieIs(ShortGameLie lie, SurfaceType surface, bool fringe)
        {
            switch (lie)
            {
                case ShortGameLie.Fringe: return fringe;
                case ShortGameLie.Fairway:
                    // Unmarked ground counts as a tight lie, the same as fairway.
                    return !fringe && (surface == SurfaceType.Fairway ||
                                       surface == SurfaceType.Tee);
                case ShortGameLie.Rough: return !fringe && surface == SurfaceType.Rough;
                default: return true;
            }
        }

        // THE SAND. On the wanted side of the pin, then all around: among
        // the bunker spots, one of those closest to the wanted length.
        private static bool Sand(ShortGameSide side, double meters, Vector2 cup,
                                 Vector2 approach, Ground ground, Random random,
                                 out Spot spot)
        {
            foreach (ShortGameSide tried in new[] { side, ShortGameSide.Any })
            {
                if (SandAt(tried, meters, cup, approach, ground, random, out spot))
                {
                    // Any length within 3 m of the asked one counts as matched, but only on the
                    // wanted side.
                    spot.Matched = tried == side && Math.Abs(spot.Meters - meters) <= 3.0;
                    return true;
                }
            }
            spot = default;
            return false;
        }

        private static bool SandAt(ShortGameSide side, double meters, Vector2 cup,
                                   Vector2 approach, Ground ground, Random random,
                                   out Spot spot)
        {
            spot = default;
            var bunkers = new List<Spot>();
            // One random turn is shared by every ring of this search.
            double offset = random.NextDouble() * 2 * Math.PI / Bearings;
            for (double length = 2; length <= SideHalfDegrees; length += 0.5)
            {
                for (int i = 0; i < Bearings; i++)
                {
                    double bearing = offset + i * 2 * Math.PI / Bearings;
                    var at = cup + new Vector2((float)(Math.Cos(bearing) * length),
                                               (float)(Math.Sin(bearing) * length));
                    if (ground.At(at) != SurfaceType.Bunker ||
                        !OnSide(at, cup, approach, side) ||
                        !SandAround(at, ground) || !ground.May(at))
                        continue;
                    bunkers.Add(new Spot { At = at, Meters = length, Surface = SurfaceType.Bunker });
                }
            }
            if (bunkers.Count == 0)
                return false;
            // The smallest gap between any bunker spot and the wanted length.
            double best = double.MaxValue;
            foreach (var b in bunkers)
                best = Math.Min(best, Math.Abs(b.Meters - meters));
            // Keeps every spot within 1 m of that best gap. Example: best spot 0.5 m off keeps all
            // spots up to 1.5 m off.
            var swath = bunkers.FindAll(c => Math.Abs(c.Meters - meters) <= best + 1.0);
            spot = swath[random.Next(swath.Count)];
            return true;
        }

        // All eight directions SandInset metres away read as sand too, so
        // no spot sits on a strip of sand by the lip.
        private static bool SandAround(Vector2 at, Ground ground)
        {
            for (int k = 0; k < 8; k++)
            {
                double bearing = k * Math.PI / 4;
                Vector2 around = new Vector2((float)(Math.Cos(bearing) * SandInset),
                                             (float)(Math.Sin(bearing) * SandInset));
                if (ground.At(at + around) != SurfaceType.Bunker)
                    return false;
            }
            return true;
        }

        // Whether a spot is on the wanted side: the bearing from the pin
        // measured against the approach. AllAround is no side; the near
        // side keeps 50° each way, the far side starts at 130°, and left
        // and right lie between.
        public static bool OnSide(Vector2 at, Vector2 cup, Vector2 approach, ShortGameSide side)
        {
            if (side == ShortGameSide.Any)
                return true;
            Vector2 fromPin = at - cup;
            // A spot on the pin has no bearing, so it is on no side.
            if (fromPin.sqrMagnitude < 1e-6f)
                return false;
            fromPin.Normalize();
            Vector2 beyond = -approach;
            // The approach's right-hand direction, used to tell left from right.
            Vector2 right = new Vector2(-approach.y, approach.x);
            // Angle from the line running beyond the pin back toward the approach, from 0° to
            // 180°. The clamp keeps rounding from passing a value outside Acos's range.
            double degrees = Math.Acos(Mathf.Clamp(
                Vector2.Dot(fromPin, beyond), -1f, 1f)) * 180 / Math.PI;
            switch (side)
            {
                case ShortGameSide.Back:
                    // Within 50° of that line counts as behind.
                    return degrees <= SideHalfDegrees;
                case ShortGameSide.Front:
                    return degrees >= 130;
                case ShortGameSide.Right:
                    // Left and right cover 50° to 130°. At exactly 50° or 130° the spot is behind
                    // or long, never a side.
                    return degrees > SideHalfDegrees && degrees < 130 &&
                           Vector2.Dot(fromPin, right) > 0;
                case ShortGameSide.Left:
                    return degrees > SideHalfDegrees && degrees < 130 &&
                           Vector2.Dot(fromPin, right) < 0;
                default:
                    return true;
            }
        }

        // Green at every step of the line, both ends included.
        private static bool GreenAllTheWay(Vector2 from, Vector2 to, Ground ground)
        {
            float distance = Vector2.Distance(from, to);
            // At least one step, so both ends are read even when they are the same point.
            int steps = Math.Max(1, (int)Math.Ceiling(distance / LineStep));
            for (int i = 0; i <= steps; i++)
            {
                if (ground.At(Vector2.Lerp(from, to, (float)i / steps)) != SurfaceType.Green)
                    return false;
            }
            return true;
        }

        // Green in all eight directions at that radius.
        private static bool GreenAround(Vector2 at, Ground ground, double radius)
        {
            for (int k = 0; k < 8; k++)
            {
                double bearing = k * Math.PI / 4;
                Vector2 around = new Vector2((float)(Math.Cos(bearing) * radius),
                                             (float)(Math.Sin(bearing) * radius));
                if (ground.At(at + around) != SurfaceType.Green)
                    return false;
            }
            return true;
        }

        // Whether a green lies within reach, read every half metre in
        // eight directions.
        public static bool NearGreen(Vector2 at, Ground ground, double reach)
        {
            // Reads at 0.5, 1.0 and on up to the reach. The 1e-6 keeps the reach itself inside the
            // loop.
            for (double distance = 0.5; distance <= reach + 1e-6; distance += 0.5)
            {
                for (int k = 0; k < 8; k++)
                {
                    double bearing = k * Math.PI / 4;
                    Vector2 around = new Vector2((float)(Math.Cos(bearing) * distance),
                                                 (float)(Math.Sin(bearing) * distance));
                    if (ground.At(at + around) == SurfaceType.Green)
                        return true;
                }
            }
            return false;
        }

        // Whether the line between the ends, ends left out, passes over
        // that surface.
        private static bool Crosses(Vector2 from, Vector2 to, Ground ground, SurfaceType surface)
        {
            float distance = Vector2.Distance(from, to);
            // One step per 0.75 m at most. With a single step, no point between the ends is read,
            // so the line never crosses.
            int steps = Math.Max(1, (int)Math.Ceiling(distance / 0.75f));
            for (int i = 1; i < steps; i++)
            {
                if (ground.At(Vector2.Lerp(from, to, (float)i / steps)) == surface)
                    return true;
            }
            return false;
        }
    }
}
