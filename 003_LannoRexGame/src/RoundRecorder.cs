using System.Collections.Generic;
using System.Globalization;
using LannoRex.Cloud;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Records every started round as it is played, and on a connected and signed-in account posts it to
    /// the cloud when it is over — a finished round, or what was played before the player quits or the
    /// course changes.
    /// <para>
    /// Each shot is taken from the shot controller as it starts, and each hole's strokes are read from the
    /// scorecard once the hole is completed. A guest's round, a computer player's round and a round with
    /// auto-putts are never sent.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RoundRecorder : MonoBehaviour
    {
        private const string LogCategory = "Cloud";

        [SerializeField]
        private LannoRexApp app;

        [SerializeField]
        private ShotController controller;

        [SerializeField]
        private CoursePlayer coursePlayer;

        [SerializeField]
        private ClubSelection clubs;

        [SerializeField]
        private OpenConnectHost openConnect;

        [Tooltip("Optional: taking a shot again stops the round counting, and the cloud is told so plainly.")]
        [SerializeField]
        private PlayerTurns turns;

        private RoundStats[] _finished = new RoundStats[0];
        private RoundSubmission[] _finishedRounds = new RoundSubmission[0];
        private string[] _accounts = new string[0];
        private string[] _names = new string[0];
        private bool[] _computers = new bool[0];
        private PlayerRoundLedger _ledger;
        private Scorecard _card;
        private bool _playersChangedAhead;
        private HoleController _hole;
        private CloudService _cloud;
        private LannoRexSettings _settings;
        private bool _gameSaved;

        // The tour-week entry in effect when the round started, restored when the game finishes.
        private object _entry;

        // The identity of the round put away for later rather than finished, or null.
        private string _putAwayId;

        // The card and hole on which the take-back was locked after a round was sent.
        private Scorecard _savedCard;
        private int _savedHoleIndex = -1;
        private readonly List<RoundUploadStatus> _statuses = new List<RoundUploadStatus>();
        private readonly List<Posting> _postings = new List<Posting>();
        private string _localRoundId;

        /// <summary>One status per player of the game round, in turn order.</summary>
        public IReadOnlyList<RoundUploadStatus> Statuses => _statuses;

        /// <summary>Raised when anything the statuses say changed, so the panel can be redrawn.</summary>
        public event System.Action StatusChanged;

        /// <summary>
        /// How a player's round scored: from the open round while the game runs, and from the finished
        /// round once it has ended.
        /// </summary>
        public RoundStats StatsOf(int player)
        {
            // While a game runs, the stats come from the open ledger and the finished array is
            // ignored, even when it still holds an earlier game's results.
            if (_ledger != null)
            {
                return RoundStats.Of(_ledger.RoundOf(player));
            }

            // Between games, an index outside the finished game's players gives an empty value
            // rather than an exception.
            if (player < 0 || player >= _finished.Length)
            {
                return default;
            }

            return _finished[player];
        }

        /// <summary>
        /// The rounds the game finished, one per player, for another side to build a card from.
        /// </summary>
        public IReadOnlyList<RoundSubmission> FinishedRounds => _finishedRounds;

        /// <summary>True while a cloud is configured at all, so a scene can say plainly when rounds are
        /// kept here rather than up in a cloud.</summary>
        public bool CloudInUse
        {
            get
            {
                var cloud = Cloud;
                return cloud != null && cloud.Configured;
            }
        }

        /// <summary>The course tie the round was arranged for from the cloud, or null for a local round.</summary>
        public static RoundTie SelectedCloudCourse { get; set; }

        /// <summary>The tournament a submitted round belongs to, copied from where the round started.</summary>
        public static string SelectedTournamentId { get; set; }

        /// <summary>Which round of the tournament it is; only meaningful while a tournament is selected.</summary>
        public static int SelectedRoundNumber { get; set; }

        /// <summary>The conditions the tournament started under.</summary>
        public static string SelectedConditionsKey { get; set; }

        /// <summary>A round was posted to the cloud and accepted, with what came back — so another screen can show it.</summary>
        public static event System.Action<int, RoundReceipt> Uploaded;

        private void Reset()
        {
            app = FindFirstObjectByType<LannoRexApp>();
            controller = FindFirstObjectByType<ShotController>();
            coursePlayer = FindFirstObjectByType<CoursePlayer>();
            clubs = FindFirstObjectByType<ClubSelection>();
            openConnect = FindFirstObjectByType<OpenConnectHost>();
            turns = FindFirstObjectByType<PlayerTurns>();
        }

        /// <summary>
        /// BindHole also runs from Start and on each shot, because the controller's play area may
        /// not exist yet when the component is enabled.
        /// </summary>
        private void OnEnable()
        {
            if (controller != null)
            {
                controller.ShotStarted += HandleShotStarted;
            }

            if (coursePlayer != null)
            {
                coursePlayer.HoleCompleted += HandleHoleCompleted;
                coursePlayer.HoleBuilt += HandleHoleBuilt;
                coursePlayer.HoleReopened += HandleHoleReopened;
            }

            if (turns != null)
            {
                turns.MulliganTaken += NoteMulligan;
            }

            if (app != null)
            {
                app.SettingsChanged += HandleSettingsChanged;
            }

            BindHole();
        }

        private void OnDisable()
        {
            if (controller != null)
            {
                controller.ShotStarted -= HandleShotStarted;
            }

            if (coursePlayer != null)
            {
                coursePlayer.HoleCompleted -= HandleHoleCompleted;
                coursePlayer.HoleBuilt -= HandleHoleBuilt;
                coursePlayer.HoleReopened -= HandleHoleReopened;
            }

            if (turns != null)
            {
                turns.MulliganTaken -= NoteMulligan;
            }

            if (app != null)
            {
                app.SettingsChanged -= HandleSettingsChanged;
            }

            // The hole is unbound first so that no Restarted event can reach a ledger that is
            // about to be closed or left.
            UnbindHole();

            // A round put away is the player's to continue, not a game to finish.
            if (!LeaveToBeContinued())
            {
                FinishGame();
            }

            // Clearing the card makes EnsureGameMatchesCard treat the same card as new when the
            // component is enabled again, so a fresh game begins.
            _card = null;
        }

        private void Start()
        {
            BindHole();
            // This must run before SendRoundLeftBehind. BeginGame sets _putAwayId to the id of a
            // round being continued, and that id is what keeps the continued round from being sent
            // and cleared as a leftover.
            EnsureGameMatchesCard();
            SendRoundLeftBehind();
        }

        private void Update()
        {
            // Nothing is waiting, so the frame skips the scan entirely.
            if (_postings.Count == 0)
            {
                return;
            }

            bool changed = false;
            // The scan runs backwards because RemoveAt shifts later entries down. A repost
            // appended by Settle lands past this index, so it is first checked on a later frame.
            for (int i = _postings.Count - 1; i >= 0; i--)
            {
                var posting = _postings[i];
                if (posting.Request is null || !posting.Request.IsCompleted)
                {
                    continue;
                }

                _postings.RemoveAt(i);
                Settle(posting);
                // Postings for dropped players, handed-over places or leftover rounds carry
                // statuses the panel does not list. Only a listed status triggers a redraw.
                changed |= _statuses.Contains(posting.Status);
            }

            if (changed)
            {
                StatusChanged?.Invoke();
            }
        }

        private void Settle(Posting posting)
        {
            var status = posting.Status;
            if (posting.Request.Status == System.Threading.Tasks.TaskStatus.RanToCompletion
                && posting.Request.Result.Ok)
            {
                if (posting.Request.Result.Value is { } receipt)
                {
                    // A round is reported as kept but not entered in two cases. One is a repost as
                    // a plain round, where Refusal is set. The other is a tournament round that
                    // the cloud accepted with no entry and did not flag as a duplicate.
                    bool kept = posting.Refusal != null
                        || posting.Round is not null && posting.Round.roundNumber > 0
                        && receipt.entry is null && !receipt.duplicate;
                    if (kept)
                    {
                        status.TakeKeptNotEntered(receipt, posting.Refusal);
                    }
                    else
                    {
                        status.Take(receipt);
                    }

                    GolfLog.Info(LogCategory, posting.Name + "'s round was posted"
                        + (receipt.ranked ? " and counts." : ", but it does not count: " + receipt.notRankedReason)
                        + (receipt.entry != null ? " Entered round " + receipt.entry.roundNumber + ": "
                            + receipt.entry.dayRank + " of " + receipt.entry.dayField + " today." : string.Empty)
                        + (kept ? " " + status.message : string.Empty)
                        + (status.awards.Count > 0 ? " Awards: " + status.awards.Count + "." : string.Empty));
                    // Listeners get the player's place index from the status, not from the
                    // account.
                    Uploaded?.Invoke(status.player, receipt);
                    return;
                }
            }

            if (posting.Request.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
            {
                // The request finished but the cloud refused the round. A tournament refusal gets
                // exactly one retry as a plain round, because a repost always carries a non-null
                // Refusal.
                var result = posting.Request.Result.Result;
                if (posting.Refusal is null && IsEntryRefusal(posting.Round, result)
                    && Repost(posting, result.Message))
                {
                    return;
                }

                status.state = RoundUploadState.Failed;
                status.message = result.Message ?? string.Empty;
                GolfLog.Warn(LogCategory, posting.Name + "'s round could not be posted: " + status.message);
                return;
            }

            // Covers a cancelled request and a thrown error.
            status.state = RoundUploadState.Failed;
            status.message = "The round could not be posted.";
            GolfLog.Warn(LogCategory, posting.Name + "'s round could not be posted. "
                + posting.Request.Exception?.GetBaseException().Message);
        }

        /// <summary>
        /// True when the cloud turned away a round entered in a tournament for a reason that does not
        /// stop it being kept as a casual round.
        /// </summary>
        public static bool IsEntryRefusal(RoundSubmission round, CloudResult result)
        {
            // Only a round entered in a tournament can fall back to casual. A round with a null or
            // empty tournament id, or one the cloud accepted, is never treated as an entry
            // refusal.
            if (round is null || string.IsNullOrEmpty(round.tournamentId) || result.Ok)
            {
                return false;
            }

            // Any code outside these four marks the round as failed instead of reposting it.
            return result.Code == "conflict" || result.Code == "shot_not_measured"
                || result.Code == "monitor_not_declared" || result.Code == "plan_required";
        }

        /// <summary>
        /// The round with nothing arranged under it — no tournament, the round number unset — so the
        /// cloud keeps it as casual rather than refusing to count it.
        /// </summary>
        public static RoundSubmission AsPlainRound(RoundSubmission round)
        {
            // A null round gives null, and Repost then reports that nothing was sent.
            if (round is null)
            {
                return null;
            }

            // Every field is copied across except the three tournament ones: tournamentId becomes
            // null, roundNumber 0 and conditionsKey empty.
            return new RoundSubmission
            {
                clientRoundId = round.clientRoundId,
                courseId = round.courseId,
                courseName = round.courseName,
                courseSha256 = round.courseSha256,
                tees = round.tees,
                handedness = round.handedness,
                monitorId = round.monitorId,
                monitorDeviceId = round.monitorDeviceId,
                tournamentId = null,
                roundNumber = 0,
                conditionsKey = string.Empty,
                unevenLies = round.unevenLies,
                startedUtc = round.startedUtc,
                finishedUtc = round.finishedUtc,
                conditions = round.conditions,
                usedMulligans = round.usedMulligans,
                gimmeMeters = round.gimmeMeters,
                groupId = round.groupId,
                groupSize = round.groupSize,
                holes = round.holes,
                shots = round.shots,
            };
        }

        private bool Repost(Posting posting, string refusal)
        {
            var cloud = Cloud;
            var plain = AsPlainRound(posting.Round);
            // When there is no cloud, or nothing to post, the method returns false and the caller
            // marks the posting failed.
            var request = cloud != null && plain != null
                ? cloud.SubmitRoundAsync(posting.Seat, plain)
                : null;
            if (request is null)
            {
                return false;
            }

            GolfLog.Info(LogCategory, posting.Name
                + "'s round did not enter (" + refusal + "): posted again as a plain round.");
            // The same status object is reused, so the panel shows the player's place going back
            // to Posting rather than gaining a new row.
            posting.Status.state = RoundUploadState.Posting;
            posting.Status.message = string.Empty;
            _postings.Add(new Posting
            {
                Request = request,
                Status = posting.Status,
                Name = posting.Name,
                Round = plain,
                Seat = posting.Seat,
                Refusal = refusal ?? string.Empty,
            });
            return true;
        }

        /// <summary>
        /// Makes sure the round being recorded belongs to the card in play: a new card begins a new game,
        /// unless only the number of players changed.
        /// </summary>
        private void EnsureGameMatchesCard()
        {
            var card = coursePlayer != null ? coursePlayer.Card : null;
            // The same card instance means the same game. Without a card or an app there is
            // nothing to compare against.
            if (card is null || app == null || ReferenceEquals(card, _card))
            {
                return;
            }

            // Only a change in player count against a card already seen counts as a resize. The
            // very first card always begins a game.
            bool countChanged = _ledger != null && _card != null && card.PlayerCount != _ledger.PlayerCount;
            // HandleSettingsChanged has already resized the ledger and set the flag. When the new
            // card arrives with the matching count, it is taken as the same game.
            bool playersChanged = _ledger != null && _playersChangedAhead && card.PlayerCount == _ledger.PlayerCount;
            _card = card;
            _playersChangedAhead = false;
            if (playersChanged)
            {
                // The count was already changed in the settings, and this is that same game coming back.
                return;
            }

            if (countChanged)
            {
                ChangePlayers(card.PlayerCount);
                return;
            }

            // Any other new card closes the previous game, sending its rounds, and then starts a
            // fresh one.
            FinishGame();
            BeginGame(card.PlayerCount);
        }

        private void BeginGame(int players)
        {
            // Every per-game field is reset before checking whether this game keeps a round at
            // all. A game that keeps nothing then shows no statuses and no stale results.
            _gameSaved = false;
            _playersChangedAhead = false;
            _ledger = null;
            _finished = new RoundStats[0];
            _finishedRounds = new RoundSubmission[0];
            _statuses.Clear();
            SavedRound continued = coursePlayer != null ? coursePlayer.Continued : null;
            // A continued round keeps its saved id, so putting it away again overwrites the same
            // save. A new round gets a fresh 32-character hex id from the "N" format.
            _putAwayId = continued != null ? continued.id : System.Guid.NewGuid().ToString("N");
            // The local history record and the put-away save share one id, so both describe the
            // same round.
            _localRoundId = _putAwayId;

            CourseSpec course = coursePlayer != null ? coursePlayer.Course : null;
            LannoRexSettings settings = Settings;

            // A team format is one score for the team, not for each player, so no round is kept.
            bool teamScore = coursePlayer != null && !RoundFormats.OwnBall(coursePlayer.Format);
            bool shortOfAtLestWholeRound = IsPractice;
            bool keep = coursePlayer != null
                && KeepsRound(coursePlayer.Format, CourseDrill.IsSelected, RoundWatch.IsSelected, coursePlayer.Holes);
            // An unkept game leaves _ledger null. Later shots, holes and the finish then do
            // nothing for the cloud.
            if (course is null || settings is null || !keep)
            {
                if (RoundWatch.IsSelected)
                {
                    GolfLog.Info(LogCategory, "A round being watched on " + (course != null ? course.name : "the course")
                        + ": nothing is kept.");
                }
                else if (CourseDrill.IsSelected)
                {
                    GolfLog.Info(LogCategory, "A drill on " + (course != null ? course.name : "the course")
                        + ": no round is kept.");
                }
                else if (shortOfAtLestWholeRound)
                {
                    GolfLog.Info(LogCategory, "Hole " + (coursePlayer.Holes.First + 1) + " of " + (course != null ? course.name : "the course")
                        + " is played on its own for practice: no round is kept.");
                }
                else if (teamScore && coursePlayer.Format == RoundFormat.Shamble)
                {
                    GolfLog.Info(LogCategory, "A shamble on " + (course != null ? course.name : "the course")
                        + ": everyone plays on from the team's best drive, so nobody's round is kept.");
                }
                else if (teamScore)
                {
                    GolfLog.Info(LogCategory, (coursePlayer.Format == RoundFormat.AlternateShot
                        ? "Alternate shot on " : "A scramble on ")
                        + (course != null ? course.name : "the course") + ": the score is the team's, so nobody's round is kept.");
                }

                StatusChanged?.Invoke();
                return;
            }

            var shared = new RoundSubmission
            {
                courseName = course.name,
                tournamentId = SelectedTournamentId,
                roundNumber = SelectedTournamentId != null ? System.Math.Max(0, SelectedRoundNumber) : 0,
                conditionsKey = SelectedTournamentId != null ? SelectedConditionsKey ?? string.Empty : string.Empty,
                tees = coursePlayer.TeesOf(0),
                handedness = settings.PlayerAt(0).handedness,
                monitorId = settings.launchMonitorId,
                monitorDeviceId = openConnect != null ? openConnect.LastDeviceId : null,
                startedUtc = System.DateTime.UtcNow,
                gimmeMeters = settings.gimmeDistanceMeters,
                conditions = DescribeConditions(),
            };

            var resumed = continued != null ? continued.ToLedger() : null;
            // The saved ledger is only reused if its player count equals the requested count
            // clamped to 1–4. For example, 6 requested players are compared as 4.
            if (resumed != null && resumed.PlayerCount == System.Math.Max(1, System.Math.Min(4, players)))
            {
                // Continuing a round put away earlier: the holes already played are kept.
                _ledger = resumed;
                if (openConnect != null)
                {
                    _ledger.NoteDevice(openConnect.LastDeviceId);
                }

                GolfLog.Info(LogCategory, "The round on " + course.name + " is continued from hole "
                    + continued.nextHole + ".");
            }
            else
            {
                _ledger = NewLedger(shared, SelectedCloudCourse, players);
            }

            var lobby = TourWeekEntry.Lobby;
            if (lobby is not null)
            {
                _ledger.JoinGroup(lobby.GroupId, lobby.GroupSize);
            }

            _entry = TourWeekEntry.CurrentEntry;
            NoteConditionsInForce();
            // The loop condition stops at once for a resumed ledger, so its players keep the tees
            // and hands they were saved with.
            for (int player = 0; player < _ledger.PlayerCount && !ReferenceEquals(_ledger, resumed); player++)
            {
                StartPlayer(player);
            }

            // These arrays are sized to the ledger rather than to the requested players, because
            // RememberWhoIsPlaying indexes them by ledger place.
            _accounts = new string[_ledger.PlayerCount];
            _names = new string[_ledger.PlayerCount];
            _computers = new bool[_ledger.PlayerCount];
            RememberWhoIsPlaying();
            for (int player = 0; player < _ledger.PlayerCount; player++)
            {
                // Statuses are created in turn order, so each status's position matches its player
                // index.
                _statuses.Add(new RoundUploadStatus { player = player });
            }

            RefreshStatuses();
            StatusChanged?.Invoke();
        }

        /// <summary>
        /// The round a game owns for everyone in it: the course bookkeeping it was arranged on stamped on
        /// the shared submission, and a round begun for every player.
        /// </summary>
        public static PlayerRoundLedger NewLedger(RoundSubmission shared, RoundTie tie, int players)
        {
            // The tie is stamped onto the shared submission before the ledger is built, so every
            // player's round carries the course bookkeeping.
            RoundTie.Stamp(shared, tie);
            return new PlayerRoundLedger(shared, players);
        }

        private void StartPlayer(int player)
        {
            LannoRexSettings settings = Settings;
            // Without settings, each player is recorded as right-handed.
            _ledger.SetStart(player, coursePlayer.TeesOf(player),
                settings != null ? settings.PlayerAt(player).handedness : Handedness.Right);
        }

        /// <summary>
        /// The number of players changed mid-round: the ones still playing carry on as they were, the
        /// ones dropped have their round sent, new ones begin one, and the hole being played is restarted.
        /// </summary>
        private void ChangePlayers(int players)
        {
            var now = System.DateTime.UtcNow;
            // The dropped players' rounds are sent before Resize, while the ledger still holds
            // them. For example, going from 4 players to 2 sends places 2 and 3.
            for (int player = players; player < _ledger.PlayerCount; player++)
            {
                Send(player, _ledger.RoundFor(player, now), AccountOf(player), NameOf(player),
                    new RoundUploadStatus { player = player }, ofThisGame: true, autoPutted: _ledger.HasAutoPutts(player));
            }

            int earlier = _ledger.PlayerCount;
            _ledger.Resize(players);
            for (int player = earlier; player < _ledger.PlayerCount; player++)
            {
                StartPlayer(player);
            }

            // _computers is not resized here. IsComputerPlace bounds-checks it, and
            // RememberWhoIsPlaying rebuilds it when its length differs.
            System.Array.Resize(ref _accounts, _ledger.PlayerCount);
            System.Array.Resize(ref _names, _ledger.PlayerCount);
            RememberWhoIsPlaying();

            if (_statuses.Count > _ledger.PlayerCount)
            {
                _statuses.RemoveRange(_ledger.PlayerCount, _statuses.Count - _ledger.PlayerCount);
            }

            while (_statuses.Count < _ledger.PlayerCount)
            {
                _statuses.Add(new RoundUploadStatus { player = _statuses.Count });
            }

            if (coursePlayer != null)
            {
                // The ledger takes hole numbers, which are the card index plus one.
                _ledger.RestartHole(coursePlayer.HoleIndex + 1);
            }

            // The old save is dropped and a new id is issued, so the changed group is put away and
            // recorded locally as a different round.
            ForgetPutAway();
            _localRoundId = System.Guid.NewGuid().ToString("N");
            _putAwayId = _localRoundId;
            RefreshStatuses();
            StatusChanged?.Invoke();

            GolfLog.Info(LogCategory, "The players changed during the round: " + _ledger.PlayerCount + " now playing.");
        }

        /// <summary>
        /// Closes the round's books: every player's round is sent away once, up to the hole they reached
        /// (nothing, where they never finished one), and the way each one scored is kept for the scene
        /// that shows it.
        /// </summary>
        private void FinishGame()
        {
            if (_ledger is null)
            {
                return;
            }

            // This runs while _ledger is still set, so an account changed at the last moment hands
            // over its place before the books close.
            RememberWhoIsPlaying();
            var ledger = _ledger;
            object entry = _entry;
            // Clearing _ledger first makes FinishGame run only once per game. It also means a
            // later mulligan only logs and no longer edits the round.
            _ledger = null;
            _entry = null;
            _finished = new RoundStats[ledger.PlayerCount];
            _finishedRounds = new RoundSubmission[ledger.PlayerCount];
            for (int player = 0; player < _finished.Length; player++)
            {
                _finished[player] = RoundStats.Of(ledger.RoundOf(player));
                _finishedRounds[player] = ledger.RoundOf(player);
            }

            var now = System.DateTime.UtcNow;
            bool kept = false;
            bool autoPutted = false;
            for (int player = 0; player < ledger.PlayerCount; player++)
            {
                // A place with no listed status gets a throwaway one, so the send still happens
                // even though the panel will not show it.
                var status = player < _statuses.Count ? _statuses[player] : new RoundUploadStatus { player = player };
                var round = ledger.RoundFor(player, now);
                kept |= round != null;
                // Send returns true only when a round was posted. Despite its name, this flag
                // therefore records whether anything was posted, and that is what decides the
                // lock.
                autoPutted |= Send(player, round, AccountOf(player), NameOf(player), status,
                    ofThisGame: true, autoPutted: ledger.HasAutoPutts(player));
            }

            // Whether any player had a finished hole to send. NoteMulligan uses it to explain why
            // a late take-back changes nothing.
            _gameSaved = kept;
            if (autoPutted)
            {
                LockSavedHole();
            }

            StatusChanged?.Invoke();

            // The round is sent before the tour-week entry is restored.
            if (entry != null)
            {
                TourWeekEntry.Restore(entry);
            }
        }

        /// <summary>
        /// Once a round has been sent, a shot may not be taken back on the hole the game is waiting on.
        /// </summary>
        private void LockSavedHole()
        {
            // The lock only applies while the game is waiting on a completed hole. In the middle
            // of a hole there is nothing sent to protect.
            if (coursePlayer == null || !coursePlayer.WaitingToAdvance)
            {
                return;
            }

            _savedCard = coursePlayer.Card;
            _savedHoleIndex = coursePlayer.HoleIndex;
            KeepSavedHoleLocked();
        }

        private void KeepSavedHoleLocked()
        {
            if (turns == null || coursePlayer == null || _savedCard is null || !coursePlayer.WaitingToAdvance)
            {
                return;
            }

            // The lock is tied to the exact card instance and hole index saved, so a new card or a
            // later hole takes mulligans again.
            if (ReferenceEquals(coursePlayer.Card, _savedCard) && coursePlayer.HoleIndex == _savedHoleIndex)
            {
                turns.LockMulligan();
            }
        }

        private void HandleShotStarted(Core.Shot shot, ShotResult result)
        {
            if (coursePlayer == null)
            {
                return;
            }

            // The bookkeeping follows the card before this shot is counted, and the lock too.
            EnsureGameMatchesCard();
            KeepSavedHoleLocked();

            if (shot is null || result is null)
            {
                return;
            }

            BindHole();
            if (_ledger is null || _hole == null)
            {
                return;
            }

            // Without turn tracking, every shot is credited to player 0.
            int player = turns != null ? turns.ActiveIndex : 0;
            // The stroke count is read before the shot is added, so it gives the shot's position
            // within the hole.
            _ledger.StartShot(player, coursePlayer.HoleIndex + 1, _hole.Strokes, Describe(shot, result));
        }

        /// <summary>What one settled shot is, in cloud terms — the measurement as taken, the club, and the result as played.</summary>
        private CloudShot Describe(Core.Shot shot, ShotResult result)
        {
            return Describe(shot, result,
                clubs != null && clubs.Current != null ? clubs.Current.Code : string.Empty,
                ShotProvenance.Of(shot, _ledger.MonitorId, _ledger.MonitorDeviceId),
                controller != null && controller.CurrentStrike != null
                    ? controller.CurrentStrike.Kind
                    : StrikeKind.Clean,
                controller != null ? controller.CurrentStance : null);
        }

        /// <summary>
        /// What one settled shot is, in cloud terms — the measurement as taken, the club, the strike, the
        /// stance when one was seen, and the result as played, with its trajectory for replay.
        /// </summary>
        public static CloudShot Describe(Core.Shot shot, ShotResult result, string club,
            ShotProvenance provenance, StrikeKind strike, StanceUsed? stance)
        {
            // Club figures are derived as for a right-handed player with a 0 argument, whatever
            // hand the player uses.
            var insight = ClubInsight.Of(shot, Handedness.Right, 0d);
            var cloud = new CloudShot
            {
                club = club ?? string.Empty,
                origin = provenance.Origin,
                deviceId = provenance.ReportedDeviceId,
                ballSpeedMps = shot.Ball.SpeedMps,
                launchAngleRad = shot.Ball.LaunchAngleRad,
                azimuthRad = shot.Ball.AzimuthRad,
                spinRadPerSec = shot.Ball.TotalSpinRadPerSec,
                spinAxisRad = shot.Ball.SpinAxisRad,
                carryMeters = result.CarryDistance,
                totalMeters = result.TotalDistance,
                offlineMeters = result.TotalOffline,
                apexMeters = result.ApexHeight,
                clubSpeedMps = insight.ClubSpeedMps,
                attackRad = insight.AngleOfAttackRad,
                pathRad = insight.PathRad,
                faceToPathRad = insight.FaceToPathRad,
                strike = strike,
                lie = result.RestSurface.ToString(),
                timeUtc = System.DateTime.UtcNow,
            };
            // The stance and replay data are written onto the finished shot, so they can set or
            // override fields from the initializer.
            stance?.WriteTo(cloud);
            ReplayCodec.Write(cloud, result);
            return cloud;
        }

        public void NoteMulligan()
        {
            // A take-back during a game removes the last recorded shot, so the round matches what
            // the card now shows.
            if (_ledger is not null)
            {
                _ledger.TakeBackLastShot();
                return;
            }

            if (_gameSaved)
            {
                GolfLog.Info(LogCategory, "A shot was taken again after the game's rounds were closed: they are not changed by it.");
            }
        }

        private void HandleHoleBuilt()
        {
            // Checking the card first makes the device and conditions below go to the correct
            // game's ledger.
            EnsureGameMatchesCard();

            // The round records the last launch monitor device in use.
            if (_ledger is not null && openConnect != null)
            {
                _ledger.NoteDevice(openConnect.LastDeviceId);
            }

            NoteConditionsInForce();
        }

        private void NoteConditionsInForce()
        {
            var settings = Settings;
            if (_ledger is null || coursePlayer == null || settings is null)
            {
                return;
            }

            // Conditions are recorded against the hole number, which is the index plus one, as
            // they stand when the hole is built.
            _ledger.NoteConditions(
                coursePlayer.HoleIndex + 1,
                TourWeekEntry.KeyInForce(settings, WindController.Seed));
        }

        private void HandleHoleRestarted()
        {
            EnsureGameMatchesCard();
            if (_ledger is not null && coursePlayer != null)
            {
                _ledger.RestartHole(coursePlayer.HoleIndex + 1);
            }
        }

        /// <summary>
        /// An earlier hole was picked back up: the round is reopened from it and put away again.
        /// </summary>
        private void HandleHoleReopened()
        {
            if (_ledger is not null && coursePlayer != null)
            {
                // The ledger drops what was recorded from the reopened hole on, and the save is
                // rewritten to match.
                _ledger.ReopenHole(coursePlayer.HoleIndex + 1);
            }

            PutAway();
        }

        /// <summary>
        /// A hole was completed: its strokes are read from the card for every player, the round is put
        /// away, and the game finishes after the last hole.
        /// </summary>
        private void HandleHoleCompleted()
        {
            if (coursePlayer == null || coursePlayer.Card is null)
            {
                return;
            }

            EnsureGameMatchesCard();
            if (_ledger is null)
            {
                // An unkept game still refreshes the local card history through PutAway.
                PutAway();
                return;
            }

            int index = coursePlayer.HoleIndex;
            int number = index + 1;
            var card = coursePlayer.Card;
            int par = card.ParOf(index);
            // Without a tee on the card, the length falls back to the course's own hole spec.
            var spec = coursePlayer.Course != null && index < coursePlayer.Course.holes.Count
                ? coursePlayer.Course.holes[index] : null;
            // Only places present on both the card and the ledger are recorded. For example, a
            // 3-player card against a 2-player ledger records slots 0 and 1.
            for (int player = System.Math.Min(card.PlayerCount, _ledger.PlayerCount), slot = 0; slot < player; slot++)
            {
                var tees = card.TeesOn(slot, index);
                // A tee on the card gives that tee's yardage. Without one, the course hole length
                // is used, and 0 if the course has no hole at this index.
                double length = tees.HasValue
                    ? coursePlayer.Yardage.Of(index, tees.Value)
                    : spec != null ? spec.lengthMeters : 0;
                _ledger.CompleteHole(slot, number, par, card.StrokesOn(slot, index), tees, length,
                    card.EndingOn(slot, index), card.AutoPuttsOn(slot, index), card.FairwayDropsOn(slot, index));
            }

            BindHole();
            if (_hole != null)
            {
                // The pin is recorded after the strokes, from the hole controller as it stands
                // once the hole is completed.
                _ledger.NotePin(number, HolePins.Posted(coursePlayer.Layout, _hole.CupPosition));
            }

            // The accounts are checked before saving, so a handover is reflected in what is put
            // away.
            RememberWhoIsPlaying();
            // The round is put away even on the last hole, before FinishGame runs. When the game
            // finishes, LeaveToBeContinued finds no ledger left to protect.
            PutAway();

            if (coursePlayer.IsLastHole)
            {
                FinishGame();
                return;
            }

            if (RefreshStatuses())
            {
                StatusChanged?.Invoke();
            }
        }

        private bool CanBePutAway =>
            coursePlayer != null && coursePlayer.Drill is null && coursePlayer.Watcher is null
            && !CourseDrill.IsSelected && !RoundWatch.IsSelected && !IsPractice
            && string.IsNullOrEmpty(SelectedTournamentId) && !TourWeekEntry.IsEntering;

        /// <summary>
        /// True when what is being played is one hole out of a course for practice rather than the course
        /// as a round.
        /// </summary>
        private bool IsPractice => coursePlayer != null && coursePlayer.Holes.IsPractice;

        /// <summary>
        /// Whether a game played this way leaves a round behind: not a drill, not a round being watched,
        /// not one hole played on its own for practice, and not a format that counts the team's score
        /// rather than each player's.
        /// </summary>
        public static bool KeepsRound(
            RoundFormat format, bool drill, bool watching, RoundHoles holes)
        {
            // Only own-ball formats keep a round, because a team format scores the team rather
            // than each player.
            return !drill && !watching && RoundFormats.OwnBall(format) && !holes.IsPractice;
        }

        /// <summary>
        /// Records the round's state on this device, for continuing it later. A round that cannot be
        /// captured is forgotten rather than remembered wrongly.
        /// </summary>
        private void PutAway()
        {
            // The local history is written before the checks below, so rounds that cannot be put
            // away, such as tournament rounds, still reach each player's local record.
            SaveLocalCard();

            if (!CanBePutAway || coursePlayer.Card is null || coursePlayer.Course is null)
            {
                return;
            }

            var settings = Settings;
            var card = coursePlayer.Card;
            var tees = new TeeSet[card.PlayerCount];
            for (int player = 0; player < tees.Length; player++)
            {
                tees[player] = coursePlayer.TeesOf(player);
            }

            // While waiting to advance, the current hole is finished, so play resumes from the one
            // after it.
            int nextHole = coursePlayer.WaitingToAdvance ? coursePlayer.HoleIndex + 1 : coursePlayer.HoleIndex;
            // The round is captured only if the settings list exactly one profile per card place.
            // Otherwise a mismatched save could be restored wrongly, so the old save is forgotten.
            var round = settings != null && settings.players != null && settings.players.Count == card.PlayerCount
                ? SavedRound.Capture(_putAwayId, coursePlayer.Course, card, nextHole, coursePlayer.Format,
                    settings.players, tees, _ledger, System.DateTime.UtcNow)
                : null;
            if (round is null)
            {
                ForgetPutAway();
                return;
            }

            if (SavedRoundStore.Save(CoursePlayer.RoundFolder, round, coursePlayer.Course))
            {
                // The id is adopted only after a successful save. A failed save keeps the previous
                // id, so ForgetPutAway still targets whatever save exists.
                _putAwayId = round.id;
            }
        }

        private void SaveLocalCard()
        {
            if (coursePlayer == null || coursePlayer.Card == null || Settings == null
                || CourseDrill.IsSelected || RoundWatch.IsSelected || IsPractice || string.IsNullOrEmpty(_localRoundId))
            {
                return;
            }

            var card = coursePlayer.Card;
            // Places beyond the settings list are skipped, because each record is filed under that
            // place's settings profile.
            for (int player = 0; player < card.PlayerCount && player < Settings.players.Count; player++)
            {
                LocalPlayersStore.Book.RecordRound(Settings.PlayerAt(player), new LocalRoundRecord
                {
                    id = _localRoundId,
                    course = coursePlayer.Course?.name,
                    format = coursePlayer.Format,
                    holes = card.HolesPlayedBy(player),
                    strokes = card.TotalStrokesOf(player),
                    toPar = card.ToParOf(player),
                    complete = coursePlayer.IsLastHole && coursePlayer.WaitingToAdvance,
                });
            }

            LocalPlayersStore.Save();
        }

        /// <summary>The round put away is finished some other way, or wasn't one.</summary>
        private void ForgetPutAway()
        {
            if (string.IsNullOrEmpty(_putAwayId))
            {
                return;
            }

            var saved = SavedRoundStore.Load(CoursePlayer.RoundFolder);
            // Only a save carrying this game's id is cleared. A different round left on the device
            // is left alone.
            if (saved is not null && saved.id == _putAwayId)
            {
                SavedRoundStore.Clear(CoursePlayer.RoundFolder);
            }

            _putAwayId = null;
        }

        /// <summary>
        /// On quitting, a round put away is left to be continued from the menu instead of being finished.
        /// </summary>
        private bool LeaveToBeContinued()
        {
            if (string.IsNullOrEmpty(_putAwayId) || !CanBePutAway)
            {
                return false;
            }

            var saved = SavedRoundStore.Load(CoursePlayer.RoundFolder);
            // If the save is missing or belongs to another round, quitting finishes the game
            // instead, so its rounds are still sent.
            if (saved is null || saved.id != _putAwayId)
            {
                return false;
            }

            GolfLog.Info(LogCategory, "The round on " + saved.courseName + " was left before hole "
                + saved.nextHole + ": it can be continued from the menu, and goes to the history once it is over.");
            // The game's state is dropped without sending, because the round stays on the device
            // to be continued.
            _ledger = null;
            _entry = null;
            _putAwayId = null;
            return true;
        }

        /// <summary>
        /// A round left behind by an earlier game is sent once, as it was left, when another round begins,
        /// and then cleared. Computer players' rounds are not sent.
        /// </summary>
        private void SendRoundLeftBehind()
        {
            if (!CanBePutAway)
            {
                return;
            }

            var round = SavedRoundStore.Load(CoursePlayer.RoundFolder);
            // A save whose id matches the round being continued belongs to this game and must not
            // be sent.
            if (round is null || round.id == _putAwayId)
            {
                return;
            }

            var ledger = round.ToLedger();
            for (int player = 0; ledger != null && player < ledger.PlayerCount; player++)
            {
                var saved = round.players[player];
                // Computer places are skipped using the saved flag, because ofThisGame is false
                // and Send does not check the current places.
                if (!saved.computer)
                {
                    // The save time stands in as the finish time, and an empty account id is
                    // passed as null so the player is judged a guest.
                    Send(player, ledger.RoundFor(player, round.savedUtc), string.IsNullOrEmpty(saved.accountId) ? null : saved.accountId,
                        saved.name, new RoundUploadStatus { player = player }, ofThisGame: false,
                        autoPutted: ledger.HasAutoPutts(player));
                }
            }

            // The save is cleared even when some sends were refused, so a leftover round is only
            // ever attempted once.
            SavedRoundStore.Clear(CoursePlayer.RoundFolder);
            GolfLog.Info(LogCategory, "Another round has begun: the round left on " + round.courseName
                + " after " + round.holes.Count + (round.holes.Count == 1 ? " hole" : " holes") + " is over.");
        }

        /// <summary>
        /// A change to the settings while the game is playing: fewer players ends the dropped players'
        /// rounds, and who plays each place, the conditions and the statuses are brought up to date.
        /// </summary>
        private void HandleSettingsChanged()
        {
            EnsureGameMatchesCard();

            int players = app != null ? System.Math.Min(4, app.PlayerCount) : 0;
            // Only a drop in players is handled here. An increase arrives as a new card through
            // EnsureGameMatchesCard.
            if (_ledger is not null && players >= 1 && players < _ledger.PlayerCount)
            {
                ChangePlayers(players);

                // The same game coming back with the changed card must not begin its round over.
                _playersChangedAhead = true;
            }

            RememberWhoIsPlaying();
            NoteConditionsInForce();

            if (RefreshStatuses())
            {
                StatusChanged?.Invoke();
            }
        }

        /// <summary>
        /// Judges a player's round and sends it away once. True when the round was posted.
        /// </summary>
        private bool Send(int player, RoundSubmission round, string accountId, string name, RoundUploadStatus status,
            bool ofThisGame = true, bool autoPutted = false)
        {
            status.player = player;

            RoundUploadState verdict = Judge(accountId, name, out CloudSeat seat, out string message);

            // A computer player's round is nobody's and is not kept under the place's account.
            if (ofThisGame && IsComputerPlace(player))
            {
                seat = null;
                verdict = RoundUploadState.Computer;
                message = "A computer player's round is not saved.";
            }

            // An auto-putt round is withheld even from an eligible player. A verdict of off, guest
            // or computer is kept as it was.
            if (KeptForAutoPutts(verdict, autoPutted))
            {
                seat = null;
                verdict = RoundUploadState.AutoPutted;
                message = "Rounds with auto-putts are not saved.";
            }

            // With nothing finished there is nothing to send. An eligible player is told no hole
            // was finished, and anyone else sees the reason they would not have been sent.
            if (round is null)
            {
                status.state = verdict;
                status.message = verdict == RoundUploadState.None
                    ? "No hole was finished, so there was nothing to save."
                    : message;
                return false;
            }

            if (verdict != RoundUploadState.None)
            {
                status.state = verdict;
                status.message = message;
                GolfLog.Info(LogCategory, name + "'s round was not sent: " + message);
                return false;
            }

            // A null request from the cloud is reported as a plan limit.
            var request = Cloud?.SubmitRoundAsync(seat, round);
            if (request is null)
            {
                // The cloud did not take the round: the account's plan is the explanation given.
                status.state = RoundUploadState.NeedsPlan;
                status.message = Cloud != null ? Cloud.Explain(PlanFeature.CloudRounds, seat) : string.Empty;
                GolfLog.Info(LogCategory, name + "'s round was not sent: " + status.message);
                return false;
            }

            status.state = RoundUploadState.Posting;
            status.message = string.Empty;
            _postings.Add(new Posting
            {
                Request = request,
                Status = status,
                Name = name,
                Round = round,
                Seat = seat,
            });
            return true;
        }

        /// <summary>
        /// Whether a player should send this round, and if not the state to say so in. The seat is the
        /// signed-in cloud seat of the player's account.
        /// </summary>
        private RoundUploadState Judge(string accountId, string name, out CloudSeat seat, out string message)
        {
            seat = null;

            // The checks run in order, and the first one that fails gives the state. For example,
            // a guest on a cloud that is switched off is reported as Off.
            if (Cloud is not { Configured: true })
            {
                message = "The cloud is switched off.";
                return RoundUploadState.Off;
            }

            if (string.IsNullOrEmpty(accountId))
            {
                message = "This player is a guest, so nothing is sent.";
                return RoundUploadState.Guest;
            }

            seat = Cloud.SeatForAccount(accountId);
            if (seat == null || !seat.IsSignedIn)
            {
                seat = null;
                // The seat is cleared, so a seat that is signed out is never used for posting.
                message = "Sign in again as " + (string.IsNullOrEmpty(name) ? "this player" : name) + " to save rounds.";
                return RoundUploadState.SignInAgain;
            }

            if (!seat.Allows(PlanFeature.CloudRounds))
            {
                message = Cloud.Explain(PlanFeature.CloudRounds, seat);
                return RoundUploadState.NeedsPlan;
            }

            if (Settings is { } settings && !settings.cloudAutoSubmitRounds)
            {
                message = "Rounds are not sent: sending them is switched off in Settings.";
                return RoundUploadState.Off;
            }

            message = string.Empty;
            return RoundUploadState.None;
        }

        /// <summary>
        /// A round containing an automatic putt is kept off the cloud. A judgement already withholding the
        /// round as off, guest or computer stays what it was.
        /// </summary>
        public static bool KeptForAutoPutts(RoundUploadState verdict, bool autoPutted)
        {
            return autoPutted && verdict != RoundUploadState.Off && verdict != RoundUploadState.Guest
                && verdict != RoundUploadState.Computer;
        }

        /// <summary>
        /// Judges again every player whose round is not yet with the cloud. True when anything changed.
        /// </summary>
        private bool RefreshStatuses()
        {
            if (_ledger is null)
            {
                return false;
            }

            bool changed = false;
            foreach (var status in _statuses)
            {
                // Rounds already posting or settled keep their state, so a later settings change
                // cannot overwrite the result.
                if (status.state == RoundUploadState.Posting || status.state == RoundUploadState.Saved
                    || status.state == RoundUploadState.SavedNotCounting || status.state == RoundUploadState.Failed)
                {
                    continue;
                }

                var verdict = Judge(AccountOf(status.player), NameOf(status.player), out var seat, out string message);

                if (IsComputerPlace(status.player))
                {
                    verdict = RoundUploadState.Computer;
                    message = "A computer player's round is not saved.";
                }

                if (KeptForAutoPutts(verdict, _ledger.HasAutoPutts(status.player)))
                {
                    verdict = RoundUploadState.AutoPutted;
                    message = "Rounds with auto-putts are not saved.";
                }

                if (verdict != status.state || !string.Equals(message, status.message, System.StringComparison.Ordinal))
                {
                    status.state = verdict;
                    status.message = message;
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Remembers who is in each place from the settings as they stand; a place taken over by another
        /// account hands the previous player's round over.
        /// </summary>
        private void RememberWhoIsPlaying()
        {
            var settings = Settings;
            // A place count that differs from the settings means they describe another
            // arrangement, so nothing is remembered or handed over.
            if (settings is null || settings.players is null || settings.players.Count != _accounts.Length)
            {
                return;
            }

            for (int player = 0; player < _accounts.Length; player++)
            {
                var profile = settings.players[player];
                string account = profile != null && !string.IsNullOrWhiteSpace(profile.accountId)
                    ? profile.accountId.Trim() : null;

                // A place that held no account, that is a guest, is never handed over. Its holes
                // simply carry on under the new player.
                if (_ledger != null && player < _ledger.PlayerCount && !string.IsNullOrEmpty(_accounts[player])
                    && !SameAccount(_accounts[player], account))
                {
                    // This runs before the entry is overwritten, so AccountOf and NameOf still
                    // give the outgoing player.
                    HandOver(player, toAccount: account != null);
                }

                _accounts[player] = account;
                _names[player] = profile != null ? profile.name : null;
                // The flags array is rebuilt if its length differs, which happens after a resize.
                // Any flags not yet rewritten in this pass read false.
                if (_computers.Length != _accounts.Length)
                {
                    _computers = new bool[_accounts.Length];
                }

                _computers[player] = profile != null && profile.IsComputer;
            }
        }

        /// <summary>True when <paramref name="player"/>'s place is the round of a computer opponent.</summary>
        private bool IsComputerPlace(int player)
            => player >= 0 && player < _computers.Length && _computers[player];

        /// <summary>
        /// Somebody else is playing from what was this player's place: the holes they finished are sent
        /// as that player's round once, and the place begins again from its first hole.
        /// </summary>
        private void HandOver(int player, bool toAccount)
        {
            string name = NameOf(player);
            var round = _ledger.RoundFor(player, System.DateTime.UtcNow);

            if (Send(player, round, AccountOf(player), name, new RoundUploadStatus { player = player },
                ofThisGame: true, autoPutted: _ledger.HasAutoPutts(player)))
            {
                LockSavedHole();
            }

            // The place restarts from its first hole with fresh tees and hand, and the saved round
            // no longer matches, so it is forgotten.
            _ledger.StartOver(player);
            if (coursePlayer != null)
            {
                StartPlayer(player);
            }

            ForgetPutAway();

            GolfLog.Info(LogCategory, name + " no longer plays as player " + (player + 1) + " ("
                + (toAccount ? "another account" : "a guest") + " does now): "
                + (round != null ? "the holes they finished are theirs" : "they had not finished a hole")
                + ", and player " + (player + 1) + " starts a new round.");
        }

        /// <summary>
        /// Accounts match after trimming and ignoring case. A blank account never matches, not even
        /// another blank one.
        /// </summary>
        private static bool SameAccount(string a, string b)
            => !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
                && string.Equals(a.Trim(), b.Trim(), System.StringComparison.OrdinalIgnoreCase);

        private string AccountOf(int player) => player >= 0 && player < _accounts.Length ? _accounts[player] : null;

        private string NameOf(int player)
        {
            string name = player >= 0 && player < _names.Length ? _names[player] : null;
            // An unnamed place is labelled by its one-based number. For example, index 2 gives
            // "Player 3".
            return string.IsNullOrEmpty(name) ? "Player " + (player + 1) : name;
        }

        private CloudService Cloud
        {
            get
            {
                // The last non-null cloud is kept, so it is still available when the app has
                // released it during teardown.
                if (app != null && app.Cloud != null)
                {
                    _cloud = app.Cloud;
                }

                return _cloud;
            }
        }

        private LannoRexSettings Settings
        {
            get
            {
                // Read live: the settings value may be replaced while the scene runs.
                if (app != null && app.Settings != null)
                {
                    _settings = app.Settings;
                }

                return _settings;
            }
        }

        // The hole the round is being recorded against; its restarts restart the hole in the round.
        private void BindHole()
        {
            var hole = controller != null ? controller.PlayArea as HoleController : null;
            if (ReferenceEquals(hole, _hole))
            {
                return;
            }

            UnbindHole();
            _hole = hole;
            if (_hole != null)
            {
                _hole.Restarted += HandleHoleRestarted;
            }
        }

        private void UnbindHole()
        {
            if (_hole is not null)
            {
                _hole.Restarted -= HandleHoleRestarted;
            }

            _hole = null;
        }

        /// <summary>
        /// What a round carries about the conditions it was played under: the sky and temperature and,
        /// where there is a wind, its speed — in the units the player has set.
        /// </summary>
        private string DescribeConditions()
        {
            var conditions = app != null ? app.Conditions : null;
            if (conditions is null)
            {
                return string.Empty;
            }

            var unit = app.Settings != null ? app.Settings.units : DistanceUnit.Yards;
            // Without settings the units default to imperial, so temperature and wind are shown in
            // imperial units.
            string result = conditions.SkyText + ", " + conditions.TemperatureText(unit);
            if (!conditions.windSpeedMps.HasValue)
            {
                return result;
            }

            bool imperial = unit == DistanceUnit.Yards;
            // The speed is formatted with no decimals in invariant culture. For example, 5 m/s
            // with imperial units becomes 11.18 mph and is written as "wind 11 mph".
            double speed = imperial
                ? UnitConversion.MpsToMph(conditions.windSpeedMps.Value)
                : conditions.windSpeedMps.Value;
            return string.Format(CultureInfo.InvariantCulture, "{0}, wind {1:F0} {2}",
                result, speed, imperial ? "mph" : "m/s");
        }

        private sealed class Posting
        {
            public System.Threading.Tasks.Task<CloudValue<RoundReceipt>> Request;
            public RoundUploadStatus Status;
            public RoundSubmission Round;
            public CloudSeat Seat;
            /// <summary>
            /// Null for a first posting. Set, possibly to empty, only on a repost as a plain round.
            /// </summary>
            public string Refusal;
            public string Name = string.Empty;
        }
    }
}
