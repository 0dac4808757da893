using System;
using System.Collections.Generic;

namespace LannoRex.Core {
    /// <summary>
    /// The ridges around a course, seen from one place and eye height.
    /// </summary>
    public sealed class HorizonSkylineProfile {
        public HorizonSkylineProfile(double latitude, double longitude, double eyeMeters, IList<HorizonSkylineLayer> range, IList<HorizonSkylineLayer> foothills) {
            if (range == null) throw new ArgumentNullException("range");
            if (foothills == null) throw new ArgumentNullException("foothills");
            // Range and foothills together may hold at most 12 layers; the check runs before
            // anything is stored, so a refused profile keeps nothing.
            if (range.Count + foothills.Count > 12) throw new ArgumentException("The sky draws " + 12 + " ridges at most.");
            Latitude = latitude;
            Longitude = longitude;
            EyeMeters = eyeMeters;
            var all = new List<HorizonSkylineLayer>(range);
            // Farthest first, by median distance, so each nearer ridge is drawn over the ones
            // behind it; the foothills are sorted on their own and always come after the whole
            // range.
            all.Sort(delegate(HorizonSkylineLayer a, HorizonSkylineLayer b) { return b.MedianKm.CompareTo(a.MedianKm); });
            var foot = new List<HorizonSkylineLayer>(foothills);
            foot.Sort(delegate(HorizonSkylineLayer a, HorizonSkylineLayer b) { return b.MedianKm.CompareTo(a.MedianKm); });
            // Counted before the foothills are appended, so this marks where the range's ridges
            // end in Ridges.
            RangeRidges = all.Count;
            all.AddRange(foot);
            Ridges = all;
            // Highest always builds an 8192-column layer and reads that many columns from each
            // input, so every layer passed in must have at least 8192 columns.
            Range = HorizonSkylineLayer.Highest(range);
            Foothills = HorizonSkylineLayer.Highest(foothills);
            // With no layers on either side both are NoRidge (-0.1), so Highest is -0.1 as well.
            Highest = Math.Max(Range.HighestCrest, Foothills.HighestCrest);
        }

        public double Latitude { get; private set; }
        public double Longitude { get; private set; }
        public double EyeMeters { get; private set; }

        /// <summary>
        /// The range's ridges and then the foothills', each from the farthest to the nearest. Only the first
        /// <see cref="RangeRidges"/> of them belong to the range.
        /// </summary>
        public IReadOnlyList<HorizonSkylineLayer> Ridges { get; private set; }
        public int RangeRidges { get; private set; }

        /// <summary>
        /// The range's highest crest at each bearing.
        /// </summary>
        public HorizonSkylineLayer Range { get; private set; }
        public HorizonSkylineLayer Foothills { get; private set; }
        /// <summary>
        /// The highest crest of the range and the foothills.
        /// </summary>
        public float Highest { get; private set; }
    }

    /// <summary>
    /// One set of ridges behind the course.
    /// </summary>
    public sealed class HorizonSkylineLayer {
        /// <summary>
        /// The angle one of the 8192 columns spans, in radians.
        /// </summary>
        public const double ColumnRadians = 0.0007669903939428206;

        /// <summary>
        /// Marks a column with no ridge; any crest at or below this value counts as absent in every
        /// test below.
        /// </summary>
        private const float NoRidge = -0.1f;
        /// <summary>
        /// Width of the distance-averaging window in columns; the window covers Span + 1 columns
        /// centred on the column being eased.
        /// </summary>
        private const int Span = 24;
        /// <summary>
        /// Columns on each side used for the slope; 6 columns of ColumnRadians each come to
        /// SlopeBaselineRadians (6 × 0.000767 ≈ 0.0046 per side).
        /// </summary>
        private const int SlopeBaseline = 6;
        /// <summary>
        /// Slopes are held within ±8 so that a sharp step between neighbouring crests cannot give
        /// an extreme value.
        /// </summary>
        private const double MaxSlope = 8;
        private const double SlopeBaselineRadians = 0.009203884727313847;

