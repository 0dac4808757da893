/*
 * Builds the player-facing text for cloud course actions: fixed status lines, the warnings a first
 * press arms before anything is sent, and the result wording for saving, deleting, downloading,
 * publishing and reporting. Most builders fill gaps through small private helpers. Whose and Named
 * put in "your" or "a player" for a blank owner, CourseCalled puts in "this course" for a blank
 * name, and Sentence adds a closing full stop only when one is missing. OpenStreetMap detection
 * looks through a course survey's attribution, source and source id, and ShortCredit reshapes the
 * credit from CourseInfoText for a status line. CloudCourseOutcome holds one confirmed request's
 * verb, success flag, code and note, and code in the same assembly can fill in its course fields
 * after construction.
 */
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// What the course screen prints: the publish warning, the attribution reminder,
    /// the confirmations, and every outcome's wording.
    /// </summary>
    public static class CloudCourseNotes
    {
        public const string Unreachable = "The game couldn't reach the cloud.";
        public const string ReportSending = "Sending the report...";
        public const string NoLongerPublished = "It is no longer published.";
        public const string Busy = "The cloud is busy. Try again in a minute.";

        public const string Published =
            "The course is published. Anyone signed in to this server can find it under FIND COURSES ONLINE.";

        public const string Unpublished =
            "The course is unpublished. Nobody new can download it; copies already downloaded stay where they are.";

        public const string SignInFirst =
            "Sign in to keep courses in the cloud: PLAYERS or ACCOUNT, from the menu.";

        public const string CloudOff =
            "The cloud is switched off. Set the cloud address on the ACCOUNT screen.";

        public const string StillWorking =
            "The cloud is still working on the last request. Try again when it has finished.";

        /// <summary>The short label a moderator sees for a report's reason.</summary>
        public static string ReportReason(string reason)
        {
            // Any reason not listed here, null included, gets the SOMETHING ELSE label.
            switch (reason)
            {
                case "wrong_layout": return "WRONG LAYOUT";
                case "offensive": return "OFFENSIVE";
                case "copyright": return "NOT THEIRS TO SHARE";
                default: return "SOMETHING ELSE";
            }
        }

        /// <summary>
        /// The confirmation REPORT asks for before the report is sent.
        /// </summary>
        public static string ReportAsk(string courseName)
        {
            // CourseCalled turns a blank name into "this course", so the prompt still reads as a
            // sentence.
            return $"Report {CourseCalled(courseName)} to the operators? Press WHY for the reason, then SEND REPORT. Somebody reads every report.";
        }

        /// <summary>
        /// When updated is true, the wording says the player's report on this course now reads
        /// differently, rather than thanking them for a new report.
        /// </summary>
        public static string Reported(string courseName, bool updated)
        {
            return updated
                ? $"Your report on {CourseCalled(courseName)} now says this instead. Thank you."
                : $"Your report is in. Thank you: somebody will look at {CourseCalled(courseName)}.";
        }

        public static string ReportRefused(CloudResult result)
        {
            // Four refusal codes get fixed wording. Any other code shows the server's own message,
            // or Unreachable when that message is blank.
            switch (result.Code)
            {
                case "own_course": return "That is your own course: unpublish it instead.";
                case "not_found": return "That course isn't published anymore.";
                case "too_many_requests": return "That's a lot of reports for one hour. Try again later.";
                case "not_signed_in": return "Sign in again to report a course.";
            }

            return string.IsNullOrWhiteSpace(result.Message) ? Unreachable : result.Message;
        }

        private static string CourseCalled(string courseName)
        {
            // A null or blank name becomes "this course"; any other name is trimmed. For example,
            // "  " gives "Report this course to the operators?".
            return string.IsNullOrWhiteSpace(courseName) ? "this course" : courseName.Trim();
        }

        /// <summary>A confirmation the next press executes: nothing leaves or arrives until then.</summary>
        public static string Armed(string verb)
        {
            // A null verb becomes empty, which gives "? PRESS AGAIN". ToUpperInvariant keeps the
            // casing independent of culture, so " save " gives "SAVE? PRESS AGAIN".
            return $"{(verb ?? string.Empty).Trim().ToUpperInvariant()}? PRESS AGAIN";
        }

        public static string ClashArm(string owner, string cloudName, int revision)
        {
            // Whose(owner, true) capitalises the fallback because it opens the sentence. A blank
            // owner gives "Your cloud"; an owner of " Ace " gives "Ace's cloud".
            return $"{Whose(owner, true)} cloud already has a course called \"{cloudName}\" (version {revision}). Saving replaces it. Rename this one first to keep both.";
        }

        public static string UpdatePublishedArm(string courseName)
        {
            return $"{courseName} is published: everyone who downloads it from now on gets this version.";
        }

        public static string ReplaceNewerArm(int cloudRevision)
        {
            return $"This replaces version {cloudRevision} in your cloud with this machine's copy.";
        }

        /// <summary>The warning an unpublished course reads until its first confirming press.</summary>
        public static string PublishArm(CourseSpec course, string owner)
        {
            // A null course gives an empty name instead of throwing, and IsOpenStreetMap also
            // accepts null.
            string name = course?.name ?? string.Empty;
            // Sentence(Named(owner)) closes the clause with a full stop so the next literal starts
            // a new sentence. A blank owner reads "published by a player.", and an owner name that
            // already ends in "." gets no second stop.
            string text = $"Anyone signed in to this server can find, download and play {name}. It is shown as published by {Sentence(Named(owner))} " +
                          "If you unpublish it later, copies already downloaded stay on those machines.";

            // The ODbL credit is added only for courses whose survey mentions OpenStreetMap.
            return IsOpenStreetMap(course)
                ? text + " Its map data is © OpenStreetMap contributors, shared under the Open Database License (ODbL 1.0). " +
                  "The credit stays in the course and is shown to everyone who downloads it."
                : text;
        }

        public static string DeleteArm(string courseName, string owner, bool published)
        {
            // Whose is called in its lower-case form here because the owner comes mid-sentence.
            string text = $"This deletes {courseName} from {Whose(owner)} cloud for good. This machine's copy stays. " +
                          "Rounds already played on it keep their scores.";

            // The extra sentence about publishing appears only when published is true.
            return published
                ? text + " It also stops being published; copies already downloaded stay on those machines."
                : text;
        }

        public static string GetVersionArm(string courseName, int revision)
        {
            return $"This replaces this machine's {courseName} with version {revision} from your cloud. " +
                   "The file it replaces is kept once as a .bak backup.";
        }

        public static string Saved(string courseName, string owner, int revision, long bytes)
        {
            return $"{courseName} is saved to {Whose(owner)} cloud as version {revision} ({CloudCourseStatus.Bytes(bytes)}).";
        }

        public static string AlreadyHas(string owner, string courseName)
        {
            // Sentence adds the closing full stop, and leaves it alone if the course name already
            // ends the text with one.
            return Sentence($"{Whose(owner, true)} cloud already has this version of {courseName}");
        }

        public static string ClashConflict(string owner, string courseName)
        {
            // Sentence(courseName) puts the full stop inside the quotes. "Hill" gives "called
            // \"Hill.\" Press SAVE…", and a name already ending in "." gets no second stop.
            return $"{Whose(owner, true)} cloud already has a course called \"{Sentence(courseName)}\" Press SAVE TO CLOUD again to replace it, or rename this one.";
        }

        public static string NewerConflict(string courseName, int cloudRevision, int machineRevision)
        {
            return $"{courseName} was saved to your cloud from another machine (version {cloudRevision}; this machine has {machineRevision}). " +
                   $"Press GET VERSION {cloudRevision} to take that one, or SAVE TO CLOUD to replace it.";
        }

        public static string SaveUnreachable(string courseName)
        {
            return $"The game couldn't reach the cloud. {courseName} is saved on this machine.";
        }

        public static string SignInEnded(string owner)
        {
            // A blank owner gives "The sign-in has ended."; otherwise the trimmed owner is made
            // possessive, as in "Ace's sign-in".
            return $"{(string.IsNullOrWhiteSpace(owner) ? "The" : owner.Trim() + "'s")} sign-in has ended. Sign in again from PLAYERS or ACCOUNT.";
        }

        public static string Deleted(string owner)
        {
            return $"The course is deleted from {Whose(owner)} cloud. This machine's copy stays.";
        }

        public static string GotVersion(string courseName, int revision)
        {
            return $"{courseName} is now version {revision} from your cloud.";
        }

        public static string Downloading(string courseName, long bytes)
        {
            // The size in brackets appears only when bytes is positive, so 0 leaves it out. The
            // text ends in a single ellipsis character.
            return $"Downloading {courseName}" + (bytes > 0 ? $" ({CloudCourseStatus.Bytes(bytes)})" : string.Empty) + "…";
        }

        public static string Downloaded(string courseName, string publisher, bool yours, string attribution)
        {
            // yours chooses between the own-cloud wording and the by-publisher wording; a blank
            // publisher becomes "a player".
            string from = yours ? $"You downloaded {courseName} from your cloud" : $"You downloaded {courseName} by {Named(publisher)}";
            string credit = ShortCredit(attribution);
            // The credit is joined with " · " only when it is non-empty. Sentence then adds a full
            // stop unless the text already ends with one.
            return Sentence(from + (credit.Length > 0 ? " · " + credit : string.Empty));
        }

        public static string NotSavedHere(string reason)
        {
            return "It could not be saved on this machine: " + reason;
        }

        public static string NeedsPlan(PlanFeature feature, string owner, PlanTier tier)
        {
            // The message is PlanRules.Explain's text followed by the owner's name, or "a player"
            // when the owner is blank.
            return $"{PlanRules.Explain(feature)} {Named(owner)} hasn't bought it yet.";
        }

        public static string NotYours(CourseDownload from)
        {
            // from can be null; Named then gives "a player", so the message reads "a player's".
            return $"This course is {Named(from?.publisher)}'s, downloaded from their published courses: it can't be saved to your cloud or published.";
        }

        public static string DeletedLocally(CourseCloudLink link, string serverUrl, bool? inCloud)
        {
            // Returns null, meaning nothing to say, when there is no link or the link belongs to
            // another server.
            if (link == null || !link.IsFor(serverUrl))
            {
                return null;
            }

            // A downloaded course can be fetched again while it stays published, so cloud presence
            // doesn't matter here.
            if (link.IsDownloaded)
            {
                return "The course is deleted from this machine. You can download it again from FIND COURSES ONLINE while it is published.";
            }

            // inCloud has three cases. true points to YOUR CLOUD, false returns null with nothing
            // to add, and null means unknown, so the wording hedges with "may still be".
            return inCloud == true
                ? $"The course is deleted from this machine. It is still in {Whose(link.accountName)} cloud: FIND COURSES ONLINE > YOUR CLOUD gets it back."
                : inCloud == false
                    ? null
                    : $"The course is deleted from this machine. It may still be in {Whose(link.accountName)} cloud.";
        }

        /// <summary>
        /// The credit section of the course info box with the wording a status line is
        /// worth: spaced separators, and the licence spelled out on an OSM course's credit.
        /// </summary>
        public static string ShortCredit(string attribution)
        {
            const string osmCredit = "© OpenStreetMap contributors";
            // The wide "   ·   " separators from CourseInfoText.Credit are narrowed to " · " to
            // fit one status line.
            string text = CourseInfoText.Credit(attribution).Replace("   ·   ", " · ");
            int logo = text.IndexOf(osmCredit, System.StringComparison.Ordinal);
            // The licence goes in after the first OpenStreetMap credit only when "ODbL" appears
            // nowhere, in any case, so it is never written twice. "© OpenStreetMap contributors ·
            // X" becomes "© OpenStreetMap contributors (ODbL 1.0) · X".
            if (logo >= 0 && text.IndexOf("ODbL", System.StringComparison.OrdinalIgnoreCase) < 0)
            {
                text = text.Insert(logo + osmCredit.Length, " (ODbL 1.0)");
            }

            return text;
        }

        internal static string Sentence(string text)
        {
            text = text ?? string.Empty;
            // Null becomes empty, so empty or null input returns just ".".
            return text.EndsWith(".", System.StringComparison.Ordinal) ? text : text + ".";
        }

        private static string Whose(string owner, bool startsSentence = false)
        {
            // startsSentence only changes the blank-owner fallback; a named owner always gives
            // "Name's".
            return string.IsNullOrWhiteSpace(owner) ? (startsSentence ? "Your" : "your") : owner.Trim() + "'s";
        }

        private static string Named(string owner)
        {
            return string.IsNullOrWhiteSpace(owner) ? "a player" : owner.Trim();
        }

        /// <summary>A course is OSM-derived when any part of its survey names OpenStreetMap.</summary>
        private static bool IsOpenStreetMap(CourseSpec course)
        {
            CourseSurvey survey = course?.survey;
            // A null course or survey counts as not OpenStreetMap. Any one of the three fields
            // mentioning it is enough.
            return survey != null && (Mentions(survey.attribution) || Mentions(survey.source) || Mentions(survey.sourceId));
        }

        private static bool Mentions(string text)
        {
            // The match is a case-insensitive substring, so a value such as "openstreetmap.org"
            // also counts.
            return text != null && text.IndexOf("OpenStreetMap", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    /// <summary>What one confirmed request concluded.</summary>
    public sealed class CloudCourseOutcome
    {
        public const string CloudOffCode = "cloud_off";
        public const string StillWorkingCode = "still_working";
        public const string NotYoursCode = "not_yours";

        /// <summary>A step where saving on this machine, not the cloud itself, failed.</summary>
        public const string NotSavedHereCode = "not_saved_here";
        /// <summary>
        /// A null code or note is stored as an empty string, so readers can check Length without a
        /// null test. Note and the course fields have internal setters and can be filled in after
        /// construction.
        /// </summary>
        internal CloudCourseOutcome(CloudCourseVerb verb, bool ok, string code, string note)
        {
            Verb = verb;
            Ok = ok;
            Code = code ?? string.Empty;
            Note = note ?? string.Empty;
        }

        public CloudCourseVerb Verb { get; }
        public bool Ok { get; }
        public string Code { get; }
        public string Note { get; internal set; }
        public string CourseName { get; internal set; } = string.Empty;
        public string FileName { get; internal set; } = string.Empty;
        public string CourseId { get; internal set; } = string.Empty;
        public string AccountId { get; internal set; } = string.Empty;
        public string Owner { get; internal set; } = string.Empty;
        public int Revision { get; internal set; }
        public CourseSpec Course { get; internal set; }
        public CloudCourseSummary Summary { get; internal set; }
        public bool Stale { get; internal set; }
        public bool SignInEnded { get; internal set; }
    }
}
