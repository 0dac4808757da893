// Stand-in for the game's online service: courses, rounds and their replays, tournaments (the
// week's Tour Week, which it opens itself), leaderboards, season standings, awards, achievements
// and the locker, all in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LannoRex.Cloud;
using LannoRex.Core;

namespace CloudService
{
    public sealed partial class CloudServer
    {
        readonly Dictionary<string, StoredCourse> _courses = new Dictionary<string, StoredCourse>();
        readonly List<StoredRound> _rounds = new List<StoredRound>();
        readonly Dictionary<string, TournamentSummary> _tournaments = new Dictionary<string, TournamentSummary>();
        readonly Dictionary<string, List<int>> _started = new Dictionary<string, List<int>>();

        sealed class StoredCourse
        {
            public CloudCourseSummary Summary;
            public byte[] Gzip;
            public Dictionary<int, CourseUploadRequest> Waiting = new Dictionary<int, CourseUploadRequest>();
            public Dictionary<string, string> Reports = new Dictionary<string, string>();
        }

        sealed class StoredRound
        {
            public string Id;
            public string AccountId;
            public RoundSubmission Round;
            public RoundSummary Summary;
            public DateTime PostedUtc;
        }

        void PlayRoutes()
        {
            On("GET", "v1/courses", MyCourses);
            On("POST", "v1/courses", BeginUpload);
            On("GET", "v1/courses/browse", Browse);
            On("GET", "v1/courses/{}", call => WithCourse(call, false, c => Ok(Describe(c))));
            On("DELETE", "v1/courses/{}", call => WithCourse(call, true, c => { _courses.Remove(c.Summary.id); return Ok(new object()); }));
            On("PUT", "v1/courses/{}/revisions/{}", FinishUpload);
            On("GET", "v1/courses/{}/data", call => WithCourse(call, false, c => Download(call, c)));
            On("PUT", "v1/courses/{}/published", call => WithCourse(call, true, c => Publish(call, c)));
            On("POST", "v1/courses/{}/report", call => WithCourse(call, false, c => ReportCourse(call, c)));
            On("POST", "v1/rounds", PostRound);
            On("GET", "v1/rounds", call => Ok(History(call.Account.Id, Number(call.Query, "limit", 50))));
            On("GET", "v1/rounds/{}/replay", Replay);
            On("GET", "v1/friends/{}/rounds", call => AreFriends(call.Account.Id, call.Args[0])
                ? Ok(History(call.Args[0], Math.Max(1, Math.Min(50, Number(call.Query, "limit", 20)))))
                : NotFound("That account isn't a friend."));
            On("GET", "v1/tournaments", Tournaments);
            On("GET", "v1/tournaments/current", call => Ok(Counted(CurrentWeek())));
            On("GET", "v1/tournaments/{}/leaderboard", LeaderboardOf);
            On("POST", "v1/tournaments/{}/start", StartRound);
            On("GET", "v1/tournaments/{}/me", TourWeekStateOf);
            On("GET", "v1/season/standings", call => Ok(Standings(Number(call.Query, "year", DateTime.UtcNow.Year), Number(call.Query, "limit", 50))));
            On("GET", "v1/me/awards", Awards);
            On("GET", "v1/me/achievements", call => Ok(new AchievementList { season = DateTime.UtcNow.Year, locker = call.Account.Locker }));
            On("PUT", "v1/me/locker", SaveLocker);
        }

        // ----- Courses -----

        Reply MyCourses(Call call)
        {
            CloudCourseList list = new CloudCourseList
            {
                courseLimit = PlanRules.CourseLimit(call.Account.Summary.tier),
                storageLimitBytes = PlanRules.StorageLimitBytes(call.Account.Summary.tier),
            };
            foreach (StoredCourse course in _courses.Values)
            {
                if (course.Summary.ownerId != call.Account.Id || course.Gzip == null) continue;
                list.courses.Add(Describe(course));
                list.storageUsedBytes += course.Gzip.Length;
            }
            return Ok(list);
        }