        public HorizonSkylineLayer(int columns) {
            // Below 8 columns the window and slope offsets would wrap onto the column itself.
            if (columns < 8) throw new ArgumentOutOfRangeException("columns");
            Crest = new float[columns];
            DistanceKm = new float[columns];
            CrestKm = new float[columns];
            Slope = new float[columns];
            // Distance, crest distance and slope stay 0 until filled, and every crest starts as
            // "no ridge".
            for (int i = 0; i < columns; i++) Crest[i] = NoRidge;
        }

        /// <summary>
        /// The highest ridge at each bearing, measured across the layers.
        /// </summary>
        public static HorizonSkylineLayer Highest(IEnumerable<HorizonSkylineLayer> layers) {
            var all = new HorizonSkylineLayer(8192);
            foreach (HorizonSkylineLayer layer in layers) {
                for (int i = 0; i < all.Crest.Length; i++) {
                    // Only a strictly higher crest replaces the stored one, so on a tie the
                    // earlier layer keeps the column, together with its distances.
                    if (layer.Crest[i] <= all.Crest[i]) continue;
                    all.Crest[i] = layer.Crest[i];
                    all.DistanceKm[i] = layer.DistanceKm[i];
                    all.CrestKm[i] = layer.CrestKm[i];
                }
            }
            // The combined layer gets its own median, easing and gap filling, so its distances
            // come from the merged crests.
            all.Finish();
            return all;
        }
        public float[] Crest { get; private set; }
        public float[] DistanceKm { get; private set; }
        public float[] CrestKm { get; private set; }
        public float[] Slope { get; private set; }
        /// <summary>
        /// The median mileage across the layer, which decides which layer stands in front of another.
        /// </summary>
        public float MedianKm { get; private set; }

        /// <summary>
        /// The highest crest at any bearing.
        /// </summary>
        public float HighestCrest { get; private set; } = NoRidge;

        /// <summary>
        /// Whether the layer has no crest at any bearing.
        /// </summary>
        public bool IsEmpty {
            get { return HighestCrest <= NoRidge; }
        }

        /// <summary>
        /// The crest on a bearing, in degrees east of north, interpolated between the columns.
        /// </summary>
        public float CrestAt(double bearingDegrees) { return Read(Crest, bearingDegrees); }

        /// <summary>
        /// The mileage to the ridge on a bearing, interpolated the same way as its height.
        /// </summary>
        public float DistanceAt(double bearingDegrees) { return Read(DistanceKm, bearingDegrees); }

        private float Read(float[] values, double bearingDegrees) {
            int columns = values.Length;
            // The half-column shift puts column centres on the sample points: with 8192 columns,
            // bearing 0 falls halfway between column 8191 and column 0.
            double position = bearingDegrees / 360.0 * columns - 0.5;
            double floored = Math.Floor(position);
            double fraction = position - floored;
            // The double modulo keeps the index within 0 to columns − 1 for negative bearings and
            // bearings past 360.
            int lower = (int)(((((long)floored) % columns) + columns) % columns);
            // Interpolation wraps past north back to column 0.
            int upper = (lower + 1) % columns;
            return (float)(values[lower] + (values[upper] - values[lower]) * fraction);
        }

        /// <summary>
        /// Averages each crest column's mileage over the crest columns in a window around it.
        /// </summary>
        private void EaseDistances() {
            int columns = Crest.Length;
            // Prefix sums over columns + Span entries starting Span/2 before column 0, so every
            // window is one subtraction and the ends wrap around north.
            var sum = new double[columns + Span + 1];
            var count = new int[columns + Span + 1];
            for (int i = 0; i < columns + Span; i++) {
                int column = (((i - Span / 2) % columns) + columns) % columns;
                bool ridge = Crest[column] > NoRidge;
                sum[i + 1] = sum[i] + (ridge ? DistanceKm[column] : 0.0);
                count[i + 1] = count[i] + (ridge ? 1 : 0);
            }
            var eased = new float[columns];
            for (int c = 0; c < columns; c++) {
                // Columns in the window without a crest add nothing to the sum or the count, so
                // they do not pull the average toward 0.
                int n = count[c + Span + 1] - count[c];
                // A column without a crest keeps its own distance here; FillMissingDistances sets
                // it afterwards.
                eased[c] = Crest[c] > NoRidge && n > 0
                    ? (float)((sum[c + Span + 1] - sum[c]) / n) : DistanceKm[c];
            }
            Array.Copy(eased, DistanceKm, columns);
        }

