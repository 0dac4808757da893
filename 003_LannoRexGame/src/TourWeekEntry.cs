using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LannoRex.Game
{
    /// <summary>
    /// Plays a round of a Tour Week the way the cloud's rules say it's played.
    ///
    /// Entering a round puts the event's own settings in place of the
    /// player's, and hands back what was there when the round ends.
    /// </summary>
    public sealed class TourWeekEntry
    {
        /// <summary>What an online lobby this player just joined is played as.</summary>
        public sealed class LobbyStart
        {
            public RoundHolesKind Holes;
            public string GroupId = string.Empty;
            public int GroupSize = 2;
            public string AccountId = string.Empty;
        }

        private static LobbyStart s_lobby;

        public const string LobbySignInFirst = "Sign in to play online: PLAYERS or ACCOUNT, from the menu.";

        public const string LobbyComputersOut = "Take the computer players out on PLAYERS to play online.";

        /// <summary>The players a lobby's round was played with, kept once the round is handed back.</summary>
        private static List<PlayerProfile> s_lobbyPlayers;

        private const string LogCategory = "Cloud";

        private static ITourWeekHost s_host;
        private static LannoRexSettings s_before;
        private static RoundTie s_tie;
        private static TournamentSummary s_week;
        private static object s_token;

        private readonly ITourWeekHost _host;
        private readonly CloudCourseLibrary _library;

        public const string UpdateForRules = "This event uses rules this version of Home Nine doesn't have. Update the game to play it.";
        public const string EarlierPins = "This event's pins were set by an earlier version of Home Nine, so this version can't play it.";
        public const string NoEvent = "There is no Tour Week set up yet.";
        public const string SignInFirst = "Sign in to play Tour Week: PLAYERS or ACCOUNT, from the menu.";
        public const string WeekClosed = "This Tour Week has closed.";
        public const string ComputersOut = "Take the computer players out on PLAYERS to play Tour Week.";
        public const string MatchSignInFirst = "Sign in to play this match: PLAYERS or ACCOUNT, from the menu.";
        public const string MatchComputersOut = "Take the computer players out on PLAYERS to play this match.";
        public const string MatchClosed = "This match has closed.";

        /// <summary>The lobby currently being played, or none.</summary>
        public static bool InLobby { get { lock (s_gate) { return s_lobby != null; } } }

        /// <summary>The lobby this round belongs to, or null.</summary>
        public static LobbyStart Lobby { get { lock (s_gate) { return s_lobby; } } }

        /// <summary>
        /// The holes this lobby plays, or <c>null</c> while no lobby is being played.
        /// </summary>
        public static RoundHoles? LobbyHoles(CourseSpec course)
        {
            LobbyStart lobby = Lobby;
            if (lobby == null || course == null || course.holes == null) return null;
            int count = course.holes.Count;
            // Front or back gives that side of the course's holes. Any other kind plays all of
            // them.
            return lobby.Holes == RoundHolesKind.Front ? RoundHoles.Front(count)
                : lobby.Holes == RoundHolesKind.Back ? RoundHoles.Back(count)
                : RoundHoles.All(count);
        }

        /// <summary>
        /// The lobby as an event the game already knows how to play: one
        /// round, open from an hour ago until a day from now, under the
        /// lobby's own rules.
        /// </summary>
        public static TournamentSummary AsEvent(LobbyView lobby, DateTime nowUtc)
        {
            if (lobby == null) return null;
            return new TournamentSummary
            {
                id = lobby.id, name = "Online lobby " + LobbyRules.FormatCode(lobby.code),
                courseId = lobby.courseId, courseName = lobby.courseName, tees = lobby.tees,
                format = TournamentFormat.StrokePlay, kind = TournamentKind.Tournament,
                division = Division.Open, roundsPlanned = 1,
                opensUtc = nowUtc.AddHours(-1), closesUtc = nowUtc.AddDays(1),
                rules = lobby.rules,
            };
        }

        /// <summary>Plays an online lobby the way the game plays a round, with this player only.</summary>
        public bool StartLobby(TournamentSummary lobbyEvent, LobbyStart lobby, out bool needsDownload, out string refusal)
        {
            needsDownload = false;
            if (lobbyEvent == null || lobby == null || lobbyEvent.rules == null)
            { refusal = "The round hasn't started yet."; return false; }
            // The lobby check skips the plan check but keeps the sign-in, rules, computer and
            // course checks.
            TourWeekReadiness readiness = Check(lobbyEvent, 1, DateTime.UtcNow, null, true);
            // Only a missing course is returned here, so the caller can offer a download. Every
            // other refusal comes back from Prepare.
            if (readiness.NeedsDownload) { needsDownload = true; refusal = readiness.Reason; return false; }
            // Any earlier entry is handed back before the checks, so Prepare and TeeOff read the
            // player's own settings and not an event's.
            Restore();
            if (!Prepare(lobbyEvent, 1, DateTime.UtcNow, out var course, out var tie, out refusal, forLobby: true)) return false;
            return TeeOff(lobbyEvent, 1, course, tie, out refusal, lobby);
        }

        /// <summary>
        /// The same settings with only this player in them: the player with
        /// this account, or the first player when none has it.
        /// </summary>
        public static LannoRexSettings OnlyPlayer(LannoRexSettings settings, string accountId)
        {
            if (settings == null) return null;
            LannoRexSettings result = settings.Clone();
            // With no player list, or one player or fewer, the settings pass through as a copy.
            if (result.players == null || result.players.Count <= 1) return result;
            PlayerProfile keep = null;
            foreach (PlayerProfile player in result.players)
                if (player != null && SameAccount(player.accountId, accountId) && !string.IsNullOrWhiteSpace(accountId))
                { keep = player; break; }
            // With no match the first seat stays, even if it holds null.
            result.players = new List<PlayerProfile> { keep ?? result.players[0] };
            return result;
        }

        /// <summary>Remember the players this lobby's round began with.</summary>
        private static void KeepLobbyPlayers(ITourWeekHost host, LannoRexSettings before)
        {
            // A copy is kept, so later edits to the settings object don't reach the remembered
            // list.
            lock (s_gate) s_lobbyPlayers = before?.Clone().players;
        }

        /// <summary>The lobby's own players over whatever the settings object holds now.</summary>
        private static LannoRexSettings WithLobbyPlayers(LannoRexSettings live)
        {
            List<PlayerProfile> kept;
            lock (s_gate) kept = s_lobbyPlayers;
            if (kept == null || live == null) return live;
            LannoRexSettings restored = live.Clone();
            // The kept list is cloned through a wrapper each time, so callers never hold the
            // remembered list itself.
            restored.players = new LannoRexSettings { players = kept }.Clone().players;
            return restored;
        }

        /// <summary>Let the remembered lobby players go.</summary>
        public static void ForgetLobbyPlayers()
        {
            lock (s_gate) s_lobbyPlayers = null;
        }

        /// <summary>Forgets the remembered lobby players whenever a scene replaces the current one.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ForgetOnSceneLoads()
        {
            // Removing the handler first keeps it from being added twice when this runs again in
            // the same session.
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneLoaded += SceneLoaded;
        }

        private static void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only a scene that replaces everything forgets the lobby players. Additive loads keep
            // them.
            if (mode == LoadSceneMode.Single) ForgetLobbyPlayers();
        }

        /// <summary>The merged settings with the players of <paramref name="before"/>.</summary>
        public static LannoRexSettings WithPlayersOf(LannoRexSettings before, LannoRexSettings merged)
        {
            if (before == null || merged == null) return merged;
            LannoRexSettings result = merged.Clone();
            result.players = before.Clone().players;
            return result;
        }

        public TourWeekEntry(LannoRexApp app, CloudCourseLibrary library)
            : this(new AppHost(app), library)
        {
        }

        private readonly object _gate = new object();
        private readonly Dictionary<string, CloudCourseSummary> _courses = new Dictionary<string, CloudCourseSummary>(System.StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Task<CloudValue<CloudCourseSummary>>> _lookups = new Dictionary<string, Task<CloudValue<CloudCourseSummary>>>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>The scene a course is played in.</summary>
        public string CourseSceneName { get; set; } = "Course";

        public TourWeekEntry(ITourWeekHost host, CloudCourseLibrary library)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _library = library ?? throw new ArgumentNullException(nameof(library));
        }

        /// <summary>True while a round is being played for <see cref="Entered"/>.</summary>
        public static bool IsEntering { get { lock (s_gate) { return s_before != null; } } }

        /// <summary>The event being played under, null when the round really is the player's own.</summary>
        public static TournamentSummary Entered { get { lock (s_gate) return s_week; } }

        /// <summary>The rules version in force right now: the event's while an event round is being played, otherwise the game's own.</summary>
        public static int RulesInForce { get { lock (s_gate) { if (s_before != null) return s_week != null && s_week.rules != null ? s_week.rules.rulesVersion : 0; } WatchedRound watched = RoundWatch.Selected; if (watched != null && watched.Event != null) return watched.Event.rules == null ? 0 : watched.Event.rules.rulesVersion; return 3; } }

        /// <summary>True wherever the rules in force know dropped and limited puts.</summary>
        public static bool DropsAndPropertyLineInForce => RulesInForce >= 1;

        /// <summary>
        /// The token of the entry whose settings are currently in place, or
        /// none, so a <see cref="Restore(object)"/> can undo this entry's round
        /// and no other.
        /// </summary>
        public static object CurrentEntry { get { lock (s_gate) return s_token; } }

        /// <summary>True while the week's own course is still being looked up.</summary>
        public bool IsLookingUpCourse
        {
            get
            {
                lock (_gate)
                {
                    foreach (Task<CloudValue<CloudCourseSummary>> lookup in _lookups.Values)
                        if (!lookup.IsCompleted) return true;
                    return false;
                }
            }
        }

        /// <summary>
        /// Whether, and why not, this player can play the round right now.
        /// </summary>
        public TourWeekReadiness Check(TournamentSummary week, int roundNumber, DateTime nowUtc)
            => Check(week, roundNumber, nowUtc, null);

        /// <summary>Whether, and why not, this player can play the round right now, with times read in the given zone.</summary>
        public TourWeekReadiness Check(TournamentSummary week, int roundNumber, DateTime nowUtc, TimeZoneInfo zone)
            => Check(week, roundNumber, nowUtc, zone, false);

        private TourWeekReadiness Check(TournamentSummary week, int roundNumber, DateTime nowUtc, TimeZoneInfo zone, bool forLobby)
        {
            var result = new TourWeekReadiness();
            if (week == null || string.IsNullOrWhiteSpace(week.id)) return Refused(result, NoEvent);
            CloudService cloud = _host.Cloud;
            if (cloud == null || !cloud.Configured) return Refused(result, "The cloud is switched off. Set the cloud address on the ACCOUNT screen.");

            bool match = IsMatch(week);
            PlanFeature feature = match ? PlanFeature.Competition : PlanFeature.Competition;
            CloudSeat seat = cloud.MenuSeat;
            if (seat == null || !seat.IsSignedIn) return Refused(result, forLobby ? LobbySignInFirst : match ? MatchSignInFirst : SignInFirst);
            // What the plan carries is an event's. A lobby is somebody's own
            // round, not an event anyone was offered.
            if (!forLobby && !seat.Allows(feature)) return Refused(result, cloud.Explain(feature, seat));

            // Version 3 is the newest this game plays, the same value RulesInForce gives outside
            // an event, so a higher version is refused.
            if (week.rules != null && week.rules.rulesVersion > 3) return Refused(result, UpdateForRules);
            int sheet = EventRules.SheetAgainst(week.rules, 1);
            // A positive result means the event's pin sheet is newer than this game knows, and a
            // negative one means it is older.
            if (sheet != 0) return Refused(result, sheet > 0 ? UpdateForRules : EarlierPins);

            // A lobby is played with this player only, so only this player's
            // seat is checked for computers.
            LannoRexSettings seats = forLobby ? OnlyPlayer(_host.Settings, seat.AccountId) : _host.Settings;
            if (seats?.players != null && seats.players.Exists(player => player != null && player.IsComputer))
                return Refused(result, forLobby ? LobbyComputersOut : match ? MatchComputersOut : ComputersOut);

            result.Window = WindowOf(week, roundNumber);
            if (result.Window == null) return Refused(result, match ? MatchClosed : "There is no round " + roundNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) + " in this Tour Week.");
            // Opening is inclusive and closing is exclusive: a round whose window closes at 18:00
            // can be entered at 17:59:59 but not at 18:00:00.
            DateTime now = Utc(nowUtc);
            if (now < Utc(result.Window.opensUtc)) return Refused(result, OpensReason(roundNumber, result.Window.opensUtc, now, zone));
            // When the round is closed and the whole event is also past its close, the message
            // says the week has closed rather than the round.
            if (now >= Utc(result.Window.closesUtc)) return Refused(result, match ? MatchClosed : now >= Utc(week.closesUtc) ? WeekClosed : "Round " + roundNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) + " has closed.");

            if (string.IsNullOrWhiteSpace(week.courseId)) return Refused(result, match ? "This match names no course." : "This Tour Week names no course.");
            result.Course = KnownCourse(week.courseId);
            // The lookup runs in the background and is not awaited. The caller is told to
            // download, and a later Check finds the course in the cache.
            if (result.Course == null)
            {
                LookUpCourse(cloud, seat, week.courseId);
                result.NeedsDownload = true;
                result.Reason = CourseName(week) + " is checked against the cloud first.";
                return result;
            }
            // The file has to match the cloud's hash and hold everything the event's rules version
            // is played under. A copy on disk that doesn't qualify counts as needing a download.
            result.CourseFile = FileAtVersion(week.courseId, result.Course.sha256, Links(), RulesOf(week));
            if (result.CourseFile.Length == 0)
            {
                result.NeedsDownload = true;
                result.Reason = CourseName(week) + " is not on this machine at the event's version. Download it first.";
                return result;
            }
            result.CanPlay = true;
            return result;
        }

        /// <summary>
        /// Asks the cloud about the course, when that hasn't been asked
        /// already. Never blocks.
        /// </summary>
        private Task<CloudValue<CloudCourseSummary>> LookUpCourse(CloudService cloud, CloudSeat seat, string courseId)
        {
            // Ids are trimmed before use as keys, and both dictionaries ignore case, so " abc" and
            // "ABC" share one cache entry.
            string id = courseId.Trim();
            lock (_gate)
            {
                // A course already found is answered at once from the cache, without asking the
                // cloud again.
                if (_courses.TryGetValue(id, out CloudCourseSummary known)) return Task.FromResult(CloudValue<CloudCourseSummary>.Succeeded(known));
                // A lookup still running is shared by later callers. A finished one that failed is
                // not reused, so asking again starts a new lookup.
                if (_lookups.TryGetValue(id, out Task<CloudValue<CloudCourseSummary>> running) && !running.IsCompleted) return running;
            }
            // The cloud returns no task when the seat cannot ask, and that is answered as not
            // signed in.
            Task<CloudValue<CloudCourseSummary>> lookup = (cloud.CourseAsync(seat, id) ?? Task.FromResult(CloudValue<CloudCourseSummary>.Failed(CloudResult.Failed(SignInFirst, "not_signed_in"))))
                .ContinueWith(done =>
                {
                    // A faulted or cancelled lookup becomes an "unreachable" failure instead of
                    // throwing. Only a successful answer with a value goes into the cache.
                    CloudValue<CloudCourseSummary> value = done.Status == TaskStatus.RanToCompletion
                        ? done.Result : CloudValue<CloudCourseSummary>.Failed(CloudResult.Failed("The game couldn't reach the cloud.", "unreachable"));
                    if (value.Ok && value.Value != null) lock (_gate) _courses[id] = value.Value;
                    return value;
                }, TaskScheduler.Default);
            lock (_gate) _lookups[id] = lookup;
            return lookup;
        }

        /// <summary>
        /// Resolves the round's own course, downloading it first when this
        /// machine doesn't have it. Never blocks, never runs a round.
        /// </summary>
        public Task<CloudCourseOutcome> DownloadCourse(TournamentSummary week)
        {
            if (week == null || string.IsNullOrWhiteSpace(week.courseId))
                return Task.FromResult(new CloudCourseOutcome(CloudCourseVerb.Download, false, "invalid_request", NoEvent));
            CloudService cloud = _host.Cloud;
            if (cloud == null || !cloud.Configured)
                return Task.FromResult(new CloudCourseOutcome(CloudCourseVerb.Download, false, "cloud_off", "The cloud is switched off. Set the cloud address on the ACCOUNT screen."));
            CloudSeat seat = cloud.MenuSeat;
            if (seat == null || !seat.IsSignedIn)
                return Task.FromResult(new CloudCourseOutcome(CloudCourseVerb.Download, false, "not_signed_in", SignInFirst));
            // The library is updated before the lookup starts.
            _library.Update();
            Task<CloudValue<CloudCourseSummary>> lookup = LookUpCourse(cloud, seat, week.courseId);
            return DownloadAsync(week, lookup);
        }

        private async Task<CloudCourseOutcome> DownloadAsync(TournamentSummary week, Task<CloudValue<CloudCourseSummary>> lookup)
        {
            CloudValue<CloudCourseSummary> found;
            try { found = await lookup.ConfigureAwait(false); }
            catch (Exception e)
            {
                GolfLog.Warn(LogCategory, "The Tour Week's course could not be looked up: " + e.GetBaseException().Message);
                found = CloudValue<CloudCourseSummary>.Failed(CloudResult.Failed("The game couldn't reach the cloud.", "unreachable"));
            }
            if (!found.Ok)
            {
                // "not_found" means the cloud no longer has the course. Any other failure passes
                // on the cloud's own message.
                string reason = found.Result.Code == "not_found" ? CourseName(week) + " is no longer in the cloud." : found.Result.Message ?? "The game couldn't reach the cloud.";
                return new CloudCourseOutcome(CloudCourseVerb.Download, false, found.Result.Code, reason) { CourseId = week.courseId };
            }
            CloudCourseSummary summary = found.Value;
            // The links are read again from disk, since a download elsewhere may have linked the
            // file since the last read.
            string already = FileAtVersion(week.courseId, summary.sha256, _library.ReloadLinks(), RulesOf(week));
            if (already.Length > 0) return new CloudCourseOutcome(CloudCourseVerb.Download, true, string.Empty, summary.name + " is on this machine at the event's version.") { CourseId = summary.id, CourseName = summary.name ?? string.Empty, FileName = already, Revision = summary.revision, Summary = summary };

            CloudCourseOutcome result = await _library.Download(summary).ConfigureAwait(false);
            // Reloaded after the download, so the next Check sees the new file's link.
            _library.ReloadLinks();
            return result;
        }

        /// <summary>
        /// Every signed-in player this machine is playing the round as.
        /// </summary>
        /// <remarks>
        /// The seats of the players on the settings screen that are signed
        /// in; when there are none, the menu's own seat alone.
        /// </remarks>
        public IReadOnlyList<CloudSeat> PostingSeats()
        {
            var seats = new List<CloudSeat>();
            CloudService cloud = _host.Cloud;
            if (cloud == null || !cloud.Configured) return seats;

            LannoRexSettings settings = _host.Settings;
            if (settings?.players != null)
                foreach (PlayerProfile player in settings.players)
                {
                    CloudSeat seat = cloud.SeatFor(player);
                    // Two players signed in as the same seat post the round once.
                    if (seat != null && seat.IsSignedIn && !seats.Contains(seat)) seats.Add(seat);
                }

            // When no player on the settings screen is signed in, the round is posted under the
            // menu's seat, if that seat is signed in.
            if (seats.Count == 0)
            {
                CloudSeat def = cloud.MenuSeat;
                if (def != null && def.IsSignedIn) seats.Add(def);
            }
            return seats;
        }

        /// <summary>
        /// Tells the cloud the round is being played and then starts it.
        ///
        /// Refused before the round is put in place when <see cref="Check"/>
        /// refuses, or when a player has already played or started this round.
        /// </summary>
        public Task<CloudResult> StartAsync(TournamentSummary week, int roundNumber)
            => StartAsync(week, roundNumber, DateTime.UtcNow);

        /// <summary>As <see cref="StartAsync(TournamentSummary,int)"/>, with the clock decided where the test can decide it.</summary>
        public Task<CloudResult> StartAsync(TournamentSummary week, int roundNumber, DateTime nowUtc)
        {
            // The previous entry is handed back first, so Prepare checks against the player's own
            // settings.
            Restore();
            if (!Prepare(week, roundNumber, nowUtc, out CourseSpec course, out RoundTie tie, out string prepareRefusal))
                return Task.FromResult(CloudResult.Failed(prepareRefusal, "invalid_request"));
            IReadOnlyList<CloudSeat> seats = PostingSeats();
            // With no signed-in seat there is nobody to post the round as, so nothing is put in
            // place.
            if (seats.Count == 0) return Task.FromResult(CloudResult.Failed(SignInFirst, "not_signed_in"));
            return RegisterThenStartAsync(week, roundNumber, nowUtc, course, tie, seats);
        }

        private async Task<CloudResult> RegisterThenStartAsync(TournamentSummary week, int roundNumber, DateTime nowUtc, CourseSpec course, RoundTie tie, IReadOnlyList<CloudSeat> seats)
        {
            CloudService cloud = _host.Cloud;

            // Refused before the round is put in: every seat is asked first
            // whether it has played or started this round already.
            foreach (CloudSeat seat in seats)
            {
                // The first seat that can't be asked, or that has already used the round, stops
                // the whole start before any seat is registered.
                CloudValue<TourWeekState> state = await Answer(cloud.TourWeekStateAsync(seat, week.id)).ConfigureAwait(false);
                if (!state.Ok) return CloudResult.Failed(state.Result.Message ?? "The game couldn't reach the cloud.", state.Result.Code);
                // Seats are named in the sentence only when more than one seat is playing. A
                // single seat is told "You have".
                string used = DayUsed(state.Value, roundNumber, seat.DisplayName, seats.Count > 1);
                if (used != null) return CloudResult.Failed(used, "conflict");
            }

            foreach (CloudSeat seat in seats)
            {
                // Seats are registered one at a time and in order. The first failure returns at
                // once, and the seats after it are never asked.
                CloudResult posted = await Answer(cloud.StartRoundAsync(seat, week.id, roundNumber)).ConfigureAwait(false);
                if (!posted.Ok)
                {
                    GolfLog.Warn(LogCategory, "Tour Week: round " + roundNumber + " could not be started as " + seat.DisplayName + ": " + posted.Message);
                    return CloudResult.Failed(posted.Message ?? "The game couldn't reach the cloud.", posted.Code);
                }
                GolfLog.Info(LogCategory, "Tour Week: round " + roundNumber + " of " + week.name + " started as " + seat.DisplayName + ".");
            }

            // The round is put in on the main thread, and its result reported back.
            var done = new TaskCompletionSource<CloudResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            _host.RunOnMainThread(() =>
            {
                // An exception from TeeOff is logged and turned into a "server_error" result, so
                // the returned task always completes instead of hanging.
                try { done.TrySetResult(TeeOff(week, roundNumber, course, tie, out string refusal) ? CloudResult.Succeeded() : CloudResult.Failed(refusal, "invalid_request")); }
                catch (Exception e) { GolfLog.Warn(LogCategory, "The Tour Week round could not be started: " + e.GetBaseException().Message); done.TrySetResult(CloudResult.Failed("The round could not be started.", "server_error")); }
            });
            return await done.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Puts one round of the event in place and starts playing it,
        /// without asking the cloud first.
        /// </summary>
        public bool Start(TournamentSummary week, int roundNumber, out string refusal) => Start(week, roundNumber, DateTime.UtcNow, out refusal);

        /// <summary>As <see cref="Start(TournamentSummary,int,out string)"/>, with the clock decided where the test can decide it.</summary>
        public bool Start(TournamentSummary week, int roundNumber, DateTime nowUtc, out string refusal)
        {
            Restore();
            return Prepare(week, roundNumber, nowUtc, out CourseSpec course, out RoundTie tie, out refusal)
                && TeeOff(week, roundNumber, course, tie, out refusal);
        }

        private bool Prepare(TournamentSummary week, int roundNumber, DateTime nowUtc, out CourseSpec course, out RoundTie tie, out string refusal, bool forLobby = false)
        {
            course = null; tie = null;
            TourWeekReadiness readiness = Check(week, roundNumber, nowUtc, null, forLobby);
            // A missing or stale course is phrased as an instruction to download, with a
            // lower-case name because it sits inside a sentence.
            if (!readiness.CanPlay) { refusal = readiness.NeedsDownload ? "Download " + CourseName(week, false) + " first." : readiness.Reason; return false; }
            course = CourseInFile(readiness.CourseFile);
            if (course == null) { refusal = CourseName(week) + " could not be read on this machine. Download it again."; return false; }

            CloudService cloud = _host.Cloud;
            string serverUrl = cloud != null ? cloud.ServerUrl : string.Empty;
            tie = RoundTie.For(course, readiness.CourseFile, Links(), serverUrl);
            // The tie's hash is compared with the cloud's ignoring case. A file changed since it
            // was linked is refused here even though Check accepted its link.
            if (tie == null || !string.Equals(tie.Sha256, readiness.Course.sha256, StringComparison.OrdinalIgnoreCase))
            { refusal = NotTheEventsVersion(CourseName(week, false)); return false; }
            refusal = string.Empty;
            return true;
        }

        /// <summary>Puts the checked round's settings and scoring hooks in place and starts the round.</summary>
        private bool TeeOff(TournamentSummary week, int roundNumber, CourseSpec course, RoundTie tie, out string refusal, LobbyStart lobby = null)
        {
            LannoRexSettings before = _host.Settings;
            if (before == null) { refusal = "The settings could not be read."; return false; }
            EventRules rules = week.rules ?? new EventRules();
            // The event's rules are applied to a copy built from the player's settings, and the
            // event's tees go in with them.
            LannoRexSettings inEffect = rules.ApplyTo(before, week.tees);
            // A lobby round plays with only the seat for this account, or the first seat when none
            // matches.
            if (lobby != null) inEffect = OnlyPlayer(inEffect, lobby.AccountId);

            lock (s_gate)
            {
                s_host = _host;
                // A clone is saved so that changes to the live settings during the round can't
                // reach what gets restored.
                s_before = before.Clone();
                s_tie = tie;
                s_week = week;
                s_lobby = lobby;
                // A new token for each entry lets Restore(object) tell this round apart from any
                // round started later.
                s_token = new object();
            }
            // The round's settings are applied without being written to disk, so the player's
            // settings file stays their own.
            _host.ApplyForRound(inEffect);

            WindController.Seed = rules.windSeed;
            // A lobby's round is not recorded as one of the event's.
            RoundRecorder.SelectedTournamentId = lobby != null ? null : week.id;
            RoundRecorder.SelectedRoundNumber = lobby != null ? 0 : roundNumber;
            RoundRecorder.SelectedConditionsKey = EventRules.Key(rules);
            RoundRecorder.SelectedCloudCourse = tie;
            GolfLog.Info(LogCategory, "Tour Week: round " + roundNumber + " of " + week.name + " on " + course.name + " (" + EventRules.Key(rules) + ").");

            // Everything above is in place before the round starts, so the scene loads under the
            // event's settings and recorder fields.
            _host.StartRound(course, week.tees, tie, CourseSceneName);
            refusal = string.Empty;
            return true;
        }

        /// <summary>
        /// Turns a transport failure into the same kind of answer the cloud gives.
        /// </summary>
        private static async Task<CloudValue<T>> Answer<T>(Task<CloudValue<T>> request) where T : class
        {
            // A null task means the seat couldn't ask, and is answered as not signed in, the same
            // as the course lookup.
            if (request == null) return CloudValue<T>.Failed(CloudResult.Failed(SignInFirst, "not_signed_in"));
            try { return await request.ConfigureAwait(false); }
            catch (Exception e)
            {
                GolfLog.Warn(LogCategory, "The cloud could not be asked: " + e.GetBaseException().Message);
                return CloudValue<T>.Failed(CloudResult.Failed("The game couldn't reach the cloud.", "unreachable"));
            }
        }

        /// <summary>As <see cref="Answer{T}(Task{CloudValue{T}})"/>, for calls with nothing to give back.</summary>
        private static async Task<CloudResult> Answer(Task<CloudResult> request)
        {
            if (request == null) return CloudResult.Failed(SignInFirst, "not_signed_in");
            try { return await request.ConfigureAwait(false); }
            catch (Exception e)
            {
                GolfLog.Warn(LogCategory, "The cloud could not be asked: " + e.GetBaseException().Message);
                return CloudResult.Failed("The game couldn't reach the cloud.", "unreachable");
            }
        }

        /// <summary>
        /// The settings this player's round will be played with — the given
        /// ones while no event round is being played, those with the event's
        /// rules applied while one is.
        /// </summary>
        public static LannoRexSettings Enforce(LannoRexSettings settings)
        {
            TournamentSummary week;
            LobbyStart lobby;
            // The event counts only while saved settings exist. Once Restore has run, settings
            // pass through unchanged.
            lock (s_gate) { week = s_before != null ? s_week : null; lobby = s_lobby; }
            if (settings == null || week == null) return settings;
            EventRules rules = week.rules ?? new EventRules();
            LannoRexSettings result = rules.ApplyTo(settings, week.tees);
            return lobby == null ? result : OnlyPlayer(result, lobby.AccountId);
        }

        /// <summary>
        /// The player's own settings behind the live ones: the settings from
        /// before the round merged back while a round is being played, with
        /// the lobby's remembered players otherwise.
        /// </summary>
        public static LannoRexSettings PlayersOwn(LannoRexSettings live)
        {
            LannoRexSettings before;
            bool lobby;
            lock (s_gate) { before = s_before; lobby = s_lobby != null; }
            if (live == null) return live;
            // Outside a round only the remembered lobby players are laid over the live settings,
            // and only while they are kept.
            if (before == null) return WithLobbyPlayers(live);
            LannoRexSettings merged = MergeBack(before, live);
            // In a lobby round the merged settings take their players from before the round, not
            // from the one-seat list in use.
            return lobby ? WithPlayersOf(before, merged) : merged;
        }

        /// <summary>
        /// The current settings with every rule-bearing field the event named
        /// put back from before the round.
        /// </summary>
        public static LannoRexSettings MergeBack(LannoRexSettings before, LannoRexSettings current)
        {
            // Current must not be null. A null before gives back just a copy of current.
            if (current == null) throw new ArgumentNullException(nameof(current));
            LannoRexSettings merged = current.Clone();
            if (before == null) return merged;
            merged.weather = before.weather;
            merged.wind = before.wind;
            merged.sky = before.sky;
            merged.dayTime = before.dayTime;
            merged.greens = before.greens;
            merged.firmness = before.firmness;
            merged.gimmeDistanceMeters = before.gimmeDistanceMeters;
            merged.liePenalties = before.liePenalties;
            merged.fatShotPenalty = before.fatShotPenalty;
            merged.unevenLies = before.unevenLies;
            merged.temperatureCelsius = before.temperatureCelsius;
            merged.playAtCourseAltitude = before.playAtCourseAltitude;
            merged.pins = before.pins;
            merged.tees = before.tees;
            // A format the player had chosen comes back only if it was not an own-ball format and
            // the event left the round as strokeplay. Any other format the round ends with is
            // kept.
            if (!RoundFormats.OwnBall(before.roundFormat) && current.roundFormat == RoundFormat.StrokePlay)
                merged.roundFormat = before.roundFormat;
            // Each player keeps the tees they had before, where the seat is
            // still the same account.
            if (merged.players != null && before.players != null)
            {
                // Players are paired by position, up to the shorter list. With 4 players before
                // and 3 now, only the first 3 are compared.
                for (int i = 0; i < merged.players.Count && i < before.players.Count; i++)
                {
                    PlayerProfile player = merged.players[i];
                    PlayerProfile was = before.players[i];
                    // Two blank account ids count as the same, so guest seats in the same place
                    // get their tees back.
                    if (player != null && was != null && SameAccount(was.accountId, player.accountId))
                        player.tees = was.tees;
                }
            }
            return merged;
        }

        /// <summary>
        /// <see cref="KeyInForce(LannoRexSettings, int?, int)"/> under the rules
        /// of the event round being played, or version 0 when none is.
        /// </summary>
        /// <param name="windSeed">The seed this round's wind was rolled with, or null when nothing has been rolled yet.</param>
        public static string KeyInForce(LannoRexSettings settings, int? windSeed)
        {
            int rulesVersion;
            lock (s_gate)
                rulesVersion = s_before != null && s_week != null && s_week.rules != null ? s_week.rules.rulesVersion : 0;
            return KeyInForce(settings, windSeed, rulesVersion);
        }

        /// <summary>
        /// The key the round's conditions will be recorded under.
        /// </summary>
        /// <param name="windSeed">The seed this round's wind was rolled with, or null when nothing has been rolled yet.</param>
        /// <param name="rulesVersion">The rules this round is to be played under.</param>
        public static string KeyInForce(LannoRexSettings settings, int? windSeed, int rulesVersion)
        {
            if (settings == null) return string.Empty;
            // A missing wind seed is keyed as 0, and a negative rules version is keyed as 0.
            string key = EventRules.Key(new EventRules
            {
                wind = settings.wind, windSeed = windSeed ?? 0,
                sky = settings.sky, dayTime = settings.dayTime,
                greens = settings.greens, firmness = settings.firmness,
                gimmeMeters = settings.gimmeDistanceMeters, liePenalties = settings.liePenalties,
                fatShotPenalty = settings.fatShotPenalty, temperatureCelsius = settings.temperatureCelsius,
                rulesVersion = Math.Max(0, rulesVersion),
                pinSheet = settings.pins == PinChoice.Usual ? 0 : 1,
                pins = settings.pins,
            });
            // The altitude choice is written into the key, so two rounds with different altitude
            // settings never share a key.
            if (!settings.playAtCourseAltitude) key = key.Replace(";alt=course", ";alt=mine");
            // Only a non-brewed weather source and uneven lies are added to the key. The brewed
            // default and flat lies leave it unchanged.
            if (settings.weather != WeatherSource.Chosen) key += ";weather=" + settings.weather;
            if (settings.unevenLies) key += ";uneven=1";
            return key;
        }

        /// <summary>True when both account ids are blank, or both name the same account.</summary>
        private static bool SameAccount(string first, string second)
        {
            bool firstBlank = string.IsNullOrWhiteSpace(first);
            bool secondBlank = string.IsNullOrWhiteSpace(second);
            // A blank id never matches a real one. Only two blanks, or two ids equal after
            // trimming and ignoring case, are the same account.
            if (firstBlank || secondBlank) return firstBlank && secondBlank;
            return string.Equals(first.Trim(), second.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Hands the settings back, whichever entry put them in place.</summary>
        /// <remarks>
        /// Safe to call twice: with no round in place it changes nothing.
        /// </remarks>
        public static void Restore()
        {
            Restore(null);
        }

        /// <summary>
        /// Hands the settings back to the entry that put them in place, and
        /// to no other. A null entry hands them back whichever entry it was.
        /// </summary>
        public static bool Restore(object entry)
        {
            ITourWeekHost host; LannoRexSettings before; RoundTie tie; bool lobby;
            lock (s_gate)
            {
                // A token from an earlier entry no longer matches once another entry has replaced
                // it, so that entry's restore changes nothing and returns false. A null entry
                // skips this test.
                if (entry != null && entry != s_token) return false;
                host = s_host; before = s_before; tie = s_tie; lobby = s_lobby != null;
                // Everything is cleared inside the lock before anything is applied, so a second
                // Restore running at the same time finds no saved settings and returns false
                // instead of applying them twice.
                s_host = null; s_before = null; s_tie = null; s_week = null; s_lobby = null;
                s_token = null;
            }
            // With no saved settings there was no round in place, so the recorder, wind and
            // settings are left alone.
            if (before == null) return false;

            WindController.Seed = null;
            RoundRecorder.SelectedTournamentId = null;
            RoundRecorder.SelectedRoundNumber = 0;
            RoundRecorder.SelectedConditionsKey = string.Empty;
            // Only this entry's tie is cleared; if something else has put a different cloud course
            // in place since, it is left as it is.
            if (RoundRecorder.SelectedCloudCourse == tie) RoundRecorder.SelectedCloudCourse = null;

            try
            {
                LannoRexSettings current = host.Settings;
                LannoRexSettings restoredBack = current != null ? MergeBack(before, current) : before;
                // Lobby players are remembered before the settings go back, so PlayersOwn can
                // still give them after the lobby state has been cleared.
                if (lobby) KeepLobbyPlayers(host, before);
                // For a lobby the players in the live settings stay, and only the rule-bearing
                // fields come back from before the round.
                host.ApplySettings(lobby && current != null ? WithPlayersOf(current, restoredBack) : restoredBack);
                GolfLog.Info(LogCategory, "Tour Week: the settings from before the round are back.");
            }
            catch (Exception e) { GolfLog.Warn(LogCategory, "The settings from before the Tour Week round could not be put back: " + e.GetBaseException().Message); }
            return true;
        }

        /// <summary>True when the event is played as a match rather than as a Tour Week.</summary>
        public static bool IsMatch(TournamentSummary week) => week != null && week.kind != TournamentKind.TourWeek;

        /// <summary>The sentence for a course file that isn't the event's version.</summary>
        public static string NotTheEventsVersion(string courseName)
            => "This machine's copy of " + courseName + " is not the event's version.";

        /// <summary>The note shown while a round is being started.</summary>
        public static string StartingNote(int round)
            => "Starting round " + Math.Max(1, round).ToString(System.Globalization.CultureInfo.InvariantCulture) + "…";

        /// <summary>
        /// Why this round can't be started again, or null when it can.
        /// </summary>
        /// <param name="state">What this player's rounds are on record as. Null when they can't be asked.</param>
        /// <param name="round">The round being played.</param>
        /// <param name="displayName">Who it is, for the sentence.</param>
        /// <param name="named">True when the sentence names the player rather than saying "You".</param>
        public static string DayUsed(TourWeekState state, int round, string displayName, bool named)
        {
            if (state == null) return null;
            // The name is used only when asked for and not blank. Otherwise the sentence says "You
            // have".
            string who = named && !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim() + " has" : "You have";
            string what = "round " + Math.Max(1, round).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (state.playedRounds != null && state.playedRounds.Contains(round)) return who + " played " + what + " already.";
            // A round that was started but not finished blocks a new start the same as a played
            // one.
            if (state.startedRounds != null && state.startedRounds.Contains(round)) return who + " started " + what + " already; it counts as played.";
            return null;
        }

        /// <summary>True when <c>playedRounds</c> or <c>startedRounds</c> already carries the round.</summary>
        public static bool IsDayUsed(TourWeekState state, int round)
        {
            return state != null
                && ((state.playedRounds != null && state.playedRounds.Contains(round))
                    || (state.startedRounds != null && state.startedRounds.Contains(round)));
        }

        /// <summary>The sentence for a round still to come.</summary>
        public static string OpensReason(int round, DateTime opensUtc, DateTime nowUtc, TimeZoneInfo zone = null)
            => "Round " + round.ToString(System.Globalization.CultureInfo.InvariantCulture) + " opens " + TourWeekText.When(opensUtc, nowUtc, zone) + " at " + TourWeekText.Clock(opensUtc, zone) + ".";

        private static TourWeekReadiness Refused(TourWeekReadiness readiness, string reason)
        { readiness.CanPlay = false; readiness.NeedsDownload = false; readiness.Reason = reason ?? string.Empty; return readiness; }

        // ---- The event, and the course it is played on ----

        /// <summary>
        /// The window round <paramref name="roundNumber"/> is played over; the
        /// whole event for round 1 when the event names no windows.
        /// </summary>
        private static RoundWindow WindowOf(TournamentSummary week, int roundNumber)
        {
            // Round numbers start at 1. Zero or a negative number has no window.
            if (roundNumber < 1) return null;
            bool any = false;
            if (week.roundWindows != null)
                foreach (RoundWindow window in week.roundWindows)
                {
                    if (window == null) continue;
                    any = true;
                    if (window.round == roundNumber) return window;
                }
            // The whole event window stands in only for round 1, and only when the event names no
            // non-null window. If windows exist but none is round 2, round 2 gets none.
            if (!any && roundNumber == 1)
                return new RoundWindow { round = 1, opensUtc = week.opensUtc, closesUtc = week.closesUtc };
            return null;
        }

        private static string CourseName(TournamentSummary week, bool startsSentence = true)
        {
            if (!string.IsNullOrWhiteSpace(week?.courseName)) return week.courseName.Trim();
            return startsSentence ? "The event's course" : "the event's course";
        }

        private CourseCloudLinks Links()
        {
            CourseCloudLinks links = _library.Links;
            // An empty link set makes the library read its links again from disk.
            return links != CourseCloudLinks.None ? links : _library.ReloadLinks();
        }

        private CloudCourseSummary KnownCourse(string courseId)
        {
            lock (_gate) return _courses.TryGetValue(courseId.Trim(), out CloudCourseSummary s) ? s : null;
        }

        /// <summary>
        /// The file on this machine linked to that version of the course on
        /// this cloud, holding everything the round is played under, or an
        /// empty string.
        /// </summary>
        private string FileAtVersion(string courseId, string sha256, CourseCloudLinks links, int rulesVersion)
        {
            // Without a hash or links nothing can match, and the empty string means "not on this
            // machine".
            if (string.IsNullOrWhiteSpace(sha256) || links == null) return string.Empty;
            CloudService cloud = _host.Cloud;
            string serverUrl = cloud != null ? cloud.ServerUrl : string.Empty;
            foreach (CourseCloudLink link in links.LinkedTo(courseId, serverUrl))
            {
                if (string.Equals(link.cloudSha256, sha256.Trim(), StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(link.file)
                    && link.HoldsEverythingPlayedUnder(rulesVersion)
                    && File.Exists(Path.Combine(_library.CoursesFolder, link.file)))
                    return link.file;
            }
            return string.Empty;
        }

        private static int RulesOf(TournamentSummary week) => week == null || week.rules == null ? 0 : week.rules.rulesVersion;

        private CourseSpec CourseInFile(string fileName)
        {
            try
            {
                string path = Path.Combine(_library.CoursesFolder, fileName);
                // A file that is missing or can't be parsed gives null, and the caller asks for
                // the course to be downloaded again.
                return File.Exists(path) ? CourseStore.FromJson(File.ReadAllText(path)) : null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is Newtonsoft.Json.JsonException)
            {
                GolfLog.Warn(LogCategory, fileName + " could not be read: " + e.Message);
                return null;
            }
        }

        private static DateTime Utc(DateTime time)
            => time.Kind != DateTimeKind.Local ? DateTime.SpecifyKind(time, DateTimeKind.Utc) : time.ToUniversalTime();

        private static readonly object s_gate = new object();

        private sealed class AppHost : ITourWeekHost
        {
            private LannoRexApp _app;
            private readonly int _mainThread;
            private readonly SynchronizationContext _context;

            public AppHost(LannoRexApp app)
            {
                _app = app;
                // The host is taken to be built on the main thread. Its thread id and context are
                // captured there for RunOnMainThread.
                _mainThread = Thread.CurrentThread.ManagedThreadId;
                _context = SynchronizationContext.Current;
            }

            private LannoRexApp App
            {
                get
                {
                    // The app is looked up again once the reference is lost, such as after a scene
                    // change destroys the object.
                    if (_app == null) _app = Object.FindFirstObjectByType<LannoRexApp>();
                    return _app;
                }
            }

            public LannoRexSettings Settings => App == null ? null : App.Settings;

            public CloudService Cloud => App == null ? null : App.Cloud;

            public void ApplySettings(LannoRexSettings settings)
            {
                LannoRexApp app = App;
                if (app != null) app.ApplySettings(settings);
                else GolfLog.Info(LogCategory, "No app to put the settings back to (the scene is changing): the settings file is the player's own already.");
            }

            /// <summary>
            /// Applies a round's settings without writing the player's own
            /// settings file.
            /// </summary>
            public void ApplyForRound(LannoRexSettings settings)
            {
                LannoRexApp app = App;
                if (app != null) app.ApplySettings(settings, persist: false);
                else GolfLog.Warn(LogCategory, "No app to apply the event's settings to.");
            }

            public void StartRound(CourseSpec course, TeeSet tees, RoundTie tie, string courseSceneName)
                => RoundStarter.Start(course, RoundStarter.ForEveryPlayer(tees), tie, courseSceneName, keepEvent: true);

            public void RunOnMainThread(Action action)
            {
                if (action == null) return;
                // With no captured context the action runs on the calling thread, whatever thread
                // that is.
                if (Thread.CurrentThread.ManagedThreadId == _mainThread || _context == null) action();
                else _context.Post(_ => action(), null);
            }
        }
    }
}