        Reply Browse(Call call)
        {
            string search = CourseNames.Normalize(call.Query["q"]);
            int limit = Math.Max(1, Math.Min(100, Number(call.Query, "limit", 50)));
            List<StoredCourse> found = new List<StoredCourse>();
            foreach (StoredCourse course in _courses.Values)
                if (course.Summary.published && course.Gzip != null && CourseNames.Normalize(course.Summary.name).Contains(search)) found.Add(course);
            found.Sort((a, b) => b.Summary.downloads != a.Summary.downloads ? b.Summary.downloads.CompareTo(a.Summary.downloads) : b.Summary.updatedUtc.CompareTo(a.Summary.updatedUtc));
            CloudCourseList list = new CloudCourseList();
            for (int i = 0; i < found.Count && i < limit; i++)
                list.courses.Add(Describe(found[i]));
            return Ok(list);
        }

        Reply BeginUpload(Call call)
        {
            CourseUploadRequest request = call.Read<CourseUploadRequest>();
            if (request == null) return Unreadable();
            if (string.IsNullOrWhiteSpace(request.name) || request.holes < 1 || string.IsNullOrEmpty(request.sha256) || request.sha256.Length != 64)
                return Fail(400, ApiError.InvalidRequest, "A course needs a name, its holes and its SHA-256.");
            if (request.compressedBytes > PlanRules.MaxCourseUploadBytes)
                return Fail(400, ApiError.QuotaExceeded, "That course is larger than one course may be.");
            StoredCourse course = null;
            if (request.courseId != null)
            {
                if (!_courses.TryGetValue(request.courseId, out course) || course.Summary.ownerId != call.Account.Id)
                    return NotFound("There is no such course.");
                if (request.replacesRevision > 0 && request.replacesRevision != course.Summary.revision)
                    return Fail(409, ApiError.Conflict, "The course was saved from somewhere else since. Fetch it again first.");
            }
            else
            {
                // The same bytes already kept under this account are not sent twice.
                foreach (StoredCourse mine in _courses.Values)
                    if (mine.Summary.ownerId == call.Account.Id && mine.Summary.sha256 == request.sha256) course = mine;
            }
            if (course != null && course.Summary.sha256 == request.sha256 && course.Gzip != null)
                return Ok(new CourseUploadTicket { courseId = course.Summary.id, revision = course.Summary.revision, alreadyStored = true });
            if (course == null)
            {
                course = new StoredCourse { Summary = new CloudCourseSummary { id = NewId(), ownerId = call.Account.Id, ownerDisplayName = call.Account.Name, createdUtc = DateTime.UtcNow } };
                _courses[course.Summary.id] = course;
            }
            int revision = course.Summary.revision + 1;
            course.Waiting[revision] = request;
            return Ok(new CourseUploadTicket
            {
                courseId = course.Summary.id,
                revision = revision,
                uploadPath = "/v1/courses/" + course.Summary.id + "/revisions/" + revision.ToString(CultureInfo.InvariantCulture),
            });
        }

        Reply FinishUpload(Call call)
        {
            StoredCourse course;
            CourseUploadRequest request;
            int revision;
            if (!_courses.TryGetValue(call.Args[0], out course) || course.Summary.ownerId != call.Account.Id
                || !int.TryParse(call.Args[1], out revision) || !course.Waiting.TryGetValue(revision, out request))
                return NotFound("That upload wasn't asked for.");
            string json;
            try { json = CloudApiClient.Unzip(call.Bytes); }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException) { return Fail(400, ApiError.InvalidRequest, "The course that arrived isn't gzip."); }
            if (CourseStore.FingerprintOfJson(json) != request.sha256.ToLowerInvariant())
                return Fail(400, ApiError.InvalidRequest, "The course that arrived doesn't match its SHA-256.");
            CourseSpec spec = CourseStore.FromJson(json);
            course.Waiting.Clear();
            course.Gzip = call.Bytes;
            CloudCourseSummary s = course.Summary;
            s.name = request.name.Trim();
            s.holes = request.holes;
            s.imported = request.imported;
            s.revision = revision;
            s.sizeBytes = call.Bytes.Length;
            s.sha256 = request.sha256.ToLowerInvariant();
            s.updatedUtc = DateTime.UtcNow;
            s.par = spec.Par;
            s.lengthMeters = spec.LengthMeters;
            return Ok(new CourseUploadTicket { courseId = s.id, revision = revision });
        }