        /// <summary>
        /// Gives each column without a crest the mileage of the nearest crest column, wrapping around north, and
        /// works out the slope of the ridgeline where the columns on both sides hold a crest.
        /// </summary>
        private void FillMissingDistances() {
            int columns = Crest.Length;
            var source = new int[columns];
            for (int c = 0; c < columns; c++) source[c] = int.MaxValue;
            // One pass forward and one backward, each twice round the circle, so every gap finds
            // its nearest crest on both sides even across north; the closer side wins.
            for (int pass = 0; pass < 2; pass++) {
                int step = pass == 0 ? 1 : -1;
                int nearest = -1;
                int gap = 0;
                for (int i = 0; i < 2 * columns; i++) {
                    int c = step > 0 ? i % columns : (columns - 1 - i % columns);
                    if (Crest[c] > NoRidge) {
                        nearest = c;
                        gap = 0;
                    } else {
                        gap++;
                        // Strictly closer only: on an equal gap the forward pass's crest stays.
                        if (nearest >= 0 && gap < source[c]) {
                            source[c] = gap;
                            DistanceKm[c] = DistanceKm[nearest];
                            CrestKm[c] = CrestKm[nearest];
                        }
                    }
                }
            }
            for (int c = 0; c < columns; c++) {
                int left = (c + columns - SlopeBaseline) % columns;
                int right = (c + SlopeBaseline) % columns;
                // A slope is taken only where the column and both ends of the baseline hold a
                // crest; everywhere else it is 0.
                bool measured = Crest[c] > NoRidge && Crest[left] > NoRidge && Crest[right] > NoRidge;
                Slope[c] = measured
                    ? (float)Math.Max(-MaxSlope, Math.Min(MaxSlope,
                        (Crest[right] - Crest[left]) / SlopeBaselineRadians)) : 0;
            }
        }

        internal void Finish() {
            int columns = Crest.Length;
            float highest = NoRidge;
            var near = new List<float>();
            for (int i = 0; i < columns; i++) {
                if (Crest[i] <= NoRidge) continue;
                highest = Math.Max(highest, Crest[i]);
                near.Add(DistanceKm[i]);
            }
            HighestCrest = highest;
            // A layer with no crest keeps MedianKm 0 and its distances untouched; easing and
            // filling are skipped.
            if (near.Count == 0) return;
            near.Sort();
            // The upper of the two middle values when the count is even: with 4 distances it takes
            // the sorted index 2.
            MedianKm = near[near.Count / 2];
            // Easing must come before filling so that filled columns copy the eased distance of
            // the nearest crest.
            EaseDistances();
            FillMissingDistances();
        }
    }

    /// <summary>
    /// The fixed values the game's condition settings stand for.
    /// </summary>
    public static class CourseConditionValues {
        /// <summary>
        /// The fixed latitude used where a course's own is unknown.
        /// </summary>
        public const double ChosenLatitude = 40.0;
        /// <summary>
        /// The fixed day of the year used where a course's own is unknown: high summer.
        /// </summary>
        public const int ChosenDayOfYear = 172;
        /// <summary>
        /// The local solar hour a sunrise is fixed at when the course's own place and
        /// day are unknown.
        /// </summary>
        public const double ChosenSunriseHour = 06.0;
        /// <summary>
        /// Likewise the sunset.
        /// </summary>
        public const double ChosenSunsetHour = 20.0;

