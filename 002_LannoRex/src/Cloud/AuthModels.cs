using System;
using System.Collections.Generic;
using LannoRex.Core;
using Newtonsoft.Json;

namespace LannoRex.Cloud
{
    /// <summary>
    /// A failure as the API describes it. `code` is what callers switch on; `message` is the server's own
    /// sentence, already the sentence to show, so new codes can appear without old clients needing to
    /// know them.
    ///
    /// Public so the CLIENT can synthesise one: a call that never reaches a server fails in exactly the
    /// shape a call that reached one does, which is what lets every caller test a code instead of an
    /// exception.
    /// </summary>
    public sealed class ApiError
    {
        /// <summary>
        /// Both default to empty rather than null, so a caller can compare a code without a null
        /// check.
        /// </summary>
        public string code = string.Empty;
        public string message = string.Empty;

        /// <summary>The tier the refused request needed, when the server names one.</summary>
        public string requiredTier;

        /// <summary>
        /// The short reference the server printed when it caught a failure, on a `server_error` from a
        /// build that stamps one. Null otherwise, and a caller must not turn that into a reference that
        /// matches nothing.
        /// </summary>
        public string reference;

        // The vocabulary the server speaks. Constants, not an enum, because a client that predates a new
        // code must still deserialise one it has never heard of rather than throw on it.
        public const string InvalidRequest = "invalid_request";
        public const string InvalidCredentials = "invalid_credentials";
        public const string EmailInUse = "email_in_use";
        public const string WeakPassword = "weak_password";
        public const string CodeWrong = "code_wrong";
        public const string UpdateGame = "update_game";
        public const string NotSignedIn = "not_signed_in";
        public const string TokenExpired = "token_expired";
        public const string PlanRequired = "plan_required";
        public const string QuotaExceeded = "quota_exceeded";
        public const string NotFound = "not_found";
        public const string Conflict = "conflict";
        public const string ShotNotMeasured = "shot_not_measured";
        public const string MonitorNotDeclared = "monitor_not_declared";
        public const string DeveloperOnly = "developer_only";
        public const string TooManyRequests = "too_many_requests";
        public const string ServerError = "server_error";

        /// <summary>The login is correct but the account never proved it owns the address.</summary>
        public const string EmailNotVerified = "email_not_verified";

        /// <summary>Never produced by a server: the client could not reach one at all.</summary>
        public const string Unreachable = "unreachable";

        /// <summary>
        /// A course published with no provenance attached. Client-made, like `Unreachable`: the SERVER
        /// never sends it. It exists so an author can be asked to say where their work comes from.
        /// </summary>
        public const string AttributionMissing = "attribution_missing";

        /// <summary>Refused because the course is the player's own.</summary>
        public const string OwnCourse = "own_course";

        /// <summary>
        /// Online course maps were switched off in Settings when one was asked for. Switching them off has
        /// to stop THIS computer asking, even while the cloud itself is on. The client produces this code.
        /// </summary>
        public const string MapsOff = "maps_off";

        /// <summary>
        /// The map service did not answer: no network, or none reached in time. Client-made for the same
        /// reason `MapsOff` is. Distinct from `Unreachable`, which is the game's OWN server being gone.
        /// </summary>
        public const string MapsUnavailable = "maps_unavailable";

        public ApiError() { }

        public ApiError(string code, string message)
        {
            // Nulls are stored as empty for the same reason as the field defaults.
            this.code = code ?? string.Empty;
            this.message = message ?? string.Empty;
        }
    }

    /// <summary>POST /v1/auth/register</summary>
    public sealed class RegisterRequest
    {
        /// <summary>
        /// Ask for a six-digit code emailed to this address instead of a link clicked in it. Unset by
        /// default, so a build that predates this field keeps the old handover.
        /// </summary>
        public bool withCode;

