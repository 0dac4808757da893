using System;

namespace LannoRex.Physics
{
    /// <summary>
    /// The air a ball is flying through: its pressure, density and viscosity.
    ///
    /// Altitude thins the air, heat thins it further, and humidity thins it again,
    /// because water vapour weighs less than the nitrogen and oxygen it displaces.
    /// </summary>
    public readonly struct Atmosphere
    {
        /// <summary>ISA sea-level reference: 101325 Pa at 288.15 K.</summary>
        private const double SeaLevelPressurePa = 101325.0;
        /// <summary>
        /// Kelvin per metre; with the sea-level temperature it sets where the pressure term reaches
        /// zero, about 44 km, far above the 11000 m hold.
        /// </summary>
        private const double LapseRateKPerM = 0.0065;
        private const double SeaLevelStandardTemperatureK = 288.15;
        private const double BarometricExponent = 5.25588;

        /// <summary>Specific gas constant of dry air, J kg⁻¹ K⁻¹.</summary>
        private const double SpecificGasConstantDryAir = 287.058;

        /// <summary>Specific gas constant of water vapour, J kg⁻¹ K⁻¹; vapour is lighter
        /// than the gases it displaces.</summary>
        private const double SpecificGasConstantWaterVapor = 461.495;

        private const double KelvinOffset = 273.15;

        private Atmosphere(
            double altitudeMeters,
            double temperatureCelsius,
            double pressurePa,
            double density,
            double dynamicViscosity)
        {
            AltitudeMeters = altitudeMeters;
            TemperatureCelsius = temperatureCelsius;
            PressurePa = pressurePa;
            Density = density;
            DynamicViscosity = dynamicViscosity;
        }

        /// <summary>Above sea level, metres; zero or negative is at or below sea level.</summary>
        public double AltitudeMeters { get; }

        public double TemperatureCelsius { get; }

        /// <summary>Pascals. At sea level in the ISA, 101325.</summary>
        public double PressurePa { get; }

        /// <summary>Kilograms per cubic metre. 1.225 at the ISA's sea level, 15 °C, dry.</summary>
        public double Density { get; }

        /// <summary>Pascal-seconds.</summary>
        public double DynamicViscosity { get; }

        /// <summary>Dynamic viscosity divided by density, m² s⁻¹.</summary>
        public double KinematicViscosity => DynamicViscosity / Density;

        /// <summary>Sea level, 15 °C, dry: the ISA reference air.</summary>
        public static Atmosphere StandardSeaLevel => FromAltitudeAndTemperature(0.0, 15.0);

        /// <summary>Dry air at an altitude and a temperature, using the low-altitude form of
        /// the barometric equation. The altitude is held between −1000 and 11000 metres for
        /// the pressure.</summary>
        public static Atmosphere FromAltitudeAndTemperature(
            double altitudeMeters, double temperatureCelsius)
        {
            // Only the pressure uses the held altitude; the struct keeps the altitude as given.
            double h = Math.Max(-1000.0, Math.Min(11000.0, altitudeMeters));
            // Temperatures below 200 K are held there, so the density and viscosity divisions
            // never meet zero or negative kelvin.
            double t = Math.Max(200.0, temperatureCelsius + KelvinOffset);

            // ISA static pressure in the troposphere: 101325 · (1 − 0.0065·h/288.15)^5.25588.
            double pressure = SeaLevelPressurePa
                * Math.Pow(1.0 - LapseRateKPerM * h / SeaLevelStandardTemperatureK,
                    BarometricExponent);
            // Ideal gas law for dry air: 101325 / (287.058 × 288.15) gives about 1.225 kg/m³.
            double density = pressure / (SpecificGasConstantDryAir * t);

            // Sutherland's law; air's reference viscosity 1.458e-6 kg/(m·s), Sutherland's
            // constant 110.4 K.
            double viscosity = 1.458e-6 * Math.Pow(t, 1.5) / (t + 110.4);

            // The raw altitude and temperature are stored, not the clamped values used in the
            // sums.
            return new Atmosphere(altitudeMeters, temperatureCelsius, pressure, density, viscosity);
        }

        /// <summary>The same, with the air dampened by humidity.
        ///
        /// <paramref name="surfacePressureHpa"/> is the pressure measured at the altitude, and
        /// is preferred over the one derived from the altitude. Left at zero it falls back to
        /// the altitude's pressure.</summary>
        public static Atmosphere FromWeather(
            double altitudeMeters, double temperatureCelsius, double humidityPercent,
            double surfacePressureHpa = 0)
        {
            var baseline = FromAltitudeAndTemperature(altitudeMeters, temperatureCelsius);
            double t = Math.Max(200.0, temperatureCelsius + KelvinOffset);

            // Saturation vapour pressure (Magnus form), in hectopascals.
            double saturationHpa = 6.1094 * Math.Exp(17.625 * temperatureCelsius
                                                     / (temperatureCelsius + 243.04));
            // Humidity is held to 0 to 100 percent; the final factor of 100 turns hectopascals
            // into pascals.
            double vaporPressure = Math.Max(0, Math.Min(100, humidityPercent)) / 100.0 * saturationHpa * 100.0;

            // Water vapour is about sixty percent of the weight of the air it displaces, so
            // humid air is a little less dense than dry air.
            double p = surfacePressureHpa > 0 ? surfacePressureHpa * 100.0 : baseline.PressurePa;
            // The vapour's share is capped at half the total pressure, which keeps the dry-air
            // term positive even at very high temperatures.
            double vapor = Math.Min(vaporPressure, p * 0.5);
            double density = (p - vapor) / (SpecificGasConstantDryAir * t)
                           + vapor / (SpecificGasConstantWaterVapor * t);

            // Viscosity is taken from dry air at the same temperature; humidity changes only the
            // density.
            return new Atmosphere(altitudeMeters, temperatureCelsius, p, density,
                                  baseline.DynamicViscosity);
        }

        /// <summary>Reynolds number of a ball moving at <paramref name="speedMps"/>: speed times the
        /// ball's diameter, divided by the air's kinematic viscosity.</summary>
        public double ReynoldsNumber(double speedMps)
        {
            const double BallDiameterMeters = 0.04267;
            // Speed 70 m/s at sea-level air (about 1.46e-5 m²/s) gives a Reynolds number of about
            // 205000.
            return speedMps * BallDiameterMeters / KinematicViscosity;
        }
    }
}