        /// <summary>
        /// Green speeds without a case here, Medium included, read 10 feet.
        /// </summary>
        public static double StimpFeet(GreenSpeed speed) {
            switch (speed) {
                case GreenSpeed.Slow: return 8.0;
                case GreenSpeed.Fast: return 11.5;
                case GreenSpeed.Tour: return 13.0;
            }
            return 10;
        }

        /// <summary>
        /// A time of day without a case here reads 17.25.
        /// </summary>
        public static double Hour(DayTime time) {
            switch (time) {
                case DayTime.Morning: return 8.25;
                case DayTime.Midday: return 13;
                case DayTime.Evening: return 19;
                case DayTime.GoldenHour: return DayLight.GoldenHourClock(ChosenLatitude, ChosenDayOfYear, ChosenSunriseHour, ChosenSunsetHour);
            }
            return 17.25;
        }

        /// <summary>
        /// Whether random events may draw a time of day: every defined one except Golden Hour.
        /// </summary>
        public static bool EventsMayUse(DayTime time) {
            // IsDefined also keeps out enum values cast from integers that have no name.
            return Enum.IsDefined(typeof(DayTime), time) && time != DayTime.GoldenHour;
        }
    }

    /// <summary>
    /// A report of the weather at a course.
    /// </summary>
    public sealed class WeatherReport {
        public double surfacePressureHpa;
        public double windSpeedMps;
        /// <summary>
        /// The direction the wind comes from, in degrees clockwise from north. The ball's flight needs the direction
        /// it goes in — <see cref="PlayingConditions.windTowardDegrees"/>.
        /// </summary>
        public double windFromDegrees;
        /// <summary>
        /// The speed of the strongest gust, in metres a second, where the model reports one.
        /// </summary>
        public double gustMps;
        public double cloudCoverPercent;
        public double temperatureCelsius = 20;
        public double humidityPercent = 50;
        /// <summary>
        /// The rain falling as the report was made, in millimetres an hour.
        /// </summary>
        public double precipitationMm;
        /// <summary>
        /// The reading under the WMO weather-code scale, 0 to 99, or -1 where there is none: clear is 0, the
        /// fog codes are 45 and 48, drizzle runs 51 to 57, rain 61 to 67 and its showers 80 to 82, snow 71 to 77
        /// and its showers 85 and 86, thunder 95 to 99.
        /// </summary>
        public int weatherCode = -1;
        /// <summary>
        /// The sky the report's weather code, rainfall and cloud cover describe.
        /// </summary>
        public SkyCondition Sky {
            get {
                // The checks run in priority order: fog codes win over rain, rain over snow, and
                // the cloud cover is used only when the code says nothing stronger.
                if (weatherCode == 45 || weatherCode == 48) return SkyCondition.Fog;
                if ((weatherCode >= 51 && weatherCode <= 67) || (weatherCode >= 80 && weatherCode <= 82)
                    || weatherCode >= 95 || precipitationMm >= 0.2) return SkyCondition.Rain;
                // Snow codes, and anything else between 71 and 86 not caught above, read as
                // overcast.
                if (weatherCode >= 71 && weatherCode <= 86) return SkyCondition.Overcast;
                if (cloudCoverPercent >= 85) return SkyCondition.Overcast;
                if (cloudCoverPercent >= 25) return SkyCondition.PartlyCloudy;
                return SkyCondition.Clear;
            }
        }
        public bool isDay = true;
        /// <summary>
        /// The hour of day and the sunrise and sunset hours, local to the course, and the day of the year.
        /// </summary>
        public double localHour = 12;
        public double sunriseHour = 06.0;
        public double sunsetHour = 20.0;
        public int dayOfYear = 172;
        public DateTime observedUtc;
        /// <summary>
        /// Who reported the weather, to be credited.
        /// </summary>
        public string attribution = String.Empty;
    }

