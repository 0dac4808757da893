/*
 * Shows a statistics overlay on a UI Toolkit document and keeps it in step with recorded shots. It
 * looks up named elements, adds its own period and saved-history controls, and on every change
 * Refresh rebuilds a per-club table, a gapping chart and a drawn landing map. All of these read
 * from one SessionLog: either the live SessionStats.Log or a history loaded from
 * LocalPlayersStore.Book. A StatsFilter built from the chosen player, venue and session picks the
 * shots out of that log. Removing or moving a saved session, leaving a shot out, and saving
 * distances all write through the store or app.ApplySettings and then refresh the page; Refresh
 * does nothing unless Open has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// Everything the range has learned about your swing, in one place: how far each
    /// club actually carries, where it goes, how much the face returns, with the
    /// spread around those numbers and the caddie's bag map beside them.
    ///
    /// All of it is measured from the shots you have hit yourself, so what it shows is
    /// your own distances rather than the tour's. Full shots from a clean lie count;
    /// shots from a bad lie, and anything you leave out, stay out of the numbers
    /// but stay on the page.
    [RequireComponent(typeof(UIDocument))]
    public sealed class StatsScreen : MonoBehaviour
    {
        /// <summary>
        /// Optional. When app or its Settings is null, units fall back to yards, the player
        /// selector stays hidden, filters use raw player indices, and SaveDistances returns 0.
        /// </summary>
        [SerializeField] private LannoRexApp app;

        /// Optional: where we are decides which shots are shown first (the range's,
        /// or the course's). Both are always one click away.
        [Tooltip("Optional: where we are decides which shots are shown first (the range's, or the course's).")]
        [SerializeField] private ShotController controller;

        /// <summary>
        /// USS class that drives the fade. Open and Close change it together with style.display, so
        /// the overlay is hidden both by layout and by class.
        /// </summary>
        private const string HiddenClass = "menu-overlay--hidden";
        /// <summary>
        /// Marks whichever toggle button is active. It is applied and cleared only through Select.
        /// </summary>
        private const string SelectedClass = "type-button--selected";

        /// Fewer shots than this and the average wobbles, so a club needs this many
        /// counted shots before its distance is saved.
        public const int ShotsForADistance = 3;

        /// <summary>
        /// Pixel layout of the landing map. AxisWidth is the left column that holds carry labels,
        /// MarginEdge pads the top and right, and BottomBand holds the side labels. SideMargin is
        /// in distance units and is added to the widest offline shot before rounding.
        /// </summary>
        private const float AxisWidth = 34f;
        private const float MarginEdge = 6f;
        private const float BottomBand = 18f;
        private const double SideMargin = 3;

        /// <summary>
        /// References looked up by name in OnEnable. Any of them may be null when the document has
        /// no element of that name, which is why most uses check for null first.
        /// </summary>
        private VisualElement _overlay;
        private VisualElement _players;
        private VisualElement _rows;
        private VisualElement _gapping;
        private VisualElement _plot;
        private VisualElement _shots;
        private VisualElement _empty;
        private VisualElement _body;
        private Label _note;
        private Label _footnote;
        private Label _clubTitle;
        private Label _clubSummary;
        private Label _gapAxis;
        private Label _headCarry;
        private Label _headTotal;
        private Label _headOffline;
        private Label _headSpeed;
        private Button _venueRange;
        private Button _venueCourse;
        private Button _venueAll;
        private Button _reset;
        /// <summary>
        /// Callback passed to Open. Close runs it once and clears it.
        /// </summary>
        private Action _closed;
        /// <summary>
        /// Null means shots from every venue.
        /// </summary>
        private ShotVenue? _venue;

        /// Null means everybody; otherwise that player's own numbers.
        private int? _player;
        /// <summary>
        /// Code of the club shown in detail, compared case-insensitively. When it matches no
        /// summarised club, Refresh picks one.
        /// </summary>
        private string _clubCode;
        /// <summary>
        /// First click of the two-click NEW SESSION confirmation. Open, SetHistory and the second
        /// click clear it.
        /// </summary>
        private bool _resetArmed;
        /// <summary>
        /// Chooses which log the Log property returns, and whether the session picker and session
        /// filtering apply.
        /// </summary>
        private bool _savedHistory;
        /// <summary>
        /// Per-club summaries from the last Refresh, in the order Summarize returns them.
        /// ShowTable, ShowGapping and Selected all read this list.
        /// </summary>
        private List<ClubStatistics> _clubs = new List<ClubStatistics>();
        private SessionLog _history = new SessionLog();
        /// <summary>
        /// Runs parallel to the dropdown's choices. Index 0 is always null, meaning all sessions
        /// combined.
        /// </summary>
        private readonly List<string> _sessionIds = new List<string>();
        private Button _sessionButton;
        private Button _historyButton;
        private VisualElement _historyControls;
        private VisualElement _removePrompt;
        private DropdownField _sessionPicker;
        private Button _removeSession;
        private Button _moveSession;
        private VisualElement _movePrompt;
        private Label _moveMessage;
        private VisualElement _moveChoices;
        private Button _export;
        private Button _distances;
        private Button _close;
        private Label _removeMessage;
        /// <summary>
        /// History session being viewed, or null for all sessions. RefreshSessions resets it to
        /// null when the id no longer appears in the list.
        /// </summary>
        private string _selectedSession;
        /// <summary>
        /// First click of the two-click "forget saved distances" path in SaveDistances.
        /// </summary>
        private bool _forgetArmed;
        /// <summary>
        /// Every handler attached through Click, kept so OnDisable can detach exactly those.
        /// </summary>
        private readonly List<KeyValuePair<Button, Action>> _bound = new List<KeyValuePair<Button, Action>>();

        /// <summary>
        /// In saved-history mode this is the history loaded from the local store; otherwise it is
        /// the live session log shared through SessionStats.
        /// </summary>
        private SessionLog Log => _savedHistory ? _history : SessionStats.Log;
        public bool IsOpen { get; private set; }
        public string SelectedClub => _clubCode;
        private DistanceUnit Units => app != null && app.Settings != null ? app.Settings.units : DistanceUnit.Yards;
        /// <summary>
        /// Session narrowing applies only to saved history; the live log is never filtered by
        /// session.
        /// </summary>
        private string SessionFilter => _savedHistory ? _selectedSession : null;
        /// <summary>
        /// With a player chosen, FilterFor narrows to that player. Otherwise only venue and session
        /// apply, which is the "everybody" view.
        /// </summary>
        private StatsFilter Filter => _player.HasValue ? FilterFor(_player.Value)
            : new StatsFilter { Venue = _venue, SessionId = SessionFilter };

        /// <summary>
        /// With settings present, the player is matched by the stable localId from the player list
        /// rather than by position. Example: player 1 becomes LocalPlayerId = PlayerAt(1).localId.
        /// Without settings the raw index is used instead.
        /// </summary>
        private StatsFilter FilterFor(int player) => app == null || app.Settings == null
            ? new StatsFilter { Player = player, Venue = _venue, SessionId = SessionFilter }
            : new StatsFilter { LocalPlayerId = app.Settings.PlayerAt(player).localId, Venue = _venue, SessionId = SessionFilter };

        #region Lifetime

        private void OnEnable()
        {
            // The ?. lets a document with no root fall through to the null-overlay case below.
            var root = GetComponent<UIDocument>().rootVisualElement;
            _overlay = root?.Q<VisualElement>("stats-overlay");
            // Without the overlay nothing is looked up, subscribed or wired. _overlay stays null,
            // so Open, Close and Refresh all return at once.
            if (_overlay == null)
            {
                return;
            }
            _note = root.Q<Label>("stats-note");
            _footnote = root.Q<Label>("stats-footnote");
            _clubTitle = root.Q<Label>("stats-club-title");
            _clubSummary = root.Q<Label>("stats-club-summary");
            _gapAxis = root.Q<Label>("stats-gap-axis");
            _headCarry = root.Q<Label>("stats-head-carry");
            _headTotal = root.Q<Label>("stats-head-total");
            _headOffline = root.Q<Label>("stats-head-offline");
            _headSpeed = root.Q<Label>("stats-head-speed");
            _venueRange = root.Q<Button>("stats-venue-range");
            _venueCourse = root.Q<Button>("stats-venue-course");
            _venueAll = root.Q<Button>("stats-venue-all");
            _reset = root.Q<Button>("stats-reset");
            _players = root.Q<VisualElement>("stats-players");
            _rows = root.Q<VisualElement>("stats-rows");
            _gapping = root.Q<VisualElement>("stats-gapping");
            _plot = root.Q<VisualElement>("stats-plot");
            _shots = root.Q<VisualElement>("stats-shots");
            _empty = root.Q<VisualElement>("stats-empty");
            _body = root.Q<VisualElement>("stats-body");

            // Source and period are part of what you are looking at, so they live
            // with the name at the top rather than in an unlabeled row of their own.
            root.Q<VisualElement>("stats-periods")?.RemoveFromHierarchy();
            // Built in code on each enable. The removal above keeps a repeated enable from leaving
            // two rows of the same name.
            var periods = new VisualElement { name = "stats-periods" };
            periods.AddToClassList("stats-filters");
            // These two buttons subscribe through their constructors rather than Click, so they
            // are not recorded in _bound.
            _sessionButton = new Button(() => SetHistory(false)) { text = "THIS SESSION" };
            _historyButton = new Button(() => SetHistory(true)) { text = "SAVED LOCAL HISTORY" };
            _sessionButton.AddToClassList("type-button");
            _historyButton.AddToClassList("type-button");
            periods.Add(_sessionButton);
            periods.Add(_historyButton);
            // The row is attached ahead of the players row's siblings only when that parent
            // exists; otherwise it is never added to the tree.
            if (_players?.parent != null)
            {
                _players.parent.Insert(0, periods);
            }
            // BuildHistoryControls places its rows after the element that holds the players row,
            // so it needs _players and that element's own parent.
            BuildHistoryControls();
            // Click skips missing buttons and records each handler for OnDisable.
            Click(_venueRange, () => SetVenue(ShotVenue.Range));
            Click(_venueCourse, () => SetVenue(ShotVenue.Course));
            Click(_venueAll, () => SetVenue(null));
            Click(_reset, ResetSession);
            _export = root.Q<Button>("stats-export");
            // The lambda drops the file path that ExportCsv returns; the result shows in the
            // footnote instead.
            Click(_export, () => ExportCsv());
            _distances = root.Q<Button>("stats-distances");
            // The count SaveDistances returns is likewise dropped here.
            Click(_distances, () => SaveDistances());
            _close = root.Q<Button>("stats-close");
            Click(_close, Close);
            if (_plot != null)
            {
                // DrawPlot paints the landing map whenever the plot repaints; ShowClub asks for
                // that repaint.
                _plot.generateVisualContent += DrawPlot;
            }
            // Every live-log change calls Refresh, which returns immediately while the overlay is
            // closed.
            SessionStats.Log.Changed += Refresh;
            // Starts hidden both by display and by class, so the first Open can fade in.
            _overlay.style.display = DisplayStyle.None;
            _overlay.AddToClassList(HiddenClass);
            IsOpen = false;
        }

        private void OnDisable()
        {
            // Undoes the live-log subscription, the Click handlers and the plot painter that
            // OnEnable attached.
            SessionStats.Log.Changed -= Refresh;
            foreach (var pair in _bound)
            {
                pair.Key.clicked -= pair.Value;
            }
            _bound.Clear();
            if (_plot != null)
            {
                _plot.generateVisualContent -= DrawPlot;
            }
            IsOpen = false;
        }

        #endregion

        #region Opening and closing

        public void Open(Action closed)
        {
            // A second Open while already open is ignored, so the first caller's close callback is
            // not replaced.
            if (_overlay == null || IsOpen)
            {
                return;
            }
            IsOpen = true;
            _closed = closed;
            _resetArmed = false;
            // Clears any remove or move prompt left from the last visit.
            CancelRemoval();
            // Reloaded on each opening, so shots saved since the last visit appear. With no app,
            // null is passed as the player list.
            _history = LocalPlayersStore.Book.History(app != null ? app.Settings?.players : null);
            // Starts on Range at the driving range, and on Course otherwise, including when there
            // is no controller.
            var atRange = controller != null && controller.PlayArea is DrivingRange;
            _venue = atRange ? ShotVenue.Range : ShotVenue.Course;
            // This check uses Log, so it reads the saved history if that mode was left on from the
            // last visit. Example: opened at the range with only course shots recorded, the view
            // falls back to every venue.
            if (Log.ShotsOf(new StatsFilter { Venue = _venue }).Count == 0)
            {
                _venue = null; // nothing recorded here yet: show what there is
            }
            // With more than one player the page opens on the active player; a single player sees
            // everybody (null).
            _player = app != null && app.PlayerCount > 1 ? app.ActivePlayerIndex : (int?)null;
            // Refresh runs first so _clubs is current when choosing the footnote.
            Refresh();
            SetFootnote(_clubs.Count > 0
                ? "Full shots from a clean lie count. Click a shot to leave a mishit out of the numbers."
                : string.Empty);
            // Display is switched on now, but the hidden class is removed 20 ms later. The IsOpen
            // check skips that step if Close ran in between.
            _overlay.style.display = DisplayStyle.Flex;
            // A fresh visual element draws before it lays out, which shows as a flash
            // of an empty overlay; the fade-in waits for the first layout instead.
            _overlay.schedule.Execute(() => { if (IsOpen) { _overlay.RemoveFromClassList(HiddenClass); } })
                .ExecuteLater(20);
        }

        public void Close()
        {
            if (_overlay == null || !IsOpen)
            {
                return;
            }
            // _closed is cleared before the callback runs, so a callback that calls Open again
            // keeps its own new callback.
            IsOpen = false;
            _overlay.AddToClassList(HiddenClass);
            _overlay.style.display = DisplayStyle.None;
            var done = _closed;
            _closed = null;
            done?.Invoke();
        }

        public void SetVenue(ShotVenue? venue)
        {
            // A pending prompt referred to the previous view, so it is hidden before the view
            // changes.
            CancelRemoval();
            _venue = venue;
            Refresh();
        }

        public void SetHistory(bool saved)
        {
            CancelRemoval();
            _savedHistory = saved;
            // The history is reloaded so saves made since Open show up. Reset is disarmed because
            // NEW SESSION does nothing in history mode.
            _history = LocalPlayersStore.Book.History(app != null ? app.Settings?.players : null);
            _resetArmed = false;
            Refresh();
            SetFootnote(saved
                ? "Saved on this computer for the selected players. No internet or account needed."
                : "This session's full shots.");
        }

        public void SetPlayer(int? player)
        {
            CancelRemoval();
            // Null shows everybody; otherwise this is an index into the player list.
            _player = player;
            Refresh();
        }

        /// Null is every session. Sessions are matched globally by their unique
        /// identifier, never by date or selected players.
        public void SetSession(string sessionId)
        {
            CancelRemoval();
            // The id is not checked here. RefreshSessions falls back to all sessions if the id is
            // not in the current list.
            _selectedSession = sessionId;
            Refresh();
        }

        private void BuildHistoryControls()
        {
            // Any earlier copy is removed so a repeated enable leaves only one set of controls.
            _overlay.Q("stats-history-controls")?.RemoveFromHierarchy();
            _historyControls = new VisualElement { name = "stats-history-controls" };
            _historyControls.AddToClassList("stats-history-controls");
            var selector = new VisualElement();
            selector.AddToClassList("stats-history-row");
            _sessionPicker = new DropdownField { name = "stats-session-picker" };
            _sessionPicker.AddToClassList("stats-session-picker");
            // Maps the dropdown position back through _sessionIds. Example: position 0 gives null,
            // meaning all sessions; position 2 gives the second newest session.
            _sessionPicker.RegisterValueChangedCallback(_ =>
            {
                int index = _sessionPicker.index;
                if (index >= 0 && index < _sessionIds.Count)
                {
                    SetSession(_sessionIds[index]);
                }
            });
            // Both buttons only open a prompt. The actual change happens in ConfirmRemoval or
            // ConfirmMove.
            _removeSession = new Button(BeginRemoval) { name = "stats-remove-session", text = "REMOVE SESSION" };
            _removeSession.AddToClassList("type-button");
            _moveSession = new Button(BeginMove) { name = "stats-move-session", text = "MOVE TO..." };
            _moveSession.AddToClassList("type-button");
            selector.Add(_sessionPicker);
            selector.Add(_moveSession);
            selector.Add(_removeSession);
            _historyControls.Add(selector);
            _removePrompt = new VisualElement { name = "stats-remove-prompt" };
            _removePrompt.AddToClassList("stats-history-row");
            _removeMessage = new Label();
            _removeMessage.AddToClassList("stats-remove-message");
            // The confirmation buttons live in their own row, which is shown only by BeginRemoval.
            var confirm = new Button(ConfirmRemoval) { name = "stats-confirm-remove", text = "YES, REMOVE" };
            var cancel = new Button(CancelRemoval) { name = "stats-cancel-remove", text = "KEEP SESSION" };
            confirm.AddToClassList("type-button");
            cancel.AddToClassList("type-button");
            _removePrompt.Add(_removeMessage);
            _removePrompt.Add(confirm);
            _removePrompt.Add(cancel);
            _historyControls.Add(_removePrompt);
            // Moving takes its destination from the players added on PLAYERS, so the
            // row is built per use: it can only ever offer people who exist right now.
            _movePrompt = new VisualElement { name = "stats-move-prompt" };
            _movePrompt.AddToClassList("stats-history-row");
            _moveMessage = new Label();
            _moveMessage.AddToClassList("stats-remove-message");
            _moveChoices = new VisualElement();
            _moveChoices.style.flexDirection = FlexDirection.Row;
            _moveChoices.style.flexWrap = Wrap.Wrap;
            _movePrompt.Add(_moveMessage);
            _movePrompt.Add(_moveChoices);
            _historyControls.Add(_movePrompt);
            // Inserted as the next sibling after the element that holds the players row.
            var parent = _players.parent;
            parent.parent.Insert(parent.parent.IndexOf(parent) + 1, _historyControls);
            // Both prompts start hidden.
            CancelRemoval();
        }

        /// The player a session belongs to must be chosen first.
        private string RemovalPlayerId =>
            app?.Settings == null || (!_player.HasValue && app.PlayerCount != 1)
                ? null : app.Settings.PlayerAt(_player.GetValueOrDefault()).localId;

        private void RefreshSessions()
        {
            // The history controls appear only in saved-history mode.
            _historyControls.style.display = _savedHistory ? DisplayStyle.Flex : DisplayStyle.None;
            if (!_savedHistory)
            {
                return;
            }
            var filter = Filter;
            // The session filter is dropped here so the picker lists every session for the current
            // player and venue, not just the selected one.
            filter.SessionId = null;
            // Shots are grouped by history session, and groups are ordered newest first by the
            // time of each group's earliest shot.
            var groups = _history.ShotsOf(filter)
                .GroupBy(shot => shot.HistorySessionId)
                .OrderByDescending(group => group.Min(shot => shot.TimeUtc))
                .ToList();
            _sessionIds.Clear();
            _sessionIds.Add(null);
            var choices = new List<string> { "ALL SESSIONS · COMBINED HISTORY" };
            foreach (var group in groups)
            {
                _sessionIds.Add(group.Key);
                // Ids starting with "legacy:" show the text after those seven characters plus
                // "(UTC)". Other ids show their first shot's local time. Example: "legacy:X" is
                // listed as "OLDER DAILY GROUP · X (UTC)".
                string started = group.Key.StartsWith("legacy:", StringComparison.Ordinal)
                    ? $"OLDER DAILY GROUP · {group.Key.Substring(7)} (UTC)"
                    : group.Min(shot => shot.TimeUtc).ToLocalTime().ToString(
                        "MMM d, yyyy · h:mm:ss tt", CultureInfo.CurrentCulture);
                // Labels are numbered from 1 to match their positions in _sessionIds. Example:
                // three groups give choices 0 to 3 and _sessionIds [null, a, b, c].
                choices.Add($"{_sessionIds.Count - 1}.  {started} · {group.Count()} SHOTS");
            }
            // A session that was removed, moved or filtered out falls back to all sessions, and
            // any prompt about it is hidden.
            int selected = _sessionIds.IndexOf(_selectedSession);
            if (selected < 0)
            {
                selected = 0;
                _selectedSession = null;
                CancelRemoval();
            }
            _sessionPicker.choices = choices;
            // Set without notifying, so the dropdown's change callback does not call SetSession
            // and start another Refresh.
            _sessionPicker.SetValueWithoutNotify(choices[selected]);
            // With no groups the picker is disabled but still shows the "ALL SESSIONS" entry.
            _sessionPicker.SetEnabled(groups.Count > 0);
            // RemovalPlayerId is non-null only with settings and either a chosen player or exactly
            // one player in the game. Example: a single-player game with _player null resolves to
            // PlayerAt(0).
            _removeSession.SetEnabled(_selectedSession != null && RemovalPlayerId != null);
            _moveSession.SetEnabled(_selectedSession != null && RemovalPlayerId != null && MoveTargets().Count > 0);
            // The first matching reason wins. A missing destination player is reported before a
            // missing session choice.
            _moveSession.tooltip = MoveTargets().Count == 0 && RemovalPlayerId != null
                ? "Add the player these shots belong to on PLAYERS first."
                : RemovalPlayerId == null
                ? "Choose one player before moving a session."
                : _selectedSession == null
                    ? "Choose an individual session first."
                    : "Move this session's shots to the player who hit them.";
            _removeSession.tooltip = RemovalPlayerId == null
                ? "Choose one player before removing a session."
                : _selectedSession == null
                    ? "Choose an individual session first."
                    : "Remove this session's shots for the selected player.";
        }

        private void CancelRemoval()
        {
            // The null checks let the public setters call this even when OnEnable never built the
            // prompts.
            if (_removePrompt != null) _removePrompt.style.display = DisplayStyle.None;
            if (_movePrompt != null) _movePrompt.style.display = DisplayStyle.None;
        }

        /// Every other stored player who could take these shots over, in the order
        /// they were added. Computer players have no history, so they are left out.
        private List<int> MoveTargets()
        {
            // Returns an empty list without settings or without a single owning player; in those
            // cases BeginMove and RefreshSessions keep MOVE disabled.
            var targets = new List<int>();
            if (app?.Settings == null || RemovalPlayerId == null)
            {
                return targets;
            }
            for (int i = 0; i < app.PlayerCount; i++)
            {
                var player = app.Settings.PlayerAt(i);
                // Skips empty slots, computer players and the session's current owner.
                if (player != null && !player.IsComputer && player.localId != RemovalPlayerId)
                {
                    targets.Add(i);
                }
            }
            return targets;
        }

        private void BeginMove()
        {
            // Rechecked here because the button can be reached while its enabled state is stale.
            if (!_savedHistory || _selectedSession == null || RemovalPlayerId == null)
            {
                return;
            }
            CancelRemoval();
            // The count has no venue filter, so it covers range and course shots of that owner in
            // that session.
            var shots = _history.ShotsOf(
                new StatsFilter { LocalPlayerId = RemovalPlayerId, SessionId = _selectedSession });
            // Named, so you cannot move a session and believe you are undoing it.
            _moveMessage.text = "Whose were these " + shots.Count
                + " shots? They move out of " + app.Settings.PlayerAt(_player.GetValueOrDefault()).name
                + "'s stats and into theirs.";
            // The choice buttons are rebuilt on every use, so a player added or removed since the
            // last prompt is reflected.
            _moveChoices.Clear();
            foreach (int target in MoveTargets())
            {
                var to = target;
                // Each button's handler carries its own player index.
                var choice = new Button(() => ConfirmMove(to))
                {
                    text = app.Settings.PlayerAt(to).name.ToUpperInvariant()
                };
                choice.AddToClassList("type-button");
                _moveChoices.Add(choice);
            }
            var keep = new Button(CancelRemoval) { name = "stats-cancel-move", text = "KEEP THEM" };
            keep.AddToClassList("type-button");
            _moveChoices.Add(keep);
            _movePrompt.style.display = DisplayStyle.Flex;
        }

        private void ConfirmMove(int to)
        {
            // Rechecked because the view or selection may have changed after the prompt was shown.
            if (_movePrompt.style.display == DisplayStyle.None || !_savedHistory || _selectedSession == null
                || RemovalPlayerId == null)
            {
                return;
            }
            string from = RemovalPlayerId;
            string session = _selectedSession;
            var destination = app.Settings.PlayerAt(to);
            // MoveSession returns the moved shots, or null when nothing was moved; Book.Error then
            // explains why.
            var moved = LocalPlayersStore.Book.MoveSession(from, session, destination, LocalPlayersStore.Path);
            if (moved == null)
            {
                SetFootnote("The shots could not be moved. Your history is unchanged. " + LocalPlayersStore.Book.Error, false);
                CancelRemoval();
                return;
            }
            // Against the new owner's own handicap, from their own shot record: the
            // same yardstick as the rest of what they have hit.
            ShotGrades.Regrade(moved,
                LocalPlayersStore.Book.Find(destination.localId)?.shots,
                destination.handicap,
                app.Settings.shotGrades);
            LocalPlayersStore.Save();
            // The live log is updated the same way, so the current session view agrees with the
            // saved history.
            SessionStats.Log.Reassign(from, session, destination.localId, to, destination.name);
            _history = LocalPlayersStore.Book.History(app.Settings.players);
            // The moved session no longer belongs to the viewed player, so the selection returns
            // to all sessions.
            _selectedSession = null;
            CancelRemoval();
            Refresh();
            SetFootnote(moved.Count + (moved.Count == 1 ? " shot" : " shots") + " moved to " + destination.name + ".", true);
            // The prompt button that had focus is now hidden, so focus goes to the picker.
            _sessionPicker.Focus();
        }

        private void BeginRemoval()
        {
            if (!_savedHistory || _selectedSession == null || RemovalPlayerId == null)
            {
                return;
            }
            var shots = _history.ShotsOf(
                new StatsFilter { LocalPlayerId = RemovalPlayerId, SessionId = _selectedSession });
            // Named, so neither removal can be confused with the other.
            string who = app.Settings.PlayerAt(_player.GetValueOrDefault()).name;
            // Only one prompt is shown at a time; opening this one hides the move prompt.
            if (_movePrompt != null)
            {
                _movePrompt.style.display = DisplayStyle.None;
            }
            _removeMessage.text = "Remove all " + shots.Count + " shots from this session for "
                + who + "? Includes range and course shots. This cannot be undone. "
                + "Round scores and saved club distances stay unchanged.";
            _removePrompt.style.display = DisplayStyle.Flex;
        }

        private void ConfirmRemoval()
        {
            // Same recheck as ConfirmMove, so a stale click on a hidden or outdated prompt does
            // nothing.
            if (_removePrompt.style.display == DisplayStyle.None || !_savedHistory || _selectedSession == null
                || RemovalPlayerId == null)
            {
                return;
            }
            string player = RemovalPlayerId;
            string session = _selectedSession;
            // A false result leaves both the store and the live log untouched, and Book.Error is
            // shown in the footnote.
            if (!LocalPlayersStore.Book.RemoveSession(player, session, LocalPlayersStore.Path))
            {
                SetFootnote("The session could not be removed. Your history is unchanged. " + LocalPlayersStore.Book.Error, false);
                CancelRemoval();
                return;
            }
            _history = LocalPlayersStore.Book.History(app.Settings.players);
            // The session is dropped from the live log too, so the combined statistics stop
            // counting it.
            SessionStats.Log.RemoveSession(player, session);
            _selectedSession = null;
            CancelRemoval();
            Refresh();
            SetFootnote("Session removed from this player's shot history and combined statistics.", true);
            _sessionPicker.Focus();
        }

        #endregion

        #region Behavior

        public void SelectClub(string code)
        {
            // The code is not checked against the clubs. If it matches none, Refresh picks a club
            // of its own.
            _clubCode = code;
            Refresh();
        }

        /// Writes the shots the page is filtered to as a spreadsheet file in
        /// Sessions/ in the game's own data folder, so the same file with or without
        /// another player's shots is a filter away. Returns the file's path.
        public string ExportCsv()
        {
            // Uses the same filter as the page, so the export covers the chosen player, venue and
            // session.
            var shots = Log.ShotsOf(Filter);
            if (shots.Count == 0)
            {
                SetFootnote("There are no shots in this selection to export.", false);
                return null;
            }
            try
            {
                var folder = Path.Combine(Application.persistentDataPath, "Sessions");
                Directory.CreateDirectory(folder);
                // The file name is built from local time to the second, formatted invariantly.
                var file = Path.Combine(folder,
                    "session-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".csv");
                File.WriteAllText(file, SessionLog.ToCsv(shots, Units));
                SetFootnote(shots.Count + (shots.Count == 1 ? " shot was" : " shots were") + " written to " + file + ".", true);
                return file;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                SetFootnote("The game could not write the file: " + exception.Message, false);
                return null;
            }
        }

        /// Saves what the range has observed as this player's own distances, which
        /// are the caddie's from then on: it picks by them, and rescales the rest of
        /// their bag to match. Only clubs with three good shots behind them are
        /// saved. Returns how many distances were saved.
        public int SaveDistances()
        {
            // Without settings there is nowhere to keep distances, so nothing is saved.
            if (app == null || app.Settings == null)
            {
                return 0;
            }
            // When viewing everybody, distances go to the active player.
            int player = _player ?? app.ActivePlayerIndex;
            // Changes are made to a clone, so the app's settings stay untouched until
            // ApplySettings accepts the whole set.
            var settings = app.Settings.Clone();
            var profile = settings.PlayerAt(player);
            string name = profile.name.ToUpperInvariant();
            // Measured with that player's filter, which keeps the current venue and session.
            var measured = Log.Summarize(FilterFor(player));
            int counted = 0;
            int changed = 0;
            foreach (var club in measured)
            {
                if (club.Count < ShotsForADistance)
                {
                    continue;
                }
                counted++;
                bool existed = profile.carries.TryGetValue(club.Club.Code, out double previous);
                // "Changed" means the club is new, or its carry moved by more than 0.5 m. Example:
                // 150.2 then 150.6 is counted but not changed.
                if (!existed || Math.Abs(previous - club.CarryMean) > 0.5)
                {
                    changed++;
                }
                // Stored in meters, keyed by club code; clubs below the threshold keep any
                // distance saved before.
                profile.carries[club.Club.Code] = club.CarryMean;
            }
            if (counted == 0)
            {
                // With nothing to save, the second click forgets what was saved; the
                // first click just says why nothing is.
                if (profile.carries.Count > 0 && _forgetArmed)
                {
                    profile.carries.Clear();
                    app.ApplySettings(settings);
                    _forgetArmed = false;
                    SetFootnote(name + "'s distances are forgotten: the caddie goes by the tour's again.", true);
                    return 0;
                }
                // Armed only when there is something to forget; otherwise the footnote tells the
                // player how to earn a distance.
                _forgetArmed = profile.carries.Count > 0;
                SetFootnote(_forgetArmed
                        ? "No club has " + ShotsForADistance + " counted shots yet. Click again to forget " + name + "'s saved distances."
                        : "Hit at least " + ShotsForADistance + " good shots with a club first: its average becomes your distance.", false);
                return 0;
            }
            _forgetArmed = false;
            // A false result means the settings were applied but not written to disk, and the
            // footnote says so.
            bool saved = app.ApplySettings(settings);
            // "(n changed)" appears only when some saved clubs kept their old distance.
            SetFootnote(counted + (counted == 1 ? " club was" : " clubs were") + " saved as " + name
                    + "'s distances" + (changed < counted ? " (" + changed + " changed)" : string.Empty)
                    + ": the caddie picks by them, and the rest of the bag is scaled to match."
                    + (saved ? string.Empty : " They last for this session only: they could not be saved to disk."), true);
            return counted;
        }

        private void ResetSession()
        {
            // Saved history cannot be reset from here; the button is also disabled in that mode.
            if (_savedHistory)
            {
                return;
            }
            if (!_resetArmed)
            {
                // Arm first, so an errant click cannot throw the whole set away.
                _resetArmed = true;
                if (_reset != null) { _reset.text = "SURE?  CLICK AGAIN"; }
                return;
            }
            _resetArmed = false;
            _clubCode = null;
            SessionStats.Log.Clear();
            Refresh();
            SetFootnote("A new session has begun: the numbers start again.", true);
        }

        #endregion

        #region Drawing

        private void Refresh()
        {
            // Returns while closed, so live-log changes cost nothing until the overlay is open.
            if (_overlay == null || !IsOpen)
            {
                return;
            }
            // The armed label stays until the next click; otherwise the normal label comes back.
            if (!_resetArmed && _reset != null)
            {
                _reset.text = "NEW SESSION";
            }
            var unit = Units;
            var log = Log;
            // Runs before Filter is used, because it may reset _selectedSession to null, which
            // Filter reads.
            RefreshSessions();
            Select(_sessionButton, !_savedHistory);
            Select(_historyButton, _savedHistory);
            // The clubs that have counted shots in this view.
            _clubs = log.Summarize(Filter);
            Select(_venueRange, _venue == ShotVenue.Range);
            Select(_venueCourse, _venue == ShotVenue.Course);
            Select(_venueAll, _venue == null);
            ShowPlayers();
            int total = 0;
            // The note shows totals of counted shots only.
            foreach (var club in _clubs) { total += club.Count; }
            if (_note != null)
            {
                _note.text = total == 0 ? string.Empty
                    : total + (total == 1 ? " SHOT" : " SHOTS") + "   ·   " + _clubs.Count + (_clubs.Count == 1 ? " CLUB" : " CLUBS");
            }
            bool any = _clubs.Count > 0;
            // hasShots covers every shot in the view. So any false with hasShots true is the "NO
            // COUNTED SHOTS" case.
            bool hasShots = log.ShotsOf(Filter).Count > 0;
            // Once there is nothing left to export or reset, those buttons go (or
            // would go) greyed out; hand the focus to a button that still works rather
            // than leaving it on one that refuses input.
            if (!hasShots && _close != null)
            {
                var focused = _overlay.panel?.focusController?.focusedElement as Button;
                if (focused != null && (focused == _export || focused == _reset))
                {
                    _close.Focus();
                }
            }
            _export?.SetEnabled(hasShots);
            // Reset needs live shots and is never enabled in history mode.
            _reset?.SetEnabled(hasShots && !_savedHistory);
            if (_empty != null)
            {
                _empty.style.display = any ? DisplayStyle.None : DisplayStyle.Flex;
            }
            if (_body != null)
            {
                _body.style.display = any ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (_empty != null)
            {
                // The empty state's title and text come from Label children found by class inside
                // _empty.
                _empty.Q<Label>(null, "stats-empty-title").text =
                    hasShots ? "NO COUNTED SHOTS" : "NO SHOTS IN THIS VIEW";
                _empty.Q<Label>(null, "stats-empty-text").text = hasShots
                    ? "These shots are excluded or were played from a difficult lie. They remain saved and can be exported."
                    : _savedHistory
                    ? "Choose another player, place or session to review saved shots."
                    : "Hit some balls: every full shot is credited to the club in hand. Pick the club before you hit it.";
            }
            if (!any)
            {
                return;
            }
            // With no valid selection, the first club is the default. A scan from the end of the
            // shot list then prefers the most recent club that has a summary.
            if (Selected() == null)
            {
                var all = log.ShotsOf(Filter);
                _clubCode = _clubs[0].Club.Code;
                for (int i = all.Count - 1; i >= 0; i--) // the most recent club that was played
                {
                    if (_clubs.Exists(c => c.Club.Code == all[i].ClubCode))
                    {
                        _clubCode = all[i].ClubCode;
                        break;
                    }
                }
            }
            ShowTable(unit);
            ShowGapping(unit);
            ShowClub(unit);
        }

        private ClubStatistics Selected()
        {
            // Case-insensitive, matching how the table and gapping rows mark their selected club.
            return _clubCode == null ? null : _clubs.Find(c => string.Equals(c.Club.Code, _clubCode, StringComparison.OrdinalIgnoreCase));
        }

        /// The selector for whose shots the page shows: each player, and everybody.
        private void ShowPlayers()
        {
            if (_players == null)
            {
                return;
            }
            // Rebuilt on every refresh, so names and the highlighted player follow the current
            // state.
            _players.Clear();
            // With no app the count is 1, so the loop that reads app.Settings never runs.
            int count = app != null ? app.PlayerCount : 1;
            _players.style.display = count > 1 ? DisplayStyle.Flex : DisplayStyle.None;
            if (count <= 1)
            {
                return;
            }
            for (int i = 0; i < count; i++)
            {
                int player = i;
                var button = new Button(() => SetPlayer(player)) { text = app.Settings.PlayerAt(i).name.ToUpperInvariant() };
                button.AddToClassList("type-button");
                button.AddToClassList("stats-filter");
                Select(button, _player == i);
                _players.Add(button);
            }
            var everybody = new Button(() => SetPlayer(null)) { text = "EVERYBODY" };
            everybody.AddToClassList("type-button");
            everybody.AddToClassList("stats-filter");
            Select(everybody, _player == null);
            _players.Add(everybody);
        }

        /// <summary>
        /// The headers follow the unit; speed is in mph for yards and km/h for meters.
        /// </summary>
        private void ShowTable(DistanceUnit unit)
        {
            if (_rows == null)
            {
                return;
            }
            bool yards = unit == DistanceUnit.Yards;
            if (_headCarry != null) { _headCarry.text = yards ? "CARRY YD" : "CARRY M"; }
            if (_headTotal != null) { _headTotal.text = yards ? "TOTAL YD" : "TOTAL M"; }
            if (_headOffline != null) { _headOffline.text = yards ? "OFFLINE YD" : "OFFLINE M"; }
            if (_headSpeed != null) { _headSpeed.text = yards ? "BALL MPH" : "BALL KM/H"; }
            // Rows are rebuilt from _clubs. Each row's click selects its club and refreshes the
            // page.
            _rows.Clear();
            foreach (var club in _clubs)
            {
                string code = club.Club.Code;
                var row = new VisualElement();
                row.AddToClassList("stats-row");
                row.EnableInClassList("stats-row--selected", string.Equals(code, _clubCode, StringComparison.OrdinalIgnoreCase));
                row.RegisterCallback<ClickEvent>(_ => SelectClub(code));
                row.Add(Cell(club.Club.ShortName.ToUpperInvariant(), "stats-cell--club"));
                row.Add(Cell(club.Count.ToString(CultureInfo.InvariantCulture), "stats-cell--narrow"));
                row.Add(Cell(Number(club.CarryMean, unit), "stats-cell--strong"));
                // A spread needs two shots, so clubs with one shot show "–".
                row.Add(Cell(club.Count > 1 ? "±" + Number(club.CarrySd, unit) : "–", "stats-cell--narrow"));
                row.Add(Cell(Number(club.TotalMean, unit), null));
                row.Add(Cell(Side(club.OfflineMean, unit), null));
                row.Add(Cell(club.Count > 1 ? "±" + Number(club.OfflineSd, unit) : "–", "stats-cell--narrow"));
                row.Add(Cell(SpeedNumber(club.BallSpeedMean, unit), null));
                row.Add(Cell(club.SmashMean.HasValue ? club.SmashMean.Value.ToString("F2", CultureInfo.InvariantCulture) : "–", "stats-cell--narrow"));
                // The gap to the next club is shown to whole units, and GapIsOdd adds a warning
                // style.
                var gap = Cell(club.GapToNextMeters.HasValue ? Number(club.GapToNextMeters.Value, unit, 0) : "–", "stats-cell--narrow");
                gap.EnableInClassList("stats-cell--warn", club.GapIsOdd);
                row.Add(gap);
                _rows.Add(row);
            }
        }

        /// One row per club, drawn as a bar across a shared axis: the longest any
        /// of that club's shots reached down to the shortest it came up, the usual
        /// flight behind it, and the average. Laid over the same span as every
        /// other row, the shelf of the bag reads off it and so do the gaps.
        private void ShowGapping(DistanceUnit unit)
        {
            if (_gapping == null)
            {
                return;
            }
            _gapping.Clear();
            // The span covers, in meters, each club's shortest and longest carry and its mean ±
            // one SD.
            double shortest = double.MaxValue;
            double longest = 0;
            foreach (var club in _clubs)
            {
                shortest = Math.Min(shortest, Math.Min(club.CarryMin, club.CarryMean - club.CarrySd));
                longest = Math.Max(longest, Math.Max(club.CarryMax, club.CarryMean + club.CarrySd));
            }
            // The shared span, padded past the shortest and longest shots and rounded
            // out to the nearest 25, so the ends of the bars are not crammed against
            // the edges, and never narrower than 50.
            const double rungs = 25;
            // Example in display units: shortest 112, longest 187. Then from = floor(104/25)·25 =
            // 100 and to = ceil(195/25)·25 = 200. From never goes below 0.
            double from = Math.Max(0, Math.Floor((UnitConversion.MetersTo(unit, shortest) - 8) / rungs) * rungs);
            double to = Math.Ceiling((UnitConversion.MetersTo(unit, longest) + 8) / rungs) * rungs;
            // Example: both ends at 112.5 give 100 to 125, which widens to 100 to 150.
            if (to - from < 50)
            {
                to = from + 50;
            }

            // Converts a carry to a percent along the shared span, clamped to 0–100. Example: 150
            // on a 100–200 span sits at 50%.
            float Position(double meters) =>
                Mathf.Clamp((float)((UnitConversion.MetersTo(unit, meters) - from) / (to - from) * 100), 0f, 100f);

            foreach (var club in _clubs)
            {
                string code = club.Club.Code;
                var row = new VisualElement();
                row.AddToClassList("gap-row");
                row.EnableInClassList("gap-row--selected", string.Equals(code, _clubCode, StringComparison.OrdinalIgnoreCase));
                row.RegisterCallback<ClickEvent>(_ => SelectClub(code));
                row.Add(Cell(club.Club.ShortName.ToUpperInvariant(), "gap-club"));
                var track = new VisualElement { pickingMode = PickingMode.Ignore };
                track.AddToClassList("gap-track");
                // The range bar spans the club's shortest to longest carry.
                track.Add(Bar("gap-range", Position(club.CarryMin), Position(club.CarryMax)));
                // The ±1 SD bar needs at least two shots.
                if (club.Count > 1)
                {
                    track.Add(Bar("gap-sigma",
                        Position(club.CarryMean - club.CarrySd), Position(club.CarryMean + club.CarrySd)));
                }
                // A zero-width bar at the mean; its visible size comes from the gap-mean class.
                var mean = Bar("gap-mean", Position(club.CarryMean), Position(club.CarryMean));
                track.Add(mean);
                row.Add(track);
                row.Add(Cell(Number(club.CarryMean, unit, 0), "gap-value"));
                _gapping.Add(row);
            }
            // Both ends numbered and labelled within the bar, so the span each row
            // is drawn over reads off the page without being worked out.
            if (_gapAxis != null)
            {
                // The axis label repeats the span's ends in the current unit, together with a key
                // to the bars.
                _gapAxis.text = from.ToString("F0", CultureInfo.InvariantCulture) + "  –  " + to.ToString("F0", CultureInfo.InvariantCulture)
                    + (unit == DistanceUnit.Yards ? " YD" : " M") + " CARRY   ·   BAR = SHORTEST TO LONGEST   ·   SOLID = USUAL (±1 SD)";
            }
        }

        private static VisualElement Bar(string className, float fromPercent, float toPercent)
        {
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.AddToClassList("gap-bar");
            bar.AddToClassList(className);
            bar.style.left = Length.Percent(fromPercent);
            // Positions are percents of the track; reversed ends give a zero width rather than a
            // negative one.
            bar.style.width = Length.Percent(Mathf.Max(0f, toPercent - fromPercent));
            return bar;
        }

        private void ShowClub(DistanceUnit unit)
        {
            // Nothing changes when no club is selected, and the previous detail stays as it was.
            var club = Selected();
            if (club == null)
            {
                return;
            }
            string unitText = unit == DistanceUnit.Yards ? " YD" : " M";
            if (_clubTitle != null)
            {
                _clubTitle.text = club.Club.Name.ToUpperInvariant();
            }
            if (_clubSummary != null)
            {
                _clubSummary.text = "CARRY " + Number(club.CarryMean, unit) + (club.Count > 1 ? " ± " + Number(club.CarrySd, unit) : string.Empty) + unitText
                    + "   ·   " + Side(club.OfflineMean, unit) + (club.Count > 1 ? " ± " + Number(club.OfflineSd, unit) : string.Empty)
                    + "   ·   APEX " + UnitFormat.Height(club.ApexMean, unit).ToUpperInvariant()
                    + "   ·   " + UnitFormat.Spin(club.SpinMean).ToUpperInvariant();
                // Graded shots only: excluded shots and bad lies do not count.
                string grades = ShotGrades.Count(Log.ShotsOf(Filter, club.Club.Code)
                    .Where(shot => shot.CleanLie && !shot.Excluded));
                if (grades.Length > 0)
                {
                    _clubSummary.text += "   ·   GRADES " + grades;
                }
            }
            if (_shots != null)
            {
                _shots.Clear();
                var shots = Log.ShotsOf(Filter, club.Club.Code);
                // The list is walked from its end, so later entries appear first.
                for (int i = shots.Count - 1; i >= 0; i--) // the latest shot at the top
                {
                    _shots.Add(ShotRow(shots[i], unit));
                }
            }
            if (_plot != null)
            {
                // DrawPlot reads Selected() and the filter at paint time, so a repaint is enough
                // to update the map.
                _plot.MarkDirtyRepaint();
            }
        }

        private VisualElement ShotRow(ShotRecord shot, DistanceUnit unit)
        {
            // Counted means a clean lie and not left out, the same test DrawPlot uses for filled
            // dots.
            bool counts = shot.CleanLie && !shot.Excluded;
            var row = new VisualElement();
            row.AddToClassList("stats-shot");
            row.EnableInClassList("stats-shot--out", !counts);
            row.Add(Cell("#" + shot.Number + (shot.Grade != ShotGrade.None ? "  " + ShotGrades.Letter(shot.Grade) : string.Empty), "stats-shot-number"));
            row.Add(Cell(Number(shot.CarryMeters, unit), "stats-shot-carry"));
            row.Add(Cell(Side(shot.CarryOfflineMeters, unit), "stats-shot-side"));
            bool mishit = shot.Strike != StrikeKind.Clean && shot.Strike != StrikeKind.Unknown;
            // The last column shows, in order of precedence: bad lie, left out, a mishit's strike
            // kind, and otherwise ball speed.
            row.Add(Cell(
                !shot.CleanLie ? "BAD LIE" : shot.Excluded ? "LEFT OUT" : mishit ? shot.Strike.ToString().ToUpperInvariant() : SpeedNumber(shot.BallSpeedMps, unit),
                "stats-shot-speed"));
            // Mishit styling is only added to shots that still count.
            row.EnableInClassList("stats-shot--mishit", mishit && counts);
            // Bad-lie shots never count, so only clean-lie rows can be toggled.
            if (shot.CleanLie)
            {
                row.tooltip = shot.Excluded ? "Count this shot again." : "Leave this shot out of the numbers.";
                row.RegisterCallback<ClickEvent>(_ =>
                {
                    // Toggles the flag in whichever log is shown. The exclusion is then written to
                    // the store under the shot's player and local id, saved, and the page
                    // refreshed.
                    Log.SetExcluded(shot, !shot.Excluded);
                    // Saved with the exclusion, so opening the range again restores
                    // the numbers exactly as they were left.
                    LocalPlayersStore.Book.SetExcluded(shot.LocalPlayerId, shot.LocalShotId, shot.Excluded);
                    LocalPlayersStore.Save();
                    Refresh();
                });
            }
            return row;
        }

        /// The bag map for the club in hand: the spread of its shots as they came
        /// down, where the average landed, and the usual one-sigma ring round that.
        private void DrawPlot(MeshGenerationContext context)
        {
            var club = Selected();
            var area = context.visualElement.contentRect;
            // The map is skipped below 40 px on either side.
            if (club == null || area.width < 40f || area.height < 40f)
            {
                return;
            }
            var unit = Units;
            var shots = Log.ShotsOf(Filter, club.Club.Code);
            // Half the fairway width is at least five units so a single shot still
            // draws a narrow strip rather than a line.
            double halfSpan = 5;
            // The half-width starts at 5 units; the carry range comes from every shot in the view,
            // counted or not.
            double shortest = double.MaxValue, longest = 0;
            foreach (var shot in shots)
            {
                halfSpan = Math.Max(halfSpan, Math.Abs(UnitConversion.MetersTo(unit, shot.CarryOfflineMeters)));
                shortest = Math.Min(shortest, UnitConversion.MetersTo(unit, shot.CarryMeters));
                longest = Math.Max(longest, UnitConversion.MetersTo(unit, shot.CarryMeters));
            }
            // The drawable area is what remains after the axis column, the margins and the label
            // band.
            float plotWidth = area.width - AxisWidth - MarginEdge;
            float plotHeight = area.height - MarginEdge - BottomBand;
            // The whole map fits: the fairway widens, and the ground picks up where the
            // shorter shots came from, so it can never read as one long shot past the top.
            double width = Math.Ceiling((halfSpan + SideMargin) / 5) * 5;
            // Example: halfSpan 12.4 gives width ceil(15.4/5)·5 = 20. Carries from 143 to 171 give
            // bottom 135 and top 175.
            double bottom = Math.Floor((shortest - 4) / 5) * 5;   // just short of the shortest shot
            double top = Math.Ceiling((longest + 4) / 5) * 5;
            // One scale, in pixels per unit, serves both axes, so the map is not stretched. The
            // smaller ratio is used so everything fits, and the carry span counts as at least 10
            // units.
            double scale = Math.Min(plotWidth / (2 * width), plotHeight / Math.Max(10, top - bottom));

            // Side −width lands on the axis column. Carry grows upward because y is measured down
            // from top. At reads width and top when it is called, so the reassignments below move
            // it.
            Vector2 At(double side, double carry) =>
                new Vector2(AxisWidth + (float)((side + width) * scale), MarginEdge + (float)((top - carry) * scale));

            // What the scale can show, shown: the ground and the matching span down the
            // page are what the axes are labelled with, too.
            width = plotWidth / (2 * scale);
            // Whichever axis has room to spare is widened to fill the plot, with carry centred on
            // the rounded range. Example: a 400×200 plot with width 20 and span 40 gives scale 5,
            // width 40, and bottom and top unchanged at 135 and 175.
            double middle = 0.5 * (bottom + top);
            double span = plotHeight / (2 * scale);
            bottom = middle - span;
            top = middle + span;

            var painter = context.painter2D;
            painter.lineCap = LineCap.Round;

            // Grid and labels first, underneath everything, so any shot can be read
            // off by eye.
            double grid = top - bottom > 60 ? 10 : 5;
            // The grid step is 10 units when the carry span exceeds 60, otherwise 5.
            painter.lineWidth = 1f;
            // Carry lines start at the first multiple of the step at or above bottom. Each label
            // sits in the axis column, raised 7 px to centre on its line.
            for (double carry = Math.Ceiling(bottom / grid) * grid; carry <= top; carry += grid)
            {
                painter.strokeColor = new Color(1f, 1f, 1f, 0.07f);
                painter.BeginPath();
                painter.MoveTo(At(-width, carry));
                painter.LineTo(At(width, carry));
                painter.Stroke();
                context.DrawText(carry.ToString("F0", CultureInfo.InvariantCulture), new Vector2(2f, At(0, carry).y - 7f),
                    10f, new Color(0.64f, 0.7f, 0.75f, 0.9f));
            }
            // Side lines use the same step. The centre line is brighter, and labels appear only at
            // the centre and at multiples of twice the step, marked R for positive and L for
            // negative.
            for (double side = Math.Ceiling(-width / grid) * grid; side <= width; side += grid)
            {
                bool centre = Math.Abs(side) < 1e-6;
                painter.strokeColor = centre ? new Color(1f, 1f, 1f, 0.32f) : new Color(1f, 1f, 1f, 0.07f);
                painter.BeginPath();
                painter.MoveTo(At(side, bottom));
                painter.LineTo(At(side, top));
                painter.Stroke();
                if (centre || Math.Abs(side % (grid * 2)) < 1e-6)
                {
                    string label = centre ? "0" : Math.Abs(side).ToString("F0", CultureInfo.InvariantCulture) + (side > 0 ? "R" : "L");
                    // Labels are clamped to stay between the axis column and the right edge.
                    float x = Mathf.Clamp(At(side, bottom).x - (centre ? 3f : 9f), AxisWidth, area.width - 24f);
                    context.DrawText(label, new Vector2(x, area.height - 14f), 10f, new Color(0.64f, 0.7f, 0.75f, 0.9f));
                }
            }

            // The mean's side and carry, converted to the same unit as the grid.
            double meanSide = UnitConversion.MetersTo(unit, club.OfflineMean);
            double meanCarry = UnitConversion.MetersTo(unit, club.CarryMean);

            // The ellipse's radii are one SD on each axis, at least 0.3 units so a zero spread
            // still shows. It is traced in 48 segments and closed.
            if (club.Count > 1)
            {
                double spreadSide = Math.Max(0.3, UnitConversion.MetersTo(unit, club.OfflineSd));
                double spreadCarry = Math.Max(0.3, UnitConversion.MetersTo(unit, club.CarrySd));
                painter.BeginPath();
                const int steps = 48;
                for (int i = 0; i <= steps; i++)
                {
                    double angle = i * 2 * Math.PI / steps;
                    var point = At(meanSide + spreadSide * Math.Cos(angle), meanCarry + spreadCarry * Math.Sin(angle));
                    if (i == 0) { painter.MoveTo(point); } else { painter.LineTo(point); }
                }
                painter.ClosePath();
                painter.fillColor = new Color(BrandMark.Gold.r, BrandMark.Gold.g, BrandMark.Gold.b, 0.10f);
                painter.Fill();
                painter.strokeColor = new Color(BrandMark.Gold.r, BrandMark.Gold.g, BrandMark.Gold.b, 0.75f);
                painter.lineWidth = 1.5f;
                painter.Stroke();
            }

            // Counted shots are 4 px filled dots; others are 3.5 px outlines, drawn over the
            // ellipse.
            foreach (var shot in shots)
            {
                bool counts = shot.CleanLie && !shot.Excluded;
                var at = At(UnitConversion.MetersTo(unit, shot.CarryOfflineMeters), UnitConversion.MetersTo(unit, shot.CarryMeters));
                painter.BeginPath();
                painter.Arc(at, counts ? 4f : 3.5f, Angle.Degrees(0f), Angle.Degrees(360f));
                if (counts)
                {
                    painter.fillColor = new Color(0.93f, 0.96f, 1f, 0.92f);
                    painter.Fill();
                }
                else
                {
                    painter.strokeColor = new Color(1f, 1f, 1f, 0.35f);
                    painter.lineWidth = 1f;
                    painter.Stroke();
                }
            }

            // The average itself, crosshaired in gold.
            var mean = At(meanSide, meanCarry);
            // The crosshair is drawn last, 12 px across, so it stays on top of every dot.
            painter.strokeColor = new Color(BrandMark.Gold.r, BrandMark.Gold.g, BrandMark.Gold.b, 1f);
            painter.lineWidth = 2f;
            painter.BeginPath();
            painter.MoveTo(mean + new Vector2(-6f, 0f));
            painter.LineTo(mean + new Vector2(6f, 0f));
            painter.MoveTo(mean + new Vector2(0f, -6f));
            painter.LineTo(mean + new Vector2(0f, 6f));
            painter.Stroke();
        }

        #endregion

        #region Formatting

        private static string Number(double meters, DistanceUnit unit, int decimals = 1)
        {
            // Converts from meters to the chosen unit and formats invariantly, with one decimal by
            // default.
            return UnitConversion.MetersTo(unit, meters).ToString("F" + decimals, CultureInfo.InvariantCulture);
        }

        /// Signed, because the map is signed: a shot drifts left or right, and an
        /// average does too. Zero is left alone rather than shown as "0.0R".
        private static string Side(double meters, DistanceUnit unit)
        {
            // The magnitude is converted first; anything under 0.05 prints as plain "0.0".
            // Example: −3.24 m in meters prints "3.2 L".
            double value = UnitConversion.MetersTo(unit, Math.Abs(meters));
            if (value < 0.05)
            {
                return "0.0";
            }
            return value.ToString("F1", CultureInfo.InvariantCulture) + (meters > 0 ? " R" : " L");
        }

        private static string SpeedNumber(double mps, DistanceUnit unit)
        {
            // Yards pair with mph through MpsToMph; meters pair with km/h via ×3.6. Example: 70
            // m/s prints 252.0.
            double value = unit == DistanceUnit.Yards ? UnitConversion.MpsToMph(mps) : mps * 3.6;
            return value.ToString("F1", CultureInfo.InvariantCulture);
        }

        private static Label Cell(string text, string className)
        {
            // Cells ignore picking, so clicks reach the row that owns them.
            var cell = new Label(text) { pickingMode = PickingMode.Ignore };
            cell.AddToClassList("stats-cell");
            if (!string.IsNullOrEmpty(className))
            {
                cell.AddToClassList(className);
            }
            return cell;
        }

        private void SetFootnote(string text, bool? good = null)
        {
            if (_footnote == null)
            {
                return;
            }
            // With good left null both status classes are cleared; true marks the note good and
            // false marks it bad.
            _footnote.text = text;
            _footnote.EnableInClassList("setting-note--good", good == true);
            _footnote.EnableInClassList("setting-note--bad", good == false);
        }

        #endregion

        #region Shared

        private void Click(Button button, Action action)
        {
            // Null buttons are skipped. Each handler is recorded so OnDisable can detach it.
            if (button != null)
            {
                button.clicked += action;
                _bound.Add(new KeyValuePair<Button, Action>(button, action));
            }
        }

        private static void Select(Button button, bool selected)
        {
            // Adds or removes the selected class to match the flag; a null button is ignored.
            if (button != null)
            {
                button.EnableInClassList(SelectedClass, selected);
            }
        }

        #endregion
    }
}