        public string email = string.Empty;
        public string password = string.Empty;
        public string displayName = string.Empty;
        /// <summary>
        /// "unknown" rather than empty, so the server always receives some monitor name.
        /// </summary>
        public string monitorId = "unknown";
        public string deviceName = string.Empty;

        /// <summary>
        /// The stable id of THIS computer, so sessions can be told apart by where they were played.
        /// Optional; the session still works without it.
        /// </summary>
        public string deviceId = string.Empty;
    }

    /// <summary>
    /// What a registration answers while the account waits for its emailed code: the address, how many
    /// minutes the code lives, and the sentence to show. Nothing with a code in it.
    /// </summary>
    public sealed class RegisterPending
    {
        /// <summary>
        /// Defaults true: this shape is only sent while a code is awaited.
        /// </summary>
        public bool pending = true;
        public string email = string.Empty;
        /// <summary>
        /// How long the emailed code stays valid, in minutes, for the sentence the client shows.
        /// </summary>
        public int minutes;
        public string message = string.Empty;
    }

    /// <summary>`POST /auth/register/confirm`: the address and the six digits from it.</summary>
    public sealed class RegisterConfirmRequest
    {
        public string email = string.Empty;
        public string code = string.Empty;
        public string deviceName = string.Empty;
        public string deviceId = string.Empty;
    }

    /// <summary>POST /v1/auth/login</summary>
    public sealed class SignInRequest
    {
        public string email = string.Empty;
        public string password = string.Empty;
        public string deviceName = string.Empty;

        /// <summary>
        /// The stable id of THIS computer, so sessions can be told apart by where they were played.
        /// Optional; the session still works without it.
        /// </summary>
        public string deviceId = string.Empty;
    }

    /// <summary>POST /v1/auth/forgot-password</summary>
    public sealed class ForgotPasswordRequest
    {
        public string email = string.Empty;
    }

    /// <summary>POST /v1/auth/resend-verification</summary>
    public sealed class ResendVerificationRequest
    {
        public string email = string.Empty;
    }

    /// <summary>
    /// GET /v1/site, the page's configuration and the signed download list.
    ///
    /// Public and unauthenticated, and deliberately small: the package addresses, their hashes and
    /// signatures, and what Pro costs.
    /// </summary>
    public sealed class SiteInfo
    {
        /// <summary>
        /// A server that omits this reads as false under JSON defaults, hiding the page rather than
        /// showing a half-configured one.
        /// </summary>
        public bool websiteEnabled;

        /// <summary>
        /// Whether the server will take money. Distinct from `websiteEnabled`, which is about the page
        /// existing at all: a server built before this field answers without it, so it reads as false --
        /// which is the right way to be wrong about payments.
        /// </summary>
        public bool paymentsLive;

        public string publicUrl = string.Empty;
        public string supportEmail = string.Empty;

        /// <summary>The fallback address for a server that sends no per-platform list.</summary>
        public string downloadUrl = string.Empty;

        public string latestVersion = string.Empty;

        /// <summary>One entry per platform.</summary>
        public List<SiteDownload> downloads = new List<SiteDownload>();

        public string proPriceText = string.Empty;
    }

    /// <summary>One package address -- a `SiteInfo.downloads` entry -- with the hash and signature it is proved by.</summary>
    public sealed class SiteDownload
    {
        /// <summary>The three platforms, as the server names them.</summary>
        public static readonly string[] Platforms = { Windows, Mac, Linux };

        /// <summary>
        /// Platform names as sent over the wire; matching in For ignores case.
        /// </summary>
        public const string Windows = "win";
        public const string Mac = "mac";
        public const string Linux = "linux";

        public string platform = Windows;
        public string url = string.Empty;
        public string version = string.Empty;
        public string sha256 = string.Empty;
        public string signature = string.Empty;
        /// <summary>
        /// Zero when the server sends no size.
        /// </summary>
        public long sizeBytes;

