/*
 * Picks spots for ambient sounds along a hole's line of play: tree indices for perches, shore
 * points of inland water, and nearby lines reduced to their end points. Perches and Shores share
 * one greedy scheme. They keep candidates within reach of the line of play, measured by
 * WaterSoundPlaces.DistanceToLine, and sort them nearest first. They then accept each candidate
 * that is at least the spacing away from every place already accepted, until the cap is hit.
 * Neighbours has no cap or spacing, and a null input list gives an empty result.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
    public static class AmbiencePlaces
    {
        public const int MostPerches = 8;
        public const float PerchesApart = 25f;
        public const float PerchReach = 90f;

        public const int MostShores = 3;
        public const float ShoresApart = 40f;
        public const float ShoreReach = 120f;

        public const float NeighbourReach = 350f;
        /// <summary>
        /// Tolerance for matching the line of play's end points in Neighbours; it is also passed as
        /// the last WaterSoundPlace argument.
        /// </summary>
        private const float SameLine = 1f;

        /// <summary>
        /// Example with apart 25: trees at distances 10, 12 and 40, where the first two stand 20
        /// apart, give [first, third].
        /// </summary>
        public static List<int> Perches(
            IReadOnlyList<Vector2> trees, IReadOnlyList<Vector2> lineOfPlay,
            int most = MostPerches, float apart = PerchesApart, float reach = PerchReach)
        {
            var chosen = new List<int>();
            // A cap of zero or less returns an empty list before any distance is measured.
            if (trees == null || most <= 0)
            {
                return chosen;
            }
            var near = new List<(float distance, int index)>(trees.Count);
            for (var index = 0; index < trees.Count; index++)
            {
                var distance = WaterSoundPlaces.DistanceToLine(trees[index], lineOfPlay);
                if (distance <= reach)
                {
                    near.Add((distance, index));
                }
            }
            // Ties fall back to index because List.Sort is unstable; without this, equal distances
            // could pick different trees between runs.
            near.Sort((a, b) => a.distance != b.distance ? a.distance.CompareTo(b.distance) : a.index.CompareTo(b.index));

            foreach (var candidate in near)
            {
                // Spacing is checked only against accepted trees, so a skipped tree never blocks a
                // later one.
                if (!TooClose(trees[candidate.index], chosen, trees, apart))
                {
                    chosen.Add(candidate.index);
                    if (chosen.Count >= most)
                    {
                        break;
                    }
                }
            }
            return chosen;
        }

        public static List<WaterSoundPlace> Shores(
            IReadOnlyList<WaterBody> waters, IReadOnlyList<Vector2> lineOfPlay,
            int most = MostShores, float apart = ShoresApart, float reach = ShoreReach)
        {
            var chosen = new List<WaterSoundPlace>();
            if (waters == null || most <= 0)
            {
                return chosen;
            }

            var candidates = new List<(float distance, int order, WaterSoundPlace place)>();
            foreach (var water in waters)
            {
                // Sea bodies, null entries and bodies without an outline add no shore places.
                if (water == null || water.Sea || water.Outline == null)
                {
                    continue;
                }
                // Levels are used only when they line up one to one with the outline; otherwise
                // each place gets NaN.
                var levelled = water.Levels != null && water.Levels.Length == water.Outline.Length;
                for (var vertex = 0; vertex < water.Outline.Length; vertex++)
                {
                    var at = water.Outline[vertex];
                    var distance = WaterSoundPlaces.DistanceToLine(at, lineOfPlay);
                    if (distance <= reach)
                    {
                        // order is the insertion count across all waters, the tie-break that plays
                        // the role of index in Perches.
                        candidates.Add((distance, candidates.Count,
                            new WaterSoundPlace(at, levelled ? water.Levels[vertex] : float.NaN, SameLine)));
                    }
                }
            }
            candidates.Sort((a, b) => a.distance != b.distance ? a.distance.CompareTo(b.distance) : a.order.CompareTo(b.order));

            foreach (var candidate in candidates)
            {
                var clear = true;
                foreach (var place in chosen)
                {
                    if (Vector2.Distance(place.At, candidate.place.At) < apart)
                    {
                        clear = false;
                        break;
                    }
                }
                if (clear)
                {
                    chosen.Add(candidate.place);
                    if (chosen.Count >= most)
                    {
                        break;
                    }
                }
            }
            return chosen;
        }

        public static List<(Vector2 from, Vector2 to)> Neighbours(
            IReadOnlyList<Vector2[]> lines, IReadOnlyList<Vector2> lineOfPlay,
            float reach = NeighbourReach)
        {
            var chosen = new List<(Vector2 from, Vector2 to)>();
            if (lines == null)
            {
                return chosen;
            }
            foreach (var line in lines)
            {
                if (line == null || line.Length < 2 || IsLineOfPlay(line, lineOfPlay))
                {
                    continue;
                }
                // Only vertices are measured, so a line is left out if a segment passes close by
                // but its vertices lie beyond reach.
                var nearest = float.MaxValue;
                foreach (var point in line)
                {
                    nearest = Mathf.Min(nearest, WaterSoundPlaces.DistanceToLine(point, lineOfPlay));
                }
                if (nearest <= reach)
                {
                    chosen.Add((line[0], line[line.Length - 1]));
                }
            }
            return chosen;
        }

        /// <summary>
        /// Matches only when first meets first and last meets last within SameLine, so a copy
        /// running the other way is not recognised. A line of play with fewer than two points
        /// matches nothing.
        /// </summary>
        private static bool IsLineOfPlay(Vector2[] line, IReadOnlyList<Vector2> lineOfPlay)
        {
            if (lineOfPlay == null || lineOfPlay.Count < 2)
            {
                return false;
            }
            return Vector2.Distance(line[0], lineOfPlay[0]) < SameLine
                && Vector2.Distance(line[line.Length - 1], lineOfPlay[lineOfPlay.Count - 1]) < SameLine;
        }

        private static bool TooClose(Vector2 point, List<int> chosen, IReadOnlyList<Vector2> trees, float apart)
        {
            foreach (var index in chosen)
            {
                // Strict comparison, so a tree exactly apart away does not block.
                if (Vector2.Distance(trees[index], point) < apart)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
