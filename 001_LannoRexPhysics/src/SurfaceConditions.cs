using System;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// Applies a round's playing conditions (green speed, firmness and wetness) to the
    /// surfaces the ball plays on.
    /// </summary>
    public static class SurfaceConditions
    {
        /// <summary>True where the conditions differ from medium greens, normal firmness and
        /// dry turf.</summary>
        public static bool ChangesAnything(PlayingConditions conditions) =>
            conditions != null
            && (conditions.greens != GreenSpeed.Medium || conditions.firmness != Firmness.Normal || conditions.wetness > 0.01);

        /// <summary>Returns the surfaces to put the ball on, built once for a round: firmness
        /// and wetness applied to the turf, and the green's speed scaled by the day's stimp.
        /// Where the conditions change nothing this returns the set it was given.</summary>
        public static SurfaceSet Apply(SurfaceSet surfaces, PlayingConditions conditions)
        {
            if (surfaces == null) throw new ArgumentNullException(nameof(surfaces));
            // When nothing changes the same instance is returned, so callers must not change it
            // assuming it is a copy.
            if (!ChangesAnything(conditions)) return surfaces;

            // Wetness is held between 0 and 1 before scaling.
            double wet = Math.Max(0.0, Math.Min(1.0, conditions.wetness));

            // Firmness trades bounce against the ball settling into the turf.
            double bounce = 1.0, dig = 1.0, run = 1.0;
            switch (conditions.firmness)
            {
            // Soft ground bounces less and rolls more slowly; firm ground the reverse.
            case Firmness.Soft: bounce = 0.88; dig = 1.30; run = 1.18; break;
            case Firmness.Firm: bounce = 1.10; dig = 0.75; run = 0.84; break;
            }

            // Wetness takes the life out of the turf: less bounce, more dig, more
            // rolling resistance.
            bounce *= 1.0 - 0.22 * wet;
            dig *= 1.0 + 0.45 * wet;
            run *= 1.0 + 0.35 * wet;

            var set = new SurfaceSet
            {
                tee     = Turf(surfaces.tee, bounce, dig, run),
                fairway = Turf(surfaces.fairway, bounce, dig, run),
                rough   = Turf(surfaces.rough, bounce, dig, 1.0 + 0.5 * (run - 1.0)),
                green   = Turf(surfaces.green, bounce, dig, 1.0),
                bunker    = surfaces.bunker.Clone(),
                water     = surfaces.water.Clone(),
                cartPath  = surfaces.cartPath.Clone(),
                native    = surfaces.Get(SurfaceType.Native).Clone(),
            };

            // The green's rolling resistance, scaled from the loaded green's stimp by the
            // day's stimp against a medium green's, less what the wet takes off.
            double loadingStimp = SurfaceProperties.StimpFromRollingResistance(surfaces.green.rollingResistance);
            double effectiveStimp = CourseConditionValues.StimpFeet(conditions.greens) - 1.6 * wet;
            // The stimp is held at 5 feet at least, so heavy wetness cannot slow the greens
            // without limit.
            double idle = loadingStimp * Math.Max(5.0, effectiveStimp)
                          / CourseConditionValues.StimpFeet(GreenSpeed.Medium);
            set.green.rollingResistance = SurfaceProperties.RollingResistanceFromStimp(idle);

            // Wet cart paths get slippery rather than slower.
            set.cartPath.friction *= 1.0 - 0.3 * wet;
            return set;
        }

        /// <summary>The stimp the greens play at under the conditions, read from the green's
        /// rolling resistance.</summary>
        public static double StimpOf(SurfaceSet surfaces, PlayingConditions conditions)
        {
            // Builds a whole adjusted set just to read the green.
            var running = Apply(surfaces, conditions);
            return SurfaceProperties.StimpFromRollingResistance(running.green.rollingResistance);
        }

        static SurfaceProperties Turf(SurfaceProperties source, double bounce, double dig, double run)
        {
            var reworked = source.Clone();
            // Restitution is capped at 0.9, so firm ground can never rebound more than that.
            reworked.restitution = Math.Min(0.9, source.restitution * bounce);
            reworked.softness = source.softness * dig;
            reworked.rollingResistance = source.rollingResistance * run;
            return reworked;
        }
    }
}
