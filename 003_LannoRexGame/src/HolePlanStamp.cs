/*
 * Records a hole plan's inputs as two parallel sequences, one of object references and one of
 * numbers, so that a later capture can tell whether the course specification has changed. Of walks
 * the course, the chosen hole and, when there is one, the survey in a fixed order. It appends
 * every list, entry and string by reference, and every scalar, count and enum as a double. Matches
 * compares two stamps position by position, which works because both were filled by the same walk.
 * IsCurrent repeats the walk on the stored course and index and compares the result with this
 * stamp, and a stamp is never changed once Of returns.
 */
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// What a hole plan was worked out from: the content of its specification and of the course
    /// it sits in.
    ///
    /// Reference identity alone is not enough, because a specification can be changed in place.
    /// So what is kept is what the specification <em>contains</em> — its lengths, angles
    /// and numbers, and the identity of the lists and rings they hold — captured as a value and
    /// compared by value.
    /// </summary>
    public sealed class HolePlanStamp
    {
        public CourseSpec Course => _course;
        public int Index { get; }
        private readonly CourseSpec _course;

        /// <summary>
        /// References are compared by identity, so a list edited in place still matches here; the
        /// counts and per-entry values kept in _values are what expose such edits.
        /// </summary>
        private readonly List<object> _references = new List<object>();
        private readonly List<double> _values = new List<double>();

        private HolePlanStamp(CourseSpec course, int index)
        {
            _course = course;
            Index = index;
        }

        /// <summary>Captures the specification as it is now.</summary>
        public static HolePlanStamp Of(CourseSpec course, int index)
        {
            var stamp = new HolePlanStamp(course, index);
            // A null course gives a stamp with both sequences empty, and two such stamps with the
            // same index match each other.
            if (course == null)
            {
                return stamp;
            }

            stamp.Add(course.holes);
            // A missing list records -1 rather than 0, so in the numeric sequence it reads
            // differently from an empty list.
            stamp.Add(course.holes != null ? (double)course.holes.Count : -1);

            // An index outside the list records a null hole, so a stamp taken before the hole
            // exists differs from one taken after it is added.
            HoleSpec hole = course.holes != null && index >= 0 && index < course.holes.Count
                ? course.holes[index] : null;
            stamp.Add(hole);
            if (hole != null)
            {
                stamp.Add(hole.seed);
                stamp.Add(hole.par);
                stamp.Add(hole.lengthMeters);
                stamp.Add(hole.treeDensity);
            }

            stamp.Add(course.survey);
            if (course.survey != null)
            {
                stamp.AddSurvey(course.survey);
            }

            return stamp;
        }

        /// <summary>Whether the plan was made from a specification that says the same thing.</summary>
        public bool Matches(HolePlanStamp other)
        {
            if (other == null || _course != other._course || Index != other.Index)
            {
                return false;
            }

            // Lengths are checked first. Both sequences come from the same walk, so unequal
            // lengths mean some part was null, grew or shrank, and the check also keeps the loops
            // below within both lists.
            if (_references.Count != other._references.Count || _values.Count != other._values.Count)
            {
                return false;
            }

            for (int i = 0; i < _references.Count; i++)
            {
                if (!ReferenceEquals(_references[i], other._references[i]))
                {
                    return false;
                }
            }

            for (int i = 0; i < _values.Count; i++)
            {
                // Equals is used rather than ==, so the NaN recorded for an absent sea level
                // matches itself; with ==, two stamps of a survey without a sea level would never
                // match.
                if (!_values[i].Equals(other._values[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Whether the specification still says what this was made from.</summary>
        public bool IsCurrent => Matches(Of(_course, Index));

        /// <summary>
        /// Each part adds its own reference before its contents, so a part that is set to null or
        /// swapped for another instance differs at that position even when its contents are equal.
        /// </summary>
        private void AddSurvey(CourseSurvey survey)
        {
            Add(survey.terrain);
            if (survey.terrain != null)
            {
                Add(survey.terrain.heights);
                Add(survey.terrain.west);
                Add(survey.terrain.south);
                Add(survey.terrain.cellSize);
                Add(survey.terrain.columns);
                Add(survey.terrain.rows);
                Add(survey.terrain.baseHeight);
                Add(survey.terrain.unit);
            }

            Add(survey.detail);
            if (survey.detail != null)
            {
                Add((double)survey.detail.Count);
                foreach (SurveyPatch patch in survey.detail)
                {
                    Add(patch);
                }
            }

            Add(survey.canopy);
            Add(survey.trees);
            Add(survey.treesRemoved);
            Add(survey.ecoregion);
            // Booleans are stored as 1 or 0 and enums as their integer value, so every one of
            // these scalars lands in the numeric sequence.
            Add(survey.treesMapped ? 1 : 0);
            Add((double)(int)survey.landscape);
            Add((double)(int)survey.region);
            Add(survey.seaLevel ?? double.NaN);
            Add(survey.latitude);
            Add(survey.longitude);

            Add(survey.heightCorrections);
            if (survey.heightCorrections != null)
            {
                Add((double)survey.heightCorrections.Count);
                foreach (SurveyHeightCorrection correction in survey.heightCorrections)
                {
                    Add(correction);
                    if (correction != null)
                    {
                        Add(correction.x);
                        Add(correction.y);
                        Add(correction.radius);
                        Add(correction.delta);
                    }
                }
            }

            Add(survey.areas);
            if (survey.areas != null)
            {
                Add((double)survey.areas.Count);
                foreach (SurveyArea area in survey.areas)
                {
                    Add(area);
                    if (area != null)
                    {
                        Add(area.outline);
                        Add(area.islands);
                        Add(area.islands != null ? (double)area.islands.Count : -1);
                        Add((double)(int)area.kind);
                        Add((double)area.hole);
                        Add(area.height);
                    }
                }
            }

            Add(survey.lines);
            if (survey.lines != null)
            {
                Add((double)survey.lines.Count);
                foreach (SurveyLine line in survey.lines)
                {
                    Add(line);
                    if (line != null)
                    {
                        Add(line.points);
                        Add((double)(int)line.kind);
                        Add(line.width);
                    }
                }
            }

            Add(survey.holes);
            if (survey.holes != null)
            {
                Add((double)survey.holes.Count);
                foreach (SurveyHole hole in survey.holes)
                {
                    Add(hole);
                    if (hole != null)
                    {
                        Add(hole.line);
                        Add(hole.pin);
                        Add(hole.tees);
                        Add(hole.pinEdited ? 1 : 0);
                        Add((double)hole.number);
                    }
                }
            }

            // Rings are strings recorded by reference, so a ring replaced by a new string with the
            // same text still counts as a change.
            AddRings(survey.boundary);
            AddRings(survey.boundaryCutouts);

            SurveyPropertyLine propertyLine = survey.propertyLine;
            Add(propertyLine);
            if (propertyLine != null)
            {
                Add(propertyLine.source);
                AddRings(propertyLine.outline);
                AddRings(propertyLine.cutouts);
                AddRings(propertyLine.added);
            }
        }

        private void AddRings(List<string> rings)
        {
            Add(rings);
            if (rings == null)
            {
                return;
            }

            Add((double)rings.Count);
            foreach (string ring in rings)
            {
                Add(ring);
            }
        }

        /// <summary>
        /// Lists, specification entries and strings arrive here. Int arguments, such as counts and
        /// the 1 or 0 of a boolean, bind to the double overload instead, because a conversion to
        /// double is preferred over boxing to object.
        /// </summary>
        private void Add(object reference)
        {
            _references.Add(reference);
        }

        private void Add(double value)
        {
            _values.Add(value);
        }
    }
}