        Reply Download(Call call, StoredCourse course)
        {
            if (course.Summary.ownerId != call.Account.Id) course.Summary.downloads++;
            Reply reply = new Reply(200, null) { Bytes = course.Gzip };
            reply.Headers[FetchedCourse.Sha256Header] = course.Summary.sha256;
            reply.Headers[FetchedCourse.RevisionHeader] = course.Summary.revision.ToString(CultureInfo.InvariantCulture);
            return reply;
        }

        Reply Publish(Call call, StoredCourse course)
        {
            PublishCourseRequest request = call.Read<PublishCourseRequest>();
            if (request == null) return Unreadable();
            course.Summary.published = request.published;
            return Ok(Describe(course));
        }

        Reply ReportCourse(Call call, StoredCourse course)
        {
            CourseReportRequest request = call.Read<CourseReportRequest>();
            if (request == null) return Unreadable();
            if (course.Summary.ownerId == call.Account.Id) return Fail(400, ApiError.OwnCourse, "That course is your own.");
            if (!CourseReportReason.IsKnown(request.reason)) return Fail(400, ApiError.InvalidRequest, CourseReportReason.ReasonNeeded);
            if (CourseReportReason.CleanNote(request.note).Length > CourseReportReason.MaxNoteLength) return Fail(400, ApiError.InvalidRequest, CourseReportReason.NoteTooLong);
            string id;
            bool updated = course.Reports.TryGetValue(call.Account.Id, out id);
            if (!updated) course.Reports[call.Account.Id] = id = NewId();
            Say("Course " + course.Summary.name + " reported (" + request.reason + "): " + request.note);
            return Ok(new CourseReportReceipt { reportId = id, updated = updated });
        }

        Reply WithCourse(Call call, bool ownerOnly, Func<StoredCourse, Reply> then)
        {
            StoredCourse course;
            if (!_courses.TryGetValue(call.Args[0], out course) || course.Gzip == null
                || (ownerOnly ? course.Summary.ownerId != call.Account.Id : !MayRead(course, call.Account.Id)))
                return NotFound("There is no such course.");
            return then(course);
        }

        /// <summary>A course is read by its owner, by anyone once published or when a tournament is played on it, and by the
        /// players of a match or a lobby played on it.</summary>
        bool MayRead(StoredCourse course, string accountId)
        {
            if (course.Summary.ownerId == accountId || course.Summary.published) return true;
            foreach (TournamentSummary tournament in _tournaments.Values)
                if (tournament.courseId == course.Summary.id) return true;
            foreach (Contest contest in _matches.Values)
                if (contest.Match.courseId == course.Summary.id && contest.Player(accountId) != null) return true;
            foreach (Lobby lobby in _lobbies.Values)
                if (lobby.View.courseId == course.Summary.id && lobby.View.Player(accountId) != null) return true;
            return false;
        }

        // A copy of the course's row, taken under the service's lock: the reply is written after the lock is let go.
        static CloudCourseSummary Describe(StoredCourse course)
        {
            return CloudJson.Read<CloudCourseSummary>(CloudJson.Write(course.Summary));
        }

        // ----- Rounds -----

