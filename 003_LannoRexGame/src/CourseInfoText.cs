using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Connectors;
using LannoRex.Core;

namespace LannoRex.Game
{
    // Player-facing text about a course and where its data comes from
    // (docs/course-id-10-cloud-credits-panel.md); pure formatting (no Unity)
    // so the credits panel and the course picker compose the same words.
    internal static class CourseInfoText
    {
        // A hole's notable features (dogleg, bunkers, water) as one line.
        public static string Traits(HoleSpec hole)
        {
            var traits = new List<string>();
            // Below 8 degrees either way no dogleg is listed; positive angles read as right,
            // negative as left.
            if (Math.Abs(hole.doglegDeg) >= 8d)
                traits.Add(hole.doglegDeg > 0d ? "DOGLEG RIGHT" : "DOGLEG LEFT");
            // Fairway and greenside bunkers are shown as one total, so 2 and 1 read "3 BUNKERS".
            int bunkers = hole.fairwayBunkers + hole.greensideBunkers;
            if (bunkers > 0)
                traits.Add(bunkers + (bunkers == 1 ? " BUNKER" : " BUNKERS"));
            if (hole.water != WaterKind.None)
                traits.Add("WATER");
            // An empty list joins to "", so a plain hole shows no trait line.
            return string.Join("   ·   ", traits);
        }

        // Same panel for a surveyed hole (course-id-2 §6.5): the hole's name and its
        // published handicap are the scorecard data a surveyed hole carries.
        public static string Traits(SurveyHole hole)
        {
            var traits = new List<string>();
            if (!string.IsNullOrWhiteSpace(hole.name))
                traits.Add(hole.name.Trim().ToUpperInvariant());
            // Zero or a negative handicap means none is shown.
            if (hole.handicap > 0)
                traits.Add("INDEX " + hole.handicap);
            return string.Join("   ·   ", traits);
        }

        // The compact provenance line for the in-round menu/editor (CourseCursor.Info,
        // docs/course-id-9-courses-folder.md Part B), or "" when the active course has no data
        // record: a surveyed course reads as imported at its own address (course-id-2 §6.6); a
        // generated one keeps its server provenance (course-id-10).
        public static string Info(CourseSpec course)
        {
            if (course == null) return string.Empty;
            if (course.IsSurveyed) return SurveyInfo(course);
            // A generated course with no download record has no provenance line.
            return course.downloadedFrom == null ? string.Empty : Provenance(course.downloadedFrom);
        }

        // The survey provenance block (docs/course-id-2.md §6.6): where the address and terrain
        // came from, what was imported and when, and the credit the providers require.
        public static string SurveyInfo(CourseSpec course, TimeZoneInfo zone = null)
        {
            CourseSurvey survey = course.survey;
            var lines = new List<string>();
            // An empty short address adds no line rather than a blank one.
            string where = ShortAddress(survey.address, course.name);
            if (where.Length > 0) lines.Add(where);
            // Terrain reads as USGS only when the survey holds at least one detail entry; a null
            // or empty list reads as coarse.
            lines.Add("IMPORTED " + ImportedOn(survey.imported, zone)
                + "   ·   " + (survey.detail != null && survey.detail.Count > 0
                    ? "USGS TERRAIN" : "COARSE TERRAIN"));
            lines.Add("SCENERY   ·   " + CourseRegions.Label(CourseRegions.Resolve(survey)).ToUpperInvariant());
            if (!string.IsNullOrWhiteSpace(survey.ecoregion))
                lines.Add("ECOREGION   ·   " + survey.ecoregion.Trim().ToUpperInvariant());
            if (survey.surroundingsMapped)
            {
                // Null entries are skipped; the counts line is shown only when at least one
                // building or road was found, and then lists both, so 3 buildings and 0 roads read
                // "3 BUILDINGS · 0 ROADS".
                int buildings = 0, roads = 0;
                foreach (SurveyArea area in survey.areas)
                    if (area != null && area.kind == SurveyAreaKind.Building) buildings++;
                foreach (SurveyLine line in survey.lines)
                    if (line != null && line.kind == SurveyLineKind.Road) roads++;
                if (buildings + roads > 0)
                    lines.Add(buildings + (buildings == 1 ? " BUILDING" : " BUILDINGS")
                        + "   ·   " + roads + (roads == 1 ? " ROAD" : " ROADS"));
            }
            if (course.downloadedFrom != null) lines.Add(Provenance(course.downloadedFrom));
            string credit = Credit(survey.attribution);
            if (credit.Length > 0) lines.Add(credit);
            return string.Join("\n", lines);
        }

