/*
 * Holds the state behind the cloud course cards. CloudCourseRequest names the request a card is
 * waiting on, CloudCourseListing is a snapshot of one signed-in seat's cloud library, and
 * LocalCourseInputs joins a local course with that listing. A listing never changes in place after
 * it is built: Loading, Loaded, Failed and WithBusy each copy it through the private copy
 * constructor, change a few properties and return the new instance, so callers must keep the
 * returned value. NoSeat is one shared listing for when nobody is signed in. LocalCourseInputs
 * finds the linked cloud row only when the link is the player's own, is for the current server, is
 * in this seat's cloud and the listing has loaded.
 */
using System;
using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// Which request a course card is waiting on.
    /// </summary>
    public sealed class CloudCourseRequest
    {
        /// <summary>
        /// Null strings become empty, and negative bytes or revision are raised to 0; for example,
        /// bytes of -5 is stored as 0.
        /// </summary>
        public CloudCourseRequest(CloudCourseVerb verb, string courseName, string fileName, string courseId, long bytes = 0, int revision = 0)
        {
            Verb = verb;
            CourseName = courseName ?? string.Empty;
            FileName = fileName ?? string.Empty;
            CourseId = courseId ?? string.Empty;
            Bytes = Math.Max(0, bytes);
            Revision = Math.Max(0, revision);
        }

        public CloudCourseVerb Verb { get; }
        public string CourseName { get; }
        public string FileName { get; }
        public string CourseId { get; }
        public long Bytes { get; }
        public int Revision { get; }

        /// <summary>
        /// True when this request is about the course with the given file name or course id.
        /// </summary>
        public bool Concerns(string fileName, string courseId)
        {
            // An empty stored FileName never matches, so such a request can only match by course
            // id. The argument is trimmed and the stored name is compared as it is, ignoring case.
            if (FileName.Length > 0 && string.Equals(FileName, fileName?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The same rule applies to ids: an empty CourseId matches nothing.
            return CourseId.Length > 0 && string.Equals(CourseId, courseId?.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// What the game knows about the seat's courses in the cloud.
    /// </summary>
    public sealed class CloudCourseListing
    {
        /// <summary>
        /// One shared empty list serves the not-fetched and failed states.
        /// </summary>
        private static readonly IReadOnlyList<CloudCourseSummary> s_noCourses = Array.Empty<CloudCourseSummary>();

        /// <summary>
        /// Its empty AccountId makes HasSeat false, so Allows and IsFor both return false on it.
        /// </summary>
        public static readonly CloudCourseListing NoSeat = new(string.Empty, string.Empty, PlanTier.Free);

        private CloudCourseListing(string accountId, string displayName, PlanTier tier)
        {
            AccountId = accountId ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
            Tier = tier;
            State = CloudListState.NotFetched;
            Courses = s_noCourses;
            ErrorCode = string.Empty;
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// The copy shares the same Courses list. Each transition's object initializer then
        /// overwrites only the properties that change.
        /// </summary>
        private CloudCourseListing(CloudCourseListing from)
        {
            AccountId = from.AccountId;
            DisplayName = from.DisplayName;
            Tier = from.Tier;
            State = from.State;
            Courses = from.Courses;
            CourseLimit = from.CourseLimit;
            StorageLimitBytes = from.StorageLimitBytes;
            StorageUsedBytes = from.StorageUsedBytes;
            ErrorCode = from.ErrorCode;
            ErrorMessage = from.ErrorMessage;
            Busy = from.Busy;
        }

        /// <summary>Which seat these rows belong to.</summary>
        public string AccountId { get; }
        public string DisplayName { get; }
        public PlanTier Tier { get; }
        public CloudListState State { get; private set; }
        public IReadOnlyList<CloudCourseSummary> Courses { get; private set; }
        public int CourseLimit { get; private set; }
        public long StorageLimitBytes { get; private set; }
        public long StorageUsedBytes { get; private set; }
        public string ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary>What the screen is waiting on here, if anything.</summary>
        public CloudCourseRequest Busy { get; private set; }

        /// <summary>True when this listing belongs to a signed-in seat.</summary>
        public bool HasSeat => AccountId.Length > 0;

        public bool Allows(PlanFeature feature)
        {
            // Without a seat no feature is allowed, whatever the tier.
            return HasSeat && PlanRules.Allows(Tier, feature);
        }

        /// <summary>True when this listing is for the given seat.</summary>
        public bool IsFor(string accountId)
        {
            // AccountId was already trimmed in ForSeat, so only the argument is trimmed here
            // before the case-insensitive comparison.
            return HasSeat && !string.IsNullOrWhiteSpace(accountId)
                && string.Equals(AccountId, accountId.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        public CloudCourseSummary Find(string courseId)
        {
            // A blank id returns null without scanning the rows.
            if (string.IsNullOrWhiteSpace(courseId))
            {
                return null;
            }

            foreach (CloudCourseSummary row in Courses)
            {
                // The first matching row wins. The stored row.id is compared untrimmed against the
                // trimmed query.
                if (row != null && string.Equals(row.id, courseId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return row;
                }
            }

            return null;
        }

        public static CloudCourseListing ForSeat(string accountId, string displayName, PlanTier tier)
        {
            // A blank account id returns the shared NoSeat, which drops the given name and tier.
            return string.IsNullOrWhiteSpace(accountId) ? NoSeat : new CloudCourseListing(accountId.Trim(), displayName, tier);
        }

        public static CloudCourseListing ForSeat(CloudSeat seat)
        {
            // A null or signed-out seat also gives NoSeat.
            return seat != null && seat.IsSignedIn
                ? ForSeat(seat.AccountId, seat.DisplayName, seat.Tier)
                : NoSeat;
        }

        public CloudCourseListing Loading()
        {
            // The previous Courses stay visible while loading; only the error fields are cleared.
            return new CloudCourseListing(this) { State = CloudListState.Loading, ErrorCode = string.Empty, ErrorMessage = string.Empty };
        }

        public CloudCourseListing Loaded(CloudCourseList list)
        {
            // Null rows are dropped and the rows go into a new list, so the listing never holds
            // the caller's list.
            var courses = new List<CloudCourseSummary>();
            if (list?.courses != null)
            {
                foreach (CloudCourseSummary row in list.courses)
                {
                    if (row != null)
                    {
                        courses.Add(row);
                    }
                }
            }

            return new CloudCourseListing(this)
            {
                State = CloudListState.Loaded,
                Courses = courses,
                CourseLimit = list?.courseLimit ?? 0,
                StorageLimitBytes = list?.storageLimitBytes ?? 0,
                StorageUsedBytes = list?.storageUsedBytes ?? 0,
                ErrorCode = string.Empty,
                ErrorMessage = string.Empty
            };
        }

        public CloudCourseListing Failed(string errorCode, string errorMessage)
        {
            // Failed empties Courses but keeps the limits, usage and Busy from before.
            return new CloudCourseListing(this) { State = CloudListState.Failed, Courses = s_noCourses, ErrorCode = errorCode ?? string.Empty, ErrorMessage = errorMessage ?? string.Empty };
        }

        public CloudCourseListing WithBusy(CloudCourseRequest request)
        {
            // Only Busy changes; passing null sets Busy back to null.
            return new CloudCourseListing(this) { Busy = request };
        }
    }

    /// <summary>
    /// Everything one screen needs to draw a card: the installed copy's name, where it was
    /// downloaded from, its cloud link, the server, and the seat's listing.
    /// </summary>
    public sealed class LocalCourseInputs
    {
        public LocalCourseInputs(bool cloudConfigured, bool builtIn, string courseName, CourseDownload downloadedFrom, CourseCloudLink link, string serverUrl, CloudCourseListing listing)
        {
            CloudConfigured = cloudConfigured;
            BuiltIn = builtIn;
            CourseName = courseName ?? string.Empty;
            // FileName is worked out from the course name by CourseStore, and IsBusy matches
            // requests against it.
            FileName = CourseStore.FileNameFor(CourseName);
            DownloadedFrom = downloadedFrom;
            Link = link;
            // The stored Server is the CourseCloudLinks.NormalizeServer form, and LinkedRow passes
            // it to Link.IsFor.
            Server = CourseCloudLinks.NormalizeServer(serverUrl);
            // A null listing becomes NoSeat, so Listing is never null.
            Listing = listing ?? CloudCourseListing.NoSeat;
        }

        public bool CloudConfigured { get; }
        public bool BuiltIn { get; }
        public string CourseName { get; }
        public string FileName { get; }
        public CourseDownload DownloadedFrom { get; }
        public CourseCloudLink Link { get; }
        public string Server { get; }
        public CloudCourseListing Listing { get; }

        /// <summary>The library row the next save or delete of this course acts on.</summary>
        public CloudCourseSummary LinkedRow
        {
            get
            {
                // Returns null if any condition fails. The null check on Link comes first so the
                // later calls are made only on a real link.
                if (Link == null || !Link.IsMine || !Link.IsFor(Server) || !Link.IsInCloudOf(Listing.AccountId)
                    || Listing.State != CloudListState.Loaded)
                {
                    return null;
                }

                return Listing.Find(Link.courseId);
            }
        }

        /// <summary>
        /// The link this machine can act on: a linked cloud row with a saved revision stands behind it.
        /// </summary>
        public CourseCloudLink UsableLink
        {
            get
            {
                CloudCourseSummary row = LinkedRow;
                // A row whose revision is 0 or lower yields no usable link, even though LinkedRow
                // found it.
                return row != null && row.revision > 0 ? Link : null;
            }
        }

        /// <summary>True while the request this card is waiting on concerns this course.</summary>
        public bool IsBusy => Listing.Busy != null && Listing.Busy.Concerns(FileName, Link?.courseId);
    }
}