    /// <summary>
    /// The conditions carried into a round.
    /// </summary>
    public sealed class PlayingConditions {
        /// <summary>
        /// <see cref="FromSettings(LannoRexSettings)"/> taken at the course's own latitude, so Golden Hour falls
        /// at that latitude's hour.
        /// </summary>
        public static PlayingConditions FromSettings(LannoRexSettings settings, double latitudeDegrees) {
            var conditions = FromSettings(settings);
            // Replaces the Golden Hour hour worked out at ChosenLatitude with the one for this
            // latitude; any other time of day is left as it was.
            if (settings.dayTime == DayTime.GoldenHour) conditions.hour
                = DayLight.GoldenHourClock(latitudeDegrees, conditions.dayOfYear, conditions.sunriseHour, conditions.sunsetHour);
            return conditions;
        }
        /// <summary>
        /// The conditions a round starts with from the game's own settings.
        /// </summary>
        public static PlayingConditions FromSettings(LannoRexSettings settings) {
            // The settings' day of year, sunrise and sunset are not copied, so these conditions
            // always carry the field defaults of day 172 and 6:00 to 20:00.
            if (settings == null) throw new ArgumentNullException("settings");
            bool goldenHour = settings.dayTime == DayTime.GoldenHour;
            var conditions = new PlayingConditions {
                sky = settings.sky,
                hour = CourseConditionValues.Hour(settings.dayTime),
                goldenHour = goldenHour,
                temperatureCelsius = settings.temperatureCelsius,
                greens = settings.greens,
                firmness = settings.firmness,
            };
            if (goldenHour) conditions.hour
                = DayLight.GoldenHourClock(CourseConditionValues.ChosenLatitude, conditions.dayOfYear, conditions.sunriseHour, conditions.sunsetHour);
            switch (settings.sky) {
                // A sky without a case keeps the field defaults: cloud cover 0.4 and no rain or
                // fog.
                case SkyCondition.Clear: conditions.cloudCover = 8.0 / 100.0; break;
                case SkyCondition.PartlyCloudy: conditions.cloudCover = 42.0 / 100.0; break;
                case SkyCondition.Overcast: conditions.cloudCover = 96.0 / 100.0; break;
                case SkyCondition.Rain:
                    conditions.cloudCover = 100.0 / 100.0;
                    conditions.rain = 65.0 / 100.0;
                    conditions.wetness = 80.0 / 100.0;
                    break;
                case SkyCondition.Fog:
                    conditions.cloudCover = 90.0 / 100.0;
                    conditions.fog = 80.0 / 100.0;
                    conditions.wetness = 25.0 / 100.0;
                    break;
            }
            return conditions;
        }

