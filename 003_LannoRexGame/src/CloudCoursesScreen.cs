/*
 * Shows cloud course listings from the menu's CloudCourseLibrary in two tabs, published courses
 * and the player's own uploads, and sends the footer presses on a selected row back to the library
 * as requests. Bind looks up the UI Toolkit elements by name and wires their handlers. Show and
 * Hide toggle the panel's display and the navigation subscription, and the owner calls Update each
 * frame. Update polls the request tasks, pulls the library state (detected by reference), and
 * redraws whenever `_dirty` was set. Risky actions need two presses, tracked by a TwoPressArm
 * keyed with strings from GoKey and DeleteKey. Keyboard and pad focus moves between
 * OnlinePanelFocus stops, often through focus calls scheduled a few milliseconds later.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Cloud;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The cloud courses panel. One tab lists and searches published courses, the
    /// other lists the player's own uploads. Rows can be downloaded, opened,
    /// unpublished, deleted or reported.
    /// </summary>
    internal sealed class CloudCoursesScreen
    {
        /// <summary>
        /// Tab numbers double as indices into `_tabs` and are the values `_tab` and `_rowsTab`
        /// hold.
        /// </summary>
        private const int PublishedTab = 0;
        private const int YoursTab = 1;
        /// <summary>
        /// USS class names switched on and off in Draw and MakeRow.
        /// </summary>
        private const string BadStatusClass = "import-status--bad";
        private const string PublishedTagClass = "course-row-tag--published";
        private const string WarnTagClass = "course-row-tag--warn";
        /// <summary>
        /// Empty list used when a listing or its course list is null, so the row loop in DrawRows
        /// needs no separate null branch.
        /// </summary>
        private static readonly IReadOnlyList<CloudCourseSummary> s_none = new CloudCourseSummary[0];

        /// <summary>
        /// Holds at most one armed confirm, identified by a string key. Draw disarms it once the
        /// selected row no longer matches that key.
        /// </summary>
        private readonly TwoPressArm _arm = new TwoPressArm();
        private readonly CourseMenuContext _ui;
        private readonly CourseDesigner _designer;
        /// <summary>
        /// Indexed by PublishedTab and YoursTab. Bind fills both slots, and either may stay null if
        /// its element is missing.
        /// </summary>
        private readonly Button[] _tabs = new Button[2];
        /// <summary>
        /// `_rowButtons`, `_rows` and `_views` are parallel lists: index i in each describes the
        /// same row. DrawRows clears and refills all three together.
        /// </summary>
        private readonly List<Button> _rowButtons = new List<Button>();
        private readonly List<CloudCourseSummary> _rows = new List<CloudCourseSummary>();
        private readonly List<OnlineCourseView> _views = new List<OnlineCourseView>();
        private VisualElement _panel;
        private VisualElement _searchRow;
        private Button _open;
        private Button _openFromLibrary;
        private Button _search;
        private Button _close;
        private Button _unpublish;
        private Button _delete;
        private Button _report;
        private Button _sendReport;
        private Button _go;
        private TextField _query;
        private Label _seat;
        private Label _usage;
        private Label _detail;
        private Label _status;
        private ScrollView _results;
        /// <summary>
        /// The element this panel's navigation handler is registered on.
        /// </summary>
        private VisualElement _navRoot;
        /// <summary>
        /// Replaced in Bind by the delete button's own text, so the footer can restore it after
        /// showing the armed label.
        /// </summary>
        private string _deleteLabel = "DELETE FROM CLOUD";
        private int _tab;
        /// <summary>
        /// The query last submitted by Search, not the live text in the field. Tab retries and the
        /// refresh after a not_found outcome reuse it.
        /// </summary>
        private string _typedQuery = string.Empty;
        /// <summary>
        /// Course id of the selected row, or null. DrawRows clears it when a rebuilt listing no
        /// longer holds that id.
        /// </summary>
        private string _selectedId;
        /// <summary>
        /// Index of the row that last received focus, or -1. It goes into the focus layout so
        /// navigation can return to that row.
        /// </summary>
        private int _lastRow = -1;
        /// <summary>
        /// Shown in the status line only when no report reason picker and no armed confirm take
        /// priority. `_messageBad` adds the error class.
        /// </summary>
        private string _message = string.Empty;
        private bool _messageBad;
        /// <summary>
        /// While true, Draw moves focus from the placeholder tab to the first row as soon as rows
        /// exist, unless focus has already moved elsewhere inside the panel.
        /// </summary>
        private bool _focusRowsPending;

        /// <summary>
        /// The tab button focused when the panel opens. Draw treats focus still resting here as not
        /// yet moved by the person.
        /// </summary>
        private VisualElement _placeholder;

        // The element waiting to be focused by the next scheduled pass.
        private VisualElement _focusTarget;
        /// <summary>
        /// Keeps FocusLater to a single scheduled callback. Further calls only replace
        /// `_focusTarget`.
        /// </summary>
        private bool _focusScheduled;
        /// <summary>
        /// Last visibility applied to the open buttons, so UpdateOpenButton writes their style only
        /// when it changes.
        /// </summary>
        private bool _openShown;

        // Shows the open buttons for the review gallery.
        private bool _openForReview;
        /// <summary>
        /// True while fixture data is shown. Library reads and every request-starting action are
        /// skipped in this state.
        /// </summary>
        private bool _review;
        /// <summary>
        /// Set whenever visible state changed. Update calls Draw on the next frame, and Draw clears
        /// it.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Listings last pulled from the library. Pull compares them by reference to detect new
        /// data.
        /// </summary>
        private CloudCourseListing _own = CloudCourseListing.NoSeat;
        private CloudCourseListing _published = CloudCourseListing.NoSeat;
        /// <summary>
        /// Built from the three cached inputs below and rebuilt only when one of them changes.
        /// </summary>
        private LocalCourseCopies _copies = LocalCourseCopies.None;
        private CourseCloudLinks _copiesLinks;
        private IReadOnlyList<CourseSpec> _copiesCourses;
        private string _copiesServer;
        /// <summary>
        /// Mirrors the library's busy flag. It disables the footer buttons and blocks Go,
        /// Unpublish, Delete and reporting.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Snapshot of the inputs the rows were last built from. A `_rowsTab` of -1 never matches a
        /// real tab, so it forces a rebuild.
        /// </summary>
        private CloudCourseListing _rowsList;
        private CloudCourseListing _rowsOwn;
        private LocalCourseCopies _rowsCopies;
        private int _rowsTab = -1;
        private DistanceUnit _rowsUnits;
        /// <summary>
        /// The one tracked course request. PollPending reads it each frame and clears it once it
        /// completes.
        /// </summary>
        private Task<CloudCourseOutcome> _pending;
        // Set when the panel closed while a request was still in flight.
        private bool _pendingDetached;
        /// <summary>
        /// Report state: whether the reason picker is open, which reason it shows, the send task,
        /// and the course name used in the result message.
        /// </summary>
        private bool _reporting;
        private int _reportReason;
        private Task<CloudValue<CourseReportReceipt>> _reportPending;
        private string _reportCourse = string.Empty;

        /// <summary>
        /// Only stores its collaborators. Nothing works until Bind finds a panel, because most
        /// members return early while `_panel` is null.
        /// </summary>
        public CloudCoursesScreen(CourseMenuContext ui, CourseDesigner designer)
        {
            _ui = ui;
            _designer = designer;
        }

        /// <summary>
        /// True while the panel is on screen.
        /// </summary>
        public bool IsShowing => _panel != null && _panel.style.display == DisplayStyle.Flex;

        /// <summary>
        /// True while a request is in flight.
        /// </summary>
        public bool IsBusy => _pending != null;

        // ---- SHOWING -----------------------------------------------------

        /// <summary>
        /// Null while the panel is hidden.
        /// </summary>
        public VisualElement Panel => IsShowing ? _panel : null;

        /// <summary>
        /// Returns early when the root has no online panel or the same panel is already bound.
        /// Rebinding the same element therefore never adds its click handlers twice. Every lookup
        /// may come back null, and each hookup below checks for that.
        /// </summary>
        public void Bind(VisualElement root)
        {
            var panel = root.Q<VisualElement>("online-panel");
            if (panel == null || panel == _panel)
                return;

            _panel = panel;
            _open = root.Q<Button>("course-online");
            _openFromLibrary = root.Q<Button>("course-library-online");
            _seat = root.Q<Label>("online-seat");
            _tabs[PublishedTab] = root.Q<Button>("online-tab-published");
            _tabs[YoursTab] = root.Q<Button>("online-tab-yours");
            _searchRow = root.Q<VisualElement>("online-search-row");
            _query = root.Q<TextField>("online-query");
            _search = root.Q<Button>("online-search");
            _usage = root.Q<Label>("online-usage");
            _results = root.Q<ScrollView>("online-results");
            _detail = root.Q<Label>("online-detail");
            _status = root.Q<Label>("online-status");
            _close = root.Q<Button>("online-close");
            _unpublish = root.Q<Button>("online-unpublish");
            _delete = root.Q<Button>("online-delete");
            _report = root.Q<Button>("online-report");
            _sendReport = root.Q<Button>("online-report-send");
            _go = root.Q<Button>("online-go");

            CourseMenuContext.PlainText(_seat, _usage, _detail, _status);

            // Clears cached focus and visibility state left from a previously bound panel, so the
            // next UpdateOpenButton reapplies visibility to newly found buttons when they should
            // show.
            _openShown = false;
            _focusScheduled = false;
            _focusTarget = null;
            if (_open != null) _open.clicked += Show;
            if (_openFromLibrary != null) _openFromLibrary.clicked += Show;
            for (var i = 0; i < _tabs.Length; i++)
            {
                // A copy of the loop variable is needed because the lambda captures a variable,
                // not its value. Capturing `i` directly would make both tabs call SelectTab(2)
                // once the loop ends.
                var tab = i;
                if (_tabs[i] != null) _tabs[i].clicked += () => SelectTab(tab);
            }
            if (_search != null) _search.clicked += Search;
            if (_close != null) _close.clicked += () => Hide();
            if (_unpublish != null) _unpublish.clicked += Unpublish;
            if (_report != null) _report.clicked += Report;
            if (_sendReport != null) _sendReport.clicked += SendReport;
            if (_delete != null)
            {
                // Keeps the designed text so DrawFooter can put it back after the armed label is
                // removed.
                _deleteLabel = _delete.text;
                _delete.clicked += Delete;
                // When focus leaves the button, the arm is asked to release the confirm held for
                // the selected course, and the panel redraws if it did.
                _delete.RegisterCallback<FocusOutEvent>(_ => Released(DeleteKey(SelectedView())));
            }
            if (_go != null)
            {
                _go.clicked += Go;
                _go.RegisterCallback<FocusOutEvent>(_ => Released(GoKey(SelectedView())));
            }
            if (_query != null)
            {
                // Raises the game's text-entry flag while the query field has focus and lowers it
                // when focus leaves.
                _query.RegisterCallback<FocusInEvent>(_ => GameInput.TextEntryActive = true);
                _query.RegisterCallback<FocusOutEvent>(_ => GameInput.TextEntryActive = false);
                // Registered in the trickle-down phase so the panel sees Enter before the text
                // field handles it. Both Enter keys submit the search.
                _query.RegisterCallback<KeyDownEvent>(key =>
                {
                    if (key.keyCode == KeyCode.Return || key.keyCode == KeyCode.KeypadEnter) Search();
                }, TrickleDown.TrickleDown);
            }

            // Cancel closes this panel.
            _panel.RegisterCallback<NavigationCancelEvent>(OnCancel);
            // Starts hidden. IsShowing reads this display value.
            _panel.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Moves focus between the panel's stops, leaving the arrow keys to the
        /// search box while they edit its text.
        /// </summary>
        private void OnNavigate(NavigationMoveEvent evt)
        {
            // Registered on the whole visual tree by Listen. It maps the focused element to a
            // stop, and on some left moves out of a row it first selects that row.
            // OnlinePanelFocus.Next then picks the target. When Next declines, the event passes on
            // untouched.
            if (!IsShowing) return;
            var focused = StopOf(_panel.focusController?.focusedElement as VisualElement);
            if (OnlinePanelFocus.SelectsRowLeft(focused, evt.direction) && focused.Index >= 0 && focused.Index < _rows.Count)
                Select(_rows[focused.Index].id);
            // While a caret key is held in the query field, the move is marked as declined so the
            // arrows keep editing text instead of leaving the field.
            var declined = focused.Zone == OnlineZone.Query && ArrowKeyHeld(evt.direction);
            if (!OnlinePanelFocus.Next(Layout(), focused, evt.direction, declined, out var target))
                return;
            // Stopping the event and having the focus controller ignore it keeps UI Toolkit's
            // built-in navigation from moving focus a second time.
            evt.StopPropagation();
            _panel.focusController?.IgnoreEvent(evt);
            // The person is steering focus now, so Draw must no longer pull focus onto the first
            // row.
            _focusRowsPending = false;
            // Focuses the target when focus was outside every stop or when the target differs from
            // the current stop. Otherwise focus stays where it is.
            if (focused.Zone == OnlineZone.None || !Same(focused, target))
                FocusStop(target);
        }

        private void OnCancel(NavigationCancelEvent evt)
        {
            if (!IsShowing) return;
            // While the Back action reads as held, the event is left alone and the panel stays
            // open.
            if (GameControls.Held(GameAction.Back)) return;
            evt.StopPropagation();
            Hide();
        }

        /// <summary>
        /// Only left and right moves can be caret moves. Up and down always return false.
        /// </summary>
        private static bool ArrowKeyHeld(NavigationMoveEvent.Direction direction)
        {
            if (direction == NavigationMoveEvent.Direction.Left) return GameControls.Held(GameAction.CaretLeft);
            return direction == NavigationMoveEvent.Direction.Right && GameControls.Held(GameAction.CaretRight);
        }

        /// <summary>
        /// Builds the snapshot OnlinePanelFocus uses to choose stops. The query and search stops
        /// count only when the search row is visible on the published tab and the control is
        /// enabled.
        /// </summary>
        private OnlineFocusLayout Layout()
        {
            // The search row exists only on the published tab.
            var searching = _tab == PublishedTab && _searchRow != null && _searchRow.style.display != DisplayStyle.None;
            var layout = new OnlineFocusLayout
            {
                SelectedTab = _tab,
                Query = searching && _query != null && _query.enabledInHierarchy,
                Search = searching && _search != null && _search.enabledInHierarchy,
                Rows = _rowButtons.Count,
                LastRow = _lastRow
            };
            // One flag per footer slot, in Footer order. A slot counts as a stop only if its
            // button exists, is displayed and is enabled.
            var footer = Footer();
            for (var i = 0; i < footer.Length; i++)
                layout.Footer[i] = footer[i] != null
                    && footer[i].style.display != DisplayStyle.None && footer[i].enabledInHierarchy;
            return layout;
        }

        /// <summary>
        /// The footer buttons of the current tab, in focus order.
        /// </summary>
        private Button[] Footer()
        {
            // Slot 0 is always close and slot 3 always go. Slots 1 and 2 hold report and send on
            // the published tab, and unpublish and delete on yours.
            if (_tab == PublishedTab) return new[] { _close, _report, _sendReport, _go };
            return new[] { _close, _unpublish, _delete, _go };
        }

        /// <summary>
        /// Unknown elements map to Nowhere. A match on the query also accepts elements inside the
        /// text field, since focus can sit on its inner input element.
        /// </summary>
        private OnlineStop StopOf(VisualElement element)
        {
            if (element == null) return OnlineStop.Nowhere;
            for (var i = 0; i < _tabs.Length; i++)
                if (element == _tabs[i]) return new OnlineStop(OnlineZone.Tab, i);
            if (_query != null && (element == _query || _query.Contains(element)))
                return new OnlineStop(OnlineZone.Query, 0);
            if (element == _search) return new OnlineStop(OnlineZone.Search, 0);
            var row = _rowButtons.IndexOf(element as Button);
            if (row >= 0) return new OnlineStop(OnlineZone.Row, row);
            var foot = Array.IndexOf(Footer(), element as Button);
            return foot < 0 ? OnlineStop.Nowhere : new OnlineStop(OnlineZone.Footer, foot);
        }

        /// <summary>
        /// An index outside the current lists gives null, so FocusStop then does nothing.
        /// </summary>
        private VisualElement ElementOf(OnlineStop stop)
        {
            switch (stop.Zone)
            {
                case OnlineZone.Tab: return stop.Index >= 0 && stop.Index < _tabs.Length ? _tabs[stop.Index] : null;
                case OnlineZone.Query: return _query;
                case OnlineZone.Search: return _search;
                case OnlineZone.Row: return stop.Index >= 0 && stop.Index < _rowButtons.Count ? _rowButtons[stop.Index] : null;
                case OnlineZone.Footer:
                {
                    var foot = Footer();
                    return stop.Index >= 0 && stop.Index < foot.Length ? foot[stop.Index] : null;
                }
                default: return null;
            }
        }

        private void FocusStop(OnlineStop stop) => ElementOf(stop)?.Focus();

        private static bool Same(OnlineStop a, OnlineStop b) => a.Zone == b.Zone && a.Index == b.Index;

        /// <summary>
        /// Focuses the target a moment later, once it is laid out. A later call
        /// before then replaces the target.
        /// </summary>
        private void FocusLater(VisualElement target)
        {
            // Only the latest target survives. For example, Show asks for the tab and Draw may
            // then ask for row 0 before the 30 ms pass runs, and only row 0 gets focus. The pass
            // also skips elements that have left the panel tree or when the panel has been hidden.
            _focusTarget = target;
            if (_focusScheduled || _panel == null) return;
            _focusScheduled = true;
            _panel.schedule.Execute(() =>
            {
                _focusScheduled = false;
                var element = _focusTarget;
                _focusTarget = null;
                if (element != null && IsShowing && element.panel != null)
                    element.Focus();
            }).ExecuteLater(30);
        }

        /// <summary>
        /// A moment later, puts focus back on a stop of the panel unless another
        /// focus is pending or a visible, enabled element inside the panel
        /// already holds it.
        /// </summary>
        private void RefocusLater()
        {
            // PollPending calls this after a request finishes, when footer buttons may have been
            // disabled or hidden. It defers to any pending FocusLater target.
            if (_panel == null) return;
            _panel.schedule.Execute(() =>
            {
                if (!IsShowing || _focusTarget != null) return;
                var focused = _panel.focusController?.focusedElement as VisualElement;
                if (focused != null && focused.panel != null && _panel.Contains(focused)
                    && focused.resolvedStyle.display != DisplayStyle.None && focused.enabledInHierarchy)
                    return;
                FocusStop(OnlinePanelFocus.Return(Layout()));
            }).ExecuteLater(30);
        }

        /// <summary>
        /// Moves focus back inside when it has left the panel and no focus is pending.
        /// </summary>
        private void KeepFocusInside()
        {
            // Called every frame while the panel shows. It does nothing when no element holds
            // focus, and it uses the default stop, not the return stop.
            if (_focusTarget != null) return;
            var focused = _panel.focusController?.focusedElement as VisualElement;
            if (focused != null && !_panel.Contains(focused))
                FocusStop(OnlinePanelFocus.Default(Layout()));
        }

        /// <summary>
        /// Any request still tracked from before is dropped without its result being read.
        /// </summary>
        public void Opened()
        {
            _review = false;
            _openForReview = false;
            _pending = null;
            _pendingDetached = false;
            UpdateOpenButton();
        }

        /// <summary>
        /// Hides without restoring focus. Dropping `_pending` means PollPending never sees that
        /// task's outcome.
        /// </summary>
        public void Closed()
        {
            Hide(false);
            _review = false;
            _openForReview = false;
            _pending = null;
            _pendingDetached = false;
        }

        /// <summary>
        /// Releases the subscription when the menu is gone for good.
        /// </summary>
        public void Dispose()
        {
            // Listen(false) unregisters the navigation handler from whichever tree root it was on.
            Listen(false);
            _pending = null;
        }

        public void Show()
        {
            // Outside review, the panel opens only with a configured library. ShowReview sets
            // `_review` before calling this to skip that check.
            if (_panel == null)
                return;
            var library = _ui.Library;
            if (!_review && (library == null || !library.Configured))
                return;

            _panel.style.display = DisplayStyle.Flex;
            _tab = PublishedTab;
            _typedQuery = string.Empty;
            _query?.SetValueWithoutNotify(string.Empty);
            _selectedId = null;
            _lastRow = -1;
            _message = string.Empty;
            _arm.Disarm();
            // Forces DrawRows to rebuild even if the listing objects are unchanged.
            _rowsTab = -1;
            Listen(true);
            if (!_review)
            {
                // Starts a browse with an empty query and a limit of 50. Pull then copies the
                // library's current state right away so the first Draw does not show stale data.
                library.Browse(string.Empty, 50);
                Pull(library);
            }

            // Focus goes to the current tab first, and `_focusRowsPending` lets Draw move it to
            // the first row once rows arrive.
            _placeholder = _tabs[_tab];
            _focusRowsPending = true;
            FocusLater(_placeholder);
            Draw();
        }

        /// <summary>
        /// Hides the panel and returns focus to the button that opened it.
        /// </summary>
        public void Hide() => Hide(true);

        /// <summary>
        /// With `restoreFocus` false, the caller takes over focus itself, as ShowCopy and a
        /// finished download do by opening a saved course.
        /// </summary>
        private void Hide(bool restoreFocus)
        {
            if (!IsShowing)
                return;

            _panel.style.display = DisplayStyle.None;
            GameInput.TextEntryActive = false;
            _arm.Disarm();
            _reporting = false;
            _focusRowsPending = false;
            _focusTarget = null;
            Listen(false);
            // A request still running is marked detached, so PollPending routes its result to the
            // designer's note instead of this hidden panel.
            if (_pending != null)
                _pendingDetached = true;
            _review = false;

            // Back to the button it was opened from.
            var opener = _openFromLibrary != null && _panel.parent != null && _panel.parent.ClassListContains("course-panel--library")
                ? _openFromLibrary
                : _open;
            // After 30 ms, focus is restored only if the menu is still open, the panel was not
            // shown again, and the opener is still attached and displayed.
            if (restoreFocus && opener != null)
                opener.schedule.Execute(() =>
                {
                    if (!_ui.IsOpen || IsShowing || opener.panel == null
                        || opener.style.display != DisplayStyle.Flex)
                        return;
                    opener.Focus();
                }).ExecuteLater(30);
        }

        // ---- PER FRAME ---------------------------------------------------

        public void Update()
        {
            // Tasks are polled before the visibility check, so requests and reports that finish
            // after the panel closed are still handled.
            if (_panel == null)
                return;

            UpdateOpenButton();
            PollPending();
            PollReport();
            if (!IsShowing)
                return;

            if (!_review)
            {
                var library = _ui.Library;
                if (library == null || !library.Configured)
                {
                    // Losing the library configuration while open closes the panel without moving
                    // focus.
                    Hide(false);
                    return;
                }
                Pull(library);
            }

            // An armed confirm that expires needs a redraw to put the normal button labels back.
            if (_arm.IsArmed && _arm.Expire(Time.unscaledTimeAsDouble))
                _dirty = true;

            if (_dirty)
                Draw();

            KeepFocusInside();
        }

        /// <summary>
        /// Shows the panel filled with fixture data for the review gallery.
        /// </summary>
        internal void ShowReview(string key)
        {
            // The key "online-signin" shows seatless listings, "online-yours" opens the own tab,
            // and any other key opens the published tab. The fixtures pick the selected course for
            // the key.
            if (_panel == null)
                return;

            var signedOut = key == "online-signin";

            _review = true;
            _own = signedOut ? CloudCourseListing.NoSeat : CloudReviewFixtures.OwnCourses();
            _published = signedOut ? CloudCourseListing.NoSeat : CloudReviewFixtures.PublishedCourses();
            _copies = CloudReviewFixtures.Copies();
            _copiesLinks = null;
            _copiesCourses = null;
            _copiesServer = null;
            _busy = false;
            _pending = null;
            Show();
            // Set after Show, because Show always resets the tab to published.
            _tab = key == "online-yours" ? YoursTab : PublishedTab;
            _selectedId = CloudReviewFixtures.PickFor(key);
            _placeholder = _tabs[_tab];
            _focusRowsPending = true;
            _dirty = true;
            Draw();
        }

        /// <summary>
        /// Makes UpdateOpenButton show the open buttons even without a configured library. Opened
        /// and Closed clear this again.
        /// </summary>
        internal void ShowOpenButtonForReview()
        {
            _openForReview = true;
            UpdateOpenButton();
        }

        /// <summary>
        /// Shows the open buttons only when the cloud library is configured or
        /// the review gallery asks for them.
        /// </summary>
        private void UpdateOpenButton()
        {
            // Returns without change when `_open` is missing, even if the library button exists.
            var show = _openForReview || (_ui.Library != null && _ui.Library.Configured);
            if (_open == null || show == _openShown)
                return;
            _openShown = show;
            _open.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (_openFromLibrary != null)
                _openFromLibrary.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Changes are detected by reference and by the busy flag alone. The library must hand out
        /// a new listing object for the panel to notice new data.
        /// </summary>
        private void Pull(CloudCourseLibrary library)
        {
            var listing = library.Listing;
            var published = library.Published;
            var busy = library.IsBusy;
            if (!ReferenceEquals(listing, _own) || !ReferenceEquals(published, _published) || busy != _busy)
            {
                _own = listing;
                _published = published;
                _busy = busy;
                _dirty = true;
            }

            // The local copies are rebuilt when the links, the saved courses or the server change.
            var links = library.Links;
            var courses = _designer.SavedCourses;
            var server = library.ServerUrl;
            // Ordinal string comparison also treats two null server URLs as equal, so a missing
            // server does not rebuild the copies every frame.
            if (!ReferenceEquals(links, _copiesLinks) || !ReferenceEquals(courses, _copiesCourses)
                || !string.Equals(server, _copiesServer, StringComparison.Ordinal))
            {
                _copies = new LocalCourseCopies(links, courses, server);
                _copiesLinks = links;
                _copiesCourses = courses;
                _copiesServer = server;
                _dirty = true;
            }
        }

        // ---- INPUT -------------------------------------------------------

        private void Select(string courseId)
        {
            // Selecting the already selected course does nothing. Any other course drops the armed
            // confirm, the reason picker and the message, then redraws at once.
            if (string.Equals(courseId, _selectedId, StringComparison.Ordinal))
                return;

            _selectedId = courseId;
            _arm.Disarm();
            _reporting = false;
            _message = string.Empty;
            _dirty = true;
            Draw();
        }

        /// <summary>
        /// Pressing the active tab retries only a failed listing: yours refreshes the library,
        /// published re-runs the last submitted query. Switching tabs resets selection and leaves
        /// focus on the tab.
        /// </summary>
        private void SelectTab(int tab)
        {
            if (tab == _tab)
            {
                // Pressing the current tab again retries a failed listing.
                if (!_review && _tab == YoursTab && _own.State == CloudListState.Failed)
                    _ui.Library?.Refresh();
                else if (!_review && _tab == PublishedTab && _published.State == CloudListState.Failed)
                {
                    var library = _ui.Library;
                    if (library == null) return;
                    library.Browse(_typedQuery, 50);
                }

                return;
            }

            _tab = tab;
            _selectedId = null;
            _lastRow = -1;
            _arm.Disarm();
            _reporting = false;
            _message = string.Empty;
            _focusRowsPending = false;
            _dirty = true;
            Draw();
        }

        private void Search()
        {
            // Searching needs a seat on either listing. It reads the field's current text and only
            // marks the panel dirty, so the next Update redraws.
            if (_review || !IsShowing || (!_own.HasSeat && !_published.HasSeat))
                return;

            _typedQuery = _query?.value ?? string.Empty;
            _selectedId = null;
            _lastRow = -1;
            _arm.Disarm();
            _reporting = false;
            _message = string.Empty;
            _ui.Library?.Browse(_typedQuery, 50);
            _dirty = true;
        }

        /// <summary>
        /// Go first checks CloudRowPress for the selected row. A press that Confirms the armed key
        /// runs the action. Otherwise an Arm press arms the confirm and redraws, and any other
        /// allowed press runs at once. For example, the first press on an armed-kind row arms
        /// "go|Download|c1", and a matching second press downloads.
        /// </summary>
        private void Go()
        {
            var view = SelectedView();
            var press = CloudRowPress.ForPrimary(view);
            if (_review || !IsShowing || _busy || press.Kind == CloudPressKind.Refuse)
                return;

            var confirmed = GoKey(view);
            var now = Time.unscaledTimeAsDouble;
            if (_arm.Confirms(confirmed, now))
            {
                _arm.Disarm();
                ActPrimary(view);
                return;
            }

            _arm.Disarm();
            if (press.Kind == CloudPressKind.Arm)
            {
                _arm.Arm(confirmed, press.Label, press.Note, now);
                _dirty = true;
                Draw();
                return;
            }

            ActPrimary(view);
        }

        /// <summary>
        /// Runs the primary action of the selected row.
        /// </summary>
        private void ActPrimary(OnlineCourseView view)
        {
            // A Show action opens the local copy by its stored name, falling back to the cloud
            // name when the copy has none. Actions not listed below do nothing.
            var library = _ui.Library;
            if (library == null) return;
            var course = view.Course;
            switch (view.Primary)
            {
                case OnlineCourseAction.Show:
                    ShowCopy(view.Copy != null && view.Copy.CourseName.Length > 0
                        ? view.Copy.CourseName
                        : course.name);
                    break;
                case OnlineCourseAction.Download:
                case OnlineCourseAction.UpdateCopy:
                    Start(library.Download(course), CloudCourseNotes.Downloading(course.name, course.sizeBytes));
                    break;
                case OnlineCourseAction.GetVersion:
                    var courseName = view.Copy != null && view.Copy.CourseName.Length > 0
                        ? view.Copy.CourseName
                        : course.name;
                    Start(library.GetVersion(course, courseName), CloudCourseNotes.Downloading(course.name, course.sizeBytes));
                    break;
            }
        }

        /// <summary>
        /// Unpublish runs on a single press, with no armed confirm. It is allowed only on the own
        /// tab for a row that permits it.
        /// </summary>
        private void Unpublish()
        {
            var view = SelectedView();
            if (_review || !IsShowing || _busy || _tab != YoursTab || view.Course == null || !view.CanUnpublish || _ui.Library == null)
                return;

            _arm.Disarm();
            Start(_ui.Library.Unpublish(view.Course), string.Empty);
        }

        /// <summary>
        /// The first press arms with the key "delete|" plus the course id and a label and note from
        /// CloudRowPress. A second press that the arm confirms sends the delete.
        /// </summary>
        private void Delete()
        {
            var view = SelectedView();
            if (_review || !IsShowing || _busy || _tab != YoursTab || view.Course == null || !view.CanDelete || _ui.Library == null)
                return;

            var confirmed = DeleteKey(view);
            var now = Time.unscaledTimeAsDouble;
            if (_arm.Confirms(confirmed, now))
            {
                _arm.Disarm();
                Start(_ui.Library.Delete(view.Course), string.Empty);
                return;
            }

            // Deleting needs a second press.
            var press = CloudRowPress.ForOnlineDelete(view.Course, _own.DisplayName);
            _arm.Arm(confirmed, press.Label, press.Note, now);
            _dirty = true;
            Draw();
        }

        /// <summary>
        /// Only a published course by someone else can be reported.
        /// </summary>
        private bool CanReport(OnlineCourseView view)
            => !_review && _tab == PublishedTab && view?.Course != null && !view.Yours
                && !string.IsNullOrWhiteSpace(view.Course.id);

        /// <summary>
        /// The first press asks for a reason, each further press moves to the
        /// next reason. SEND files the report.
        /// </summary>
        private void Report()
        {
            // With N reasons, a press at the last index wraps back to index 0. Any armed confirm
            // is dropped first.
            var view = SelectedView();
            if (!IsShowing || _busy || _reportPending != null || !CanReport(view))
                return;
            _arm.Disarm();
            if (_reporting)
                _reportReason = (_reportReason + 1) % CourseReportReason.All.Count;
            else
            {
                _reporting = true;
                _reportReason = 0;
                _message = string.Empty;
            }

            _dirty = true;
            Draw();
        }

        /// <summary>
        /// The picker closes before sending. A missing library or service leaves no task, and that
        /// case is shown as a sign-in refusal.
        /// </summary>
        private void SendReport()
        {
            var view = SelectedView();
            if (!IsShowing || _busy || _reportPending != null || !_reporting || !CanReport(view))
                return;

            var library = _ui.Library;
            var pending = library?.Service?.ReportCourseAsync(
                library.Seat, view.Course.id, CourseReportReason.All[_reportReason]);
            _reporting = false;
            if (pending == null)
            {
                SetMessage(CloudCourseNotes.ReportRefused(CloudResult.Failed(
                    "Sign in to report a course.", "not_signed_in")), true);
                Draw();
                return;
            }

            _reportPending = pending;
            // The name is kept because the result message arrives later, possibly after the
            // selection has changed.
            _reportCourse = view.Course.name ?? string.Empty;
            SetMessage("Sending the report...", false);
            Draw();
        }

        /// <summary>
        /// Shows the outcome of a finished report request.
        /// </summary>
        private void PollReport()
        {
            // A faulted or cancelled task reports that the cloud could not be reached. A completed
            // task that is not Ok shows the refusal built from its result. The panel redraws only
            // if it is showing.
            var pending = _reportPending;
            if (pending == null || !pending.IsCompleted) return;
            _reportPending = null;
            if (pending.Status == TaskStatus.RanToCompletion && pending.Result.Ok)
                SetMessage(CloudCourseNotes.Reported(
                    _reportCourse, pending.Result.Value != null && pending.Result.Value.updated), false);
            else
                SetMessage(pending.Status == TaskStatus.RanToCompletion
                        ? CloudCourseNotes.ReportRefused(pending.Result.Result)
                        : "The game couldn't reach the cloud.",
                    true);
            if (IsShowing) Draw();
        }

        /// <summary>
        /// Redraws only when the arm actually held the key and let it go.
        /// </summary>
        private void Released(string key)
        {
            if (_arm.Release(key))
            {
                _dirty = true;
                Draw();
            }
        }

        /// <summary>
        /// Tracks a new request and shows its message while it runs.
        /// </summary>
        private void Start(Task<CloudCourseOutcome> request, string message)
        {
            // Replaces any tracked request and clears the detached flag. The message shows as
            // neutral text while the request runs.
            _pending = request;
            _pendingDetached = false;
            _message = message ?? string.Empty;
            _messageBad = false;
            _dirty = true;
        }

        /// <summary>
        /// Hides without restoring focus, then focuses play only if the designer found the saved
        /// course.
        /// </summary>
        private void ShowCopy(string courseName)
        {
            Hide(false);
            if (_designer.ShowSaved(courseName))
                _designer.FocusPlay();
        }

        /// <summary>
        /// The outcome counts as detached if the panel closed while the request ran, or is hidden
        /// now.
        /// </summary>
        private void PollPending()
        {
            if (_pending == null || !_pending.IsCompleted)
                return;

            var task = _pending;
            _pending = null;
            var detached = _pendingDetached || !IsShowing;
            _pendingDetached = false;
            // A faulted or cancelled task has no outcome. It is reported only when the panel is
            // still open.
            var outcome = task.Status == TaskStatus.RanToCompletion ? task.Result : null;
            if (outcome == null)
            {
                if (!detached)
                {
                    SetMessage("The game couldn't reach the cloud.", true);
                    RefocusLater();
                }

                return;
            }

            // A finished download opens the saved course.
            if (outcome.Ok
                && (outcome.Verb == CloudCourseVerb.Download || outcome.Verb == CloudCourseVerb.Fetch)
                && outcome.CourseName.Length > 0)
            {
                // When open, the panel closes and the saved course opens. When detached, only the
                // designer's list reloads. The note goes to the designer either way.
                if (!detached)
                {
                    Hide(false);
                    if (_designer.ShowSaved(outcome.CourseName))
                        _designer.FocusPlay();
                }
                else
                    _designer.ReloadList();

                if (outcome.Note.Length > 0)
                    _designer.SetNote(outcome.Note);
                return;
            }

            // Detached outcomes that are not downloads leave only a note in the designer, and
            // stale outcomes leave none.
            if (detached)
            {
                if (!outcome.Stale && outcome.Note.Length > 0)
                    _designer.SetNote(outcome.Note);
                return;
            }

            // Stale outcomes clear the message instead of showing their note. A failure shows in
            // the error style.
            SetMessage(outcome.Stale ? string.Empty : outcome.Note, !outcome.Ok);
            RefocusLater();

            // A course that is gone refreshes the list of the current tab.
            if (!outcome.Ok && outcome.Code == "not_found" && _ui.Library != null)
            {
                if (_tab == PublishedTab) _ui.Library.Browse(_typedQuery, 50);
                else _ui.Library.Refresh();
            }
        }

        /// <summary>
        /// Marks the panel dirty without drawing. Callers that need the text at once call Draw
        /// themselves.
        /// </summary>
        private void SetMessage(string text, bool bad)
        {
            _message = text ?? string.Empty;
            _messageBad = bad;
            _dirty = true;
        }

        // ---- DRAWING -----------------------------------------------------

        private static string GoKey(OnlineCourseView view)
            => view?.Course != null ? "go|" + view.Primary + "|" + view.Course.id : null;

        /// <summary>
        /// Unlike the go key, this key leaves out the action, so one delete confirm stays valid for
        /// a course whatever its primary action is. Both keys are null when nothing is selected.
        /// </summary>
        private static string DeleteKey(OnlineCourseView view)
            => view?.Course != null ? "delete|" + view.Course.id : null;

        private void Draw()
        {
            // The flag is cleared before the early return, so a call on an unbound panel still
            // stops Update from retrying every frame.
            _dirty = false;
            if (_panel == null)
                return;

            var yours = _tab == YoursTab;
            var listing = yours ? _own : _published;
            // Signed in means either listing has a seat. The seat label prefers the own listing
            // and falls back to the published one.
            var signedIn = _own.HasSeat || _published.HasSeat;

            for (var i = 0; i < _tabs.Length; i++)
                _tabs[i]?.EnableInClassList("type-button--selected", i == _tab);

            if (_seat != null)
                _seat.text = CloudCourseStatus.SeatLabel(_own.HasSeat ? _own : _published);

            // The search row belongs to the published tab only.
            if (_searchRow != null)
                _searchRow.style.display = yours ? DisplayStyle.None : DisplayStyle.Flex;

            // Searching needs a seat.
            _query?.SetEnabled(signedIn);
            _search?.SetEnabled(signedIn);

            if (_usage != null)
            {
                _usage.style.display = yours ? DisplayStyle.Flex : DisplayStyle.None;
                _usage.text = yours ? CloudCourseStatus.YourCloudHeader(_own) : string.Empty;
            }

            // Rows are drawn before the selection is read, because SelectedView indexes `_views`,
            // which DrawRows may have just rebuilt.
            DrawRows(listing, yours);

            // A confirm is for the course it was asked for. Moving to another
            // course, or to another tab, puts the question away.
            var selected = SelectedView();
            if (_arm.IsArmed && !_arm.Holds(GoKey(selected)) && !_arm.Holds(DeleteKey(selected)))
                _arm.Disarm();

            if (_detail != null)
                _detail.text = selected.Course != null ? DetailFor(selected) : yours ? CloudCourseStatus.YourCloudDetail(_own) : string.Empty;

            // The reason picker only makes sense for the course it was opened on.
            if (_reporting && !CanReport(selected))
                _reporting = false;

            // Status priority is: the reason picker, then the armed note, then the last message,
            // then the listing's own status.
            string status;
            bool bad;
            if (_reporting)
            {
                // The course is present here, because `_reporting` is cleared just above whenever
                // the selection cannot be reported.
                status = CloudCourseNotes.ReportAsk(selected.Course.name);
                bad = false;
            }
            else if (_arm.IsArmed)
            {
                status = _arm.Note;
                bad = false;
            }
            else if (_message.Length > 0)
            {
                status = _message;
                bad = _messageBad;
            }
            else
            {
                status = yours ? CloudCourseStatus.YourCloudStatus(_own)
                    : CloudCourseStatus.PublishedStatus(_published, _typedQuery);
                // A failed listing shows its status as an error.
                bad = listing.State == CloudListState.Failed;
            }

            if (_status != null)
            {
                _status.text = status;
                // The error class is applied only when there is text, so an empty failed status
                // leaves no error styling behind.
                _status.EnableInClassList(BadStatusClass, bad && status.Length > 0);
            }

            // Footer actions are enabled only while the current tab's listing is loaded.
            DrawFooter(selected, yours, listing.State == CloudListState.Loaded);

            // Once rows exist, focus moves from the tab to the first row unless
            // the person already moved it elsewhere in the panel.
            if (_focusRowsPending)
            {
                // Focus already moved by the person inside the panel cancels the pending move.
                // Otherwise the first row gets focus once at least one row exists.
                var focused = _panel.focusController?.focusedElement as VisualElement;
                if (focused != null && _panel.Contains(focused) && focused != _placeholder)
                {
                    _focusRowsPending = false;
                    return;
                }

                if (_rowButtons.Count > 0)
                {
                    _focusRowsPending = false;
                    FocusLater(_rowButtons[0]);
                }
            }
        }

        /// <summary>
        /// Go and delete show the arm's label only while the arm holds their own key. Report and
        /// send are disabled while any request or report is in flight.
        /// </summary>
        private void DrawFooter(OnlineCourseView view, bool yours, bool loaded)
        {
            if (_go != null)
            {
                _go.style.display = view.PrimaryVisible ? DisplayStyle.Flex : DisplayStyle.None;
                _go.text = _arm.Holds(GoKey(view)) ? _arm.Label : view.PrimaryLabel;
                // Go needs the view to allow it, no library request running, and a loaded listing.
                _go.SetEnabled(view.PrimaryEnabled && !_busy && loaded);
            }

            if (_unpublish != null)
            {
                _unpublish.style.display = yours && view.CanUnpublish ? DisplayStyle.Flex : DisplayStyle.None;
                _unpublish.SetEnabled(!_busy && loaded);
            }

            if (_delete != null)
            {
                _delete.style.display = yours && view.CanDelete ? DisplayStyle.Flex : DisplayStyle.None;
                _delete.text = _arm.Holds(DeleteKey(view)) ? _arm.Label : _deleteLabel;
                _delete.SetEnabled(!_busy && loaded);
            }

            // Reporting is offered on the published tab once the list is loaded,
            // one report at a time.
            var reporting = !yours && CanReport(view) && loaded;
            if (_report != null)
            {
                _report.style.display = reporting ? DisplayStyle.Flex : DisplayStyle.None;
                // While the picker is open, the report button shows the current reason instead of
                // REPORT.
                _report.text = _reporting ? "WHY: " + CloudCourseNotes.ReportReason(CourseReportReason.All[_reportReason]) : "REPORT";
                _report.SetEnabled(!_busy && _reportPending == null);
            }
            if (_sendReport != null)
            {
                _sendReport.style.display = reporting && _reporting ? DisplayStyle.Flex : DisplayStyle.None;
                _sendReport.SetEnabled(!_busy && _reportPending == null);
            }
        }

        /// <summary>
        /// Rebuilds the rows when the listing, the copies, the tab or the units
        /// changed, otherwise only redraws the selection.
        /// </summary>
        private void DrawRows(CloudCourseListing list, bool yours)
        {
            // A rebuild happens when the listing, the own listing, the copies, the tab or the
            // distance units changed. Each of these alters the row text or the row actions.
            if (_results == null)
                return;

            var copies = _copies;
            if (!ReferenceEquals(list, _rowsList) || !ReferenceEquals(_own, _rowsOwn)
                || !ReferenceEquals(copies, _rowsCopies) || _tab != _rowsTab
                || _ui.Units != _rowsUnits)
            {
                // A focused row keeps focus on the same course after the
                // rebuild, or on the nearest row when that course is gone.
                var held = _rowButtons.IndexOf(_panel.focusController?.focusedElement as Button);
                var heldId = held >= 0 && held < _rows.Count ? _rows[held].id : null;

                _rowsList = list;
                _rowsOwn = _own;
                _rowsCopies = copies;
                _rowsTab = _tab;
                _rowsUnits = _ui.Units;
                _results.Clear();
                _rowButtons.Clear();
                _rows.Clear();
                _views.Clear();

                foreach (var course in list?.Courses ?? s_none)
                {
                    if (course == null) continue;
                    // Own rows and published rows get their views from different builders, both
                    // informed by the own listing and the local copies.
                    var view = yours ? CloudCourseStatus.ForOwn(course, _own, copies)
                        : CloudCourseStatus.ForPublished(course, _own, copies);
                    var index = _rows.Count;
                    var button = MakeRow(course, view, index);
                    _rows.Add(course);
                    _views.Add(view);
                    _rowButtons.Add(button);
                    _results.Add(button);
                }

                // A selection whose course vanished is cleared, so SelectedView falls back to
                // nothing selected.
                if (_selectedId != null && IndexOf(_selectedId) < 0)
                    _selectedId = null;
                DrawSelection();

                // Focus goes to the same course if it is still listed, otherwise to the nearest
                // row. For example, with row 4 focused and only 3 rows left, focus lands on row 2.
                if (held >= 0 && _rowButtons.Count > 0)
                {
                    var again = heldId != null ? IndexOf(heldId) : -1;
                    _rowButtons[again >= 0 ? again : Math.Min(held, _rowButtons.Count - 1)].Focus();
                }
            }
            else
                DrawSelection();

        }

        /// <summary>
        /// The click handler captures the course id, and the focus handler captures the row index.
        /// A rebuild replaces both along with the button.
        /// </summary>
        private Button MakeRow(CloudCourseSummary course, OnlineCourseView view, int index)
        {
            var courseId = course.id;
            var button = new Button(() => Select(courseId));
            button.AddToClassList("course-row");
            button.AddToClassList("online-row");
            button.RegisterCallback<FocusInEvent>(_ => _lastRow = index);

            // A null name shows as an empty title, upper-cased with the invariant culture.
            var title = new Label((course.name ?? string.Empty).ToUpperInvariant());
            title.AddToClassList("course-row-title");
            button.Add(title);

            var detail = new Label(CloudCourseStatus.Facts(course, _ui.Units));
            detail.AddToClassList("course-row-detail");
            button.Add(detail);

            var foot = new VisualElement();
            foot.AddToClassList("online-row-foot");

            var line = new Label(view.Line);
            line.AddToClassList("course-row-detail");
            line.AddToClassList("online-row-line");
            foot.Add(line);

            // An empty tag is hidden. The tone picks either the accent class or the warn class,
            // never both.
            var tag = view.Tag;
            var label = new Label(tag);
            label.AddToClassList("course-row-tag");
            label.AddToClassList("online-row-tag");
            label.EnableInClassList(PublishedTagClass, view.Tone == CloudTagTone.Accent);
            label.EnableInClassList(WarnTagClass, view.Tone == CloudTagTone.Warn);
            label.style.display = tag.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            foot.Add(label);
            button.Add(foot);

            CourseMenuContext.PlainText(title, detail, line, label);
            return button;
        }

        /// <summary>
        /// Marks only the rows whose id matches `_selectedId` ordinally, and none when nothing is
        /// selected.
        /// </summary>
        private void DrawSelection()
        {
            for (var i = 0; i < _rowButtons.Count; i++)
                _rowButtons[i].EnableInClassList("course-row--selected", string.Equals(_rows[i].id, _selectedId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Linear search over the current rows. It returns -1 when the id is absent, and for a null
        /// id unless a row's id is also null.
        /// </summary>
        private int IndexOf(string courseId)
        {
            for (var i = 0; i < _rows.Count; i++)
                if (string.Equals(_rows[i].id, courseId, StringComparison.Ordinal))
                    return i;
            return -1;
        }

        private OnlineCourseView SelectedView()
        {
            // Returns the shared nothing-selected view when no row matches, so callers read
            // `Course` on the result instead of testing the view for null.
            var index = _selectedId != null ? IndexOf(_selectedId) : -1;
            return index < 0 ? CloudCourseStatus.NothingSelected : _views[index];
        }

        /// <summary>An imported course without its own attribution shows the credit
        /// of its local copy under the detail.</summary>
        private string DetailFor(OnlineCourseView view)
        {
            // The credit is added only for an imported course with blank attribution and a local
            // copy, and only when the saved course yields non-empty credit text.
            var detail = view.Detail;
            var course = view.Course;
            if (course.imported && string.IsNullOrWhiteSpace(course.attribution) && view.Copy != null)
            {
                var credit = CourseInfoText.FullCredit(_designer.FindSaved(view.Copy.FileName));
                if (credit.Length > 0) detail = detail + "\n" + credit;
            }
            return detail;
        }

        /// <summary>
        /// Subscribes to the root of the panel's visual tree, so navigation from anywhere in that
        /// tree reaches OnNavigate. At most one root is subscribed at a time, and passing false, or
        /// a detached panel, unsubscribes it.
        /// </summary>
        private void Listen(bool on)
        {
            var root = on && _panel != null ? _panel.panel?.visualTree : null;
            if (ReferenceEquals(_navRoot, root)) return;
            _navRoot?.UnregisterCallback<NavigationMoveEvent>(OnNavigate, TrickleDown.TrickleDown);
            _navRoot = root;
            _navRoot?.RegisterCallback<NavigationMoveEvent>(OnNavigate, TrickleDown.TrickleDown);
        }
    }
}
