using System;
using LannoRex.Cloud;

namespace LannoRex.Game {
    /// <summary>The one decision behind a save button: which write the edit would amount to, read from the saved record and the fetched
    /// list of what the name belongs to. <see cref="LocalCourseInputs"/> makes the call; this is the rule itself.</summary>
    public sealed class SaveRequest {
        SaveRequest(string courseName, string owner, string courseId, int replacesRevision, int linkRevision, bool linked, SaveConfirm confirm, CloudCourseSummary row) {
            CourseName = courseName ?? string.Empty;
            Owner = owner ?? string.Empty;
            CourseId = string.IsNullOrWhiteSpace(courseId) ? null : courseId.Trim();
            ReplacesRevision = Math.Max(0, replacesRevision);
            LinkRevision = Math.Max(0, linkRevision);
            Linked = linked;
            Confirm = confirm;
            Row = row;
        }

        public string CourseName { get; }
        public string Owner { get; }
        public string CourseId { get; }
        public int ReplacesRevision { get; }
        public int LinkRevision { get; }
        public bool Linked { get; }
        public SaveConfirm Confirm { get; }
        public CloudCourseSummary Row { get; }

        /// <summary>An update of a course players already have — the cases a player's replay hangs off.</summary>
        public bool Published => Row != null && Row.published;

        /// <summary>Whether this write would replace the whole course, which is the bit its credit has to be told about.</summary>
        public bool NeedsCredit => Published;

        /// <summary>What the second tap of <i>Arm</i> shows instead of saying its name, when its meaning was already stated above the buttons.</summary>
        public string ArmLabel {
            get {
                switch (Confirm) {
                    case SaveConfirm.ReplaceClash: return CloudCourseNotes.Armed("REPLACE");
                    case SaveConfirm.UpdatePublished: return CloudCourseNotes.Armed("UPDATE PUBLISHED");
                    case SaveConfirm.ReplaceNewer: return CloudCourseNotes.Armed("REPLACE VERSION " + ReplacesRevision);
                    default: return string.Empty;
                }
            }
        }

        /// <summary>Saying what this write is about to do, in the courses found here and in the hole card's Delete — an update of a
        /// published course counts as replacing users' course, and <see cref="Unconfirmed"/> collapses it afterwards, so this is the
        /// write's one chance to be asked about. Dynamic, so it reads what the write actually is and never lags behind it.</summary>
        public string ArmNote {
            get {
                var published = Published ? " " + CloudCourseNotes.UpdatePublishedArm(CourseName) : string.Empty;
                switch (Confirm) {
                    case SaveConfirm.ReplaceClash: return CloudCourseNotes.ClashArm(Owner, Row?.name ?? CourseName, Row?.revision ?? 0) + published;
                    case SaveConfirm.UpdatePublished: return CloudCourseNotes.UpdatePublishedArm(CourseName);
                    case SaveConfirm.ReplaceNewer: return CloudCourseNotes.ReplaceNewerArm(ReplacesRevision) + published;
                    default: return string.Empty;
                }
            }
        }

        /// <summary>The write to make from this screen's current record and list. Reached with the list loaded and current; a saved
        /// name that didn't load leaves <i>Save</i> disabled, so a clash is read from a list that is actually there and can never appear
        /// because it simply hadn't arrived.</summary>
        public static SaveRequest For(LocalCourseInputs inputs) {
            if (inputs == null) throw new ArgumentNullException(nameof(inputs));
            return For(inputs.CourseName, inputs.UsableLink, inputs.Listing);
        }

