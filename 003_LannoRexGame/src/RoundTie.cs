using System;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// The promise a round makes before a single shot is saved: this round is of THIS file, and everyone
    /// who joins it had better have the same one.
    /// </summary>
    /// <remarks>
    /// Without it a round is tied to the COURSE NAME, which any other file can carry. With it, "is this
    /// the same course?" becomes "are these the same file".
    /// </remarks>
    public sealed class RoundTie
    {
        public RoundTie(string courseName, string courseId, string sha256)
        {
            // Nulls become empty strings so the Length and Ordinal checks below never meet null.
            CourseName = courseName ?? string.Empty;
            CourseId = courseId ?? string.Empty;
            Sha256 = sha256 ?? string.Empty;
        }

        public string CourseName { get; }
        public string CourseId { get; }
        public string Sha256 { get; }

        /// <summary>
        /// The tie for THIS course, for a round about to start on it — or <c>null</c> when there is no
        /// server, no courses folder, or no unchanged cloud link for the course. A round without a tie is
        /// still played and kept — the game must always run offline.
        /// </summary>
        public static RoundTie ForRound(CourseSpec course, string coursesFolder, string serverUrl)
        {
            // Any of a missing course, blank server or blank folder gives no tie, and the round
            // plays untied.
            if (course == null || CourseCloudLinks.NormalizeServer(serverUrl).Length == 0
                || string.IsNullOrWhiteSpace(coursesFolder)) return null;
            return For(course, CourseCloudLinks.Load(coursesFolder), serverUrl);
        }

        public static RoundTie For(CourseSpec course, CourseCloudLinks links, string serverUrl)
        {
            if (course == null) return null;
            // The file name is derived from the course name here; callers that know the real file
            // should use the overload taking it.
            return For(course, CourseStore.FileNameFor(course.name), links, serverUrl);
        }

        /// <summary>
        /// The tie for the file the course was loaded from — the TRUTH, not a guess from its name: the
        /// library's name for a file can disagree with what's in it (two names that slug the same), and
        /// "the file it came from" is the one thing every join must be measured against.
        /// </summary>
        public static RoundTie For(CourseSpec course, string fileName, CourseCloudLinks links, string serverUrl)
        {
            if (course == null || links == null) return null;

            CourseCloudLink link = links.Find(fileName, serverUrl);
            // A link with no course id or no local hash cannot prove anything, so no tie.
            if (link == null || string.IsNullOrWhiteSpace(link.courseId) || string.IsNullOrEmpty(link.localSha256)) return null;
            // The course's current fingerprint must still match the link; an edited file gives no
            // tie.
            if (!link.IsUnchanged(CourseStore.Fingerprint(course))) return null;

            // The tie carries the cloud hash, not the local one checked above.
            return new RoundTie(course.name, link.courseId, link.cloudSha256);
        }

        /// <summary>Whether this tie is for the course of that name.</summary>
        public bool AppliesTo(string courseName)
        {
            // Ordinal: a difference in case alone is a different course.
            return string.Equals(CourseName, courseName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Stamps a round with the tie of the course it is on. The id and the hash are made only when the
        /// round's course name is the course the tie is for — a round stamped with somebody else's id
        /// would fail every join's check.
        /// </summary>
        public static void Stamp(RoundSubmission round, RoundTie tie)
        {
            if (round == null) return;

            // An empty id counts as no tie, so a round is stamped only with a real id on its own
            // course.
            bool applies = tie != null && tie.CourseId.Length > 0 && tie.AppliesTo(round.courseName);
            round.courseId = applies ? tie.CourseId : null;
            // When it doesn't apply, the id becomes null but the hash an empty string.
            round.courseSha256 = applies ? tie.Sha256 : string.Empty;
        }
    }
}
