using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// The hills a course's survey shows around it, as the sky draws them: from an eye above the
    /// middle of the surveyed ground, the highest crest on every bearing beyond the course's own
    /// kilometre, with its distance and height. Also the weather's say over the far ridges: how far
    /// the haze lets them be seen, when they are hidden, and where the snow lies on them.
    /// </summary>
    public static class HorizonSkyline
    {
        private const int Columns = 8192;
        private const double EyeAboveGround = 1.7;
        /// <summary>Nearer ground is the course itself, not its skyline.</summary>
        private const double NearestMeters = 1000;
        /// <summary>A crest lower than this, in radians above the eye, is no skyline (about 0.3°).</summary>
        private const double LowestCrest = 0.005;
        private const double EarthRadius = 6371000;

        /// <summary>The eye's height above the sea: the surveyed ground at its middle, and a standing eye.</summary>
        public static double EyeMetersOf(CourseSurvey survey)
        {
            if (survey == null || survey.terrain == null) return EyeAboveGround;
            Middle(survey.terrain, out double x, out double y);
            return SurveyedHoleLayout.SurveyHeightAt(survey, x, y) + EyeAboveGround;
        }

        /// <summary>The crests around the course, or null where none rises above the eye's horizon.</summary>
        public static HorizonSkylineProfile For(CourseSurvey survey)
        {
            var terrain = survey?.terrain;
            if (terrain == null || !terrain.IsUsable) return null;
            Middle(terrain, out double eyeX, out double eyeY);
            double eye = EyeMetersOf(survey);
            double reach = Math.Max(terrain.columns, terrain.rows) * terrain.cellSize;
            // Ten metres a step at the finest: the skyline needs no more than the hills' shape.
            double step = Math.Max(terrain.cellSize, 10);
            double west = terrain.west, south = terrain.south;
            double east = west + (terrain.columns - 1) * terrain.cellSize, north = south + (terrain.rows - 1) * terrain.cellSize;

            var layer = new HorizonSkylineLayer(Columns);
            bool any = false;
            for (int column = 0; column < Columns; column++)
            {
                // Bearings run east of north from the column's middle.
                double bearing = (column + 0.5) * HorizonSkylineLayer.ColumnRadians;
                double dx = Math.Sin(bearing), dy = Math.Cos(bearing);
                double best = LowestCrest, bestDistance = 0, bestHeight = 0;
                for (double d = NearestMeters; d <= reach; d += step)
                {
                    double x = eyeX + dx * d, y = eyeY + dy * d;
                    if (x < west || x > east || y < south || y > north) break;
                    double height = SurveyedHoleLayout.SurveyHeightAt(survey, x, y);
                    // The earth's curve lowers a far crest by d²/2R.
                    double angle = Math.Atan2(height - eye - d * d / (2 * EarthRadius), d);
                    if (angle <= best) continue;
                    best = angle;
                    bestDistance = d;
                    bestHeight = height;
                }
                if (bestDistance <= 0) continue;
                layer.Crest[column] = (float)best;
                layer.DistanceKm[column] = (float)(bestDistance / 1000);
                layer.CrestKm[column] = (float)(bestHeight / 1000);
                any = true;
            }
            if (!any) return null;
            return new HorizonSkylineProfile(survey.latitude, survey.longitude, eye,
                new List<HorizonSkylineLayer>(), new List<HorizonSkylineLayer> { layer });
        }

        /// <summary>How far the far ridges show through the air: 60 km clear, closing in with cloud, rain and fog.</summary>
        public static float HazeKilometers(float overcast, float rain, float fog)
        {
            double clear = 60 * (1 - 0.55 * Clamp(overcast)) * (1 - 0.8 * Clamp(rain)) * (1 - 0.97 * Clamp(fog));
            return (float)Math.Max(1, clear);
        }

        /// <summary>How far the ridges are hidden, 0 to 1: wholly in a thick fog or a downpour.</summary>
        public static float Hidden(float rain, float fog) =>
            (float)Clamp(Math.Max((Clamp(fog) - 0.4) / 0.5, (Clamp(rain) - 0.6) / 0.4));

        /// <summary>
        /// Where the snow starts on the ridges, in metres above the sea: about 4,800 m at the
        /// equator falling to sea level near the poles, 800 m lower at midwinter and higher at
        /// midsummer (the seasons turned round south of the equator).
        /// </summary>
        public static float SnowLineMeters(int dayOfYear, double latitude)
        {
            double polar = Math.Min(90, Math.Abs(latitude)) / 90;
            double line = 4800 * Math.Cos(polar * Math.PI / 2);
            // +1 at the northern midsummer (day 172), -1 at midwinter.
            double season = Math.Cos((dayOfYear - 172) / 365.25 * 2 * Math.PI) * Math.Sign(latitude == 0 ? 1 : latitude);
            return (float)Math.Max(0, line + 800 * season);
        }

        private static void Middle(SurveyTerrain terrain, out double x, out double y)
        {
            x = terrain.west + (terrain.columns - 1) * terrain.cellSize / 2;
            y = terrain.south + (terrain.rows - 1) * terrain.cellSize / 2;
        }

        private static double Clamp(double value) => Math.Max(0, Math.Min(1, value));
    }
}
