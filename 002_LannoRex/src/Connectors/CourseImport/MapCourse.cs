// A course found on the map, as one of the courses the screen lists to choose from.

using System;
using System.Globalization;
using System.Linq;

namespace LannoRex.Connectors.CourseImport
{
    // One course the map knows is there: its name, how many holes it has and its par, and the map
    // ways it is made of.
    public sealed class MapCourse
    {
        /// <summary>
        /// Built only inside the connector, from map ways already grouped into one course. A null
        /// list of ways becomes empty so callers never check for null.
        /// </summary>
        internal MapCourse(string name, bool named, System.Collections.Generic.List<OsmElement> ways,
            int holes, int par)
        {
            Name = name ?? string.Empty;
            Named = named;
            Ways = ways ?? new System.Collections.Generic.List<OsmElement>();
            Holes = holes;
            Par = par;
        }

        // The course's name as the map has it; empty when there is none.
        public string Name { get; }

        // Whether the course had a name at all, or is being listed by its number.
        public bool Named { get; }
        public int Holes { get; }
        public int Par { get; }

        // The map ways this course is made of.
        internal System.Collections.Generic.List<OsmElement> Ways { get; }

        // The course as the screen names it, with its holes and par.
        public string Label { get { return Name.ToUpperInvariant() + Facts; } }

        public string NumberedLabel(int number)
        {
            return "COURSE " + number.ToString(CultureInfo.InvariantCulture) + Facts;
        }

        private string Facts
        {
            get
            {
                // For example, 18 holes at par 72 read " · 18 HOLES · PAR 72"; a single hole says
                // HOLE.
                return " · " + Holes.ToString(CultureInfo.InvariantCulture) +
                       (Holes == 1 ? " HOLE" : " HOLES") +
                       " · PAR " + Par.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