        /// <summary>
        /// The first entry for one platform that has an address, or what `downloadUrl` says when an old
        /// server means Windows.
        ///
        /// Once `downloads` holds anything it is the whole truth, and a platform missing from it means
        /// nothing was built for it -- falling back to `downloadUrl` then would hand out the Windows zip
        /// to a Mac and call it an update.
        /// </summary>
        public static SiteDownload For(SiteInfo site, string platform)
        {
            if (site == null) return null;
            if (site.downloads != null)
            {
                for (int i = 0; i < site.downloads.Count; i++)
                {
                    SiteDownload d = site.downloads[i];
                    // An entry with no address is skipped, so a later entry for the same platform
                    // can still answer.
                    if (d == null || !string.Equals(d.platform, platform, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(d.url)) continue;
                    return d;
                }
                // A non-empty list that holds nothing usable for this platform ends the search
                // with null.
                if (site.downloads.Count > 0) return null;
            }
            if (platform == Windows && !string.IsNullOrEmpty(site.downloadUrl))
                return new SiteDownload { platform = Windows, url = site.downloadUrl, version = site.latestVersion ?? string.Empty };
            return null;
        }
    }

    /// <summary>POST /v1/auth/refresh</summary>
    public sealed class RefreshRequest
    {
        public string refreshToken = string.Empty;
    }

    /// <summary>POST /v1/auth/logout</summary>
    public sealed class SignOutRequest
    {
        /// <summary>Sign out of every other device too, not just this one.</summary>
        public bool allDevices;

        /// <summary>The one session to end. Empty ends the session the access token names.</summary>
        public string refreshToken = string.Empty;
    }

    /// <summary>
    /// What login and refresh hand back.
    ///
    /// `accessToken` is the short-lived token carried in the Authorization header; `refreshToken` is the
    /// long-lived secret that mints new ones.
    /// </summary>
    public sealed class TokenResponse
    {
        public string accessToken = string.Empty;
        public string refreshToken = string.Empty;
        /// <summary>
        /// Both expiries are UTC; a client compares them with the UTC clock, not local time.
        /// </summary>
        public DateTime accessExpiresUtc;
        public DateTime refreshExpiresUtc;
        /// <summary>
        /// Never null by default, so a response that omits the account still gives an empty
        /// summary.
        /// </summary>
        public AccountSummary account = new AccountSummary();
    }

    /// <summary>One signed-in device, from GET /v1/auth/sessions.</summary>
    public sealed class SessionInfo
    {
        public string id = string.Empty;
        public string deviceName = string.Empty;
        public DateTime createdUtc;
        public DateTime lastUsedUtc;
        /// <summary>
        /// True for the session making this request, so the list can mark "this device".
        /// </summary>
        public bool current;
    }

    public sealed class SessionList
    {
        public List<SessionInfo> sessions = new List<SessionInfo>();
    }

    /// <summary>
    /// Who the server says this account is.
    ///
    /// Carries no password material. What the plan withholds is enforced where the data lives, on the
    /// server.
    /// </summary>
    public sealed class AccountSummary
    {
        public string id = string.Empty;
        public string email = string.Empty;
        public string displayName = string.Empty;
        public string monitorId = "unknown";

        /// <summary>
        /// Sent and read as the tier's name, so a reordered enum does not change what the server
        /// sees.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public PlanTier tier;

        /// <summary>Null when the plan never runs out.</summary>
        public DateTime? planExpiresUtc;

        /// <summary>
        /// False until the address is proved; sign-in refusals for this arrive as
        /// email_not_verified.
        /// </summary>
        public bool emailVerified;

        /// <summary>The server's own developer flag.</summary>
        public bool isDeveloper;

        /// <summary>Whether the account's plan tier allows a feature.</summary>
        public bool Allows(PlanFeature feature) { return PlanRules.Allows(tier, feature); }

        /// <summary>The server's official handicap index, or null when it has none.</summary>
        public double? handicapIndex;
    }

