/*
 * Draws the round's scorecard into a UI Toolkit document and decides when it is up: after a delay
 * once a hole is completed, while the scorecard key peeks it mid-hole, and again after a replay or
 * highlight reel that covered it. OnEnable finds the named elements, builds the button lane, tees
 * line and note label, and subscribes to course, recorder and reel events; OnDisable unsubscribes
 * from them. Every redraw goes through Show, which rebuilds the title, subtitle, rows, footer,
 * buttons, notes and end-of-round summary from the course's Scorecard. Show records in
 * _shownFinished whether it drew a finished-hole card, so later redraws keep that mode. Update
 * drains queued upload toasts, fires the delayed show and drives the peek, while the public static
 * helpers format single cells, lines and labels without touching the panel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LannoRex.Cloud;
using LannoRex.Core;
using LannoRex.Physics;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// Unity adds a UIDocument alongside this component; OnEnable and the summary both read its
    /// rootVisualElement.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class ScorecardPanel : MonoBehaviour
    {
        /// <summary>
        /// The holes a card prints, as the half-open span Start to End, together with the number of
        /// nine-hole sum columns and the total column's head. ColumnsOf builds it and BuildRows
        /// reads it.
        /// </summary>
        public readonly struct CardColumns
        {
            public CardColumns(int start, int end, int blocks, string total)
            {
                Start = start;
                End = end;
                Blocks = blocks;
                Total = total;
            }

            public int Start { get; }
            public int End { get; }
            public int Blocks { get; }
            public string Total { get; }
        }

        /// <summary>
        /// Most of the panel depends on this: when it is unset, OnEnable skips the course
        /// subscriptions, the button lane, the tees line and the note, and Update returns right
        /// after the toasts.
        /// </summary>
        [SerializeField] CoursePlayer course;
        /// <summary>
        /// Supplies par, strokes and pick-up state for the hole-out title; when it is null, Show
        /// uses the course-name title even for a finished hole.
        /// </summary>
        [SerializeField] HoleController hole;

        /// <summary>
        /// HandleHoleCompleted clamps a negative value to zero, and Update also waits while
        /// HoleOutMoment.Busy is set, so the card can come up later than this.
        /// </summary>
        [Tooltip("Seconds after the ball drops before the card comes up (the hole-out banner has the screen first).")]
        [SerializeField] float delaySeconds = 1.6f;

        /// <summary>
        /// Start fills this in with the first RoundRecorder in the scene when it is empty and a
        /// course is set.
        /// </summary>
        [Tooltip("Optional: what becomes of each player's round in the cloud. Found in the scene when not set.")]
        [SerializeField] RoundRecorder recorder;

        /// <summary>
        /// Toast lines queued by HandleUploaded in arrival order and shown one at a time by
        /// ShowNextToast; emptied on disable or when no HudToast can be found.
        /// </summary>
        readonly Queue<ToastLine> _toasts = new Queue<ToastLine>();
        /// <summary>
        /// Unscaled time at which Update shows the finished-hole card; -1 means nothing is pending.
        /// Hide resets it, so a hole rebuilt before the delay runs out never shows a stale card.
        /// </summary>
        float _showAt = -1f;

        /// <summary>
        /// The panel's visibility rests on this class alone: IsShown reads it, Show removes it and
        /// Hide adds it.
        /// </summary>
        const string HiddenClass = "scorecard--hidden";

        VisualElement _panel;
        Label _title;
        Label _subtitle;
        VisualElement _rows;
        Label _total;
        Button _next;
        Button _changeTees;
        Button _again;
        Button _hitAgain;
        VisualElement _buttons;
        VisualElement _teesLine;
        Label _note;
        /// <summary>
        /// The recorder whose StatusChanged event is subscribed; Listen keeps at most one such
        /// subscription at a time.
        /// </summary>
        RoundRecorder _listening;
        HudToast _toast;
        /// <summary>
        /// Hold-and-tap state for peeking at the card mid-hole with the scorecard key.
        /// </summary>
        readonly CardPeek _peek = new CardPeek();
        /// <summary>
        /// Cached result of CardPeek.TapKeeps, recomputed only when the prompt version moves past
        /// _tapKeepsVersion.
        /// </summary>
        bool _tapKeeps;
        int _tapKeepsVersion = -1;
        /// <summary>
        /// The GameControls.PromptVersion at the last Show; Update redraws when it differs so key
        /// tags follow remapped bindings.
        /// </summary>
        int _namedAtVersion = -1;
        /// <summary>
        /// Whether the last Show drew a finished-hole card with its buttons (true) or a mid-hole
        /// peek (false); redraws pass it back to Show to keep the same mode.
        /// </summary>
        bool _shownFinished;

        /// <summary>
        /// The shot controller whose replay and shot events are subscribed; WatchReplays swaps it.
        /// </summary>
        ShotController _shots;
        /// <summary>
        /// Set when a replay hid a finished-hole card, so HandleReplayFinished knows to bring it
        /// back.
        /// </summary>
        bool _awayForReplay;

        // The end-of-round summary, opened over this card.
        RoundSummaryView _summary;

        /// <summary>True while the summary is showing over the card.</summary>
        public bool SummaryShowing => _summary != null && _summary.IsShowing;

        /// <summary>
        /// True while the summary offers the highlight reel, so the replay key plays the reel from here.
        /// </summary>
        public static bool ReplayPlaysHighlights { get; private set; }

        /// <summary>The highlights button's label, tagged with the replay key.</summary>
        public static string HighlightsButtonText() =>
            KeyCaps.Tagged("HIGHLIGHTS", GameAction.Replay);

        public const int MostStatsLines = 2;

        /// <summary>The fixed text of the practice round's Play Again button.</summary>
        public const string PlayItAgain = "PLAY IT AGAIN";

        /// <summary>The practice round's headline.</summary>
        public const string PracticeHoledOut = "HOLED OUT";

        /// <summary>Most dots one cell ever carries.</summary>
        public const int MostStrokeDots = 3;

        /// <summary>The received-stroke marker.</summary>
        public const char StrokeDot = '•';

        /// <summary>What a scramble's one shared line is for.</summary>
        public const string ScrambleNote = "A SCRAMBLE IS THE TEAM'S SCORE, SO IT IS NOT SAVED AS ANYBODY'S OWN ROUND.";

        /// <summary>What an alternate-shot card's one shared line is for.</summary>
        public const string AlternateShotNote = "ALTERNATE SHOT IS THE TEAM'S SCORE, SO IT IS NOT SAVED AS ANYBODY'S OWN ROUND.";

        /// <summary>What a shamble's one shared line is for.</summary>
        public const string ShambleNote = "A SHAMBLE PLAYS THE TEAM'S BEST DRIVE, SO IT IS NOT SAVED AS ANYBODY'S OWN ROUND.";

        /// <summary>What the practice round's one shared line says.</summary>
        public const string PracticeNote = "ONE HOLE IS PRACTICE, SO IT IS NOT SAVED.";

        /// <summary>
        /// Looks the elements up by name on each enable. A null root returns before anything is
        /// subscribed, static events included.
        /// </summary>
        void OnEnable()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            if (root == null)
            {
                return;
            }
            _panel = root.Q<VisualElement>("scorecard");
            _title = root.Q<Label>("scorecard-title");
            _subtitle = root.Q<Label>("scorecard-subtitle");
            _rows = root.Q<VisualElement>("scorecard-rows");
            _total = root.Q<Label>("scorecard-total");
            _next = root.Q<Button>("scorecard-next");
            if (_next != null)
            {
                // Paired with the removal in OnDisable, so repeated enables do not stack handlers.
                _next.clicked += HandleNext;
            }

            if (course != null)
            {
                // A completed hole only schedules the card; building or reopening a hole takes it
                // down, which also cancels a pending show.
                course.HoleCompleted += HandleHoleCompleted;
                course.HoleBuilt += Hide;
                course.HoleReopened += Hide;
                course.TeesChanged += HandleTeesChanged;
                if (_summary == null)
                {
                    // Created once and rebound to the current root on each enable, so its
                    // callbacks survive a disable and enable.
                    _summary = new RoundSummaryView(AnotherCourse, OpenMenu, PlayHighlights);
                }
                _summary.Bind(root);

                if (_total != null)
                {
                    // Added on every enable; adding a class already in the list has no further
                    // effect.
                    _total.AddToClassList("scorecard-total--note");
                }

                // The buttons live in one lane so both can appear, or only the next one.
                if (_buttons == null || _buttons.panel == null)
                {
                    // Built only when the next button sits in a parent; a lane that is no longer
                    // attached to a panel (panel is null) is built again.
                    if (_next != null && _next.parent != null)
                    {
                        _buttons = new VisualElement { name = "scorecard-buttons" };
                        _buttons.AddToClassList("scorecard-buttons");
                        // Inserting at the next button's index puts the lane where that button
                        // was; the Add at the end moves the button into the lane as its last
                        // child.
                        _next.parent.Insert(_next.parent.IndexOf(_next), _buttons);
                        // Each extra button starts hidden; Show alone decides which of them
                        // appear.
                        _changeTees = new Button(OpenTeePicker) { name = "scorecard-tees-button", text = "CHANGE TEES", focusable = false };
                        _changeTees.AddToClassList("menu-button");
                        _changeTees.AddToClassList("scorecard-change-tees");
                        _changeTees.style.display = DisplayStyle.None;
                        _buttons.Add(_changeTees);

                        _hitAgain = new Button(HandleHitAgain) { name = "scorecard-hit-again-button", text = CoursePractice.HitAgainLabel, focusable = false };
                        _hitAgain.AddToClassList("menu-button");
                        _hitAgain.AddToClassList("scorecard-again");
                        _hitAgain.style.display = DisplayStyle.None;
                        _buttons.Add(_hitAgain);

                        _again = new Button(HandleAgain) { name = "scorecard-again-button", text = PlayItAgain, focusable = false };
                        _again.AddToClassList("menu-button");
                        _again.AddToClassList("scorecard-again");
                        _again.style.display = DisplayStyle.None;
                        _buttons.Add(_again);
                        // Keeps the order change tees, hit again, play again, then next, left to
                        // right within the lane.
                        _buttons.Add(_next);
                    }
                }

                // The players' tee colours and the round's notes, under the card.
                if (_teesLine == null || _teesLine.panel == null)
                {
                    if (_total != null && _total.parent != null)
                    {
                        _teesLine = new VisualElement { name = "scorecard-tees" };
                        _teesLine.AddToClassList("scorecard-tees");
                        _teesLine.style.display = DisplayStyle.None;
                        // Inserted at the total's index, so the tees line sits just above the
                        // footer.
                        _total.parent.Insert(_total.parent.IndexOf(_total), _teesLine);
                    }
                }

                // The upload line, under the totals; empty while nobody is counting.
                if (_note == null || _note.panel == null)
                {
                    if (_total != null && _total.parent != null)
                    {
                        _note = new Label { name = "scorecard-note" };
                        _note.AddToClassList("scorecard-note");
                        _note.style.display = DisplayStyle.None;
                        // Index plus one places the upload note just below the footer.
                        _total.parent.Insert(_total.parent.IndexOf(_total) + 1, _note);
                    }
                }

                // Unity's overloaded equality makes a destroyed recorder compare equal to null, so
                // this hands Listen a real null instead of a dead object.
                Listen(recorder != null ? recorder : null);
            }
            // Subscribed even without a course, so upload toasts still queue.
            RoundRecorder.Uploaded += HandleUploaded;

            // A starting reel hides the card; the finished handler may bring it back.
            HighlightReel.Started += Hide;
            HighlightReel.Finished += HandleHighlightsOver;
        }

        /// <summary>
        /// Runs after OnEnable, so a recorder found here replaces the one OnEnable listened to;
        /// Listen ignores a repeat of the same recorder.
        /// </summary>
        void Start()
        {
            // Found in the scene when not set in the inspector.
            if (recorder == null && course != null)
            {
                recorder = FindFirstObjectByType<RoundRecorder>();
            }
            if (course != null)
            {
                Listen(recorder != null ? recorder : null);
            }
            WatchReplays(FindFirstObjectByType<ShotController>());
        }

        /// <summary>
        /// Drops the old controller's three handlers before wiring the new one; OnDisable passes
        /// null to unhook. Without a course any controller is ignored.
        /// </summary>
        void WatchReplays(ShotController shots)
        {
            if (_shots != null)
            {
                _shots.ReplayStarted -= HandleReplayStarted;
                _shots.ReplayFinished -= HandleReplayFinished;
                _shots.ShotStarted -= HandleShotStarted;
            }
            _shots = course != null ? shots : null;
            if (_shots != null)
            {
                _shots.ReplayStarted += HandleReplayStarted;
                _shots.ReplayFinished += HandleReplayFinished;
                _shots.ShotStarted += HandleShotStarted;
            }
        }

        /// <summary>A replay covers what the card covers: down while it plays, back once it is over.</summary>
        void HandleReplayStarted(Shot shot, ShotResult result)
        {
            if (_peek.Drop() && IsShown && !_shownFinished)
            {
                Hide();
                return;
            }
            if (!IsShown || !_shownFinished)
            {
                return;
            }
            Hide();
            _awayForReplay = true;
        }

        /// <summary>
        /// Restores the card only when a replay hid it and the round still waits to advance, so a
        /// hole that moved on meanwhile stays clear.
        /// </summary>
        void HandleReplayFinished()
        {
            if (!_awayForReplay)
            {
                return;
            }
            _awayForReplay = false;
            if (course != null && course.WaitingToAdvance)
            {
                Show(true);
            }
        }

        /// <summary>
        /// Undoes OnEnable's and Start's subscriptions; the static flag is reset because it
        /// outlives this instance.
        /// </summary>
        void OnDisable()
        {
            if (_next != null)
            {
                _next.clicked -= HandleNext;
            }
            if (course != null)
            {
                course.HoleCompleted -= HandleHoleCompleted;
                course.HoleBuilt -= Hide;
                course.HoleReopened -= Hide;
                course.TeesChanged -= HandleTeesChanged;
            }
            Listen(null);

            WatchReplays(null);
            _awayForReplay = false;
            _summary?.Hide();
            ReplayPlaysHighlights = false;

            RoundRecorder.Uploaded -= HandleUploaded;
            HighlightReel.Started -= Hide;
            HighlightReel.Finished -= HandleHighlightsOver;
            _toasts.Clear();
        }

        /// <summary>
        /// Does nothing when there is no course or the course has no reel.
        /// </summary>
        void PlayHighlights()
        {
            var reel = course != null ? course.Reel : null;
            reel?.Play();
        }

        /// <summary>
        /// Shared by the reel's Finished event; Show(true) redraws the finished-hole card with its
        /// buttons.
        /// </summary>
        void HandleHighlightsOver()
        {
            // The reel plays over a round that is waiting to advance, so the card goes back up once it
            // ends. Only while that is still true: a Play Again pressed mid-reel must not bring it back.
            if (course != null && course.WaitingToAdvance)
            {
                Show(true);
            }
        }

        /// <summary>
        /// Tour-week titles are queued before achievement toasts, so they are shown first; the
        /// achievement toasts get a name only in a multiplayer round.
        /// </summary>
        void HandleUploaded(int player, RoundReceipt receipt)
        {
            foreach (string title in TourWeekText.Toasts(receipt))
            {
                _toasts.Enqueue(new ToastLine(title, null));
            }

            // In a shared round each achievement toast names its player.
            bool shared = course != null && course.Turns != null && course.Turns.IsMultiplayer;
            foreach (ToastLine line in AchievementUiText.Toasts(receipt, shared ? PlayerName(player) : null))
            {
                _toasts.Enqueue(line);
            }
        }

        /// <summary>
        /// Called every frame; at most one line is dequeued per call, and only while no reel plays
        /// and no toast is already showing.
        /// </summary>
        void ShowNextToast()
        {
            if (_toasts.Count == 0 || HighlightReel.IsPlaying)
            {
                return;
            }
            if (_toast == null)
            {
                // Looked up once and cached; when no HudToast exists anywhere, the queue is
                // emptied so it cannot grow without end.
                _toast = GetComponent<HudToast>() ?? FindFirstObjectByType<HudToast>();
            }
            if (_toast == null)
            {
                _toasts.Clear();
                return;
            }
            if (_toast.IsShowing)
            {
                return;
            }
            var line = _toasts.Dequeue();
            _toast.Show(line.Title, line.Detail);
        }

        /// <summary>
        /// Same recorder: no change. Otherwise the old StatusChanged handler comes off before the
        /// new one goes on.
        /// </summary>
        void Listen(RoundRecorder to)
        {
            if (_listening == to)
            {
                return;
            }
            if (_listening != null)
            {
                _listening.StatusChanged -= HandleUploadChanged;
            }
            _listening = to;
            if (_listening != null)
            {
                _listening.StatusChanged += HandleUploadChanged;
            }
        }

        /// <summary>
        /// Redraws in the current mode so the upload tags and note follow the recorder's status.
        /// </summary>
        void HandleUploadChanged()
        {
            if (IsShown)
            {
                Show(_shownFinished);
            }
        }

        /// <summary>
        /// Change tees during the round through the course menu's tee picker, redrawing the card after.
        /// </summary>
        void OpenTeePicker()
        {
            var menu = GetComponent<CourseMenu>();
            if (menu == null)
            {
                menu = FindFirstObjectByType<CourseMenu>();
            }
            if (menu != null && course != null)
            {
                menu.OpenTeesDuringRound(course, () =>
                {
                    // The picker may close after the card went down, so the redraw waits for it to
                    // still be up.
                    if (IsShown)
                    {
                        Show(_shownFinished);
                    }
                });
            }
        }

        /// <summary>
        /// Keeps tee colours, yardage and the tees line current while the card is showing.
        /// </summary>
        void HandleTeesChanged()
        {
            if (IsShown)
            {
                Show(_shownFinished);
            }
        }

        /// <summary>
        /// False before OnEnable has found the panel.
        /// </summary>
        bool IsShown => _panel != null && !_panel.ClassListContains(HiddenClass);

        /// <summary>
        /// Order matters: toasts, then the delayed show, then the binding redraw, then the
        /// waiting-to-advance branch, which returns before the peek can run.
        /// </summary>
        void Update()
        {
            ShowNextToast();

            if (_panel == null || course == null)
            {
                return;
            }

            // Example: a hole completed at 100 s with the 1.6 s delay shows at 101.6 s, or later
            // if the hole-out banner is still busy.
            if (_showAt >= 0f && Time.unscaledTime >= _showAt && !HoleOutMoment.Busy)
            {
                _showAt = -1f;
                Show(true);
            }

            // The key tags come from the bindings, so remapping one while the card shows redraws it.
            if (IsShown && _namedAtVersion != GameControls.PromptVersion)
            {
                Show(_shownFinished);
            }

            // While the round waits to advance the card stays put; the replay key plays the highlights.
            if (course.WaitingToAdvance)
            {
                // Dropped every frame while waiting, so no peek state carries into the next hole.
                _peek.Drop();

                // The replay key plays the reel only while the summary offers highlights and
                // gameplay keys are free.
                if (ReplayPlaysHighlights && !GameInput.GameplayKeysBlocked && GameControls.Pressed(GameAction.Replay))
                {
                    GameInput.KeysTakenAtFrame = Time.frameCount;
                    PlayHighlights();
                }
                return;
            }

            // Peeking stops while hotkeys are blocked; the card stays as it is.
            if (GameInput.HotkeysBlocked)
            {
                return;
            }

            // Whether a tap keeps the card up follows the control set and the device in use.
            if (_tapKeepsVersion != GameControls.PromptVersion)
            {
                // Stamped before the recompute, so the device and control set are read once per
                // prompt version.
                _tapKeepsVersion = GameControls.PromptVersion;
                _tapKeeps = CardPeek.TapKeeps(ControlSet.Current, GameControls.Device);
            }
            bool held = GameControls.Held(GameAction.Scorecard);
            // Any step other than Show or Hide leaves the card as it is; a peek shows the card
            // without its finished-hole buttons.
            switch (_peek.Update(held, IsShown, _tapKeeps, Time.unscaledTime))
            {
                case CardPeek.Step.Show:
                    Show(false);
                    break;
                case CardPeek.Step.Hide:
                    Hide();
                    break;
            }
        }

        /// <summary>
        /// The ball is back in play: a card held up by the peek goes down.
        /// </summary>
        void HandleShotStarted(Shot shot, ShotResult result)
        {
            if (_peek.Drop() && IsShown && !_shownFinished)
            {
                Hide();
            }
        }

        /// <summary>
        /// Schedules rather than shows; Update acts once the time is reached.
        /// </summary>
        void HandleHoleCompleted()
        {
            _showAt = Time.unscaledTime + Mathf.Max(0f, delaySeconds);
        }

        /// <summary>
        /// All three button handlers hand the request to the course and do nothing without one.
        /// </summary>
        void HandleNext()
        {
            if (course != null)
            {
                course.RequestAdvance();
            }
        }

        void HandleAgain()
        {
            if (course != null)
            {
                course.RequestPlayAgain();
            }
        }

        void HandleHitAgain()
        {
            if (course != null && course.Practice != null)
            {
                course.Practice.RequestHitAgain();
            }
        }

        /// <summary>
        /// Besides hiding, it cancels a pending show, forgets a replay return, closes the summary
        /// and stops the replay key from playing highlights.
        /// </summary>
        void Hide()
        {
            _showAt = -1f;
            _awayForReplay = false;
            _summary?.Hide();
            ReplayPlaysHighlights = false;
            if (_panel != null)
            {
                _panel.AddToClassList(HiddenClass);
            }
        }

        /// <summary>The summary's button out of a finished round: straight back to picking one.</summary>
        void AnotherCourse()
        {
            var menu = Menu;
            if (menu != null)
            {
                menu.OpenCourseScreen();
            }
        }

        /// <summary>The summary's other road out: the pause menu.</summary>
        void OpenMenu()
        {
            var menu = Menu;
            if (menu != null)
            {
                menu.SetOpen(true);
            }
        }

        /// <summary>
        /// Looked up on each use: first on this object, then anywhere in the scene.
        /// </summary>
        PauseMenu Menu => GetComponent<PauseMenu>() ?? FindFirstObjectByType<PauseMenu>();

        /// <summary>
        /// One player's name as typed, unshortened.
        /// </summary>
        string FullName(int player)
        {
            var turns = course != null ? course.Turns : null;
            return turns != null ? turns.NameOf(player) : "Player " + (player + 1);
        }

        /// <summary>
        /// Rebuilds the whole card on each call. holeFinished selects the hole-out title, the
        /// buttons and the summary; false draws the mid-hole peek.
        /// </summary>
        void Show(bool holeFinished)
        {
            // These toast steps run only when the card is changing into a finished-hole card, so a
            // redraw of one already up never hides a later toast.
            if (holeFinished && !(IsShown && _shownFinished) && _toast == null)
            {
                _toast = GetComponent<HudToast>();
            }
            if (holeFinished && !(IsShown && _shownFinished) && _toast == null)
            {
                _toast = FindFirstObjectByType<HudToast>();
            }
            if (holeFinished && !(IsShown && _shownFinished) && _toast != null && _toast.IsShowing)
            {
                // The milestone moment reads best on its own.
                _toast.Hide();
            }
            var card = course.Card;
            int current = course.HoleIndex;

            // Example: two players in MatchPlay give multi and match; three players in MatchPlay
            // give neither match nor skins.
            bool multi = card.PlayerCount > 1;
            bool skins = multi && course.Format == RoundFormat.Skins;
            bool match = card.PlayerCount == 2 && course.Format == RoundFormat.MatchPlay;
            bool scramble = multi && course.Format == RoundFormat.Scramble;
            bool team = multi && card.Teams != null && RoundFormats.IsTeamFormat(course.Format);

            // A team score without sides reads and totals as one line.
            bool sideScore = team && !card.HasSides && !RoundFormats.OwnScore(course.Format);

            bool shamble = multi && course.Format == RoundFormat.Shamble;

            // Net only where there is a score to net: a scramble is the team's shots.
            bool net = card.IsNet && !scramble;

            // The format is named only where there is something of its own to keep score of.
            bool showFormat = skins || match || scramble || course.Format == RoundFormat.Stableford || net || team;

            // Checked in this order, so a two-player skins card is named skins, and a team format
            // without skins, match, scramble or Stableford keeps its own format.
            RoundFormat cardFormat = skins ? RoundFormat.Skins
                : match ? RoundFormat.MatchPlay
                : scramble ? RoundFormat.Scramble
                : course.Format == RoundFormat.Stableford ? RoundFormat.Stableford
                : team ? course.Format
                : RoundFormat.StrokePlay;
            RoundScoring cardScoring = net ? RoundScoring.Net : RoundScoring.Gross;

            // Empty when the format shows nothing of its own; otherwise appended to the subtitle
            // after a separator.
            string format = showFormat ? "   ·   " + (team
                ? RoundFormats.Name(cardFormat, cardScoring, card.TeamPlay, card.Teams.SideCount)
                : RoundFormats.Name(cardFormat, cardScoring)) : string.Empty;
            int played = card.HolesPlayed;
            string courseName = course.Course.name.ToUpperInvariant();

            RoundHoles track = card.Holes;
            bool practiceHole = track.IsPractice;
            string holeLabel = practiceHole ? PracticeName(current) : "HOLE " + (current + 1);

            // Upload state, per player; null unless a round is being saved.
            IReadOnlyList<RoundUploadStatus> statuses = Statuses();

            // Multiplayer hole-out. Scramble and side-score cards take the single-score branch
            // below instead, as they have one score.
            if (holeFinished && hole != null && multi && !scramble && !sideScore)
            {
                // The last hole of a round reads as the round having finished, not another hole done.
                bool roundDone = course.IsLastHole && !practiceHole;
                Set(_title, roundDone
                    ? RoundTally.TitleFor(track)
                    : "HOLE " + (current + 1) + " COMPLETE");
                Set(_subtitle, roundDone
                    ? courseName + "   ·   " + track.Name + format
                    : courseName + "   ·   " + holeLabel + "   ·   PAR " + hole.Par + format);
            }
            else if (holeFinished && hole != null && practiceHole && !hole.CountsAgainstPar)
            {
                // Empty without practice data, in which case the subtitle skips that part.
                string from = course.Practice != null
                    ? course.Practice.PutDownFrom(course.Turns != null ? course.Turns.ActiveIndex : 0)
                    : string.Empty;

                Set(_title, PracticeHoledOut);
                Set(_subtitle, holeLabel
                    + (from.Length > 0 ? "   ·   " + from : string.Empty)
                    + "   ·   " + hole.Strokes + (hole.Strokes == 1 ? " STROKE" : " STROKES"));
            }
            else if (holeFinished && hole != null)
            {
                // A picked-up hole is titled by the house rules instead of by its score name.
                Set(_title, hole.PickedUp
                    ? HouseRulesText.PickedUpTitle(hole.Strokes)
                    : ScoreName(hole.Strokes, hole.Par));
                Set(_subtitle, holeLabel + "   ·   PAR " + hole.Par + "   ·   "
                    + hole.Strokes + (hole.Strokes == 1 ? " STROKE" : " STROKES") + (scramble || sideScore ? format : string.Empty));
            }
            else
            {
                Set(_title, courseName);
                // A whole course shows the course's own par and hole count; a part round shows the
                // card's par for its holes and the track's name.
                string subtitle = practiceHole
                    ? holeLabel + "   ·   PAR " + card.ParOfHoles
                    : track.IsWholeCourse
                        ? "PAR " + course.Course.Par + "   ·   " + course.Course.holes.Count + " HOLES"
                        : "PAR " + card.ParOfHoles + "   ·   " + track.Name;
                // "THRU n" appears once a hole is played, never on a practice hole.
                Set(_subtitle, subtitle + (played > 0 && !practiceHole ? "   ·   THRU " + played : string.Empty) + format);
            }

            BuildRows(card, current, skins, scramble, statuses);

            // The first branch that applies fills the footer; practice lines come before every
            // format's line.
            string footer = string.Empty;
            string practiceLines = practiceHole && course.Practice != null
                ? course.Practice.CardLines(PlayerName, card.PlayerCount)
                : string.Empty;
            if (practiceLines.Length > 0)
            {
                footer = practiceLines;
            }
            else if (played == 0)
            {
                footer = "NO HOLES HAVE BEEN PLAYED YET.";
            }
            else if (skins)
            {
                var result = RoundTally.Skins(card, card.PlayerCount);
                // Example: two skins left after 9 of 18 holes read "2 SKINS CARRIED OVER"; once
                // every hole on the track is complete they read "UNCLAIMED".
                if (result != null && result.Carryover > 0)
                {
                    footer = result.Carryover + (result.Carryover == 1 ? " SKIN " : " SKINS ") +
                             (result.CompletedHoles == track.Count ? "UNCLAIMED" : "CARRIED OVER");
                }
            }
            else if (match)
            {
                footer = MatchPlayScoring.Describe(RoundTally.Match(card), PlayerName(0), PlayerName(1));
            }
            else if (team && card.HasSides && card.TeamPlay == TeamPlay.Match)
            {
                // The match between the sides, in words.
                footer = RoundTally.SideMatchLine(card, FullName);
            }
            else if (scramble)
            {
                var lines = new List<string>(card.PlayerCount);
                for (int p = 0; p < card.PlayerCount; p++)
                {
                    lines.Add(PlayerName(p) + " " + card.ShotsUsedBy(p));
                }
                footer = "SHOTS USED   " + string.Join("   ·   ", lines);
            }
            else if (shamble)
            {
                // The shamble footer counts each player's drives used.
                footer = DrivesUsedLine(card, PlayerName);
            }
            else
            {
                // The plain case falls back to the recorder's stats, empty for more than two
                // players.
                footer = StatsLines(card);
            }
            Set(_total, footer);
            if (_total != null)
            {
                // An empty footer takes no space.
                _total.style.display = footer.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }

            if (_next != null)
            {
                // The buttons, and the lane holding them, only appear on a finished-hole card,
                // never on a peek.
                _next.style.display = holeFinished ? DisplayStyle.Flex : DisplayStyle.None;
                // Relabelled on every show because the last hole and the confirm key tag can
                // change.
                _next.text = NextButtonText(track, course.IsLastHole);
            }
            if (_again != null)
            {
                string againText = AgainButtonText(track);
                _again.text = againText;
                // AgainButtonText is empty outside practice, which keeps the button hidden.
                _again.style.display = holeFinished && againText.Length > 0
                    ? DisplayStyle.Flex
                    : DisplayStyle.None;
            }
            if (_hitAgain != null)
            {
                _hitAgain.style.display = holeFinished && practiceHole && course.Practice != null && course.Practice.CanHitAgain
                    ? DisplayStyle.Flex
                    : DisplayStyle.None;
            }
            if (_changeTees != null)
            {
                _changeTees.style.display = holeFinished && course.CanChangeTees
                    ? DisplayStyle.Flex
                    : DisplayStyle.None;
            }
            if (_buttons != null)
            {
                _buttons.style.display = holeFinished ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // A team format's one shared line says why the round is not saved as anybody's own.
            string teamNote = scramble
                ? ScrambleNote
                : shamble && team ? ShambleNote
                : team && !RoundFormats.OwnBall(course.Format) ? AlternateShotNote : null;

            FillNote(statuses, teamNote, practiceHole);

            // Recorded before the panel is shown so handlers triggered after this see the right
            // mode.
            _shownFinished = holeFinished;
            _panel.RemoveFromClassList(HiddenClass);

            if (_summary != null)
            {
                // A shamble with the cloud in use names why it is not saved; otherwise the note
                // lists auto-putted players, if any.
                string summaryNote = shamble && team && _listening != null && _listening.CloudInUse
                    ? ShambleNote
                    : AutoPuttNoteFor(statuses, (p) => PlayerName(p));
                // The summary opens only over the last hole's finished card while the round waits
                // to advance, with at least one hole played and not on practice; every other show
                // closes it.
                if (holeFinished && course.IsLastHole && course.WaitingToAdvance && played > 0 && !practiceHole)
                {
                    _summary.Show(
                        GetComponent<UIDocument>().rootVisualElement,
                        card,
                        course.Format,
                        course.Course.name,
                        card.ParOfHoles,
                        DateTime.Now,
                        FullName,
                        course.Units,
                        course.Reel != null && course.Reel.HasHighlights,
                        summaryNote);
                }
                else
                {
                    _summary.Hide();
                }
            }
            // Recomputed on every show, so a closed summary stops the replay key from playing
            // highlights.
            ReplayPlaysHighlights = _summary != null && _summary.OffersHighlights;

            // Matches Update's check, so the binding-version redraw happens once per change.
            _namedAtVersion = GameControls.PromptVersion;
        }

        /// <summary>
        /// Per-player stats lines from the round recorder. Empty when no recorder is wired or more than
        /// two play.
        /// </summary>
        string StatsLines(Scorecard card)
        {
            var recorder = _listening != null ? _listening : this.recorder;
            if (recorder == null || card.PlayerCount > 2)
            {
                return string.Empty;
            }
            var lines = new List<string>(card.PlayerCount);
            for (int p = 0; p < card.PlayerCount; p++)
            {
                var stats = recorder.StatsOf(p);
                string line = stats.Line(course.Units);
                if (line.Length == 0)
                {
                    continue;
                }
                if (card.PlayerCount > 1)
                {
                    line = PlayerName(p) + "   " + line;
                }
                lines.Add(line);
            }
            return string.Join("\n", lines);
        }

        /// <summary>What the recorder did with the round, when there is a round in flight to report on.</summary>
        IReadOnlyList<RoundUploadStatus> Statuses()
        {
            var recorder = _listening;
            return course != null && recorder != null && recorder.CloudInUse && recorder.Statuses != null && recorder.Statuses.Count > 0
                ? recorder.Statuses
                : null;
        }

        /// <summary>
        /// The card's rows: the hole numbers, par, yardage and stroke index, then one row per player or
        /// per side with a sum column per nine and the format's own columns.
        /// </summary>
        void BuildRows(Scorecard card, int current, bool skins, bool scramble, IReadOnlyList<RoundUploadStatus> statuses)
        {
            if (_rows == null)
            {
                return;
            }
            _rows.Clear();

            bool sharedTees = EverybodyOnTheSameTees(card);
            var unit = course.Units;

            // A team format tallies one line per side.
            bool sides = card.PlayerCount > 1 && card.Teams != null && RoundFormats.IsTeamFormat(course.Format);
            bool ownBall = RoundFormats.OwnScore(course.Format);

            // Example: a four-player scramble has no individuals, so no leader mark and a single
            // TEAM row.
            bool individuals = card.PlayerCount > 1 && !scramble && (!sides || card.HasSides);

            SkinsResult skinsResult = skins ? RoundTally.Skins(card, card.PlayerCount) : null;
            bool stableford = course.Format == RoundFormat.Stableford;

            bool net = card.IsNet && !scramble;

            // Match columns only for exactly two players in MatchPlay; sideMatch only for a team
            // match between sides.
            MatchStatus match = card.PlayerCount == 2 && course.Format == RoundFormat.MatchPlay
                ? RoundTally.Match(card) : null;
            MatchStatus sideMatch = sides && card.HasSides
                && card.TeamPlay == TeamPlay.Match ? card.SideMatch() : null;

            // The upload column, only when somebody is actually counting.
            bool tags = false;
            // The tag column appears when any status has a non-empty tag; every named state has
            // one, so only an unknown state adds nothing.
            if (statuses != null)
            {
                foreach (var status in statuses)
                {
                    tags |= status != null && UploadTag(status.state).Length > 0;
                }
            }

            var track = card.Holes;
            var columns = ColumnsOf(track, card.HoleCount, current);
            int blocks = columns.Blocks;
            int start = columns.Start;
            int end = columns.End;

            // The lowest sort key leads; its row is marked.
            int leader = int.MaxValue;
            if (individuals && card.HolesPlayed > 0)
            {
                if (sides)
                {
                    for (int s = 0; s < card.Teams.SideCount; s++)
                    {
                        leader = Mathf.Min(leader, SideSortKey(s));
                    }
                }
                else
                {
                    for (int p = 0; p < card.PlayerCount; p++)
                    {
                        leader = Mathf.Min(leader, PlayerSortKey(p));
                    }
                }
            }

            // Hole numbers print one-based; the current hole's cell is marked.
            var head = Row("HOLE", start, end, i => (i + 1).ToString(), CellClass, "scorecard-row--head");
            // The blocks > 1 test keeps a one-nine card from printing per-nine sums.
            for (int block = 0; block < blocks && blocks > 1; block++)
            {
                Extra(head, BlockName(block, blocks), "scorecard-cell--sum", block == 0 ? "scorecard-cell--sum-start" : null);
            }
            // The start class sits on the first nine's sum, or on the total when there is just one
            // block.
            Extra(head, columns.Total, "scorecard-cell--sum", blocks > 1 ? null : "scorecard-cell--sum-start");
            if (net)
            {
                Extra(head, "NET", "scorecard-cell--sum", null);
            }
            Extra(head, "+/-", "scorecard-cell--sum", null);
            if (skins)
            {
                Extra(head, "SKINS", "scorecard-cell--sum");
            }
            if (stableford)
            {
                Extra(head, "PTS", "scorecard-cell--sum");
            }
            if (match != null || sideMatch != null)
            {
                Extra(head, "WON", "scorecard-cell--sum");
            }
            if (tags)
            {
                Extra(head, string.Empty, "scorecard-cell--tag");
            }
            _rows.Add(head);

            var parRow = Row("PAR", start, end, ParCell, i => null, null);
            for (int block = 0; block < blocks && blocks > 1; block++)
            {
                Extra(parRow, ParOfBlock(card, block).ToString(), "scorecard-cell--sum", block == 0 ? "scorecard-cell--sum-start" : null);
            }
            // A whole course totals the course's par; a part round the card's par for its holes.
            Extra(parRow, (track.IsWholeCourse ? course.Course.Par : card.ParOfHoles).ToString(), "scorecard-cell--sum", blocks > 1 ? null : "scorecard-cell--sum-start");
            _rows.Add(parRow);

            // Yardage only when every player shares the tees.
            if (sharedTees)
            {
                // Uses player 0's tees for every hole, which the shared-tees check makes right for
                // everyone.
                _rows.Add(Row(unit == DistanceUnit.Yards ? "YDS" : "M", start, end, YardageCell, i => null, "scorecard-row--yards"));
            }

            // On a net round each hole's stroke index.
            if (net)
            {
                // Reuses the yardage row's style.
                _rows.Add(Row("HCP", start, end, HandicapCell, i => null, "scorecard-row--yards"));
            }

            if (sides)
            {
                for (int side = 0; side < card.Teams.SideCount; side++)
                {
                    var players = card.Teams.PlayersOf(side);

                    bool leads = individuals && leader != int.MaxValue && SideSortKey(side) == leader;
                    // Own-ball sides list each player first; the leader mark and won count go on
                    // the player row only when the side has one player, and an empty won string
                    // keeps the column aligned.
                    if (ownBall)
                    {
                        foreach (int player in players)
                        {
                            _rows.Add(PlayerRow(player, PlayerName(player), players.Count == 1 && leads,
                                sideMatch == null ? null : players.Count == 1 ? WonText(side) : string.Empty));
                        }
                    }
                    // Other team formats show only the side row; own-ball sides add one only when
                    // they hold more than one player.
                    if (!ownBall || players.Count > 1)
                    {
                        _rows.Add(SideRow(side, leads, WonText(side)));
                    }
                }
            }
            else
            {
                // A scramble's one ball is the team's, so it has one row.
                int rows = scramble ? 1 : card.PlayerCount;
                for (int p = 0; p < rows; p++)
                {
                    int player = p;
                    bool leads = individuals && leader != int.MaxValue && PlayerSortKey(player) == leader;
                    // Null adds no column; "-" shows before any hole of the match is played.
                    string won = match == null
                        ? null : match.HolesPlayed > 0 ? match.Won[player].ToString() : "-";
                    // The label is TEAM for a scramble, the player's name when several play on
                    // their own, and SCORE otherwise.
                    _rows.Add(PlayerRow(player, scramble ? "TEAM" : individuals ? PlayerName(player) : "SCORE", leads, won));
                }
            }

            FillTeesLine(card, unit);

            int TeamPoints(int player) => RoundTally.PointsOf(card, player);

            // Keys are negated where more is better, so the lowest key always leads. Example:
            // player 0 two up in a match gives keys -2 and 2, and player 0 is marked.
            int PlayerSortKey(int player) =>
                skins ? -skinsResult.Won[player]
                : stableford ? -TeamPoints(player)
                : match != null ? -(player == 0 ? match.Lead : -match.Lead)
                : card.ScoreToParOf(player);

            // A side match ranks by lead; otherwise by the side's score to par.
            int SideSortKey(int side) =>
                sideMatch != null ? -(side == 0 ? sideMatch.Lead : -sideMatch.Lead) : card.SideToParOf(side);

            string WonText(int side) =>
                sideMatch == null ? null : sideMatch.HolesPlayed > 0 ? sideMatch.Won[side].ToString() : "-";

            string CellClass(int i) => i == current ? "scorecard-cell--current" : null;

            string ParCell(int i) => card.ParOf(i).ToString();

            // Yardage is held in metres, converted to the chosen unit and rounded to a whole
            // number in invariant culture.
            string YardageCell(int i) =>
                UnitConversion.MetersTo(unit, course.Yardage.Of(i, TeesFor(card, 0, i))).ToString("F0", CultureInfo.InvariantCulture);

            string HandicapCell(int i) => card.Handicaps.StrokeIndexOf(i).ToString();

            VisualElement PlayerRow(int player, string label, bool leads, string won)
            {
                // Cells are blank when unplayed, under or over when the strokes beat or miss par,
                // and tinted by the tees the hole was played from.
                var row = Row(label, start, end, i => ScoreCellText(card, player, i, course.Format), (i) =>
                {
                    if (!card.IsPlayed(player, i))
                    {
                        return "scorecard-cell--blank";
                    }
                    return card.StrokesOn(player, i) < card.ParOf(i)
                        ? "scorecard-cell--under"
                        : card.StrokesOn(player, i) > card.ParOf(i) ? "scorecard-cell--over" : null;
                }, "scorecard-row--score", i => card.TeesOn(player, i));
                if (leads)
                {
                    row.AddToClassList("scorecard-row--leader");
                }

                for (int block = 0; block < blocks && blocks > 1; block++)
                {
                    int sum = StrokesInBlock(card, player, block);
                    // A nine with no strokes yet prints a dash instead of zero.
                    Extra(row, sum > 0 ? sum.ToString() : "-", "scorecard-cell--sum", block == 0 ? "scorecard-cell--sum-start" : null);
                }
                // Played means at least one hole holed by this player; until then every total
                // shows a dash.
                bool played = card.HolesPlayedBy(player) > 0;
                Extra(row, played ? card.TotalStrokesOf(player).ToString() : "-", "scorecard-cell--sum", blocks > 1 ? null : "scorecard-cell--sum-start");
                if (net)
                {
                    Extra(row, played ? card.NetTotalOf(player).ToString() : "-", "scorecard-cell--sum", null);
                }
                // Net rounds compare the net total with par; the under class only applies once a
                // hole is played.
                int plusMinus = net ? card.NetToParOf(player) : card.ToParOf(player);
                Extra(row, played ? Scorecard.FormatToPar(plusMinus) : "-", "scorecard-cell--sum", plusMinus < 0 && played ? "scorecard-cell--under" : null);
                if (skins)
                {
                    Extra(row, skinsResult.Won[player].ToString(), "scorecard-cell--sum");
                }
                if (stableford)
                {
                    Extra(row, played ? TeamPoints(player).ToString() : "-", "scorecard-cell--sum");
                }
                if (won != null)
                {
                    Extra(row, won, "scorecard-cell--sum");
                }
                if (tags)
                {
                    var status = StatusOf(statuses, player);
                    var state = status != null ? status.state : RoundUploadState.Off;
                    Extra(row, UploadTag(state), "scorecard-cell--tag", UploadTone(state));
                }
                return row;
            }

            VisualElement SideRow(int side, bool leads, string won)
            {
                // A lone side in an own-ball format reads TEAM; other sides are named from their
                // players' full names.
                var row = Row(ownBall && card.Teams.SideCount == 1 ? "TEAM" : card.Teams.NameOf(side, FullName, 9, "/"),
                    start, end,
                    i => SideCellText(card, side, i), i => SideCellClass(card, side, i), "scorecard-row--score");
                if (leads)
                {
                    row.AddToClassList("scorecard-row--leader");
                }
                for (int block = 0; block < blocks && blocks > 1; block++)
                {
                    Extra(row, SideStrokesText(card, SideScoreInBlock(card, side, block)), "scorecard-cell--sum", block == 0 ? "scorecard-cell--sum-start" : null);
                }
                bool played = card.SideHolesPlayed(side) > 0;
                Extra(row, SideStrokesText(card, played ? (int?)card.SideTotalOf(side) : null), "scorecard-cell--sum", blocks > 1 ? null : "scorecard-cell--sum-start");
                // On a net round the sum columns print dashes, so the side's total shows only in
                // this column.
                if (net)
                {
                    Extra(row, played ? card.SideTotalOf(side).ToString() : "-", "scorecard-cell--sum", null);
                }
                int plusMinus = card.SideToParOf(side);
                Extra(row, played ? Scorecard.FormatToPar(plusMinus) : "-", "scorecard-cell--sum", plusMinus < 0 && played ? "scorecard-cell--under" : null);
                if (won != null)
                {
                    Extra(row, won, "scorecard-cell--sum");
                }
                if (tags)
                {
                    // Keeps the tag column's alignment under the player rows.
                    Extra(row, string.Empty, "scorecard-cell--tag");
                }
                return row;
            }
        }

        /// <summary>One side's score on a hole, or a dash where it has none.</summary>
        public static string SideCellText(Scorecard card, int side, int hole) =>
            card?.SideScoreOn(side, hole) is int score
                ? score.ToString(CultureInfo.InvariantCulture) : "-";

        /// <summary>A side's sum as a column prints it: a dash on a net round or where nobody has holed.</summary>
        public static string SideStrokesText(Scorecard card, int? sum) =>
            card == null || card.IsNet || sum == null
                ? "-" : sum.Value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Mirrors the player cells' under/over/blank classes for a side's score.
        /// </summary>
        static string SideCellClass(Scorecard card, int side, int hole) =>
            card.SideScoreOn(side, hole) is not int score ? "scorecard-cell--blank"
            : score < card.ParOf(hole) ? "scorecard-cell--under"
            : score > card.ParOf(hole) ? "scorecard-cell--over" : null;

        /// <summary>
        /// Covers holes block*9 up to the next nine or the last hole; null when the side has no
        /// score in that range. Example: block 1 of an 18-hole card sums holes 9 to 17.
        /// </summary>
        static int? SideScoreInBlock(Scorecard card, int side, int block)
        {
            int? sum = null;
            for (int i = block * 9; i < Mathf.Min(card.HoleCount, block * 9 + 9); i++)
            {
                if (card.SideScoreOn(side, i) is int score)
                {
                    sum = (sum ?? 0) + score;
                }
            }
            return sum;
        }

        /// <summary>
        /// The columns a card prints: the holes a part round names, with OUT, IN or TOT as its total;
        /// otherwise the nine that holds the current hole, with a sum column for every nine.
        /// </summary>
        public static CardColumns ColumnsOf(RoundHoles holes, int holeCount, int current)
        {
            // The part-round branch requires the track's course holes to match the card's hole
            // count; otherwise the card falls back to nines.
            if (!holes.IsWholeCourse && holes.Count > 0 && holes.CourseHoles == holeCount)
            {
                string total = holes.Kind == RoundHolesKind.Front ? "OUT" : holes.Kind == RoundHolesKind.Back ? "IN" : "TOT";
                return new CardColumns(holes.First, holes.Last + 1, 1, total);
            }

            // Rounds up to whole nines, at least one. Example: 18 holes with the current hole
            // index 12 gives two blocks and columns 9 to 18; 27 holes with index 20 gives three
            // blocks and columns 18 to 27.
            int blocks = Mathf.Max(1, (holeCount + 8) / 9);
            // The clamp keeps an index past the last nine on that last nine.
            int block = Mathf.Clamp(current / 9, 0, blocks - 1) * 9;
            return new CardColumns(block, Mathf.Min(holeCount, block + 9), blocks, "TOT");
        }

        /// <summary>Row label for a practice round's one hole: "PRACTICE · HOLE 7".</summary>
        public static string PracticeName(int hole) =>
            "PRACTICE   ·   HOLE " + (hole + 1);

        /// <summary>
        /// The advance button's label: PLAY AGAIN after the last hole of a round, NEXT HOLE otherwise,
        /// tagged with the confirm key.
        /// </summary>
        public static string NextButtonText(RoundHoles holes, bool lastHole) =>
            KeyCaps.Tagged(lastHole && !holes.IsPractice ? "PLAY AGAIN" : "NEXT HOLE", GameAction.Confirm);

        /// <summary>Play Again earns its button only on a practice round.</summary>
        public static string AgainButtonText(RoundHoles holes) =>
            holes.IsPractice ? PlayItAgain : string.Empty;

        /// <summary>A nine's sum column head: OUT/IN when there are two, 1-9/10-18 and so on otherwise.</summary>
        static string BlockName(int block, int blocks) =>
            blocks == 2 ? (block == 0 ? "OUT" : "IN") : (block * 9 + 1) + "-" + (block * 9 + 9);

        /// <summary>
        /// Sums par over the same hole range as SideScoreInBlock.
        /// </summary>
        static int ParOfBlock(Scorecard card, int block)
        {
            int par = 0;
            for (int i = block * 9; i < Mathf.Min(card.HoleCount, block * 9 + 9); i++)
            {
                par += card.ParOf(i);
            }
            return par;
        }

        /// <summary>
        /// Unplayed holes add nothing, so a nine with no holes played sums to zero.
        /// </summary>
        static int StrokesInBlock(Scorecard card, int player, int block)
        {
            int strokes = 0;
            for (int i = block * 9; i < Mathf.Min(card.HoleCount, block * 9 + 9); i++)
            {
                if (card.IsPlayed(player, i))
                {
                    strokes += card.StrokesOn(player, i);
                }
            }
            return strokes;
        }

        /// <summary>
        /// Returns the first status for the player, or null when there is none or no list.
        /// </summary>
        static RoundUploadStatus StatusOf(IReadOnlyList<RoundUploadStatus> statuses, int player)
        {
            if (statuses == null)
            {
                return null;
            }
            foreach (var status in statuses)
            {
                if (status != null && status.player == player)
                {
                    return status;
                }
            }
            return null;
        }

        /// <summary>
        /// The tees a player played a hole from: as recorded, or for the hole in play the tees teed
        /// off from, or else the player's current tees.
        /// </summary>
        TeeSet TeesFor(Scorecard card, int player, int hole)
        {
            TeeSet? playedFrom = card.TeesOn(player, hole);
            if (playedFrom.HasValue)
            {
                return playedFrom.Value;
            }
            if (hole == course.HoleIndex && course.TeedOffFrom(player).HasValue)
            {
                return course.TeedOffFrom(player).Value;
            }
            return course.TeesOf(player);
        }

        /// <summary>
        /// Compares each player with player 0 on every hole of the track, bounds inclusive; a lone
        /// player always passes.
        /// </summary>
        bool EverybodyOnTheSameTees(Scorecard card)
        {
            for (int i = card.Holes.First; i <= card.Holes.Last; i++)
            {
                for (int p = 1; p < card.PlayerCount; p++)
                {
                    if (TeesFor(card, p, i) != TeesFor(card, 0, i))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The line under the card: each set of tees in play with its length, who changed tees during
        /// the round, and the handicap, tee-shot and house-rule lines.
        /// </summary>
        void FillTeesLine(Scorecard card, DistanceUnit unit)
        {
            // Rebuilt on every show and always displayed once the line exists.
            if (_teesLine == null)
            {
                return;
            }
            _teesLine.Clear();
            _teesLine.style.display = DisplayStyle.Flex;

            // One entry per distinct current tee set, sorted by the TeeSet's default ordering,
            // with its colour swatch and its length over the track.
            var seen = new HashSet<TeeSet>();
            var tees = new List<TeeSet>();
            for (int p = 0; p < card.PlayerCount; p++)
            {
                if (seen.Add(course.TeesOf(p)))
                {
                    tees.Add(course.TeesOf(p));
                }
            }
            tees.Sort();
            foreach (var set in tees)
            {
                var entry = new VisualElement();
                entry.AddToClassList("scorecard-tees-entry");
                var swatch = new VisualElement();
                swatch.AddToClassList("tee-swatch");
                swatch.AddToClassList(TeeLabels.ColorClass(set));
                entry.Add(swatch);
                var text = new Label(TeeLabels.Name(set) + "   " + TeeLabels.Length(course.Yardage.Of(card.Holes, set), unit));
                text.AddToClassList("scorecard-tees-text");
                entry.Add(text);
                _teesLine.Add(entry);
            }

            var changed = new List<string>();
            for (int p = 0; p < card.PlayerCount; p++)
            {
                if (card.ChangedTees(p))
                {
                    // Alone, a player's entry reads TEES, giving "TEES CHANGED DURING THE ROUND."
                    changed.Add(card.PlayerCount > 1 ? PlayerName(p) : "TEES");
                }
            }
            if (changed.Count > 0)
            {
                // Example: three names give "A, B AND C".
                string who = changed.Count > 1
                    ? string.Join(", ", changed.GetRange(0, changed.Count - 1)) + " AND " + changed[changed.Count - 1]
                    : changed[0];
                var line = new Label(who + (card.PlayerCount > 1 ? " CHANGED TEES" : " CHANGED") + " DURING THE ROUND.");
                line.AddToClassList("scorecard-tees-text");
                line.AddToClassList("scorecard-tees-text--changed");
                _teesLine.Add(line);
            }

            // Each note is added in this order; empty ones are skipped.
            string[] notes =
            {
                HandicapLine(card, course.Format, PlayerName),
                TeeShotsLine(card, course.Format, PlayerName),
                HouseRulesText.RulesLine(card),
                HouseRulesText.PickedUpLine(card, PlayerName, course.Format),
                HouseRulesText.FairwayDropLine(card, PlayerName, course.Format),
                HouseRulesText.ConcededLine(card, PlayerName),
            };
            foreach (string note in notes)
            {
                if (note.Length == 0)
                {
                    continue;
                }
                var label = new Label(note);
                label.AddToClassList("scorecard-tees-text");
                label.AddToClassList("scorecard-tees-entry");
                _teesLine.Add(label);
            }
        }

        /// <summary>Alternate shot: who drives on the odd holes and who on the even ones, per side.</summary>
        public static string TeeShotsLine(Scorecard card, RoundFormat format, Func<int, string> nameOf)
        {
            if (card == null || card.Teams == null || format != RoundFormat.AlternateShot || nameOf == null || card.PlayerCount < 2)
            {
                return string.Empty;
            }
            var odd = new List<string>(2);
            var even = new List<string>(2);
            for (int s = 0; s < card.Teams.SideCount; s++)
            {
                odd.Add(nameOf(card.Teams.TeeShotBy(s, 0)));
                even.Add(nameOf(card.Teams.TeeShotBy(s, 1)));
            }
            return "TEE SHOTS   ODD HOLES: " + string.Join(", ", odd) + "   ·   EVEN HOLES: " + string.Join(", ", even);
        }

        /// <summary>
        /// The received-stroke marker for one cell: one dot per stroke received on that hole, at most
        /// three. Empty where none are received.
        /// </summary>
        public static string StrokeDots(int received) =>
            received > 0 ? new string(StrokeDot, Mathf.Min(received, MostStrokeDots)) : string.Empty;

        /// <summary>How many dots a cell carries: none on a gross round or a format that takes no handicaps.</summary>
        public static int DotsFor(Scorecard card, int player, int hole, RoundFormat format)
        {
            if (card == null || !card.IsNet || !RoundFormats.TakesHandicaps(format))
            {
                return 0;
            }
            // A two-player match nets on the pair's difference; everywhere else a player's own strokes.
            return format == RoundFormat.MatchPlay && card.PlayerCount == 2
                ? card.MatchReceivedOn(player, hole) : card.ReceivedOn(player, hole);
        }

        /// <summary>
        /// One player's score cell as the card writes it: their strokes with the received-stroke marker
        /// appended, the marker alone on a hole unplayed, and a plain dash where there is neither.
        /// </summary>
        public static string ScoreCellText(Scorecard card, int player, int hole, RoundFormat format)
        {
            if (card == null)
            {
                return "-";
            }
            bool played = card.IsPlayed(player, hole);
            string strokes = played ? card.StrokesOn(player, hole).ToString(CultureInfo.InvariantCulture) : "-";
            string dots = StrokeDots(DotsFor(card, player, hole, format));
            return dots.Length == 0 ? strokes : played ? strokes + dots : dots;
        }

        /// <summary>
        /// The handicap line of a net round: who receives strokes in a head-to-head round, otherwise
        /// each player's handicap strokes. Empty on a gross round.
        /// </summary>
        public static string HandicapLine(Scorecard card, RoundFormat format, Func<int, string> nameOf)
        {
            if (card == null || !card.IsNet || !RoundFormats.TakesHandicaps(format) || nameOf == null)
            {
                return string.Empty;
            }
            var handicaps = card.Handicaps;

            // A two-player best-ball match counts as head to head and uses course handicaps; plain
            // match play uses match strokes.
            bool headToHead = format == RoundFormat.BestBall && card.PlayerCount == 2 && card.TeamPlay == TeamPlay.Match;
            if ((format == RoundFormat.MatchPlay || headToHead) && card.PlayerCount == 2)
            {
                // Only the first player with strokes is named, and if neither has any the line
                // says so.
                for (int p = 0; p < 2; p++)
                {
                    int strokes = headToHead ? handicaps.CourseHandicapOf(p) : handicaps.MatchStrokesOf(p);
                    if (strokes > 0)
                    {
                        return nameOf(p) + " RECEIVES " + strokes + (strokes == 1 ? " STROKE." : " STROKES.");
                    }
                }
                return "NEITHER PLAYER RECEIVES STROKES.";
            }

            // A lone player gets the line without a name.
            if (card.PlayerCount == 1)
            {
                return "HANDICAP STROKES   " + NetScoring.FormatStrokes(handicaps.CourseHandicapOf(0));
            }

            var parts = new List<string>(card.PlayerCount);
            for (int p = 0; p < card.PlayerCount; p++)
            {
                parts.Add(nameOf(p) + " " + NetScoring.FormatStrokes(handicaps.CourseHandicapOf(p)));
            }
            return "HANDICAP STROKES   " + string.Join("   ·   ", parts);
        }

        /// <summary>
        /// The card's one shared line: a team or practice round's reason for not being saved while the
        /// cloud is in use, otherwise whatever the uploads need the player to know.
        /// </summary>
        void FillNote(IReadOnlyList<RoundUploadStatus> statuses, string teamNote, bool practice)
        {
            if (_note == null)
            {
                return;
            }

            var recorder = _listening;
            bool cloud = recorder != null && recorder.CloudInUse;

            string note = teamNote != null && cloud ? teamNote
                : practice && cloud ? PracticeNote
                : NoteFor(statuses, (p) => PlayerName(p));

            _note.text = note;
            _note.style.display = note.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>The drives line: each player's count of drives used, read off the card.</summary>
        public static string DrivesUsedLine(Scorecard card, Func<int, string> nameOf)
        {
            if (card == null || nameOf == null || card.PlayerCount < 2)
            {
                return string.Empty;
            }
            var lines = new List<string>(card.PlayerCount);
            for (int p = 0; p < card.PlayerCount; p++)
            {
                lines.Add(nameOf(p) + " " + card.ShotsUsedBy(p).ToString(CultureInfo.InvariantCulture));
            }
            return "DRIVES USED   " + string.Join("   ·   ", lines);
        }

        /// <summary>
        /// What the uploads need the player to know, most urgent first. Empty when nobody is counting
        /// or there is nothing to say.
        /// </summary>
        public static string NoteFor(IReadOnlyList<RoundUploadStatus> statuses, Func<int, string> nameOf)
        {
            RoundUploadStatus Find(RoundUploadState state)
            {
                foreach (var status in statuses)
                {
                    if (status != null && status.state == state)
                    {
                        return status;
                    }
                }
                return null;
            }

            if (statuses == null)
            {
                return string.Empty;
            }

            var failed = Find(RoundUploadState.Failed);
            if (failed != null)
            {
                string reason = Sentence(failed.message);
                // The failure names its player and appends the reason when there is one, otherwise
                // just a full stop.
                return nameOf(failed.player) + "'S ROUND WAS NOT SAVED" + (reason.Length > 0 ? ": " + reason : ".");
            }

            foreach (var status in statuses)
            {
                string rule = status != null ? TourWeekText.EntryLine(status.entry) : string.Empty;
                if (rule.Length > 0)
                {
                    // Names the player only when more than one status is listed.
                    return statuses.Count > 1 ? nameOf(status.player) + ": " + rule : rule;
                }
            }

            string auto = AutoPuttNoteFor(statuses, nameOf);
            if (auto.Length > 0)
            {
                return auto;
            }

            var needsPlan = Find(RoundUploadState.NeedsPlan);
            if (needsPlan != null)
            {
                return "SAVING ROUNDS NEEDS THE FULL GAME.";
            }

            if (Find(RoundUploadState.SignInAgain) != null)
            {
                return "SIGN IN AGAIN FROM THE PLAYERS SCREEN TO SAVE THIS ROUND.";
            }

            var held = Find(RoundUploadState.SavedNotCounting);
            if (held != null)
            {
                string reason = Sentence(held.message);
                return "THIS ROUND DOES NOT COUNT TOWARD HANDICAPS" + (reason.Length > 0 ? ": " + reason : ".");
            }

            return string.Empty;
        }

        /// <summary>
        /// The note for players whose rounds were auto-putted. Empty where there are none.
        /// </summary>
        public static string AutoPuttNoteFor(IReadOnlyList<RoundUploadStatus> statuses, Func<int, string> nameOf)
        {
            if (statuses == null)
            {
                return string.Empty;
            }
            var people = new List<int>();
            foreach (var status in statuses)
            {
                if (status != null && status.state == RoundUploadState.AutoPutted)
                {
                    people.Add(status.player);
                }
            }
            return AutoPuttText.CardNote(people, nameOf, statuses.Count == 1);
        }

        /// <summary>
        /// Trims, drops trailing full stops and upper-cases the message, then closes it with a full
        /// stop; empty input gives an empty string. Longer than 64 characters, it is cut to 61 with
        /// an ellipsis before that stop is added.
        /// </summary>
        static string Sentence(string message)
        {
            string s = (message ?? string.Empty).Trim().TrimEnd('.').ToUpperInvariant();
            if (s.Length > 64)
            {
                s = s.Substring(0, 61).TrimEnd() + "...";
            }
            return s.Length > 0 ? s + "." : string.Empty;
        }

        /// <summary>The upload column's words for each state; empty for states that say nothing.</summary>
        public static string UploadTag(RoundUploadState state)
        {
            switch (state)
            {
                case RoundUploadState.Off: return "NOT SAVED";
                case RoundUploadState.Guest: return "GUEST";
                case RoundUploadState.SignInAgain: return "SIGN IN";
                case RoundUploadState.NeedsPlan: return "NEEDS PLAN";
                case RoundUploadState.Posting: return "SAVING";
                case RoundUploadState.Saved: return "SAVED";
                case RoundUploadState.SavedNotCounting: return "SAVED";
                case RoundUploadState.Failed: return "NOT SAVED";
                case RoundUploadState.Computer: return "COMPUTER";
                case RoundUploadState.AutoPutted: return "NOT SAVED";
                default: return string.Empty;
            }
        }

        // The tag's accent, left neutral for the states that are not the player's to act on.
        static string UploadTone(RoundUploadState state)
        {
            switch (state)
            {
                case RoundUploadState.Saved:
                case RoundUploadState.SavedNotCounting:
                    return "scorecard-cell--tag-saved";
                case RoundUploadState.SignInAgain:
                case RoundUploadState.NeedsPlan:
                case RoundUploadState.Failed:
                    return "scorecard-cell--tag-attention";
                default:
                    return null;
            }
        }

        /// <summary>
        /// The full name shortened to fit a cell; falls back to a one-based "Player N".
        /// </summary>
        string PlayerName(int player)
        {
            var turns = course != null ? course.Turns : null;
            return ShortName(turns != null ? turns.NameOf(player) : "Player " + (player + 1));
        }

        /// <summary>A player's name as the card prints it: short names kept as typed, long ones shortened to fit.</summary>
        public static string ShortName(string name, int max = 9)
        {
            string s = (name ?? string.Empty).Trim().ToUpperInvariant();
            if (s.Length <= max)
            {
                return s;
            }
            // "FIRST L." first — it reads as a person; plain truncation is the last resort.
            string[] words = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 1)
            {
                string shortened = words[0] + " " + words[words.Length - 1][0] + ".";
                if (shortened.Length <= max)
                {
                    return shortened;
                }
                s = words[0];
            }
            return s.Length > max ? s.Substring(0, max) : s;
        }

        /// <summary>
        /// A label cell then one cell per hole from start up to end; cellClass may return null for
        /// no class, and the optional playedFrom adds a tee colour class.
        /// </summary>
        static VisualElement Row(string label, int start, int end, Func<int, string> text, Func<int, string> cellClass, string rowClass, Func<int, TeeSet?> playedFrom = null)
        {
            var row = new VisualElement();
            row.AddToClassList("scorecard-row");
            if (rowClass != null)
            {
                row.AddToClassList(rowClass);
            }

            var head = new Label(label);
            head.AddToClassList("scorecard-cell");
            head.AddToClassList("scorecard-cell--label");
            row.Add(head);

            for (int i = start; i < end; i++)
            {
                var cell = new Label(text(i));
                cell.AddToClassList("scorecard-cell");
                string kind = cellClass(i);
                if (kind != null)
                {
                    cell.AddToClassList(kind);
                }
                // The tee colour of the tees the hole was played from.
                if (playedFrom != null && playedFrom(i) is TeeSet tees)
                {
                    cell.AddToClassList("scorecard-cell--" + TeeLabels.ColorClass(tees));
                }
                row.Add(cell);
            }

            return row;
        }

        /// <summary>
        /// Appends one cell after the hole cells, with an optional accent class.
        /// </summary>
        static void Extra(VisualElement row, string text, string kind, string tone = null)
        {
            var cell = new Label(text);
            cell.AddToClassList("scorecard-cell");
            cell.AddToClassList(kind);
            if (tone != null)
            {
                cell.AddToClassList(tone);
            }
            row.Add(cell);
        }

        /// <summary>Hole-out title with the usual golf names for the big numbers (-3 .. +3 over par).</summary>
        public static string ScoreName(int strokes, int par)
        {
            if (strokes == 1)
            {
                return "HOLE IN ONE";
            }
            switch (strokes - par)
            {
                case -3: return "ALBATROSS";
                case -2: return "EAGLE";
                case -1: return "BIRDIE";
                case 0: return "PAR";
                case 1: return "BOGEY";
                case 2: return "DOUBLE BOGEY";
                case 3: return "TRIPLE BOGEY";
                default: return strokes >= par ? (strokes - par) + " OVER PAR" : (par - strokes) + " UNDER PAR";
            }
        }

        /// <summary>
        /// Ignores labels the document did not provide.
        /// </summary>
        static void Set(Label label, string text)
        {
            if (label != null)
            {
                label.text = text;
            }
        }

    }
}
