/*
 * Data holders that carry an imported course between its steps: each PlannedHole gathers one
 * hole's numbers, points, frame, made-up and on-map flags, tee spots and guess notes before it
 * becomes a Hole, and CoursePlan groups those holes into rounds beside the mapped areas, lines,
 * trees, property line and notes. CoursePlan's LocalMap turns the survey rectangle, kept in map
 * coordinates, back into latitude and longitude.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>One hole before it becomes a Hole: the line, both ends and the bounds.</summary>
    public sealed class PlannedHole
    {
        public int Number;
        public string Name = string.Empty;
        public int Par;
        public int Handicap;
        public double[] Line;
        public double[] Pin;
        public double[] Tees;
        public double[] Green;
        public double Length;
        public SurveyFrame Frame;
        public bool ParOnMap;
        public bool GreenMadeUp;
        public bool TeeMadeUp;
        public bool FairwayMadeUp;
        public bool FairwayOnMap;
        public bool PinOnMap;
        /// <summary>
        /// Starts at one, so a hole counts one tee spot before any are set.
        /// </summary>
        public int TeeSpots = 1;
        public List<string> Guesses = new List<string>();
    }

    /// <summary>
    /// A whole place: its holes grouped by round, with the mapped features around them.
    /// </summary>
    public sealed class CoursePlan
    {
        public LocalMap Map;
        /// <summary>
        /// Each inner list is one round of holes in order; HoleCount adds up all of them.
        /// </summary>
        public List<List<PlannedHole>> Rounds = new List<List<PlannedHole>>();
        public bool HasCoast;
        public double West, South, East, North;   // survey bounds, map coordinates
        public MapCourse Course;
        public string Name = "Imported Course";
        public string SourceId = string.Empty;
        public string Address = string.Empty;
        public bool PlainNames;
        public List<SurveyArea> Areas = new List<SurveyArea>();
        public List<SurveyLine> Lines = new List<SurveyLine>();
        public List<double> Trees = new List<double>();
        public List<MapCourse> Courses = new List<MapCourse>();
        public PropertyLineSource PropertyLine = new PropertyLineSource();
        public List<string> Notes = new List<string>();
        public List<string> RoutingNotes = new List<string>();
        public bool MapComplete = true;
        /// <summary>
        /// Recounted on every read; with no rounds it is 0, and two rounds of 9 give 18.
        /// </summary>
        public int HoleCount { get { return Rounds.Sum(round => round.Count); } }

        /// <summary>The survey rectangle in geographic corners.</summary>
        public void GeoBounds(out double south, out double west, out double north, out double east)
        {
            // Map must be set first; ToGeo takes map x then y and gives latitude then longitude,
            // so the (West, South) corner yields the south latitude and west longitude.
            Map.ToGeo(West, South, out south, out west);
            // The opposite corner (East, North) yields the north latitude and east longitude.
            Map.ToGeo(East, North, out north, out east);
        }
    }
}
