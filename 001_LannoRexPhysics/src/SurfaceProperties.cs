/*
 * Holds the numbers a surface applies to the ball and a set with one entry per course surface, and
 * converts between a green's rolling resistance and its stimpmeter reading. The conversions treat
 * roll-out as constant deceleration g·μ from a 1.83 m/s release, so the stimp distance is
 * v²/(2gμ), and above their floors each conversion inverts the other. SurfaceSet.Get maps every
 * SurfaceType to its entry, with the secondary cut sharing the rough's.
 */
using System;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// What a surface does to the ball.
    /// </summary>
    [Serializable]
    public sealed class SurfaceProperties
    {
        /// <summary>A hard surface, such as the cart path.</summary>
        public bool rigid;
        public double restitution = 0.51;
        public double friction = 0.4;
        public double rollingResistance = 0.12;
        public double softness = 1.0;

        /// <summary>
        /// All fields are value types, so a clone can be changed without touching its source.
        /// </summary>
        public SurfaceProperties Clone() => (SurfaceProperties)MemberwiseClone();

        /// <summary>Rolling resistance from a surface's stimp, with the deceleration being
        /// gμ and the stimpmeter releasing the ball at 1.83 m/s.</summary>
        public static double RollingResistanceFromStimp(double stimpFeet, double gravity = FlightEnvironment.StandardGravity)
        {
            // Stimp below 0.3 ft is raised to it, keeping the division finite; 10 ft is 3.048 m,
            // giving 3.3489 / 6.096 / 9.80665 ≈ 0.056, the default green's resistance.
            double stimpMeters = Math.Max(0.3, stimpFeet) * UnitConversion.MetersPerFoot;
            return 1.83 * 1.83 / (2.0 * stimpMeters) / gravity;
        }

        public static double StimpFromRollingResistance(
            double rollingResistance, double gravity = FlightEnvironment.StandardGravity)
        {
            // The floor keeps zero or negative resistance from dividing by zero; the default
            // green's 0.056 comes back as about 10 ft.
            double deceleration = Math.Max(1e-6, rollingResistance) * gravity;
            return 1.83 * 1.83 / (2.0 * deceleration) / UnitConversion.MetersPerFoot;
        }
    }

    [Serializable]
    public sealed class SurfaceSet
    {
        /// <summary>
        /// These initialisers are the defaults every new set, including CreateDefault's, starts
        /// with.
        /// </summary>
        public SurfaceProperties tee = new SurfaceProperties {
            restitution = 0.51, friction = 0.4, rollingResistance = 0.12, softness = 1.0 };
        public SurfaceProperties fairway = new SurfaceProperties {
            restitution = 0.51, friction = 0.4, rollingResistance = 0.12, softness = 1.0 };
        public SurfaceProperties rough = new SurfaceProperties {
            restitution = 0.40, friction = 0.50, rollingResistance = 0.35, softness = 1.30 };
        public SurfaceProperties green = new SurfaceProperties {
            restitution = 0.51, friction = 0.40, rollingResistance = 0.056, softness = 1.0 };
        public SurfaceProperties bunker = new SurfaceProperties {
            restitution = 0.20, friction = 0.70, rollingResistance = 0.80, softness = 1.80 };
        public SurfaceProperties water = new SurfaceProperties {
            restitution = 0.0, friction = 1.0, rollingResistance = 5.0, softness = 0.0 };
        public SurfaceProperties cartPath = new SurfaceProperties {
            restitution = 0.74, friction = 0.45, rollingResistance = 0.035, softness = 0.0,
            rigid = true };
        public SurfaceProperties native = new SurfaceProperties {
            restitution = 0.28, friction = 0.65, rollingResistance = 1.1,
            softness = 1.6 };

        public SurfaceProperties Get(SurfaceType surface)
        {
            // Any value without an arm throws; the Native arm also writes its replacement back
            // into the field, so later calls return that same object.
            return surface switch
            {
                SurfaceType.Tee => tee,
                SurfaceType.Fairway => fairway,
                SurfaceType.Rough => rough,
                SurfaceType.SecondaryCut => rough,
                SurfaceType.Green => green,
                SurfaceType.Bunker => bunker,
                SurfaceType.Water => water,
                SurfaceType.CartPath => cartPath,
                // A set saved before Native existed carries nothing or zeros here; the set's
                // own defaults stand in for it.
                SurfaceType.Native => native != null && native.rollingResistance > 0
                    ? native
                    : (native = new SurfaceSet().native),
                _ => throw new ArgumentOutOfRangeException(nameof(surface), surface, "Unknown surface type.")
            };
        }

        public static SurfaceSet CreateDefault() => new SurfaceSet();
    }
}
