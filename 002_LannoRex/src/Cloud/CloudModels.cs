using System;
using System.Collections.Generic;
using LannoRex.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace LannoRex.Cloud
{
    /// <summary>
    /// What each plan may do, checked here so the rule is one rule for the client and the server.
    /// </summary>
    public static class PlanRules
    {
        /// <summary>A plan below Pro keeps what it has and gets no more to share.</summary>
        public const int PaidCourseLimit = 0;
        /// <summary>Courses a Pro player may keep.</summary>
        public const int ProCourseLimit = 50;
        /// <summary>Room a Pro player's account may use, courses and replays together.</summary>
        public const long ProStorageBytes = 2L * 1024 * 1024 * 1024;
        /// <summary>Most bytes one course may take, so one upload cannot fill an account.</summary>
        public const long MaxCourseUploadBytes = 64L * 1024 * 1024;

        public static bool Allows(PlanTier tier, PlanFeature feature)
        {
            // A value outside PlanFeature is refused outright, so a feature added on one side only
            // is denied on the other rather than granted.
            if (!Enum.IsDefined(typeof(PlanFeature), feature)) return false;
            // Every defined feature needs Pro or better; Paid and Free are treated alike here.
            return tier >= PlanTier.Pro;
        }

        /// <summary>
        /// Below Pro the limit is PaidCourseLimit, zero, so no new course may be added though
        /// existing ones are not removed here.
        /// </summary>
        public static int CourseLimit(PlanTier tier)
            => tier >= PlanTier.Pro ? ProCourseLimit : PaidCourseLimit;

        /// <summary>
        /// Below Pro no storage is granted; a Pro account gets 2 GiB, 2147483648 bytes.
        /// </summary>
        public static long StorageLimitBytes(PlanTier tier)
            => tier >= PlanTier.Pro ? ProStorageBytes : 0;

        /// <summary>The plan a feature needs, so "you would need..." is not a guess.</summary>
        public static PlanTier RequiredFor(PlanFeature feature) => PlanTier.Pro;

        /// <summary>
        /// Only two names are shown, so Paid reads the same as Free to the player.
        /// </summary>
        public static string DisplayName(PlanTier tier) => tier >= PlanTier.Pro ? "Full game" : "Not bought";

        /// <summary>Whether the full game has been bought.</summary>
        public static bool Owns(PlanTier tier) => tier >= PlanTier.Pro;

        /// <summary>
        /// Every message says the full game, matching RequiredFor always answering Pro.
        /// </summary>
        public static string Explain(PlanFeature feature)
        {
            switch (feature)
            {
                case PlanFeature.CloudRounds: return "Keeping your rounds online needs the full game.";
                case PlanFeature.HandicapIndex: return "A handicap index needs the full game.";
                case PlanFeature.ProfileSync: return "Carrying your profile between computers needs the full game.";
                case PlanFeature.CloudCourses: return "Saving courses online needs the full game.";
                case PlanFeature.PublishCourses: return "Publishing a course needs the full game.";
                case PlanFeature.Competition: return "Playing online needs the full game.";
                default: return "That needs the full game.";
            }
        }

        /// <summary>One word back in, so an unknown value is the plan that gives least.</summary>
        public static PlanTier Parse(string? text)
        {
            // Null, empty or blank text reads as Free, the plan that allows least.
            if (string.IsNullOrWhiteSpace(text)) return PlanTier.Free;
            string t = text.Trim();
            // Matching ignores case and surrounding spaces, so " PRO " reads as Pro.
            if (t.Equals("pro", StringComparison.OrdinalIgnoreCase)) return PlanTier.Pro;
            if (t.Equals("paid", StringComparison.OrdinalIgnoreCase)) return PlanTier.Paid;
            return PlanTier.Free;
        }

        /// <summary>
        /// Inverse of Parse for the three named tiers; any other value goes out as "free", which
        /// Parse reads back as Free.
        /// </summary>
        public static string ToWire(PlanTier tier) => tier == PlanTier.Pro ? "pro" : tier == PlanTier.Paid ? "paid" : "free";
    }

    /// <summary>
    /// What the synchronized part of a player's game is: their stats, career and profile,
    /// carried between computers.
    ///
    /// They travel as the game serialized them, stored verbatim and never parsed here, so a
    /// game change to what one holds cannot strand anyone's numbers on a server.
    /// </summary>
    public static class PlayerSyncRules
    {
        public const string ProfilePath = "/v1/me/player/profile";
        public const string ItemsPath = "/v1/me/player/items";

        public const string KindShot = "shot";
        public const string KindRound = "round";
        public const string KindSkills = "skills";
        public const string KindShortGame = "short";
        public const string KindBest = "best";

        /// <summary>
        /// IsKind looks a kind up in this array, so a new kind constant must be added here too or
        /// its items are refused.
        /// </summary>
        public static readonly string[] Kinds = { KindShot, KindRound, KindSkills, KindShortGame, KindBest };

        /// <summary>Most items named in one push, so one request cannot run the table alone.</summary>
        public const int MaxItemsPerPush = 500;
        /// <summary>Most one page of pull will hold. The client asks again from its cursor.</summary>
        public const int PullPage = 1000;
        /// <summary>Most one serialized item may be. They are what a game wrote, never documents anyone typed.</summary>
        public const int MaxItemChars = 8 * 1024;
        /// <summary>Most the serialized profile may be.</summary>
        public const int MaxProfileChars = 64 * 1024;
        /// <summary>Most items one account may hold before a push is refused.</summary>
        public const int MaxItemsPerAccount = 100_000;
        /// <summary>Most a client may name one item by.</summary>
        public const int MaxIdChars = 120;

        /// <summary>
        /// Exact, case-sensitive match, so "Shot" is not a kind; null is never found.
        /// </summary>
        public static bool IsKind(string? kind) => Array.IndexOf(Kinds, kind) >= 0;

        /// <summary>The reason an item is not kept, or null. One rule, so a push and the server agree on it.</summary>
        public static string? Problem(PlayerItem? item)
        {
            // The first failing rule wins, so the message names one problem even when an item has
            // several.
            if (item == null) return "An item is missing.";
            if (!IsKind(item.kind)) return $"'{item.kind}' isn't a kind of item kept here.";
            // The id is checked before data so later messages can quote it; 120 characters is the
            // longest accepted.
            if (string.IsNullOrWhiteSpace(item.id) || item.id.Length > MaxIdChars) return "An item has no id, or one that's too long.";
            // A tombstone has no data; everything else must.
            if (!item.deleted && (string.IsNullOrEmpty(item.data) || item.data.Length > MaxItemChars)) return $"Item {item.id} has no data, or more than {MaxItemChars} characters of it.";
            // A tombstone passes with empty data, but its kind and id are still checked.
            return null;
        }
    }

    /// <summary>One stat, replay or profile as the game serialized it.</summary>
    public sealed class PlayerItem
    {
        public string kind = "";
        public string id = "";
        /// <summary>The thing itself, as JSON, stored verbatim. Empty only on a tombstone.</summary>
        public string data = "";
        public DateTime updatedUtc;
        /// <summary>True when it was thrown away off-line and the deletion has arrived here since.</summary>
        public bool deleted;
    }

    public sealed class PlayerItemsPush
    {
        public List<PlayerItem> items = new List<PlayerItem>();
    }

    public sealed class PlayerItemsPushed
    {
        /// <summary>
        /// How many items of the push were kept.
        /// </summary>
        public int kept;
    }

    public sealed class PlayerItemsPage
    {
        /// <summary>Where the next pull continues.</summary>
        public long cursor;
        /// <summary>
        /// True when more items wait past cursor; the client pulls again from it.
        /// </summary>
        public bool more;
        public List<PlayerItem> items = new List<PlayerItem>();
    }

    public sealed class PlayerProfileDoc
    {
        /// <summary>The game's own serialized profile, opaque here like every item.</summary>
        public string profile = "";
        public DateTime updatedUtc;
    }

    /// <summary>What the server keeps of a problem report: the reference a player can have read back.</summary>
    public sealed class ProblemReportReceipt
    {
        public string reportId = "";
        /// <summary>A short reference for "it arrived", not the full id.</summary>
        public string reference = "";
    }

    /// <summary>
    /// The limits of problem reporting, in one place because the client and the server must
    /// agree on them.
    /// </summary>
    public static class ProblemReportAnswers
    {
        public const string Path = "/v1/reports";

        /// <summary>One source of truth for the size refusal's code.</summary>
        public const string TooLargeCode = "too_large";

        /// <summary>Plain words, because this one is read where no log is.</summary>
        public const string TooLarge = "That report is too big to send. Leave out Player.log and try again.";

        public const string Unreadable = "The report couldn't be read. Update the game and try again.";

        public const string Refused = "That's as many problem reports as this computer can send in an hour. Try again later.";

        /// <summary>The short reference a player can quote, kept in one place so every
        /// surface that shows or looks it up agrees on it.</summary>
        public static string ReferenceFor(string reportId)
        {
            // Dashes are stripped first so a GUID-shaped id yields six hex characters rather than
            // five and a dash.
            string compact = (reportId ?? string.Empty).Replace("-", string.Empty);
            // An id shorter than six characters is used whole; a null id gives "R-". For example
            // "3f2a9c1e-..." gives "R-3F2A9C".
            return "R-" + (compact.Length < 6 ? compact : compact.Substring(0, 6)).ToUpperInvariant();
        }
    }

    /// <summary>A stored round as it is handed back for watching again.</summary>
    public sealed class RoundReplay
    {
        public string roundId = "";
        public string accountId = "";
        public string displayName = "";
        public string title = "";
        public string ball = "";
        public string tracer = "";
        public string? courseId;
        public string courseName = "";
        public string courseSha256 = "";
        [JsonConverter(typeof(StringEnumConverter))]
        public Handedness handedness;
        [JsonConverter(typeof(StringEnumConverter))]
        public TeeSet tees = TeeSet.Middle;
        public string conditions = "";
        public DateTime finishedUtc;
        public bool watchable;
        public List<ReplayHole> holes = new List<ReplayHole>();
    }

    public sealed class ReplayHole
    {
        public int hole;
        public int par;
        public int strokes;
        public int putts;
        public bool conceded;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool pickedUp;
        [JsonConverter(typeof(StringEnumConverter))]
        public TeeSet? tees;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double[]? pinPosition;
        public List<ReplayShot> shots = new List<ReplayShot>();
    }

    public sealed class ReplayShot
    {
        public int stroke;
        public string club = "";
        public double carryMeters;
        public double totalMeters;
        public double ballSpeedMps;
        public double launchAngleRad;
        public double[]? startPosition;
        public double[]? restPosition;
        public double? cupTimeSeconds;
        [JsonConverter(typeof(StringEnumConverter))]
        public StrikeKind strike;
        public List<float> path = new List<float>();
        public List<float> events = new List<float>();
        public string lie = "";
    }

    /// <summary>
    /// What a shot's recorded flight must look like to be replayed: the path is groups of
    /// time, three coordinates and a phase; the events are groups of three numbers.
    /// </summary>
    public static class ReplayRules
    {
        /// <summary>
        /// Each path point is five floats: time, x, y, z and phase; 4000 floats is at most 800
        /// points.
        /// </summary>
        public const int PathStride = 5;
        /// <summary>
        /// Each event is three floats; 600 floats is at most 200 events.
        /// </summary>
        public const int EventStride = 3;
        public const int MaxPathFloats = 4000;
        public const int MaxEventFloats = 600;
        /// <summary>Farthest a coordinate may be from the origin, in meters.</summary>
        public const double MaxCoordinate = 20000;
        public const double FlightStep = 0.1;
        public const double GroundStep = 0.2;
        public const int MaxPhase = 5;

        public static bool IsValidPosition(double[]? position)
        {
            // A position is exactly three coordinates, each finite and within 20 km of the origin
            // on every axis.
            if (position == null || position.Length != 3) return false;
            foreach (double coordinate in position)
            {
                if (double.IsNaN(coordinate) || double.IsInfinity(coordinate) || Math.Abs(coordinate) > MaxCoordinate) return false;
            }
            return true;
        }

        public static bool IsValidPath(IReadOnlyList<float>? path)
        {
            // An empty path is refused; a path must end on a whole point, so a count like 12 fails
            // the stride check.
            if (path == null || path.Count == 0 || path.Count % PathStride != 0 || path.Count > MaxPathFloats) return false;
            // Starting at float.MinValue lets the first point's time be any value the non-negative
            // check allows.
            float lastTime = float.MinValue;
            for (int i = 0; i < path.Count; i += PathStride)
            {
                // Time never runs backwards.
                float time = path[i];
                // Equal times in a row are allowed; only a decrease is refused.
                if (float.IsNaN(time) || float.IsInfinity(time) || time < 0f || time < lastTime) return false;
                lastTime = time;
                for (int axis = 1; axis <= 3; axis++)
                {
                    float coordinate = path[i + axis];
                    if (float.IsNaN(coordinate) || float.IsInfinity(coordinate) || Math.Abs(coordinate) > MaxCoordinate) return false;
                }
                // The phase is a whole number from 0 to MaxPhase.
                float phase = path[i + 4];
                // The phase may differ from a whole number by at most 0.001, to allow for float
                // rounding, and must lie from 0 to 5.
                if (float.IsNaN(phase) || phase < 0f || phase > MaxPhase || Math.Abs(phase - (float)Math.Round(phase)) > 0.001f) return false;
            }
            return true;
        }

        public static bool IsValidEvents(IReadOnlyList<float>? events)
        {
            // A missing events list is valid, unlike a missing path.
            if (events == null) return true;
            if (events.Count % EventStride != 0 || events.Count > MaxEventFloats) return false;
            foreach (float value in events)
            {
                if (float.IsNaN(value) || float.IsInfinity(value)) return false;
            }
            return true;
        }

        /// <summary>Whether every shot of a round carries a flight that can be replayed.</summary>
        public static bool Watchable(RoundSubmission? round)
        {
            // A round with no shots is not watchable.
            if (round?.shots == null || round.shots.Count == 0) return false;
            foreach (CloudShot shot in round.shots)
            {
                // One bad shot makes the whole round unwatchable; events are not checked here.
                if (shot == null || !IsValidPath(shot.path) || !IsValidPosition(shot.startPosition) || !IsValidPosition(shot.restPosition)) return false;
            }
            return true;
        }
    }

    /// <summary>One shot of an uploaded round, with its launch numbers and where it went.</summary>
    public sealed class CloudShot
    {
        public int hole;
        public int stroke;
        public string club = "";
        public string lie = "Fairway";
        [JsonConverter(typeof(StringEnumConverter))]
        public ShotOrigin origin;
        public string? deviceId;
        public double ballSpeedMps;
        public double launchAngleRad;
        public double azimuthRad;
        public double spinRadPerSec;
        public double spinAxisRad;
        public double carryMeters;
        public double totalMeters;
        public double offlineMeters;
        public double apexMeters;
        public double? clubSpeedMps;
        public double? attackRad;
        public double? pathRad;
        public double? faceToPathRad;
        [JsonConverter(typeof(StringEnumConverter))]
        public StrikeKind strike;
        public DateTime timeUtc = DateTime.UtcNow;
        public double[]? startPosition;
        public double[]? restPosition;
        public double? cupTimeSeconds;
        public List<float> path = new List<float>();
        public List<float> events = new List<float>();
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? stanceUphillDeg;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? stanceAboveFeetDeg;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? stanceVersion;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? stanceLeftHanded;

        [JsonIgnore]
        public bool HasStance => stanceUphillDeg.HasValue || stanceAboveFeetDeg.HasValue;
    }

    /// <summary>One hole of an uploaded round's card.</summary>
    public sealed class CloudHoleScore
    {
        public int hole;
        public int par;
        public double lengthMeters;
        [JsonConverter(typeof(StringEnumConverter))]
        public TeeSet? tees;
        public int strokes;
        public int putts;
        public bool? fairwayHit;
        public bool greenInRegulation;
        public bool conceded;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double[]? pinPosition;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool pickedUp;
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool fairwayDrop;
    }

    /// <summary>A finished round as the game uploads it.</summary>
    public sealed class RoundSubmission
    {
        public string? monitorDeviceId;
        public string clientRoundId = "";
        public string? courseId;
        public string courseName = "";
        /// <summary>Empty for a personal course.</summary>
        public string courseSha256 = "";
        [JsonConverter(typeof(StringEnumConverter))]
        public Handedness handedness;
        [JsonConverter(typeof(StringEnumConverter))]
        public TeeSet tees = TeeSet.Middle;
        /// <summary>The launch monitor that produced these shots, self-declared.</summary>
        public string monitorId = "unknown";
        /// <summary>Set when the round was played as part of a competition.</summary>
        public string? tournamentId;
        /// <summary>What the round was played in, so a score can be judged against them later.</summary>
        public string conditions = "";
        public string conditionsKey = "";
        public DateTime startedUtc;
        public DateTime finishedUtc;
        public List<CloudHoleScore> holes = new List<CloudHoleScore>();
        public List<CloudShot> shots = new List<CloudShot>();
        /// <summary>Whether a shot was taken again. Used means not ranked.</summary>
        public bool usedMulligans;
        /// <summary>Biggest gimme conceded, judged the same way.</summary>
        public double gimmeMeters;
        /// <summary>The group's shared id, when this round was played as one.</summary>
        public string? groupId;
        /// <summary>How many players were in the group.</summary>
        public int groupSize;
        public int roundNumber;
        /// <summary>How many shots were played from uneven lies, which an event's rules may not allow.</summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int unevenLies;
    }

    public sealed class RoundReceipt
    {
        public bool stored;
        public bool ranked;
        public int totalStrokes;
        public int toPar;
        public string? roundId = "";
        /// <summary>Why a round saved but did not count toward the handicap index.</summary>
        public string notRankedReason = "";
        /// <summary>The player's handicap index. Null until enough rounds count.</summary>
        public double? handicapIndex;
        /// <summary>Competition awards this round's upload settled. Empty for most rounds.</summary>
        public List<AwardSummary> awards = new List<AwardSummary>();
        /// <summary>Badges this round earned for the account. Empty for most rounds.</summary>
        public List<AchievementView> achievements = new List<AchievementView>();
        /// <summary>Where the round stands in a competition, when it was played in one.</summary>
        public EntryReceipt? entry;
        /// <summary>True when this exact round was already stored, so nothing was written again.</summary>
        public bool duplicate;
    }

    /// <summary>One stored round, as handed back to the account it belongs to.</summary>
    public sealed class RoundSummary
    {
        public string id = "";
        public string? courseId;
        public string courseName = "";
        public string monitorId = "unknown";
        public string monitorName = "";
        public int holesPlayed;
        public int totalStrokes;
        public int toPar;
        public bool ranked;
        /// <summary>Whether the round carries a replay that can be watched.</summary>
        public bool watchable;
        /// <summary>The other people who played it.</summary>
        public List<string> partners = new List<string>();
        public DateTime finishedUtc;
        public string notRankedReason = "";
        /// <summary>Uneven lies were played on the round.</summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool unevenLies;
        public double? differential;
    }

    public sealed class RoundHistory
    {
        public int rankedRounds;
        public List<RoundSummary> rounds = new List<RoundSummary>();
        /// <summary>Present once enough rounds have counted.</summary>
        public double? handicapIndex;
    }
}