        Reply PostRound(Call call)
        {
            RoundSubmission round = call.Read<RoundSubmission>();
            string why;
            if (round == null || round.holes == null || round.holes.Count == 0) return Fail(400, ApiError.InvalidRequest, "A round has at least one hole.");
            if (!RoundIntegrity.MayStore(round, call.Account.Summary.isDeveloper, out why)) return Fail(400, ApiError.ShotNotMeasured, why);
            StoredRound again = string.IsNullOrEmpty(round.clientRoundId) ? null
                : _rounds.Find(r => r.AccountId == call.Account.Id && r.Round.clientRoundId == round.clientRoundId);
            if (again != null)
            {
                RoundReceipt receipt = ReceiptOf(again);
                receipt.duplicate = true;
                return Ok(receipt);
            }
            if (!string.IsNullOrEmpty(round.tournamentId))
            {
                Reply refused = MayEnter(call.Account.Id, round);
                if (refused != null) return refused;
            }
            (int par, int strokes) = RoundIntegrity.Totals(round.holes);
            RankingRefusal judged = RoundIntegrity.Judge(round);
            StoredRound stored = new StoredRound { Id = NewId(), AccountId = call.Account.Id, Round = round, PostedUtc = DateTime.UtcNow };
            stored.Summary = new RoundSummary
            {
                id = stored.Id,
                courseId = round.courseId,
                courseName = round.courseName,
                monitorId = round.monitorId,
                monitorName = round.monitorId,
                holesPlayed = round.holes.Count,
                totalStrokes = strokes,
                toPar = strokes - par,
                ranked = judged == RankingRefusal.None,
                watchable = ReplayRules.Watchable(round),
                finishedUtc = round.finishedUtc == default(DateTime) ? stored.PostedUtc : round.finishedUtc,
                notRankedReason = RoundIntegrity.Explain(judged),
                unevenLies = round.unevenLies > 0,
            };
            _rounds.Add(stored);
            return Ok(ReceiptOf(stored));
        }

        Reply MayEnter(string accountId, RoundSubmission round)
        {
            TournamentSummary tournament;
            Contest contest;
            if (_tournaments.TryGetValue(round.tournamentId, out tournament))
            {
                if (!tournament.IsOpen(DateTime.UtcNow)) return Fail(409, ApiError.Conflict, "That tournament isn't open.");
                if (tournament.rules != null && !EventRules.AllowsRound(round)) return Fail(400, ApiError.InvalidRequest, EventRules.UnevenLiesRefusal(tournament.name));
                return null;
            }
            if (_matches.TryGetValue(round.tournamentId, out contest))
            {
                MatchPlayer player = contest.Player(accountId);
                if (player == null || (player.state != MatchRules.Creator && player.state != MatchRules.Accepted))
                    return Fail(409, ApiError.Conflict, "You aren't playing in that match.");
                return contest.Match.IsOpen(DateTime.UtcNow) ? null : Fail(409, ApiError.Conflict, "That match has closed.");
            }
            return NotFound("There is no such tournament.");
        }

        RoundReceipt ReceiptOf(StoredRound stored)
        {
            RoundReceipt receipt = new RoundReceipt
            {
                stored = true,
                ranked = stored.Summary.ranked,
                totalStrokes = stored.Summary.totalStrokes,
                toPar = stored.Summary.toPar,
                roundId = stored.Id,
                notRankedReason = stored.Summary.notRankedReason,
            };
            if (!string.IsNullOrEmpty(stored.Round.tournamentId))
            {
                Leaderboard board = Board(stored.Round.tournamentId, null, stored.AccountId);
                int field = board.tables[0].rows.Count;
                receipt.entry = new EntryReceipt
                {
                    roundNumber = stored.Round.roundNumber,
                    overallRank = board.you != null ? board.you.rank : 0,
                    overallField = field,
                    dayRank = board.you != null ? board.you.rank : 0,
                    dayField = field,
                };
            }
            return receipt;
        }