    /// <summary>
    /// One connected player's identity preferences, synced.
    ///
    /// THE LAST WRITE IS THE WHOLE TRUTH. There is no history, no per-field clock, and no attempt to merge
    /// two computers' idea of `carries`: this is what the player set most recently, somewhere.
    /// </summary>
    public sealed class ProfileSyncRequest
    {
        /// <summary>
        /// Names, not numbers, on the wire, as with tier.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Handedness handedness;

        public string displayName = string.Empty;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public TeeSet tees = TeeSet.Middle;

        public string monitorId = "unknown";

        /// <summary>What the player measures their own carry to, per club.</summary>
        public Dictionary<string, double> carries = new Dictionary<string, double>();

        /// <summary>
        /// Stamped when the object is built, so a record built from stale data still claims to be
        /// recent unless set.
        /// </summary>
        public DateTime updatedUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// What the server decided. `serverWon` means the server had a NEWER record than the request and
    /// returns that instead of storing what was sent.
    /// </summary>
    public sealed class ProfileSyncResponse
    {
        /// <summary>The server already held a newer record, so it kept its own instead of storing this request.</summary>
        public bool serverWon;

        /// <summary>The record the server holds after this request.</summary>
        public ProfileSyncRequest profile = new ProfileSyncRequest();
    }

    /// <summary>Set or clear an account's plan.</summary>
    public sealed class SetPlanRequest
    {
        public string email = string.Empty;

        /// <summary>
        /// Tier as its name, like AccountSummary.tier.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public PlanTier tier;

        /// <summary>Null clears the date and makes the plan permanent.</summary>
        public DateTime? expiresUtc;

        public string note = string.Empty;
    }

    /// <summary>
    /// One earned milestone, as players see it. Deliberately carries no account id because these travel
    /// in lists that also carry everyone else's names.
    /// </summary>
    public sealed class AwardSummary
    {
        public string id = string.Empty;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public AwardKind kind;

        public int roundNumber;

        /// <summary>
        /// UTC, like every other timestamp in these contracts.
        /// </summary>
        public DateTime awardedUtc;

        /// <summary>Non-empty only for Tour Week awards.</summary>
        public string tournamentId = string.Empty;

        /// <summary>Non-empty only for Tour Week awards.</summary>
        public string tournamentName = string.Empty;

        /// <summary>The season number; zero for non-season awards.</summary>
        public int season;

        /// <summary>Kind-specific display text.</summary>
        public string detail = string.Empty;
    }

    public sealed class AwardList
    {
        public List<AwardSummary> awards = new List<AwardSummary>();

        /// <summary>The current season number.</summary>
        public int season;

        /// <summary>The caller's points and rank this season; zero means no points yet.</summary>
        public int seasonPoints;
        /// <summary>
        /// Zero rank, like zero points, means the caller has not placed this season.
        /// </summary>
        public int seasonRank;
    }

    /// <summary>One player's row in a season ranking.</summary>
    public sealed class SeasonRow
    {
        public int rank;
        public int points;
        public int events;
        public int wins;

        public string displayName = string.Empty;
        public string accountId = string.Empty;
    }

    /// <summary>Season points for a Tour Week result, so every caller uses the same table.</summary>
    public static class SeasonPoints
    {
        /// <summary>What an entered round is worth outside the top twenty-five.</summary>
        public const int ForEntering = 5;

        public static int For(int rank, bool entered)
        {
            // A player who did not enter earns nothing, whatever rank is passed.
            if (!entered) return 0;
            // 100, 60, 40, 30 and 25 for first to fifth place.
            if (rank == 1) return 100;
            if (rank == 2) return 60;
            if (rank == 3) return 40;
            if (rank == 4) return 30;
            if (rank == 5) return 25;
            // Sixth to tenth share 20 points; eleventh to twenty-fifth share 10.
            if (rank >= 6 && rank <= 10) return 20;
            if (rank >= 11 && rank <= 25) return 10;
            // Any other rank, including zero or negative, earns the entry value.
            return ForEntering;
        }
    }

