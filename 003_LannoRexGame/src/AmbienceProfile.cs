/*
 * Turns hour of day, sunrise and sunset into loudness weights for birds, frogs, crickets and
 * general course life. Each weight is a piecewise straight-line curve from Ramp, reduced by rain
 * and wind read as 0 to 1. Gap turns a weight into a wait between sounds.
 */
using System;

namespace LannoRex.Game
{
    public static class AmbienceProfile
    {
        public const double EveningBeforeSunsetHours = 1.0;

        /// <summary>
        /// Sunrise 6 and sunset 20 give 19. The result is never earlier than sunrise, and is sunset
        /// itself when sunset is not after sunrise.
        /// </summary>
        public static double GoldenHour(double sunrise, double sunset)
            => sunset > sunrise ? Math.Max(sunrise, sunset - 1.0) : sunset;

        public static float Birds(double hour, double sunrise, double sunset, double rain, double wind)
        {
            // Midpoint of the day, where the chorus dips to 0.5: for sunrise 6 and sunset 20 it is
            // 13, and at hour 10 the chorus is 1 − 0.5 × 1.75 / 4.75 ≈ 0.82.
            var swell = 0.5 * (sunrise + sunset);
            float chorus;
            if (hour <= sunrise + 2.25)
            {
                chorus = Ramp(hour, sunrise - 1.0, sunrise + 2.25, from: 0.30f, to: 1.00f);
            }
            else if (hour <= swell)
            {
                chorus = Ramp(hour, sunrise + 2.25, swell, from: 1.00f, to: 0.50f);
            }
            else if (hour <= sunset - 2.75)
            {
                chorus = Ramp(hour, swell, sunset - 2.75, from: 0.50f, to: 0.75f);
            }
            else if (hour <= sunset - 1.0)
            {
                chorus = Ramp(hour, sunset - 2.75, sunset - 1.0, from: 0.75f, to: 0.60f);
            }
            else
            {
                chorus = Ramp(hour, sunset - 1.0, sunset + 0.5, from: 0.60f, to: 0.30f);
            }

            // Rain counts squared, so rain 0.5 keeps a quarter of the chorus; full wind keeps 40
            // percent.
            var noBirdsInTheWet = 1f - (float)Clamp01(rain);
            return chorus * noBirdsInTheWet * noBirdsInTheWet * (1f - 0.6f * (float)Clamp01(wind));
        }

        public static float Frogs(double hour, double sunrise, double sunset, double wind)
        {
            float hop;
            if (hour <= sunrise + 1.5)
            {
                hop = Ramp(hour, sunrise - 1.0, sunrise + 1.5, from: 0.5f, to: 0.25f);
            }
            else if (hour <= sunrise + 3.0)
            {
                hop = Ramp(hour, sunrise + 1.5, sunrise + 3.0, from: 0.25f, to: 0f);
            }
            else
            {
                // Stays 0 until 2.5 hours before sunset, then climbs to full half an hour before
                // it.
                hop = Ramp(hour, sunset - 2.5, sunset - 0.5, from: 0f, to: 1f);
            }
            return hop * (1f - 0.5f * (float)Clamp01(wind));
        }

        public static float Crickets(double hour, double sunrise, double sunset, double rain, double wind)
        {
            var evening = hour < sunrise + 6.0
                ? Ramp(hour, sunrise - 1.0, sunrise, from: 0.6f, to: 0f)
                : Ramp(hour, sunset - 2.5, sunset, from: 0f, to: 1f);
            var noRainToSpeakOf = 1f - (float)Clamp01(rain);
            return evening * noRainToSpeakOf * noRainToSpeakOf * (1f - 0.5f * (float)Clamp01(wind));
        }

        public static float CourseLife(double hour, double sunrise, double sunset, double rain)
        {
            var night = hour < 0.5 * (sunrise + sunset)
                ? Ramp(hour, sunrise, sunrise + 1.5, from: 0f, to: 1f)
                : Ramp(hour, sunset - 1.5, sunset, from: 1f, to: 0.3f);
            // Rain of two thirds or more silences course life entirely.
            return night * Math.Max(0f, 1f - 1.5f * (float)Clamp01(rain));
        }

        /// <summary>
        /// Example: least 2, most 6, random 0.5 and activity 0.1 give 4 / 0.25 = 16, since activity
        /// is floored at 0.25.
        /// </summary>
        public static float Gap(float least, float most, float activity, float random)
            => (least + (most - least) * (float)Clamp01(random)) / Math.Max(0.25f, (float)Clamp01(activity));

        private static float Ramp(double hour, double start, double finish, float from, float to)
        {
            // A NaN hour gives the start value. Hours outside the span clamp to its ends, and an
            // empty or reversed span becomes a step at start.
            if (double.IsNaN(hour))
            {
                return from;
            }
            if (finish <= start)
            {
                return hour < start ? from : to;
            }
            var along = (hour - start) / (finish - start);
            along = along < 0d ? 0d : along > 1d ? 1d : along;
            return from + (to - from) * (float)along;
        }

        private static float Clamp01(double value)
        {
            // NaN weather counts as 0 and so takes no sound away.
            if (double.IsNaN(value))
            {
                return 0f;
            }
            return value < 0d ? 0f : value > 1d ? 1f : (float)value;
        }
    }
}
