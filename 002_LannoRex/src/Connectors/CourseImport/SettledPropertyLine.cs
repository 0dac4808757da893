using System;
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// The property line reasoned out from the records - settled on the
    /// finished map rather than on the records alone, so the walls can be
    /// drawn beside the very holes they make room for - or <c>null</c> when
    /// the records fit their grid.
    /// </summary>
    public sealed class SettledPropertyLine
    {
        /// <summary>
        /// Null when the records fit their grid; ApplyTo then clears the survey's property line.
        /// </summary>
        public SurveyPropertyLine PropertyLine;

        /// <summary>
        /// The margin the walls stand: what was taken was taken to make room.
        /// Left unchanged when the lines fit their grid.
        /// </summary>
        public List<string> Boundary;

        /// <summary>
        /// The windows the walls keep clear.
        /// </summary>
        public List<string> BoundaryCutouts;

        public List<string> Notes = new List<string>();

        /// <summary>
        /// Put the line upon the given survey.
        /// </summary>
        /// <param name="survey">The survey to put it upon.</param>
        public void ApplyTo(CourseSurvey survey)
        {
            if (survey == null)
            {
                throw new ArgumentNullException("survey");
            }

            // Each list is copied, so later edits to this line and the survey never reach each
            // other; a null list stays null rather than becoming empty.
            survey.boundary = Boundary != null ? new List<string>(Boundary) : null;
            survey.boundaryCutouts = BoundaryCutouts != null ? new List<string>(BoundaryCutouts) : null;
            // The property line is copied field by field, inner lists included, for the same
            // reason: the survey must share no list with this object.
            survey.propertyLine = PropertyLine != null
                ? new SurveyPropertyLine
                {
                    source = PropertyLine.source,
                    outline = Copy(PropertyLine.outline),
                    cutouts = Copy(PropertyLine.cutouts),
                    added = Copy(PropertyLine.added),
                    holesGivenRoom = PropertyLine.holesGivenRoom != null
                        ? new List<int>(PropertyLine.holesGivenRoom)
                        : null,
                    marked = Copy(PropertyLine.marked),
                    note = PropertyLine.note
                }
                : null;
        }

        /// <summary>
        /// Keeps null as null, so an absent list is never mistaken for an empty one.
        /// </summary>
        private static List<string> Copy(List<string> list)
        {
            return list == null ? null : new List<string>(list);
        }
    }
}