        RoundHistory History(string accountId, int limit)
        {
            RoundHistory history = new RoundHistory();
            for (int i = _rounds.Count - 1; i >= 0; i--)
            {
                if (_rounds[i].AccountId != accountId) continue;
                if (_rounds[i].Summary.ranked) history.rankedRounds++;
                if (history.rounds.Count < limit) history.rounds.Add(_rounds[i].Summary);
            }
            return history;
        }

        Reply Replay(Call call)
        {
            StoredRound stored = _rounds.Find(r => r.Id == call.Args[0]);
            if (stored == null || (stored.AccountId != call.Account.Id && !AreFriends(stored.AccountId, call.Account.Id)))
                return NotFound("There is no such round.");
            RoundSubmission round = stored.Round;
            Account player = _accounts[stored.AccountId];
            RoundReplay replay = new RoundReplay
            {
                roundId = stored.Id,
                accountId = stored.AccountId,
                displayName = player.Name,
                title = player.Locker.titleText,
                ball = player.Locker.ball,
                tracer = player.Locker.tracer,
                courseId = round.courseId,
                courseName = round.courseName,
                courseSha256 = round.courseSha256,
                handedness = round.handedness,
                tees = round.tees,
                conditions = round.conditions,
                finishedUtc = stored.Summary.finishedUtc,
                watchable = stored.Summary.watchable,
            };
            foreach (CloudHoleScore h in round.holes)
            {
                if (h == null) continue;
                ReplayHole hole = new ReplayHole { hole = h.hole, par = h.par, strokes = h.strokes, putts = h.putts, conceded = h.conceded, pickedUp = h.pickedUp, tees = h.tees, pinPosition = h.pinPosition };
                foreach (CloudShot s in round.shots ?? new List<CloudShot>())
                {
                    if (s == null || s.hole != h.hole) continue;
                    hole.shots.Add(new ReplayShot
                    {
                        stroke = s.stroke, club = s.club, carryMeters = s.carryMeters, totalMeters = s.totalMeters,
                        ballSpeedMps = s.ballSpeedMps, launchAngleRad = s.launchAngleRad, startPosition = s.startPosition,
                        restPosition = s.restPosition, cupTimeSeconds = s.cupTimeSeconds, strike = s.strike,
                        path = s.path, events = s.events, lie = s.lie,
                    });
                }
                replay.holes.Add(hole);
            }
            return Ok(replay);
        }

        // ----- Tournaments, standings, awards -----

        /// <summary>The week's Tour Week, Monday to Monday in UTC, opened the first time it is asked for.</summary>
        TournamentSummary CurrentWeek()
        {
            DateTime today = DateTime.UtcNow.Date;
            DateTime monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            string id = "tour-week-" + monday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            TournamentSummary week;
            if (_tournaments.TryGetValue(id, out week)) return week;
            // The week is played on one of the game's own courses, kept here as the service's course.
            CourseSpec spec = DesignedCourses.CreateHeronBend();
            CourseUpload upload = CourseUpload.Of(spec);
            StoredCourse course = new StoredCourse
            {
                Gzip = upload.Gzip,
                Summary = new CloudCourseSummary
                {
                    id = NewId(), name = spec.name, holes = upload.Holes, revision = 1, sizeBytes = upload.CompressedBytes, sha256 = upload.Sha256,
                    createdUtc = monday, updatedUtc = monday, ownerId = "tour", ownerDisplayName = "Tour Week", par = spec.Par, lengthMeters = spec.LengthMeters,
                },
            };
            _courses[course.Summary.id] = course;
            week = new TournamentSummary
            {
                id = id,
                name = "Tour Week of " + monday.ToString("d MMMM yyyy", CultureInfo.InvariantCulture),
                courseId = course.Summary.id,
                courseName = spec.name,
                kind = TournamentKind.TourWeek,
                format = TournamentFormat.StrokePlay,
                monitorPolicy = MonitorPolicy.Open,
                conditions = MatchRules.Calm,
                opensUtc = monday,
                closesUtc = monday.AddDays(7),
                weekOf = monday,
                rules = new EventRules { rulesVersion = EventRules.RulesVersionNow },
            };
            week.roundWindows.Add(new RoundWindow { round = 1, opensUtc = week.opensUtc, closesUtc = week.closesUtc });
            _tournaments[id] = week;
            return week;
        }