        /// <summary>
        /// The real conditions of one course from its weather report. <paramref name="settings"/> are the game's
        /// greens and firmness choices, which stay the player's and are not weather's to change.
        /// </summary>
        public static PlayingConditions FromReport(WeatherReport report, LannoRexSettings settings) {
            if (report == null) throw new ArgumentNullException("report");
            if (settings == null) throw new ArgumentNullException("settings");
            var conditions = new PlayingConditions {
                sky = report.Sky,
                cloudCover = Clamp01(report.cloudCoverPercent / 100.0),
                sunriseHour = report.sunriseHour,
                sunsetHour = report.sunsetHour,
                dayOfYear = report.dayOfYear,
                temperatureCelsius = Math.Max(-30, Math.Min(55, report.temperatureCelsius)),
                humidityPercent = Math.Max(0, Math.Min(100, report.humidityPercent)),
                // The surface pressure where the report's reading is plausible; left at 0 the round falls back
                // to the standard atmosphere.
                surfacePressureHpa = report.surfacePressureHpa >= 500 && report.surfacePressureHpa <= 1100
                    ? report.surfacePressureHpa : 0,
                windSpeedMps = Math.Max(0, Math.Min(30, report.windSpeedMps)),
                windTowardDegrees = (report.windFromDegrees + 180) % 360,
                gustMps = Math.Max(0, report.gustMps),
                greens = settings.greens,
                firmness = settings.firmness,
                isLive = true,
                thunder = report.weatherCode >= 95 && report.weatherCode <= 99,
                attribution = report.attribution ?? String.Empty,
            };
            // The report's local hour, held inside the day's daylight window.
            double firstLight = report.sunriseHour + 0.6;
            double lastLight = report.sunsetHour - 0.6;
            // Keeps the hour at least 0.6 h inside sunrise and sunset; where that window is empty
            // (day shorter than 1.2 h) the hour becomes the middle of the day.
            conditions.hour = lastLight > firstLight
                ? Math.Max(firstLight, Math.Min(lastLight, report.localHour))
                : 0.5 * (report.sunriseHour + report.sunsetHour);
            if (conditions.sky == SkyCondition.Rain) {
                // Rain always has at least 90% cloud, and its strength starts at 0.25 and reaches
                // 1 at 3 mm an hour: 1 mm gives 0.5.
                conditions.cloudCover = Math.Max(conditions.cloudCover, 90.0 / 100.0);
                conditions.rain = Clamp01(0.25 + report.precipitationMm / 4.0);
            } else if (conditions.sky == SkyCondition.Fog) {
                conditions.fog = 0.8;
            }
            // Wetness reaches 1 at 2 mm an hour and is raised to 0.5 for rain or 0.25 for fog or
            // early-morning dew (humidity 95% or more within 2.5 h of sunrise).
            conditions.wetness = Clamp01(report.precipitationMm / 2.0);
            if (conditions.sky == SkyCondition.Rain) conditions.wetness = Math.Max(conditions.wetness, 0.5);
            else if (conditions.sky == SkyCondition.Fog
                || (report.humidityPercent >= 95 && conditions.hour < report.sunriseHour + 2.5))
                conditions.wetness = Math.Max(conditions.wetness, 0.25);
            return conditions;
        }

        public SkyCondition sky = SkyCondition.PartlyCloudy;
        public double cloudCover = 0.4;
        public double rain;
        public double fog;
        public bool thunder;
        public bool goldenHour;
        public double hour = 17.25;
        /// <summary>
        /// The course's own sunrise and sunset and day of year, carried from the weather report (or the
        /// settings) into the round.
        /// </summary>
        public double sunriseHour = 06.0;
        public double sunsetHour = 20.0;
        public int dayOfYear = 172;
        public double temperatureCelsius = 25;
        /// <summary>
        /// The relative humidity measured as the course played, 0 to 100 percent; 0 where none was measured.
        /// </summary>
        public double humidityPercent;
        /// <summary>
        /// The atmospheric pressure as the course played, hectopascals; 0 where the course played in the standard
        /// atmosphere.
        /// </summary>
        public double surfacePressureHpa;
        public GreenSpeed greens = GreenSpeed.Medium;
        public Firmness firmness = Firmness.Normal;
        /// <summary>
        /// The measured wind; null where no measured wind applies.
        /// </summary>
        public double? windSpeedMps;
        /// <summary>
        /// The direction the wind blows toward, in degrees clockwise from north.
        /// </summary>
        public double windTowardDegrees;
        /// <summary>
        /// The strongest gust as the course played, metres a second.
        /// </summary>
        public double gustMps;
        /// <summary>
        /// How wet the course is, 0 to 1.
        /// </summary>
        public double wetness;
        /// <summary>
        /// Whether these conditions came from a weather report.
        /// </summary>
        public bool isLive;
        /// <summary>
        /// The attribution the weather service reported, to be credited.
        /// </summary>
        public string attribution = String.Empty;
        public string SkyText {
            get {
                switch (sky) {
                    case SkyCondition.Clear: return "CLEAR";
                    case SkyCondition.Overcast: return "OVERCAST";
                    case SkyCondition.Rain:
                        // Below 0.4 reads light rain, below 0.75 rain, otherwise heavy rain;
                        // FromSettings' rain of 0.65 reads "RAIN".
                        if (rain < 0.4) return "LIGHT RAIN";
                        if (rain < 0.75) return "RAIN";
                        return "HEAVY RAIN";
                    case SkyCondition.Fog: return "FOG";
                }
                return "PARTLY CLOUDY";
            }
        }
        public string TemperatureText(DistanceUnit units) {
            return units == DistanceUnit.Yards
                ? UnitConversion.CelsiusToFahrenheit(temperatureCelsius).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + "°F"
                : temperatureCelsius.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + "°C";
        }
        private static double Clamp01(double value) {
            return value < 0 ? 0 : (value > 1 ? 1 : value);
        }
    }

