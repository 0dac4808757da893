using System;
using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>
    /// What the ball flies through: the air, the wind at each height above the ground,
    /// and gravity.
    /// </summary>
    public sealed class FlightEnvironment
    {
        public const double StandardGravity = 9.80665;

        /// <summary>The height a conventional weather station measures wind at, m.</summary>
        public const double WindReferenceHeight = 10.0;

        /// <summary>Roughness length of mown turf, m.</summary>
        private const double Roughness = 0.05;

        /// <summary>
        /// A default wind is the zero vector, so the air is still.
        /// </summary>
        public FlightEnvironment(Atmosphere atmosphere, Vec3 wind = default, double gravity = StandardGravity)
        {
            Atmosphere = atmosphere;
            Wind = wind;
            Gravity = gravity;
        }

        public Atmosphere Atmosphere { get; }

        /// <summary>The wind at <see cref="WindReferenceHeight"/>, in metres per second.</summary>
        public Vec3 Wind { get; }

        /// <summary>The wind at a height above the ground.</summary>
        public Vec3 WindAt(double heightAboveGround) => Wind * WindFactor(heightAboveGround);

        /// <summary>
        /// The logarithmic profile, scaled so the wind itself is what a station at ten
        /// metres reads. The height is held between 0.2 and 120 metres.
        /// </summary>
        public static double WindFactor(double heightAboveGround)
        {
            // Holding the height above 0.2 m keeps the logarithm positive and defined at and below
            // the ground.
            double h = heightAboveGround < 0.2 ? 0.2 : heightAboveGround > 120 ? 120 : heightAboveGround;
            // At the reference height the factor is exactly 1; at 0.2 m it is ln(4)/ln(200), about
            // 0.26, and at 120 m about 1.47.
            return Math.Log(h / Roughness) / Math.Log(WindReferenceHeight / Roughness);
        }

        public FlightEnvironment WithWind(Vec3 wind)
            => new FlightEnvironment(Atmosphere, wind, Gravity);

        public double Gravity { get; }

        public static FlightEnvironment FromAltitudeAndTemperature(
            double altitudeMeters, double temperatureCelsius)
            => new FlightEnvironment(Atmosphere.FromAltitudeAndTemperature(altitudeMeters, temperatureCelsius));

        public static FlightEnvironment FromSettings(LannoRexSettings settings)
            => FromAltitudeAndTemperature(settings.altitudeMeters, settings.temperatureCelsius);

        /// <summary>The player's settings, with the course's own altitude in their place where the
        /// course has one and the settings ask to play at it.</summary>
        /// <param name="placeAltitudeMeters">The place's altitude, meters; unset where the course
        /// has none.</param>
        public static FlightEnvironment FromSettings(LannoRexSettings settings, double? placeAltitudeMeters)
            => FromAltitudeAndTemperature(AltitudeInEffect(settings, placeAltitudeMeters),
                                          settings.temperatureCelsius);

        /// <summary>The air a round's shots are flown through. Live conditions add humidity and,
        /// at the course's own altitude, the measured pressure; otherwise only the conditions'
        /// temperature is used.</summary>
        public static FlightEnvironment FromConditions(
            LannoRexSettings settings, double? placeAltitudeMeters, PlayingConditions conditions)
        {
            // Without conditions the player's settings temperature is used, with no humidity.
            if (conditions == null) return FromSettings(settings, placeAltitudeMeters);
            double altitude = AltitudeInEffect(settings, placeAltitudeMeters);
            // The measured pressure only belongs to the course's own altitude.
            bool atAltitude = settings.playAtCourseAltitude && placeAltitudeMeters.HasValue;

            // Non-live conditions give dry air at the conditions' temperature, ignoring humidity
            // and pressure.
            if (!conditions.isLive)
                return new FlightEnvironment(Atmosphere.FromAltitudeAndTemperature(altitude, conditions.temperatureCelsius));

            return new FlightEnvironment(Atmosphere.FromWeather(
                altitude, conditions.temperatureCelsius, conditions.humidityPercent,
                atAltitude ? conditions.surfacePressureHpa : 0));
        }

        /// <summary>The altitude the air is read at: the place's own, where there is one and the
        /// setting asks for it, held between −500 and 5000 metres; otherwise the player's. A
        /// missing or NaN altitude falls back to the setting.</summary>
        public static double AltitudeInEffect(LannoRexSettings settings, double? placeAltitudeMeters)
        {
            // A NaN place altitude is treated as absent, so it never reaches the pressure formula.
            if (!settings.playAtCourseAltitude || !placeAltitudeMeters.HasValue
                || double.IsNaN(placeAltitudeMeters.Value))
                return settings.altitudeMeters;
            return Math.Max(-500.0, Math.Min(5000.0, placeAltitudeMeters.Value));
        }
    }
}
