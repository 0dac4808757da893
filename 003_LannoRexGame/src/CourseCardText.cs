using System;
using System.Collections.Generic;
using LannoRex.Connectors.CourseImport;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// The words a course card says.
    /// </summary>
    public static class CourseCardText
    {
        public const string Dot = " · ";
        public const string MapDataBadge = "MAP DATA";
        public const string FamousHeading = "FROM PUBLIC MAP DATA";
        public const string FamousNote =
            "These courses were created from public map data (OpenStreetMap). They are not affiliated " +
            "with or endorsed by any real course or club.";
        public const string FamousReportNote =
            "This course was created from public map data (OpenStreetMap). It is not affiliated " +
            "with or endorsed by any real course or club.";
        public const string ImportLabel = "IMPORT";
        public const string ReplaceLabel = "REPLACE? PRESS AGAIN";
        public const string NothingNear = "The public map has no golf course near there.";
        public const string SearchLaterToast = "OPEN COURSES TO SEARCH NEARBY";

        /// <summary>Holes, par and length for a row or a detail panel: "18 HOLES · PAR 72 · 6,308 YDS".</summary>
        public static string Facts(int holes, int par, double lengthMeters, DistanceUnit unit)
        {
            // One hole reads "1 HOLE"; every other count, zero included, is plural. Invariant
            // formatting keeps the digits the same in every locale.
            return holes.ToString(s_invariant) + (holes == 1 ? " HOLE" : " HOLES")
                + Dot + "PAR " + par.ToString(s_invariant)
                + Dot + TeeLabels.Length(lengthMeters, unit);
        }

        /// <summary>
        /// A short place from a comma-separated address: the city (or else the county) before
        /// the last part, skipping house numbers and streets.
        /// </summary>
        public static string Place(string address, string courseName)
        {
            // Example: "Pine Hollow, 12, Oak Road, Springfield, Clark County, Ohio, USA" with the
            // name "Pine Hollow". The name is dropped and then "USA" is dropped. "12" is a number,
            // so "Oak Road" is treated as the street. "Springfield" is the city, which gives
            // "Springfield, Ohio".
            if (string.IsNullOrWhiteSpace(address)) return string.Empty;
            var parts = new List<string>();
            foreach (var raw in address.Split(','))
            {
                var part = raw.Trim();
                if (part.Length > 0) parts.Add(part);
            }
            // An address's first part may repeat the course name.
            if (parts.Count > 1)
            {
                var name = (courseName ?? string.Empty).Trim();
                if (string.Equals(parts[0], name, StringComparison.OrdinalIgnoreCase)) parts.RemoveAt(0);
            }
            // With more than three parts the last part, often a country, is dropped, so the tail
            // becomes the state or region.
            if (parts.Count > 3) parts.RemoveAt(parts.Count - 1);
            // A house number names no place; the part after it is a street.
            var parked = new List<string>();
            var fromNumber = new List<bool>();
            var afterNumber = false;
            foreach (var part in parts)
            {
                if (IsNumber(part)) { afterNumber = true; continue; }
                parked.Add(part);
                // A part is marked as a street when it follows a house number or ends in a street
                // word. The last marked part before the tail sets where the search for a place
                // begins.
                fromNumber.Add(afterNumber || EndsLikeAStreet(part));
                afterNumber = false;
            }
            if (parked.Count == 0) return string.Empty;
            var tail = parked[parked.Count - 1];
            var street = -1;
            for (int i = 0; i < parked.Count - 1; i++)
            {
                if (fromNumber[i]) street = i;
            }
            string city = null, county = null;
            // County names are held back only until a city turns up; the first county is kept as
            // the fallback. The tail itself is never taken as the city.
            for (var i = street + 1; i < parked.Count - 1 && city == null; i++)
            {
                if (parked[i].EndsWith(" County", StringComparison.OrdinalIgnoreCase)) county = county ?? parked[i];
                else city = parked[i];
            }
            var place = city ?? county;
            // With no city or county, the tail alone is returned, such as when the address has a
            // single part.
            return place == null ? tail : place + ", " + tail;
        }

        /// <summary>
        /// Every character a digit once spaces and hyphens are dropped.
        /// </summary>
        private static bool IsNumber(string text)
        {
            var digits = text.Replace(" ", string.Empty).Replace("-", string.Empty);
            if (digits.Length == 0) return false;
            foreach (var c in digits) if (c < '0' || c > '9') return false;
            return true;
        }

        private static bool EndsLikeAStreet(string part)
        {
            var words = part.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The search starts from the second word, so a one-word part such as "Court" is never
            // taken as a street.
            for (var i = 1; i < words.Length; i++)
            {
                if (s_streetWords.Contains(words[i].TrimEnd('.'))) return true;
            }
            return false;
        }

        /// <summary>
        /// The card's second line: "LAST PLAYED MAY 20", with the year added when it is not this year.
        /// </summary>
        public static string LastPlayed(DateTime? playedUtc, DateTime nowUtc, TimeZoneInfo zone = null)
        {
            // The default DateTime counts as never played and gives an empty line.
            if (playedUtc == null || playedUtc.Value == default(DateTime)) return string.Empty;
            var played = CloudCourseStatus.ToLocal(playedUtc.Value, zone);
            var now = CloudCourseStatus.ToLocal(nowUtc, zone);
            // Both dates are turned into local time before the years are compared, so a date near
            // New Year is compared in the zone the user sees.
            var date = played.ToString("MMM d", s_invariant).ToUpperInvariant();
            return "LAST PLAYED " + (played.Year == now.Year ? date : date + ", " + played.Year.ToString(s_invariant));
        }

        /// <summary>The title for a course file that could not be used.</summary>
        public static string ProblemTitle(string fileName)
        {
            // When the stem is empty after trimming, a generic title is used instead.
            var stem = CourseStore.StemOf(fileName).Replace('-', ' ').Replace('_', ' ').Trim();
            return (stem.Length > 0 ? stem : "COURSE FILE").ToUpperInvariant();
        }

        /// <summary>The card's one line by kind of problem.</summary>
        public static string ProblemLine(CourseFileProblemKind kind)
        {
            return kind == CourseFileProblemKind.Unreadable
                ? "This course file could not be read."
                : "This course has no holes that can be played.";
        }

        /// <summary>The line saying where a removed file went.</summary>
        public static string RemovedNote(string movedTo)
        {
            return string.IsNullOrEmpty(movedTo)
                ? "The file was moved out of the list."
                : "The file was moved to " + movedTo + ".";
        }

        /// <summary>
        /// Whether a surveyed course is one saved from the built-in shelf of map courses.
        /// </summary>
        public static bool IsFromShelf(CourseSpec course)
        {
            return course != null && course.IsSurveyed
                && FamousCourses.FindSaved(
                    FamousCourses.All, course.survey.sourceId, course.survey.sourceCourse, course.name, true) != null;
        }

        /// <summary>The card's badge word for a course's access.</summary>
        public static string AccessLabel(CourseAccess access)
        {
            switch (access)
            {
                case CourseAccess.Resort: return "RESORT";
                case CourseAccess.Private: return "PRIVATE";
                default: return "PUBLIC";
            }
        }

        /// <summary>The card's facts line: "PRIVATE · PAR 72", with the holes named when not 18.</summary>
        public static string FamousFacts(FamousCourse course)
        {
            if (course == null) return string.Empty;
            // Eighteen holes go unmentioned; other counts are named in front of par.
            var holes = course.Holes == 18 ? string.Empty
                : course.Holes.ToString(s_invariant) + (course.Holes == 1 ? " HOLE" : " HOLES") + Dot;
            return AccessLabel(course.Access) + Dot + holes + "PAR " + course.Par.ToString(s_invariant);
        }

        /// <summary>
        /// The import's state for this card: importing or waiting only when the running job is
        /// this card's course.
        /// </summary>
        public static FamousCardState FamousState(string reference, bool working, bool importing,
            string jobReference, bool waiting, string selector = null, string jobSelector = null)
        {
            // When nothing is running, the card always offers the import.
            if (!working) return FamousCardState.Offer;
            // A missing selector on either side still matches the job.
            if (importing && !string.IsNullOrEmpty(reference)
                && string.Equals(reference, jobReference, StringComparison.Ordinal)
                && (string.IsNullOrEmpty(selector) || string.IsNullOrEmpty(jobSelector)
                    || CourseSelector.Same(selector, jobSelector)))
                return waiting ? FamousCardState.Waiting : FamousCardState.Importing;
            return FamousCardState.OtherWork;
        }

        public static string FamousButton(FamousCardState state, int percent)
        {
            switch (state)
            {
                case FamousCardState.Importing:
                    // Percent is clamped to 0 through 100 so the label never shows values outside
                    // that range.
                    return "IMPORTING " + Mathf.Clamp(percent, 0, 100).ToString(s_invariant) + "%";
                case FamousCardState.Waiting: return "IMPORT WAITING";
                default: return ImportLabel;
            }
        }

        /// <summary>The toast when a press lands while another import is under way.</summary>
        public static string FamousBusy(ImportJobKind kind)
        {
            switch (kind)
            {
                case ImportJobKind.Refresh: return "REFRESH UNDER WAY";
                case ImportJobKind.Rebuild: return "REBUILD UNDER WAY";
                default: return "IMPORT UNDER WAY";
            }
        }

        /// <summary>The note shown while a map course imports.</summary>
        public static string FamousImporting(string name)
        {
            return "Importing " + name + " from public map data. It isn't affiliated with any real club.";
        }

        /// <summary>The detail's note for an imported course's replace arm.</summary>
        public static string FamousReplaceNote(string name)
        {
            return "A course called " + name + " is saved already. Press again to replace it."
                + " It's kept as a backup.";
        }

        /// <summary>The note when a nearby search ran instead of the map link.</summary>
        public static string SearchInsteadNote(string name)
        {
            return name + " wasn't found by its map link. Here are courses near it on the public map.";
        }

        /// <summary>The status line while a nearby search runs.</summary>
        public static string SearchingNear(string place)
        {
            return string.IsNullOrWhiteSpace(place)
                ? "Searching the public map near the course..."
                : "Searching the public map near " + place.Trim() + "...";
        }

        private static readonly System.Globalization.CultureInfo s_invariant = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Words that end a street's name, compared ignoring case.</summary>
        private static readonly HashSet<string> s_streetWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Road", "Rd", "Street", "St", "Drive", "Dr", "Way", "Avenue", "Ave", "Parkway", "Pkwy",
            "Boulevard", "Blvd", "Lane", "Ln", "Court", "Ct", "Circle", "Cir", "Highway", "Hwy",
            "Trail", "Trl", "Place", "Pl", "Terrace", "Route", "Rte", "Pike", "Loop", "Crescent", "Close"
        };
    }
}
