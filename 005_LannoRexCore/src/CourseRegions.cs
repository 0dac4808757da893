/*
 * Picks the region a course lies in. A survey's own region wins where it is defined and not the
 * enum's zero value. Failing that, coordinate boxes for Alaska and Hawaii are checked, then
 * keywords in the ecoregion text, then longitude and latitude cut-offs from west to east. The
 * first match wins, so moving a check changes the result for courses that more than one check
 * would fit. A null survey resolves to Northeast. Label gives display text for six regions and the
 * enum name for all others.
 */
using System;

namespace LannoRex.Core {
    /// <summary>
    /// Which region a course lies in: the survey's own where it names one, otherwise worked out from its
    /// ecoregion, latitude and longitude.
    /// </summary>
    public static class CourseRegions {
        /// <summary>
        /// West of this longitude, a plains ecoregion and the coordinate fallback both count as
        /// Rocky Mountains.
        /// </summary>
        public const double MountainFootLongitude = -104.0;

        public static CourseRegion Resolve(CourseSurvey survey) {
            if (survey == null) return CourseRegion.Northeast;
            // The region whose value is 0 counts as not named here, so a survey can only reach it
            // through the checks below.
            if (survey.region != default(CourseRegion) && Enum.IsDefined(typeof(CourseRegion), survey.region)) return survey.region;
            double latitude = survey.latitude;
            double longitude = survey.longitude;
            if (latitude > 50 && longitude < -129) return CourseRegion.Alaska;
            if (latitude >= 18 && latitude <= 23 && longitude >= -161 && longitude <= -154) return CourseRegion.Hawaii;
            // Lower-casing makes the keyword matches ignore case. A null ecoregion becomes empty
            // text, which matches no keyword and drops through to the coordinate checks.
            string ecoregion = (survey.ecoregion ?? String.Empty).ToLowerInvariant();
            if (ecoregion.Contains("sonoran") || ecoregion.Contains("mojave") || ecoregion.Contains("chihuahuan"))
                return CourseRegion.SouthwestDesert;
            if (ecoregion.Contains("basin") || ecoregion.Contains("colorado plateau") || ecoregion.Contains("wyoming"))
                return CourseRegion.HighDesert;
            if (ecoregion.Contains("rockies") || ecoregion.Contains("sierra nevada") || ecoregion.Contains("wasatch"))
                return CourseRegion.RockyMountains;
            if (ecoregion.Contains("cascades") || ecoregion.Contains("coast range") || ecoregion.Contains("puget") || ecoregion.Contains("willamette"))
                return CourseRegion.PacificNorthwest;
            if (ecoregion.Contains("california") || ecoregion.Contains("central valley")) return CourseRegion.California;
            if (ecoregion.Contains("southern florida")) return CourseRegion.Subtropical;
            // Only applies west of -90: -105 gives Rocky Mountains and -98 gives Great Plains. A
            // name holding "coastal plains" that far west is caught here before the Southeast
            // check.
            if (ecoregion.Contains("plains") && longitude < -90)
                return longitude < MountainFootLongitude ? CourseRegion.RockyMountains : CourseRegion.GreatPlains;
            if (ecoregion.Contains("coastal plain") || ecoregion.Contains("piedmont") || ecoregion.Contains("alluvial plain"))
                return CourseRegion.Southeast;
            if (latitude < 28.5 && longitude > -83) return CourseRegion.Subtropical;
            if (longitude < -116 && latitude >= 42) return CourseRegion.PacificNorthwest;
            // For example, -118 at latitude 34 gives California. -118 at latitude 36 fails this
            // check and the next one, and ends as High Desert.
            if (longitude < -119 || (longitude < -117 && latitude < 35)) return CourseRegion.California;
            if (longitude < -103 && latitude < 35.5) return CourseRegion.SouthwestDesert;
            if (longitude < -113 && latitude < 43) return CourseRegion.HighDesert;
            if (longitude < MountainFootLongitude) return CourseRegion.RockyMountains;
            if (longitude < -94) return CourseRegion.GreatPlains;
            if (latitude < 36.5) return CourseRegion.Southeast;
            if (longitude < -80 && latitude > 40) return CourseRegion.GreatLakes;
            return CourseRegion.Northeast;
        }

        /// <summary>
        /// Regions not listed here fall back to their enum name.
        /// </summary>
        public static string Label(CourseRegion region) {
            switch (region) {
                case CourseRegion.GreatLakes: return "Great Lakes";
                case CourseRegion.GreatPlains: return "Great Plains / central oak parkland";
                case CourseRegion.SouthwestDesert: return "Southwest desert";
                case CourseRegion.HighDesert: return "High desert / Great Basin";
                case CourseRegion.RockyMountains: return "Rocky Mountains";
                case CourseRegion.PacificNorthwest: return "Pacific Northwest";
            }
            return region.ToString();
        }
    }
}
