/*
 * Keeps a saved ball for each player on a hole, or a turn order on the range, and decides whose
 * ball is in play next. Shot-controller and hole events drive it: a shot's start takes the
 * snapshots a mulligan restores, and a shot's end saves the player's ball and updates whichever
 * scramble, alternate-shot or shamble team object is in use. When the ball is ready again, the
 * turn passes through that team object or through TurnOrder.Next. Every change of player goes
 * through the private Activate, which resumes the hole at the chosen player's saved ball while
 * _switching makes the other handlers ignore the events this causes. Concessions and automatic
 * putts pass the turn later through the _passTurnAt deadline, which Update polls each frame. With
 * no hole, range turns pass after a set number of shots or on a key press.
 */
using System;
using System.Globalization;
using LannoRex.Connectors;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>Runs the group round and the range: who's on this tee, and who takes the next shot.</summary>
    [DefaultExecutionOrder(-100)]
    public sealed class PlayerTurns : MonoBehaviour
    {
        /// <summary>
        /// Category tag given to every GolfLog.Info call in this class.
        /// </summary>
        private const string LogCategory = "Players";

        [SerializeField] private LannoRexApp app;
        [SerializeField] private ShotController controller;
        /// <summary>
        /// With this left null the class runs the range: mulligans, drops, concessions and the team
        /// formats are then all refused or switched off by their hole checks.
        /// </summary>
        [Tooltip("The hole being played. None on the range, where the shot batch or P passes the turn.")]
        [SerializeField] private HoleController hole;
        [Tooltip("Optional: says whose turn it is when the turn passes.")]
        [SerializeField] private HudToast toast;
        [Tooltip("Optional: a shot taken again is taken out of the statistics as well.")]
        [SerializeField] private SessionRecorder recorder;

        /// <summary>
        /// Saved ball of each set-up player, indexed by player. The active player's entry can lag
        /// behind the hole, so StateOf reads the hole live for them, and turn decisions re-capture
        /// the entry first.
        /// </summary>
        private PlayerHoleState[] _states = new PlayerHoleState[0];
        /// <summary>
        /// Tee order from TurnOrder.Honours: its first entry plays first, and the whole order is
        /// passed to the team objects and to TurnOrder.Next.
        /// </summary>
        private int[] _honours = new int[0];
        // Each player's score on the last hole, which decides the honours on the next tee.
        private int[] _lastScores = new int[0];
        /// <summary>
        /// Replaced by BeginHole with a team sized to the current player count.
        /// </summary>
        private ScrambleTeam _team = new ScrambleTeam(0, null);
        /// <summary>
        /// Clone taken when a shot starts, so a mulligan can put the team back as it was; the
        /// alternate-shot and shamble fields below work the same way.
        /// </summary>
        private ScrambleTeam _teamBeforeShot;
        private AlternateShotTeams _sides;
        private AlternateShotTeams _sidesBeforeShot;
        private ShambleTeams _shamble;
        private ShambleTeams _shambleBeforeShot;
        /// <summary>
        /// Filled lazily by IsComputerTest, so one delegate is reused instead of a new method-group
        /// delegate being made on each call.
        /// </summary>
        private Predicate<int> _isComputer;
        // The side whose drive the next shamble shot is played from, or -1.
        private int _driveChosenBy = -1;
        // A concession posts its hole and passes the turn a beat later, so the verdict can be read first.
        private float _passTurnAt = -1f;

        /// <summary>
        /// Set after a counted shot. HandleBallReady passes the turn only while this is set, and
        /// clears it before switching.
        /// </summary>
        private bool _awaitingReady;
        /// <summary>
        /// True only inside the private Activate while the hole resumes a saved ball. Handlers
        /// return early, and StateOf reads the array instead of the hole, so the resume is not
        /// taken for play.
        /// </summary>
        private bool _switching;
        /// <summary>
        /// Shots taken in the current range turn. It is counted only while rangeShotsPerTurn is
        /// above zero.
        /// </summary>
        private int _rangeShots;
        /// <summary>
        /// Set once the range turn's shot quota is reached; the turn passes at the next BallReady,
        /// so a ball still in flight is not cut off.
        /// </summary>
        private bool _rangePassDue;
        /// <summary>
        /// Skills challenge found in the scene at Start; while it has a game running, range turns
        /// are not passed (see SkillsOwnsMat).
        /// </summary>
        private SkillsChallenge _rangeSkills;
        /// <summary>
        /// Set once every saved ball is holed out. It blocks turn passing and the helpers' ticks
        /// until BeginHole, Activate(player, state) or Mulligan clears it.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// Set at each shot start and cleared by a mulligan, a concession, Activate(player, state)
        /// or BeginHole.
        /// </summary>
        private bool _canMulligan;
        /// <summary>
        /// Set by LockMulligan and cleared only by BeginHole, so a hole's saved scores cannot be
        /// undone.
        /// </summary>
        private bool _mulliganLocked;
        /// <summary>
        /// Who took the last shot and their ball just before it, both captured in
        /// HandleShotStarted.
        /// </summary>
        private int _mulliganPlayer;
        private PlayerHoleState _mulliganState;
        /// <summary>
        /// Built in Start only when a hole is set, so on the range these stay null and every call
        /// on them is skipped.
        /// </summary>
        private ComputerTurns _computers;
        private AutoPutter _autoPutter;

        /// <summary>
        /// Refusal texts that Mulligan shows in its toast.
        /// </summary>
        public const string NoMulligansForComputers = "THE COMPUTER'S SHOT STANDS";
        public const string NoMulligansInEvent = "NO MULLIGANS IN TOUR WEEK   ·   THAT SHOT STANDS";
        public const string NoMulligansInDrill = "THERE ARE NO MULLIGANS IN A DRILL.";
        public const string NoMulligansThisRound = "THIS ROUND IS PLAYED WITHOUT MULLIGANS.";

        /// <summary>Supplies the seed for the automatic putter.</summary>
        public Func<int> AutoPuttSeed { get; set; }

        /// <summary>Fires when a shot has been taken back.</summary>
        public event Action MulliganTaken;

        /// <summary>Whether the last shot may be taken back now.</summary>
        public bool CanMulligan => hole != null && _canMulligan && !_mulliganLocked && !CourseDrill.IsSelected
            && !IsComputer(_mulliganPlayer) && HouseAllowsMulligan(_mulliganPlayer);

        /// <summary>The house rule on mulligans for this round.</summary>
        public MulliganRule Mulligans { get; set; }

        /// <summary>How many mulligans a player has used so far.</summary>
        public Func<int, int> MulligansUsed { get; set; }

        /// <summary>Fires with the player who took a mulligan.</summary>
        public event Action<int> MulliganCounted;

        /// <summary>
        /// Without a MulligansUsed counter, each player counts as having used none.
        /// </summary>
        private bool HouseAllowsMulligan(int player) =>
            HouseRules.AllowsMulligan(Mulligans, MulligansUsed != null ? MulligansUsed(player) : 0);

        /// <summary>Whether a set-up player is played by the computer.</summary>
        public bool IsComputer(int player) =>
            app != null && app.Settings != null && player >= 0 && player < app.PlayerCount
            && app.Settings.PlayerAt(player).IsComputer;

        /// <summary>True while turns are held, so no turn is passed.</summary>
        public bool TurnsSuspended { get; set; }

        /// <summary>Stops the last shot from being taken back, once the hole's scores have been saved.</summary>
        public void LockMulligan() => _mulliganLocked = true;

        /// <summary>Whether scramble play is on for the hole being played.</summary>
        public bool Scramble { get; set; }
        /// <summary>
        /// Scramble applies only on a hole, with turns not held, and with a team built for the
        /// current player count; a team left over from another count is ignored.
        /// </summary>
        private bool Scrambling => Scramble && hole != null && !TurnsSuspended && _team.PlayerCount == _states.Length;

        /// <summary>Whether alternate-shot play is on for the hole being played.</summary>
        public bool AlternateShot { get; set; }

        /// <summary>Which pairing of players the team formats use.</summary>
        public int TeamPairing { get; set; }

        /// <summary>
        /// Same conditions as Scrambling, for the alternate-shot sides.
        /// </summary>
        private bool Alternating => AlternateShot && hole != null && !TurnsSuspended
            && _sides != null && _sides.PlayerCount == _states.Length;

        /// <summary>Whether shamble play is on for the hole being played.</summary>
        public bool Shamble { get; set; }
        private bool Shambling => Shamble && hole != null && !TurnsSuspended
            && _shamble != null && _shamble.PlayerCount == _states.Length;
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the stroke check qualifies only the Driving
        /// test: a drive was just chosen, or the active player's side is still driving after at
        /// least one stroke.
        /// </summary>
        private bool OnADrive => Shambling && (_driveChosenBy >= 0 || _shamble.Driving(ActiveIndex) && hole.Strokes > 0);

        /// <summary>How many of a player's shots their team has played on from this hole.</summary>
        public int ShotsUsedOnThisHole(int player)
        {
            // Alternate shot and individual play have no shared balls to count, so they return 0.
            if (Scrambling)
                return _team.ShotsUsed(player);
            if (Shambling)
                return _shamble.DriveUsedBy(player);
            return 0;
        }

        /// <summary>The scramble team while scramble is being played, else null.</summary>
        public ScrambleTeam ScrambleShot => Scrambling ? _team : null;

        /// <summary>The alternate-shot sides while alternate shot is being played, else null.</summary>
        public AlternateShotTeams AlternateShotSides => Alternating ? _sides : null;

        /// <summary>The shamble teams while shamble is being played, else null.</summary>
        public ShambleTeams ShambleShot => Shambling ? _shamble : null;

        /// <summary>Whether the team may play on from another of its balls now.</summary>
        public bool CanPlayAnotherBall =>
            (Scrambling && _team.Choices.Count > 1 && _team.NobodyHasPlayed
             || Shambling && _shamble.CanPlayAnother(_shamble.Sides.SideOf(ActiveIndex), IsComputerTest))
            && !_awaitingReady && !_finished
            && (controller == null || !controller.IsBallMoving);

        /// <summary>
        /// Lazily cached IsComputer delegate passed to the shamble teams.
        /// </summary>
        private Predicate<int> IsComputerTest => _isComputer ?? (_isComputer = IsComputer);

        /// <summary>Fires with the player whose ball is about to be put in play.</summary>
        public event Action<int> PlayerActivating;
        /// <summary>Fires when the set-up players or active player changes.</summary>
        public event Action Changed;
        /// <summary>Fires once, when the group round's hole is finished by everyone.</summary>
        public event Action EveryoneHoledOut;
        /// <summary>Fires after a finished shot on a hole has been counted.</summary>
        public event Action<Shot, ShotResult> ShotCounted;

        /// <summary>How many are playing this hole or range session.</summary>
        public int PlayerCount => _states.Length;
        /// <summary>The player whose ball is currently in play.</summary>
        public int ActiveIndex => app != null ? Mathf.Clamp(app.ActivePlayerIndex, 0, Mathf.Max(0, _states.Length - 1)) : 0;
        /// <summary>Whether more than one person is playing this hole or range session.</summary>
        public bool IsMultiplayer => _states.Length > 1;

        /// <summary>Whether everyone has been played out for the hole.</summary>
        public bool AllHoledOut => _finished;

        /// <summary>Whether anyone has started the hole with a swing or drop.</summary>
        public bool AnyoneStarted
        {
            // Goes through StateOf, so the active player's live stroke count is included.
            get
            {
                for (int i = 0; i < _states.Length; i++)
                    if (StateOf(i).Strokes > 0)
                        return true;
                return false;
            }
        }

        /// <summary>A player's nickname, or a generic label when there are no settings.</summary>
        public string NameOf(int player)
        {
            // Falls back to a one-based label: player 0 becomes "Player 1".
            if (app == null || app.Settings == null)
                return "Player " + (player + 1);
            return app.Settings.PlayerAt(player).name;
        }

        /// <summary>A snapshot of where a set-up player's ball has got to (live for whoever is playing).</summary>
        public PlayerHoleState StateOf(int player)
        {
            // An out-of-range player gets a default state rather than an exception.
            if (player < 0 || player >= _states.Length)
                return default;
            // The active player's ball lives in the hole, so it is captured fresh. During a switch
            // the hole may still hold the previous player's ball, so the saved entry is used
            // instead.
            return hole != null && player == ActiveIndex && !_switching ? hole.CaptureState() : _states[player];
        }

        /// <summary>Overwrites a player's saved ball.</summary>
        public void SetState(int player, PlayerHoleState state)
        {
            // Out-of-range players are ignored without a message.
            if (player < 0 || player >= _states.Length)
                return;
            _states[player] = state;
        }

        /// <summary>Puts a set-up player's ball at a state and plays their next shot when the hole is ready.</summary>
        public void Activate(int player, PlayerHoleState state)
        {
            // Clears the hole-end, pending-pass and mulligan flags before switching, so a restored
            // ball starts from a clean turn; the switch is announced only in multiplayer.
            if (player < 0 || player >= _states.Length)
                return;
            _states[player] = state;
            _awaitingReady = false;
            _finished = false;
            _passTurnAt = -1f;
            _canMulligan = false;
            Activate(player, IsMultiplayer);
        }

        /// <summary>
        /// Subscribes to shot, hole and settings events; OnDisable removes the same handlers, so a
        /// disabled component reacts to nothing.
        /// </summary>
        private void OnEnable()
        {
            if (controller != null)
            {
                controller.ShotStarted += HandleShotStarted;
                controller.ShotFinished += HandleShotFinished;
                controller.BallReady += HandleBallReady;
            }
            if (hole != null)
            {
                hole.Restarted += BeginHole;
                hole.DropFinished += HandleDropFinished;
                hole.PickedUpWithoutAStroke += HandlePickedUpWithoutAStroke;
            }
            if (app != null)
                app.SettingsChanged += HandleSettingsChanged;
        }

        private void OnDisable()
        {
            if (controller != null)
            {
                controller.ShotStarted -= HandleShotStarted;
                controller.ShotFinished -= HandleShotFinished;
                controller.BallReady -= HandleBallReady;
            }
            if (hole != null)
            {
                hole.Restarted -= BeginHole;
                hole.DropFinished -= HandleDropFinished;
                hole.PickedUpWithoutAStroke -= HandlePickedUpWithoutAStroke;
            }
            if (app != null)
                app.SettingsChanged -= HandleSettingsChanged;
        }

        /// <summary>
        /// Finds the skills challenge, and on a hole builds the computer-turn and auto-putt
        /// helpers, then sets up the first hole or range session.
        /// </summary>
        private void Start()
        {
            _rangeSkills = FindFirstObjectByType<SkillsChallenge>();
            if (hole != null)
            {
                // The club chooser on this object if there is one, else the first in the scene.
                var clubChoice = GetComponent<ClubSelection>();
                if (clubChoice == null)
                    clubChoice = FindFirstObjectByType<ClubSelection>();
                // Falls back to the first ClubSelection in the scene when this object has none; it
                // may still be null.
                _computers = new ComputerTurns(app, controller, hole, toast, clubChoice);
                // The seed comes from AutoPuttSeed when one is set, else 0; AfterAutoPutt is
                // called back when a putt has been given.
                _autoPutter = new AutoPutter(app, controller, hole, toast, () => AutoPuttSeed?.Invoke() ?? 0, AfterAutoPutt);
            }

            // Later holes start through the hole's Restarted event, which OnEnable wires to
            // BeginHole.
            BeginHole();
        }

        /// <summary>
        /// Disposes the helpers built in Start and drops the references.
        /// </summary>
        private void OnDestroy()
        {
            _computers?.Dispose();
            _computers = null;
            _autoPutter?.Dispose();
            _autoPutter = null;
        }

        private void Update()
        {
            // Unscaled time keeps the delayed turn pass on schedule whatever Time.timeScale is set
            // to.
            if (_passTurnAt >= 0f && Time.unscaledTime >= _passTurnAt)
                PassTurnAfterConcession();
            // Computer turns are held while the hole is over, turns are suspended or a delayed
            // pass is pending.
            _computers?.Tick(_finished || TurnsSuspended || _passTurnAt >= 0f);
            // The auto putter is also held in scramble, alternate shot and while a shamble side
            // plays a drive, where a putt is not a single player's own.
            _autoPutter?.Tick(_finished || TurnsSuspended || _passTurnAt >= 0f || Scrambling || Alternating || OnADrive);

            // Each handled key returns at once, so at most one of mulligan, another ball or
            // unplayable runs per frame, in that order of priority.
            if (hole != null && !GameInput.GameplayKeysBlocked && GameControls.Pressed(GameAction.Mulligan))
            {
                Mulligan();
                return;
            }

            if (hole != null && !GameInput.GameplayKeysBlocked && GameControls.Pressed(GameAction.AnotherBall))
            {
                PlayAnotherBall();
                return;
            }

            if (hole != null && !GameInput.GameplayKeysBlocked && GameControls.Pressed(GameAction.Unplayable))
            {
                DeclareUnplayable();
                return;
            }
            // The manual range pass needs two or more players, no running skills game and a ball
            // at rest.
            if (hole == null && app != null && !GameInput.GameplayKeysBlocked
                && app.PlayerCount >= 2 && !SkillsOwnsMat
                && GameControls.Pressed(GameAction.NextPlayer)
                && (controller == null || !controller.IsBallMoving))
            {
                // Not while the ball is still moving.
                PassRangeTurn();
            }
        }

        private bool SkillsOwnsMat => _rangeSkills != null && _rangeSkills.Game != null;

        /// <summary>
        /// Resets the range counters even when it then returns without passing.
        /// </summary>
        private void PassRangeTurn()
        {
            _rangeShots = 0;
            _rangePassDue = false;
            if (app == null || SkillsOwnsMat)
                return;
            // Walks forward from the active player, wrapping round, and stops at the first human.
            // With 3 players, active 2 and player 0 human: next becomes 0 and the loop breaks. If
            // every other player is a computer, the walk comes back to the active player.
            int next = app.ActivePlayerIndex;
            for (int i = 0; i < app.PlayerCount; i++)
            {
                next = (next + 1) % app.PlayerCount;
                if (!IsComputer(next))
                    break;
            }
            // No human besides the active player: nothing changes and nothing is announced.
            if (next == app.ActivePlayerIndex)
                return;
            app.SetActivePlayer(next);
            Announce(app.ActivePlayerIndex, null);
            Changed?.Invoke();
        }

        /// <summary>Sets every player up on the tee (or the range) and plays the one with the honour.</summary>
        public void BeginHole()
        {
            _rangeShots = 0;
            _rangePassDue = false;
            int count = app != null ? app.PlayerCount : 1;
            // Last-hole scores survive from hole to hole unless the player count has changed.
            if (_lastScores.Length != count)
                _lastScores = new int[count];
            // Every saved ball starts as a default state, so no player has been placed or has any
            // strokes.
            _states = new PlayerHoleState[count];
            // Honours come from the last hole's scores, with the previous order passed in as well.
            _honours = TurnOrder.Honours(_lastScores, _honours);
            _team = new ScrambleTeam(count, _honours);
            _teamBeforeShot = null;
            // Alternate-shot sides are built only on a hole with at least two players, from the
            // pairing and the hole number less one.
            _sides = AlternateShot && hole != null && count >= 2
                ? new AlternateShotTeams(TeamSides.For(RoundFormat.AlternateShot, count, TeamPairing), hole.HoleNumber - 1)
                : null;
            _sidesBeforeShot = null;
            // Shamble teams likewise need a hole and two or more players, and take the new
            // honours.
            _shamble = Shamble && hole != null && count >= 2
                ? new ShambleTeams(TeamSides.For(RoundFormat.Shamble, count, TeamPairing), _honours)
                : null;
            _shambleBeforeShot = null;
            _driveChosenBy = -1;
            _awaitingReady = false;
            _finished = false;
            _passTurnAt = -1f;
            _canMulligan = false;
            _mulliganLocked = false;

            // On the range no ball is resumed: if a computer is active, the first human in index
            // order takes over, and listeners are told.
            if (hole == null)
            {
                if (app != null && IsComputer(app.ActivePlayerIndex))
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (!IsComputer(i))
                        {
                            app.SetActivePlayer(i);
                            break;
                        }
                    }
                }
                Changed?.Invoke();
                return;
            }

            // In alternate shot the sides pick the first player; otherwise the honours decide, or
            // player 0 when there are none. Either way no toast is shown on the tee.
            int first = Alternating ? _sides.NextPlayer(_honours, hole.CupPosition) : -1;
            Activate(first >= 0 ? first : _honours.Length != 0 ? _honours[0] : 0, false);
        }

        /// <summary>The player who will have the honour on the next tee.</summary>
        public int FirstOnNextTee()
        {
            // Works out the next tee's order without storing it; if the saved scores do not match
            // the player count, all-zero scores are used.
            int count = app != null ? app.PlayerCount : 1;
            int[] order = TurnOrder.Honours(_lastScores.Length == count ? _lastScores : new int[count], _honours);
            return order.Length == 0 ? 0 : order[0];
        }

        /// <summary>Keeps this hole's scores for the honours on the next tee.</summary>
        public void RememberScores()
        {
            // Uses StateOf, so the active player's live strokes are taken.
            for (int i = 0; i < _states.Length && i < _lastScores.Length; i++)
                _lastScores[i] = StateOf(i).Strokes;
            // The concession rule below applies only to a two-player hole.
            if (_states.Length != 2 || _lastScores.Length != 2)
                return;
            // A player who conceded the hole counts as having lost it.
            for (int i = 0; i < 2; i++)
            {
                // Example: the conceder has 4 and the other player 5, so the conceder's score
                // becomes max(4, 6) = 6 and the other player gets the honour.
                if (StateOf(i).Ending == HoleEnding.Conceded)
                    _lastScores[i] = Math.Max(_lastScores[i], _lastScores[1 - i] + 1);
            }
        }

        private void HandleSettingsChanged()
        {
            _rangeShots = 0;
            _rangePassDue = false;
            // A settings change that keeps the player count only refreshes listeners.
            if (app == null || app.PlayerCount == _states.Length)
            {
                Changed?.Invoke();
                return;
            }
            // A new player count drops the old scores and honours.
            _lastScores = new int[app.PlayerCount];
            _honours = new int[0];
            if (hole != null)
            {
                // The hole's Restarted event is wired to BeginHole, which then rebuilds the saved
                // balls and team objects.
                hole.Restart();
                return;
            }
            BeginHole();
        }

        private void HandleShotStarted(Shot shot, ShotResult result)
        {
            // Ignored on the range and while Activate is resuming a ball, where the hole's events
            // are not real play.
            if (hole == null || _states.Length == 0 || _switching)
                return;
            // The player and their ball just before this shot, which a mulligan restores.
            _mulliganPlayer = ActiveIndex;
            _mulliganState = hole.CaptureState();
            _canMulligan = true;
            _passTurnAt = -1f;
            // Team-object clones are taken only for the format in play; the others are nulled so a
            // stale clone cannot be restored.
            _teamBeforeShot = Scrambling ? _team.Clone() : null;
            _sidesBeforeShot = Alternating ? _sides.Clone() : null;
            _shambleBeforeShot = Shambling ? _shamble.Clone() : null;
            // Drops are automatic in scramble and while a shamble side is driving, where the team,
            // not the player, owns the ball.
            hole.AutomaticDrops = Scrambling || Shambling && _shamble.Driving(ActiveIndex);
        }

        /// <summary>Why the ball cannot be declared unplayable now: null if it can, empty if there is nothing to say.</summary>
        public string UnplayableRefusal()
        {
            // Empty means a silent refusal and null means allowed; the checks run in this order,
            // so a drill is reported before the team formats and a computer's turn.
            if (hole == null || _states.Length == 0 || _finished)
                return string.Empty;
            if (CourseDrill.IsSelected)
                return "THERE ARE NO DROPS IN A DRILL.";
            if (Scrambling)
                return "THE TEAM PLAYS ITS BEST BALL.";
            if (OnADrive)
                return "THE TEAM PLAYS ITS BEST DRIVE.";
            if (IsComputer(ActiveIndex))
                return "IT'S THE COMPUTER'S TURN.";
            return hole.UnplayableRefusal();
        }

        /// <summary>Whether the ball can be declared unplayable now.</summary>
        public bool CanDeclareUnplayable => UnplayableRefusal() == null;

        /// <summary>Declares the ball unplayable, or says why it cannot be.</summary>
        public bool DeclareUnplayable()
        {
            // Only when the refusal is null does the hole try to declare the ball unplayable and
            // return its own result.
            string refusal = UnplayableRefusal();
            if (refusal == null)
                return hole.DeclareUnplayable();
            if (refusal.Length > 0)
            {
                GolfLog.Info(LogCategory, "No unplayable: " + refusal.ToLowerInvariant());
                if (toast != null)
                    toast.Show("Unplayable", refusal, 2.4f, false, null);
            }
            return false;
        }

        /// <summary>Takes the last shot back, or says why it stands.</summary>
        public bool Mulligan()
        {
            // The refusals are checked in a fixed order (drill, event entry, computer's shot,
            // saved hole, house rule), and each logs and toasts its own reason.
            if (hole != null && CourseDrill.IsSelected)
            {
                GolfLog.Info(LogCategory, "No mulligan: this is a drill, so the ball stands.");
                if (toast != null)
                    toast.Show("No mulligan", NoMulligansInDrill, 2.4f, false, null);
                return false;
            }
            // A round recorded against a tournament id is an event entry.
            if (hole != null && !string.IsNullOrEmpty(RoundRecorder.SelectedTournamentId))
            {
                GolfLog.Info(LogCategory, "No mulligan: this round is an event entry, so the shot stands.");
                if (toast != null)
                    toast.Show("No mulligan", NoMulligansInEvent, 2.4f, false, null);
                return false;
            }
            if (hole != null && _canMulligan && IsComputer(_mulliganPlayer))
            {
                GolfLog.Info(LogCategory, "No mulligan: the last shot was a computer's, so it stands.");
                if (toast != null)
                    toast.Show("No mulligan", NoMulligansForComputers, 2.4f, false, null);
                return false;
            }
            if (hole != null && _canMulligan && _mulliganLocked)
            {
                GolfLog.Info(LogCategory, "No mulligan: this hole's scores have been saved, so the shot stands.");
                if (toast != null)
                    toast.Show("No mulligan", "THIS HOLE IS SAVED   ·   THAT SHOT STANDS", 2.4f, false, null);
                return false;
            }
            // With the rule off, the round-wide text is shown; otherwise the nine's mulligan is
            // gone, naming the player only in multiplayer.
            if (hole != null && _canMulligan && !HouseAllowsMulligan(_mulliganPlayer))
            {
                string why = Mulligans == MulliganRule.Off
                    ? NoMulligansThisRound
                    : NinesMulliganUsed(IsMultiplayer ? NameOf(_mulliganPlayer) : null);
                GolfLog.Info(LogCategory, "No mulligan: " + why.ToLowerInvariant());
                if (toast != null)
                    toast.Show("No mulligan", why, 2.4f, false, null);
                return false;
            }
            // The final guard also covers the range, a shot not yet taken and a player index that
            // is out of range.
            if (!CanMulligan || _mulliganPlayer < 0 || _mulliganPlayer >= _states.Length)
                return false;

            // Clears the hole-end and turn flags before anything is restored, so the replayed shot
            // starts a normal turn.
            _canMulligan = false;
            _awaitingReady = false;
            _finished = false;
            // Puts the scramble team back as it was before the shot and copies its balls into
            // every player's saved state.
            if (Scrambling && _teamBeforeShot != null)
            {
                _team = _teamBeforeShot;
                _teamBeforeShot = null;
                ShowTheTeamsBall();
            }
            if (Alternating && _sidesBeforeShot != null)
            {
                _sides = _sidesBeforeShot;
                _sidesBeforeShot = null;
                ShowTheSidesBalls();
            }
            // The shamble teams are rebuilt by TakenBack from the pre-shot clone, the player and
            // the current teams; any drive choice is dropped.
            if (Shambling && _shambleBeforeShot != null)
            {
                _shamble = _shambleBeforeShot.TakenBack(_mulliganPlayer, _shamble);
                _shambleBeforeShot = null;
                _driveChosenBy = -1;
                ShowTheShambleBalls();
            }
            // The player's own ball goes back to its pre-shot state; this comes after the team
            // restores, which overwrite every entry.
            _states[_mulliganPlayer] = _mulliganState;
            _passTurnAt = -1f;
            // Takes the shot out of the session statistics, when a recorder is set.
            if (recorder != null)
                recorder.TakeBackLastShot();
            MulliganCounted?.Invoke(_mulliganPlayer);
            MulliganTaken?.Invoke();
            // Resumes the hole at the restored ball without announcing a turn change.
            Activate(_mulliganPlayer, false);
            GolfLog.Info(LogCategory, NameOf(_mulliganPlayer) + " takes a mulligan: back to " + _mulliganState.Strokes + " strokes.");
            if (toast != null)
            {
                // Under one mulligan per nine, the player is told none are left this nine.
                string noneLeft = Mulligans == MulliganRule.OnePerNine ? "   ·   NONE LEFT THIS NINE" : string.Empty;
                toast.Show("Mulligan",
                    (IsMultiplayer ? NameOf(_mulliganPlayer).ToUpperInvariant() + "   ·   " : string.Empty)
                    + "THAT ONE DID NOT COUNT   ·   PLAY IT AGAIN" + noneLeft, 2.8f, false, null);
            }
            return true;
        }

        /// <summary>The message for a nine's mulligan already used, naming the player if given.</summary>
        public static string NinesMulliganUsed(string name)
        {
            // A null or blank name gives the generic message; " Player 2 " gives "PLAYER 2 HAS
            // USED THIS NINE'S MULLIGAN."
            if (string.IsNullOrWhiteSpace(name))
                return "THIS NINE'S MULLIGAN HAS BEEN USED.";
            return name.Trim().ToUpperInvariant() + " HAS USED THIS NINE'S MULLIGAN.";
        }

        /// <summary>Whether putts may be conceded.</summary>
        public bool PuttConcessions { get; set; }

        /// <summary>Whether holes may be conceded.</summary>
        public bool HoleConcessions { get; set; }

        /// <summary>The sides in a match, if any; only the other side can concede to a player.</summary>
        public TeamSides MatchSides { get; set; }

        /// <summary>The highest score a player can be given on a hole conceded to them.</summary>
        public Func<int, int> MaxScoreOf { get; set; }

        private double HandicapOf(int player)
        {
            // With no settings, or an out-of-range player, a playing handicap of 18 is assumed.
            if (app == null || app.Settings == null || player < 0 || player >= app.PlayerCount)
                return 18d;
            return app.Settings.PlayerAt(player).PlayingHandicap;
        }

        private bool APersonCanConcedeTo(int player)
        {
            // With match sides, opponents are players on another side, and players without a side
            // are skipped. Without sides, or when the player has none, everyone else is an
            // opponent. Example: sides 0, 0, 1, 1 and player 0 gives players 2 and 3.
            TeamSides sides = MatchSides;
            int side = sides != null ? sides.SideOf(player) : -1;
            for (int i = 0; i < _states.Length; i++)
            {
                bool opponent = side >= 0 ? sides.SideOf(i) >= 0 && sides.SideOf(i) != side : i != player;
                // A concession needs at least one human opponent; computers never give one.
                if (opponent && !IsComputer(i))
                    return true;
            }
            return false;
        }

        /// <summary>Why the putt cannot be conceded now: null if it can, empty if there is nothing to say.</summary>
        public string ConcedePuttRefusal()
        {
            // These refusals are silent: concessions off, hole over, fewer than two players, a
            // pass pending or a team drive in play.
            if (hole == null || !PuttConcessions || _finished || TurnsSuspended || _states.Length < 2
                || _passTurnAt >= 0f || OnADrive)
                return string.Empty;
            // Also silent while the ball moves, the ball is holed or in relief, before the first
            // stroke, or with no human opponent.
            if (controller != null && controller.IsBallMoving || hole.IsHoledOut || hole.ReliefPending
                || hole.DropInProgress || hole.Strokes < 1 || !APersonCanConcedeTo(ActiveIndex))
                return string.Empty;
            // Off the green is the only refusal that has a message.
            if (!hole.OnThisGreen)
                return "ONLY A PUTT ON THE GREEN CAN BE CONCEDED.";
            return null;
        }

        /// <summary>Whether the active player's putt can be conceded now.</summary>
        public bool CanConcedePutt => ConcedePuttRefusal() == null;

        /// <summary>Gives the active player their next putt, or says why it cannot be given.</summary>
        public bool ConcedePutt()
        {
            string refusal = ConcedePuttRefusal();
            if (refusal != null)
            {
                Refuse("No concession", refusal);
                return false;
            }
            // The player is taken before anything changes, and computer turns are cancelled so
            // none starts during the concession.
            int player = ActiveIndex;
            _computers?.Cancel();
            // If the hole gives no stroke, nothing changes and no message is shown.
            if (!hole.GiveNextStroke())
                return false;
            _canMulligan = false;
            // Saves the ball holed with the given stroke, and passes it to the shamble side when
            // it is the player's own ball.
            _states[player] = hole.CaptureState();
            OwnBallMoved();
            GolfLog.Info(LogCategory, NameOf(player) + "'s putt is conceded: in for " + _states[player].Strokes + ".");
            if (toast != null)
                toast.Show("Putt conceded", NameOf(player).ToUpperInvariant() + " IS IN FOR " + _states[player].Strokes + ".", 2.8f, true, null);
            AfterConcession();
            return true;
        }

        /// <summary>Why the hole cannot be conceded now: null if it can, empty if there is nothing to say.</summary>
        public string ConcedeHoleRefusal()
        {
            // A hole can be conceded only between exactly two players, so the other player is
            // always 1 minus the active one.
            if (hole == null || !HoleConcessions || _finished || TurnsSuspended || _states.Length != 2 || _passTurnAt >= 0f)
                return string.Empty;
            // Silent while the ball moves, after holing out, during a drop or on a computer's
            // turn.
            if (controller != null && controller.IsBallMoving || hole.IsHoledOut || hole.DropInProgress || IsComputer(ActiveIndex))
                return string.Empty;
            // Each player not already holed out must have teed off; a player who is holed out
            // counts even with no strokes.
            for (int i = 0; i < _states.Length; i++)
            {
                PlayerHoleState state = StateOf(i);
                if (!state.HoledOut && state.Strokes < 1)
                    return "BOTH PLAYERS TEE OFF BEFORE A HOLE CAN BE CONCEDED.";
            }
            return null;
        }

        /// <summary>Whether the active player can concede the hole now.</summary>
        public bool CanConcedeHole => ConcedeHoleRefusal() == null;

        /// <summary>The number of the hole being played, or 0 on the range.</summary>
        public int HoleNumber => hole != null ? hole.HoleNumber : 0;

        /// <summary>The active player concedes the hole to the other, or is told why they cannot.</summary>
        public bool ConcedeHole()
        {
            string refusal = ConcedeHoleRefusal();
            if (refusal != null)
            {
                Refuse("No concession", refusal);
                return false;
            }
            int player = ActiveIndex;
            int other = 1 - player;
            _computers?.Cancel();
            // The conceder's handicap goes to the hole; if it does not accept the concession,
            // nothing changes.
            if (!hole.ConcedeHole(HandicapOf(player)))
                return false;
            _canMulligan = false;
            _states[player] = hole.CaptureState();
            PlayerHoleState winner = _states[other];
            // A winner still playing is marked holed out with the hole's likely score for their
            // handicap, capped by MaxScoreOf (0 when none is set), and cannot tee again.
            if (!winner.HoledOut)
            {
                winner.Strokes = hole.LikelyScore(winner, HandicapOf(other), MaxScoreOf != null ? MaxScoreOf(other) : 0);
                winner.HoledOut = true;
                winner.Ending = HoleEnding.Given;
                winner.TeeAgain = false;
                _states[other] = winner;
            }
            string number = hole.HoleNumber.ToString(CultureInfo.InvariantCulture);
            GolfLog.Info(LogCategory, NameOf(player) + " concedes hole " + number + " to " + NameOf(other) + ".");
            if (toast != null)
                toast.Show("Hole conceded", NameOf(player).ToUpperInvariant() + " CONCEDES HOLE " + number + " TO " + NameOf(other).ToUpperInvariant() + ".", 3.2f, false, null);
            AfterConcession();
            return true;
        }

        /// <summary>
        /// Picking up without a stroke is handled like a concession: the ball is saved, synced to
        /// the team object and the turn passes later.
        /// </summary>
        private void HandlePickedUpWithoutAStroke()
        {
            if (hole == null || _switching || _states.Length == 0)
                return;
            _states[ActiveIndex] = hole.CaptureState();
            if (Alternating)
            {
                _sides.Moved(ActiveIndex, _states[ActiveIndex]);
                ShowTheSidesBalls();
            }
            OwnBallMoved();
            AfterConcession();
        }

        private void OwnBallMoved()
        {
            // Only the player's own shamble ball is written back; while a drive is played, the
            // ball belongs to the side's drive.
            if (Shambling && !OnADrive)
                _shamble.Moved(ActiveIndex, _states[ActiveIndex]);
        }

        private void AfterConcession()
        {
            _awaitingReady = false;
            // When everyone is in, the hole ends at once; otherwise the turn passes 0.9 + 0.3 =
            // 1.2 seconds later through Update.
            if (EveryoneIn())
            {
                _finished = true;
                _passTurnAt = -1f;
                RememberScores();
                EveryoneHoledOut?.Invoke();
            }
            else
            {
                _passTurnAt = Time.unscaledTime + 0.9f + 0.3f;
            }
            Changed?.Invoke();
        }

        private void PassTurnAfterConcession()
        {
            // Clears the deadline first so the pass runs once, even when it then returns.
            _passTurnAt = -1f;
            if (hole == null || _finished || TurnsSuspended || _switching)
                return;
            // Re-captures the active ball, since it may have changed since the concession.
            _states[ActiveIndex] = hole.CaptureState();
            OwnBallMoved();
            if (EveryoneIn())
            {
                _finished = true;
                RememberScores();
                EveryoneHoledOut?.Invoke();
                Changed?.Invoke();
                return;
            }
            // In alternate shot the sides choose; the same player gets no new setup.
            if (Alternating)
            {
                int nextOnSide = _sides.NextPlayer(_honours, hole.CupPosition);
                if (nextOnSide >= 0 && nextOnSide != ActiveIndex)
                    Activate(nextOnSide, true);
                return;
            }
            // Otherwise the turn goes to whoever TurnOrder.Next picks from the saved balls, the
            // honours and the cup.
            int next = TurnOrder.Next(_states, _honours, hole.CupPosition);
            if (next >= 0 && next != ActiveIndex)
            {
                Activate(next, true);
                return;
            }
            // The same player plays on: the shot controller only sets up again.
            if (next == ActiveIndex && controller != null)
                controller.SetUpAgain();
        }

        private void AfterAutoPutt(float seconds)
        {
            if (hole == null || _states.Length == 0)
                return;
            _states[ActiveIndex] = hole.CaptureState();
            OwnBallMoved();
            _awaitingReady = false;
            // The pass waits for the putt to finish plus 1.4 seconds; for example, a 2.5 second
            // putt passes at now + 3.9 s, and a negative duration counts as 0.
            _passTurnAt = Time.unscaledTime + Mathf.Max(0f, seconds) + 1.4f;
            Changed?.Invoke();
        }

        private void Refuse(string title, string why)
        {
            // A null or empty reason means a silent refusal.
            if (string.IsNullOrEmpty(why))
                return;
            GolfLog.Info(LogCategory, title + ": " + why.ToLowerInvariant());
            if (toast != null)
                toast.Show(title, why, 2.4f, false, null);
        }

        private void HandleShotFinished(Shot shot, ShotResult result)
        {
            // Range counting is skipped while a skills game owns the mat or turns are held.
            if (hole == null && app != null && !SkillsOwnsMat && !TurnsSuspended)
            {
                int perTurn = app.Settings.rangeShotsPerTurn;
                // The count rises only when a quota is set, by short-circuit: with 3 per turn,
                // shots 1 and 2 leave the pass off and shot 3 sets it.
                _rangePassDue = perTurn > 0 && ++_rangeShots >= perTurn;
            }
            if (hole == null || _states.Length == 0)
                return;

            int player = ActiveIndex;
            _states[player] = hole.CaptureState();
            // When Played reports a change in the team's ball, every saved ball is overwritten
            // with the team's.
            if (Scrambling && _team.Played(player, _states[player], hole.CupPosition))
                ShowTheTeamsBall();
            if (Alternating)
            {
                _sides.Played(player, _states[player]);
                ShowTheSidesBalls();
            }
            if (Shambling)
            {
                // Played returning true means a drive has been chosen; the side is recorded so the
                // next BallReady plays from it.
                if (_shamble.Played(player, _states[player], hole.CupPosition))
                    _driveChosenBy = _shamble.Sides.SideOf(player);
                ShowTheShambleBalls();
                // The team's drive may be a partner's ball that is already in: this player's live
                // ball, which StateOf reads, is put where the saved one is, as Activate does.
                if (_states[player].HoledOut && !hole.IsHoledOut)
                    hole.ResumeState(_states[player]);
            }
            // The turn passes at the next BallReady, unless turns are held.
            _awaitingReady = !TurnsSuspended;
            // Listeners hear of the shot before the hole is checked for completion.
            ShotCounted?.Invoke(shot, result);
            if (!TurnsSuspended && EveryoneIn())
            {
                _awaitingReady = false;
                _finished = true;
                RememberScores();
                EveryoneHoledOut?.Invoke();
            }
            Changed?.Invoke();
        }

        private void HandleBallReady()
        {
            // While a skills game runs, range counters are reset and no turn passes.
            if (hole == null && SkillsOwnsMat)
            {
                _rangeShots = 0;
                _rangePassDue = false;
                return;
            }
            // The range turn passes only once the ball is ready after the quota shot.
            if (hole == null && _rangePassDue && !TurnsSuspended)
            {
                PassRangeTurn();
                return;
            }
            if (!_awaitingReady || _switching || hole == null || _finished || TurnsSuspended)
                return;
            // Waits through relief and drops; HandleDropFinished calls this again when the drop is
            // done.
            if (hole.ReliefPending || hole.DropInProgress)
                return;

            // Cleared before switching, so one BallReady passes the turn at most once.
            _awaitingReady = false;
            int current = ActiveIndex;
            // Scramble: the team names the next player. On the team's first ball the choice is
            // announced as the team's ball, not as a plain turn.
            if (Scrambling)
            {
                int nextToPlay = _team.NextToPlay;
                bool firstBall = _team.NobodyHasPlayed;
                if (nextToPlay < 0)
                    return;
                Activate(nextToPlay, !firstBall);
                if (firstBall)
                    AnnounceTeamBall(nextToPlay);
                return;
            }
            if (Alternating)
            {
                int nextOnSide = _sides.NextPlayer(_honours, hole.CupPosition);
                if (nextOnSide >= 0 && nextOnSide != current)
                    Activate(nextOnSide, true);
                return;
            }
            // Shamble: the recorded drive side is used up here. When no drive is chosen and the
            // player is on their own ball, that ball is saved to the team first.
            if (Shambling)
            {
                int driveSide = _driveChosenBy;
                _driveChosenBy = -1;
                if (driveSide < 0 && _shamble.OnOwnBall(current))
                {
                    _states[current] = hole.CaptureState();
                    _shamble.Moved(current, _states[current]);
                }
                int nextShambler = _shamble.NextPlayer(_honours, hole.CupPosition);
                if (nextShambler < 0)
                    return;
                // A chosen drive still in play: the next player resumes from it without the usual
                // toast, and the drive is announced instead.
                if (driveSide >= 0 && !_shamble.DriveOf(driveSide).HoledOut)
                {
                    Activate(nextShambler, false);
                    AnnounceDrive(driveSide, nextShambler);
                    return;
                }
                // Otherwise a switch is needed only for a different player, or when a chosen drive
                // was already holed.
                if (nextShambler != current || driveSide >= 0)
                    Activate(nextShambler, true);
                return;
            }
            // Individual play: the active ball is saved before TurnOrder.Next compares all saved
            // balls.
            _states[current] = hole.CaptureState();
            int next = TurnOrder.Next(_states, _honours, hole.CupPosition);
            if (next >= 0 && next != current)
                Activate(next, true);
        }

        private void HandleDropFinished()
        {
            if (hole == null || _switching || _states.Length == 0)
                return;
            // In scramble or on a drive, the dropped ball belongs to the team object, so the
            // player's saved state is not overwritten.
            if (!Scrambling && !OnADrive)
                _states[ActiveIndex] = hole.CaptureState();
            OwnBallMoved();
            if (Alternating)
            {
                _sides.Moved(ActiveIndex, _states[ActiveIndex]);
                ShowTheSidesBalls();
            }
            // HandleBallReady returned early while the drop was in progress, so it runs now that
            // the drop has finished.
            HandleBallReady();
            Changed?.Invoke();
        }

        /// <summary>Has the team play on from another of its balls (or drives) instead.</summary>
        public bool PlayAnotherBall()
        {
            // CanPlayAnotherBall covers the format, the choices left, a pending ready and a moving
            // ball.
            if (!CanPlayAnotherBall)
                return false;
            // Shamble: the active player's side switches drive, and the next player resumes
            // without the usual toast; the active player is used when none is named.
            if (Shambling)
            {
                int side = _shamble.Sides.SideOf(ActiveIndex);
                if (!_shamble.PlayAnother(side))
                    return false;
                ShowTheShambleBalls();
                int nextShambler = _shamble.NextPlayer(_honours, hole.CupPosition);
                Activate(nextShambler >= 0 ? nextShambler : ActiveIndex, false);
                AnnounceDrive(side, ActiveIndex);
                return true;
            }
            // Scramble: the team switches ball, and the next player, or the active one if none is
            // named, plays from it.
            if (!_team.PlayAnother())
                return false;
            int next = _team.NextToPlay;
            ShowTheTeamsBall();
            Activate(next >= 0 ? next : ActiveIndex, false);
            AnnounceTeamBall(ActiveIndex);
            return true;
        }

        private void ShowTheTeamsBall()
        {
            // Overwrites every player's saved ball with the scramble team's view of it.
            for (int i = 0; i < _states.Length; i++)
                _states[i] = _team.StateOf(i);
        }

        /// <summary>
        /// Overwrites every player's saved ball with the shamble teams' view of it.
        /// </summary>
        private void ShowTheShambleBalls()
        {
            for (int i = 0; i < _states.Length; i++)
                _states[i] = _shamble.StateOf(i);
        }

        private void AnnounceDrive(int side, int first)
        {
            // Nothing is announced while the side has no drive owner.
            int owner = _shamble.DriveOwner(side);
            if (owner < 0)
                return;
            int choices = _shamble.ChoiceCount(side);
            // "Team N" is one-based and used only when there is more than one side.
            string team = _shamble.Sides.SideCount > 1 ? "Team " + (side + 1) : "The team";
            GolfLog.Info(LogCategory, team + " plays on from " + NameOf(owner) + "'s drive (" + choices
                + (choices == 1 ? " drive" : " drives") + " to choose from); " + NameOf(first) + " to play.");
            if (toast == null || !IsMultiplayer)
                return;
            DistanceUnit units = app != null && app.Settings != null ? app.Settings.units : default;
            PlayerHoleState state = first < 0 || first >= _states.Length ? default : _states[first];
            // A player not yet placed with no strokes is on the tee; otherwise the hole's distance
            // to the pin is shown in the set units.
            string detail = NameOf(first).ToUpperInvariant() + " TO PLAY   ·   "
                + (state.Strokes == 0 && !state.Placed
                    ? "ON THE TEE"
                    : UnitFormat.Distance(hole.DistanceToPin, units, 0).ToUpperInvariant() + " TO THE PIN");
            // The another-ball hint appears only when the side may switch drive and the player to
            // play is on that side.
            if (_shamble.CanPlayAnother(side, IsComputerTest) && _shamble.Sides.SideOf(first) == side)
                detail += "   ·   O: ANOTHER BALL";
            toast.Show(NameOf(owner).ToUpperInvariant() + "'S DRIVE", detail, 3.2f, false, null);
        }

        private void ShowTheSidesBalls()
        {
            // Overwrites every player's saved ball with the alternate-shot sides' view of it.
            for (int i = 0; i < _states.Length; i++)
                _states[i] = _sides.StateOf(i);
        }

        private void AnnounceTeamBall(int first)
        {
            // Nothing is announced before the team has chosen a ball.
            int chosen = _team.Chosen;
            if (chosen < 0)
                return;
            int choices = _team.Choices.Count;
            GolfLog.Info(LogCategory, "The team plays on from " + NameOf(chosen) + "'s ball (" + choices
                + (choices == 1 ? " ball" : " balls") + " to choose from); " + NameOf(first) + " to play.");
            if (toast == null || !IsMultiplayer)
                return;
            DistanceUnit units = app != null && app.Settings != null ? app.Settings.units : default;
            string detail = NameOf(first).ToUpperInvariant() + " TO PLAY   ·   "
                + UnitFormat.Distance(hole.DistanceToPin, units, 0).ToUpperInvariant() + " TO THE PIN";
            // The hint is added only when there is a choice and the action has a key label.
            string key = KeyCaps.Now(GameAction.AnotherBall);
            if (choices > 1 && key.Length > 0)
                detail = detail + "   ·   " + key + ": ANOTHER BALL";
            toast.Show(NameOf(chosen).ToUpperInvariant() + "'S BALL", detail, 3.2f, false, null);
        }

        private bool EveryoneIn()
        {
            // Reads the saved balls, not StateOf, so callers save the active ball first; with no
            // players this is true.
            foreach (var state in _states)
                if (!state.HoledOut)
                    return false;
            return true;
        }

        private void Activate(int player, bool announce)
        {
            // Cancels pending computer and auto-putt actions so they cannot act for the previous
            // player.
            if (hole == null || player < 0 || player >= _states.Length)
                return;
            _computers?.Cancel();
            _autoPutter?.Cancel();
            // The flag is cleared in finally, so a throwing PlayerActivating handler or resume
            // does not leave every handler blocked.
            _switching = true;
            try
            {
                // The active player is set before the resume, so listeners and the hole see the
                // new player.
                app.SetActivePlayer(player);
                PlayerActivating?.Invoke(player);
                hole.ResumeState(_states[player]);
            }
            finally
            {
                _switching = false;
            }
            if (announce && IsMultiplayer)
                Announce(player, hole);
            Changed?.Invoke();
        }

        private void Announce(int player, HoleController onHole)
        {
            GolfLog.Info(LogCategory, NameOf(player) + " to play.");
            if (toast == null)
                return;
            // The range gets a fixed text; on a hole the detail depends on the saved ball.
            string detail = onHole == null ? "YOUR TURN ON THE RANGE" : null;
            if (onHole != null)
            {
                PlayerHoleState state = _states[player];
                DistanceUnit units = app != null && app.Settings != null ? app.Settings.units : default;
                // Example: 2 strokes gives "PLAYING 3" and the distance, or "FROM THE TEE" when
                // the player must tee again.
                detail = state.Strokes == 0 && !state.Placed
                    ? "ON THE TEE"
                    : "PLAYING " + (state.Strokes + 1) + "   ·   "
                      + (state.TeeAgain ? "FROM THE TEE" : UnitFormat.Distance(onHole.DistanceToPin, units, 0).ToUpperInvariant() + " TO THE PIN");
            }
            // A non-empty player title goes in front of the detail.
            string title = app != null && app.Settings != null ? app.Settings.PlayerAt(player).Title : string.Empty;
            if (title.Length > 0)
                detail = string.IsNullOrEmpty(detail) ? title : title + "   ·   " + detail;
            // The header is one-based: player 0 shows as "PLAYER 1".
            toast.Show("PLAYER " + (player + 1) + " · " + NameOf(player).ToUpperInvariant() + " TO PLAY", detail, 4f, false, null);
        }
    }
}