        TournamentSummary Counted(TournamentSummary tournament)
        {
            tournament.entries = Board(tournament.id, null, null).tables[0].rows.Count;
            return tournament;
        }

        Reply Tournaments(Call call)
        {
            CurrentWeek();
            bool openOnly = call.Query["open"] != "false";
            TournamentKind kind;
            bool byKind = Enum.TryParse(call.Query["kind"] ?? string.Empty, out kind);
            List<TournamentSummary> list = new List<TournamentSummary>();
            foreach (TournamentSummary t in _tournaments.Values)
                if ((!openOnly || t.IsOpen(DateTime.UtcNow)) && (!byKind || t.kind == kind)) list.Add(Counted(t));
            return Ok(list);
        }

        Reply LeaderboardOf(Call call)
        {
            if (!_tournaments.ContainsKey(call.Args[0]) && !_matches.ContainsKey(call.Args[0])) return NotFound("There is no such tournament.");
            int round = Number(call.Query, "round", 0);
            return Ok(Board(call.Args[0], round > 0 ? round : (int?)null, call.Account.Id));
        }

        Reply StartRound(Call call)
        {
            TournamentSummary tournament;
            StartRoundRequest request = call.Read<StartRoundRequest>();
            if (request == null) return Unreadable();
            if (!_tournaments.TryGetValue(call.Args[0], out tournament)) return NotFound("There is no such tournament.");
            if (request.roundNumber < 1 || request.roundNumber > tournament.roundsPlanned) return Fail(400, ApiError.InvalidRequest, "There is no such round.");
            RoundWindow window = tournament.WindowOpenAt(DateTime.UtcNow);
            if (!tournament.IsOpen(DateTime.UtcNow) || (tournament.roundWindows.Count > 0 && (window == null || window.round != request.roundNumber)))
                return Fail(409, ApiError.Conflict, "That round isn't open now.");
            List<int> started = Started(tournament.id, call.Account.Id);
            if (!started.Contains(request.roundNumber)) started.Add(request.roundNumber);
            return Ok(new object());
        }

        Reply TourWeekStateOf(Call call)
        {
            if (!_tournaments.ContainsKey(call.Args[0])) return NotFound("There is no such tournament.");
            TourWeekState state = new TourWeekState { startedRounds = new List<int>(Started(call.Args[0], call.Account.Id)) };
            foreach (StoredRound r in _rounds)
                if (r.AccountId == call.Account.Id && r.Round.tournamentId == call.Args[0] && !state.playedRounds.Contains(r.Round.roundNumber))
                    state.playedRounds.Add(r.Round.roundNumber);
            return Ok(state);
        }

        List<int> Started(string tournamentId, string accountId)
        {
            List<int> started;
            string key = tournamentId + "|" + accountId;
            if (!_started.TryGetValue(key, out started)) _started[key] = started = new List<int>();
            return started;
        }