    /// <summary>
    /// Names and rules used by award display, so no screen invents a second table.
    /// </summary>
    public static class AwardText
    {
        /// <summary>The player-facing name, kept here so every screen and notification agrees.</summary>
        public static string Title(AwardKind kind)
        {
            switch (kind)
            {
                case AwardKind.HoleInOne: return "HOLE IN ONE";
                case AwardKind.Albatross: return "ALBATROSS";
                case AwardKind.Eagle: return "FIRST EAGLE OF THE SEASON";
                case AwardKind.BeatThePro: return "BEAT THE PRO";
                case AwardKind.FirstTourWeek: return "FIRST TOUR WEEK";
                case AwardKind.TourWeekWinner: return "TOUR WEEK WINNER";
                case AwardKind.TourWeekTop3: return "TOUR WEEK TOP 3";
                case AwardKind.TourWeekTop10: return "TOUR WEEK TOP 10";
                case AwardKind.LowRoundOfTheDay: return "LOW ROUND OF THE DAY";
                case AwardKind.WentTheDistance: return "WENT THE DISTANCE";
                case AwardKind.ThreeWeeksRunning: return "THREE WEEKS RUNNING";
                // An unknown kind shows its enum name in capitals rather than nothing.
                default: return kind.ToString().ToUpperInvariant();
            }
        }

        /// <summary>The award rule, kept beside every caller's display text.</summary>
        public static string Rule(AwardKind kind)
        {
            switch (kind)
            {
                case AwardKind.HoleInOne: return "Hole a tee shot.";
                case AwardKind.Albatross: return "Score three under par on a hole.";
                case AwardKind.Eagle: return "Make your first eagle of the season.";
                case AwardKind.BeatThePro: return "Shoot a Tour Week round lower than the day's pro target.";
                case AwardKind.FirstTourWeek: return "Play your first Tour Week round.";
                case AwardKind.TourWeekWinner: return "Finish first on the week's board when it closes.";
                case AwardKind.TourWeekTop3: return "Finish in the top three when the week closes.";
                case AwardKind.TourWeekTop10: return "Finish in the top ten when the week closes.";
                case AwardKind.LowRoundOfTheDay: return "Shoot the lowest round of a Tour Week day.";
                case AwardKind.WentTheDistance: return "Play every round of a Tour Week.";
                case AwardKind.ThreeWeeksRunning: return "Play a round in each of three Tour Weeks running.";
                default: return string.Empty;
            }
        }

        /// <summary>Kind-specific detail with the title on the same concise line.</summary>
        public static string Line(AwardSummary award)
        {
            if (award == null) return string.Empty;
            string line = Title(award.kind);
            // Blank detail or tournament text is skipped, so no stray separator is left dangling.
            if (!string.IsNullOrWhiteSpace(award.detail)) line += " · " + award.detail.Trim();
            if (!string.IsNullOrWhiteSpace(award.tournamentName)) line += " · " + award.tournamentName.Trim();
            return line;
        }

        /// <summary>Season rank with its points, or a quiet prompt when the caller has none.</summary>
        public static string SeasonLine(AwardList list)
        {
            if (list == null) return string.Empty;
            string season = "SEASON " + list.season.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Either value at zero or below reads as no points yet, so a rank with no points is
            // never shown.
            return list.seasonPoints <= 0 || list.seasonRank <= 0
                ? season + " · NO POINTS YET"
                : season + " · " + list.seasonPoints.ToString(System.Globalization.CultureInfo.InvariantCulture) + " POINTS · " + Ordinal(list.seasonRank);
        }

