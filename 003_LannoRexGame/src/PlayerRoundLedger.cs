/*
 * Keeps one RoundSubmission per golfer for a group of one to four players who share a template
 * round, and turns their shots and finished holes into rounds ready to post. The constructor or
 * Restore builds the round list. StartShot, TakeBackLastShot, RestartHole, ReopenHole and
 * CompleteHole then edit each round's shots and hole lines. A replayed hole's shots for rounds
 * that already scored it wait in a per-round buffer until the hole is completed or reopened. State
 * shared across calls is the template, the last started shot, per-hole conditions keys and the
 * holes with putts taken off, and RoundFor filters, deduplicates and sorts a copy for posting.
 */
using System;
using System.Collections.Generic;
using LannoRex.Cloud;
using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// One golfer's round inside a shared cart/table score.
    /// </summary>
    /// <remarks>
    /// The ordinary single-golfer path reads the whole <see cref="RoundSubmission"/>
    /// directly.  Shared rounds need one snapshot per golfer, but those
    /// snapshots must agree on the course, tees, weather, and tournament identity.
    /// This class is the single owner of that invariant: new rounds copy the
    /// shared template, and each completed snapshot is asked for here.
    /// </remarks>
    public sealed class PlayerRoundLedger
    {
        /// <summary>The service's canonical terminal putter code.</summary>
        public const string PutterCode = "PT";

        /// <summary>The service's hole cap.</summary>
        public const int MaxHoles = 36;

        /// <summary>
        /// Template that new rounds copy; the constructor and NoteDevice may write to it.
        /// </summary>
        private readonly RoundSubmission _shared;
        /// <summary>
        /// One round per player, indexed by player number.
        /// </summary>
        private readonly List<RoundSubmission> _rounds = new List<RoundSubmission>();
        /// <summary>
        /// Buffers for the hole in _replayHole, one per round that already had a line for it when
        /// the replay started. They are keyed by round object, so any code that swaps a round out
        /// of _rounds also removes its entry here.
        /// </summary>
        private readonly Dictionary<RoundSubmission, List<CloudShot>> _replays =
            new Dictionary<RoundSubmission, List<CloudShot>>();
        /// <summary>
        /// Conditions key noted per hole number, read by ConditionsKeyToPost.
        /// </summary>
        private readonly Dictionary<int, string> _holeKeys = new Dictionary<int, string>();
        /// <summary>
        /// Per round, the hole numbers where putts were taken off; NoteAutoPutts removes a round's
        /// entry once its set is empty.
        /// </summary>
        private readonly Dictionary<RoundSubmission, HashSet<int>> _autoPutted =
            new Dictionary<RoundSubmission, HashSet<int>>();

        /// <summary>
        /// Stays false while the constructor's Resize builds the first rounds, so NewRound gives
        /// them the template's start time instead of now.
        /// </summary>
        private bool _opened;
        /// <summary>
        /// Target of TakeBackLastShot, with its player in the next field; -1 there means no target.
        /// </summary>
        private CloudShot _lastShot;
        private int _lastShotPlayer = -1;
        /// <summary>
        /// Starts at zero, so no hole is under replay until RestartHole sets one.
        /// </summary>
        private int _replayHole;

        /// <summary>
        /// Throws on a null template. Fills the template's start time if it is unset, then builds
        /// the requested number of rounds, clamped to one to four.
        /// </summary>
        public PlayerRoundLedger(RoundSubmission shared, int players)
        {
            _shared = shared ?? throw new ArgumentNullException(nameof(shared));
            if (_shared.startedUtc == default)
                _shared.startedUtc = DateTime.UtcNow;
            // Set before Resize, because Resize only raises the group size and stamps it onto
            // every round; one player leaves the group with no id.
            GroupSize = 1;
            Resize(players);
            _opened = true;
        }

        /// <summary>Restores a player group from its private in-progress snapshots.</summary>
        public static PlayerRoundLedger Restore(
            RoundSubmission shared,
            IReadOnlyList<RoundSubmission> rounds,
            string groupId,
            int groupSize)
        {
            // An empty or null list is refused, because a ledger always holds at least one round.
            if (rounds == null || rounds.Count == 0)
                throw new ArgumentException(
                    "A game has at least one round.", nameof(rounds));
            // The constructor checks the template and fills its start time; the placeholder rounds
            // it builds are thrown away on the next line.
            var ledger = new PlayerRoundLedger(shared, rounds.Count);
            ledger._rounds.Clear();
            foreach (RoundSubmission round in rounds)
            {
                if (round == null)
                    throw new ArgumentException(
                        "A player's round is missing.", nameof(rounds));
                // Null lists become empty ones because the rest of the class iterates them with no
                // null check.
                round.holes = round.holes ?? new List<CloudHoleScore>();
                round.shots = round.shots ?? new List<CloudShot>();
                ledger._rounds.Add(round);
            }
            // Example: groupSize 0 with three rounds gives 3, and groupSize 4 with two rounds
            // gives 4.
            ledger.GroupSize = Math.Max(Math.Max(1, groupSize), rounds.Count);
            // A lone golfer gets no id; a larger group keeps the given id or gets a new
            // 32-hex-digit GUID.
            ledger.GroupId = ledger.GroupSize > 1
                ? (string.IsNullOrEmpty(groupId) ? Guid.NewGuid().ToString("N") : groupId)
                : null;
            // Every restored round is restamped with the final group values, overwriting what it
            // was saved with.
            foreach (RoundSubmission round in ledger._rounds)
            {
                round.groupId = ledger.GroupId;
                round.groupSize = ledger.GroupSize;
            }
            return ledger;
        }

        /// <summary>The template copied for a player who has not played yet.</summary>
        public RoundSubmission SharedKept() => CopyHeader(_shared);

        /// <summary>
        /// A copy of a player's round holding its hole lines and the shots on holes
        /// that have a line, without changing the ledger.
        /// </summary>
        public RoundSubmission Kept(int player)
        {
            // An out-of-range player gives null.
            RoundSubmission source = RoundOf(player);
            if (source == null) return null;
            // The copy gets new lists, but the lines and shots placed in them are the ledger's own
            // objects.
            RoundSubmission kept = CopyHeader(source);
            foreach (CloudHoleScore hole in source.holes)
                if (hole != null) kept.holes.Add(hole);
            // Shots on holes with no line, such as the hole in progress, are left out.
            foreach (CloudShot shot in source.shots)
                if (shot != null && HasLine(source, shot.hole)) kept.shots.Add(shot);
            return kept;
        }

        public int PlayerCount => _rounds.Count;
        public string GroupId { get; private set; }
        public int GroupSize { get; private set; }

        /// <summary>
        /// Only a GUID in 32-hex-digit form that is not the empty GUID is accepted; any other id
        /// makes the call do nothing.
        /// </summary>
        public void JoinGroup(string groupId, int groupSize)
        {
            if (!Guid.TryParseExact(groupId ?? string.Empty, "N", out Guid parsed) ||
                parsed == Guid.Empty)
                return;
            GroupId = groupId;
            // The requested size is clamped to two to four and can only raise the current size;
            // for example, current 1 with request 6 gives 4, and current 3 with request 2 stays 3.
            GroupSize = Math.Max(GroupSize, Math.Max(2, Math.Min(4, groupSize)));
            foreach (RoundSubmission round in _rounds)
            {
                round.groupId = GroupId;
                round.groupSize = GroupSize;
            }
        }
        public string MonitorId => _shared.monitorId;
        public string MonitorDeviceId => _shared.monitorDeviceId;

        /// <summary>
        /// Returns null for any index outside the list, and most public methods return early on
        /// that null.
        /// </summary>
        public RoundSubmission RoundOf(int player)
        {
            if (player < 0 || player >= _rounds.Count) return null;
            return _rounds[player];
        }

        public void SetStart(int player, TeeSet tees, Handedness handedness)
        {
            RoundSubmission round = RoundOf(player);
            if (round == null) return;
            round.tees = tees;
            round.handedness = handedness;
        }

        /// <summary>
        /// Trims rounds from the end, or appends fresh ones built from the template, then restamps
        /// group values on every round. For example, going from three players to two drops index 2.
        /// </summary>
        public void Resize(int players)
        {
            players = Math.Max(1, Math.Min(4, players));
            while (_rounds.Count > players)
            {
                // The dictionaries are keyed by round object, so entries are removed while the
                // round can still be reached.
                _replays.Remove(_rounds[players]);
                _autoPutted.Remove(_rounds[players]);
                _rounds.RemoveAt(players);
            }
            while (_rounds.Count < players) _rounds.Add(NewRound());

            // A take-back target that belonged to a removed player is dropped.
            if (_lastShotPlayer >= players) ForgetLastShot();
            // The group size never shrinks here; going from three players to two leaves it at 3.
            if (players > GroupSize) GroupSize = players;
            // The id is created the first time the group grows past one and is kept afterwards.
            if (GroupSize > 1 && string.IsNullOrEmpty(GroupId))
                GroupId = Guid.NewGuid().ToString("N");
            foreach (RoundSubmission round in _rounds)
            {
                round.groupId = GroupId;
                round.groupSize = GroupSize;
            }
        }

        /// <summary>
        /// Discards one golfer's round and restores the clean template, preserving
        /// tees and handedness so the same course can be played immediately.
        /// </summary>
        public void StartOver(int player)
        {
            RoundSubmission current = RoundOf(player);
            if (current == null) return;
            // After construction the clean round gets a new client id and a start time of now.
            RoundSubmission clean = NewRound();
            clean.tees = current.tees;
            clean.handedness = current.handedness;
            foreach (CloudShot orphan in current.shots)
            {
                // Shots on holes without a scorecard line carry over to the clean round.
                if (orphan != null && !HasLine(current, orphan.hole))
                    clean.shots.Add(orphan);
            }
            // A pending replay is folded in. Each replay shot replaces any carried-over shot with
            // the same hole and stroke, and nulls are dropped along the way.
            if (_replays.TryGetValue(current, out List<CloudShot> replay))
            {
                _replays.Remove(current);
                foreach (CloudShot shot in replay)
                {
                    clean.shots.RemoveAll(other => other == null ||
                        (other.hole == shot.hole && other.stroke == shot.stroke));
                    clean.shots.Add(shot);
                }
            }
            _autoPutted.Remove(current);
            // The clean round takes the same index, so the player number is unchanged.
            _rounds[player] = clean;
        }

        public void NoteConditions(int hole, string key)
        {
            // Nothing is noted when the template has no key.
            if (hole < 1 || string.IsNullOrEmpty(_shared.conditionsKey)) return;
            key = key ?? string.Empty;
            // A hole's key is stored the first time, and it can be overwritten only while it still
            // equals the template key. With template "A", noting "A" then "B" on hole 3 stores
            // "B", and a later "C" is ignored.
            if (!_holeKeys.TryGetValue(hole, out string existing) ||
                string.Equals(existing, _shared.conditionsKey, StringComparison.Ordinal))
                _holeKeys[hole] = key;
        }

        public string ConditionsKeyToPost
        {
            get
            {
                // Noted holes are scanned in ascending order, and the first key that differs from
                // the template's wins. With template "A" and holes 2:"A", 5:"B", 7:"C", the result
                // is "B"; with no differing key the template key is returned.
                string shared = _shared.conditionsKey ?? string.Empty;
                if (shared.Length == 0) return string.Empty;
                var holes = new List<int>(_holeKeys.Keys);
                holes.Sort();
                foreach (int hole in holes)
                    if (!string.Equals(_holeKeys[hole], shared, StringComparison.Ordinal))
                        return _holeKeys[hole];
                return shared;
            }
        }

        /// <summary>
        /// Fills the id into the template and into each round only where the id is empty; an
        /// existing id is never replaced.
        /// </summary>
        public void NoteDevice(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId)) return;
            if (string.IsNullOrEmpty(_shared.monitorDeviceId))
                _shared.monitorDeviceId = deviceId;
            foreach (RoundSubmission round in _rounds)
                if (string.IsNullOrEmpty(round.monitorDeviceId))
                    round.monitorDeviceId = deviceId;
        }

        /// <summary>
        /// The shot object is given the hole and a stroke number and then filed by reference.
        /// </summary>
        public CloudShot StartShot(
            int player,
            int hole,
            int strokesBefore,
            CloudShot shot)
        {
            // The take-back target is cleared on every call, even a rejected one.
            ForgetLastShot();
            RoundSubmission round = RoundOf(player);
            if (round == null) return null;
            // The player is recorded before the shot is checked, so a later take-back still
            // reaches this player's round when the shot was refused.
            _lastShotPlayer = player;
            if (shot == null || hole < 1) return null;
            shot.hole = hole;
            // Negative counts are treated as zero; for example, strokesBefore 2 gives stroke 3.
            shot.stroke = Math.Max(0, strokesBefore) + 1;
            List<CloudShot> destination = round.shots;
            // On a hole that already has a line, a shot is taken only for the current replay hole
            // and only if this round has a buffer; otherwise nothing is stored and null is
            // returned.
            if (HasLine(round, hole))
            {
                if (hole != _replayHole || !_replays.TryGetValue(round, out destination))
                    return null;
            }
            // Any older shot with the same hole and stroke number is replaced.
            destination.RemoveAll(other => other == null ||
                (other.hole == shot.hole && other.stroke == shot.stroke));
            destination.Add(shot);
            _lastShot = shot;
            // A shot stored in a replay buffer also returns null; only a shot in the round's own
            // list is returned.
            return ReferenceEquals(destination, round.shots) ? shot : null;
        }

        /// <summary>
        /// Removes the last started shot from its player's round and replay, and
        /// flags that round as having used a mulligan.
        /// </summary>
        public int TakeBackLastShot()
        {
            // Returns the player, or -1 when there is no target. The mulligan flag is set even
            // when no shot object is held.
            int player = _lastShotPlayer;
            RoundSubmission round = RoundOf(player);
            if (round == null) return -1;
            round.usedMulligans = true;
            if (_lastShot != null)
            {
                // Removal is by reference from the round and from its replay buffer.
                round.shots.Remove(_lastShot);
                if (_replays.TryGetValue(round, out List<CloudShot> replay))
                    replay.Remove(_lastShot);
            }
            ForgetLastShot();
            return player;
        }

        /// <summary>
        /// Starts a replay of one hole.  Rounds that already have a line for it
        /// collect the replay separately; the others drop their shots on it.
        /// </summary>
        public void RestartHole(int hole)
        {
            // Only one hole can be replayed at a time; buffers for the previous replay are dropped
            // without being merged.
            _replays.Clear();
            _replayHole = hole;
            // A template with a tournament id marks a tournament round.
            bool shared = !string.IsNullOrEmpty(_shared.tournamentId);
            foreach (RoundSubmission round in _rounds)
            {
                if (HasLine(round, hole))
                {
                    // Such rounds keep their line and earlier shots; StartShot files later shots
                    // for this hole in the buffer.
                    _replays[round] = new List<CloudShot>();
                    continue;
                }
                // In a tournament, throwing away shots already taken is a mulligan.
                bool hadSourceHistory = round.shots.Exists(
                    shot => shot != null && shot.hole == hole);
                // Null shots anywhere in the list are removed too.
                round.shots.RemoveAll(shot => shot == null || shot.hole == hole);
                if (shared && hadSourceHistory)
                    round.usedMulligans = true;
            }
            ForgetLastShot();
        }

        /// <summary>
        /// Removes every player's line for one hole, restoring any pending replay
        /// and forgetting its auto-putt record.
        /// </summary>
        public void ReopenHole(int hole)
        {
            // For each round the line goes first, then any buffered replay replaces the round's
            // old shots on the hole, so later shots go straight to the round.
            foreach (RoundSubmission round in _rounds)
            {
                round.holes.RemoveAll(line => line == null || line.hole == hole);
                TakeReplay(round, hole);
                if (_autoPutted.TryGetValue(round, out HashSet<int> close))
                    close.Remove(hole);
            }
            // Any buffers still held for the replay hole are dropped.
            if (hole == _replayHole) _replays.Clear();
        }

        /// <summary>
        /// Records whether this player had putts taken off on a hole.
        /// <paramref name="count"/> is how many putts were taken off; zero clears
        /// the record.
        /// </summary>
        public void NoteAutoPutts(int player, int hole, int count)
        {
            // A count of zero or less clears the hole.
            RoundSubmission round = RoundOf(player);
            if (round == null || hole < 1) return;
            _autoPutted.TryGetValue(round, out HashSet<int> close);
            if (count > 0)
            {
                // The set is created on first use and dropped again once empty, so a round with no
                // such holes has no entry.
                if (close == null) _autoPutted[round] = close = new HashSet<int>();
                close.Add(hole);
                return;
            }
            if (close != null && close.Remove(hole) && close.Count == 0)
                _autoPutted.Remove(round);
        }

        /// <summary>Holes this player finished with some putts taken off, lowest first.</summary>
        public IReadOnlyList<int> AutoPuttedHoles(int player)
        {
            // Holes that no longer have a line are skipped; an out-of-range player gets an empty
            // list.
            var holes = new List<int>();
            RoundSubmission round = RoundOf(player);
            if (round == null || !_autoPutted.TryGetValue(round, out HashSet<int> close))
                return holes;
            foreach (int hole in close)
                if (HasLine(round, hole)) holes.Add(hole);
            holes.Sort();
            return holes;
        }

        /// <summary>True once this player has finished a hole with putts taken off.</summary>
        public bool HasAutoPutts(int player) => AutoPuttedHoles(player).Count > 0;

        /// <summary>
        /// Finalizes one hole for one player and removes any older line on the
        /// same number.
        /// </summary>
        public CloudHoleScore CompleteHole(
            int player,
            int hole,
            int par,
            int strokes,
            TeeSet? tees,
            double lengthMeters) =>
            CompleteHole(player, hole, par, strokes, tees, lengthMeters,
                HoleEnding.Holed);

        /// <summary>
        /// The shorter overloads default to a holed finish, then zero putts taken off, then zero
        /// fairway drops.
        /// </summary>
        public CloudHoleScore CompleteHole(
            int player,
            int hole,
            int par,
            int strokes,
            TeeSet? tees,
            double lengthMeters,
            HoleEnding ending) =>
            CompleteHole(player, hole, par, strokes, tees, lengthMeters, ending, 0);

        public CloudHoleScore CompleteHole(
            int player,
            int hole,
            int par,
            int strokes,
            TeeSet? tees,
            double lengthMeters,
            HoleEnding ending,
            int autoPutts) =>
            CompleteHole(player, hole, par, strokes, tees, lengthMeters, ending, autoPutts, 0);

        /// <summary>
        /// Same as <see cref="CompleteHole(int, int, int, int, TeeSet?, double, HoleEnding, int)"/>,
        /// plus how many fairway drops this player took.
        /// </summary>
        public CloudHoleScore CompleteHole(
            int player,
            int hole,
            int par,
            int strokes,
            TeeSet? tees,
            double lengthMeters,
            HoleEnding ending,
            int autoPutts,
            int fairwayDrops)
        {
            RoundSubmission round = RoundOf(player);
            if (round == null || hole < 1) return null;

            // A pending replay replaces the earlier shots on this hole before scoring, so the
            // stats below read the replayed shots.
            TakeReplay(round, hole);
            round.holes.RemoveAll(line => line == null || line.hole == hole);
            // With zero or fewer strokes the hole ends up with no line and no auto-putt record,
            // and null is returned.
            NoteAutoPutts(player, hole, strokes > 0 ? autoPutts : 0);
            if (strokes <= 0) return null;
            // The first line in a round sets the round's tees when a tee set is given.
            if (round.holes.Count == 0 && tees.HasValue)
                round.tees = tees.Value;

            autoPutts = Math.Max(0, autoPutts);
            bool pickedUp = ending != HoleEnding.Holed;
            // Holed with putts taken off, the hole is conceded when strokes exceed the last
            // recorded stroke plus those putts; last 4, one putt off and strokes 6 gives 6-4=2>1.
            // Without any, it is conceded when the hole has shots but none numbered equal to
            // strokes.
            bool conceded = !pickedUp && (autoPutts > 0
                ? strokes - LastShotOn(round, hole) > autoPutts
                : FinishedByAGimme(round, hole, strokes));
            int taken = strokes;
            // Counts recorded putter shots plus putts taken off.
            int clean = PuttsOn(round, hole) + autoPutts;
            // A conceded hole, or one given with the ball on the green, counts
            // one more putt.
            bool lifted = conceded || (ending == HoleEnding.Given && LastShotOnTheGreen(round, hole));
            // Capped at strokes; strokes 5, two putter shots, one putt off and conceded gives
            // min(5, 3+1) = 4.
            int putts = Math.Min(taken, clean + (lifted ? 1 : 0));
            // For a picked-up hole, the strokes really played: the last stroke plus putts taken
            // off, plus one if given, capped at strokes. For example, last 3 and given with
            // strokes 6 gives 4.
            int unfinished = pickedUp
                ? Math.Min(strokes,
                    LastShotOn(round, hole) + autoPutts +
                    (ending == HoleEnding.Given ? 1 : 0))
                : strokes;
            // Bad or non-positive lengths become 0, and holes of par 3 or less get no fairway
            // value. Green in regulation holds when strokes before putting are at most par minus
            // two; par 4 with 4 strokes and 2 putts gives 2 <= 2.
            var hs = new CloudHoleScore
            {
                hole = hole,
                par = par,
                tees = tees,
                lengthMeters = IsFinite(lengthMeters) && lengthMeters > 0
                    ? lengthMeters : 0,
                strokes = strokes,
                putts = putts,
                fairwayHit = par <= 3 ? (bool?)null : FairwayHit(round, hole),
                greenInRegulation = unfinished - putts <= par - 2,
                conceded = conceded,
                pickedUp = pickedUp,
                fairwayDrop = fairwayDrops > 0
            };
            round.holes.Add(hs);
            return hs;
        }

        /// <summary>Applies the course's current pin to already-complete holes.</summary>
        public void NotePin(int hole, double[] pin)
        {
            // Each matching line gets its own copy of the array, so later changes by the caller
            // don't reach it; a null pin clears it.
            foreach (RoundSubmission round in _rounds)
                foreach (CloudHoleScore line in round.holes)
                    if (line != null && line.hole == hole)
                        line.pinPosition = pin != null ? (double[])pin.Clone() : null;
        }

        /// <summary>A service-shaped snapshot for one player, or null if empty.</summary>
        public RoundSubmission RoundFor(int player, DateTime finishedUtc)
        {
            RoundSubmission source = RoundOf(player);
            if (source == null) return null;
            // Mulligan use, group values and start time come across with the header.
            RoundSubmission renderable = CopyHeader(source);
            // The first per-hole key that differs from the shared one is posted.
            renderable.conditionsKey = ConditionsKeyToPost;

            // First complete hole line wins; the service refuses duplicates.
            var seen = new Dictionary<int, CloudHoleScore>();
            // Only lines passing Sendable count, and at most MaxHoles distinct holes are kept.
            foreach (CloudHoleScore hole in source.holes)
            {
                if (!Sendable(hole) || seen.ContainsKey(hole.hole) ||
                    seen.Count >= MaxHoles)
                    continue;
                seen.Add(hole.hole, hole);
                renderable.holes.Add(hole);
            }
            // A round with no sendable line is not posted.
            if (renderable.holes.Count == 0) return null;
            renderable.holes.Sort((a, b) => a.hole.CompareTo(b.hole));

            // Sendable lines allow at most 20 strokes, so hole*100+stroke is unique per pair; hole
            // 12 stroke 3 gives 1203.
            var stroke = new HashSet<long>();
            foreach (CloudShot shot in source.shots)
            {
                // A shot is kept only on a kept hole, with a stroke from 1 to that line's strokes,
                // and only the first per hole and stroke.
                if (shot == null || !seen.TryGetValue(shot.hole, out CloudHoleScore line) ||
                    shot.stroke < 1 || shot.stroke > line.strokes ||
                    !stroke.Add(shot.hole * 100L + shot.stroke))
                    continue;
                renderable.shots.Add(shot);
                // Becomes the highest stance version among kept shots with a stance, counting a
                // missing version as 1.
                if (shot.HasStance)
                    renderable.unevenLies = Math.Max(
                        renderable.unevenLies, shot.stanceVersion ?? 1);
            }
            // The finish time is never earlier than the start.
            renderable.finishedUtc = finishedUtc < renderable.startedUtc
                ? renderable.startedUtc : finishedUtc;
            return renderable;
        }

        /// <summary>
        /// Each round gets a new client id, null template text becomes empty, and the ledger's
        /// current group values are stamped in.
        /// </summary>
        private RoundSubmission NewRound()
        {
            return new RoundSubmission
            {
                clientRoundId = Guid.NewGuid().ToString("N"),
                courseId = _shared.courseId,
                courseName = _shared.courseName ?? string.Empty,
                courseSha256 = _shared.courseSha256 ?? string.Empty,
                tees = _shared.tees,
                handedness = _shared.handedness,
                monitorId = _shared.monitorId,
                monitorDeviceId = _shared.monitorDeviceId,
                tournamentId = _shared.tournamentId,
                roundNumber = _shared.roundNumber,
                conditionsKey = _shared.conditionsKey ?? string.Empty,
                // Rounds added after construction start now; the initial ones
                // take the template's start time.
                startedUtc = _opened ? DateTime.UtcNow : _shared.startedUtc,
                gimmeMeters = _shared.gimmeMeters,
                conditions = _shared.conditions ?? string.Empty,
                groupId = GroupId,
                groupSize = GroupSize
            };
        }

        /// <summary>
        /// Copies header fields only; holes, shots and unevenLies are not among them.
        /// </summary>
        private static RoundSubmission CopyHeader(RoundSubmission round) =>
            new RoundSubmission
            {
                clientRoundId = round.clientRoundId,
                courseId = round.courseId,
                courseName = round.courseName,
                courseSha256 = round.courseSha256,
                tees = round.tees,
                handedness = round.handedness,
                monitorId = round.monitorId,
                monitorDeviceId = round.monitorDeviceId,
                tournamentId = round.tournamentId,
                roundNumber = round.roundNumber,
                conditionsKey = round.conditionsKey,
                startedUtc = round.startedUtc,
                finishedUtc = round.finishedUtc,
                conditions = round.conditions,
                usedMulligans = round.usedMulligans,
                gimmeMeters = round.gimmeMeters,
                groupId = round.groupId,
                groupSize = round.groupSize
            };

        /// <summary>
        /// A line is sendable for hole 1 to MaxHoles, par 3 to 6, strokes 1 to 20, putts from 0 to
        /// strokes, and a finite, non-negative length.
        /// </summary>
        private static bool Sendable(CloudHoleScore hole) =>
            hole != null && hole.hole >= 1 && hole.hole <= MaxHoles &&
            hole.par >= 3 && hole.par <= 6 && hole.strokes >= 1 && hole.strokes <= 20 &&
            hole.putts >= 0 && hole.putts <= hole.strokes &&
            IsFinite(hole.lengthMeters) && hole.lengthMeters >= 0;

        private static bool HasLine(RoundSubmission round, int hole)
        {
            foreach (CloudHoleScore line in round.holes)
                if (line != null && line.hole == hole)
                    return true;
            return false;
        }

        /// <summary>
        /// True when the hole has shots but none numbered equal to strokes; shots 1 to 3 with
        /// strokes 4 gives true, and no shots gives false.
        /// </summary>
        private static bool FinishedByAGimme(RoundSubmission round, int hole, int strokes)
        {
            bool shots = false;
            foreach (CloudShot shot in round.shots)
            {
                if (shot == null || shot.hole != hole) continue;
                if (shot.stroke == strokes) return false;
                shots = true;
            }
            return shots;
        }

        /// <summary>Moves a pending replay of the hole into the round's shots.</summary>
        private void TakeReplay(RoundSubmission round, int hole)
        {
            // Only the current replay hole is taken. The buffer is removed, so a second call does
            // nothing, and all of the hole's shots and any nulls are replaced by the buffer.
            if (hole != _replayHole || !_replays.TryGetValue(round, out List<CloudShot> shots))
                return;
            _replays.Remove(round);
            round.shots.RemoveAll(shot => shot == null || shot.hole == hole);
            round.shots.AddRange(shots);
        }

        /// <summary>
        /// Highest stroke number on the hole, or 0 when it has no shots.
        /// </summary>
        private static int LastShotOn(RoundSubmission round, int hole)
        {
            int last = 0;
            foreach (CloudShot shot in round.shots)
                if (shot != null && shot.hole == hole && shot.stroke > last)
                    last = shot.stroke;
            return last;
        }

        /// <summary>True when the hole's last struck shot came to rest on the green.</summary>
        private static bool LastShotOnTheGreen(RoundSubmission round, int hole)
        {
            // Among shots sharing the highest stroke, the first found decides.
            CloudShot last = null;
            foreach (CloudShot shot in round.shots)
                if (shot != null && shot.hole == hole &&
                    (last == null || shot.stroke > last.stroke))
                    last = shot;
            return last != null && string.Equals(last.lie, "Green",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts shots whose club matches the putter code, ignoring case.
        /// </summary>
        private static int PuttsOn(RoundSubmission round, int hole)
        {
            int putts = 0;
            foreach (CloudShot shot in round.shots)
                if (shot != null && shot.hole == hole &&
                    string.Equals(shot.club, PutterCode, StringComparison.OrdinalIgnoreCase))
                    putts++;
            return putts;
        }

        /// <summary>
        /// The first stroke-1 shot found decides; a hole with none counts as a missed fairway.
        /// </summary>
        private static bool FairwayHit(RoundSubmission round, int hole)
        {
            foreach (CloudShot shot in round.shots)
                if (shot != null && shot.hole == hole && shot.stroke == 1)
                    return string.Equals(shot.lie, "Fairway", StringComparison.OrdinalIgnoreCase);
            return false;
        }

        private void ForgetLastShot()
        {
            _lastShot = null;
            _lastShotPlayer = -1;
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool IsFinite(double value) =>
            !(double.IsNaN(value) || double.IsInfinity(value));
    }
}
