/*
 * Runs the in-menu screen that searches the public map for golf courses, starts, confirms, cancels
 * and finishes import, refresh and rebuild jobs, and shows a report on a surveyed course. Searches
 * and report reads run as background tasks whose handles sit in fields, and Update picks up
 * finished ones on the main thread. Update also polls the shared job held by CourseImportWork and
 * redraws its progress through ShowWork, which caches what it last drew. While the menu is shut, a
 * coroutine started by Watch polls the job instead, and messages wait in _announce, or a search
 * waits in the static _searchLater, until the menu opens. Replace, cancel and rebuild share one
 * TwoPressArm, and the prefix of its key tells which button shows the armed label. Bind must run
 * first, since most entry points return early while the panel is unbound.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using LannoRex.Core;
using LannoRex.Connectors.CourseImport;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The screen for bringing a real course in from the public map (OpenStreetMap), and
    /// for the report on a course that came from it. It opens on IMPORT A REAL COURSE.
    /// </summary>
    internal sealed class CourseImportScreen
    {
        /// <summary>
        /// The menu context supplies the open state, the coroutine host, click wiring and the cloud
        /// settings; the designer holds the loaded course and takes the one-line notes this screen
        /// posts.
        /// </summary>
        private readonly CourseMenuContext _ui;
        private readonly CourseDesigner _designer;

        /// <summary>
        /// Filled by Bind from the menu's document; any that the document lacks stay null, so each
        /// use checks for null first.
        /// </summary>
        private VisualElement _importPanel;
        private Label _title;
        private Label _about;
        private VisualElement _searchRow;
        private TextField _importQuery;
        private ScrollView _importResults;
        private VisualElement _progressRow;
        private Label _found;
        private Label _step;
        private Label _importStatus;
        private VisualElement _importFill;
        private Button _importGo;
        private Button _importSearch;
        private Button _importCancel;
        private Button _importRebuild;
        private Button _refine;
        /// <summary>
        /// These two buttons show the progress banner while an import runs, and ShowWork puts their
        /// own labels back otherwise.
        /// </summary>
        private Button _courseImport;
        private Button _libraryImport;

        /// <summary>
        /// Replaced whole when a search finishes and emptied when one begins; _chosen indexes into
        /// it, with -1 for no pick, and every use checks the range again because the list can be
        /// swapped.
        /// </summary>
        private List<CourseSearchResult> _results = new List<CourseSearchResult>();
        private int _chosen = -1;
        /// <summary>
        /// Made per search in BeginSearch and cancelled and disposed by CancelSearch. A non-null
        /// _searching means a search is in flight and blocks a second one. _searchedNear only picks
        /// the wording for an empty result.
        /// </summary>
        private CancellationTokenSource _searchCancel;
        private Task<List<CourseSearchResult>> _searching;
        private bool _searchedNear;

        // The last look at the importing job drawn, so ShowWork can tell a new job or step
        // from one already on screen and skip redrawing it.
        private bool _shownValid;
        private ImportJob _shownJob;
        private string _shownStage;
        private string _shownStep;
        /// <summary>
        /// -1 is also what ShowWork computes when there is no job; _shownValid being false still
        /// forces the first draw.
        /// </summary>
        private int _shownPercent = -1;
        private bool _shownWaiting;

        /// <summary>
        /// The job whose waiting state has already been announced, so PollWork says it once per
        /// job; confirming or choosing also sets it.
        /// </summary>
        private ImportJob _toldWaiting;
        /// <summary>
        /// Whether the result list currently holds course-choice rows rather than search results;
        /// ShowWork compares it with the job's state to rebuild the list when the question appears
        /// or goes.
        /// </summary>
        private bool _choicesShown;
        /// <summary>
        /// Handle of the running Watching coroutine, or null; the coroutine clears it itself when
        /// no job is working.
        /// </summary>
        private Coroutine _watcher;

        // The report on a surveyed course, opened from the course list.
        private Button _reportButton;
        /// <summary>
        /// The report shares the panel with the search. _reportMode switches between them, and a
        /// report read that finishes after the mode was left is dropped by PickUpReport.
        /// </summary>
        private ScrollView _report;
        private bool _reportMode;
        private CourseSpec _reportCourse;
        private List<string> _reportNotes;
        private Task<ImportReport> _reportTask;

        // Replacing a saved course, cancelling and rebuilding each need a second press.
        private readonly TwoPressArm _arm = new TwoPressArm();
        /// <summary>
        /// Arm keys are these prefixes followed by the target's name or reference, and
        /// RefreshImportButtons and RefreshRebuildButton look at the prefix to decide which button
        /// carries the armed label.
        /// </summary>
        private const string ImportRowSelectedClass = "course-row--selected";
        private const string BadStatusClass = "import-status--bad";
        private const string ImportLabel                = "IMPORT";
        private const string ImportAnywayLabel          = "IMPORT ANYWAY";
        private const string CourseImportLabel          = "IMPORT A REAL COURSE";
        private const string CancelLabel                = "CANCEL";
        private const string CancelKey                  = "cancel";
        private const string ReplaceKeyPrefix           = "replace:";
        private const string ReportTitle                = "COURSE REPORT";
        private const string RebuildLabel               = "REBUILD";
        private const string RebuildKeyPrefix           = "rebuild:";

        // The saved course's own source folder, looked up once per course so the buttons
        // do not read the disk every frame.
        private string _sourceKey;
        private string _sourceFolder;

        // A course the map could not find while the menu was shut: searched near its
        // position the moment the menu is open again.
        private static FamousCourse _searchLater;

        /// <summary>
        /// Brings in a known course by its own OpenStreetMap element instead of looking it
        /// up again by name.
        /// </summary>
        public void ImportFamous(FamousCourse course)
        {
            // Nothing happens without a course or a bound panel, or while any job is already
            // working, because CourseImportWork runs one job at a time.
            if (course == null || _importPanel == null || CourseImportWork.IsWorking) return;
            // The element is addressed directly by its stored type and id, with the stored
            // position marked as known.
            var link = new OsmLink
            {
                Type = course.ElementType,
                Id = course.ElementId,
                HasPosition = true,
                Latitude = course.Latitude,
                Longitude = course.Longitude,
            };
            Begin(ImportJob.ImportElement(
                CourseImportWork.Importer(ServerUrl()),
                link,
                course.Name,
                course.Address,
                CoursePlayer.CoursesFolder,
                null,
                course.Selector));
            // Begin posts no note, so the designer is told here that the import has started.
            _designer.SetNote(CourseCardText.FamousImporting(course.Name));
        }

        // ----- When the map no longer has a known course ----------------------------------

        /// <summary>
        /// When a known course is not on the map any more, searches near its position
        /// instead - now if the menu is open, otherwise the next time it is.
        /// </summary>
        private bool SearchInstead(ImportJob job)
        {
            // Only a job that ended because its element is gone from the map qualifies; false lets
            // Finish report the failure in its usual way.
            if (job == null || !job.NotOnMap) return false;
            // The job's reference and selector lead back to the known course; a job that matches
            // none falls back to the normal failure message.
            var course = LannoRex.Core.FamousCourses.Find(job.Reference, job.Selector);
            if (course == null) return false;
            // Both branches return true so that Finish skips its own failure message: an open menu
            // searches now, while a shut one keeps the course for SearchWhenOpen and shows a
            // toast.
            if (_ui.IsOpen)
            {
                SearchFor(course);
                return true;
            }

            _searchLater = course;
            Toast("Import stopped", "OPEN COURSES TO SEARCH NEARBY");
            return true;
        }

        private void SearchWhenOpen()
        {
            // Called from Update every frame, so it waits until the menu is open and the panel is
            // bound.
            if (_searchLater == null || !_ui.IsOpen || _importPanel == null) return;
            FamousCourse course = _searchLater;
            // Cleared before searching, so the pending search runs once.
            _searchLater = null;
            SearchFor(course);
        }

        /// <summary>
        /// Unity calls this before the first scene loads, which drops a course left from an earlier
        /// play session when the editor keeps static fields between runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ForgetSearchLater()
        {
            _searchLater = null;
        }

        private void SearchFor(FamousCourse course)
        {
            string lead = CourseCardText.SearchInsteadNote(course.Name);
            // Show, which comes next, resets the status and leaves report mode. CancelSearch must
            // clear _searching before SearchNear, which returns at once while a search is in
            // flight. The query is emptied without raising change events.
            _designer.SetNote(lead);
            Show();
            CancelSearch();
            _importQuery?.SetValueWithoutNotify(string.Empty);
            SearchNear(course, lead);
        }

        /// <summary>Searches by the course's coordinates rather than its name, and offers
        /// whatever golf course is near them.</summary>
        private void SearchNear(FamousCourse course, string lead)
        {
            // A search already in flight wins, and this call does nothing.
            if (_searching != null) return;
            CourseImportService importer = CourseImportWork.Importer(ServerUrl());
            // BeginSearch creates the token source, so it must come before the token is read.
            BeginSearch(lead, true);
            // Read on the main thread and captured as plain values, so the background task reads
            // no shared object.
            double latitude = course.Latitude;
            double longitude = course.Longitude;
            string near = course.Place;
            CancellationToken token = _searchCancel.Token;
            // Passing the token to Task.Run as well keeps the task from starting if it is
            // cancelled first.
            _searching = Task.Run(() => importer.SearchNearAsync(latitude, longitude, near, token), token);
            SetImportStatus(Led(CourseCardText.SearchingNear(course.Place)), false);
            RefreshImportButtons();
        }

        /// <summary>The line that explains why a search was started; the search's own
        /// status lines are put after it.</summary>
        private string _searchLead;

        private string Led(string text)
        {
            // An empty lead leaves the text as it is; otherwise a lead "Not on the map." and a
            // text "Searching..." become "Not on the map. Searching...".
            return string.IsNullOrEmpty(_searchLead) ? text : _searchLead + " " + text;
        }

        /// <summary>
        /// Opens the screen on the loaded course's report.
        /// </summary>
        public void ShowReport()
        {
            // The report opens only for a surveyed course; any other loaded course leaves the
            // screen as it is.
            ShowReport(Course, null);
        }

        /// <summary>
        /// Reads a course's report in the background and shows it.
        /// <paramref name="keptNotes"/> carries lines earlier work left, above the report.
        /// </summary>
        private void ShowReport(CourseSpec course, List<string> keptNotes)
        {
            // The report is opened only on a bound panel and for a surveyed course; any other case
            // leaves the screen untouched.
            if (_importPanel == null || _report == null || course == null || !course.IsSurveyed) return;
            // The order matters: a running search is stopped, the mode is set before ShowMode
            // reads it, old rows are cleared, and the cache is reset so ShowWork draws its lines
            // again.
            CancelSearch();
            _arm.Disarm();
            _reportMode = true;
            _reportCourse = course;
            _reportNotes = keptNotes;
            _importPanel.style.display = DisplayStyle.Flex;
            ShowMode();
            _report.Clear();
            ForgetShownWork();
            // Placeholder status until PickUpReport finds the background read done.
            SetImportStatus("Reading the course...", false);
            // The report is built off the main thread from the captured course; the property-line
            // check's note, if any, joins the report's notes, and its flag says whether a line is
            // coming.
            _reportTask = Task.Run(() =>
            {
                ImportReport report = ImportReport.Of(course);
                string line = PropertyLineUpkeep.NoLineNote(course, out bool hasLine);
                report.NoLineComing = !hasLine;
                if (line != null) report.Notes.Add(line);
                return report;
            });
            // ShowWork runs after the status line is set, so a running job on this course can
            // replace the placeholder with its stage.
            ShowWork();
            RefreshImportButtons();
        }

        private void PickUpReport()
        {
            // Polled each frame; the task is taken and cleared before the mode check, so a read
            // the screen has left is dropped once and never picked up again.
            if (_reportTask == null || !_reportTask.IsCompleted) return;
            Task<ImportReport> task = _reportTask;
            _reportTask = null;
            // The screen has left the report while it was being read.
            if (!_reportMode) return;
            // A finished read fills the report, and a faulted one shows its failure, while a
            // cancelled one changes nothing.
            if (task.Status == TaskStatus.RanToCompletion)
            {
                FillReport(task.Result);
                return;
            }
            if (!task.IsCanceled)
            {
                SetImportStatus(ImportMessages.Failure(task.Exception, false), true);
            }
        }

        private void FillReport(ImportReport report)
        {
            // Uses the course saved by ShowReport, not the loaded one, so the report stays on the
            // course it was read for.
            CourseSpec course = _reportCourse;
            if (_report == null || course == null) return;
            _report.Clear();

            var head = new VisualElement();
            head.AddToClassList("import-report-head");
            head.Add(ReportLabel(course.name.ToUpperInvariant(), "import-report-name"));
            head.Add(ReportLabel(
                string.Join("   ·   ", ImportReportText.Facts(course, report)),
                "import-report-facts"));
            if (CourseCardText.IsFromShelf(course))
            {
                head.Add(ReportLabel(
                    "This course was created from public map data (OpenStreetMap). It is not affiliated with or endorsed by any real course or club.",
                    "import-report-note"));
            }
            // Notes kept from earlier work come before the report's own notes.
            if (_reportNotes != null)
            {
                foreach (string note in _reportNotes) head.Add(ReportLabel(note, "import-report-note"));
            }
            foreach (string note in ImportReportText.Notes(report))
            {
                head.Add(ReportLabel(note, "import-report-note"));
            }
            _report.Add(head);

            // Holes can only be picked on the course that is loaded.
            bool interactive = course == _designer.Course;
            List<ImportReportRow> rows = ImportReportText.Rows(report);
            foreach (ImportReportRow row in rows)
            {
                int index = row.Index;
                // The index is copied to a local so each button's click calls PickHole with its
                // own row.
                var button = new Button(() => PickHole(index));
                button.AddToClassList("course-row");
                button.AddToClassList("import-report-row");
                button.Add(ReportLabel(row.Title, "course-row-title"));
                if (row.Tags.Count > 0)
                {
                    button.Add(ReportLabel(string.Join("   ·   ", row.Tags), "import-report-tags"));
                }
                button.Add(ReportLabel(row.Text, "course-row-detail"));
                // Rows for a course other than the loaded one are drawn but disabled.
                button.SetEnabled(interactive);
                _report.Add(button);
            }

            // The hint to pick a hole is added only when there are rows and they can be clicked.
            SetImportStatus(
                report.Summary + (rows.Count > 0 && interactive ? " Pick a hole to look at it." : string.Empty),
                false);
            RefreshImportButtons();
        }

        /// <summary>
        /// Selects the hole and opens the workspace's shape tab on it.
        /// </summary>
        private void PickHole(int index)
        {
            // The click does nothing if the report's course is no longer the loaded one or the
            // hole index is out of range.
            if (_reportCourse != Course || index < 0 || index >= Course.holes.Count) return;
            // The hole is selected and both hole views refreshed before the screen hides and the
            // shape tab opens on it.
            _designer.Hole = index;
            _designer.RefreshHoles();
            _designer.RefreshHole(true);
            Hide();
            _ui.SelectWorkspaceTab(CourseWorkspace.Shape);
        }

        /// <summary>
        /// Switches the title and the visible parts between importing and the report.
        /// </summary>
        private void ShowMode()
        {
            // The progress row is not switched here, so it stays visible in both modes.
            bool report = _reportMode;
            if (_title != null) _title.text = report ? ReportTitle : CourseImportLabel;
            Display(_about, !report);
            Display(_searchRow, !report);
            Display(_importResults, !report);
            Display(_report, report);
        }

        /// <summary>
        /// REBUILD needs a second press; it then remakes the course from its saved map data.
        /// </summary>
        private void PressRebuild()
        {
            // The rebuild acts on the report's course, and CanRebuild also requires that course to
            // be the loaded, saved one with a source folder.
            CourseSpec course = _reportCourse;
            if (CourseImportWork.IsWorking || !CanRebuild(course)) return;
            string key = RebuildKeyPrefix + course.name;
            double now = Time.unscaledTimeAsDouble;
            // The first press arms the key and shows the note, and returns; a second press with
            // the same key before the arm expires goes on to rebuild.
            if (!_arm.Confirms(key, now))
            {
                _arm.Arm(key, "REBUILD? PRESS AGAIN", RebuildNote(), now);
                SetImportStatus(_arm.Note, false);
                RefreshImportButtons();
                return;
            }
            _arm.Disarm();
            // The rebuild job gets no importer, only the course's name and the courses folder.
            Begin(ImportJob.Rebuild(course.name, CoursePlayer.CoursesFolder));
            SetImportStatus("Rebuilding " + course.name + "...", false);
        }

        private string RebuildNote()
        {
            // Relies on _sourceFolder having just been looked up by CanRebuild in PressRebuild;
            // without a known download date the date clause is left out.
            DateTime? kept = ImportKeeper.DownloadedOn(_sourceFolder);
            string when = kept.HasValue ? " of " + CloudCourseStatus.LocalDate(kept.Value, TimeZoneInfo.Local) : string.Empty;
            return "This makes the course again from its saved map data" + when
                + ", with no download. Your trees, pins and height changes are kept.";
        }

        /// <summary>Shown only in the report, for a course that can be rebuilt.</summary>
        private void RefreshRebuildButton(bool working)
        {
            // Hidden outside the report or for a course that cannot be rebuilt; it shows the armed
            // label only while the armed key is a rebuild key, and is disabled while a job works.
            if (_importRebuild == null) return;
            bool show = _reportMode && CanRebuild(_reportCourse);
            _importRebuild.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show) return;
            _importRebuild.text = _arm.Key != null && _arm.Key.StartsWith(RebuildKeyPrefix, StringComparison.Ordinal)
                ? _arm.Label
                : RebuildLabel;
            _importRebuild.SetEnabled(!working);
        }

        /// <summary>A saved course that came from a map and is the one loaded - a course
        /// being made is not saved and keeps nothing to make again from.</summary>
        private bool CanRebuild(CourseSpec course)
        {
            // The cheap checks come first, so the folder lookup, which may read the disk, runs
            // only for the loaded, saved course.
            return course != null && course == Course && _designer.IsSaved
                   && SourceFolderOf(course) != null;
        }

        private string SourceFolderOf(CourseSpec course)
        {
            if (course == null || course.survey == null) return null;
            // The cache key joins name and survey source id with a newline; the same pair returns
            // the cached folder, and a null folder is cached too until ForgetSource clears it.
            string key = course.name + "\n" + course.survey.sourceId;
            if (!string.Equals(key, _sourceKey, StringComparison.Ordinal))
            {
                _sourceKey = key;
                _sourceFolder = ImportKeeper.SourceFolderOf(CoursePlayer.CoursesFolder, course);
            }
            return _sourceFolder;
        }

        private void ForgetSource()
        {
            _sourceKey = null;
            _sourceFolder = null;
        }

        // ----- The report button in the course list ---------------------------------------

        /// <summary>
        /// Adds the REPORT button right after the given one, hidden until a surveyed course
        /// is loaded.
        /// </summary>
        private Button AddReportButton(Button beside)
        {
            // Without a parent there is nowhere to insert the button, and null is returned.
            if (beside == null || beside.parent == null) return null;
            VisualElement parent = beside.parent;
            // An existing button is found by name and reused, so binding again does not add a
            // second one.
            Button button = parent.Q<Button>("course-report");
            if (button == null)
            {
                button = new Button { name = "course-report" };
                button.text = "REPORT";
                button.AddToClassList("menu-button");
                button.AddToClassList("course-action");
                button.AddToClassList("course-report");
                parent.Insert(parent.IndexOf(beside) + 1, button);
            }
            // Removing before adding keeps exactly one ShowReport handler on the button however
            // often Bind runs.
            button.clicked -= ShowReport;
            button.clicked += ShowReport;
            // RefreshRefineButton shows it again once a surveyed course is loaded.
            button.style.display = DisplayStyle.None;
            return button;
        }

        private static Label ReportLabel(string text, string className)
        {
            var label = new Label(text ?? string.Empty);
            // Rich text is off so course names and notes are shown exactly as written.
            label.enableRichText = false;
            label.AddToClassList(className);
            return label;
        }

        private static void Display(VisualElement element, bool shown)
        {
            if (element != null) element.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public CourseImportScreen(CourseMenuContext ui, CourseDesigner designer)
        {
            _ui = ui;
            _designer = designer;
        }

        /// <summary>
        /// Read from the designer on every use, so it follows whatever course is loaded at the
        /// time.
        /// </summary>
        private CourseSpec Course { get { return _designer.Course; } }

        /// <summary>True while a search runs or an import writes the loaded course.</summary>
        public bool IsBusy
        {
            get
            {
                // A job that writes some other course does not make the screen busy.
                return _searching != null
                       || (CourseImportWork.Current != null && CourseImportWork.Current.Writes(Course));
            }
        }

        public bool IsShowing
        {
            get
            {
                // Only the panel's inline display style is checked, which is what Show and Hide
                // set.
                return _importPanel != null && _importPanel.style.display == DisplayStyle.Flex;
            }
        }

        /// <summary>
        /// Finds the screen's elements inside the menu's document and wires its buttons.
        /// The screen starts hidden.
        /// </summary>
        public void Bind(VisualElement root)
        {
            _importPanel = root.Q<VisualElement>("import-panel");
            _title = root.Q<Label>("import-title");
            _about = root.Q<Label>("import-about");
            _searchRow = root.Q<VisualElement>("import-search-row");
            _importQuery = root.Q<TextField>("import-query");
            _importResults = root.Q<ScrollView>("import-results");
            _report = root.Q<ScrollView>("import-report");
            _progressRow = root.Q<VisualElement>("import-progress-row");
            _found = root.Q<Label>("import-found");
            _step = root.Q<Label>("import-step");
            _importStatus = root.Q<Label>("import-status");
            _importFill = root.Q<VisualElement>("import-progress-fill");
            _importGo = root.Q<Button>("import-go");
            _importSearch = root.Q<Button>("import-search");
            _importCancel = root.Q<Button>("import-cancel");
            _importRebuild = root.Q<Button>("import-rebuild");
            // Without the panel nothing else is wired, and the methods that check _importPanel
            // stay inert.
            if (_importPanel == null) return;
            CourseMenuContext.PlainText(_importStatus, _found);
            _courseImport = root.Q<Button>("course-import");
            _libraryImport = root.Q<Button>("course-library-import");

            _ui.Click(root, "course-import", () => Show());
            _refine = root.Q<Button>("course-refine");
            _ui.Click(root, "course-refine", RefineShownCourse);
            _reportButton = AddReportButton(_refine);
            _ui.Click(root, "import-close", () => Hide());
            _ui.Click(root, "import-search", () => SearchCourses(_importQuery != null ? _importQuery.value : string.Empty));
            _ui.Click(root, "import-go", PressImport);
            _ui.Click(root, "import-cancel", PressCancel);
            _ui.Click(root, "import-rebuild", PressRebuild);
            if (_importQuery != null)
            {
                // Game input is told that text is being typed while the query field has focus;
                // Hide also clears the flag.
                _importQuery.RegisterCallback<FocusInEvent>(_ => GameInput.TextEntryActive = true);
                _importQuery.RegisterCallback<FocusOutEvent>(_ => GameInput.TextEntryActive = false);
                // Registered for the trickle-down phase, so Return or keypad Enter starts a search
                // as the key event travels down to the field.
                _importQuery.RegisterCallback<KeyDownEvent>(key =>
                {
                    if (key.keyCode == KeyCode.Return || key.keyCode == KeyCode.KeypadEnter)
                        SearchCourses(_importQuery.value);
                }, TrickleDown.TrickleDown);
            }
            // The screen starts hidden, with a clean cache; a job already working when the screen
            // is bound gets a watcher at once.
            _importPanel.style.display = DisplayStyle.None;
            ForgetShownWork();
            if (CourseImportWork.IsWorking) Watch();
        }

        public void Show()
        {
            if (_importPanel == null) return;
            // Opening the import view leaves report mode and drops any pending report read, so a
            // late report cannot draw over the search.
            _reportMode = false;
            _reportTask = null;
            _arm.Disarm();
            _importPanel.style.display = DisplayStyle.Flex;
            ShowMode();
            ForgetShownWork();
            // The hint is shown only when there are no results and no job; otherwise the status
            // starts empty and ShowWork fills it.
            SetImportStatus(
                _results.Count == 0 && !CourseImportWork.IsWorking
                    ? "Type a course's name, its town with \"golf\", or its OpenStreetMap link, and search."
                    : string.Empty,
                false);
            ShowWork();
            RefreshImportButtons();
            _importQuery?.Focus();
        }

        public void Hide()
        {
            if (_importPanel == null) return;
            // Hiding stops a search but not a running job, which Watch or Update keep following.
            CancelSearch();
            _searchLead = null;
            _reportTask = null;
            _arm.Disarm();
            GameInput.TextEntryActive = false;
            _importPanel.style.display = DisplayStyle.None;
            RefreshImportButtons();
        }

        public void SearchCourses(string query)
        {
            SearchCourses(query, null);
        }

        /// <summary>
        /// Searches the map by name or by an OpenStreetMap link in the background.
        /// </summary>
        private void SearchCourses(string query, string lead)
        {
            // Only one search runs at a time; a second request while one is in flight is ignored.
            if (_searching != null) return;
            CourseImportService importer = CourseImportWork.Importer(ServerUrl());
            BeginSearch(lead, false);
            CancellationToken token = _searchCancel.Token;
            _searching = Task.Run(() => importer.SearchAsync(query, token), token);
            OsmLink link;
            // The link is parsed only to choose the wording of the status line; the search itself
            // gets the raw query.
            SetImportStatus(Led(OsmLink.TryParse(query, out link)
                ? "Looking up the link on OpenStreetMap..."
                : "Searching OpenStreetMap..."), false);
            RefreshImportButtons();
        }

        private void BeginSearch(string lead, bool near)
        {
            // Each search starts from an empty list with nothing picked and the arm cleared, and
            // the empty list is drawn at once.
            _searchLead = lead;
            _searchedNear = near;
            _results.Clear();
            _chosen = -1;
            _arm.Disarm();
            FillImportResults();
            _searchCancel = new CancellationTokenSource();
        }

        /// <summary>Picks a result row and imports it straight away, without asking.</summary>
        public void ImportChosen(int index)
        {
            // An out-of-range index keeps the earlier pick: with 3 results, index 5 leaves _chosen
            // as it was, and if that is -1 nothing starts.
            if (index >= 0 && index < _results.Count) _chosen = index;
            if (CourseImportWork.IsWorking || _chosen < 0 || _chosen >= _results.Count) return;
            _arm.Disarm();
            // This path skips the replace prompt and confirms the job up front.
            StartImport(_results[_chosen], true);
        }

        /// <summary>
        /// IMPORT starts the chosen course, or confirms an import that is waiting. A course
        /// that is already saved needs a second press to be replaced.
        /// </summary>
        private void PressImport()
        {
            // While any job exists IMPORT never starts another; it only confirms a waiting import,
            // and marks it as already told so PollWork stays quiet.
            if (CourseImportWork.Current != null)
            {
                // Only a waiting import with no course choice open is confirmed here; the
                // choice is answered by its own rows.
                if (CourseImportWork.Current.Kind == ImportJobKind.Import
                    && CourseImportWork.Current.IsWaiting
                    && Choosing() == null)
                {
                    CourseImportWork.Current.Confirm();
                    _toldWaiting = CourseImportWork.Current;
                    ForgetShownWork();
                }
                return;
            }
            // A new import needs no search in flight and a valid pick.
            if (_searching != null || _chosen < 0 || _chosen >= _results.Count) return;
            CourseSearchResult target = _results[_chosen];
            // The prompt appears only when a file for that course is already saved; the second
            // press within the arm's time goes on.
            string key = ReplaceKeyPrefix + target.Reference;
            double now = Time.unscaledTimeAsDouble;
            if (IsSavedAlready(target) && !_arm.Confirms(key, now))
            {
                _arm.Arm(key, "REPLACE? PRESS AGAIN", "This replaces the saved " + target.Name + ". Your trees, pins and height changes are kept.", now);
                SetImportStatus(_arm.Note, false);
                RefreshImportButtons();
                return;
            }
            _arm.Disarm();
            StartImport(target, false);
        }

        /// <summary>
        /// Starts importing a search result; with <paramref name="goOnWithoutAsking"/> the
        /// job is confirmed up front.
        /// </summary>
        private void StartImport(CourseSearchResult course, bool goOnWithoutAsking)
        {
            ImportJob job = ImportJob.Import(
                CourseImportWork.Importer(ServerUrl()),
                course,
                CoursePlayer.CoursesFolder);
            // Confirm is called before Begin, the same call PressImport makes for an import that
            // is waiting.
            if (goOnWithoutAsking) job.Confirm();
            Begin(job);
            SetImportStatus("Importing " + course.Name + "...", false);
        }

        /// <summary>
        /// Answers the running import's question of which course on the map to build.
        /// </summary>
        public bool ChooseCourse(string course)
        {
            ImportJob job = CourseImportWork.Current;
            ImportPreview choosing = Choosing();
            // Fails without a running import that is asking, or when the job does not accept the
            // name; the bool tells the caller which happened.
            if (job == null || choosing == null || !job.Choose(course)) return false;
            _toldWaiting = job;
            _arm.Disarm();
            ForgetShownWork();
            // The list is redrawn so the choice rows give way to the results once the question is
            // answered.
            FillImportResults();
            RefreshImportButtons();
            SetImportStatus(
                "Importing " + MapCourses.NameFor(choosing.Course, MapCourses.Choose(choosing.Plan.Courses, course)) + "...",
                false);
            return true;
        }

        private static ImportPreview Choosing()
        {
            ImportJob job = CourseImportWork.Current;
            // Static because it reads only the shared current job; only an unfinished import that
            // is asking counts.
            return job != null
                   && !job.IsDone
                   && job.Kind == ImportJobKind.Import
                   && job.IsChoosing
                   ? job.Preview
                   : null;
        }

        public void RefineShownCourse()
        {
            // Refine needs no job working and a loaded, saved, surveyed course; a survey with no
            // refine plan does nothing.
            if (CourseImportWork.IsWorking || Course == null || !Course.IsSurveyed || !_designer.IsSaved) return;
            RefinePlan plan = RefinePlan.For(Course.survey);
            if (plan == null) return;
            Begin(ImportJob.Refresh(CourseImportWork.Importer(ServerUrl()), Course, plan, CoursePlayer.CoursesFolder));
            _designer.SetNote(plan.Doing);
        }

        /// <summary>
        /// CANCEL needs a second press before the running job is stopped.
        /// </summary>
        private void PressCancel()
        {
            ImportJob job = CourseImportWork.Current;
            // A finished job cannot be cancelled; the job stays current until it reports done, and
            // Finish then says it was cancelled.
            if (job == null || job.IsDone) return;
            double now = Time.unscaledTimeAsDouble;
            if (!_arm.Confirms(CancelKey, now))
            {
                _arm.Arm(CancelKey, "CANCEL? PRESS AGAIN", "Press CANCEL again to stop " + WorkName(job) + " of " + job.Title + ".", now);
                SetImportStatus(_arm.Note, false);
                RefreshImportButtons();
                return;
            }
            _arm.Disarm();
            job.Cancel();
            SetImportStatus("Stopping...", false);
            RefreshImportButtons();
        }

        private void Begin(ImportJob job)
        {
            // Begin clears the arm and the waiting flag so a new job is announced afresh, resets
            // the cache, and starts the watcher before the buttons are redrawn.
            _arm.Disarm();
            CourseImportWork.Begin(job);
            _toldWaiting = null;
            ForgetShownWork();
            Watch();
            RefreshImportButtons();
            RefreshRefineButton();
        }

        /// <summary>Shows the refine button for a saved surveyed course, and the report
        /// button for any surveyed course.</summary>
        public void RefreshRefineButton()
        {
            // The cached source folder is dropped so a newly loaded course gets a fresh lookup.
            ForgetSource();
            bool working = CourseImportWork.IsWorking;
            if (_refine != null)
            {
                // The refine plan is looked for only on a saved, surveyed course, and its label
                // becomes the button text.
                RefinePlan plan = Course != null && Course.IsSurveyed && _designer.IsSaved
                    ? RefinePlan.For(Course.survey) : null;
                _refine.style.display = plan == null ? DisplayStyle.None : DisplayStyle.Flex;
                if (plan != null) _refine.text = plan.Label;
                _refine.SetEnabled(!working);
            }
            if (_reportButton != null)
            {
                // The report button needs a surveyed course but not a saved one.
                _reportButton.style.display = Course != null && Course.IsSurveyed
                    ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>
        /// Runs once a frame: picks up finished searches and reports, passes on what was
        /// said while the menu was shut, and follows the running job.
        /// </summary>
        public void Update()
        {
            // Finished searches and reports are taken first; then stale arms are cleared, a kept
            // message becomes a note, a pending nearby search starts, and the job is polled before
            // its progress is drawn, so a finished job shows in the same frame.
            PickUpSearch();
            PickUpReport();
            // An armed second press that went stale puts the labels back.
            if (_arm.Expire(Time.unscaledTimeAsDouble))
            {
                ForgetShownWork();
                RefreshImportButtons();
            }
            if (_announce != null)
            {
                _designer.SetNote(_announce);
                _announce = null;
            }
            SearchWhenOpen();
            PollWork();
            ShowWork();
        }

        /// <summary>
        /// Turns a finished search into result rows and a status line.
        /// </summary>
        private void PickUpSearch()
        {
            // The task is taken and its field cleared before its result is read, so a second call
            // does nothing.
            if (_searching == null || !_searching.IsCompleted) return;
            Task<List<CourseSearchResult>> task = _searching;
            _searching = null;
            if (task.Status == TaskStatus.RanToCompletion)
            {
                // A null result counts as no results. A single result is picked at once so IMPORT
                // is ready, while several wait for a pick.
                _results = task.Result ?? new List<CourseSearchResult>();
                _chosen = _results.Count == 1 ? 0 : -1;
                FillImportResults();
                // Which message appears depends on whether the search was near a position and on
                // how many courses came back.
                if (_results.Count == 0 && _searchedNear)
                {
                    SetImportStatus(Led("The public map has no golf course near there."), true);
                }
                else if (_results.Count == 0)
                {
                    SetImportStatus(Led("No golf course was found by that name. Try the town as well (\"boise golf\"), a shorter name, or the course's OpenStreetMap link."), true);
                }
                else if (_results.Count == 1)
                {
                    SetImportStatus(Led(_results[0].Name + " was found. Press IMPORT to bring it in."), false);
                }
                else
                {
                    SetImportStatus(Led(_results.Count + " courses were found. Pick one and press IMPORT."), false);
                }
            }
            else if (!task.IsCanceled)
            {
                SetImportStatus(Led(ImportMessages.Failure(task.Exception, true)), true);
            }
            RefreshImportButtons();
        }

        /// <summary>
        /// Starts a coroutine on the menu's host that follows the job while the menu is shut.
        /// </summary>
        private void Watch()
        {
            // Only one watcher runs, and only on an active host object, since Unity will not start
            // a coroutine on an inactive one.
            if (_watcher != null || _ui.Host == null || !_ui.Host.gameObject.activeInHierarchy) return;
            _watcher = _ui.Host.StartCoroutine(Watching());
        }

        private IEnumerator Watching()
        {
            // Loops once a frame until no job is working, and then clears its own handle.
            while (CourseImportWork.IsWorking)
            {
                // While the menu is open, Update polls the job instead.
                if (!_ui.IsOpen) PollWork();
                yield return null;
            }
            _watcher = null;
        }

        private void StopWatching()
        {
            // Stops the coroutine if one is running and clears the handle either way.
            if (_watcher != null && _ui.Host != null) _ui.Host.StopCoroutine(_watcher);
            _watcher = null;
        }

        private void PollWork()
        {
            ImportJob job = CourseImportWork.Current;
            if (job == null) return;
            if (job.IsDone)
            {
                // TakeFinished hands a done job out once; only the caller that gets this same job
                // back runs Finish, so Update and the watcher never both finish it.
                if (CourseImportWork.TakeFinished() == job)
                {
                    Finish(job);
                }
            }
            else if (job.IsWaiting && _toldWaiting != job)
            {
                _toldWaiting = job;
                if (!IsShowing)
                {
                    string said = "The import of " + job.Title + " is waiting. Open IMPORT A REAL COURSE to go on.";
                    Say(said, false);
                    if (!_ui.IsOpen) Toast("Import waiting", "OPEN IMPORT A REAL COURSE TO GO ON");
                }
            }
        }

        private void Finish(ImportJob job)
        {
            ForgetShownWork();
            ForgetSource();
            // A result from a finished task is handled by job kind; a cancel is told from the
            // job's flag or the task's state, and anything else is a failure.
            Task<KeptCourses> task = job.Work;
            if (task.Status == TaskStatus.RanToCompletion && task.Result != null)
            {
                KeptCourses kept = task.Result;
                // The notes the finishing passes left go to the log.
                if (kept.WorkNotes.Count > 0)
                {
                    GolfLog.Info("Courses", job.Title + ": " + string.Join(" ", kept.WorkNotes));
                }
                switch (job.Kind)
                {
                    // Any kind other than import or refresh is treated as a rebuild.
                    case ImportJobKind.Import:  FinishImport(job, kept);  break;
                    case ImportJobKind.Refresh: FinishRefresh(job, kept); break;
                    default:                    FinishRebuild(job, kept); break;
                }
            }
            else if (job.IsCancelled || task.IsCanceled)
            {
                Say(Capitalized(WorkName(job)) + " of " + job.Title + " was canceled.", false);
            }
            else
            {
                string message = ImportMessages.Failure(task.Exception, false);
                // The log also gets the type of the underlying error.
                GolfLog.Warn("Courses", job.Title + ": " + message
                    + (task.Exception != null ? " (" + task.Exception.GetBaseException().GetType().Name + ")" : string.Empty));
                if (!SearchInstead(job))
                {
                    Say(message, true);
                    if (!_ui.IsOpen) Toast(
                        job.Kind == ImportJobKind.Import ? "Import stopped"
                            : job.Kind == ImportJobKind.Refresh ? "Refresh stopped" : "Rebuild stopped",
                        message);
                }
            }
            // After any outcome the bar is emptied, the buttons are redrawn, and ShowWork runs,
            // which now treats the done job as none and puts the default labels back.
            SetImportProgress(0f);
            RefreshImportButtons();
            RefreshRefineButton();
            ShowWork();
        }

        private void FinishImport(ImportJob job, KeptCourses kept)
        {
            // Nothing is built when the job kept no course; that outcome is reported as bad and
            // nothing else changes.
            if (kept.Courses.Count == 0)
            {
                Say("Nothing could be built from what the map has of " + job.Title + ". Look at it on openstreetmap.org, where anyone can draw its holes.", true);
                return;
            }
            CourseSpec course = kept.Courses[0];
            // The first kept course names the note when it is the only one; otherwise the note
            // gives the count.
            string note = kept.Courses.Count == 1
                ? course.name + " is imported."
                : kept.Courses.Count + " courses of " + job.Title + " are imported.";
            // Read before the reload, because the report is shown only if the screen was open when
            // the job finished.
            bool report = IsShowing;
            // With the menu open, the new course is reloaded; it is shown when this screen
            // is open or when the import wrote the course on screen.
            if (_ui.IsOpen)
            {
                // The saved copy is reloaded if it can be, else the kept one is used, and a clone
                // of it goes to the designer.
                CourseSpec loaded = _designer.ReloadSaved(course.name) ?? course;
                if (report || job.Writes(Course)) _designer.Show(loaded.Clone(), true);
                _designer.FillCourseList();
            }
            if (report)
            {
                ShowReport(Course, kept.Notes);
                _designer.SetNote(note);
            }
            else
            {
                Say(note + (_designer.IsLibraryShowing ? " Pick its card to play it." : " Pick it in the list to play it."), false);
                if (!_ui.IsOpen) Toast("Course imported", course.name.ToUpperInvariant());
            }
        }

        private void FinishRefresh(ImportJob job, KeptCourses kept)
        {
            // The note is the job's work notes joined; with nothing changed a closing sentence is
            // added, so empty notes give just "Nothing new came of it, so the course was not
            // changed.".
            CourseSpec course = kept.Courses.Count > 0 ? kept.Courses[0] : null;
            string note = string.Join("  ", kept.WorkNotes).Trim();
            if (!kept.Changed) note = (note.Length > 0 ? note + "  " : string.Empty) + "Nothing new came of it, so the course was not changed.";
            if (_ui.IsOpen && kept.Changed && course != null)
            {
                CourseSpec loaded = _designer.ReloadSaved(course.name) ?? course;
                if (job.Writes(Course)) _designer.Show(loaded.Clone(), true);
                _designer.FillCourseList();
            }
            Say(note, false);
            if (!_ui.IsOpen) Toast("Course refreshed", job.Title.ToUpperInvariant());
        }

        private void FinishRebuild(ImportJob job, KeptCourses kept)
        {
            CourseSpec course = kept.Courses.Count > 0 ? kept.Courses[0] : null;
            // The course is reloaded only when the rebuild changed something and the menu is open.
            if (_ui.IsOpen && kept.Changed && course != null)
            {
                CourseSpec loaded = _designer.ReloadSaved(course.name) ?? course;
                if (job.Writes(Course)) _designer.Show(loaded.Clone(), true);
                _designer.FillCourseList();
            }
            string note = kept.Changed
                ? job.Title + " is rebuilt from its saved map data."
                : "The rebuilt course is the same as the saved one, so nothing changed.";
            // When the report of this course is open, it is read again from the rebuilt course.
            if (IsShowing && _reportMode && Course != null && job.Writes(Course))
            {
                ShowReport(Course, kept.Changed ? kept.Notes : new List<string> { note });
                _designer.SetNote(note);
                return;
            }
            Say(note, false);
            if (!_ui.IsOpen) Toast("Course rebuilt", job.Title.ToUpperInvariant());
        }

        /// <summary>
        /// Draws the running job's progress, and only redraws what has changed since the
        /// last call.
        /// </summary>
        private void ShowWork()
        {
            // The course choice rows come and go with the job's question.
            if ((Choosing() != null) != _choicesShown) FillImportResults();
            ImportJob job = CourseImportWork.Current;
            // A done job is treated as no job, so the drawing after Finish clears the progress.
            if (job != null && job.IsDone) job = null;
            // The fraction is floored to a whole percent: 0.456 gives 45, and no job gives -1.
            int percent = job != null
                ? Mathf.FloorToInt(job.Progress.Fraction * 100f)
                : -1;
            bool waiting = job != null && job.IsWaiting;
            string stage = job != null ? job.Progress.Stage : null;
            string step = job != null ? job.Progress.Step : null;

            // The same job, waiting state and stage need no new status line; only the
            // percentage and the step may have moved.
            bool sameEnough = _shownValid
                              && job == _shownJob
                              && waiting == _shownWaiting
                              && string.Equals(stage, _shownStage, StringComparison.Ordinal);
            if (sameEnough && percent == _shownPercent && string.Equals(step, _shownStep, StringComparison.Ordinal)) return;
            // A repeated draw only updates the two labels and the bar and leaves the status line
            // alone.
            bool repeated = sameEnough;
            _shownValid = true;
            _shownJob = job;
            _shownPercent = percent;
            _shownWaiting = waiting;
            _shownStage = stage;
            _shownStep = step;

            // The import buttons show the import's progress or that it is waiting.
            bool sure = job != null && job.Kind == ImportJobKind.Import;
            // An import shows "IMPORTING 45%" or "IMPORT WAITING" on both menu buttons, while
            // refresh and rebuild leave their labels as they are.
            string banner = waiting ? "IMPORT WAITING" : "IMPORTING " + Math.Max(0, percent) + "%";
            if (_courseImport != null) _courseImport.text = sure ? banner : CourseImportLabel;
            if (_libraryImport != null) _libraryImport.text = sure ? banner : ImportLabel;

            if (job == null)
            {
                SetText(_found, string.Empty);
                SetText(_step, string.Empty);
                SetImportProgress(0f);
                return;
            }
            // The big line names what has been found; the line under it what is being done.
            var preview = job.Preview;
            SetText(_found, preview != null ? preview.Headline : job.Title.ToUpperInvariant());
            SetText(_step, waiting ? string.Empty : step);
            // At least 2% is drawn so the bar stays visible while a job has just started, since
            // SetImportProgress hides it at zero.
            SetImportProgress(Math.Max(0.02f, job.Progress.Fraction));
            if (repeated) return;

            // While waiting, the report tells the player to open the import screen; a course
            // choice shows only its warning, and any other waiting state adds how to go on.
            if (waiting && preview != null)
            {
                SetImportStatus(
                    _reportMode
                        ? "The import of " + job.Title + " is waiting. Open IMPORT A REAL COURSE to go on."
                        : preview.NeedsChoice
                            ? preview.Warning
                            : preview.Warning + " Press IMPORT ANYWAY to go on, or CANCEL.",
                    false);
                RefreshImportButtons();
            }
            else if (!_arm.IsArmed && !string.IsNullOrEmpty(stage))
            {
                // A report only shows the stages of a job on its own course.
                if (!_reportMode || job.Writes(_reportCourse)) SetImportStatus(stage + "...", false);
            }
            // While the screen is hidden, the stage goes to the designer's note instead.
            if (!string.IsNullOrEmpty(stage) && !IsShowing && !waiting)
            {
                _designer.SetNote(job.Title + ": " + stage + "...");
            }
        }

        private void Say(string text, bool bad)
        {
            // While the menu is shut the text is kept and shown as a note once it opens.
            if (IsShowing) SetImportStatus(text, bad);
            // With the menu shut, only the latest text is kept, and each later call overwrites it.
            if (_ui.IsOpen)
            {
                _designer.SetNote(text);
            }
            else
            {
                _announce = text;
            }
        }

        /// <summary>Text said while the menu was shut; Update shows it as the designer's
        /// note and clears it.</summary>
        private string _announce;

        private void Toast(string title, string detail)
        {
            // The host's own toast is tried first, then any in the scene; with neither, nothing is
            // shown.
            HudToast toast = _ui.Host != null ? _ui.Host.GetComponent<HudToast>() : null;
            if (toast == null) toast = UnityEngine.Object.FindFirstObjectByType<HudToast>();
            if (toast != null) toast.Show(title, detail);
        }

        private static string WorkName(ImportJob job)
        {
            switch (job.Kind)
            {
                case ImportJobKind.Import:  return "the import";
                case ImportJobKind.Refresh: return "the refresh";
                default:                    return "the rebuild";
            }
        }

        private static string Capitalized(string text)
        {
            return string.IsNullOrEmpty(text) ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        private static bool IsSavedAlready(CourseSearchResult course)
        {
            string folder = CoursePlayer.CoursesFolder;
            // A course counts as saved when a file for its name, or for its name with " (1)"
            // added, exists in the courses folder.
            return File.Exists(Path.Combine(folder, CourseStore.FileNameFor(course.Name))) ||
                   File.Exists(Path.Combine(folder, CourseStore.FileNameFor(course.Name + " (1)")));
        }

        private string ServerUrl()
        {
            CloudService cloud = _ui.App != null ? _ui.App.Cloud : null;
            // Without a configured cloud service the importer gets an empty server URL.
            return cloud != null && cloud.Configured ? cloud.ServerUrl : string.Empty;
        }

        private void FillImportResults()
        {
            if (_importResults == null) return;
            // The list is rebuilt whole each time; while an import asks which course to build, its
            // choice rows replace the search results entirely.
            _importResults.Clear();
            ImportPreview choosing = Choosing();
            _choicesShown = choosing != null;
            if (choosing != null)
            {
                // One row per course the map holds at this place, to choose which to build.
                for (int i = 0; i < choosing.Choices.Count; i++)
                {
                    // The name is copied per row so each button answers with its own course.
                    string name = choosing.Choices[i].Name;
                    var row = new Button(() => ChooseCourse(name));
                    row.AddToClassList("course-row");
                    var label = new Label(choosing.ChoiceLabel(i));
                    label.AddToClassList("course-row-title");
                    CourseMenuContext.PlainText(label);
                    row.Add(label);
                    _importResults.Add(row);
                }
                return;
            }
            for (int i = 0; i < _results.Count; i++)
            {
                int index = i;
                CourseSearchResult course = _results[i];
                // Picking a row clears any armed replace, which belonged to the earlier pick, and
                // redraws the list so the selected class moves.
                var screen = new Button(() => { _chosen = index; _arm.Disarm(); FillImportResults(); RefreshImportButtons(); });
                screen.AddToClassList("course-row");
                if (i == _chosen) screen.AddToClassList(ImportRowSelectedClass);
                var getName = new Label(course.Name.ToUpperInvariant());
                getName.AddToClassList("course-row-title");
                var from = new Label(course.Address);
                from.AddToClassList("course-row-detail");
                CourseMenuContext.PlainText(getName, from);
                screen.Add(getName);
                screen.Add(from);
                _importResults.Add(screen);
            }
        }

        private void RefreshImportButtons()
        {
            ImportJob job = CourseImportWork.Current;
            // A done job counts as not working, so the cancel button hides as soon as the job
            // finishes.
            bool working = job != null && !job.IsDone;
            _importSearch?.SetEnabled(_searching == null);
            if (_importGo != null)
            {
                // Hidden in the report and while a course choice is open.
                _importGo.style.display = _reportMode || Choosing() != null
                    ? DisplayStyle.None : DisplayStyle.Flex;
                // A waiting import turns IMPORT into IMPORT ANYWAY and keeps it enabled while the
                // job runs.
                if (working && job.Kind == ImportJobKind.Import && job.IsWaiting)
                {
                    _importGo.text = ImportAnywayLabel;
                    _importGo.SetEnabled(true);
                }
                else
                {
                    bool replacing = _arm.Key != null && _arm.Key.StartsWith(ReplaceKeyPrefix, StringComparison.Ordinal);
                    _importGo.text = replacing ? _arm.Label : ImportLabel;
                    // Otherwise IMPORT needs no job working, no search in flight and a valid pick.
                    _importGo.SetEnabled(!working && _searching == null && _chosen >= 0 && _chosen < _results.Count);
                }
            }
            if (_importCancel != null)
            {
                _importCancel.style.display = working ? DisplayStyle.Flex : DisplayStyle.None;
                _importCancel.text = _arm.Holds(CancelKey) ? _arm.Label : CancelLabel;
            }
            RefreshRebuildButton(working);
        }

        private void SetImportStatus(string text, bool bad)
        {
            if (_importStatus == null) return;
            // Null text becomes empty, and the bad class is switched on or off each call.
            _importStatus.text = text ?? string.Empty;
            _importStatus.EnableInClassList(BadStatusClass, bad);
        }

        private void SetImportProgress(float fraction)
        {
            // The width is clamped to the 0-1 range first: 0.3 gives 30%, and anything at or below
            // zero hides the bar and its row.
            if (_importFill != null) _importFill.style.width = new Length(Mathf.Clamp01(fraction) * 100f, LengthUnit.Percent);
            // The bar and its row are hidden while nothing is in progress.
            var visibility = fraction > 0f ? Visibility.Visible : Visibility.Hidden;
            if (_importFill?.parent != null) _importFill.parent.style.visibility = visibility;
            if (_progressRow != null) _progressRow.style.visibility = visibility;
        }

        /// <summary>Sets a label's text only when it changes.</summary>
        private static void SetText(Label label, string text)
        {
            if (label == null) return;
            string next = text ?? string.Empty;
            // Assigning only when the text differs avoids redrawing the label every frame.
            if (!string.Equals(label.text, next, StringComparison.Ordinal)) label.text = next;
        }

        /// <summary>Makes the next ShowWork draw everything again.</summary>
        private void ForgetShownWork()
        {
            // Clearing _shownValid alone would force the redraw; the rest is reset so no old job
            // is held.
            _shownValid = false;
            _shownJob = null;
            _shownStage = null;
            _shownStep = null;
            _shownPercent = -1;
            _shownWaiting = false;
		}

        private void CancelSearch()
        {
            // The source is cancelled and disposed, and _searching is cleared, so a result that
            // still arrives is never picked up.
            if (_searchCancel != null)
            {
                _searchCancel.Cancel();
                _searchCancel.Dispose();
                _searchCancel = null;
            }
            _searching = null;
        }

		public void Dispose()
		{
			// A running job is not cancelled here; only the search, the watcher, any pending
			// report read and the arm are released.
			CancelSearch();
			StopWatching();
			_reportTask = null;
			_arm.Disarm();
		}
    }
}
