using System;
using System.Collections.Generic;
using System.Linq;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// Puts what the player has done to a course into a freshly fetched copy of it.
    ///
    /// Structural data - tees, greens, water and rough - follows the fresh copy. What the player
    /// did follows the earlier one: trees taken out, pins moved, height changes, landscape and
    /// region, trees near play that the map lacks, and a map property line when the fresh copy
    /// has no usable one.
    ///
    /// Where the survey's reference point has not changed, points keep the exact values they were
    /// saved with; otherwise they are carried to where the same place lies in the fresh copy.
    /// </summary>
    public static class ImportMerge
    {
        /// <summary>How close two trees must be to be one tree counted twice, in metres.</summary>
        private const double SameTree = 1.5;

        /// <summary>How near a hole's line a tree must be to count as in play, in metres.</summary>
        private const double NearPlay = 60.0;

        /// <summary>Note added when a map gives no usable outline and the saved one is kept, so the playable bounds are not just quietly unchanged.</summary>
        public const string KeptLineNote = "The property line from before was kept, because the map's answer had no usable outline of the course.";

        /// <summary>
        /// Whether the fresh copy is of the same course from the same source as the one already in
        /// the folder - the only case a later import should fold the player's work into that copy.
        /// </summary>
        public static bool SameCourse(CourseSpec previous, CourseSpec fresh)
        {
            return previous != null && fresh != null
                && previous.survey != null && fresh.survey != null
                && !string.IsNullOrEmpty(previous.survey.sourceId)
                && string.Equals(previous.survey.sourceId, fresh.survey.sourceId, StringComparison.Ordinal)
                && CourseSelector.Same(previous.survey.sourceCourse, fresh.survey.sourceCourse)
                && string.Equals(CourseStore.FileNameFor(previous.name), CourseStore.FileNameFor(fresh.name), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives the fresh copy what the player did to the earlier one: the trees taken out, the
        /// height changes, the pins moved (where they still lie on their green), landscape and
        /// region when set, earlier trees near play that the fresh copy does not have, and the
        /// earlier map property line when the fresh copy has no usable outline.
        ///
        /// Mutates <paramref name="fresh"/> in place and returns one line per thing it did, which
        /// the import shows under its own notes.
        /// </summary>
        public static List<string> Carry(CourseSpec previous, CourseSpec fresh, IList<CourseSurvey> rounds = null)
        {
            var notes = new List<string>();
            // The notes list is made before the null checks, but those checks still throw before
            // anything is changed.
            if (previous == null) throw new ArgumentNullException("previous");
            if (fresh == null) throw new ArgumentNullException("fresh");

            CourseSurvey before = previous.survey;
            CourseSurvey after = fresh.survey;
            if (before == null || after == null) return notes;

            // When the survey's reference point moved, old points are carried to where the same
            // place lies in the fresh copy; otherwise they are kept exactly as saved.
            bool moved = before.latitude != after.latitude || before.longitude != after.longitude;
            var oldMap = new LocalMap(before.latitude, before.longitude);
            var newMap = new LocalMap(after.latitude, after.longitude);
            var shift = new PointShift(moved, oldMap, newMap);

            if (!string.IsNullOrWhiteSpace(before.treesRemoved))
            {
                // All removed trees are carried, even those the fresh copy no longer has.
                after.treesRemoved = shift.MoveMetres(before.treesRemoved);
                int removed = SurveyPoints.Count(before.treesRemoved);
                notes.Add(removed == 1 ? "The tree you took out stays out." : "The " + removed + " trees you took out stay out.");
            }
            // Height changes keep their values; only their points are carried.
            if (before.heightCorrections != null && before.heightCorrections.Count > 0)
            {
                // Null edits are dropped; the rest are new objects, so the earlier survey is left
                // unchanged.
                after.heightCorrections = before.heightCorrections.Where(delegate(SurveyHeightCorrection edit)
                    {
                        return edit != null;
                    }).Select(new Func<SurveyHeightCorrection, SurveyHeightCorrection>(shift.MoveMetres)).ToList();
                notes.Add("Your height changes were kept. Check them where the ground was surveyed again.");
            }

            foreach (SurveyHole oldHole in before.holes.Where(delegate(SurveyHole hole) { return hole != null && hole.pinEdited; }))
            {
                SurveyHole hole = after.holes.FirstOrDefault(delegate(SurveyHole candidate) { return candidate != null && candidate.number == oldHole.number; });
                double[] pin = SurveyPoints.Parse(oldHole.pin);
                // Pins of holes the fresh copy lacks, or pins with fewer than two numbers, are
                // dropped without a note.
                if (hole == null || pin.Length < 2) continue;

                shift.MoveMetres(ref pin[0], ref pin[1]);
                // The green is found from the end of the fresh hole's line; a pin that is no
                // longer on it is left out and the hole keeps the pin of the fresh copy.
                double[] line = SurveyPoints.Parse(hole.line);
                // A line needs at least two points (four numbers); its last point is taken as the
                // green's end.
                double[] green = line.Length >= 4 ? GreenAt(after, line[line.Length - 2], line[line.Length - 1]) : null;
                if (green != null && Planar.Contains(green, pin[0], pin[1]))
                {
                    // When the reference point has not moved, the saved text is reused as it is,
                    // so the pin keeps its exact formatting.
                    hole.pin = moved ? SurveyPoints.Format(new[] { pin[0], pin[1] }) : oldHole.pin;
                    hole.pinEdited = true;
                    notes.Add("Your pin on hole " + oldHole.number + " was kept.");
                }
                else
                {
                    notes.Add("Your pin on hole " + oldHole.number + " is no longer on its green, so it was left out.");
                }
            }

            // Unknown in the earlier survey means the player never set it, so the fresh copy's
            // value stays.
            if (before.landscape != SurveyLandscape.Auto) after.landscape = before.landscape;
            if (before.region != CourseRegion.Auto) after.region = before.region;

            double[] taken = SurveyPoints.Parse(before.trees);
            double[] present = SurveyPoints.Parse(after.trees);
            var mapped = after.holes.Where(delegate(SurveyHole hole) { return hole != null; })
                .Select(delegate(SurveyHole hole) { return SurveyPoints.Parse(hole.line); })
                .Where(delegate(double[] line) { return line.Length >= 4; }).ToList();

            // Kept trees are appended after the fresh copy's own trees; present itself is not
            // grown, so a carried tree is checked only against the map's trees.
            var all = new List<double>(present);
            int kept = 0;
            for (int i = 0; i + 1 < taken.Length; i += 2)
            {
                double x = taken[i];
                double y = taken[i + 1];
                shift.MoveMetres(ref x, ref y);

                bool already = false;
                for (int j = 0; j + 1 < present.Length && !already; j += 2)
                    already = Math.Abs(present[j] - x) < SameTree && Math.Abs(present[j + 1] - y) < SameTree;
                if (already) continue;

                if (!mapped.Any(delegate(double[] line)
                {
                    double onLine;
                    // Trees more than 60 m from every hole's line are dropped as out of play.
                    return Planar.DistanceToLine(line, x, y, out onLine) <= NearPlay;
                })) continue;

                all.Add(x);
                all.Add(y);
                kept++;
            }
            if (kept > 0)
            {
                after.trees = SurveyPoints.Format(all);
                notes.Add(kept == 1 ? "A tree near play that the map does not have was kept." : kept + " trees near play that the map does not have were kept.");
            }

            // When the fresh import has no real outline, it must not silently replace a map
            // outline the player already had in the survey.
            if (!HasMapLine(after))
            {
                // A map outline from a different source is never carried over.
                bool mapWas = HasMapLine(before) && string.Equals(before.sourceId, after.sourceId, StringComparison.Ordinal);
                if ((after.propertyLine == null || SurveyPropertyLine.IsApproximate(after)) && mapWas)
                {
                    bool previousBoundary = before.boundary != null && before.boundary.Count > 0;
                    // Cutouts of the earlier boundary are carried only when that boundary is used;
                    // they are also kept apart as EarlierCutouts.
                    List<double[]> carriedCuts = previousBoundary ? RingsOf(before.boundaryCutouts, shift.MoveMetres) : new List<double[]>();
                    var source = new PropertyLineSource
                    {
                        Outline = RingsOf(previousBoundary ? before.boundary : before.propertyLine.outline, shift.MoveMetres),
                        Cutouts = previousBoundary
                            ? carriedCuts.Concat(RingsOf(before.propertyLine?.cutouts, shift.MoveMetres)).ToList()
                            : RingsOf(before.propertyLine.cutouts, shift.MoveMetres),
                        EarlierCutouts = carriedCuts,
                        OutLines = RingsOf(before.propertyLine?.marked, shift.MoveMetres)
                    };
                    var chosen = rounds != null ? rounds.Where(delegate(CourseSurvey round) { return round != null; }).ToList() : new List<CourseSurvey>();
                    // The fresh survey goes first when the rounds do not include it, so Settle
                    // always sees it.
                    if (!chosen.Contains(after)) chosen.Insert(0, fresh.survey);
                    SettledPropertyLine settled = PropertyLines.Settle(chosen, source);
                    // A line Settle built from the holes is left as it is, with no kept-line note;
                    // anything else is stamped with the note and applied.
                    if (settled.PropertyLine == null || settled.PropertyLine.source != "holes")
                    {
                        settled.PropertyLine = settled.PropertyLine ?? new SurveyPropertyLine { source = "map" };
                        settled.PropertyLine.note = KeptLineNote + (settled.PropertyLine.note != null ? " " + settled.PropertyLine.note : string.Empty);
                        settled.ApplyTo(after);
                        notes.Add(KeptLineNote);
                    }
                }
            }

            return notes;
        }

        /// <summary>
        /// The fresh course's survey, followed by every other survey in a rebuild's answer from the
        /// same source, course, import and reference point.
        /// </summary>
        public static List<CourseSurvey> RoundsOf(CourseSpec fresh, IEnumerable<CourseSpec> made)
        {
            var rounds = new List<CourseSurvey>();
            CourseSurvey first = fresh != null ? fresh.survey : null;
            if (first == null) return rounds;
            rounds.Add(first);
            foreach (CourseSpec course in made ?? Enumerable.Empty<CourseSpec>())
            {
                CourseSurvey survey = course != null ? course.survey : null;
                if (survey == null || object.ReferenceEquals(survey, first)) continue;
                // Only surveys of the same import and the same reference point count, so their
                // points need no shifting.
                if (string.Equals(survey.sourceId, first.sourceId, StringComparison.Ordinal)
                    && CourseSelector.Same(survey.sourceCourse, first.sourceCourse)
                    && string.Equals(survey.imported, first.imported, StringComparison.Ordinal)
                    && survey.latitude == first.latitude && survey.longitude == first.longitude)
                    rounds.Add(survey);
            }
            return rounds;
        }

        private static bool HasMapLine(CourseSurvey survey)
        {
            // A non-empty boundary counts as a map line whatever the property line's source is.
            return (survey.boundary != null && survey.boundary.Count > 0)
                || (survey.propertyLine != null && survey.propertyLine.source == "map" && survey.propertyLine.outline != null && survey.propertyLine.outline.Count > 0);
        }

        /// <summary>Every ring that holds a line, moved from its old reference to its new one.</summary>
        private static List<double[]> RingsOf(IEnumerable<string> rings, Func<string, string> move)
        {
            return (rings ?? Enumerable.Empty<string>())
                .Where(delegate(string ring) { return !string.IsNullOrWhiteSpace(ring); })
                .Select(delegate(string ring) { return SurveyPoints.Parse(move(ring)); }).ToList();
        }

        /// <summary>The green a point falls on, else the nearest green within 40 metres, else nothing.</summary>
        private static double[] GreenAt(CourseSurvey survey, double x, double y)
        {
            double[] beside = null;
            // Greens further than 40 m give null, so a pin is kept only where the line's end lies
            // near a green.
            double nearest = 40.0;
            foreach (SurveyArea area in survey.areas)
            {
                if (area == null || area.kind != SurveyAreaKind.Green) continue;
                double[] ring = SurveyPoints.Parse(area.outline);
                // Fewer than six numbers is fewer than three points, which cannot outline an area.
                if (ring.Length < 6) continue;
                if (Planar.Contains(ring, x, y)) return ring;
                double far = Planar.DistanceToRing(ring, x, y);
                if (far < nearest) { nearest = far; beside = ring; }
            }
            return beside;
        }

        /// <summary>Carries points in metres from the earlier survey's reference point to the fresh one's.</summary>
        private sealed class PointShift
        {
            private bool moved;
            private LocalMap oldMap;
            private LocalMap newMap;

            public PointShift(bool moved, LocalMap oldMap, LocalMap newMap)
            {
                this.moved = moved;
                this.oldMap = oldMap;
                this.newMap = newMap;
            }

            /// <summary>The same metres, stated against the fresh reference point; unmoved, they stay as they are.</summary>
            public void MoveMetres(ref double x, ref double y)
            {
                // Unmoved points are left bit for bit as saved, with no round trip through
                // latitude and longitude.
                if (!moved) return;
                double lat, lon;
                oldMap.ToGeo(x, y, out lat, out lon);
                newMap.ToLocal(lat, lon, out x, out y);
            }

            /// <summary>Lossless in design: unmoved, it is the string itself.</summary>
            public string MoveMetres(string points)
            {
                if (!moved) return points;
                double[] all = SurveyPoints.Parse(points);
                for (int i = 0; i + 1 < all.Length; i += 2) MoveMetres(ref all[i], ref all[i + 1]);
                return SurveyPoints.Format(all);
            }

            public SurveyHeightCorrection MoveMetres(SurveyHeightCorrection edit)
            {
                double x = edit.x, y = edit.y;
                MoveMetres(ref x, ref y);
                // Radius and delta are copied unchanged; only the centre is moved.
                return new SurveyHeightCorrection { x = x, y = y, radius = edit.radius, delta = edit.delta };
            }
        }
    }
}
