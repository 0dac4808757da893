/*
 * Runs the practice and skill games on the driving range: it picks the range flags a game is
 * played to, builds its scoring model and the boards and arenas it needs, scores each shot, tells
 * the player how it went and saves the results. The shot controller's events drive the work.
 * HandleStarted keeps the launched shot as pending, HandleLanded gives early feedback, and
 * HandleFinished, or Update once falling blocks settle, calls Score. Score records the attempt in
 * the game, shows a toast and plays a cue, then moves to the next target or turn, or calls
 * EndOfGame. The pending shot, the game-to-range target map and the round at launch are shared by
 * these steps, so a new shot always scores the previous one first. Results go to the local player
 * book after each scored shot, and SaveResults also writes a CSV file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Practice and skill games on the range: lays out their targets and
    /// boards, scores each shot, tells the player, and saves the results.
    /// </summary>
    public sealed class SkillsChallenge : MonoBehaviour
    {
        /// <summary>
        /// Used both as the log category for export warnings and as the folder name under the
        /// persistent data path where the CSV files are written.
        /// </summary>
        private const string LogCategory = "Practice";

        /// <summary>
        /// StartGame does nothing without a range or a controller, so code that runs only while a
        /// game is running reads these directly.
        /// </summary>
        [SerializeField] private DrivingRange range;
        [SerializeField] private ShotController controller;
        [Tooltip("Optional: the caddie hands over a club for each new target (the player can take another).")]
        [SerializeField] private ClubSelection clubs;
        [SerializeField] private HudToast toast;
        [SerializeField] private GameAudio audio;
        [Tooltip("Optional: a marker that is stood on the flag being played.")]
        [SerializeField] private Transform beacon;

        /// <summary>
        /// Null when no game has been started or after EndGame; a game that is over stays here so
        /// its results can still be shown.
        /// </summary>
        public SkillsGame Game { get; private set; }

        /// <summary>
        /// Null until the first save of a game. StartGame clears it, so each game gets its own file
        /// and later saves of the same game overwrite that file.
        /// </summary>
        public string ExportPath => _exportPath;

        /// <summary>Raised whenever the practice state changes.</summary>
        public event Action Changed;

        // The shot waiting to be scored.
        private Shot _shot;
        /// <summary>
        /// Kept as a reference: HandleLanded and HandleFinished compare the result they receive
        /// with this one and ignore events from any other shot.
        /// </summary>
        private ShotResult _result;
        /// <summary>
        /// An index into _order, meaning a game target and not a range target. Readers still clamp
        /// it to the bounds of _order before use.
        /// </summary>
        private int _aimedAt;              // Into the targets in play.
        /// <summary>
        /// Gates and Windows repeat the same range target once per round, so one range target can
        /// appear here several times.
        /// </summary>
        private readonly List<int> _order = new List<int>(); // Game target -> range target.
        /// <summary>
        /// The game target index read before the pending shot was scored, so Gates and Windows
        /// judge a shot against the round it was hit in, even after Score has moved the game on.
        /// </summary>
        private int _roundAtLaunch;
        /// <summary>
        /// Also the anchor for the boards, venue, shape guide and blocks board, and the flag
        /// PlayAgain and NextBlastLevel restart on.
        /// </summary>
        private int _chosenTarget;         // The flag the practice was started on.
        /// <summary>
        /// The code of the club in hand when the shot started; it is written into the attempt when
        /// the shot is scored.
        /// </summary>
        private string _clubCode;
        private string _exportPath;
        /// <summary>
        /// These helpers are created lazily, the first time a game needs them, and reused by later
        /// games. OnDestroy disposes each one.
        /// </summary>
        private InflatableRangeTargets _inflatables;
        private RangeScoredRings _rings;
        private RangeSkeeBoard _skee;
        private RangeDartboard _dartboard;
        private RangeBattleship _battleship;
        private RangeVenues _venues;
        private RangeGates _gates;
        private RangeWindows _windows;
        private RangeStingers _stingers;
        private RangeShapeGuide _shapeGuide;
        private RangeBlockBlast _blast;

        /// <summary>
        /// Set when a blocks shot finishes while its board is still settling. Update then calls
        /// Score as soon as the board has settled or _blastScoreBy has passed.
        /// </summary>
        private bool _blastScorePending;
        /// <summary>
        /// A Time.time deadline. For example, a shot that finishes at 100 s is scored by 112 s at
        /// the latest.
        /// </summary>
        private float _blastScoreBy;

        // Longest a blocks board may take to settle before the shot is scored anyway.
        private const float BlastSettleSeconds = 12f;

        /// <summary>
        /// -1 means no computer call is waiting; otherwise it holds the Time.time at which Update
        /// runs ComputerTurn.
        /// </summary>
        private float _computerDue = -1f;
        /// <summary>
        /// Seconds between scoring the player's Battleship shot and the computer's answering call.
        /// </summary>
        private const float ComputerCallDelay = 2.6f;

        // The beacon's height and the pulse period of its ring.
        private const float BeaconHeight = 24f;
        /// <summary>
        /// One full swell and shrink of the ring takes this long; Update derives the ring's scale
        /// from it.
        /// </summary>
        private const float RingPulseSeconds = 1.2f;

        /// <summary>
        /// These two meshes and the texture are made in code by BuildBeacon and destroyed in
        /// OnDestroy.
        /// </summary>
        private Mesh _shaftMesh;
        private Mesh _ringMesh;
        private Texture2D _shaftFade;
        private Transform _ring;
        /// <summary>
        /// Replaced in BuildBeacon by the ring's own authored x scale when that is positive; Update
        /// pulses around this value.
        /// </summary>
        private float _ringScale = 7f;
        /// <summary>
        /// A new id for each StartGame, so every local record written for one game carries the same
        /// id.
        /// </summary>
        private string _localGameId;
        /// <summary>
        /// Copies of the player profiles taken at the start of a game. HandlePlayersChanged
        /// compares the live settings with these, and SaveLocalResults records results against
        /// them.
        /// </summary>
        private PlayerProfile[] _localPlayers;

        private LannoRexApp App =>
            controller != null ? controller.App : null;

        /// <summary>
        /// Shots a player takes before the turn passes, taken from the settings; it falls back to 1
        /// when there is no app or no settings.
        /// </summary>
        private int TurnBatch =>
            App != null && App.Settings != null ? App.Settings.skillsShotsPerTurn : 1;

        /// <summary>The last recorded attempt, or null.</summary>
        public SkillsAttempt LastAttempt { get; private set; }

        /// <summary>
        /// IsRunning and HasResults cannot both be true; both are false when there is no game.
        /// </summary>
        public bool IsRunning => Game != null && !Game.IsOver;
        public bool HasResults => Game != null && Game.IsOver;

        /// <summary>
        /// The skee lane chosen on the practice, shared so the practice picker
        /// and the skee drill write the same value.
        /// </summary>
        public int SkeeLaneChoice { get; set; }

        /// <summary>
        /// The blocks board section being aimed at, or 2 when there is none.
        /// </summary>
        public int BlastAim => _blast?.Field?.AimSection ?? 2;

        /// <summary>True while the aim is still chosen automatically.</summary>
        public bool BlastAimIsAuto => _blast != null && _blast.AimIsAuto;

        /// <summary>Whether the practice is still laying its remaining ships out.</summary>
        public bool IsPlacingShips { get; private set; }

        /// <summary>True when the chosen aim target may be changed right now.</summary>
        public bool CanAimBlast =>
            IsRunning && Game.Blast != null && controller != null
            && !controller.IsBallMoving && !controller.IsReplaying;

        /// <summary>
        /// Changes the blocks board section aimed at between shots. Ignored while a
        /// ball is moving or a shot is being replayed.
        /// </summary>
        public void AimBlast(int section)
        {
            // CanAimBlast needs a running blocks game with the ball at rest and no replay playing;
            // otherwise the call is dropped without raising Changed.
            if (!CanAimBlast)
            {
                return;
            }

            // The board may not exist yet, in which case nothing is selected but listeners are
            // still told.
            _blast?.SelectAim(section);
            Changed?.Invoke();
        }

        public DrivingRange Range => range;

        /// <summary>
        /// Every target index in <see cref="DrivingRange.TargetGreens"/>, nearest
        /// to the tee first.
        /// </summary>
        public List<int> TargetsByDistance()
        {
            // Built fresh on each call, so callers may change the list. It is empty without a
            // range.
            List<int> order = new List<int>();

            if (range == null)
            {
                return order;
            }

            for (int i = 0; i < range.TargetGreens.Count; i++)
            {
                order.Add(i);
            }

            // Sorted by distance from the range's home position. List.Sort is not stable, so flags
            // at equal distance can come in either order.
            order.Sort((a, b) => range.HomeDistanceTo(a).CompareTo(range.HomeDistanceTo(b)));
            return order;
        }

        /// <summary>
        /// The beacon's meshes are built here, before OnEnable, so ShowBeacon can already use the
        /// ring.
        /// </summary>
        private void Awake()
        {
            BuildBeacon();
        }

        /// <summary>
        /// A coroutine Start: it waits one frame so other components can finish building their
        /// flags, then hands this component to SkillsScreen.StartPending.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            // Let the pin list and the hole finish building their flags first.
            yield return null;
            SkillsScreen.StartPending(this);
        }

        /// <summary>
        /// Each frame the active boards get the current ball and whether it is moving. The
        /// dartboard also gets the current player and the player count, which are 0 and 1 when
        /// there is no game.
        /// </summary>
        private void Update()
        {
            _inflatables?.Tick(Time.deltaTime, Time.time);
            _blast?.Tick(controller != null ? controller.Ball : null, controller != null && controller.IsBallMoving);
            _skee?.Tick(controller != null ? controller.Ball : null);
            _dartboard?.Tick(
                controller != null ? controller.Ball : null,
                controller != null && controller.IsBallMoving,
                Game != null ? Game.CurrentPlayer : 0,
                Game != null ? Game.PlayerCount : 1);
            // A deferred blocks score is taken as soon as the board is gone, has stopped settling,
            // or the deadline has passed, whichever comes first.
            if (_blastScorePending
                && ((_blast == null || !_blast.Settling) || Time.time >= _blastScoreBy))
            {
                Score();
            }
            // Runs the computer's Battleship call once its delay is up; ComputerTurn clears
            // _computerDue itself so it runs once.
            if (_computerDue >= 0f && Time.time >= _computerDue)
            {
                ComputerTurn();
            }

            // The ring only pulses while it exists and the beacon is shown.
            if (_ring == null || beacon == null || !beacon.gameObject.activeInHierarchy)
            {
                return;
            }

            float phase = Time.time * Mathf.PI * 2f / RingPulseSeconds;
            // The cosine term rises from 0 to 1 and falls back over each period, so the ring grows
            // from 1 to 1.15 times its base size. With a base of 7 the width swings between 7 and
            // 8.05, reaching 8.05 at 0.6 s into each 1.2 s period.
            float swell = 1f + 0.15f * (0.5f - 0.5f * Mathf.Cos(phase));
            // Only x and z change, so the flat ring grows outward without gaining height.
            _ring.localScale = new Vector3(_ringScale * swell, 1f, _ringScale * swell);
        }

        /// <summary>
        /// Releases the helpers' range objects. The beacon meshes and fade texture were made in
        /// code and are Unity objects, so they are destroyed here as well.
        /// </summary>
        private void OnDestroy()
        {
            _inflatables?.Dispose();
            _gates?.Dispose();
            _windows?.Dispose();
            _stingers?.Dispose();
            _shapeGuide?.Dispose();
            _blast?.Dispose();
            _rings?.Dispose();
            _skee?.Dispose();
            _dartboard?.Dispose();
            _battleship?.Dispose();
            _venues?.Dispose();
            if (_shaftMesh != null) { Destroy(_shaftMesh); }
            if (_ringMesh != null) { Destroy(_ringMesh); }
            if (_shaftFade != null) { Destroy(_shaftFade); }
        }

        /// <summary>
        /// Restores a game that outlived an OnDisable: OnDisable hid its arenas, boards, venue and
        /// music but kept Game, so they are all shown again here before the controller events are
        /// subscribed.
        /// </summary>
        private void OnEnable()
        {
            // Balloons and blocks games both free the kids' sand, matching StartGame.
            if (Game != null && !Game.IsOver
                && (Game.Kind == SkillsGameKind.InflatableTargets || Game.Blast != null))
            {
                range?.SetKidsSandFree(true);
            }
            // Arenas and obstacles come back only for a game still being played.
            if (Game != null && !Game.IsOver)
            {
                _gates?.Show(Game.Kind == SkillsGameKind.Gates);
                _windows?.Show(Game.Kind == SkillsGameKind.Windows);
                _stingers?.Show(Game.Kind == SkillsGameKind.Stingers);
                ShowObstacle();
            }

            // The venue comes back for a finished game too, so its results screen stays in place;
            // the boards come back only while the game is running.
            ShowVenue(Game != null);
            if (Game != null) { audio?.PlayMusicFor(Game.Kind); }
            ShowBoards(IsRunning);
            ShowShapeGuide(IsRunning);
            if (IsRunning && Game.Blast != null)
            {
                ShowBlastBoard();
            }

            // Subscribed here and removed in OnDisable, so a disabled component gets no shot or
            // settings events.
            if (App != null)
            {
                App.SettingsChanged += HandlePlayersChanged;
            }

            if (controller != null)
            {
                controller.ShotStarted += HandleStarted;
                controller.ShotLanded += HandleLanded;
                controller.ShotFinished += HandleFinished;
            }

            ShowBeacon();
        }

        /// <summary>
        /// Tears down what OnEnable and StartGame put on the range but keeps Game, so OnEnable can
        /// bring the game back.
        /// </summary>
        private void OnDisable()
        {
            if (controller != null)
            {
                // The shot controller's settled-shot rule belongs to blocks games and must not
                // outlive this component being active.
                controller.SkillsRequireSettledShot = false;
            }

            if (App != null)
            {
                App.SettingsChanged -= HandlePlayersChanged;
            }

            // Any ship placing still open is finished silently: the unplaced ships are laid out at
            // random but the ball is not reset and no toast is shown.
            FinishPlacing(false, false);
            // Saves whatever has been played, so disabling the component midway loses nothing.
            SaveResults();
            range?.SetKidsSandFree(false);
            if (range != null) { range.RollFromTheStart = false; }
            _gates?.Show(false);
            _windows?.Show(false);
            _stingers?.Show(false);
            _shapeGuide?.Show(false);
            _blast?.Hide(true);
            ShowBoards(false);
            ShowVenue(false);
            audio?.StopMusic();
            ClearObstacle();
            _computerDue = -1f;

            if (controller != null)
            {
                controller.ShotStarted -= HandleStarted;
                controller.ShotLanded -= HandleLanded;
                controller.ShotFinished -= HandleFinished;
            }
        }

        /// <summary>
        /// Ends the game when the players on the settings no longer match the ones it was started
        /// with.
        /// </summary>
        private void HandlePlayersChanged()
        {
            LannoRexApp app = App;
            if (Game == null || _localPlayers == null || app == null)
            {
                return;
            }

            // For example, a game started with two players ends once the settings hold three.
            bool changed = _localPlayers.Length != app.PlayerCount;
            // The loop stops at the first difference it finds.
            for (int i = 0; !changed && i < _localPlayers.Length; i++)
            {
                // A changed local id in any seat, or any seat turned into a computer player,
                // counts as a change, because skills games are for people only.
                changed = _localPlayers[i].localId != app.Settings.PlayerAt(i).localId
                    || app.Settings.PlayerAt(i).IsComputer;
            }

            if (changed)
            {
                EndGame();
            }
        }

        /// <summary>
        /// Starts a practice on the given range flag; Skee Pro picks its own.
        /// </summary>
        public void StartGame(SkillsGameKind kind, int rangeTarget, int balls, int blastLevel = 0)
        {
            // With no flags on the range there is nothing to play to, so the call is dropped
            // without a message.
            if (range == null || controller == null || range.TargetGreens.Count == 0)
            {
                return;
            }

            // A non-null string means the feature is refused, and it becomes the toast's detail.
            string denied = GameLicense.Check(GameFeature.SkillsGames);
            if (denied != null)
            {
                if (toast != null)
                {
                    toast.Show("Skills games need the full game", denied.ToUpperInvariant(), 4f, false);
                }

                return;
            }

            LannoRexApp app = controller.App;
            // Starting is refused while any seat holds a computer player; HandlePlayersChanged
            // ends a running game for the same reason.
            if (app != null && app.Settings != null
                && app.Settings.players.Exists(player => player != null && player.IsComputer))
            {
                if (toast != null)
                {
                    toast.Show(
                        "Skills games are for people",
                        "Drills and skills games are for people: take the computer players out on PLAYERS.".ToUpperInvariant(),
                        3.5f, false);
                }

                return;
            }

            // A running practice is saved before it is replaced.
            SaveResults();

            // Puts back any flag an earlier game moved, such as the Skee lane flag below, before
            // this game's flags are chosen.
            range.RestoreTarget();

            // Each roll starts from the tee, wherever the range last rested.
            range.RollFromTheStart = kind == SkillsGameKind.SkeeBall;

            if (kind == SkillsGameKind.SkeeBall)
            {
                // Skee Pro moves its flag onto the lane, along the straightest line from the tee.
                rangeTarget = Mathf.Max(0, range.StraightestTarget());
                // Falls back to the range's own position when there is no tee.
                Vector3 idleTee = range.Tee != null ? range.Tee.position : range.transform.position;
                // The lane runs from the tee toward the straightest flag, kept flat on the ground
                // plane.
                Vector3 idleAim = range.TargetGreens[rangeTarget].center - idleTee;
                idleAim.y = 0f;
                // If the flag sits within 1 cm of the tee, the lane points along world forward
                // instead, so normalising never divides by zero.
                idleAim = idleAim.sqrMagnitude > 0.0001f ? idleAim.normalized : Vector3.forward;
                // The flag is moved out along that heading to the center of the chosen lane
                // length.
                Vector3 idleLane = idleTee + idleAim * (float)SkeeBoardLayout.CenterDistance(SkeeBoardLayout.LaneMeters(SkeeLaneChoice));
                // The height comes from the ground sampled under the tee, not under the new flag
                // position.
                GroundSample idleGround = range.RangeGround.Sample(idleTee.x, idleTee.z);
                idleLane.y = (float)idleGround.Height;
                // The moved flag is given a radius of 1.5.
                range.MoveTarget(rangeTarget, idleLane, 1.5f);
            }

            // Keeps the flag a valid index: with five flags, a requested 9 becomes 4 and a
            // requested -2 becomes 0.
            rangeTarget = Mathf.Clamp(rangeTarget, 0, range.TargetGreens.Count - 1);
            _chosenTarget = rangeTarget;

            // A pin game and a board play the given flag; the others play every
            // flag out to it, nearest first.
            _order.Clear();
            // Closest to the pin and one-target games play only the chosen flag. The others play
            // each flag no farther than the chosen one, with 0.5 of slack, in the order
            // TargetsByDistance gives. For example, with the chosen flag at 120 and flags at 60,
            // 90, 120.3 and 150, the game gets the first three.
            if (kind == SkillsGameKind.ClosestToPin || SkillsGame.PlaysOneTarget(kind))
            {
                _order.Add(rangeTarget);
            }
            else
            {
                float reach = range.DistanceTo(rangeTarget);
                foreach (int candidate in TargetsByDistance())
                {
                    if (range.DistanceTo(candidate) <= reach + 0.5f)
                    {
                        _order.Add(candidate);
                    }
                }
            }

            // These lists run parallel to _order, one entry per game target, and become the game's
            // distances and target sizes.
            List<double> distances = new List<double>();
            List<double> sizes = new List<double>();
            foreach (int target in _order)
            {
                distances.Add(range.DistanceTo(target));
                sizes.Add(range.TargetGreens[target].radius);
            }

            LannoRexApp gameApp = controller.App;
            // One blocks skill per seat; without an app the game gets null.
            List<BlastSkill> skills = gameApp != null
                ? gameApp.Settings.players.ConvertAll(p => p.blastSkill)
                : null;

            // Environment.TickCount seeds the game's randomness, so two games started at different
            // moments differ.
            Game = new SkillsGame(kind,
                gameApp != null ? gameApp.PlayerCount : 1,
                distances, balls, sizes,
                Environment.TickCount, TurnBatch, skills, blastLevel);
            // A blocks board left from an earlier game is hidden before the new one is laid out.
            _blast?.Hide(true);
            // The "N" format gives 32 hex digits with no dashes.
            _localGameId = Guid.NewGuid().ToString("N");
            // Only blocks games need the ball to settle before the shot counts.
            controller.SkillsRequireSettledShot = kind == SkillsGameKind.BlockBlast;
            // Cloned so that later edits to the settings do not change the profiles this game is
            // recorded against.
            _localPlayers = gameApp != null
                ? gameApp.Settings.players.ConvertAll(p => p.Clone()).ToArray()
                : new PlayerProfile[0];
            _computerDue = -1f;

            audio?.PrepareGames();
            audio?.PlayMusicFor(kind);

            // Balloons and blocks games both free the kids' sand; every other kind turns it off.
            range.SetKidsSandFree(kind == SkillsGameKind.InflatableTargets || kind == SkillsGameKind.BlockBlast);

            if (kind == SkillsGameKind.InflatableTargets)
            {
                if (_inflatables == null)
                {
                    _inflatables = new InflatableRangeTargets(range);
                }

                _inflatables.Show(true);
            }
            else
            {
                _inflatables?.Show(false);
            }

            // Gates replaces the target list and the game: one entry per GatesPlan round, all on
            // the chosen flag, with no sizes, seed 0 and no blast skills. The player count is
            // taken from the game built above.
            if (kind == SkillsGameKind.Gates)
            {
                // The same flag every time; only the gate's height changes.
                _order.Clear();
                distances.Clear();
                for (int round = 0; round < GatesPlan.Rounds.Length; round++)
                {
                    _order.Add(rangeTarget);
                    distances.Add(range.DistanceTo(rangeTarget));
                }

                // This second game replaces the one built above, so the ship, blast and ring
                // boards are read from this one from here on.
                Game = new SkillsGame(kind, Game.PlayerCount, distances, balls,
                    null, 0, TurnBatch, null);
                if (_gates == null) { _gates = new RangeGates(range); }
                _gates.Show(true);
                _gates.SetRound(0, rangeTarget);
            }
            else
            {
                _gates?.Show(false);
            }

            // Windows rebuilds the target list and the game the same way, with one entry per
            // WindowsPlan round.
            if (kind == SkillsGameKind.Windows)
            {
                // One flag played through the heights.
                _order.Clear();
                distances.Clear();
                for (int round = 0; round < WindowsPlan.Rounds.Length; round++)
                {
                    _order.Add(rangeTarget);
                    distances.Add(range.DistanceTo(rangeTarget));
                }

                Game = new SkillsGame(kind, Game.PlayerCount, distances, balls,
                    null, 0, TurnBatch, null);
                if (_windows == null) { _windows = new RangeWindows(range); }
                _windows.SetWindow(0, rangeTarget);
                _windows.Show(true);
            }
            else
            {
                _windows?.Show(false);
            }

            // Stingers starts on the first game target, the nearest flag in _order.
            if (kind == SkillsGameKind.Stingers)
            {
                if (_stingers == null) { _stingers = new RangeStingers(range); }
                _stingers.Show(true);
                // Score moves the stinger flag on as each new target comes up.
                _stingers.SetFlag(_order[0]);
            }
            else
            {
                _stingers?.Show(false);
            }

            ShowVenue(true);
            ShowBoards(true);
            ShowShapeGuide(true);
            if (Game.Blast != null)
            {
                ShowBlastBoard();
            }
            ShowObstacle();

            // Clears everything left from the previous game, so the first shot cannot be scored
            // against it.
            _exportPath = null;
            LastAttempt = null;
            _shot = null;
            _result = null;

            if (gameApp != null)
            {
                gameApp.SetActivePlayer(0);
            }

            // Called with first set, so the aim is reset and a club is suggested even if the same
            // flag is already active.
            PlayAt(Game.CurrentTargetIndex, true);
            controller.ResetBall();
            // A Battleship game with unplaced ships starts in placing mode. The start toast is
            // held back, and FinishPlacing shows its own message when placing ends.
            IsPlacingShips = Game.Battleship != null && !Game.Battleship.AllPlaced;
            Changed?.Invoke();

            if (toast != null && !IsPlacingShips)
            {
                toast.Show(Game.Title, StartText(), 3.5f, true);
            }
        }

        /// <summary>
        /// Ends ship placing by laying out at random whatever the players
        /// have not placed.
        /// </summary>
        public void FinishPlacingShips()
        {
            FinishPlacing(resetBall: true, tell: true);
        }

        /// <summary>
        /// Lays out any ships still unplaced and starts play. The flag is cleared first, so a
        /// second call does nothing.
        /// </summary>
        private void FinishPlacing(bool resetBall, bool tell)
        {
            if (!IsPlacingShips)
            {
                return;
            }

            IsPlacingShips = false;

            BattleshipBoard board = Game != null ? Game.Battleship : null;
            if (board == null)
            {
                return;
            }

            // Read before the random fill, so the toast can say whether ships had to be placed for
            // the players.
            bool hadToBeFilledIn = !board.AllPlaced;

            // Every fleet is filled in, one per player.
            for (int player = 0; player < board.Fleets; player++)
            {
                board.PlaceRemainingAtRandom(player);
            }

            // A finished game gets no active player, target or toast.
            if (Game.IsOver)
            {
                return;
            }

            LannoRexApp app = controller != null ? controller.App : null;
            if (app != null)
            {
                app.SetActivePlayer(Game.CurrentPlayer);
            }

            PlayAt(Game.CurrentTargetIndex, true);
            // The ball is reset only when it is not in flight. HandleStarted passes false because
            // a shot is already on its way.
            if (resetBall && controller != null && !controller.IsBallMoving)
            {
                controller.ResetBall();
            }
            Changed?.Invoke();

            if (!tell || toast == null)
            {
                return;
            }

            // Without settings the player is named by seat, for example "PLAYER 2" for seat 1.
            string who = app != null && app.Settings != null
                ? app.Settings.PlayerAt(Game.CurrentPlayer).name.ToUpperInvariant()
                : "PLAYER " + (Game.CurrentPlayer + 1);
            // Multi-player games announce who hits next; a single player gets the game's start
            // text.
            if (hadToBeFilledIn)
            {
                toast.Show("THE REST OF THE SHIPS WERE PLACED AT RANDOM",
                    Game.PlayerCount > 1 ? who + " TO HIT" : StartText(), 3.5f, false);
            }
            else if (Game.PlayerCount > 1)
            {
                toast.Show("SHIPS PLACED", who + " TO HIT", 3.5f, true);
            }
            else
            {
                toast.Show("YOUR SHIPS ARE PLACED", StartText(), 3.5f, true);
            }
        }

        public void PlayAgain()
        {
            if (Game != null)
            {
                // Restarts with the same kind, the flag the game began on and the same shots per
                // target. The blast level is kept, and it is 0 for games without a blocks board.
                StartGame(Game.Kind, _chosenTarget, Game.ShotsPerTarget, Game.Blast?.Layout.Index ?? 0);
            }
        }

        /// <summary>Whether a blast breaker has a next level to play.</summary>
        public bool HasNextBlastLevel => HasResults
            && Game?.Blast is BlockBlastRules game
            && game.Layout.Index + 1 < 8;

        /// <summary>
        /// Plays the same breaker board at the next difficulty. The machine's
        /// selected level changes with the game, like any other setting.
        /// </summary>
        public void NextBlastLevel()
        {
            // HasNextBlastLevel is true only on a finished blocks game with a level below index 8
            // left to play.
            if (!HasNextBlastLevel || controller.IsBallMoving || controller.IsReplaying)
            {
                return;
            }

            // The level is first written into a copy of the settings. If the app rejects that
            // copy, no game starts, so the selected level and the game played stay in step.
            int level = Game.Blast.Layout.Index + 1;
            if (controller.App != null)
            {
                LannoRex.Core.LannoRexSettings settings = controller.App.Settings.Clone();
                settings.blastLevel = level;
                if (!controller.App.ApplySettings(settings))
                {
                    return;
                }
            }

            // A next level always starts with 50 balls.
            StartGame(SkillsGameKind.BlockBlast, _chosenTarget, 50, level);
        }

        /// <summary>
        /// Saves, then drops the game and takes everything it showed off the range. Unlike
        /// EndOfGame, nothing is left up for a results screen.
        /// </summary>
        public void EndGame()
        {
            if (Game == null)
            {
                return;
            }

            // Saved before Game is cleared, because SaveResults reads the game.
            SaveResults();
            Game = null;
            controller.SkillsRequireSettledShot = false;

            if (range != null) { range.RollFromTheStart = false; }

            _blast?.Hide(true);
            _shapeGuide?.Show(false);
            IsPlacingShips = false;
            _computerDue = -1f;
            _inflatables?.Show(false);
            _gates?.Show(false);
            _windows?.Show(false);
            _stingers?.Show(false);
            ShowBoards(false);
            ShowVenue(false);
            audio?.StopMusic();
            ClearObstacle();
            range?.SetKidsSandFree(false);
            LastAttempt = null;
            _shot = null;
            _result = null;

            // No active flag means ShowBeacon below hides the beacon.
            if (range != null)
            {
                range.SetActiveTarget(-1);
            }

            ShowBeacon();

            if (controller != null)
            {
                controller.ResetBall();
            }

            Changed?.Invoke();
        }

        /// <summary>The range target the current game is played to.</summary>
        public int CurrentRangeTarget => IsRunning ? _order[Game.CurrentTargetIndex] : -1;

        /// <summary>
        /// Records the shot the controller has just launched as the pending one. The aimed flag,
        /// the club and the round are read before the previous pending shot is scored, because
        /// scoring can move the game and the active flag on.
        /// </summary>
        private void HandleStarted(Shot shot, ShotResult result)
        {
            // Hitting a ball during ship placing ends placing; any ships left are laid out at
            // random and a toast says so.
            if (IsPlacingShips)
            {
                FinishPlacing(false, true);
            }

            // The range's active flag, or -1 without a range.
            int aimed = range != null ? range.ActiveTarget : -1;
            string club = clubs != null ? clubs.Current.Code : string.Empty;
            int roundAtLaunch = IsRunning ? Game.CurrentTargetIndex : 0;

            // A shot still waiting to be scored is scored before the new one.
            Score();

            // Outside a game, or for a shot without data, nothing is kept pending, so its landing
            // and finish events are ignored.
            if (!IsRunning || shot == null || result == null)
            {
                return;
            }

            _shot = shot;
            _result = result;
            // The active flag is mapped back to a game target; when it is not one of them, IndexOf
            // gives -1 and the heading decides.
            _aimedAt = _order.IndexOf(aimed);
            if (_aimedAt < 0)
            {
                _aimedAt = TargetAimedAt(result);
            }
            _roundAtLaunch = roundAtLaunch;
            _clubCode = club;

            if (Game.Blast != null)
            {
                // The blocks board is told about the shot at launch so it can follow the ball.
                _blast?.BeginShot(result);
            }
        }

        /// <summary>
        /// The target a ball was hit toward, taken from its heading; the current
        /// target unless one lies within a degree of it.
        /// </summary>
        private int TargetAimedAt(ShotResult result)
        {
            // Starts from the current game target; another flag wins only if the shot's heading
            // lies within 1 degree of its bearing.
            int best = Game.CurrentTargetIndex;
            float bestOff = float.MaxValue;
            Vector3 from = result.StartPosition.ToUnity();
            float heading = (float)result.AimHeadingRad * Mathf.Rad2Deg;

            for (int g = 0; g < _order.Count; g++)
            {
                // Bearings are taken from where the shot started, on the flat ground plane.
                Vector3 to = range.TargetGreens[_order[g]].center - from;
                to.y = 0f;
                // A flag within 1 m of the start has no usable bearing and is skipped.
                if (to.sqrMagnitude < 1f)
                {
                    continue;
                }

                // DeltaAngle wraps the difference into plus or minus 180 degrees, so headings of
                // 359 and 1 degrees are 2 apart.
                float off = Mathf.Abs(Mathf.DeltaAngle((float)to.normalized.ToHeadingRad() * Mathf.Rad2Deg, heading));
                // A flag must be better by more than 0.01 degree to replace the earlier one, so
                // near ties keep the first in _order.
                if (off < bestOff - 0.01f)
                {
                    bestOff = off;
                    best = g;
                }
            }

            // For example, with a heading of 10 degrees and flags at 9.6 and 30 degrees, the first
            // is 0.4 off and is chosen; if the nearest were 2 degrees off, the current target
            // would be kept.
            return bestOff < 1f ? best : Game.CurrentTargetIndex;
        }

        private void HandleFinished(Shot shot, ShotResult result)
        {
            // Finish events for any shot other than the pending one are ignored.
            if (result != _result)
            {
                return;
            }

            // A practice with blocks is scored once the blocks have settled, or
            // after BlastSettleSeconds at most. Other games are scored at once.
            if (IsRunning && Game.Blast != null && _blast != null && _blast.Settling)
            {
                // The score waits so that creatures crushed by falling blocks are counted with
                // this shot.
                _blastScorePending = true;
                _blastScoreBy = Time.time + BlastSettleSeconds;
                return;
            }

            Score();
        }

        /// <summary>
        /// Gives quick feedback on landing only; the attempt itself is recorded later, in Score.
        /// </summary>
        private void HandleLanded(Shot shot, ShotResult result)
        {
            if (result != _result || !IsRunning)
            {
                return;
            }

            // Gates are judged against the round the shot was hit in. The two out values fill in
            // the detail line, and a ball that goes through also gets a cue.
            if (Game.Kind == SkillsGameKind.Gates && _gates != null && toast != null)
            {
                GateOutcome gateOutcome = _gates.Judge(result, _roundAtLaunch, out double gateFirst, out double gateSecond);
                toast.Show(GatesPlan.Call(gateOutcome),
                    _gates.Detail(gateOutcome, _roundAtLaunch, gateFirst, gateSecond, HudText.UnitsOf(controller)),
                    3.2f, gateOutcome == GateOutcome.Through);
                if (gateOutcome == GateOutcome.Through && audio != null)
                {
                    audio.PlayGameCue(GameCue.Through);
                }
            }

            // Windows follow the same pattern as Gates.
            if (Game.Kind == SkillsGameKind.Windows && _windows != null && toast != null)
            {
                WindowOutcome windowOutcome = _windows.Judge(result, _roundAtLaunch, out double windowFirst, out double windowSecond);
                toast.Show(WindowsPlan.Call(windowOutcome),
                    _windows.Detail(windowOutcome, _roundAtLaunch, windowFirst, windowSecond, HudText.UnitsOf(controller)),
                    3.2f, windowOutcome == WindowOutcome.Through);
                if (windowOutcome == WindowOutcome.Through && audio != null)
                {
                    audio.PlayGameCue(GameCue.Through);
                }
            }

            // A stinger is judged against the distance of the flag it was aimed at, clamped into
            // range.
            if (Game.Kind == SkillsGameKind.Stingers && toast != null)
            {
                // TargetDistanceMeters takes a game target index, not a range target.
                double flagMeters = Game.TargetDistanceMeters(Mathf.Clamp(_aimedAt, 0, _order.Count - 1));
                StingerOutcome stingerOutcome = RangeStingers.Judge(result, flagMeters);
                toast.Show(StingerRules.Call(stingerOutcome),
                    RangeStingers.Detail(result, flagMeters, HudText.UnitsOf(controller)),
                    3.2f, stingerOutcome == StingerOutcome.OverTheCeiling);
                if (stingerOutcome == StingerOutcome.OverTheCeiling && audio != null)
                {
                    audio.PlayGameCue(GameCue.Fanfare);
                }
            }

            // The rest of this method is for balloons only.
            if (Game.Kind != SkillsGameKind.InflatableTargets)
            {
                return;
            }

            // The aimed game target is mapped to its range flag for the balloon lookups.
            int index = Mathf.Clamp(_aimedAt, 0, _order.Count - 1);
            int rangeTarget = _order[index];
            DrivingRange.TargetGreen green = range.TargetGreens[rangeTarget];

            // Without the balloons helper, the miss is taken as infinitely far.
            double miss = _inflatables != null
                ? _inflatables.LandingMiss(result, rangeTarget)
                : double.PositiveInfinity;

            // Ring points above zero celebrate the balloon and play the hit sound.
            if (InflatableScoring.Points(InflatableScoring.Radius(green.radius), miss) > 0)
            {
                _inflatables?.Celebrate(rangeTarget);
                if (audio != null)
                {
                    audio.PlayInflatableHit();
                }
            }
        }

        /// <summary>
        /// Scores the pending shot once. The pending fields are cleared before anything else, so a
        /// second call, from Update, HandleFinished or HandleStarted, finds nothing to score.
        /// </summary>
        private void Score()
        {
            // Any deferred blocks score is taken now, so Update does not call again.
            _blastScorePending = false;

            // With nothing pending, or no game being played, only the pending fields are cleared.
            if (_result == null || !IsRunning)
            {
                _shot = null;
                _result = null;
                return;
            }

            ShotResult settled = _result;
            Shot shot = _shot;
            string source = _shot != null ? _shot.Source : string.Empty;
            _shot = null;
            _result = null;

            // An overdue computer call is made before the player's shot is scored. It can end the
            // game, hence the check below.
            if (_computerDue >= 0f)
            {
                ComputerTurn();
            }

            if (!IsRunning)
            {
                return;
            }

            // Clamped in case the aimed index falls outside the target list.
            int aimedAt = Mathf.Clamp(_aimedAt, 0, _order.Count - 1);
            Vector3 target = range.TargetGreens[_order[aimedAt]].center;
            bool balloons = Game.Kind == SkillsGameKind.InflatableTargets;

            // Games scored on the carry, and balloons, use where the ball first landed; the rest
            // use where it stopped.
            Vector3 landing = (Game.ScoresCarry || balloons ? settled.CarryPosition : settled.RestPosition).ToUnity();
            double miss;
            // Balloons measure the miss with their own helper. Other games use the flat distance
            // from the flag center.
            if (balloons && _inflatables != null)
            {
                miss = _inflatables.LandingMiss(settled, _order[aimedAt]);
            }
            else
            {
                // Height is ignored: for example, a ball 3 m right and 4 m long of the flag misses
                // by 5 m.
                Vector2 offset = new Vector2(landing.x - target.x, landing.z - target.z);
                miss = offset.magnitude;
            }
            // Read before recording, since recording can pass the turn to the next player.
            int player = Game.CurrentPlayer;
            // The player's best attempt before this shot, used for the "nearest yet" message.
            SkillsAttempt before = Game.Best(player);

            // Axes for the offsets: toward runs from the start to the target,
            // along across it to the right.
            Vector3 start = settled.StartPosition.ToUnity();
            // toward is the flat unit vector from the start to the flag. along is toward turned a
            // quarter turn clockwise seen from above, so it points to the right of the line. For
            // example, a toward of (0,0,1) gives an along of (1,0,0).
            Vector3 toward = target - start;
            toward.y = 0f;
            toward.Normalize();
            // Dotting landing minus flag with these axes gives the long error, positive when long,
            // and the right error, positive when right.
            Vector3 along = new Vector3(toward.z, 0f, -toward.x);
            // The player's distance unit, used by every message below.
            DistanceUnit unit = HudText.UnitsOf(controller);
            LannoRexApp app = controller.App;
            string toastTitle = null;
            string toastDetail = null;

            switch (Game.Kind)
            {
                // Blocks: the board's pending hit, or -1 without a board, and the creatures
                // crushed during the shot go into the attempt.
                case SkillsGameKind.BlockBlast:
                {
                    // TakeCrushed hands over the crushed count for this shot.
                    LastAttempt = Game.RecordBlast(
                        _blast != null ? _blast.PendingHit : -1,
                        source, _clubCode,
                        _blast?.TakeCrushed());
                    // The game's blocks rules, read for stars, creatures left and the next ball.
                    BlockBlastRules game = Game.Blast;
                    toastTitle = LastAttempt.Outcome == "LEVEL CLEARED"
                        ? "LEVEL CLEARED!" : LastAttempt.Outcome;
                    // On a clear, every 1000 bonus points stand for one ball left under par; for
                    // example, 2000 bonus points read "2 BALLS SPARED +2,000". N0 groups digits
                    // with the current culture's separator.
                    if (game.Cleared(player))
                    {
                        int balls = LastAttempt.BonusPoints / 1000;
                        toastDetail = "+" + LastAttempt.Points.ToString("N0")
                            + " POINTS"
                            + (balls > 0
                                ? " · " + balls + (balls == 1 ? " BALL" : " BALLS") + " SPARED +" + LastAttempt.BonusPoints.ToString("N0")
                                : "")
                            + " · " + game.Stars(player) + "/3 STARS";
                        audio?.PlayGameCue(GameCue.Fanfare);
                    }
                    else
                    {
                        // Par is 5 shots. After 3 shots the toast reads "2 TO PAR"; from the fifth
                        // shot on it says the player is past par.
                        int left = game.TargetsLeft(player);
                        toastDetail = "+" + LastAttempt.Points.ToString("N0")
                            + " POINTS · " + left + (left == 1 ? " CREATURE" : " CREATURES")
                            + " LEFT · "
                            + (game.ShotsTaken(player) >= 5
                                ? "PAST PAR, KEEP GOING"
                                : (5 - game.ShotsTaken(player)) + " TO PAR");
                    }
                    // Creatures crushed by falling blocks are added on a line of their own.
                    if (LastAttempt.BlastCrushed > 0)
                    {
                        toastDetail += "\n" + LastAttempt.BlastCrushed
                            + (LastAttempt.BlastCrushed == 1 ? " CREATURE" : " CREATURES")
                            + " CRUSHED BY FALLING BLOCKS";
                    }
                    // A collected power names the ball the player will hit next.
                    if (LastAttempt.BlastPowerups > 0)
                    {
                        toastDetail += "\nPOWER COLLECTED · "
                            + BlockBlastRules.BallName(game.LoadedBall(player)) + " NEXT";
                    }
                    break;
                }

                // Shot Shaper: the carry is measured from the start along and across the line to
                // the flag. The face angle is the aim heading minus the line's heading, and the
                // player's handedness is passed on.
                case SkillsGameKind.ShotShaper:
                {
                    // The carry vector runs from the start position to where the ball first
                    // landed.
                    Vector3 carry = settled.CarryPosition.ToUnity() - settled.StartPosition.ToUnity();
                    Handedness hand = app != null ? app.Settings.PlayerAt(player).handedness : Handedness.Right;
                    // Falls back to right-handed when there is no app.
                    LastAttempt = Game.RecordShape(shot, hand,
                        Vector3.Dot(carry, toward), Vector3.Dot(carry, along),
                        _clubCode, settled.AimHeadingRad - toward.ToHeadingRad());
                    // A null attempt means the shot could not be judged without club data. The
                    // toast shows the game's status, and the method returns before the cue, the
                    // turn change and the save.
                    if (LastAttempt == null)
                    {
                        toast?.Show("CLUB DATA NEEDED", Game.Shape.Status(player), 4f, false);
                        Changed?.Invoke();
                        return;
                    }

                    // The evaluation supplies the title and the comparison and guidance line.
                    ShapeEvaluation evaluation = LastAttempt.Shape;
                    toastTitle = evaluation.Matched ? "SHAPE MATCHED!" : evaluation.Points + " POINTS · TRY AGAIN";
                    toastDetail = evaluation.Comparison + " · " + evaluation.Guidance;
                    break;
                }

                // Gates: judged again on the finished shot against the round at launch; without
                // the helper the outcome is Short. The plan's points depend on the outcome, the
                // flag distance and the miss.
                case SkillsGameKind.Gates:
                {
                    // The two out values are not needed here, only the outcome.
                    GateOutcome outcome = _gates != null
                        ? _gates.Judge(settled, _roundAtLaunch, out _, out _)
                        : GateOutcome.Short;
                    // The flag distance is read for the aimed game target.
                    int award = GatesPlan.Points(outcome, Game.TargetDistanceMeters(aimedAt), miss);
                    LastAttempt = Game.RecordAward(miss, award, _roundAtLaunch,
                        source, _clubCode, Vector3.Dot(landing - target, toward), Vector3.Dot(landing - target, along));
                    toastTitle = Proximity(miss, unit);
                    toastDetail = GatesPlan.Call(outcome) + "   ·   " + award
                        + (award == 1 ? " POINT" : " POINTS")
                        + "   ·   TOTAL " + Game.TotalPoints(player);
                    break;
                }

                // Windows: scored like Gates; without the helper the outcome is Over.
                case SkillsGameKind.Windows:
                {
                    WindowOutcome outcome = _windows != null
                        ? _windows.Judge(settled, _roundAtLaunch, out _, out _)
                        : WindowOutcome.Over;
                    int award = WindowsPlan.Points(outcome, Game.TargetDistanceMeters(aimedAt), miss);
                    LastAttempt = Game.RecordAward(miss, award, _roundAtLaunch,
                        source, _clubCode, Vector3.Dot(landing - target, toward), Vector3.Dot(landing - target, along));
                    toastTitle = Proximity(miss, unit);
                    toastDetail = WindowsPlan.Call(outcome) + "   ·   " + award
                        + (award == 1 ? " POINT" : " POINTS")
                        + "   ·   TOTAL " + Game.TotalPoints(player);
                    break;
                }

                // Stingers: judged and awarded against the aimed flag's distance, and that flag's
                // index is recorded as the round. The toast adds the apex height.
                case SkillsGameKind.Stingers:
                {
                    double flagMeters = Game.TargetDistanceMeters(aimedAt);
                    StingerOutcome outcome = RangeStingers.Judge(settled, flagMeters);
                    int award = StingerRules.Points(outcome, flagMeters, miss);
                    // The long and right errors are recorded along with the award.
                    LastAttempt = Game.RecordAward(miss, award, aimedAt, source, _clubCode,
                        Vector3.Dot(landing - target, toward), Vector3.Dot(landing - target, along));
                    toastTitle = Proximity(miss, unit);
                    toastDetail = StingerRules.Call(outcome) + "   ·   APEX " + RangeGates.Height(settled.ApexHeight, unit)
                        + "   ·   " + award
                        + (award == 1 ? " POINT" : " POINTS")
                        + "   ·   TOTAL " + Game.TotalPoints(player);
                    break;
                }

                // Ladder and the cash game measure the ball against the target currently being
                // pursued, not the flag it was aimed at, so they rebuild the axes toward that
                // target.
                case SkillsGameKind.Ladder:
                case SkillsGameKind.CashGame:
                {
                    int pursued = Game.CurrentTargetIndex;
                    Vector3 pursuedTarget = range.TargetGreens[_order[pursued]].center;
                    Vector3 pursuedToward = pursuedTarget - settled.StartPosition.ToUnity();
                    pursuedToward.y = 0f;
                    pursuedToward.Normalize();
                    // The same quarter turn as along above, for the pursued target.
                    Vector3 pursuedAlong = new Vector3(pursuedToward.z, 0f, -pursuedToward.x);
                    LastAttempt = Game.RecordOffset(
                        Vector3.Dot(landing - pursuedTarget, pursuedToward),
                        Vector3.Dot(landing - pursuedTarget, pursuedAlong),
                        pursued, source, _clubCode);
                    SkillsGameText.Toast(Game, LastAttempt, unit, out toastTitle, out toastDetail);
                    break;
                }

                // Darts are scored where the ball first landed, whichever position the game would
                // otherwise use.
                case SkillsGameKind.Darts:
                {
                    // The carry point, relative to the aimed flag.
                    Vector3 carry = settled.CarryPosition.ToUnity();
                    LastAttempt = Game.RecordOffset(
                        Vector3.Dot(carry - target, toward),
                        Vector3.Dot(carry - target, along),
                        aimedAt, source, _clubCode);
                    SkillsGameText.Toast(Game, LastAttempt, unit, out toastTitle, out toastDetail);
                    break;
                }

                // Skee and Battleship record the offset from the aimed flag. Battleship then marks
                // the struck cell with the outcome on its board.
                case SkillsGameKind.SkeeBall:
                case SkillsGameKind.Battleship:
                    LastAttempt = Game.RecordOffset(
                        Vector3.Dot(landing - target, toward),
                        Vector3.Dot(landing - target, along),
                        aimedAt, source, _clubCode);
                    SkillsGameText.Toast(Game, LastAttempt, unit, out toastTitle, out toastDetail);
                    // Refresh runs for Skee as well, and does nothing when no Battleship board has
                    // been built.
                    _battleship?.Refresh();
                    if (Game.Kind == SkillsGameKind.Battleship)
                    {
                        _battleship?.Strike(LastAttempt.Cell, LastAttempt.Outcome);
                    }
                    break;

                // Balloons score ring points from the flag's radius and the miss; any other kind,
                // such as Closest to the pin, records the plain offset.
                default:
                    // The balloon branch records an award, the others an offset.
                    LastAttempt = balloons
                        ? Game.RecordAward(
                            miss,
                            InflatableScoring.Points(InflatableScoring.Radius(range.TargetGreens[_order[aimedAt]].radius), miss),
                            aimedAt, source, _clubCode)
                        : Game.RecordOffset(
                            Vector3.Dot(landing - target, toward),
                            Vector3.Dot(landing - target, along),
                            aimedAt,
                            source, _clubCode);
                    break;
            }

            // A title set by one of the cases is shown as it is. Otherwise the toast is built
            // below.
            if (toast != null && toastTitle != null)
            {
                toast.Show(toastTitle, toastDetail ?? string.Empty, 3.2f, true);
            }
            else if (toast != null)
            {
                // Balloons show ring points and any streak bonus, or ask for another try when the
                // first landing missed every ring.
                if (balloons)
                {
                    toastDetail = LastAttempt.Points > 0
                        ? LastAttempt.Points + " RING POINTS"
                            + (LastAttempt.BonusPoints > 0
                                ? "   +   " + LastAttempt.BonusPoints + " STREAK BONUS"
                                : string.Empty)
                            + "   ·   TOTAL " + Game.TotalPoints(player)
                        : "FIRST LANDING MISSED THE RINGS   ·   TRY AGAIN";
                }
                else if (Game.Kind == SkillsGameKind.ClosestToPin)
                {
                    // Closest to the pin says when this ball is the player's nearest yet, and
                    // otherwise repeats the best distance so far.
                    toastDetail = before == null || miss < before.MissMeters
                        ? (before == null ? "FROM THE PIN" : "FROM THE PIN   ·   YOUR NEAREST YET")
                        : "FROM THE PIN   ·   NEAREST STILL " + Proximity(before.MissMeters, unit);
                }
                else
                {
                    // Other games show the points for this shot and the running total.
                    toastDetail = "FROM THE PIN   ·   "
                        + LastAttempt.Points + (LastAttempt.Points == 1 ? " POINT" : " POINTS")
                        + "   ·   TOTAL " + Game.TotalPoints(player);
                }

                // A game scored on the carry reports where the ball landed.
                if (Game.ScoresCarry)
                {
                    // Carry-scored games replace the detail with the landing's long or short and
                    // right or left error. For example, errors of -2 and 1.5 m read "2.0 M SHORT /
                    // 1.5 M RIGHT" in metres.
                    toastDetail = "LANDING   ·   " + LastAttempt.Points + (LastAttempt.Points == 1 ? " POINT" : " POINTS")
                        + "   ·   " + Proximity(Math.Abs(LastAttempt.LongErrorMeters.Value), unit)
                        + (LastAttempt.LongErrorMeters.Value >= 0 ? " LONG" : " SHORT")
                        + " / " + Proximity(Math.Abs(LastAttempt.RightErrorMeters.Value), unit)
                        + (LastAttempt.RightErrorMeters.Value >= 0 ? " RIGHT" : " LEFT");
                }

                // Balloons pick their title in order: a streak of 3 or more, then 100 points, then
                // any points. A 4-streak bullseye reads "4 IN A ROW!".
                toast.Show(
                    !balloons ? Proximity(miss, unit)
                        : LastAttempt.Streak >= 3 ? LastAttempt.Streak + " IN A ROW!"
                        : LastAttempt.Points == 100 ? "BULLSEYE!"
                        : LastAttempt.Points > 0 ? "TARGET HIT!" : "KEEP SWINGING!",
                    toastDetail,
                    3.2f, true);
            }

            // The cue comes from the attempt's kind and outcome; CueFor returns None when there is
            // nothing to play.
            if (audio != null)
            {
                audio.PlayGameCue(CueFor(Game, LastAttempt));
            }

            // After a player's Battleship shot, the computer's call is scheduled ComputerCallDelay
            // seconds later, unless the game has just ended.
            if (Game.Kind == SkillsGameKind.Battleship && Game.Battleship != null
                && Game.Battleship.HasComputer && !Game.IsOver)
            {
                // Update makes the call when this time comes, or Score makes it first if another
                // shot is scored sooner.
                _computerDue = Time.time + ComputerCallDelay;
            }

            // A game that is over is wound down; otherwise the range is set up for the next target
            // and player.
            if (Game.IsOver)
            {
                EndOfGame();
            }
            else
            {
                // When the turn passes to another player, the app's active player follows and a
                // toast names who plays next.
                if (app != null && app.ActivePlayerIndex != Game.CurrentPlayer)
                {
                    app.SetActivePlayer(Game.CurrentPlayer);
                    toast?.Show("PLAYER " + (Game.CurrentPlayer + 1) + " · " + app.ActivePlayer.name.ToUpperInvariant()
                        + " TO PLAY", Game.ShotsPerTurn + " SHOTS PER TURN", 4f, false);
                }

                // The gate, window and stinger flag are moved to the next round's target.
                if (Game.Kind == SkillsGameKind.Gates)
                {
                    _gates?.SetRound(Game.CurrentTargetIndex, _order[Game.CurrentTargetIndex]);
                }

                if (Game.Kind == SkillsGameKind.Windows)
                {
                    _windows?.SetWindow(Game.CurrentTargetIndex, _order[Game.CurrentTargetIndex]);
                }

                if (Game.Kind == SkillsGameKind.Stingers)
                {
                    _stingers?.SetFlag(_order[Game.CurrentTargetIndex]);
                }

                // The blocks board is reloaded for whoever plays next, since SetBoard takes the
                // current player.
                if (Game.Blast != null)
                {
                    ShowBlastBoard();
                }
                // The obstacle is set again for the round about to be played.
                ShowObstacle();
                // Moves the active flag and suggests a club only when the flag changed, or for
                // every blocks shot.
                PlayAt(Game.CurrentTargetIndex, false);
            }

            // Local records are refreshed after every scored shot, not only when the game ends.
            SaveLocalResults();
            // The guide is redrawn so it matches the next player's handedness, and hidden when the
            // game is over.
            ShowShapeGuide(IsRunning);
            Changed?.Invoke();
        }

        /// <summary>
        /// Maps an attempt's outcome text to a sound cue. Kinds that are not listed, and a missing
        /// game or attempt, give None.
        /// </summary>
        private static GameCue CueFor(SkillsGame game, SkillsAttempt attempt)
        {
            if (game == null || attempt == null)
            {
                return GameCue.None;
            }

            switch (game.Kind)
            {
                // Shot Shaper plays a cue only for a matched shape.
                case SkillsGameKind.ShotShaper:
                    return attempt.Shape != null && attempt.Shape.Matched
                        ? GameCue.Through : GameCue.None;
                // Ladder: "top" plays the fanfare, "up" the up cue, and any other outcome the back
                // cue.
                case SkillsGameKind.Ladder:
                    if (attempt.Outcome == "top") { return GameCue.Fanfare; }
                    return attempt.Outcome == "up" ? GameCue.Up : GameCue.Back;
                case SkillsGameKind.CashGame:
                    if (attempt.Outcome == "done") { return GameCue.Fanfare; }
                    return attempt.Outcome == "on" ? GameCue.Through : GameCue.None;
                case SkillsGameKind.SkeeBall:
                    return attempt.Points >= 100 ? GameCue.Fanfare : GameCue.None;
                case SkillsGameKind.Darts:
                    return attempt.Outcome == "game" || attempt.Outcome == "bull"
                        ? GameCue.Fanfare : GameCue.None;
                case SkillsGameKind.Battleship:
                    return attempt.Outcome == "sunk" || attempt.Outcome == "fleet"
                        ? GameCue.Sunk
                        : (attempt.Outcome == "hit" ? GameCue.Hit : GameCue.None);
                default:
                    return GameCue.None;
            }
        }

        /// <summary>
        /// A computer player's call at Battleship, made a moment after the
        /// player's shot.
        /// </summary>
        private void ComputerTurn()
        {
            // Cleared first, so Update does not call again while this call runs.
            _computerDue = -1f;
            // Nothing happens unless a Battleship game with a computer seat is running.
            if (!IsRunning || Game.Battleship == null || !Game.Battleship.HasComputer)
            {
                return;
            }

            BattleshipBoard board = Game.Battleship;
            string outcome;
            // The board chooses the computer's cell and reports its outcome text.
            int cell = board.ComputerCall(out outcome);
            // A negative cell means the computer made no call.
            if (cell < 0)
            {
                return;
            }

            // ComputerToast decides whether there is anything to show and fills in the title and
            // detail.
            if (toast != null
                && SkillsGameText.ComputerToast(board, cell, outcome, out string title, out string detail))
            {
                toast.Show(title, detail, 3.2f, false);
            }

            if (audio != null)
            {
                // Uses the same outcome-to-cue mapping as CueFor does for Battleship.
                audio.PlayGameCue(outcome == "sunk" || outcome == "fleet"
                    ? GameCue.Sunk : (outcome == "hit" ? GameCue.Hit : GameCue.None));
            }

            // The computer's call can end the game.
            if (Game.IsOver)
            {
                EndOfGame();
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Winds down a game that is over but keeps Game, so its results stay readable. A blocks
        /// game keeps its board, obstacle and free sand for its results view.
        /// </summary>
        private void EndOfGame()
        {
            // The settled-shot rule and the from-the-tee rolling end with the game.
            controller.SkillsRequireSettledShot = false;
            range.RollFromTheStart = false;
            // The blocks board is hidden only when this was not a blocks game.
            if (Game.Blast == null)
            {
                _blast?.Hide(true);
            }
            SaveResults();
            // ArcadeMusic decides whether this result earns the win sting.
            if (ArcadeMusic.Celebrates(Game))
            {
                audio?.PlayWinSting();
            }
            IsPlacingShips = false;
            _computerDue = -1f;
            range.SetActiveTarget(-1);
            _inflatables?.Show(false);
            _gates?.Show(false);
            _windows?.Show(false);
            _stingers?.Show(false);
            ShowBoards(false);
            // A blocks board stays on the range as the obstacle; other arenas are cleared.
            if (Game.Blast == null)
            {
                ClearObstacle();
            }
            // Free sand is kept only for a finished blocks game.
            range.SetKidsSandFree(Game.Blast != null);
            ShowBeacon();
        }

        /// <summary>
        /// Puts a practice's arena in the path of the swing, or clears it for
        /// a practice without one.
        /// </summary>
        private void ShowObstacle()
        {
            // Gates come first, then Windows, then blocks; the first that applies becomes the
            // range's obstacle.
            if (range == null)
            {
                return;
            }

            // Each arena counts only while its game is running and its helper has been built.
            if (IsRunning && Game.Kind == SkillsGameKind.Gates && _gates != null)
            {
                range.Obstacle = _gates.Stage;
                return;
            }

            if (IsRunning && Game.Kind == SkillsGameKind.Windows && _windows != null)
            {
                range.Obstacle = _windows.Stage;
                return;
            }

            if (IsRunning && Game.Blast != null && _blast != null)
            {
                range.Obstacle = _blast.Stage;
                return;
            }

            // Any other case, including a finished game, leaves the range clear.
            range.Obstacle = null;
        }

        /// <summary>Takes a finished arena off the range.</summary>
        private void ClearObstacle()
        {
            if (range != null)
            {
                range.Obstacle = null;
            }
        }

        /// <summary>
        /// Saves the practice's results and writes them to a CSV file.
        /// </summary>
        public void SaveResults()
        {
            // A game with no attempts is not saved at all, neither locally nor as a file.
            if (Game == null || Game.Attempts.Count == 0)
            {
                return;
            }

            // The local book and the bests store are written before the file, so a failed file
            // write does not lose them.
            SaveLocalResults();
            // The bests store receives the whole game along with the app.
            SkillsBestsStore.Record(Game, controller != null ? controller.App : null);

            try
            {
                // Files go in the "Practice" folder under Unity's persistent data path;
                // CreateDirectory does nothing when the folder already exists.
                string directory = System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, LogCategory);
                System.IO.Directory.CreateDirectory(directory);
                // The name is made once per game, from the UTC time and 8 hex digits of a new
                // GUID. Later saves of the same game reuse the same path.
                _exportPath ??= System.IO.Path.Combine(directory,
                    "practice-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".csv");
                // Each save writes the whole CSV again, replacing the file's previous contents.
                System.IO.File.WriteAllText(_exportPath, Game.ToCsv());
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
            {
                // Only I/O and access errors are caught; they are logged and shown in a toast. Any
                // other exception is passed on to the caller.
                GolfLog.Warn(LogCategory, "Practice export failed: " + ex.Message);
                if (toast != null)
                {
                    toast.Show("The practice could not be saved.", ex.Message, 5f, true);
                }
            }
        }

        /// <summary>
        /// Writes one record per seat, for seats that have both a saved profile and a place in the
        /// game, then saves the book.
        /// </summary>
        private void SaveLocalResults()
        {
            if (Game == null || Game.Attempts.Count == 0 || _localPlayers == null)
            {
                return;
            }

            // With two profiles but a one-player game, only seat 0 is written.
            for (int player = 0; player < _localPlayers.Length && player < Game.PlayerCount; player++)
            {
                // Blocks games add stars, a difficulty line and the target distance. Level index 2
                // reads "Level 3" followed by the layout's name.
                LocalPlayersStore.Book.RecordSkills(_localPlayers[player], new LocalSkillsRecord
                {
                    id = _localGameId,
                    kind = Game.Kind,
                    shots = Game.ShotsTaken(player),
                    points = Game.TotalPoints(player),
                    complete = Game.IsOver,
                    stars = Game.Blast != null ? Game.Blast.Stars(player) : 0,
                    difficulty = Game.Blast != null
                        ? Game.Blast.Skill(player) + " · Level " + (Game.Blast.Layout.Index + 1) + " " + Game.Blast.Layout.Name
                        : null,
                    targetMeters = Game.Blast != null ? Game.Blast.Distance(player) : 0
                });
            }

            LocalPlayersStore.Save();
        }

        /// <summary>
        /// Makes the given game target the range's active flag, clamped into _order. It updates the
        /// balloons and the beacon and, where needed, hands the player a suggested club.
        /// </summary>
        private void PlayAt(int gameTarget, bool first)
        {
            // Only a game's first target resets the aim; later targets keep whatever aim the
            // player set.
            if (first)
            {
                range.ResetAim();
            }

            // The clamp keeps an out-of-range game target on the nearest end of the list.
            int rangeTarget = _order[Mathf.Clamp(gameTarget, 0, _order.Count - 1)];
            // Read before the flag changes, to tell whether this is a new flag.
            bool moved = range.ActiveTarget != rangeTarget;
            range.SetActiveTarget(rangeTarget);
            // -1 turns off the active balloon for every other kind.
            _inflatables?.SetActive(Game.Kind == SkillsGameKind.InflatableTargets ? rangeTarget : -1);
            ShowBeacon();

            // A club is suggested for a new flag, for a game's first target, and for every blocks
            // shot. The player can still take another club.
            if (clubs != null && (moved || first || Game.Blast != null))
            {
                // Skee always hands over the putter. Blocks use the current player's own distance,
                // and other games the flag's distance.
                clubs.Select(Game.Kind == SkillsGameKind.SkeeBall
                    ? ClubSet.Find("PT")
                    : ClubSet.SuggestFor(Game.Blast != null
                        ? Game.Blast.Distance(Game.CurrentPlayer)
                        : range.DistanceTo(rangeTarget), false, clubs.Carries));
            }
        }

        /// <summary>
        /// Shows the training line for a Shape round, in the handedness of the
        /// player taking their shot.
        /// </summary>
        private void ShowShapeGuide(bool on)
        {
            // The guide sits on the game's chosen flag, with the line tolerance of the current
            // player's target shape for their handedness.
            if (on && Game?.Shape != null && !Game.IsOver)
            {
                if (_shapeGuide == null)
                {
                    _shapeGuide = new RangeShapeGuide(range);
                }

                int player = Game.CurrentPlayer;
                // Without an app the player is treated as right-handed.
                bool left = App != null
                    && App.Settings.PlayerAt(player).handedness == Handedness.Left;
                ShapeEvaluation standard = Game.Shape.Target(player, left);
                _shapeGuide.SetLine(_chosenTarget, (float)standard.LineTolerance);
            }

            // Hidden whenever there is no Shape round, the game is over or on is false, even if
            // the guide was never set.
            _shapeGuide?.Show(on && Game?.Shape != null && !Game.IsOver);
        }

        /// <summary>
        /// Lines up the boards a practice is played on and takes away the ones
        /// it is not. Nothing is built for a practice that never uses them.
        /// </summary>
        private void ShowBoards(bool on)
        {
            // The Skee board and the dartboard are built only for their own games; the other
            // boards are hidden.
            bool skee = on && Game != null && Game.Kind == SkillsGameKind.SkeeBall;
            if (skee)
            {
                if (_skee == null)
                {
                    _skee = new RangeSkeeBoard(range);
                }

                _skee.Show(_chosenTarget);
            }
            else
            {
                _skee?.Hide();
            }

            bool darts = on && Game != null && Game.Kind == SkillsGameKind.Darts;
            if (darts)
            {
                if (_dartboard == null)
                {
                    _dartboard = new RangeDartboard(range);
                }

                _dartboard.Show(_chosenTarget);
            }
            else
            {
                _dartboard?.Hide();
            }

            // Ring boards are shown only when the game has one and neither the Skee board nor the
            // dartboard is up.
            RingBoard rings = on && Game != null && !skee && !darts ? Game.Rings : null;
            if (rings != null)
            {
                if (_rings == null)
                {
                    _rings = new RangeScoredRings(range);
                }

                _rings.Show(rings, _chosenTarget);
            }
            else
            {
                _rings?.Hide();
            }

            // The Battleship board is shown whenever the game carries one, independent of the
            // boards above.
            BattleshipBoard battleship = on && Game != null ? Game.Battleship : null;
            if (battleship != null)
            {
                if (_battleship == null)
                {
                    _battleship = new RangeBattleship(range);
                }

                _battleship.Show(battleship, _chosenTarget);
            }
            else
            {
                _battleship?.Hide();
            }
        }

        /// <summary>
        /// Showing a blocks board also turns on the rule that a shot counts only once the ball
        /// settles.
        /// </summary>
        private void ShowBlastBoard()
        {
            // Set again each time, since EndGame and OnDisable turn it off.
            controller.SkillsRequireSettledShot = true;
            if (_blast == null)
            {
                _blast = new RangeBlockBlast(range);
                // The callbacks are attached once, when the board is first built, and then serve
                // every later blocks game.
                _blast.ImpactShown = bombs =>
                {
                    audio?.PlayGameCue(bombs ? GameCue.Sunk : GameCue.Hit);
                    toast?.Show(bombs ? "CHAIN REACTION!" : "CASTLE HIT!", "BRING THE BLOCKS DOWN ON THE CREATURES", 1.8f, true);
                };
                // Each creature knocked out plays a pop.
                _blast.CreatureDown = () => audio?.PlayGameCue(GameCue.Pop);
            }

            // The board is loaded for the current player, so each player shoots at their own board
            // state.
            _blast.SetBoard(Game.Blast, Game.CurrentPlayer, _chosenTarget);
        }

        /// <summary>
        /// Builds the themed venue a practice is played in, or takes it away
        /// and puts the flags back when there is none.
        /// </summary>
        private void ShowVenue(bool on)
        {
            // A venue is built only for kinds RangeVenues has one for, and only when there is a
            // range.
            if (on && Game != null && RangeVenues.HasVenue(Game.Kind) && range != null)
            {
                if (_venues == null)
                {
                    _venues = new RangeVenues(range);
                }

                // The beacon is handed to the venue along with the chosen flag.
                _venues.Show(Game.Kind, _chosenTarget, new[] { beacon });
            }
            else
            {
                // With no venue, the flags are put back with RestoreTarget.
                _venues?.Hide();
                range?.RestoreTarget();
            }
        }

        /// <summary>
        /// Marks the flag being played, or puts the beacon away when no target
        /// is being played or the game marks its own.
        /// </summary>
        private void ShowBeacon()
        {
            // Shows the beacon on the active flag, sized to the distance. It is hidden with no
            // active flag, during Skee, and while balloons or blocks are in play.
            if (beacon == null)
            {
                return;
            }

            // Balloons and blocks boards mark their own targets.
            if (Game != null && !Game.IsOver && (Game.Kind == SkillsGameKind.InflatableTargets
                || Game.Blast != null))
            {
                // Hidden while a balloons or blocks game is still running; once that game is over
                // the beacon can show again.
                beacon.gameObject.SetActive(false);
                return;
            }

            // -1 without a range.
            int target = range != null ? range.ActiveTarget : -1;
            bool skee = Game != null && Game.Kind == SkillsGameKind.SkeeBall;
            // Skee is checked even after the game is over, so a finished Skee game still shows no
            // beacon.
            beacon.gameObject.SetActive(target >= 0 && !skee);
            if (target < 0 || skee)
            {
                return;
            }

            // A board printed on the ground needs no ring over it.
            bool printed = Game != null && !Game.IsOver
                && (Game.Kind == SkillsGameKind.SkeeBall || Game.Kind == SkillsGameKind.Darts);
            // Games whose board is printed on the ground hide the ring; the shaft still shows.
            if (_ring != null)
            {
                _ring.gameObject.SetActive(!printed);
            }

            // The beacon widens with distance so far flags stay visible.
            float distance = range.DistanceTo(target);
            // For example, a flag 100 away gives a width of 0.35 + 0.45 = 0.8, and one 200 away
            // gives 1.25.
            float width = 0.35f + distance * 0.0045f;

            beacon.position = range.TargetGreens[target].center;
            beacon.localScale = new Vector3(width, 1f, width);
        }

        /// <summary>
        /// Fills in the beacon's shaft and ring meshes, built in code, with the
        /// shaft's fade texture.
        /// </summary>
        private void BuildBeacon()
        {
            // Runs once: it returns when there is no beacon or the shaft mesh has already been
            // built.
            if (beacon == null || _shaftMesh != null)
            {
                return;
            }

            // Expects children named "Shaft" and "Ring"; a missing child or component leaves that
            // part as authored.
            Transform shaft = beacon.Find("Shaft");
            if (shaft != null
                && shaft.TryGetComponent(out MeshFilter shaftFilter)
                && shaft.TryGetComponent(out MeshRenderer shaftRenderer))
            {
                // A 24-sided column of radius 0.5, BeaconHeight tall, with its foot at the
                // beacon's origin.
                _shaftMesh = BeaconColumn(24, 0.5f, BeaconHeight);
                shaftFilter.sharedMesh = _shaftMesh;
                shaft.localPosition = Vector3.zero;
                shaft.localScale = Vector3.one;
                // 64 rows of fade from foot to top.
                _shaftFade = FadeRamp(64);
                // A property block sets the texture on this renderer only, without changing the
                // shared material.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                shaftRenderer.GetPropertyBlock(block);
                block.SetTexture("_BaseMap", _shaftFade);
                shaftRenderer.SetPropertyBlock(block);
            }

            // _ring stays null unless the ring has a mesh filter, which also turns off the pulse
            // in Update.
            _ring = beacon.Find("Ring");
            if (_ring != null && _ring.TryGetComponent(out MeshFilter ringFilter))
            {
                _ringMesh = BeaconRing(64, 0.45f, 0.5f);
                ringFilter.sharedMesh = _ringMesh;
                // The authored ring scale becomes the base for the pulse; 7 is used when it is not
                // positive.
                _ringScale = _ring.localScale.x > 0f ? _ring.localScale.x : 7f;
                _ring.localScale = new Vector3(_ringScale, 1f, _ringScale);
            }
            else
            {
                _ring = null;
            }
        }

        /// <summary>
        /// An open cylinder with v running from 0 at the foot to 1 at the top,
        /// so <see cref="FadeRamp"/> fades it upward.
        /// </summary>
        private static Mesh BeaconColumn(int sides, float radius, float height)
        {
            // sides + 1 columns of vertices, so the seam has two copies, one at u 0 and one at u
            // 1. For 24 sides that is 50 vertices and 144 triangle indices. There are no caps.
            Vector3[] vertices = new Vector3[(sides + 1) * 2];
            Vector2[] uvs = new Vector2[vertices.Length];
            int[] triangles = new int[sides * 6];

            // i runs to sides inclusive, which closes the circle with the duplicated seam column.
            for (int i = 0; i <= sides; i++)
            {
                float angle = (float)i / sides * Mathf.PI * 2f;
                float x = Mathf.Cos(angle) * radius;
                float z = Mathf.Sin(angle) * radius;
                float u = (float)i / sides;

                // Even indices are at the foot, with v 0, and odd indices at the top, with v 1.
                vertices[i * 2] = new Vector3(x, 0f, z);
                vertices[i * 2 + 1] = new Vector3(x, height, z);
                uvs[i * 2] = new Vector2(u, 0f);
                uvs[i * 2 + 1] = new Vector2(u, 1f);
            }

            // Each side is a quad of two triangles between column i and column i + 1.
            for (int i = 0; i < sides; i++)
            {
                int b0 = i * 2;
                int t0 = b0 + 1;
                int b1 = b0 + 2;
                int t1 = b0 + 3;
                int t = i * 6;
                triangles[t] = b0;
                triangles[t + 1] = t1;
                triangles[t + 2] = t0;
                triangles[t + 3] = b0;
                triangles[t + 4] = b1;
                triangles[t + 5] = t1;
            }

            // Normals are computed from the triangles, and bounds are taken from the vertices.
            Mesh mesh = new Mesh { name = "Beacon Column", vertices = vertices, uv = uvs, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A flat annulus lying on the ground, with v 0 at the inner edge and
        /// 1 at the rim.
        /// </summary>
        private static Mesh BeaconRing(int segments, float inner, float outer)
        {
            // segments pairs of vertices, inner and outer, with the last quad joining back to pair
            // 0 through the modulo. For 64 segments that is 128 vertices and 384 indices.
            Vector3[] vertices = new Vector3[segments * 2];
            Vector2[] uvs = new Vector2[vertices.Length];
            Vector3[] normals = new Vector3[vertices.Length];
            int[] triangles = new int[segments * 6];

            // Normals are set straight up by hand, so the ring is lit as flat ground.
            for (int i = 0; i < segments; i++)
            {
                float angle = (float)i / segments * Mathf.PI * 2f;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                vertices[i * 2] = direction * inner;
                vertices[i * 2 + 1] = direction * outer;
                uvs[i * 2] = new Vector2((float)i / segments, 0f);
                uvs[i * 2 + 1] = new Vector2((float)i / segments, 1f);
                normals[i * 2] = Vector3.up;
                normals[i * 2 + 1] = Vector3.up;

                int a = i * 2;
                int b = a + 1;
                // The modulo wraps the final segment back to the first pair, so no seam vertices
                // are duplicated.
                int nextA = ((i + 1) % segments) * 2;
                int nextB = nextA + 1;
                int t = i * 6;
                triangles[t] = a;
                triangles[t + 1] = nextB;
                triangles[t + 2] = b;
                triangles[t + 3] = a;
                triangles[t + 4] = nextA;
                triangles[t + 5] = nextB;
            }

            // Normals are given explicitly here, so only the bounds are recalculated.
            Mesh mesh = new Mesh { name = "Beacon Ring", vertices = vertices, uv = uvs, normals = normals, triangles = triangles };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// The column's fade, a little over half opaque at the foot and clear
        /// near the top, so the pillar reads as a beacon and not a wall.
        /// </summary>
        private static Texture2D FadeRamp(int height)
        {
            // A one-pixel-wide column; the shaft's v coordinate picks a row, with clamping and
            // bilinear blending between rows.
            Texture2D ramp = new Texture2D(1, height, TextureFormat.RGBA32, false) { name = "Beacon Fade" };
            ramp.wrapMode = TextureWrapMode.Clamp;
            ramp.filterMode = FilterMode.Bilinear;

            Color32[] pixels = new Color32[height];
            for (int y = 0; y < height; y++)
            {
                // The center of each row, from 0 to 1.
                float amount = (y + 0.5f) / height;
                // Alpha starts near 0.55 at the foot and eases to 0 at 85% of the height. With 64
                // rows, row 0 gets an alpha byte of about 140, and rows 54 to 63 are fully clear.
                float alpha = 0.55f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(amount / 0.85f)));
                pixels[y] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }

            ramp.SetPixels32(pixels);
            // No mipmaps are built, and the CPU copy of the pixels is released once uploaded.
            ramp.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return ramp;
        }

        /// <summary>
        /// The line shown under the game's title when play starts; each kind describes its own
        /// rules and distances.
        /// </summary>
        private string StartText()
        {
            DistanceUnit unit = HudText.UnitsOf(controller);
            // Multi-player games add " EACH" to the ball counts.
            string each = Game.PlayerCount > 1 ? " EACH" : string.Empty;
            if (Game.Kind == SkillsGameKind.BlockBlast)
            {
                return "KNOCK OUT EVERY CREATURE · PAR 5"
                    + each + " · EVERY BALL UNDER PAR IS A BONUS · UP TO 3 STARS";
            }

            if (Game.Kind == SkillsGameKind.ShotShaper)
            {
                return "DRAW, THEN FADE · 6 CHALLENGES · MATCH PATH, FACE AND THE CENTER LINE · NO SPEED POINTS";
            }

            if (Game.Kind == SkillsGameKind.Gates)
            {
                return Game.TargetCount + " GATES, " + TargetText(0, unit) + " TO THE FLAG   ·   "
                    + Game.ShotsPerTarget + (Game.ShotsPerTarget == 1 ? " BALL" : " BALLS") + " A GATE" + each;
            }

            if (Game.Kind == SkillsGameKind.Windows)
            {
                return "LOW, MIDDLE AND HIGH, " + TargetText(0, unit) + " TO THE FLAG   ·   "
                    + Game.ShotsPerTarget + (Game.ShotsPerTarget == 1 ? " BALL" : " BALLS") + " A WINDOW" + each;
            }

            if (Game.Kind == SkillsGameKind.Stingers)
            {
                // Flag counts are singular or plural as needed, and the ceiling is worked out for
                // the current target's distance.
                return Game.TargetCount + (Game.TargetCount == 1 ? " FLAG, " : " FLAGS, ")
                    + TargetText(0, unit) + " TO " + TargetText(Game.TargetCount - 1, unit)
                    + "   ·   CEILING " + RangeGates.Height(StingerRules.CeilingMeters(Game.TargetDistanceMeters(Game.CurrentTargetIndex)), unit)
                    + "   ·   " + Game.ShotsPerTarget + (Game.ShotsPerTarget == 1 ? " BALL" : " BALLS") + " A FLAG" + each;
            }

            if (Game.Kind == SkillsGameKind.Ladder)
            {
                return Game.TargetCount + (Game.TargetCount == 1 ? " RUNG, " : " RUNGS, ")
                    + TargetText(0, unit) + " TO " + TargetText(Game.TargetCount - 1, unit)
                    + "   ·   " + Game.ShotsPerPlayer + (Game.ShotsPerPlayer == 1 ? " BALL" : " BALLS") + each;
            }

            if (Game.Kind == SkillsGameKind.CashGame)
            {
                return Game.TargetCount + (Game.TargetCount == 1 ? " FLAG, " : " FLAGS, ")
                    + TargetText(0, unit) + " TO " + TargetText(Game.TargetCount - 1, unit)
                    + "   ·   " + (Game.PlayerCount > 1 ? "FIRST ROUND THE CLOCK WINS" : "FEWEST BALLS ROUND THE CLOCK");
            }

            if (Game.Kind == SkillsGameKind.SkeeBall)
            {
                return TargetText(0, unit) + "   ·   "
                    + Game.ShotsPerPlayer + (Game.ShotsPerPlayer == 1 ? " BALL" : " BALLS") + each + "   ·   PUTT IT UP THE LANE";
            }

            if (Game.Kind == SkillsGameKind.Darts)
            {
                return TargetText(0, unit) + "   ·   301 DOWN TO 0, OUT ON A DOUBLE"
                    + "   ·   UP TO " + Game.ShotsPerPlayer + " BALLS" + each;
            }

            if (Game.Kind == SkillsGameKind.Battleship)
            {
                return "5 BY 6 GRID TO " + TargetText(0, unit)
                    + "   ·   SHIPS HIDDEN   ·   UP TO " + Game.ShotsPerPlayer + " BALLS" + each;
            }

            // Every remaining kind except Closest to the pin names its flags or inflatables and
            // their range of distances.
            if (Game.Kind != SkillsGameKind.ClosestToPin)
            {
                string kind = Game.Kind == SkillsGameKind.InflatableTargets ? " INFLATABLE" : " FLAG";
                return Game.TargetCount + kind + (Game.TargetCount == 1 ? ", " : "S, ")
                    + TargetText(0, unit) + " TO " + TargetText(Game.TargetCount - 1, unit)
                    + "   ·   " + Game.ShotsPerPlayer + (Game.ShotsPerPlayer == 1 ? " BALL" : " BALLS") + each;
            }

            // Closest to the pin names only its single flag's distance.
            return TargetText(0, unit) + "   ·   " + Game.ShotsPerPlayer + (Game.ShotsPerPlayer == 1 ? " BALL" : " BALLS") + each;
        }

        /// <summary>
        /// A game's distance in the player's units, rounded to the nearest five
        /// where that is close.
        /// </summary>
        public string TargetText(int gameTarget, DistanceUnit unit)
        {
            // Empty when no game has been started.
            if (Game == null)
            {
                return string.Empty;
            }

            // Skee shows the lane length chosen on the picker, whatever the game target.
            if (Game.Kind == SkillsGameKind.SkeeBall)
            {
                return LaneText(SkeeLaneChoice, unit);
            }

            // Blocks games use the current player's distance and ignore gameTarget.
            double meters = Game.Blast != null
                ? Game.Blast.Distance(Game.CurrentPlayer)
                : Game.TargetDistanceMeters(gameTarget);
            return RoundedDistance(meters, unit)
                + (unit == DistanceUnit.Yards ? " YD" : " M");
        }

        /// <summary>A skee target's lane in the player's units.</summary>
        public static string LaneText(int choice, DistanceUnit unit)
        {
            // The choice is clamped into the lane table, so an out-of-range choice shows the
            // nearest lane.
            int feet = SkeeBoardLayout.LaneFeet[Math.Max(0, Math.Min(SkeeBoardLayout.LaneFeet.Length - 1, choice))];
            // A player on yards sees the lane in feet; in metres it shows one decimal.
            return unit == DistanceUnit.Yards
                ? feet + " FT"
                : SkeeBoardLayout.LaneMeters(choice).ToString("F1", CultureInfo.InvariantCulture) + " M";
        }

        public static string RoundedDistance(double meters, DistanceUnit unit)
        {
            // Converts first, then snaps to the nearest multiple of 5 if that is within 1.5 units.
            // For example, 146 gives 145, while 147 is 2 away from 145 and stays 147.
            double value = UnitConversion.MetersTo(unit, meters);
            double rounded = Math.Round(value / 5.0) * 5.0;
            return (Math.Abs(value - rounded) < 1.5 ? rounded : Math.Round(value)).ToString("F0", CultureInfo.InvariantCulture);
        }

        public static string Proximity(double meters, DistanceUnit unit)
        {
            // Short misses in yards are given in feet: 3 m is about 9.8 ft and reads "9.8 FT", 20
            // m reads "66 FT", and 40 m is over 100 ft so it reads "44 YD".
            if (unit == DistanceUnit.Yards)
            {
                double feet = UnitConversion.MetersToFeet(meters);
                // Below 10 ft one decimal is kept; from 10 to under 100 ft, whole feet.
                if (feet < 10.0)
                {
                    return feet.ToString("F1", CultureInfo.InvariantCulture) + " FT";
                }

                if (feet < 100.0)
                {
                    return feet.ToString("F0", CultureInfo.InvariantCulture) + " FT";
                }

                return UnitConversion.MetersTo(DistanceUnit.Yards, meters).ToString("F0", CultureInfo.InvariantCulture) + " YD";
            }

            // In metres, under 10 keeps one decimal; beyond that whole metres are shown.
            return meters < 10.0
                ? meters.ToString("F1", CultureInfo.InvariantCulture) + " M"
                : meters.ToString("F0", CultureInfo.InvariantCulture) + " M";
        }
    }
}