        /// <summary>English ordinal suffix for one season rank.</summary>
        public static string Ordinal(int rank)
        {
            // Tens checked first: 11, 12 and 13 take TH though they end in 1, 2 and 3, so 112
            // reads 112TH.
            int units = rank % 10, tens = rank % 100;
            string suffix = tens >= 11 && tens <= 13 ? "TH" : units == 1 ? "ST" : units == 2 ? "ND" : units == 3 ? "RD" : "TH";
            return rank.ToString(System.Globalization.CultureInfo.InvariantCulture) + suffix;
        }
    }

    /// <summary>
    /// One row of the account's stored course library, as the library screen lists it. Summaries only:
    /// the course itself is fetched per course, and only for the one actually being played.
    /// </summary>
    public sealed class CloudCourseSummary
    {
        public string id = string.Empty;
        public string name = string.Empty;
        public int revision;
        public int holes;
        public bool imported;
        public long sizeBytes;
        public string sha256 = string.Empty;

        /// <summary>When the row first appeared under this id.</summary>
        public DateTime createdUtc;

        public DateTime updatedUtc;

        /// <summary>Empty for an account's own course.</summary>
        public string ownerId = string.Empty;

        public string ownerDisplayName = string.Empty;

        /// <summary>Whether the owner shows this course to other players.</summary>
        public bool published;

        /// <summary>How many people have opened it.</summary>
        public int downloads;

        /// <summary>
        /// Where the course came from, in the creator's own words. Text, never a link.
        /// </summary>
        public string source = string.Empty;

        public string attribution = string.Empty;

        /// <summary>Par summed over the course's holes. Zero means par is unknown.</summary>
        public int par;

        public double lengthMeters;
    }

    /// <summary>
    /// Helpers for the normalised course-name key.
    /// </summary>
    public static class CourseNames
    {
        /// <summary>The normalised key a course name is matched on: trimmed, lower case, runs of whitespace as one space.</summary>
        public static string Normalize(string name)
        {
            // Null is treated as an empty name, so it normalises to an empty key.
            string trimmed = (name ?? string.Empty).Trim().ToLowerInvariant();
            System.Text.StringBuilder sb = new System.Text.StringBuilder(trimmed.Length);
            bool lastWasSpace = false;
            foreach (char ch in trimmed)
            {
                bool space = char.IsWhiteSpace(ch);
                // Any run of whitespace collapses to one space: "Pebble  \tBeach" keys as "pebble
                // beach".
                if (space && lastWasSpace) continue;
                sb.Append(space ? ' ' : ch);
                lastWasSpace = space;
            }
            // Trimmed again only as a safeguard; the earlier trim already left no whitespace at
            // the ends.
            return sb.ToString().Trim();
        }
    }

    public sealed class CloudCourseList
    {
        public List<CloudCourseSummary> courses = new List<CloudCourseSummary>();
        /// <summary>
        /// The account's plan limits, so the screen can show how close the library is to its caps.
        /// </summary>
        public int courseLimit;
        public long storageUsedBytes;
        public long storageLimitBytes;
    }

    /// <summary>
    /// Step 1 of an upload: what the client intends to send, so the server can refuse a course that
    /// would bust the cap before a single byte of it travels, and can reuse the storage of an upload it
    /// has already received.
    ///
    /// `replacesRevision` is the optimistic-concurrency guard: "this is the revision I based it on". Null
    /// creates. `courseId` names the EXISTING course this upload is a new revision of; null starts one.
    /// </summary>
    public sealed class CourseUploadRequest
    {
        public string name = string.Empty;
        public int holes;
        public bool imported;
        public string sha256 = string.Empty;
        /// <summary>
        /// Both sizes travel so the server can judge the cap before any body is sent.
        /// </summary>
        public long uncompressedBytes;
        public long compressedBytes;
        /// <summary>
        /// Nullable so "no revision" can be told from revision zero.
        /// </summary>
        public int? replacesRevision;
        public string courseId;
    }

