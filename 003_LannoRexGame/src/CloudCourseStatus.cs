using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// The words and buttons under the course player's cloud rows.
    ///
    /// A course has three existences and the player has to be able to tell which one is on
    /// screen: the copy on this machine (<see cref="CourseCloudLink"/>), the copy in the
    /// account's cloud (<see cref="CloudCourseListing"/>), and the copy someone else published.
    /// When the cloud cannot be reached the rows say so and fall back to what they know.
    ///
    /// Everything here is derived. <see cref="ForPublished"/> and <see cref="ForOwn"/> read a
    /// listing and the copies on disk and give back words; the chooser stores what it is told
    /// and draws the result.
    /// </summary>
    public static class CloudCourseStatus
    {
        /// <summary>Every way the cloud's two course lists can come back empty.</summary>
        public const string CantReach = "The game can't reach the cloud. Courses on this machine still play.";
        public const string SignInToFind =
            "Sign in to find courses other players have published: PLAYERS or ACCOUNT, from the menu. "
            + "Courses on this machine play without an account.";
        public const string Looking = "Looking…";
        public const string CloudBusy = "The cloud is busy. Try again in a minute.";

        private const string Dot = "   ·   ";
        private const string ProseDot = " · ";

        /// <summary>One published course as the list should draw it.</summary>
        public static OnlineCourseView ForPublished(
            CloudCourseSummary course, CloudCourseListing own, LocalCourseCopies copies)
        {
            if (course == null) return NothingSelected;
            own = own ?? CloudCourseListing.NoSeat;
            copies = copies ?? LocalCourseCopies.None;

            // While the account's list is loaded, membership in it alone decides ownership.
            // Otherwise it falls back on the course's owner id or a link this machine saved under
            // the same account, and without a seat nothing is yours.
            bool yours = own.State == CloudListState.Loaded
                ? own.Find(course.id) != null
                : own.HasSeat && (IsOwnedBy(course, own.AccountId) || copies.IsInCloudOf(course.id, own.AccountId));

            // Only a copy recorded in its own file, or one saved under this account while the
            // course is yours, may be offered for replacement. Downloads known only from a link
            // are left out here.
            LocalCourseCopy here = copies.FindUpdatable(course.id, yours);
            // StateOf calls a copy Same whenever its revision is not below the course's, so a copy
            // ahead of the cloud also reads as Same.
            LocalCopyState state = StateOf(here, course);
            // With no updatable copy, any copy on this machine that is already up to date
            // still counts as the course being here.
            if (state == LocalCopyState.None && StateOf(copies.Find(course.id), course) == LocalCopyState.Same)
            {
                // Find looks at every kind of copy, so the row can say the course is here even
                // when none of its copies may be replaced.
                here = copies.Find(course.id);
                state = LocalCopyState.Same;
            }

            List<string> tags = new List<string>();
            CloudTagTone tone = CloudTagTone.Plain;
            if (yours) tags.Add("YOURS");
            if (state == LocalCopyState.Same) tags.Add("ON THIS MACHINE");
            else if (state == LocalCopyState.Older)
            {
                // The Warn tone goes only with the newer-version tag. Every other tag set stays
                // Plain.
                tags.Add("NEWER THAN YOUR COPY (VERSION " + course.revision + ")");
                tone = CloudTagTone.Warn;
            }

            string line = "VERSION " + course.revision + Dot + Downloads(course.downloads) + Dot
                          + Bytes(course.sizeBytes);

            // The course counts as lapsed only when it is yours, not already here, and the plan no
            // longer allows online courses. A copy already on this machine still shows normally.
            bool lapsed = yours && state != LocalCopyState.Same && !own.Allows(PlanFeature.CloudCourses);
            string body = PublishedDetail(course, course.ownerDisplayName,
                lapsed ? " It is yours: getting it back needs the full game." : string.Empty);
            // Every button is disabled without a seat, but it is still drawn, so the row keeps its
            // shape when signed out.
            bool play = own.HasSeat;

            if (state == LocalCopyState.Same)
            {
                // SHOW stays visible even when lapsed, because nothing has to be fetched to show a
                // copy that is already here.
                return Row(course, yours, here, state, tags, tone, line,
                    OnlineCourseAction.Show, "SHOW", visible: true, enabled: play, body: body);
            }

            if (state == LocalCopyState.Older)
            {
                string arm = "This replaces your copy of " + Named(course.name, "this course")
                             + " with version " + course.revision
                             + ", including anything changed on this machine (trees, scenery).";
                // Replacing a copy takes two presses. The arm label and note are what the first
                // press shows.
                return Row(course, yours, here, state, tags, tone, line,
                    OnlineCourseAction.UpdateCopy, "UPDATE MY COPY", visible: !lapsed,
                    enabled: play && !lapsed, armLabel: "REPLACE MY COPY? PRESS AGAIN", armNote: arm, body: body);
            }

            // A published course not on this machine falls through to here. A lapsed owner gets no
            // button at all rather than a disabled one.
            return Row(course, yours, here, state, tags, tone, line,
                OnlineCourseAction.Download, "DOWNLOAD", visible: !lapsed, enabled: play && !lapsed, body: body);
        }

        /// <summary>
        /// One course the account keeps in its own cloud. This list is the account's to
        /// manage, so besides showing, fetching or downloading it offers unpublishing and
        /// deletion.
        /// </summary>
        public static OnlineCourseView ForOwn(
            CloudCourseSummary course, CloudCourseListing own, LocalCourseCopies copies)
        {
            if (course == null) return NothingSelected;
            own = own ?? CloudCourseListing.NoSeat;

            // saves gates fetching and downloading, while play (a seat) gates showing,
            // unpublishing and deleting. A downgraded account can therefore still tidy its cloud.
            bool saves = own.Allows(PlanFeature.CloudCourses);
            bool play = own.HasSeat;
            // Withdrawing stays possible after a downgrade: hiding a course is the one edit
            // the plan does not gate.
            bool unpublish = course.published && play;
            string line = course.published ? "PUBLISHED" + Dot + Downloads(course.downloads) : "PRIVATE";
            string detail = Lapsed(own);
            string owner = Named(own.DisplayName, "this account");

            // A revision of zero or less marks a row whose upload never finished.
            if (course.revision <= 0)
            {
                // The row exists but no upload ever finished. It still counts toward the
                // account's course limit, so it must be deletable here.
                int limit = own.CourseLimit > 0 ? own.CourseLimit : 50;
                string unfinished = Lines(detail,
                    "Its upload never arrived, and it still counts toward your " + limit
                    + ". Save the course again from the machine that has it, or delete it.");
                // No primary action is offered for an unfinished upload. Only unpublishing and
                // deletion remain, so the row can be cleared.
                return Row(course, yours: true, copy: null, LocalCopyState.None,
                    new[] { "UPLOAD DID NOT FINISH" }, CloudTagTone.Warn, line,
                    OnlineCourseAction.None, string.Empty, visible: false, enabled: false,
                    body: unfinished, canUnpublish: unpublish, canDelete: play);
            }

            // copies may be null here, and it is treated as nothing on this machine.
            LocalCourseCopy here = (copies ?? LocalCourseCopies.None).Find(course.id);
            LocalCopyState state = StateOf(here, course);
            string cloudLine = "VERSION " + course.revision + Dot + line + Dot + Bytes(course.sizeBytes);
            string about = course.published
                ? PublishedDetail(course, owner, string.Empty)
                : "It is in " + owner + "'s cloud as version " + course.revision + " and not published."
                  + Credit(course);
            string body = Lines(detail, about);

            if (state == LocalCopyState.Same)
            {
                return Row(course, yours: true, here, state, new[] { "ON THIS MACHINE" }, CloudTagTone.Plain,
                    cloudLine, OnlineCourseAction.Show, "SHOW", visible: true, enabled: play,
                    body: body, canUnpublish: unpublish, canDelete: play);
            }

            if (state == LocalCopyState.Older)
            {
                string label = "GET VERSION " + course.revision;
                // here is non-null in this branch, because Older needs a copy. The copy's own name
                // wins over the cloud's name, and "copy" is the fallback when both are blank.
                string arm = "This replaces this machine's " + Named(here.CourseName.Length > 0
                                 ? here.CourseName
                                 : course.name, "copy") + " with version " + course.revision
                             + " from your cloud. The file it replaces is kept once as a .bak backup.";
                return Row(course, yours: true, here, state,
                    new[] { "NEWER THAN THIS MACHINE'S (VERSION " + course.revision + ")" }, CloudTagTone.Warn,
                    cloudLine, OnlineCourseAction.GetVersion, label, visible: saves, enabled: saves,
                    armLabel: "REPLACE THIS COPY? PRESS AGAIN", armNote: arm,
                    body: body, canUnpublish: unpublish, canDelete: play);
            }

            // Whatever copy exists for a course with no copy state, the row reports none and
            // carries no copy.
            return Row(course, yours: true, copy: null, LocalCopyState.None, new[] { "NOT ON THIS MACHINE" },
                CloudTagTone.Plain, cloudLine, OnlineCourseAction.Download, "DOWNLOAD",
                visible: saves, enabled: saves, body: body, canUnpublish: unpublish, canDelete: play);
        }

        /// <summary>
        /// The row's own details as one line of facts: what the course is, not what its
        /// listing says about it.
        /// </summary>
        public static string Facts(CloudCourseSummary course, DistanceUnit unit)
        {
            if (course == null) return string.Empty;

            List<string> parts = new List<string>();
            if (course.imported) parts.Add("MAP DATA");
            // Zero holes reads "0 HOLES". Only exactly one takes the singular.
            parts.Add(course.holes + (course.holes == 1 ? " HOLE" : " HOLES"));
            // Par and length are left out when zero or less, instead of printing "PAR 0".
            if (course.par > 0) parts.Add("PAR " + course.par);
            if (course.lengthMeters > 0d) parts.Add(TeeLabels.Length(course.lengthMeters, unit));
            if (!string.IsNullOrWhiteSpace(course.ownerDisplayName))
                parts.Add("BY " + course.ownerDisplayName.Trim().ToUpperInvariant());

            return string.Join(Dot, parts);
        }

        /// <summary>
        /// What a published course's listing says about how it came about, with the credit
        /// for a course built from map data when the listing carries one.
        /// </summary>
        public static string PublishedDetail(CloudCourseSummary course, string publisher, string addition = null)
        {
            if (course == null) return string.Empty;

            string by = Named(publisher, "a player");
            string version = " (version " + course.revision + ").";
            // A null addition is treated as empty, so the sentence never ends in an empty value.
            addition = addition ?? string.Empty;

            if (!course.imported)
                return "It was designed in Home Nine by " + by + version + addition;

            // An imported course whose listing has no credit text promises the credit once the
            // course is on this machine, rather than leaving it out silently.
            if (string.IsNullOrWhiteSpace(course.attribution))
                return "It was published by " + by + version
                       + " It is a real course from map data: its credit comes with the course"
                       + " and is shown once it is on this machine." + addition;

            // The credit goes on its own line after the sentence and any addition.
            return "It was published by " + by + version
                   + " It was built from public map data by a player, not by the club." + addition
                   + "\n" + course.attribution.Trim();
        }

        /// <summary>
        /// The status line for the Online courses panel: the published list, or why it is
        /// empty.
        /// </summary>
        public static string PublishedStatus(CloudCourseListing results, string query)
        {
            // The sign-in message takes priority over every list state. Without a seat, a stale
            // failure or loading state is never shown.
            if (results == null || !results.HasSeat) return SignInToFind;
            if (results.State == CloudListState.NotFetched || results.State == CloudListState.Loading)
                return Looking;
            if (results.State == CloudListState.Failed) return Failure(results);

            // A null query counts as empty, and surrounding spaces are ignored both for the choice
            // of wording and in the quoted text.
            string asked = (query ?? string.Empty).Trim();
            if (results.Courses.Count == 0)
            {
                return asked.Length == 0
                    ? "Nobody has published a course on this server yet."
                    : "No published course is called anything like \"" + asked
                      + "\". Search looks at course names only.";
            }

            return asked.Length == 0
                ? "These are the 50 most recently changed. Search by name to find others."
                : "These are the published courses called anything like \"" + asked
                  + "\". Search looks at course names only.";
        }

        /// <summary>The status line for the Your cloud card's list.</summary>
        public static string YourCloudStatus(CloudCourseListing own)
        {
            if (own == null || !own.HasSeat) return SignInToFind;
            if (own.State == CloudListState.NotFetched || own.State == CloudListState.Loading) return Looking;
            if (own.State == CloudListState.Failed) return Failure(own);
            // A loaded list with courses needs no status line, so the empty string means the rows
            // speak for themselves.
            if (own.Courses.Count > 0) return string.Empty;

            string who = Named(own.DisplayName, "This account");
            // An empty list on an account without the plan explains the plan instead of inviting a
            // save that would not be allowed.
            if (!own.Allows(PlanFeature.CloudCourses))
                return PlanRules.Explain(PlanFeature.CloudCourses) + " " + who + " hasn't bought it yet.";
            return "There is nothing in " + Named(own.DisplayName, "this account")
                   + "'s cloud yet. Pick one of your courses and press SAVE TO CLOUD.";
        }

        /// <summary>A caveat under the Your cloud card's title (one line, blank when fine).</summary>
        public static string YourCloudDetail(CloudCourseListing own)
        {
            return Lapsed(own);
        }

        /// <summary>
        /// The card's opening line: whose cloud it is and, once the list is loaded, how many
        /// courses and how much storage it holds against the account's limits.
        /// </summary>
        public static string YourCloudHeader(CloudCourseListing own)
        {
            // With no seat there is no header at all, not even the plain title.
            if (own == null || !own.HasSeat) return string.Empty;

            string line = string.IsNullOrWhiteSpace(own.DisplayName)
                ? "YOUR CLOUD"
                : own.DisplayName.Trim().ToUpperInvariant() + "'S CLOUD";
            // The counts and storage are added only once the list is loaded. While it is loading
            // or has failed, the header is just the name.
            if (own.State != CloudListState.Loaded) return line;

            int held = own.Courses.Count;
            // With a positive limit the count reads "3 OF 10 COURSES". Without one it is a bare
            // count with singular or plural.
            line += Dot + (own.CourseLimit > 0 ? held + " OF " + own.CourseLimit + " COURSES" : held + (held == 1 ? " COURSE" : " COURSES"));
            line += Dot + Bytes(own.StorageUsedBytes)
                    + (own.StorageLimitBytes > 0 ? " OF " + Bytes(own.StorageLimitBytes) : string.Empty);
            return line;
        }

        // ------------------------------------------------------------------- disk rows

        private static bool IsOwnedBy(CloudCourseSummary course, string accountId)
        {
            // Both ids must be non-blank. Two blank ids never match, and the comparison ignores
            // case and surrounding spaces.
            return !string.IsNullOrWhiteSpace(course.ownerId)
                   && !string.IsNullOrWhiteSpace(accountId)
                   && string.Equals(course.ownerId.Trim(), accountId.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static LocalCopyState StateOf(LocalCourseCopy copy, CloudCourseSummary course)
        {
            if (copy == null) return LocalCopyState.None;
            // A strictly lower local revision is Older. An equal or higher one is Same.
            return copy.Revision < course.revision ? LocalCopyState.Older : LocalCopyState.Same;
        }

        private static OnlineCourseView Row(
            CloudCourseSummary course, bool yours, LocalCourseCopy copy, LocalCopyState local,
            IReadOnlyList<string> tags, CloudTagTone tone, string line,
            OnlineCourseAction primary, string label, bool visible, bool enabled,
            string armLabel = null, string armNote = null, string body = null,
            bool canUnpublish = false, bool canDelete = false)
        {
            return new OnlineCourseView(course, yours, copy, local, tags, tone, line, primary, label,
                visible, enabled, armLabel, armNote, canUnpublish, canDelete, body);
        }

        private static string Failure(CloudCourseListing listing)
        {
            // The two known error codes get the game's own wording. Any other failure shows the
            // server's message, and a generic line when that is blank.
            if (listing.ErrorCode == "unreachable") return CantReach;
            if (listing.ErrorCode == "too_many_requests") return CloudBusy;
            if (!string.IsNullOrWhiteSpace(listing.ErrorMessage)) return listing.ErrorMessage.Trim();
            return "The game couldn't check the cloud.";
        }

        private static string Lapsed(CloudCourseListing own)
        {
            // The caveat appears only for a loaded, non-empty list whose plan lacks online
            // courses. An empty or unloaded list says nothing about lapsing.
            if (own == null || !own.HasSeat || own.State != CloudListState.Loaded || own.Courses.Count == 0
                || own.Allows(PlanFeature.CloudCourses))
                return string.Empty;
            return Named(own.DisplayName, "This account")
                   + " no longer owns the full game, so its courses online can't be opened. You can still delete them.";
        }

        private static string Credit(CloudCourseSummary course)
        {
            // Credit text is used only for imported courses, and it goes on a new line so it sits
            // apart from the sentence before it.
            if (!course.imported || string.IsNullOrWhiteSpace(course.attribution)) return string.Empty;
            return "\n" + course.attribution.Trim();
        }

        private static string Lines(string first, string second)
        {
            // When either side is empty, the result joins nothing and adds no stray newline.
            if (string.IsNullOrEmpty(first)) return second ?? string.Empty;
            return string.IsNullOrEmpty(second) ? first : first + "\n" + second;
        }

        // ------------------------------------------------------------------- the cloud row

        /// <summary>
        /// <paramref name="zone"/> is the zone "Downloaded ..." lines are written in: this
        /// machine's own when the chooser did not give one.
        /// </summary>
        public static CloudRowView ForLocal(LocalCourseInputs inputs, TimeZoneInfo zone = null)
        {
            // Built-in courses, a null input and an unconfigured cloud all hide the row entirely.
            if (inputs == null || !inputs.CloudConfigured || inputs.BuiltIn)
                return new CloudRowView(CloudRowCase.Hidden, string.Empty, string.Empty, string.Empty, null, null);

            CloudCourseListing own = inputs.Listing;
            // An expired or missing sign-in reported as a failure is shown as a sign-in prompt,
            // not as a retryable error.
            if (!own.HasSeat || SignInEnded(own))
            {
                return new CloudRowView(CloudRowCase.SignIn, "CLOUD",
                    "SIGN IN TO KEEP COURSES IN THE CLOUD: PLAYERS OR ACCOUNT, FROM THE MENU.",
                    string.Empty, null, null);
            }

            string title = RowTitle(own);
            if (own.State == CloudListState.NotFetched || own.State == CloudListState.Loading)
            {
                return new CloudRowView(CloudRowCase.Checking, title, "CHECKING YOUR CLOUD…",
                    string.Empty, null, null);
            }

            if (own.State == CloudListState.Failed)
            {
                // An unreachable cloud leaves the note empty, because the caption already says so.
                // Rate limiting gets the busy line, and other errors show the server's message.
                bool cantReach = own.ErrorCode == "unreachable";
                string info = cantReach
                    ? string.Empty
                    : own.ErrorCode == "too_many_requests" ? CloudBusy : own.ErrorMessage;
                return new CloudRowView(CloudRowCase.CheckFailed, title,
                    cantReach ? "THE GAME CAN'T REACH THE CLOUD."
                              : "THE GAME COULDN'T CHECK YOUR CLOUD.", info,
                    new[] { new CloudRowButton(CloudRowAction.Retry, "RETRY", enabled: true) }, null);
            }

            // The settled view is built first, even while busy, so the frozen row offers exactly
            // the buttons it will offer once the request ends.
            CloudRowView settled = Settled(inputs, title, zone);
            if (!inputs.IsBusy) return settled;

            // One request at a time: every other button freezes and the row says what is
            // going on.
            List<CloudRowButton> frozen = new List<CloudRowButton>();
            foreach (CloudRowButton button in settled.Buttons)
                frozen.Add(new CloudRowButton(button.Action, button.Label, enabled: false));
            return new CloudRowView(CloudRowCase.Busy, title, Working(own.Busy), string.Empty, frozen, settled.Row);
        }

        /// <summary>
        /// The tag a course gets in the local lists, derived from the same link the cloud row
        /// itself reads.
        /// </summary>
        public static string ListTag(LocalCourseInputs inputs, out CloudTagTone tone)
        {
            tone = CloudTagTone.Plain;
            // Built-in courses never get a tag, whether or not the cloud is configured.
            if (inputs == null || inputs.BuiltIn) return string.Empty;

            // A downloaded course gets its own kind of tag, ahead of the link checks below.
            if (inputs.DownloadedFrom != null)
                return "FROM " + Upper(inputs.DownloadedFrom.publisher, "A PLAYER");

            if (!inputs.CloudConfigured) return string.Empty;

            CourseCloudLink link = inputs.UsableLink;
            CloudCourseSummary row = inputs.LinkedRow;
            // A tag needs both the usable link and the cloud row it points at. Either one missing
            // gives no tag.
            if (link == null || row == null) return string.Empty;

            // A newer cloud revision outranks the published tag. A published course with a newer
            // cloud copy shows the warning instead.
            if (row.revision > link.revision)
            {
                tone = CloudTagTone.Warn;
                return "NEWER IN YOUR CLOUD";
            }

            if (row.published)
            {
                tone = CloudTagTone.Accent;
                return "PUBLISHED";
            }

            return "IN YOUR CLOUD";
        }

        /// <summary>
        /// The accent label the chooser draws for the cloud row, naming the signed-in account
        /// and its plan.
        /// </summary>
        public static string RowTitle(CloudCourseListing listing)
        {
            return listing != null && listing.HasSeat ? "CLOUD   ·   " + SeatWords(listing) : "CLOUD";
        }

        /// <summary>
        /// The same account, for a panel whose label is not the cloud row's.
        /// </summary>
        public static string SeatLabel(CloudCourseListing listing)
        {
            return listing != null && listing.HasSeat ? "AS " + SeatWords(listing) : string.Empty;
        }

        private static CloudRowView Settled(LocalCourseInputs inputs, string title, TimeZoneInfo zone)
        {
            CloudCourseListing own = inputs.Listing;

            // A downloaded course shows only where it came from and offers no buttons, because it
            // is not this account's to save.
            if (inputs.DownloadedFrom != null)
                return new CloudRowView(CloudRowCase.Downloaded, title,
                    DownloadedLine(inputs.DownloadedFrom, zone), string.Empty, null, null);

            CourseCloudLink link = inputs.UsableLink;
            // LinkedRow is consulted only when there is a usable link, so a row without a link is
            // never treated as linked.
            CloudCourseSummary linked = link != null ? inputs.LinkedRow : null;
            bool saves = own.Allows(PlanFeature.CloudCourses);

            if (linked != null)
            {
                string version = "VERSION " + linked.revision;

                // Downgraded since it was linked: the row stays and offers deletion and
                // unpublishing, both of which the plan does not gate.
                if (!saves)
                {
                    List<CloudRowButton> held = new List<CloudRowButton>();
                    if (linked.published)
                        held.Add(new CloudRowButton(CloudRowAction.Unpublish, "UNPUBLISH", enabled: true));
                    held.Add(Delete());
                    return new CloudRowView(CloudRowCase.Lapsed, title,
                        "IN YOUR CLOUD" + Dot + version + (linked.published ? Dot + "PUBLISHED" : string.Empty)
                        + Dot + "SAVING NEEDS THE FULL GAME",
                        string.Empty, held, linked);
                }

                // The cloud being ahead of this machine's linked revision takes priority over
                // showing published or private state.
                if (linked.revision > link.revision)
                    return new CloudRowView(CloudRowCase.NewerInCloud, title,
                        "YOUR CLOUD HAS VERSION " + linked.revision + "; THIS MACHINE HAS VERSION "
                        + link.revision + ".",
                        string.Empty,
                        new[] { new CloudRowButton(CloudRowAction.GetVersion, "GET VERSION " + linked.revision, enabled: true), Save(), Delete() },
                        linked);

                if (!linked.published)
                    return new CloudRowView(CloudRowCase.Private, title,
                        "IN YOUR CLOUD" + Dot + "PRIVATE" + Dot + "LAST SAVED AS " + version,
                        string.Empty,
                        new[] { Save(), new CloudRowButton(CloudRowAction.Publish, "PUBLISH", enabled: true), Delete() },
                        linked);

                return new CloudRowView(CloudRowCase.Published, title,
                    "PUBLISHED" + Dot + version + Dot + Downloads(linked.downloads),
                    string.Empty,
                    new[] { Save(), new CloudRowButton(CloudRowAction.Unpublish, "UNPUBLISH", enabled: true), Delete() },
                    linked);
            }

            // AlsoIn ends with the separator when it is not empty, so it can be put straight in
            // front of the caption.
            string also = AlsoIn(inputs);

            // An unlinked course with the plan can be saved. Without the plan it gets an
            // explanation and no buttons.
            if (saves)
                return new CloudRowView(CloudRowCase.OnlyHere, title, also + "ONLY ON THIS MACHINE",
                    string.Empty, new[] { Save() }, null);

            string why = PlanRules.Explain(PlanFeature.CloudCourses) + " "
                         + Named(own.DisplayName, "This account") + " hasn't bought it yet.";
            return new CloudRowView(CloudRowCase.NeedsPlan, title, also + why.ToUpperInvariant(),
                string.Empty, null, null);
        }

        /// <summary>
        /// A note that this machine saved the course to another account's cloud on the same
        /// server. Empty when there is no such link or it belongs to the signed-in account.
        /// </summary>
        private static string AlsoIn(LocalCourseInputs inputs)
        {
            CourseCloudLink link = inputs.Link;
            // The note appears only for a link this machine saved, on this server, under some
            // account other than the signed-in one.
            if (link == null || !link.IsMine || !link.IsFor(inputs.Server)
                || link.IsInCloudOf(inputs.Listing.AccountId)) return string.Empty;
            return "ALSO IN " + Upper(link.accountName, "ANOTHER ACCOUNT") + "'S CLOUD" + Dot;
        }

        /// <summary>
        /// "From Name's published courses · Version n · Downloaded Date": the publisher, the
        /// version while it is known, and when it came here.
        /// </summary>
        private static string DownloadedLine(CourseDownload from, TimeZoneInfo zone)
        {
            string line = "FROM " + Upper(from.publisher, "A PLAYER") + "'S PUBLISHED COURSES";
            // A revision of zero or less is left out, as is an unset download time (the default
            // DateTime).
            if (from.revision > 0) line += Dot + "VERSION " + from.revision;
            if (from.downloadedUtc != default(DateTime)) line += Dot + "DOWNLOADED " + LocalDate(from.downloadedUtc, zone).ToUpperInvariant();
            return line;
        }

        private static string Working(CloudCourseRequest request)
        {
            switch (request.Verb)
            {
                // The size is added only when it is positive, for example "SAVING TO YOUR CLOUD…
                // 12 MB".
                case CloudCourseVerb.Save: return "SAVING TO YOUR CLOUD…" + (request.Bytes > 0 ? " " + Bytes(request.Bytes) : string.Empty);
                case CloudCourseVerb.Publish: return "PUBLISHING…";
                case CloudCourseVerb.Unpublish: return "UNPUBLISHING…";
                case CloudCourseVerb.Delete: return "DELETING FROM YOUR CLOUD…";
                case CloudCourseVerb.Fetch:
                    return request.Revision > 0 ? "FETCHING VERSION " + request.Revision + "…"
                                                : "FETCHING FROM YOUR CLOUD…";
                case CloudCourseVerb.Download:
                    return request.Revision > 0 ? "DOWNLOADING VERSION " + request.Revision + "…"
                                                : "DOWNLOADING…";
                // Any other verb reads as a cloud check.
                default: return "CHECKING YOUR CLOUD…";
            }
        }

        private static CloudRowButton Save()
        {
            // Each call returns a new button, so views never share instances.
            return new CloudRowButton(CloudRowAction.Save, "SAVE TO CLOUD", enabled: true);
        }

        private static CloudRowButton Delete()
        {
            return new CloudRowButton(CloudRowAction.Delete, "DELETE FROM CLOUD", enabled: true);
        }

        // ------------------------------------------------------------------- shared words

        private static bool SignInEnded(CloudCourseListing listing)
        {
            // Only these two error codes count as a sign-in ending. Every other failure stays a
            // failure the player can retry.
            return listing.State == CloudListState.Failed
                   && (listing.ErrorCode == "not_signed_in" || listing.ErrorCode == "token_expired");
        }

        /// <summary>A byte count the way the rest of the game writes sizes: 168 KB, 12 MB, 0.8 GB.</summary>
        public static string Bytes(long bytes)
        {
            string[] units = { "KB", "MB", "GB" };
            // Negative sizes clamp to zero, and the count starts in KB, so 0 bytes reads "0 KB"
            // and there is never a bytes unit.
            double value = Math.Max(0L, bytes) / 1024d;
            int unit = 0;
            // Comparing the rounded value keeps "1024 KB" from appearing. For example, 1048064
            // bytes is 1023.5 KB, which rounds to 1024, so it moves up to 0.9995 MB and shows as
            // "1 MB". GB is the ceiling, so larger sizes stay in GB.
            while (unit < units.Length - 1 && Rounded(value) >= 1024d)
            {
                value /= 1024d;
                unit++;
            }
            double shown = Rounded(value);
            // Below 10 one decimal is kept and a trailing zero is dropped: 1500 bytes is 1.46 KB,
            // which shows as "1.5 KB", and 2048 bytes shows as "2 KB".
            string digits = shown.ToString(shown < 10d ? "0.#" : "0", Invariant);
            return digits + " " + units[unit];
        }

        public static string Downloads(int downloads)
        {
            // Negative counts show as zero, and only exactly one takes the singular.
            int count = Math.Max(0, downloads);
            return count + (count == 1 ? " DOWNLOAD" : " DOWNLOADS");
        }

        private static double Rounded(double value)
        {
            // Halves round away from zero, so 9.95 becomes 10.0. Bytes then prints it with the
            // whole-number format.
            return value < 10d ? Math.Round(value, 1, MidpointRounding.AwayFromZero) : Math.Round(value, 0, MidpointRounding.AwayFromZero);
        }

        private static string SeatWords(CloudCourseListing listing)
        {
            return Upper(listing.DisplayName, "SIGNED IN") + Dot + PlanRules.DisplayName(listing.Tier).ToUpperInvariant();
        }

        private static string Upper(string name, string fallback) =>
            string.IsNullOrWhiteSpace(name) ? fallback : name.Trim().ToUpperInvariant();

        private static string Named(string name, string fallback) =>
            string.IsNullOrWhiteSpace(name) ? fallback : name.Trim();

        /// <summary>A date in the fixed form "May 13, 2026".</summary>
        internal static string LocalDate(DateTime utc, TimeZoneInfo zone)
            => ToLocal(utc, zone).ToString("MMM d, yyyy", Invariant);

        /// <summary>
        /// <paramref name="time"/> written in <paramref name="zone"/>, or in this machine's
        /// zone when none is given. A time of unspecified kind is taken as UTC.
        /// </summary>
        internal static DateTime ToLocal(DateTime time, TimeZoneInfo zone)
            => TimeZoneInfo.ConvertTimeFromUtc(
                time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc),
                zone ?? TimeZoneInfo.Local);

        /// <summary>The view shown while no course is selected.</summary>
        public static readonly OnlineCourseView NothingSelected = new OnlineCourseView(
            null, false, null, LocalCopyState.None, null, CloudTagTone.Plain, string.Empty,
            OnlineCourseAction.None, "DOWNLOAD", true, false, string.Empty, string.Empty, false, false, string.Empty);

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// One button on the cloud row: what it does, its caption, and whether it can be pressed.
    /// </summary>
    public sealed class CloudRowButton
    {
        public const string SaveElement = "course-cloud-save";
        public const string PublishElement = "course-cloud-publish";
        public const string DeleteElement = "course-cloud-delete";
        public const string FetchElement = "course-cloud-fetch";

        internal CloudRowButton(CloudRowAction action, string label, bool enabled)
        {
            Action = action;
            Label = label;
            Enabled = enabled;
        }

        /// <summary>What pressing it does.</summary>
        public CloudRowAction Action { get; }

        /// <summary>The caption the read model fixed. The panel does not reword it.</summary>
        public string Label { get; }

        /// <summary>
        /// Whether it is enabled. A disabled button is still shown.
        /// </summary>
        public bool Enabled { get; }

        /// <summary>The element id registered for this button.</summary>
        public string Element { get { return ElementFor(Action); } }

        public static string ElementFor(CloudRowAction action)
        {
            switch (action)
            {
                // Publish and Unpublish share one element, because the row never offers both at
                // once.
                case CloudRowAction.Publish:
                case CloudRowAction.Unpublish: return PublishElement;
                case CloudRowAction.Delete: return DeleteElement;
                case CloudRowAction.GetVersion: return FetchElement;
                // Save, Retry and any other action all map to the save element, so OnElement
                // returns whichever of them comes first in Buttons.
                default: return SaveElement;
            }
        }

        /// <summary>Every element the row can register.</summary>
        public static readonly IReadOnlyList<string> Elements = new[]
        {
            SaveElement, PublishElement, DeleteElement, FetchElement,
        };
    }

    /// <summary>
    /// What the cloud row shows and offers, as a pure function of the local inputs. The panel
    /// renders it.
    /// </summary>
    public sealed class CloudRowView
    {
        internal CloudRowView(CloudRowCase rowCase, string title, string info, string note,
                              IReadOnlyList<CloudRowButton> buttons, CloudCourseSummary row)
        {
            Case = rowCase;
            Title = title ?? string.Empty;
            Info = info ?? string.Empty;
            Note = note ?? string.Empty;
            // Null buttons become an empty array, so callers can iterate without a null check.
            Buttons = buttons ?? new CloudRowButton[0];
            Row = row;
        }

        /// <summary>Which of the case's values this is.</summary>
        public CloudRowCase Case { get; }

        /// <summary>Whether the row shows at all.</summary>
        public bool Visible { get { return Case != CloudRowCase.Hidden; } }

        /// <summary>The accent label: "CLOUD".</summary>
        public string Title { get; }

        /// <summary>The caption under the label. Never empty while shown.</summary>
        public string Info { get; }

        /// <summary>The caveat line under the caption; empty when there is none.</summary>
        public string Note { get; }

        /// <summary>The buttons to offer, in the order the row draws them.</summary>
        public IReadOnlyList<CloudRowButton> Buttons { get; }

        /// <summary>The cloud's copy of this course, when it has one.</summary>
        public CloudCourseSummary Row { get; }

        /// <summary>The button that does <paramref name="action"/>, or <c>null</c> when it is not offered.</summary>
        public CloudRowButton Button(CloudRowAction action)
        {
            // When two buttons share an action, the first in draw order is returned.
            foreach (CloudRowButton button in Buttons)
                if (button.Action == action) return button;
            return null;
        }

        /// <summary>The button that owns <paramref name="element"/>, or <c>null</c>.</summary>
        public CloudRowButton OnElement(string element)
        {
            foreach (CloudRowButton button in Buttons)
                if (string.Equals(button.Element, element, StringComparison.Ordinal)) return button;
            return null;
        }

        /// <summary>Whether the row offers <paramref name="action"/>.</summary>
        public bool Shows(CloudRowAction action) => Button(action) != null;

        /// <summary>Whether the row offers <paramref name="action"/> as a pressable button.</summary>
        public bool Enables(CloudRowAction action)
        {
            CloudRowButton button = Button(action);
            return button != null && button.Enabled;
        }
    }

    /// <summary>One copy of a course on this machine.</summary>
    public sealed class LocalCourseCopy
    {
        internal LocalCourseCopy(string fileName, string courseName, int revision, bool downloaded,
                                 bool mine = false, bool recorded = false, string accountId = null)
        {
            FileName = fileName ?? string.Empty;
            CourseName = courseName ?? string.Empty;
            // Negative revisions are stored as zero, so comparisons between copies never see one
            // below zero.
            Revision = Math.Max(0, revision);
            Downloaded = downloaded;
            Mine = mine;
            Recorded = recorded;
            // A null account becomes empty, so later code can call Trim without a null check.
            AccountId = accountId ?? string.Empty;
        }

        /// <summary>The file name inside <c>courses/</c>.</summary>
        public string FileName { get; }

        /// <summary>The course's name as this copy knows it.</summary>
        public string CourseName { get; }

        /// <summary>The copy's revision as this machine knows it.</summary>
        public int Revision { get; }

        /// <summary>A copy this machine downloaded.</summary>
        public bool Downloaded { get; }

        /// <summary>A copy a link says this machine saved under its own account.</summary>
        public bool Mine { get; }

        /// <summary>A copy known from the download record inside the course file itself.</summary>
        public bool Recorded { get; }

        /// <summary>The account the link records the copy under; empty unless <see cref="Mine"/>.</summary>
        public string AccountId { get; }
    }

    /// <summary>
    /// What this machine knows about the cloud courses it holds: for each course in the cloud,
    /// which files here are that course and at what revision. Built from the local links
    /// (<see cref="CourseCloudLinks"/>) and the download records inside the course files,
    /// indexed by course id.
    /// </summary>
    public sealed class LocalCourseCopies
    {
        /// <summary>
        /// Course ids are matched case-insensitively here, and Offer and Latest trim them, so "
        /// Abc" and "abc" share one entry.
        /// </summary>
        private readonly Dictionary<string, List<LocalCourseCopy>> _byCourse =
            new Dictionary<string, List<LocalCourseCopy>>(
                System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// <paramref name="courses"/> are the courses already read on this machine; their
        /// names take precedence over the names the links were saved with.
        /// </summary>
        public LocalCourseCopies(
            CourseCloudLinks links, IEnumerable<CourseSpec> courses, string serverUrl)
        {
            // file -> the name the course file itself calls it by.
            Dictionary<string, string> embedded = new Dictionary<string, string>(
                System.StringComparer.OrdinalIgnoreCase);
            List<CourseSpec> readCourses = new List<CourseSpec>();
            if (courses != null)
            {
                foreach (CourseSpec course in courses)
                {
                    if (course == null || string.IsNullOrWhiteSpace(course.name)) continue;
                    readCourses.Add(course);
                    string file = CourseStore.FileNameFor(course.name);
                    // When two read courses map to the same file, the first one's name is kept.
                    if (!embedded.ContainsKey(file)) embedded[file] = course.name;
                }
            }

            // Links are read only when a server is given that normalizes to something non-empty.
            // Download records inside files are checked further down on their own.
            if (links != null && CourseCloudLinks.NormalizeServer(serverUrl).Length > 0)
            {
                foreach (CourseCloudLink link in links.Links)
                {
                    if (link == null || string.IsNullOrWhiteSpace(link.courseId)) continue;
                    if (!link.IsFor(serverUrl)) continue;
                    // The course file's own name wins; without a file, the link's name is used.
                    string name;
                    // TryGetValue writes its out value even when it fails, so the conditional has
                    // to pick the link's name explicitly on a miss.
                    name = embedded.TryGetValue(link.file ?? string.Empty, out name)
                        ? name
                        : link.cloudName;
                    // Only links saved under this machine's own account carry an account id.
                    // Downloaded links get none, so IsInCloudOf never matches them.
                    Offer(link.courseId, new LocalCourseCopy(
                        link.file, name, link.revision, link.IsDownloaded,
                        link.IsMine, false, link.IsMine ? link.accountId : null));
                }
            }

            // Downloaded copies known from the record inside the course file itself.
            foreach (CourseSpec course in readCourses)
            {
                CourseDownload from = course.downloadedFrom;
                if (from == null || string.IsNullOrWhiteSpace(from.courseId) || !from.IsFrom(serverUrl)) continue;
                // A record-based copy is always marked downloaded and recorded, and never Mine.
                Offer(from.courseId, new LocalCourseCopy(
                    CourseStore.FileNameFor(course.name), course.name, from.revision, true, false, true));
            }
        }

        /// <summary>
        /// The copy of <paramref name="courseId"/> on this machine with the highest revision,
        /// of any kind.
        /// </summary>
        public LocalCourseCopy Find(string courseId)
        {
            return Latest(courseId, copy => true);
        }

        /// <summary>
        /// The highest-revision copy the card may replace: one recorded in its course file,
        /// or, while <paramref name="yours"/> is true, one this machine saved under its own
        /// account.
        /// </summary>
        public LocalCourseCopy FindUpdatable(string courseId, bool yours)
        {
            // Recorded copies always qualify, while Mine copies qualify only when the caller says
            // the course is yours.
            return Latest(courseId, copy => (yours && copy.Mine) || copy.Recorded);
        }

        /// <summary>
        /// Whether this machine saved a copy of <paramref name="courseId"/> under
        /// <paramref name="accountId"/>. Downloaded copies and records alone do not count.
        /// </summary>
        public bool IsInCloudOf(string courseId, string accountId)
        {
            if (string.IsNullOrWhiteSpace(accountId)) return false;
            string account = accountId.Trim();
            // Account ids are compared ignoring case and surrounding spaces, matching IsOwnedBy.
            return Latest(courseId, copy => copy.Mine
                   && string.Equals(copy.AccountId.Trim(), account, StringComparison.OrdinalIgnoreCase)) != null;
        }

        private LocalCourseCopy Latest(string courseId, Func<LocalCourseCopy, bool> wanted)
        {
            if (string.IsNullOrWhiteSpace(courseId)) return null;
            List<LocalCourseCopy> copies;
            // A blank or unknown id gives null rather than an error.
            if (!_byCourse.TryGetValue(courseId.Trim(), out copies)) return null;

            LocalCourseCopy best = null;
            foreach (LocalCourseCopy copy in copies)
            {
                if (!wanted(copy)) continue;
                // A strict comparison keeps the first copy offered when revisions tie, and links
                // are offered before download records.
                if (best == null || copy.Revision > best.Revision) best = copy;
            }
            return best;
        }

        private void Offer(string courseId, LocalCourseCopy copy)
        {
            string key = courseId.Trim();
            List<LocalCourseCopy> held;
            if (!_byCourse.TryGetValue(key, out held)) _byCourse[key] = held = new List<LocalCourseCopy>();
            held.Add(copy);
        }

        /// <summary>Nothing on this machine.</summary>
        public static readonly LocalCourseCopies None = new LocalCourseCopies(null, null, null);
    }
}