        /// <summary>The write to make, and whatever is already decided about asking. The edit is taken as changed whenever the
        /// match isn't provably this course as it stands — its own link reads a revision a newer publish or a different account has
        /// since passed, so a delete behind the saved record lands here as well. The course can be gone from the list without its
        /// delete having been asked for: the account passed, or the fetch refused (empty list, not unknown), and the write behind a
        /// save button is by construction an update, never a recreation. <see cref="CloudCourseLibrary.WhySaveRefused"/> still
        /// refuses a deleted course and a fetch that gave up. <paramref name="usableLink"/> is the stored link the saved revision
        /// reads from, the course's own ID required on top of <see cref="CourseCloudLinks.LinkFor"/>'s server and digest tests.</summary>
        public static SaveRequest For(string courseName, CourseCloudLink usableLink, CloudCourseListing listing) {
            listing = listing ?? CloudCourseListing.NoSeat;
            var owner = listing.DisplayName;
            // The round's own link is only trusted against a list that actually loaded; otherwise
            // the save falls through to the name test, which also needs a loaded list.
            var mine = usableLink != null && listing.State == CloudListState.Loaded ? listing.Find(usableLink.courseId) : null;
            if (mine != null && mine.revision > 0) {
                // The backstop for a save raced from another machine, and the way back to a publish the link missed.
                if (mine.revision > usableLink.revision) return new SaveRequest(courseName, owner, mine.id, mine.revision, usableLink.revision, true, SaveConfirm.ReplaceNewer, mine);
                // Same revision on both sides: a plain update, asked about only when players
                // already have the course.
                return new SaveRequest(courseName, owner, mine.id, usableLink.revision, usableLink.revision, true, mine.published ? SaveConfirm.UpdatePublished : SaveConfirm.None, mine);
            }
            var clash = ClashIn(listing, courseName);
            // No entry of its own and no name clash: a fresh create with no id and revision 0.
            if (clash == null) return new SaveRequest(courseName, owner, null, 0, 0, false, SaveConfirm.None, null);
            // LinkRevision stays 0 here, which Unconfirmed relies on to tell a clash from the
            // course's own update.
            return new SaveRequest(courseName, owner, clash.id, clash.revision, 0, false, SaveConfirm.ReplaceClash, clash);
        }

        /// <summary>The write with its decision cleared, once the open write has answered: a replacement stands on its own record and
        /// collapses to an update (<see cref="CloudCourseLibrary.ShouldCollapseReplacement"/> is the rule), and a clash collapses to a
        /// create only for a save never there before, left with the current revision so its retry finds its own work waiting.</summary>
        public SaveRequest Unconfirmed() {
            // These two have nothing to collapse, so the same request comes back unchanged.
            if (Confirm == SaveConfirm.None || Confirm == SaveConfirm.UpdatePublished) return this;
            if (!Linked) return new SaveRequest(CourseName, Owner, null, 0, 0, false, SaveConfirm.None, null);
            // A linked replacement falls back to its own link's revision, for example ReplaceNewer
            // at 5 on link 3 becomes an update at revision 3.
            return new SaveRequest(CourseName, Owner, CourseId, LinkRevision, LinkRevision, true, SaveConfirm.None, Row);
        }

        /// <summary>What a save refused with a conflict is said to be — about a newer save somewhere, not a name clash, when the course
        /// shows one, and plainly about the name clash for a save never there before.</summary>
        public string ConflictNote(CloudCourseSummary freshRow, string serverMessage) {
            if (!Linked) return CloudCourseNotes.ClashConflict(Owner, CourseName);
            // A linked save that finds a live row is described as a newer save made elsewhere,
            // quoting both revisions.
            if (freshRow != null && freshRow.revision > 0) return CloudCourseNotes.NewerConflict(CourseName, freshRow.revision, LinkRevision);
            if (!string.IsNullOrWhiteSpace(serverMessage)) return serverMessage;
            return CloudCourseNotes.ClashConflict(Owner, CourseName);
        }

        /// <summary>The list's entry for a name belonging to someone else — case and whitespace ignored, the rule the server's names index
        /// enforces, and a bare name only, since a link's course belongs to whoever it names.</summary>
        static CloudCourseSummary ClashIn(CloudCourseListing listing, string courseName) {
            if (listing.State != CloudListState.Loaded) return null;
            var wanted = CourseNames.Normalize(courseName);
            // A name that normalizes to empty can never clash.
            if (wanted.Length == 0) return null;
            foreach (var candidate in listing.Courses) {
                // Rows at revision 0 are skipped, so only entries that carry a revision count as a
                // taken name.
                if (candidate != null && candidate.revision > 0 && string.Equals(CourseNames.Normalize(candidate.name), wanted, StringComparison.Ordinal)) return candidate;
            }
            return null;
        }
    }
}