    /// <summary>
    /// What the server answers: the ADDRESS to send the compressed body to.
    ///
    /// `courseId`/`revision` travel back because a new course's id is the server's to choose, and
    /// because "this sha256 was already stored, nothing to send" is a first-class answer.
    /// </summary>
    public sealed class CourseUploadTicket
    {
        public string courseId = string.Empty;
        public int revision;

        /// <summary>Empty when `alreadyStored` is true.</summary>
        public string uploadPath = string.Empty;

        /// <summary>
        /// When true the client sends nothing; courseId and revision already name the stored copy.
        /// </summary>
        public bool alreadyStored;
    }

    /// <summary>PATCH /courses/{id}: show or hide the owner's course to other players.</summary>
    public sealed class PublishCourseRequest
    {
        public bool published;
    }

    /// <summary>
    /// Why a course may be reported. The same four words the player picks and the staff read.
    /// </summary>
    public static class CourseReportReason
    {
        public const string WrongLayout = "wrong_layout";
        public const string Offensive = "offensive";
        public const string Copyright = "copyright";
        public const string Other = "other";

        /// <summary>The order the player is shown them, which is not alphabetical.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> All =
            new[] { WrongLayout, Offensive, Copyright, Other };

        /// <summary>The longest note a report may carry.</summary>
        public const int MaxNoteLength = 500;

        public static readonly string NoteTooLong =
            "A note is at most " + MaxNoteLength + " characters.";

        /// <summary>
        /// Built from the constants so the sentence can never list a reason the server does not
        /// know.
        /// </summary>
        public const string ReasonNeeded = "Say why the course is being reported: " + WrongLayout + ", " + Offensive + ", " + Copyright + " or " + Other + ".";

        public static bool IsKnown(string reason)
        {
            // Ordinal: only the exact lower-case words are accepted.
            return string.Equals(reason, WrongLayout, StringComparison.Ordinal)
                || string.Equals(reason, Offensive, StringComparison.Ordinal)
                || string.Equals(reason, Copyright, StringComparison.Ordinal)
                || string.Equals(reason, Other, StringComparison.Ordinal);
        }

        /// <summary>
        /// A player's note, with what would not display removed: control characters other than line
        /// breaks and tabs are dropped, and a lone surrogate becomes the replacement character.
        /// </summary>
        public static string CleanNote(string note)
        {
            // A note of only whitespace is stored as empty.
            if (string.IsNullOrWhiteSpace(note)) return string.Empty;
            System.Text.StringBuilder kept = new System.Text.StringBuilder(note.Length);
            for (int i = 0; i < note.Length; i++)
            {
                char c = note[i];
                // A valid surrogate pair is kept whole, so emoji and other characters outside the
                // basic plane survive.
                if (char.IsHighSurrogate(c) && i + 1 < note.Length && char.IsLowSurrogate(note[i + 1]))
                {
                    kept.Append(c);
                    kept.Append(note[i + 1]);
                    i++;
                    continue;
                }
                // A surrogate with no partner cannot be shown, so it becomes U+FFFD rather than
                // vanishing.
                if (char.IsSurrogate(c))
                {
                    kept.Append('\uFFFD');
                    continue;
                }
                // Line breaks and tabs are kept because a note may span lines.
                if (char.IsControl(c) && c != '\n' && c != '\r' && c != '\t') continue;
                kept.Append(c);
            }
            // Trimmed after cleaning, so whitespace left next to dropped controls is removed too.
            return kept.ToString().Trim();
        }
    }

    /// <summary>POST /courses/{id}/report: a player reporting a course.</summary>
    public sealed class CourseReportRequest
    {
        public string reason = string.Empty;
        public string note = string.Empty;
    }

    /// <summary>What the server answers. `updated` tells whether an earlier report was changed.</summary>
    public sealed class CourseReportReceipt
    {
        public string reportId = string.Empty;
        /// <summary>
        /// True when this player had already reported the course and the earlier report was changed
        /// instead of a new one added.
        /// </summary>
        public bool updated;
    }
}
