/*
 * Builds fixed cloud-course data for a harness: four page keys, a signed-in seat, and the
 * listings, local inputs and local copies a page can be shown with. Every listing starts from
 * Seat() and hands a CloudCourseList to Loaded. Rows come from Row, which stamps the same created
 * and updated times on each, and local copies come from Copy, which stamps one download time. The
 * listings share the id constants, so the own course carries the same id and revision 3 wherever
 * it appears. PickFor returns ids that exist in those listings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// The canned cloud pages the editor harness shoots.
    /// </summary>
    public static class CloudReviewFixtures
    {
        public const string CoursesCloud = "courses-cloud";
        public const string OnlinePublished = "online-published";
        public const string OnlineYours = "online-yours";
        public const string OnlineSignIn = "online-signin";

        public const string Server = "https://golf.example.com";
        public const string AccountId = "0f0e0d0c0b0a49388776655443322110";
        public const string DisplayName = "Josh L.";
        public const string OwnPublishedName = "Cedar Ridge Country Club";
        public const string PublishedPickName = "Walnut Creek Golf Preserve";

        private const string RiverbendId = "c0000000000000000000000000000000";
        private const string SandyId = "c0000000000000000000000000000001";
        private const string CedarId = "c0000000000000000000000000000003";
        private const string LegacyId = "c0000000000000000000000000000005";

        /// <summary>The credit line carried by imported courses.</summary>
        public static string RealCredit
        {
            get => "Course layout © OpenStreetMap contributors (ODbL 1.0, openstreetmap.org/copyright). Elevation: Mapzen terrain tiles on AWS Open Data (USGS 3DEP, SRTM, GMTED2010, ETOPO1 and national lidar surveys).";
        }

        /// <summary>
        /// The four page keys. IsKnown checks a key against them with an ordinal, case-sensitive
        /// match, so a differently cased key or a null key is not known.
        /// </summary>
        public static readonly IReadOnlyList<string> Keys = new[]
        {
            CoursesCloud, OnlinePublished, OnlineYours, OnlineSignIn
        };

        public static bool IsKnown(string key)
        {
            foreach (var known in Keys)
            {
                if (string.Equals(known, key, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>The signed-in seat every fixture begins from.</summary>
        public static CloudCourseListing Seat()
        {
            return CloudCourseListing.ForSeat(AccountId, DisplayName, PlanTier.Pro);
        }

        // ---------------- fixed reports

        /// <summary>One published course open here, against the full listing.</summary>
        public static LocalCourseInputs PublishedHere(CourseSpec course)
        {
            // A null course falls back to OwnPublishedName and counts as imported, because the
            // row's imported flag is true when course is null or surveyed.
            var name = course?.name ?? OwnPublishedName;
            var yours = Row(CedarId, name, 18, course == null || course.IsSurveyed,
                revision: 3, bytes: 1153434, published: true, downloads: 12);
            // Only imported rows carry a credit: the course's own survey attribution when it has
            // one, otherwise RealCredit. Non-imported rows get an empty string.
            yours.attribution = yours.imported
                ? course?.survey?.attribution ?? RealCredit
                : string.Empty;
            // The link points at CedarId with revision 3, matching the row above, and its file
            // name comes from the same name the row uses.
            var link = new CourseCloudLink
            {
                file = CourseStore.FileNameFor(name),
                server = Server,
                kind = "mine",
                accountId = AccountId,
                accountName = DisplayName,
                courseId = CedarId,
                cloudName = name,
                revision = 3,
                linkedUtc = new DateTime(2026, 9, 21, 18 - 4, 3, 0, DateTimeKind.Utc)
            };

            // The storage limit is 2147483648 bytes (2 GiB), with 146800640 bytes (140 MiB) in
            // use. The same figures appear in OwnCourses.
            var listing = Seat().Loaded(new CloudCourseList
            {
                courses = new List<CloudCourseSummary> { yours },
                courseLimit = 50,
                storageLimitBytes = 2147483648,
                storageUsedBytes = 146800640
            });
            return new LocalCourseInputs(cloudConfigured: true, builtIn: false,
                courseName: name, downloadedFrom: course?.downloadedFrom,
                link: link, serverUrl: Server, listing: listing);
        }

        /// <summary>An account already holding courses, for the edges and the harness.</summary>
        public static CloudCourseListing OwnCourses()
        {
            // Row's positional arguments are id, name, holes, imported, revision, bytes, published
            // and downloads. In this listing only the own course is published and imported.
            var yours = Row(CedarId, OwnPublishedName, 18, true, 3, 1153434, true, 12);
            yours.attribution = RealCredit;
            yours.par = 71;
            yours.lengthMeters = 6599.6;

            var legacy = Row(LegacyId, "Legacy Ridge", 18, false, 5, 18432, false, 0);
            legacy.par = 72;
            legacy.lengthMeters = 6230;

            // This row has revision 0 and 0 bytes, and par and length are never set, so they keep
            // their defaults.
            var partialSave = Row(RiverbendId, "Riverbend Nine", 9, false, 0, 0, false, 0);
            var sandy = Row(SandyId, "Sandy Pines", 9, false, 1, 9216, false, 0);
            sandy.par = 35;
            sandy.lengthMeters = 2810;

            return Seat().Loaded(new CloudCourseList
            {
                courses = new List<CloudCourseSummary> { yours, legacy, partialSave, sandy },
                courseLimit = 50,
                storageLimitBytes = 2147483648,
                storageUsedBytes = 146800640
            });
        }

        /// <summary>The published cloud listing.</summary>
        public static CloudCourseListing PublishedCourses()
        {
            var rows = new List<CloudCourseSummary>();
            // The first row's id is the one PickFor returns for the published page key.
            var walnut = Row("p0000000000000000000000000000001", PublishedPickName,
                18, true, 4, 1153434, true, 12, "Sam R.");
            walnut.attribution = RealCredit;
            walnut.source = "OpenStreetMap + Mapzen terrain tiles";
            walnut.par = 72;
            walnut.lengthMeters = 6923.8;
            rows.Add(walnut);

            var own = Row(CedarId, OwnPublishedName, 18, true, 3, 1153434, true, 12, DisplayName);
            own.attribution = RealCredit;
            own.par = 71;
            own.lengthMeters = 6599.6;
            rows.Add(own);

            var pine = Row("p0000000000000000000000000000003", "Pine Hollow", 9, false, 2, 10240, true, 5, "Alex P.");
            pine.par = 36;
            pine.lengthMeters = 2950;
            rows.Add(pine);

            // This row is imported, but it is given no par, length or attribution.
            var old = Row("p0000000000000000000000000000004", "Old Mill Links", 18, true, 1, 921600, true, 3, "Priya K.");
            rows.Add(old);

            var extraNames = new[]
            {
                "Harbor View", "Kestrel Heath", "Juniper Flats", "Lakeside Short Course",
                "Granite Bluff", "Meadowbrook", "Stonebridge Park", "Whispering Oaks"
            };
            var extraOwners = new[] { "Chris D.", "Morgan T.", "Sam R.", "Jordan B.", "Alex P.", "Taylor W.", "Casey M.", "Robin H." };
            // Filler rows alternate 18 and 9 holes, and every third row starting at i = 1 is
            // imported. For i = 0: 18 holes, not imported, revision 1, 9216 bytes, 2 downloads,
            // par 72, 6300 m. For i = 1: 9 holes, imported, revision 2, 870400 + 40960 = 911360
            // bytes, 5 downloads, par 36, 2920 m.
            for (var i = 0; i < extraNames.Length; i++)
            {
                var holes = i % 2 == 0 ? 18 : 9;
                var imported = i % 3 == 1;
                // The id ends with i as a two-digit invariant number, so i = 0 appends "00".
                var row = Row("p00000000000000000000000000001" + i.ToString("00", CultureInfo.InvariantCulture),
                    extraNames[i], holes, imported, 1 + i % 4,
                    imported ? 870400 + i * 40960 : 9216 + i * 1024, true, 2 + i * 3, extraOwners[i]);
                row.par = holes == 9 ? 36 : 72;
                row.lengthMeters = holes == 9 ? 2900 + i * 20 : 6300 + i * 25;
                if (imported) row.attribution = RealCredit;
                rows.Add(row);
            }

            // Unlike the own-course listings, this list sets no course limit or storage figures.
            return Seat().Loaded(new CloudCourseList { courses = rows });
        }

        /// <summary>Downloaded copies kept here: two of ours and another member's.</summary>
        public static LocalCourseCopies Copies()
        {
            // The own course's copy matches its cloud revision of 3. The Legacy Ridge copy is at 3
            // against 5 in OwnCourses, and the Pine Hollow copy is at 1 against 2 in
            // PublishedCourses.
            var local = new List<CourseSpec>
            {
                Copy(OwnPublishedName, CedarId, 3, DisplayName),
                Copy("Legacy Ridge", LegacyId, 3, DisplayName),
                Copy("Pine Hollow", "p0000000000000000000000000000003", 1, "Alex P.")
            };
            // The copies are built with CourseCloudLinks.None, so none of them is linked. Each one
            // relates to the cloud only through its downloadedFrom record.
            return new LocalCourseCopies(CourseCloudLinks.None, local, Server);
        }

        /// <summary>The course id picked for one of the keys. Other keys pick nothing.</summary>
        public static string PickFor(string key)
        {
            // The cases compare against the key constants, so a null key or an unknown key falls
            // to default and picks nothing.
            switch (key)
            {
                case OnlinePublished: return "p0000000000000000000000000000001";
                case OnlineYours: return CedarId;
                default: return null;
            }
        }

        // ---------------- builders

        private static CourseSpec Copy(string name, string courseId, int revision, string publisher)
        {
            // The server on the download is ServerLabel(Server), not the raw server URL that the
            // listing and link use.
            return new CourseSpec
            {
                name = name,
                downloadedFrom = new CourseDownload
                {
                    server = CourseDownload.ServerLabel(Server),
                    courseId = courseId,
                    revision = revision,
                    publisher = publisher,
                    name = name,
                    downloadedUtc = new DateTime(2026, 9, 19, 18, 42, 0, DateTimeKind.Utc)
                }
            };
        }

        /// <summary>
        /// Owner defaults to empty, and a null owner is stored as empty too. Created and updated
        /// times are the same on every row.
        /// </summary>
        private static CloudCourseSummary Row(string id, string name, int holes, bool imported, int revision,
            long bytes, bool published, int downloads, string owner = "")
        {
            return new CloudCourseSummary
            {
                id = id,
                name = name,
                holes = holes,
                imported = imported,
                revision = revision,
                sizeBytes = bytes,
                published = published,
                downloads = downloads,
                ownerDisplayName = owner ?? string.Empty,
                createdUtc = new DateTime(2026, 9, 1, 12, 0, 0, DateTimeKind.Utc),
                updatedUtc = new DateTime(2026, 9, 21, 12, 0, 0, DateTimeKind.Utc)
            };
        }
    }
}