        /// <summary>Each player's best posted round in a contest (a tournament or a match), lowest first.</summary>
        Leaderboard Board(string contestId, int? roundNumber, string viewer)
        {
            TournamentSummary tournament;
            Leaderboard board = new Leaderboard { tournamentId = contestId };
            if (_tournaments.TryGetValue(contestId, out tournament)) board.monitorPolicy = tournament.monitorPolicy;
            Dictionary<string, StoredRound> best = new Dictionary<string, StoredRound>();
            Dictionary<string, List<int>> played = new Dictionary<string, List<int>>();
            foreach (StoredRound r in _rounds)
            {
                if (r.Round.tournamentId != contestId || (roundNumber != null && r.Round.roundNumber != roundNumber.Value)) continue;
                StoredRound held;
                if (!best.TryGetValue(r.AccountId, out held) || r.Summary.totalStrokes < held.Summary.totalStrokes) best[r.AccountId] = r;
                if (!played.ContainsKey(r.AccountId)) played[r.AccountId] = new List<int>();
                played[r.AccountId].Add(r.Summary.totalStrokes);
            }
            List<StoredRound> order = new List<StoredRound>(best.Values);
            order.Sort((a, b) => a.Summary.totalStrokes != b.Summary.totalStrokes ? a.Summary.totalStrokes.CompareTo(b.Summary.totalStrokes) : a.PostedUtc.CompareTo(b.PostedUtc));
            LeaderboardTable table = new LeaderboardTable { title = "Everyone" };
            for (int i = 0; i < order.Count; i++)
            {
                StoredRound r = order[i];
                Account player = _accounts[r.AccountId];
                LeaderboardRow row = new LeaderboardRow
                {
                    // Level scores share a place: 70, 70, 72 are 1st, 1st and 3rd.
                    rank = i > 0 && order[i - 1].Summary.totalStrokes == r.Summary.totalStrokes ? table.rows[i - 1].rank : i + 1,
                    displayName = player.Name,
                    accountId = r.AccountId,
                    title = player.Locker.titleText,
                    monitorId = r.Round.monitorId,
                    monitorName = r.Round.monitorId,
                    roundId = r.Id,
                    strokes = r.Summary.totalStrokes,
                    toPar = r.Summary.toPar,
                    points = RoundIntegrity.StablefordTotal(r.Round.holes),
                    postedUtc = r.PostedUtc,
                    roundNumber = r.Round.roundNumber,
                    roundsPlayed = played[r.AccountId].Count,
                    rounds = played[r.AccountId],
                };
                table.rows.Add(row);
                if (r.AccountId == viewer) board.you = row;
            }
            board.tables.Add(table);
            return board;
        }

        List<SeasonRow> Standings(int year, int limit)
        {
            Dictionary<string, SeasonRow> rows = new Dictionary<string, SeasonRow>();
            foreach (TournamentSummary t in _tournaments.Values)
            {
                if (t.kind != TournamentKind.TourWeek || t.opensUtc.Year != year) continue;
                foreach (LeaderboardRow entry in Board(t.id, null, null).tables[0].rows)
                {
                    SeasonRow row;
                    if (!rows.TryGetValue(entry.accountId, out row))
                        rows[entry.accountId] = row = new SeasonRow { accountId = entry.accountId, displayName = entry.displayName };
                    row.points += SeasonPoints.For(entry.rank, true);
                    row.events++;
                    if (entry.rank == 1) row.wins++;
                }
            }
            List<SeasonRow> order = new List<SeasonRow>(rows.Values);
            order.Sort((a, b) => b.points.CompareTo(a.points));
            for (int i = 0; i < order.Count; i++)
                order[i].rank = i > 0 && order[i - 1].points == order[i].points ? order[i - 1].rank : i + 1;
            return order.GetRange(0, Math.Min(order.Count, Math.Max(0, limit)));
        }

        Reply Awards(Call call)
        {
            int year = DateTime.UtcNow.Year;
            AwardList list = new AwardList { season = year };
            SeasonRow mine = Standings(year, int.MaxValue).Find(r => r.accountId == call.Account.Id);
            if (mine != null)
            {
                list.seasonPoints = mine.points;
                list.seasonRank = mine.rank;
            }
            return Ok(list);
        }

        Reply SaveLocker(Call call)
        {
            Locker wanted = call.Read<Locker>();
            if (wanted == null) return Unreadable();
            // Nothing is unlocked here (no achievements are run), so only the defaults are kept.
            call.Account.Locker = CosmeticCatalog.Allowed(wanted, new List<string>());
            return Ok(call.Account.Locker);
        }
    }
}