        // "Pine Hills, 12, Oak Road, Springfield, Clark County, Ohio, 45501, United States"
        // -> "12 Oak Road, Springfield, Ohio": Nominatim leads with the course's own name and
        // gives the house number a part of its own -- the player sees the venue's street
        // address, so the number moves in front of the road and the name, country, postcode
        // and county rows go.
        public static string ShortAddress(string address, string courseName)
        {
            if (string.IsNullOrWhiteSpace(address)) return string.Empty;
            var parts = new List<string>();
            foreach (string part in address.Split(','))
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0) parts.Add(trimmed);
            }
            // The leading name is dropped only when other parts remain, so an address that is just
            // the name stays.
            if (parts.Count > 1 && string.Equals(
                parts[0], (courseName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                parts.RemoveAt(0);
            // With more than three parts the last one (the country in the example) goes first.
            if (parts.Count > 3) parts.RemoveAt(parts.Count - 1);
            // A number leading the list is joined to the next part: "12", "Oak Road" becomes "12
            // Oak Road".
            if (parts.Count > 1 && IsNumber(parts[0]))
            {
                parts[1] = parts[0] + " " + parts[1];
                parts.RemoveAt(0);
            }
            // Spaces and hyphens are removed before the digit test, so postcodes such as "45501"
            // or "45501-1234" are dropped; the house number survives because it was merged with
            // its road.
            parts.RemoveAll(part => IsNumber(part.Replace(" ", string.Empty).Replace("-", string.Empty))
                || part.EndsWith(" County", StringComparison.OrdinalIgnoreCase));
            // At most three parts remain, keeping the earliest: street, town, region.
            if (parts.Count > 3) parts.RemoveRange(3, parts.Count - 3);
            return string.Join(", ", parts);
        }

        private static bool IsNumber(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // Only ASCII digits count, so a sign, decimal point or other script's digit makes it
            // not a number.
            foreach (char c in text) if (c < '0' || c > '9') return false;
            return true;
        }

        // The human date a stored import stamp plainly reads: the stamp is taken as UTC, and
        // the player sees the day it happened in the given zone (the local one when none).
        private static string ImportedOn(string imported, TimeZoneInfo zone)
        {
            DateTime stamp;
            // A text with no zone is taken as UTC, and one with an offset is converted to UTC; an
            // empty or unparsable stamp reads "EARLIER".
            if (string.IsNullOrWhiteSpace(imported) || !DateTime.TryParse(
                imported.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out stamp))
                return "EARLIER";
            // Kind is forced to Utc so LocalDate treats the parsed value as UTC.
            return CloudCourseStatus.LocalDate(DateTime.SpecifyKind(stamp, DateTimeKind.Utc), zone)
                .ToUpperInvariant();
        }

        // The one-line provenance of a downloaded course (course-id-8 Part 4; the editor shares
        // this line): the published pin's record (credit/CourseDownload), said plainly.
        public static string Provenance(CourseDownload from, TimeZoneInfo zone = null)
        {
            if (from == null) return string.Empty;
            string line = "From " + (string.IsNullOrWhiteSpace(from.publisher)
                ? "a player's" : from.publisher.Trim() + "'s") + " published courses";
            if (!string.IsNullOrWhiteSpace(from.server)) line += " on " + from.server.Trim();
            if (from.revision > 0) line += " · version " + from.revision;
            // The default DateTime marks a download time never recorded, so no date is shown.
            if (from.downloadedUtc != default) line += " · downloaded " + CloudCourseStatus.LocalDate(from.downloadedUtc, zone);
            return line;
        }

        public static string FullCredit(CourseSpec course)
        {
            string attribution = course?.survey?.attribution;
            if (!string.IsNullOrWhiteSpace(attribution)) return attribution.Trim();
            return string.Empty;
        }

        // The same credit, named for the player: the attribution paragraph carries the
        // providers' full legal lines -- that's for the editor and the import credits;
        // the obligation here is "name the provider".
        public static string Credit(string attribution)
        {
            if (string.IsNullOrWhiteSpace(attribution)) return string.Empty;
            var parts = new List<string>();
            // Providers are found by name inside the attribution, and each adds its short credit
            // once in a fixed order whatever order the text uses.
            if (attribution.IndexOf("OpenStreetMap", StringComparison.OrdinalIgnoreCase) >= 0)
                parts.Add("© OpenStreetMap contributors");
            if (attribution.IndexOf("Mapzen", StringComparison.OrdinalIgnoreCase) >= 0)
                parts.Add("Mapzen terrain tiles");
            if (attribution.IndexOf("Geological Survey", StringComparison.OrdinalIgnoreCase) >= 0
                || attribution.IndexOf("USGS", StringComparison.Ordinal) >= 0)
                parts.Add("USGS 3DEP");
            if (attribution.IndexOf("World Resources Institute", StringComparison.OrdinalIgnoreCase) >= 0)
                parts.Add("Meta/WRI tree heights (CC BY 4.0)");
            if (parts.Count > 0) return string.Join("   ·   ", parts);
            string trimmed = attribution.Trim();
            // With no known provider the attribution itself is shown, cut to 140 characters: 137
            // kept plus "...".
            return trimmed.Length > 140 ? trimmed.Substring(0, 137) + "..." : trimmed;
        }
    }
}
