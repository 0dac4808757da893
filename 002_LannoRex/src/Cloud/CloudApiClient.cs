/*
 * Wraps a signed-in CloudSession so that each cloud call becomes one typed method that returns a
 * CloudValue or a CloudResult. Each method builds its path, escaping ids through Segment, and
 * sends through the session. It then turns a non-OK response into a Failed result and reads the
 * body with CloudJson.Read, in most methods putting an empty object in place of a body that reads
 * as null. Input that is missing or malformed is refused before any network call, as a Failed
 * result with a code such as invalid_request. A few calls go on the unsigned transport when the
 * client was given one and fall back to the session otherwise: password reset, verification
 * resend, site info, license renewal and problem reports. Saving a course takes two steps: a POST
 * that describes the upload, then a PUT of the gzip bytes to the path the server names, unless the
 * server says it already holds them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Core;
using Newtonsoft.Json;

namespace LannoRex.Cloud
{
    /// <summary>
    /// Holds no state beyond its two readonly fields, so each method is independent and nothing is
    /// cached between calls. Results come back as values and are not thrown. The exceptions are the
    /// constructors, the Anonymous factory, and whatever the session, transport or JSON reader
    /// throw outside FetchCourseAsync's catch.
    /// </summary>
    public sealed class CloudApiClient
    {
        /// <summary>
        /// Category passed to GolfLog by SaveCourseAsync and FetchCourseAsync, so their log lines
        /// can be filtered together.
        /// </summary>
        private const string LogCategory = "Cloud";
        /// <summary>
        /// Signed transport used by most methods. The constructor guarantees it is never null, so
        /// no method checks it.
        /// </summary>
        private readonly CloudSession _session;

        /// <summary>The raw transport used for the calls that must go out without the session's sign-in.</summary>
        private readonly ICloudTransport _withoutSignIn;

        /// <summary>
        /// Builds a client with no unsigned transport. SendWithoutSignInAsync and
        /// SendProblemReportAsync then fall back to sending through this session.
        /// </summary>
        public CloudApiClient(CloudSession session) : this(session, null) { }

        /// <summary><paramref name="withoutSignIn"/> is the raw transport the session was built on; it is
        /// how the few calls that must go out without the session's sign-in are made.</summary>
        public CloudApiClient(CloudSession session, ICloudTransport withoutSignIn)
        {
            // A null session is refused at once, because every network method dereferences
            // _session without checking.
            _session = session ?? throw new ArgumentNullException(nameof(session));
            // May be null. SendProblemReportAsync and SendWithoutSignInAsync test it before each
            // call and use the session when it is absent.
            _withoutSignIn = withoutSignIn;
        }

        /// <summary>
        /// A client that signs in to nothing: its session and its unsigned calls share one transport.
        /// </summary>
        public static CloudApiClient Anonymous(ICloudTransport transport)
        {
            // Checked here because the same object feeds both the session and the unsigned path; a
            // null would otherwise surface only on the first call.
            if (transport == null) throw new ArgumentNullException(nameof(transport));
            // The one transport is handed both to the new CloudSession and to the unsigned slot,
            // so calls routed either way reach the same transport.
            return new CloudApiClient(new CloudSession(transport, null), transport);
        }

        /// <summary>
        /// Exposes the session this client sends through, for callers that need its state.
        /// </summary>
        public CloudSession Session => _session;

        /// <summary>The user's own courses.</summary>
        public async Task<CloudValue<CloudCourseList>> MyCoursesAsync(CancellationToken cancellation = default(CancellationToken))
        {
            // A plain GET with no body. On success a body that reads as null becomes an empty
            // CloudCourseList, so a successful result always carries a list object.
            var response = await _session.SendAsync("GET", "/v1/courses", null, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<CloudCourseList>.Failed(response);
            return CloudValue<CloudCourseList>.Succeeded(CloudJson.Read<CloudCourseList>(response.Body) ?? new CloudCourseList());
        }

        /// <summary>
        /// The Browse list. <paramref name="search"/>, when given, is passed to the server as the query.
        /// </summary>
        public async Task<CloudValue<CloudCourseList>> BrowseCoursesAsync(string search = null, int limit = 50,
            CancellationToken cancellation = default(CancellationToken))
        {
            // The limit is sent exactly as given, with no bounds applied here.
            var path = "/v1/courses/browse?limit=" + limit.ToString(CultureInfo.InvariantCulture);
            // A blank or whitespace search adds no q parameter. Otherwise it is trimmed and
            // escaped: " par 3 " becomes "&q=par%203".
            if (!string.IsNullOrWhiteSpace(search))
                path += "&q=" + Uri.EscapeDataString(search.Trim());
            var response = await _session.SendAsync("GET", path, null, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<CloudCourseList>.Failed(response);
            return CloudValue<CloudCourseList>.Succeeded(CloudJson.Read<CloudCourseList>(response.Body) ?? new CloudCourseList());
        }

        /// <summary>
        /// Saves a course: compress it, upload, say where it now lives in your library.
        /// </summary>
        /// <remarks>
        /// <paramref name="courseId"/> and <paramref name="replacesRevision"/> name an existing course and
        /// the revision being replaced. Leaving <paramref name="courseId"/> null makes a new course.
        /// </remarks>
        public Task<CloudValue<SavedCourse>> SaveCourseAsync(CourseSpec course, string courseId = null,
            int replacesRevision = 0, CancellationToken cancellation = default(CancellationToken))
        {
            // A null course fails without touching the network. Task.FromResult lets this overload
            // stay non-async while returning the same shape as the real save.
            if (course == null)
                return Task.FromResult(CloudValue<SavedCourse>.Failed(
                    CloudResult.Failed("There is no course to save.", "server_error")));
            // CourseUpload.Of prepares the upload (name, hashes, sizes, gzip bytes), and the
            // overload below does the sending.
            return SaveCourseAsync(CourseUpload.Of(course), courseId, replacesRevision, cancellation);
        }

        /// <summary>
        /// The same save, from an upload that is already prepared.
        /// </summary>
        public async Task<CloudValue<SavedCourse>> SaveCourseAsync(CourseUpload upload, string courseId,
            int replacesRevision, CancellationToken cancellation = default(CancellationToken))
        {
            // Same guard as the other overload, for callers that pass a prepared upload directly.
            if (upload == null)
                return CloudValue<SavedCourse>.Failed(
                    CloudResult.Failed("There is no course to save.", "server_error"));

            // Only metadata goes in this request; the gzip bytes follow in a separate PUT. A blank
            // courseId becomes null, which asks for a new course, and a negative replacesRevision
            // is raised to 0, so -3 is sent as 0.
            var request = new CourseUploadRequest
            {
                name = upload.Name,
                holes = upload.Holes,
                imported = upload.Imported,
                sha256 = upload.Sha256,
                uncompressedBytes = upload.UncompressedBytes,
                compressedBytes = upload.CompressedBytes,
                courseId = string.IsNullOrWhiteSpace(courseId) ? null : courseId.Trim(),
                replacesRevision = Math.Max(0, replacesRevision)
            };

            // First step of the save. The server answers with a ticket naming the course id and,
            // unless it already has the content, the path to upload to.
            var begun = await _session.SendAsync("POST", "/v1/courses", request, cancellation).ConfigureAwait(false);
            if (!begun.Ok)
                return CloudValue<SavedCourse>.Failed(begun);
            // Without a course id in the ticket there is nowhere to record the result, so the save
            // stops here and no bytes are sent.
            var ticket = CloudJson.Read<CourseUploadTicket>(begun.Body);
            if (ticket == null || string.IsNullOrEmpty(ticket.courseId))
                return CloudValue<SavedCourse>.Failed(CloudResult.Failed(
                    "The cloud did not say where to put the course.", "server_error"));

            // The server reports it already stores this content, so the PUT is skipped. The
            // summary comes from the ticket plus the local request, and SavedCourse is flagged
            // true to mark that nothing was uploaded.
            if (ticket.alreadyStored)
            {
                GolfLog.Info(LogCategory, "The cloud already has this course; nothing sent.");
                return CloudValue<SavedCourse>.Succeeded(new SavedCourse(SummaryOf(ticket, request), true));
            }

            // Second step: the gzip bytes go to the uploadPath taken from the ticket, used as the
            // server gave it, with no escaping.
            var stored = await _session.SendBytesAsync("PUT", ticket.uploadPath, upload.Gzip,
                "application/gzip", cancellation).ConfigureAwait(false);
            if (!stored.Ok)
                return CloudValue<SavedCourse>.Failed(stored);
            // The PUT's answer may not read as a ticket. In that case the first ticket supplies
            // both the logged revision and the summary below.
            var done = CloudJson.Read<CourseUploadTicket>(stored.Body);

            // The size is logged in whole kilobytes by integer division: 5000 compressed bytes log
            // as 4 KB, and anything under 1024 logs as 0 KB.
            GolfLog.Info(LogCategory, "Saved " + upload.Name + " to the cloud (" +
                (upload.CompressedBytes / 1024).ToString(CultureInfo.InvariantCulture) + " KB, revision " +
                ((done != null ? done.revision : ticket.revision)).ToString(CultureInfo.InvariantCulture) + ").");
            // Flagged false because the bytes were actually sent. The summary prefers the PUT's
            // ticket when it could be read.
            return CloudValue<SavedCourse>.Succeeded(new SavedCourse(SummaryOf(done ?? ticket, request), false));
        }

        /// <summary>
        /// Downloads a course and reads it. The fingerprint comes from the <c>X-Course-Sha256</c> header,
        /// or is computed from the received JSON when the header is missing.
        /// </summary>
        public async Task<CloudValue<FetchedCourse>> FetchCourseAsync(string courseId,
            CancellationToken cancellation = default(CancellationToken))
        {
            // A blank id fails before any request; unlike CourseAsync, a non-blank id is escaped
            // without trimming.
            if (string.IsNullOrWhiteSpace(courseId))
                return CloudValue<FetchedCourse>.Failed(CloudResult.Failed(
                    "No course was asked for.", "server_error"));

            // Fetched as raw bytes, not JSON, because the course data comes back gzip-compressed.
            var response = await _session.GetBytesAsync("/v1/courses/" + Segment(courseId) + "/data",
                cancellation).ConfigureAwait(false);
            // Both a failed status and a response that came back with no bytes end here, before
            // any decompression is attempted.
            if (!response.Ok || response.Bytes == null)
                return CloudValue<FetchedCourse>.Failed(response);

            try
            {
                // Gunzip to JSON text, then parse. A corrupt gzip or bad JSON throws into the
                // catch below rather than returning a partial course.
                var json = Unzip(response.Bytes);
                var course = CourseStore.FromJson(json);
                var fingerprint = response.Header("X-Course-Sha256");
                // A header value is normalized so it compares with locally computed fingerprints:
                // " ABC12 " becomes "abc12". Without the header, the fingerprint is computed from
                // the decompressed JSON text itself.
                fingerprint = string.IsNullOrWhiteSpace(fingerprint)
                    ? CourseStore.FingerprintOfJson(json)
                    : fingerprint.Trim().ToLowerInvariant();
                // TryParse leaves revision at 0 when the header is missing or not an integer, and
                // Math.Max then lifts negatives to 0. So "7" gives 7, while "x" or "-2" give 0.
                int revision;
                int.TryParse(response.Header("X-Course-Revision"), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out revision);
                return CloudValue<FetchedCourse>.Succeeded(new FetchedCourse(course, Math.Max(0, revision), fingerprint));
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is JsonException)
            {
                // Only InvalidDataException, IOException and JsonException arrive here, from a bad
                // gzip stream, a stream error or unreadable JSON. They become a failure with a
                // generic message, and any other exception type propagates to the caller.
                GolfLog.Warn(LogCategory, "The course that came back could not be read: " + ex.Message);
                return CloudValue<FetchedCourse>.Failed(CloudResult.Failed("That course could not be read.", "server_error"));
            }
        }

        /// <summary>Opens or closes a course to other players.</summary>
        public async Task<CloudValue<CloudCourseSummary>> PublishCourseAsync(string courseId, bool published,
            CancellationToken cancellation = default(CancellationToken))
        {
            // The id is escaped but not checked locally. Segment turns a null id into an empty
            // path segment rather than throwing.
            var response = await _session.SendAsync("PUT", "/v1/courses/" + Segment(courseId) + "/published",
                new PublishCourseRequest { published = published }, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<CloudCourseSummary>.Failed(response);
            // No fallback object is substituted here, so a successful result can carry a null
            // summary when the body does not read.
            return CloudValue<CloudCourseSummary>.Succeeded(CloudJson.Read<CloudCourseSummary>(response.Body));
        }

        public async Task<CloudResult> DeleteCourseAsync(string courseId, CancellationToken cancellation = default(CancellationToken))
        {
            // Only success or failure is reported; any body the server sends back is ignored.
            var response = await _session.SendAsync("DELETE", "/v1/courses/" + Segment(courseId), null, cancellation).ConfigureAwait(false);
            return response.Ok ? CloudResult.Succeeded() : CloudResult.Failed(response);
        }

        /// <summary>
        /// One course's details.
        /// </summary>
        public async Task<CloudValue<CloudCourseSummary>> CourseAsync(string courseId,
            CancellationToken cancellation = default(CancellationToken))
        {
            // A blank id fails locally. Otherwise it is trimmed before escaping, so " c1 " asks
            // for /v1/courses/c1.
            if (string.IsNullOrWhiteSpace(courseId))
                return CloudValue<CloudCourseSummary>.Failed(CloudResult.Failed("No course was asked for.", "server_error"));
            var response = await _session.SendAsync("GET", "/v1/courses/" + Segment(courseId.Trim()), null, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<CloudCourseSummary>.Failed(response);
            var summary = CloudJson.Read<CloudCourseSummary>(response.Body);
            // A summary without an id counts as unreadable, so callers on success can rely on
            // summary.id being set.
            if (summary == null || string.IsNullOrEmpty(summary.id))
                return CloudValue<CloudCourseSummary>.Failed(CloudResult.Failed("The cloud did not describe the course.", "server_error"));
            return CloudValue<CloudCourseSummary>.Succeeded(summary);
        }

        /// <summary>
        /// Reports a course: a known reason and an optional note of at most 500 characters.
        /// </summary>
        public async Task<CloudValue<CourseReportReceipt>> ReportCourseAsync(string courseId, string reason,
            string note = null, CancellationToken cancellation = default(CancellationToken))
        {
            // Each check here runs before any network call and fails with invalid_request, in
            // order: id, then reason, then note length.
            if (string.IsNullOrWhiteSpace(courseId))
                return CloudValue<CourseReportReceipt>.Failed(CloudResult.Failed("No course was named.", "invalid_request"));
            // The reason must be one CourseReportReason accepts. It is sent as given, not trimmed
            // or normalized.
            if (!CourseReportReason.IsKnown(reason))
                return CloudValue<CourseReportReceipt>.Failed(CloudResult.Failed(
                    "Say why the course is being reported: wrong_layout, offensive, copyright or other.", "invalid_request"));
            var cleanNote = CourseReportReason.CleanNote(note);
            // The length limit is applied to the cleaned note, not the raw one, so whatever
            // CleanNote strips does not count against MaxNoteLength.
            if (cleanNote.Length > CourseReportReason.MaxNoteLength)
                return CloudValue<CourseReportReceipt>.Failed(CloudResult.Failed(
                    CourseReportReason.NoteTooLong,
                    "invalid_request"));

            // The cleaned note is the one sent, so the server sees exactly the text that passed
            // the length check.
            var ask = new CourseReportRequest { reason = reason, note = cleanNote };
            var response = await _session.SendAsync("POST", "/v1/courses/" + Segment(courseId.Trim()) + "/report", ask,
                cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<CourseReportReceipt>.Failed(response);
            // A successful report whose body does not read still succeeds, with an empty receipt.
            return CloudValue<CourseReportReceipt>.Succeeded(
                CloudJson.Read<CourseReportReceipt>(response.Body) ?? new CourseReportReceipt());
        }

        /// <summary>
        /// Sends one problem report to the development team.
        /// </summary>
        /// <remarks>
        /// When an unsigned transport is available the report goes out on it; otherwise it goes through the session.
        /// </remarks>
        public async Task<CloudValue<ProblemReportReceipt>> SendProblemReportAsync(ProblemReport report,
            CancellationToken cancellation = default(CancellationToken))
        {
            // A null report fails locally with invalid_request.
            if (report == null)
                return CloudValue<ProblemReportReceipt>.Failed(CloudResult.Failed("There is no report to send.", "invalid_request"));

            CloudResponse response;
            ProblemReportReceipt receipt;
            if (_withoutSignIn != null)
            {
                // On the unsigned transport the report is serialized here with CloudJson.Write and
                // passed as JSON text. The session path below takes the object and serializes it
                // itself.
                response = await _withoutSignIn.SendAsync("POST", "/v1/reports", null, CloudJson.Write(report), cancellation).ConfigureAwait(false);
            }
            else
            {
                // With no unsigned transport, the report goes through the signed session instead.
                response = await _session.SendAsync("POST", "/v1/reports", report, cancellation).ConfigureAwait(false);
            }
            if (!response.Ok)
                return CloudValue<ProblemReportReceipt>.Failed(response);

            // A body that does not read yields an empty receipt rather than a failure, since the
            // report was accepted.
            receipt = CloudJson.Read<ProblemReportReceipt>(response.Body) ?? new ProblemReportReceipt();
            // When the server gives no reference, one is derived from reportId by
            // ProblemReportAnswers.ReferenceFor, so a receipt usually has something to show.
            if (string.IsNullOrEmpty(receipt.reference))
                receipt.reference = ProblemReportAnswers.ReferenceFor(receipt.reportId);
            return CloudValue<ProblemReportReceipt>.Succeeded(receipt);
        }

        /// <summary>
        /// Posts a round, after checking locally that it may be stored.
        /// </summary>
        public async Task<CloudValue<RoundReceipt>> SubmitRoundAsync(RoundSubmission round,
            CancellationToken cancellation = default(CancellationToken))
        {
            // A null round fails before the integrity check, which would otherwise be handed null.
            if (round == null)
                return CloudValue<RoundReceipt>.Failed(CloudResult.Failed(
                    "There is no round to post.", "server_error"));
            string why;
            // RoundIntegrity decides locally whether the round may be stored; the session's
            // IsDeveloper flag is passed in to that decision. A refusal carries RoundIntegrity's
            // own reason text with the code shot_not_measured, and nothing is posted.
            if (!RoundIntegrity.MayStore(round, _session.IsDeveloper, out why))
                return CloudValue<RoundReceipt>.Failed(CloudResult.Failed(why, "shot_not_measured"));

            var response = await _session.SendAsync("POST", "/v1/rounds", round, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<RoundReceipt>.Failed(response);

            // Unlike the list calls, an unreadable receipt is a failure: the caller needs to know
            // what the cloud recorded.
            var receipt = CloudJson.Read<RoundReceipt>(response.Body);
            if (receipt == null)
                return CloudValue<RoundReceipt>.Failed(CloudResult.Failed(
                    "The cloud did not say what it made of the round.", "server_error"));
            return CloudValue<RoundReceipt>.Succeeded(receipt);
        }

        /// <summary>Your own rounds.</summary>
        public async Task<CloudValue<RoundHistory>> RoundHistoryAsync(int limit = 50,
            CancellationToken cancellation = default(CancellationToken))
        {
            // The limit is sent as given, without the 1..50 bounds FriendRoundsAsync applies.
            var response = await _session.SendAsync("GET",
                "/v1/rounds?limit=" + limit.ToString(CultureInfo.InvariantCulture), null, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<RoundHistory>.Failed(response);
            // On success an unreadable body becomes an empty RoundHistory.
            return CloudValue<RoundHistory>.Succeeded(CloudJson.Read<RoundHistory>(response.Body) ?? new RoundHistory());
        }

        /// <summary>The replay of one round.</summary>
        /// <remarks>A cloud without the route is reported as a failure, never thrown.</remarks>
        public async Task<CloudValue<RoundReplay>> RoundReplayAsync(string roundId,
            CancellationToken cancellation = default(CancellationToken))
        {
            // A blank id fails locally; otherwise it is trimmed and escaped into the path.
            if (string.IsNullOrWhiteSpace(roundId))
                return CloudValue<RoundReplay>.Failed(CloudResult.Failed("No round was named.", "invalid_request"));
            var response = await _session.SendAsync("GET", "/v1/rounds/" + Segment(roundId.Trim()) + "/replay", null,
                cancellation).ConfigureAwait(false);
            // Checked before response.Ok so an older cloud's 404 gets a specific message. A 404
            // carrying a specific error code is not a missing route and falls through to the
            // general failure.
            if (IsMissingRoute(response))
                return CloudValue<RoundReplay>.Failed(CloudResult.Failed(
                    "This cloud can't show rounds again yet.", "not_found"));
            if (!response.Ok)
                return CloudValue<RoundReplay>.Failed(response);
            var replay = CloudJson.Read<RoundReplay>(response.Body);
            // A replay without a roundId is treated as unreadable, so a successful replay always
            // names its round.
            return replay != null && !string.IsNullOrEmpty(replay.roundId)
                ? CloudValue<RoundReplay>.Succeeded(replay)
                : CloudValue<RoundReplay>.Failed(CloudResult.Failed("The round could not be read.", "server_error"));
        }

        /// <summary>A friend's rounds; <paramref name="limit"/> is kept within 1..50.</summary>
        public async Task<CloudValue<RoundHistory>> FriendRoundsAsync(string accountId, int limit = 20,
            CancellationToken cancellation = default(CancellationToken))
        {
            // A blank account id fails locally before the limit is bounded.
            if (string.IsNullOrWhiteSpace(accountId))
                return CloudValue<RoundHistory>.Failed(CloudResult.Failed("No friend was named.", "invalid_request"));
            // Clamps into 1..50: 0 becomes 1, 200 becomes 50, and 20 stays 20.
            var bounded = Math.Max(1, Math.Min(50, limit));
            var response = await _session.SendAsync("GET",
                "/v1/friends/" + Segment(accountId.Trim()) + "/rounds?limit=" + bounded.ToString(CultureInfo.InvariantCulture),
                null, cancellation).ConfigureAwait(false);
            // As in RoundReplayAsync, a missing route on an older cloud is reported as not_found
            // with its own message.
            if (IsMissingRoute(response))
                return CloudValue<RoundHistory>.Failed(CloudResult.Failed(
                    "This cloud can't show a friend's rounds yet.", "not_found"));
            if (!response.Ok)
                return CloudValue<RoundHistory>.Failed(response);
            return CloudValue<RoundHistory>.Succeeded(CloudJson.Read<RoundHistory>(response.Body) ?? new RoundHistory());
        }

        /// <summary>Every tournament; <paramref name="openOnly"/> narrows to the open ones.</summary>
        public Task<CloudValue<List<TournamentSummary>>> TournamentsAsync(bool openOnly = true,
            CancellationToken cancellation = default(CancellationToken))
        {
            // Delegates with kind null, which adds no kind filter.
            return TournamentsAsync(null, openOnly, cancellation);
        }

        /// <summary>
        /// <paramref name="kind"/> filters to one kind of tournament; null asks for all.
        /// </summary>
        public async Task<CloudValue<List<TournamentSummary>>> TournamentsAsync(TournamentKind? kind,
            bool openOnly, CancellationToken cancellation = default(CancellationToken))
        {
            // openOnly is always sent, as the literal true or false, so the server never falls
            // back to a default of its own.
            var path = "/v1/tournaments?open=" + (openOnly ? "true" : "false");
            if (kind.HasValue)
                path += "&kind=" + kind.Value.ToString();
            var response = await _session.SendAsync("GET", path, null, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<List<TournamentSummary>>.Failed(response);
            // An unreadable body on success becomes an empty list.
            return CloudValue<List<TournamentSummary>>.Succeeded(
                CloudJson.Read<List<TournamentSummary>>(response.Body) ?? new List<TournamentSummary>());
        }

        /// <summary>The current Tour Week.</summary>
        public async Task<CloudValue<TournamentSummary>> CurrentTourWeekAsync(
            CancellationToken cancellation = default(CancellationToken))
        {
            // Takes no id; the server decides which Tour Week is current.
            var response = await _session.SendAsync("GET", "/v1/tournaments/current", null, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<TournamentSummary>.Failed(response);
            var week = CloudJson.Read<TournamentSummary>(response.Body);
            // A week without an id counts as unreadable rather than a valid but empty answer.
            if (week == null || string.IsNullOrEmpty(week.id))
                return CloudValue<TournamentSummary>.Failed(CloudResult.Failed(
                    "The cloud did not describe the Tour Week.", "server_error"));
            return CloudValue<TournamentSummary>.Succeeded(week);
        }

        public Task<CloudValue<Leaderboard>> LeaderboardAsync(string tournamentId,
            CancellationToken cancellation = default(CancellationToken))
        {
            // Delegates with round null, which asks for the running total.
            return LeaderboardAsync(tournamentId, null, cancellation);
        }

        /// <summary>
        /// One round of the contest rather than the running total.
        /// <paramref name="round"/> null keeps the running total.
        /// </summary>
        public async Task<CloudValue<Leaderboard>> LeaderboardAsync(string tournamentId, int? round,
            CancellationToken cancellation = default(CancellationToken))
        {
            var path = "/v1/tournaments/" + Segment(tournamentId) + "/leaderboard";
            // Only a positive round adds the query: 2 gives "?round=2", while 0, negatives and
            // null all fetch the running total.
            if (round != null && round.Value > 0)
                path += "?round=" + round.Value.ToString(CultureInfo.InvariantCulture);
            var response = await _session.SendAsync("GET", path, null, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<Leaderboard>.Failed(response);
            // On success an unreadable body becomes an empty Leaderboard.
            return CloudValue<Leaderboard>.Succeeded(CloudJson.Read<Leaderboard>(response.Body) ?? new Leaderboard());
        }

        /// <summary>Enters the caller in round <paramref name="roundNumber"/>.</summary>
        public async Task<CloudResult> StartRoundAsync(string tournamentId, int roundNumber,
            CancellationToken cancellation = default(CancellationToken))
        {
            // The tournament id is escaped but not checked locally.
            var path = "/v1/tournaments/" + Segment(tournamentId) + "/start";
            // rulesVersion and pinSheet are fixed values sent with every start request; only
            // roundNumber comes from the caller.
            var body = new StartRoundRequest { roundNumber = roundNumber, rulesVersion = 3, pinSheet = 1 };
            var response = await _session.SendAsync("POST", path, body, cancellation).ConfigureAwait(false);
            // Only success or failure comes back; any body in the answer is ignored.
            return response.Ok ? CloudResult.Succeeded() : CloudResult.Failed(response);
        }

        /// <summary>Your place in a Tour Week.</summary>
        public async Task<CloudValue<TourWeekState>> TourWeekStateAsync(string tournamentId,
            CancellationToken cancellation = default(CancellationToken))
        {
            // The tournament id is escaped but not checked locally; the "me" segment asks for the
            // caller's own state.
            var path = "/v1/tournaments/" + Segment(tournamentId) + "/me";
            var response = await _session.SendAsync("GET", path, null, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<TourWeekState>.Failed(response);
            // An unreadable body on success becomes an empty TourWeekState.
            return CloudValue<TourWeekState>.Succeeded(
                CloudJson.Read<TourWeekState>(response.Body) ?? new TourWeekState());
        }

        /// <summary>Your awards. Empty is a valid answer.</summary>
        public async Task<CloudValue<AwardList>> MyAwardsAsync(CancellationToken cancellation = default(CancellationToken))
        {
            // An unreadable body becomes an empty AwardList, which matches the rule that empty is
            // a valid answer.
            var response = await _session.SendAsync("GET", "/v1/me/awards", null, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<AwardList>.Failed(response);
            return CloudValue<AwardList>.Succeeded(CloudJson.Read<AwardList>(response.Body) ?? new AwardList());
        }

        /// <summary>The season standings for a calendar year.</summary>
        public async Task<CloudValue<List<SeasonRow>>> SeasonStandingsAsync(int year,
            int limit = 50, CancellationToken cancellation = default(CancellationToken))
        {
            // Year and limit are both sent as given, formatted with the invariant culture so
            // digits never pick up local separators.
            var path = "/v1/season/standings?year=" + year.ToString(CultureInfo.InvariantCulture) +
                       "&limit=" + limit.ToString(CultureInfo.InvariantCulture);
            var response = await _session.SendAsync("GET", path, null, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<List<SeasonRow>>.Failed(response);
            // On success an unreadable body becomes an empty list.
            return CloudValue<List<SeasonRow>>.Succeeded(
                CloudJson.Read<List<SeasonRow>>(response.Body) ?? new List<SeasonRow>());
        }

        public async Task<CloudValue<AchievementList>> MyAchievementsAsync(
            CancellationToken cancellation = default(CancellationToken))
        {
            // A cloud without this route gets a not_found failure with its own message, in the
            // same pattern as the friends and matches calls.
            var response = await _session.SendAsync("GET", "/v1/me/achievements", null, cancellation).ConfigureAwait(false);
            if (IsMissingRoute(response))
                return CloudValue<AchievementList>.Failed(CloudResult.Failed(
                    "This cloud has no achievements yet.", "not_found"));
            if (!response.Ok)
                return CloudValue<AchievementList>.Failed(response);
            // On success an unreadable body becomes an empty AchievementList.
            return CloudValue<AchievementList>.Succeeded(CloudJson.Read<AchievementList>(response.Body) ?? new AchievementList());
        }

        /// <summary>
        /// Saves the cosmetics and returns what the cloud now holds.
        /// </summary>
        public async Task<CloudValue<Locker>> SaveLockerAsync(Locker locker,
            CancellationToken cancellation = default(CancellationToken))
        {
            // A null locker is sent as an empty Locker, so the PUT always carries a body.
            var response = await _session.SendAsync("PUT", "/v1/me/locker", locker ?? new Locker(), cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<Locker>.Failed(response);
            // The server's copy is returned, not the one sent, so callers see whatever the cloud
            // kept.
            return CloudValue<Locker>.Succeeded(CloudJson.Read<Locker>(response.Body) ?? new Locker());
        }

        /// <summary>
        /// Your friend code, your friends, and the pending requests.
        /// </summary>
        public async Task<CloudValue<FriendList>> FriendsAsync(CancellationToken cancellation = default(CancellationToken))
        {
            // A GET with no body; the IsMissingRoute check below separates an older cloud from an
            // ordinary failure.
            var response = await _session.SendAsync("GET", "/v1/me/friends", null, cancellation).ConfigureAwait(false);
            // An older cloud has no route for this at all; that is a finding to show, not an error to throw.
            if (IsMissingRoute(response))
                return CloudValue<FriendList>.Failed(CloudResult.Failed(
                    "This cloud has no friends list yet.", "not_found"));
            // Any other failure is passed through with the server's own error.
            if (!response.Ok)
                return CloudValue<FriendList>.Failed(response);
            return CloudValue<FriendList>.Succeeded(CloudJson.Read<FriendList>(response.Body) ?? new FriendList());
        }

        /// <summary>Makes a new friend code.</summary>
        public async Task<CloudValue<FriendList>> NewFriendCodeAsync(
            CancellationToken cancellation = default(CancellationToken))
        {
            // A POST with no body. The answer reads as a full FriendList, so the new code arrives
            // together with the current friends.
            var response = await _session.SendAsync("POST", "/v1/me/friends/code", null, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<FriendList>.Failed(response);
            return CloudValue<FriendList>.Succeeded(CloudJson.Read<FriendList>(response.Body) ?? new FriendList());
        }

        /// <summary>Sends a request to whoever that code belongs to.</summary>
        /// <remarks>Only the code's form is checked here; everything else is the cloud's answer.</remarks>
        public async Task<CloudValue<AddFriendReceipt>> AddFriendAsync(string code,
            CancellationToken cancellation = default(CancellationToken))
        {
            // Only the code's form is checked; on refusal nothing is sent.
            if (!FriendCodes.IsWellFormed(code))
                return CloudValue<AddFriendReceipt>.Failed(CloudResult.Failed(
                    "A friend code is eight letters and digits, like ABCD-EFGH.", "invalid_request"));
            // The normalized code is what goes out, so variants of the same code reach the server
            // in one form.
            var response = await _session.SendAsync("POST", "/v1/me/friends/requests",
                new AddFriendRequest { code = FriendCodes.Normalize(code) }, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<AddFriendReceipt>.Failed(response);
            return CloudValue<AddFriendReceipt>.Succeeded(CloudJson.Read<AddFriendReceipt>(response.Body) ?? new AddFriendReceipt());
        }

        /// <summary>Accepts a request that was sent to you.</summary>
        public Task<CloudResult> AcceptFriendAsync(string requestId,
            CancellationToken cancellation = default(CancellationToken))
        {
            // The path is built before SimpleAsync checks the id; that order is harmless because
            // Segment maps null to an empty string instead of throwing.
            return SimpleAsync("POST", "/v1/me/friends/requests/" + Segment(requestId) + "/accept", requestId,
                "No friend request was named.", cancellation);
        }

        /// <summary>
        /// Same pattern as AcceptFriendAsync, on the decline route.
        /// </summary>
        public Task<CloudResult> DeclineFriendAsync(string requestId,
            CancellationToken cancellation = default(CancellationToken))
        {
            return SimpleAsync("POST", "/v1/me/friends/requests/" + Segment(requestId) + "/decline", requestId,
                "No friend request was named.", cancellation);
        }

        /// <summary>
        /// Uses DELETE on the request itself rather than a POST to an action route.
        /// </summary>
        public Task<CloudResult> CancelFriendRequestAsync(string requestId,
            CancellationToken cancellation = default(CancellationToken))
        {
            return SimpleAsync("DELETE", "/v1/me/friends/requests/" + Segment(requestId), requestId,
                "No friend request was named.", cancellation);
        }

        /// <summary>
        /// The account id is the friend's, and DELETE on it removes the friendship.
        /// </summary>
        public Task<CloudResult> RemoveFriendAsync(string accountId,
            CancellationToken cancellation = default(CancellationToken))
        {
            return SimpleAsync("DELETE", "/v1/me/friends/" + Segment(accountId), accountId,
                "No friend was named.", cancellation);
        }

        /// <summary>Your matches and any challenges waiting for an answer.</summary>
        public async Task<CloudValue<MatchList>> MyMatchesAsync(CancellationToken cancellation = default(CancellationToken))
        {
            // A cloud without this route gets a not_found failure instead of the raw 404.
            var response = await _session.SendAsync("GET", "/v1/me/matches", null, cancellation).ConfigureAwait(false);
            if (IsMissingRoute(response))
                return CloudValue<MatchList>.Failed(CloudResult.Failed("This cloud has no matches yet.", "not_found"));
            if (!response.Ok)
                return CloudValue<MatchList>.Failed(response);
            return CloudValue<MatchList>.Succeeded(CloudJson.Read<MatchList>(response.Body) ?? new MatchList());
        }

        /// <summary>One match and who has answered what.</summary>
        public async Task<CloudValue<MatchView>> MatchAsync(string matchId,
            CancellationToken cancellation = default(CancellationToken))
        {
            // A blank id fails locally; otherwise it is trimmed and escaped.
            if (string.IsNullOrWhiteSpace(matchId))
                return CloudValue<MatchView>.Failed(CloudResult.Failed("No match was named.", "invalid_request"));
            var response = await _session.SendAsync("GET", "/v1/matches/" + Segment(matchId.Trim()), null, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<MatchView>.Failed(response);
            var view = CloudJson.Read<MatchView>(response.Body);
            // A view without its match is treated as unreadable, so success always carries
            // view.match.
            return view != null && view.match != null
                ? CloudValue<MatchView>.Succeeded(view)
                : CloudValue<MatchView>.Failed(CloudResult.Failed("The match could not be read.", "server_error"));
        }

        /// <summary>
        /// Sends a challenge on a course.
        /// </summary>
        public async Task<CloudValue<MatchView>> CreateMatchAsync(CreateMatchRequest request,
            CancellationToken cancellation = default(CancellationToken))
        {
            // Both a null request and a blank courseId fail locally, before anything is sent.
            if (request == null || string.IsNullOrWhiteSpace(request.courseId))
                return CloudValue<MatchView>.Failed(CloudResult.Failed("Choose a course for the match.", "invalid_request"));
            var response = await _session.SendAsync("POST", "/v1/matches", request, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<MatchView>.Failed(response);
            // Read the same way as MatchAsync: a view without its match counts as unreadable.
            var view = CloudJson.Read<MatchView>(response.Body);
            // The match WAS made; it is the answer that could not be read. Saying "could not be made" here
            // would make a player send it again and be offered the same challenge twice.
            return view != null && view.match != null
                ? CloudValue<MatchView>.Succeeded(view)
                : CloudValue<MatchView>.Failed(CloudResult.Failed(
                    "The match was made, but its answer could not be read. Try REFRESH.", "server_error"));
        }

        /// <summary>Accepts a challenge that was sent to you.</summary>
        public Task<CloudResult> AcceptMatchAsync(string matchId,
            CancellationToken cancellation = default(CancellationToken))
        {
            // Same SimpleAsync pattern as the friend actions: blank id check, then a bodyless
            // POST.
            return SimpleAsync("POST", "/v1/matches/" + Segment(matchId) + "/accept", matchId, "No match was named.", cancellation);
        }

        public Task<CloudResult> DeclineMatchAsync(string matchId,
            CancellationToken cancellation = default(CancellationToken))
        {
            // Same pattern as AcceptMatchAsync, on the decline route.
            return SimpleAsync("POST", "/v1/matches/" + Segment(matchId) + "/decline", matchId, "No match was named.", cancellation);
        }

        /// <summary>
        /// Leaves a match you joined; cancelling one you made is <see cref="CancelMatchAsync"/>.
        /// </summary>
        public Task<CloudResult> LeaveMatchAsync(string matchId, CancellationToken cancellation = default(CancellationToken))
        {
            // A POST to the leave route; the match stays for the other players, unlike
            // CancelMatchAsync.
            return SimpleAsync("POST", "/v1/matches/" + Segment(matchId) + "/leave", matchId, "No match was named.", cancellation);
        }

        public Task<CloudResult> CancelMatchAsync(string matchId,
            CancellationToken cancellation = default(CancellationToken))
        {
            // DELETE on the match itself.
            return SimpleAsync("DELETE", "/v1/matches/" + Segment(matchId), matchId, "No match was named.", cancellation);
        }

        /// <summary>Invites more players into a match.</summary>
        public async Task<CloudResult> InviteToMatchAsync(string matchId, IEnumerable<string> accountIds,
            CancellationToken cancellation = default(CancellationToken))
        {
            // A blank match id fails locally; the id list itself is not checked.
            if (string.IsNullOrWhiteSpace(matchId))
                return CloudResult.Failed("No match was named.", "invalid_request");
            // The ids are copied into a new list, so the sequence is enumerated once, here. A null
            // sequence is sent as an empty list.
            var body = new MatchInviteRequest { accountIds = accountIds != null ? new List<string>(accountIds) : new List<string>() };
            // The match id is trimmed and escaped into the path.
            var response = await _session.SendAsync("POST", "/v1/matches/" + Segment(matchId.Trim()) + "/invite", body, cancellation).ConfigureAwait(false);
            return response.Ok ? CloudResult.Succeeded() : CloudResult.Failed(response);
        }

        // ----- Lobbies -----

        /// <summary>Opens a lobby you host.</summary>
        public async Task<CloudValue<LobbyView>> CreateLobbyAsync(CreateLobbyRequest request,
            CancellationToken cancellation = default(CancellationToken))
        {
            // A null request is replaced by a default CreateLobbyRequest, so the POST always has a
            // body.
            var response = await _session.SendAsync("POST", "/v1/lobbies", request ?? new CreateLobbyRequest(), cancellation).ConfigureAwait(false);
            // No fallback object is substituted, so success can carry a null LobbyView when the
            // body does not read.
            return response.Ok ? CloudValue<LobbyView>.Succeeded(CloudJson.Read<LobbyView>(response.Body))
                               : CloudValue<LobbyView>.Failed(response);
        }

        /// <summary>Joins a lobby by code; a code that does not normalize is refused before the network.</summary>
        public async Task<CloudValue<LobbyView>> JoinLobbyAsync(string code, Handedness handedness,
            CancellationToken cancellation = default(CancellationToken))
        {
            // An empty normalized code means the input was not a lobby code, and it is refused
            // before the network.
            var normal = LobbyRules.NormalizeCode(code);
            if (normal.Length == 0)
                return CloudValue<LobbyView>.Failed(CloudResult.Failed(
                    "That isn't a lobby code. It's eight letters and numbers.", "invalid_request"));
            // Only handedness travels in the body; the code goes in the path.
            var request = new JoinLobbyRequest { handedness = handedness };
            var response = await _session.SendAsync("POST", "/v1/lobbies/" + Segment(normal) + "/join", request,
                cancellation).ConfigureAwait(false);
            // As in CreateLobbyAsync, success may carry a null LobbyView.
            return response.Ok ? CloudValue<LobbyView>.Succeeded(CloudJson.Read<LobbyView>(response.Body))
                               : CloudValue<LobbyView>.Failed(response);
        }

        /// <summary>Invites players into a lobby.</summary>
        public async Task<CloudResult> InviteToLobbyAsync(string code, IEnumerable<string> accountIds,
            CancellationToken cancellation = default(CancellationToken))
        {
            // The ids are copied into a new list and a null sequence becomes empty, as in
            // InviteToMatchAsync.
            var request = new LobbyInviteRequest { accountIds = accountIds != null ? new List<string>(accountIds) : new List<string>() };
            // The code is normalized the same way as in JoinLobbyAsync before it is escaped into
            // the path.
            var normal = LobbyRules.NormalizeCode(code);
            var response = await _session.SendAsync("POST", "/v1/lobbies/" + Segment(normal) + "/invite", request,
                cancellation).ConfigureAwait(false);
            return response.Ok ? CloudResult.Succeeded() : CloudResult.Failed(response);
        }

        /// <summary>Your open lobby invitations.</summary>
        public async Task<CloudValue<LobbyInviteList>> LobbyInvitesAsync(
            CancellationToken cancellation = default(CancellationToken))
        {
            // On success an unreadable body becomes an empty LobbyInviteList.
            var response = await _session.SendAsync("GET", "/v1/me/lobby-invites", null, cancellation).ConfigureAwait(false);
            return response.Ok ? CloudValue<LobbyInviteList>.Succeeded(CloudJson.Read<LobbyInviteList>(response.Body) ?? new LobbyInviteList())
                               : CloudValue<LobbyInviteList>.Failed(response);
        }

        /// <summary>
        /// Shared helper for bodyless action calls. The caller builds the path, id serves only for
        /// the blank check, noId is the message on failure, and any response body is ignored.
        /// </summary>
        private async Task<CloudResult> SimpleAsync(string method, string path, string id, string noId,
            CancellationToken cancellation)
        {
            // A blank id fails with invalid_request before any request is made.
            if (string.IsNullOrWhiteSpace(id))
                return CloudResult.Failed(noId, "invalid_request");
            var response = await _session.SendAsync(method, path, null, cancellation).ConfigureAwait(false);
            return response.Ok ? CloudResult.Succeeded() : CloudResult.Failed(response);
        }

        /// <summary>
        /// A 404 without an error block (or with only the generic server code) means the route itself is
        /// missing, i.e. the cloud is older than this client.
        /// </summary>
        private static bool IsMissingRoute(CloudResponse response)
        {
            // Examples: 404 with no error block gives true; 404 with code server_error gives true;
            // 404 with code not_found gives false, since that means a real route found nothing;
            // 500 gives false.
            return response.Status == 404 && (response.Error == null || response.Error.code == "server_error");
        }

        /// <summary>
        /// Uploads the profile state and returns what the cloud now holds.
        /// </summary>
        public async Task<CloudValue<ProfileSyncResponse>> SyncProfileAsync(ProfileSyncRequest profile,
            CancellationToken cancellation = default(CancellationToken))
        {
            // The whole profile is sent with PUT; a null profile is passed to the session as
            // given.
            var response = await _session.SendAsync("PUT", "/v1/me/profile", profile, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<ProfileSyncResponse>.Failed(response);
            // The cloud's answer is returned, with an empty response when it does not read.
            return CloudValue<ProfileSyncResponse>.Succeeded(CloudJson.Read<ProfileSyncResponse>(response.Body) ?? new ProfileSyncResponse());
        }

        /// <summary>
        /// Your player profile.
        /// </summary>
        public async Task<CloudValue<PlayerProfileDoc>> PlayerProfileAsync(
            CancellationToken cancellation = default(CancellationToken))
        {
            // On success an unreadable body becomes an empty PlayerProfileDoc.
            var response = await _session.SendAsync("GET", "/v1/me/player/profile", null, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<PlayerProfileDoc>.Failed(response);
            return CloudValue<PlayerProfileDoc>.Succeeded(CloudJson.Read<PlayerProfileDoc>(response.Body) ?? new PlayerProfileDoc());
        }

        /// <summary>
        /// Saves a profile and returns what is now stored.
        /// </summary>
        public async Task<CloudValue<PlayerProfileDoc>> SavePlayerProfileAsync(PlayerProfileDoc doc,
            CancellationToken cancellation = default(CancellationToken))
        {
            // The document is sent as given; the stored version comes back below.
            var response = await _session.SendAsync("PUT", "/v1/me/player/profile", doc, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<PlayerProfileDoc>.Failed(response);
            return CloudValue<PlayerProfileDoc>.Succeeded(CloudJson.Read<PlayerProfileDoc>(response.Body) ?? new PlayerProfileDoc());
        }

        /// <summary>
        /// Changes since the cursor last seen. When the answer cannot be read, the cursor stays where it was.
        /// </summary>
        public async Task<CloudValue<PlayerItemsPage>> PullPlayerItemsAsync(long after,
            CancellationToken cancellation = default(CancellationToken))
        {
            // The cursor is sent as a plain integer in invariant form, e.g. after=120.
            var response = await _session.SendAsync("GET",
                "/v1/me/player/items?after=" + after.ToString(CultureInfo.InvariantCulture), null, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<PlayerItemsPage>.Failed(response);
            var page = CloudJson.Read<PlayerItemsPage>(response.Body);
            // When the body does not read, the empty page keeps the cursor the caller sent. With
            // after=120 the next pull starts at 120 again, so no changes are skipped.
            if (page == null)
            {
                page = new PlayerItemsPage();
                page.cursor = after;
            }
            return CloudValue<PlayerItemsPage>.Succeeded(page);
        }

        /// <summary>
        /// Sends local changes to the cloud.
        /// </summary>
        public async Task<CloudValue<PlayerItemsPushed>> PushPlayerItemsAsync(PlayerItemsPush push,
            CancellationToken cancellation = default(CancellationToken))
        {
            // The push is sent as given; the cloud's acknowledgement comes back below.
            var response = await _session.SendAsync("POST", "/v1/me/player/items", push, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<PlayerItemsPushed>.Failed(response);
            // An unreadable acknowledgement becomes an empty PlayerItemsPushed rather than a
            // failure.
            return CloudValue<PlayerItemsPushed>.Succeeded(CloudJson.Read<PlayerItemsPushed>(response.Body) ?? new PlayerItemsPushed());
        }

        /// <summary>The account's signed-in sessions.</summary>
        public async Task<CloudValue<SessionList>> SessionsAsync(
            CancellationToken cancellation = default(CancellationToken))
        {
            // Lists the account's signed-in sessions; an unreadable body becomes an empty
            // SessionList.
            var response = await _session.SendAsync("GET", "/v1/me/sessions", null, cancellation).ConfigureAwait(false);
            if (!response.Ok)
                return CloudValue<SessionList>.Failed(response);
            return CloudValue<SessionList>.Succeeded(CloudJson.Read<SessionList>(response.Body) ?? new SessionList());
        }

        /// <summary>Signs one device out of this account.</summary>
        public async Task<CloudResult> RevokeSessionAsync(string sessionId,
            CancellationToken cancellation = default(CancellationToken))
        {
            // A blank id fails locally; otherwise it is trimmed and escaped.
            if (string.IsNullOrWhiteSpace(sessionId))
                return CloudResult.Failed("No signed-in device was named.", "invalid_request");
            var response = await _session.SendAsync("DELETE", "/v1/me/sessions/" + Segment(sessionId.Trim()),
                null, cancellation).ConfigureAwait(false);
            return response.Ok ? CloudResult.Succeeded() : CloudResult.Failed(response);
        }

        /// <summary>
        /// Asks for a password reset email for the given address. Sent without the session's sign-in.
        /// </summary>
        public async Task<CloudResult> ForgotPasswordAsync(string email,
            CancellationToken cancellation = default(CancellationToken))
        {
            // A blank address fails locally; otherwise it is trimmed before it is sent.
            if (string.IsNullOrWhiteSpace(email))
                return CloudResult.Failed("No email address was given.", "invalid_request");
            var body = new ForgotPasswordRequest { email = email.Trim() };
            // Goes through SendWithoutSignInAsync, so no session sign-in is attached when an
            // unsigned transport exists.
            var response = await SendWithoutSignInAsync("POST", "/v1/auth/forgot", body, cancellation).ConfigureAwait(false);
            return response.Ok ? CloudResult.Succeeded() : CloudResult.Failed(response);
        }

        /// <summary>
        /// Asks the cloud to send another verification email. Sent without the session's sign-in.
        /// </summary>
        public async Task<CloudResult> ResendVerificationAsync(string email, CancellationToken cancellation = default(CancellationToken))
        {
            // Same local check and trimming as ForgotPasswordAsync.
            if (string.IsNullOrWhiteSpace(email))
                return CloudResult.Failed("No email address was given.", "invalid_request");
            var body = new ResendVerificationRequest { email = email.Trim() };
            // Also sent without the session's sign-in where possible.
            var response = await SendWithoutSignInAsync("POST", "/v1/auth/verify/resend", body, cancellation).ConfigureAwait(false);
            return response.Ok ? CloudResult.Succeeded() : CloudResult.Failed(response);
        }

        /// <summary>
        /// What the website says about itself.
        /// </summary>
        public async Task<CloudValue<SiteInfo>> SiteAsync(CancellationToken cancellation = default(CancellationToken))
        {
            // Deliberately without a sign-in header.
            var response = await SendWithoutSignInAsync("GET", "/v1/site", null, cancellation).ConfigureAwait(false);
            // An ordinary failed status is passed through with the server's error.
            if (!response.Ok)
                return CloudValue<SiteInfo>.Failed(response);
            var site = CloudJson.Read<SiteInfo>(response.Body);
            // A body that does not read is a failure, so success always carries a SiteInfo.
            if (site == null)
                return CloudValue<SiteInfo>.Failed(CloudResult.Failed(
                    "The cloud did not describe its website.", "server_error"));
            return CloudValue<SiteInfo>.Succeeded(site);
        }

        /// <summary>
        /// Asks for a license for this machine's device id.
        /// </summary>
        public async Task<CloudValue<LicenseResponse>> LicenseAsync(LicenseRequest request,
            CancellationToken cancellation = default(CancellationToken))
        {
            // A null request or a device id that LicenseRules rejects fails locally. A first
            // license goes through the signed session.
            if (request == null || !LicenseRules.IsDeviceId(request.deviceId))
                return CloudValue<LicenseResponse>.Failed(CloudResult.Failed(
                    "This computer has no id to license.", "invalid_request"));
            return LicenseFrom(await _session.SendAsync("POST", "/v1/license", request, cancellation).ConfigureAwait(false));
        }

        /// <summary>Renews an earlier license, without the session's sign-in.</summary>
        public async Task<CloudValue<LicenseResponse>> RenewLicenseAsync(LicenseRenewRequest request,
            CancellationToken cancellation = default(CancellationToken))
        {
            // Renewal needs both an earlier license string and a valid device id, and it is sent
            // without the session's sign-in.
            if (request == null || string.IsNullOrEmpty(request.license) || !LicenseRules.IsDeviceId(request.deviceId))
                return CloudValue<LicenseResponse>.Failed(CloudResult.Failed(
                    "There is no license to renew.", "invalid_request"));
            return LicenseFrom(await SendWithoutSignInAsync("POST", "/v1/license/renew", request, cancellation).ConfigureAwait(false));
        }

        /// <summary>
        /// Shared by both license calls, so a first license and a renewal are judged by the same
        /// rules.
        /// </summary>
        private static CloudValue<LicenseResponse> LicenseFrom(CloudResponse response)
        {
            if (!response.Ok)
                return CloudValue<LicenseResponse>.Failed(response);
            var answer = CloudJson.Read<LicenseResponse>(response.Body);
            // An answer with an empty state is treated as unreadable, so success always has a
            // state.
            if (answer == null || string.IsNullOrEmpty(answer.state))
                return CloudValue<LicenseResponse>.Failed(CloudResult.Failed(
                    "The cloud's answer about the license couldn't be read.", "server_error"));
            return CloudValue<LicenseResponse>.Succeeded(answer);
        }

        /// <summary>
        /// Sends a call without the session's sign-in. With no unsigned transport configured, it falls
        /// back to the session.
        /// </summary>
        private Task<CloudResponse> SendWithoutSignInAsync(string method, string path, object body,
            CancellationToken cancellation)
        {
            // With no unsigned transport the call goes through the session, which serializes the
            // body itself.
            if (_withoutSignIn == null)
                return _session.SendAsync(method, path, body, cancellation);
            // The raw transport takes JSON text, so the body is serialized here; a null body stays
            // null.
            var json = body == null ? null : CloudJson.Write(body);
            return _withoutSignIn.SendAsync(method, path, null, json, cancellation);
        }

        /// <summary>
        /// Ids are escaped before they go into a URL path.
        /// </summary>
        private static string Segment(string id)
        {
            // A null id becomes an empty segment instead of throwing. Reserved characters are
            // escaped, so "a/b c" becomes "a%2Fb%20c" and cannot add path levels.
            return Uri.EscapeDataString(id ?? string.Empty);
        }

        private static CloudCourseSummary SummaryOf(CourseUploadTicket ticket, CourseUploadRequest request)
        {
            // Built locally when the server gives only a ticket. sizeBytes is the compressed size,
            // and updatedUtc is this machine's clock, not the server's.
            return new CloudCourseSummary
            {
                id = ticket.courseId,
                name = request.name,
                holes = request.holes,
                imported = request.imported,
                revision = ticket.revision,
                sizeBytes = request.compressedBytes,
                sha256 = request.sha256,
                updatedUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Gzips UTF-8 text.
        /// </summary>
        public static byte[] Zip(string text)
        {
            // The buffer outlives the gzip stream; leaveOpen true on the next line keeps disposing
            // the gzip stream from closing it.
            using (var buffer = new MemoryStream())
            {
                using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal, true))
                using (var writer = new StreamWriter(gzip, new UTF8Encoding(false)))
                    writer.Write(text);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Reverses Zip. A stream that is not valid gzip throws InvalidDataException, which
        /// FetchCourseAsync catches.
        /// </summary>
        public static string Unzip(byte[] gzip)
        {
            using (var buffer = new MemoryStream(gzip))
            using (var source = new GZipStream(buffer, CompressionMode.Decompress))
            using (var reader = new StreamReader(source, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text. A null text throws ArgumentNullException from
        /// GetBytes.
        /// </summary>
        public static string Sha256Hex(string text)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                // A SHA-256 digest is 32 bytes, so the builder is sized for 64 characters.
                var builder = new StringBuilder(bytes.Length * 2);
                foreach (var b in bytes)
                    builder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }
    }
}