    /// <summary>
    /// The sun's position over a course.
    /// </summary>
    public static class SolarPosition {
        private const double DegToRad = Math.PI / 180.0;
        /// <summary>
        /// The sun's elevation in degrees and azimuth in degrees east of north (0 to 360) for a day of the year
        /// (1 to 365) at a latitude and a solar hour (<see cref="SolarHour"/>). The declination and the hour's angle
        /// are the standard approximations.
        /// </summary>
        public static void At(double latitudeDegrees, int dayOfYear, double solarHour, out double elevationDegrees, out double azimuthDegrees) {
            double latitude = Math.Max(-89, Math.Min(89, latitudeDegrees)) * DegToRad;
            // Declination from the day of the year; day 172 gives sin(2π·456/365) ≈ 1, so about
            // +23.4°.
            double declination = 23.44 * DegToRad * Math.Sin(Math.PI * 2.0 * (284 + dayOfYear) / 365.0);
            // 15° an hour away from solar noon: solar hour 15 gives 45°.
            double hourAngle = (solarHour - 12.0) * 15.0 * DegToRad;
            double sinElevation = Math.Sin(latitude) * Math.Sin(declination) + Math.Cos(latitude) * Math.Cos(declination) * Math.Cos(hourAngle);
            // Clamped before Asin because rounding can carry the sine just outside ±1.
            elevationDegrees = Math.Asin(Math.Max(-1, Math.Min(1, sinElevation))) / DegToRad;
            double azimuthFromSouth = Math.Atan2(Math.Sin(hourAngle), Math.Cos(hourAngle) * Math.Sin(latitude)
                - Math.Tan(declination) * Math.Cos(latitude));
            // Atan2 gives the azimuth from south; adding 180 turns it to east of north, and the
            // extra 360 keeps the remainder positive.
            azimuthDegrees = (azimuthFromSouth / DegToRad + 180.0
                + 360.0) % 360.0;
        }

        /// <summary>
        /// The length of the day in hours at a latitude for a day of the year (sunrise to sunset), the standard
        /// hour-angle formula; 0 in the polar night and 24 in the midnight sun.
        /// </summary>
        public static double DayLengthHours(double latitudeDegrees, int dayOfYear) {
            // Latitude is held within ±89° so that Tan stays finite at the poles.
            double latitude = Math.Max(-89, Math.Min(89, latitudeDegrees)) * DegToRad;
            double declination = 23.44 * DegToRad * Math.Sin(Math.PI * 2.0 * (284 + dayOfYear) / 365.0);
            double cosHour = -Math.Tan(latitude) * Math.Tan(declination);
            if (cosHour >= 1.0) return 0;
            if (cosHour <= -1.0) return 24;
            // The sunrise hour angle spans the day twice and turns into hours at 15° an hour: at
            // latitude 40 on day 172 this is about 14.8 h.
            return 2 * Math.Acos(cosHour) / DegToRad / 15.0;
        }

        /// <summary>
        /// The solar hour, with noon halfway between sunrise and sunset; the local hour itself where the day has
        /// no length.
        /// </summary>
        public static double SolarHour(double localHour, double sunriseHour, double sunsetHour) {
            // The day's centre is shifted onto 12: sunrise 6 and sunset 20 make 13 local read as
            // 12 solar.
            return sunsetHour <= sunriseHour ? localHour : localHour - (sunriseHour + sunsetHour) / 2.0 + 12.0;
        }
    }
}
