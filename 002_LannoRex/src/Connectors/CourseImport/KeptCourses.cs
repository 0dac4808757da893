/*
 * Holds what a job's work returns once done; a refresh fills it itself, listing its summary,
 * course and file.
 */
using System.Collections.Generic;
using LannoRex.Core;

namespace LannoRex.Connectors.CourseImport
{
    public sealed class KeptCourses
    {
        public List<CourseSpec> Courses = new List<CourseSpec>();
        public List<string> Files = new List<string>();
        public List<string> Backups = new List<string>();
        public List<string> Notes = new List<string>();
        public List<string> WorkNotes = new List<string>();
        /// <summary>
        /// True unless set otherwise; a refresh clears it when the course's JSON is unchanged, and
        /// then saves nothing.
        /// </summary>
        public bool Changed = true;
    }
}
