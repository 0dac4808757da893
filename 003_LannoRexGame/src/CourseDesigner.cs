using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using LannoRex.Connectors.CourseImport;
using LannoRex.Core;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The course tab of the options menu: build one (Custom or Design style), inspect its
    /// holes and play it.
    /// </summary>
    internal sealed class CourseDesigner
    {
        private const string LogCategory = "Courses";

        /// <summary>Connects the cloud row whose tags and notes follow the course on show.</summary>
        public void ConnectCloud(CourseCloudRow cloud)
        {
            _cloud = cloud;
        }

        /// <summary>Every saved course, whole.  Empty until the background read finishes.</summary>
        public IReadOnlyList<CourseSpec> SavedCourses => _saved;

        /// <summary>The names of the built-in courses.</summary>
        public IEnumerable<string> BuiltInNames { get { foreach (CourseSpec b in _builtIn) yield return b.name; } }

        /// <summary>Whether the name belongs to a built-in course: saving another of your own under it would shadow one.</summary>
        public bool IsBuiltInName(string name)
        {
            return _builtIn.Exists(c => string.Equals(c.name, name, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The saved course whole in memory whose file name is the one given.  Null when there
        /// is no such course.
        /// </summary>
        public CourseSpec FindSaved(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return null;
            return _saved.Find(course => string.Equals(CourseStore.FileNameFor(course.name), fileName,
                System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Puts the saved course of that name on show, read back from its file, or else the copy
        /// in memory.  False when neither can be found.
        /// </summary>
        public bool ShowSaved(string name)
        {
            // The file is tried first so that the course on show is what is on disc. The copy in
            // memory is the fallback when the file cannot be read or now holds another name.
            CourseSpec course = ReloadSaved(name) ?? FindSaved(CourseStore.FileNameFor(name ?? string.Empty));
            if (course != null)
                Show(course.Clone(), true);
            FillCourseList();
            return course != null;
        }

        /// <summary>Re-reads the folder and rebuilds the list.</summary>
        public void ReloadList()
        {
            ScanSaved();
            StartLoadingSaved();
            FillCourseList();
        }

        /// <summary>Moves the focus to the visible PLAY button once the layout has settled.</summary>
        public void FocusPlay()
        {
            if (_library.IsShowing)
            {
                // The library has its own PLAY button and focuses it with the same 30 ms delay.
                _library.FocusPlay(30L);
                return;
            }
            Button play = VisiblePlay();
            if (play != null)
                play.schedule.Execute(() =>
                {
                    // The delayed call may run after the menu has closed or the button has left
                    // the panel. Focus is given only if both still hold.
                    if (_ui.IsOpen && play.panel != null) play.Focus();
                }).ExecuteLater(30L);
        }

        /// <summary>Repaints the published / changes tags of the saved rows.</summary>
        public void RefreshListTags()
        {
            foreach (KeyValuePair<CourseSpec, Label> entry in _rowTags)
            {
                string text = ListTagFor(entry.Key, out CloudTagTone tone);
                Label tag = entry.Value;
                tag.text = text;
                tag.style.display = text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                tag.EnableInClassList("course-row-tag--published", tone == CloudTagTone.Accent);
                tag.EnableInClassList("course-row-tag--warn", tone == CloudTagTone.Warn);
            }
            _library.RefreshTags();
        }

        private List<CourseFileSummary> _summaries = new List<CourseFileSummary>();
        private List<CourseFileProblem> _problems = new List<CourseFileProblem>();
        private readonly List<StampedProblem> _wholeProblems = new List<StampedProblem>();
        private RecentCourses _recent = new RecentCourses();

        private sealed class StampedProblem
        {
            public CourseFileProblem Problem;
            public long Bytes;
            public System.DateTime WrittenUtc;
        }

        private static readonly CourseSummaryCache s_summaries = new CourseSummaryCache();

        public IReadOnlyList<CourseFileSummary> Summaries => _summaries;
        public IReadOnlyList<CourseFileProblem> Problems => _problems;
        public IReadOnlyList<CourseSpec> BuiltInCourses => _builtIn;
        public RecentCourses Recent => _recent;
        public bool IsTeePickerShowing => _tees != null && _tees.IsShowing;

        /// <summary>Hides the library and shows the designer itself.</summary>
        public void ShowDesigner()
        {
            _library.Hide();
            _holes.InvalidatePreview(Time.unscaledTime + 0.05f);
            FocusPlay();
        }

        /// <summary>Returns from the designer to the library; false when there is none or it already shows.</summary>
        public bool BackToLibrary()
        {
            // This returns false when there is no library bound or it is already showing; the back
            // button then closes the menu.
            if (!_library.IsBound || _library.IsShowing) return false;
            // Typing is ended when leaving the name field's page, so keys steer the game again.
            GameInput.TextEntryActive = false;
            // With nothing selected in the library, the last played course (or the first built-in)
            // is put on show so that the library has a selection.
            if (!_library.HasSelection)
            {
                CourseSpec course = LastPlayedOrFirst(out bool saved);
                Show(course, saved);
            }
            FillCourseList();
            _library.Show(true);
            return true;
        }

        public void Closed()
        {
            _library.Closed();
        }

        public void DesignNewCourse()
        {
            ShowDesigner();
            NewCourse();
        }

        public void OpenImport()
        {
            _import?.Show();
        }

        public void ImportFamous(FamousCourse course)
        {
            _import?.ImportFamous(course);
        }

        public bool IsLibraryShowing => _library.IsShowing;

        public void PlayCourseOnShow()
        {
            Play();
        }

        /// <summary>
        /// Puts the saved course on show, whole.  Nothing changes when it already shows, unless
        /// evenIfOnShow.  False when its file cannot be read.
        /// </summary>
        public bool ShowSavedCourse(CourseFileSummary summary, bool evenIfOnShow = false)
        {
            if (summary == null) return false;
            // With evenIfOnShow false, a second request for the course on show keeps its unsaved
            // edits instead of reloading them from disc.
            if (!evenIfOnShow && _courseIsSaved && _course != null
                && string.Equals(_course.name, summary.Name, System.StringComparison.Ordinal))
                return true;

            CourseSpec course = WholeCourse(summary);
            if (course == null)
            {
                FillCourseList();
                SetNote("This course file could not be read, so it can't be played.");
                return false;
            }
            // The clone is what gets edited, so the copy in memory stays as the file holds it.
            Show(course.Clone(), true);
            FillCourseList();
            return true;
        }

        /// <summary>Puts a built-in course on show, unless it already shows.</summary>
        public bool ShowBuiltInCourse(CourseSpec builtIn)
        {
            if (builtIn == null) return false;
            if (!_courseIsSaved && _course != null
                && string.Equals(_course.name, builtIn.name, System.StringComparison.Ordinal))
                return true;
            Show(builtIn.Clone(), false);
            FillCourseList();
            return true;
        }

        /// <summary>Moves a file that is not a readable course out of the courses folder.</summary>
        public void RemoveCourseFile(CourseFileProblem problem)
        {
            if (problem == null) return;
            try
            {
                // The file is moved aside, not deleted. The note tells where it went.
                string movedTo = CourseStore.MoveAside(CoursePlayer.CoursesFolder, problem.FilePath);
                _ui.Library?.RemoveLink(problem.FileName);
                // The cached head of the moved file is dropped so that a later file at that path
                // is read afresh.
                s_summaries.Forget(problem.FilePath);
                // The stamp goes with the file, so a new file later saved under the same path is
                // not hidden as a problem.
                _wholeProblems.RemoveAll(known => SamePath(known.Problem.FilePath, problem.FilePath));
                GolfLog.Info(LogCategory, "Moved " + problem.FilePath + " to " + movedTo + " (" + problem.Reason + ").");
                ScanSaved();
                FillCourseList();
                SetNote(CourseCardText.RemovedNote(movedTo));
                _library.FocusPlay(16L);
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
            {
                SetNote("The file could not be moved: " + ex.Message);
            }
        }

        /// <summary>The course to show first: the one being played, else the last played, else the first built-in.</summary>
        private CourseSpec FirstOnShow(out bool saved)
        {
            CourseSpec playing = CoursePlayer.Selected;
            if (playing != null && playing.holes.Count > 0)
            {
                // The course being played counts as saved only when a listed summary has exactly
                // its name.
                saved = _summaries.Exists(summary => summary.Name == playing.name);
                return playing.Clone();
            }
            return LastPlayedOrFirst(out saved);
        }

        private CourseSpec LastPlayedOrFirst(out bool saved)
        {
            RecentCourse last = _recent != null ? _recent.Latest : null;
            if (last != null)
            {
                // Built-in courses win over saved ones of the same file name.
                CourseSpec builtIn = _builtIn.Find(course => SameCourse(course.name, last.name));
                if (builtIn != null)
                {
                    saved = false;
                    return builtIn.Clone();
                }
                CourseFileSummary summary = _summaries.Find(entry => SameCourse(entry.Name, last.name));
                // If the last played saved course cannot be read whole, the first built-in course
                // is shown instead.
                CourseSpec whole = summary != null ? WholeCourse(summary) : null;
                if (whole != null)
                {
                    saved = true;
                    return whole.Clone();
                }
            }
            saved = false;
            // This needs at least one built-in course; an empty built-in list throws here.
            return _builtIn[0].Clone();
        }

        private static bool SameCourse(string one, string other)
        {
            return string.Equals(CourseStore.FileNameFor(one), CourseStore.FileNameFor(other),
                System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The names already used in the folder, by courses and by files that are not courses.</summary>
        private List<CourseSpec> NamesTaken()
        {
            // Files that are not courses still occupy their names, so a new course's default name
            // avoids them too.
            var taken = new List<CourseSpec>(_summaries.Count + _problems.Count);
            foreach (CourseFileSummary summary in _summaries)
                taken.Add(new CourseSpec { name = summary.Name });
            foreach (CourseFileProblem problem in _problems)
                taken.Add(new CourseSpec { name = problem.Stem });
            return taken;
        }

        /// <summary>
        /// Lists the folder from the files' heads; files known to be unreadable as a whole,
        /// and unchanged since, are listed as problems instead.
        /// </summary>
        private void ScanSaved()
        {
            // The scan reads only the files' heads, and the shared cache s_summaries saves
            // re-reading unchanged files.
            CourseFolderScan scan = CourseStore.Scan(CoursePlayer.CoursesFolder, s_summaries);
            _summaries = scan.Courses;
            _problems = scan.Problems;
            foreach (StampedProblem known in _wholeProblems)
            {
                int index = _summaries.FindIndex(summary => SamePath(summary.FilePath, known.Problem.FilePath));
                // A remembered problem replaces the file's summary only while its size and write
                // time still match the stamp. A file rewritten since then is listed as a course
                // again until a whole read fails once more.
                if (index >= 0 && _summaries[index].Matches(known.Bytes, known.WrittenUtc))
                {
                    _summaries.RemoveAt(index);
                    _problems.Add(known.Problem);
                }
            }
        }

        /// <summary>Starts reading the saved courses whole on a worker thread.</summary>
        private void StartLoadingSaved()
        {
            string folder = CoursePlayer.CoursesFolder;
            // Each read is stamped with a new version. Any change to the saved copies in memory
            // bumps _savedVersion, so PollSavedLoad can tell that a finished read is older than
            // what is in memory.
            _loadingVersion = ++_savedVersion;
            // The folder path is read on the main thread before the task starts, and the task gets
            // only that string.
            _loading = Task.Run(() => CourseStore.LoadFolder(folder));
        }

        /// <summary>Takes in the background read once it is done, unless the saved courses changed meanwhile.</summary>
        private void PollSavedLoad()
        {
            // This is called every frame from Update. It does nothing until the task completes.
            if (_loading == null || !_loading.IsCompleted) return;
            Task<CourseFolderLoad> done = _loading;
            _loading = null;
            // A read that faulted or was cancelled is only logged. _saved keeps its previous
            // contents, and no new read is started.
            if (done.Status != TaskStatus.RanToCompletion)
            {
                GolfLog.Warn(LogCategory, "The saved courses could not be read: "
                    + (done.Exception != null ? done.Exception.GetBaseException().Message : "the read was stopped."));
                return;
            }
            // The saved courses changed while this read ran, so its result may be stale. It is
            // dropped and a fresh read is started in its place.
            if (_loadingVersion != _savedVersion)
            {
                StartLoadingSaved();
                return;
            }

            _saved = done.Result.Courses;
            // The remembered problems are rebuilt from this read alone. Files that now read whole
            // drop out of the list.
            int knownBefore = _wholeProblems.Count;
            _wholeProblems.Clear();
            foreach (CourseFileProblem problem in done.Result.Problems)
                Remember(problem);
            // The folder is rescanned only when the set of unreadable files may have changed,
            // whether it had entries before or has some now. Otherwise repainting the tags is
            // enough.
            if (knownBefore > 0 || _wholeProblems.Count > 0)
            {
                ScanSaved();
                FillCourseList();
                return;
            }
            RefreshListTags();
        }

        /// <summary>Remembers a file that could not be read whole, stamped with its size and time.</summary>
        private void Remember(CourseFileProblem problem)
        {
            try
            {
                var info = new FileInfo(problem.FilePath);
                // A file that no longer exists is not remembered; any earlier stamp for it is left
                // as it was.
                if (!info.Exists) return;
                _wholeProblems.RemoveAll(known => SamePath(known.Problem.FilePath, problem.FilePath));
                // Only one stamp is kept per path: the older one is removed before the new one is
                // added.
                _wholeProblems.Add(new StampedProblem { Problem = problem, Bytes = info.Length, WrittenUtc = info.LastWriteTimeUtc });
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
            {
            }
        }

        /// <summary>The whole course behind a listed file: the copy in memory when the read is done, else its file.</summary>
        private CourseSpec WholeCourse(CourseFileSummary summary)
        {
            // While a read is in flight, _saved may lag behind the disc, so the file is read
            // directly instead. Lookup is by exact name.
            CourseSpec course = _loading == null ? _saved.Find(c => c.name == summary.Name) : null;
            return course ?? ReadSavedFile(summary.FilePath);
        }

        /// <summary>Reads a saved course file whole; null (and the file remembered as a problem) when it cannot be.</summary>
        private CourseSpec ReadSavedFile(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;

                CourseSpec course = CourseStore.Read(File.ReadAllText(path), out string reason);
                // A null reason means the text parsed as a course. Any reason makes it a damaged
                // file, even if a course object came back.
                if (reason == null) return course;
                Remember(new CourseFileProblem(path, CourseFileProblemKind.Unreadable, reason));
            }
            catch (System.Exception ex) when (ex is JsonException || ex is IOException || ex is System.UnauthorizedAccessException)
            {
                Remember(new CourseFileProblem(path, CourseFileProblemKind.Unreadable, ex.Message));
            }
            GolfLog.Warn(LogCategory, "The course file " + path + " could not be read whole.");
            // The rescan moves the file just remembered out of the course rows and into the
            // problems.
            ScanSaved();
            return null;
        }

        /// <summary>Puts the saved copy in memory in its place, keeping the names sorted.</summary>
        private void ReplaceSaved(CourseSpec course)
        {
            // Entries are matched by file name, ignoring case. A course whose name maps to the
            // same file replaces the old entry instead of sitting beside it.
            string file = CourseStore.FileNameFor(course.name);
            var bodies = new List<CourseSpec>(_saved.Count + 1);
            foreach (CourseSpec saved in _saved)
                if (!string.Equals(CourseStore.FileNameFor(saved.name), file, System.StringComparison.OrdinalIgnoreCase))
                    bodies.Add(saved);
            bodies.Add(course);
            bodies.Sort((a, b) => string.Compare(a.name, b.name, System.StringComparison.OrdinalIgnoreCase));
            _saved = bodies;
            // The bump makes any read still in flight restart instead of overwriting this copy.
            _savedVersion++;
        }

        /// <summary>Takes the saved copy out of memory: its file is gone.</summary>
        private void RemoveSaved(string fileName)
        {
            var bodies = new List<CourseSpec>(_saved.Count);
            foreach (CourseSpec saved in _saved)
                if (!string.Equals(CourseStore.FileNameFor(saved.name), fileName, System.StringComparison.OrdinalIgnoreCase))
                    bodies.Add(saved);
            _saved = bodies;
            // Same as in ReplaceSaved: a read that started before the removal is discarded.
            _savedVersion++;
        }

        /// <summary>Whether two paths name the same file.</summary>
        private static bool SamePath(string one, string other)
        {
            return string.Equals(one, other, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The PLAY button that is showing: the library's or the designer's.</summary>
        private Button VisiblePlay()
        {
            VisualElement overlay = _ui.Overlay;
            if (overlay == null) return null;
            return overlay.Q<Button>(_library.IsShowing ? "course-library-play" : "course-play");
        }

        // ---- Library wiring ----------------------------------------------------------------

        private readonly CourseMenuContext _ui;
        private readonly HoleEditor _holes;
        private readonly CourseLibrary _library;
        private CourseImportScreen _import;
        private CourseTreeEditor _trees;
        private TeePickerScreen _tees;
        private CourseCloudRow _cloud;
        private ScrollView _courseList;
        private ScrollView _holeList;
        private TextField _name;
        private IntegerField _seed;
        private Label _summary;
        private Label _note;
        private Button _delete;
        private Label _surveyInfo;
        private VisualElement _landscapeRow;
        private DropdownField _region;
        private VisualElement _designRows;
        private VisualElement _holeControls;
        private CourseSpec _course;
        private bool _courseIsSaved;
        private int _hole;
        private readonly List<CourseSpec> _builtIn = new List<CourseSpec>();
        private List<CourseSpec> _saved = new List<CourseSpec>();

        /// <summary>
        /// One reading of the saved courses in flight (null when they have been read through);
        /// the version is the one the in-flight reading started from.
        /// </summary>
        private Task<CourseFolderLoad> _loading;
        private int _savedVersion;
        private int _loadingVersion;
        private CourseRequest _request = new CourseRequest();
        private readonly List<KeyValuePair<CourseSpec, Label>> _rowTags = new List<KeyValuePair<CourseSpec, Label>>();

        /// <summary>The row's published / changes tag.</summary>
        /// <param name="course">The course the row stands for.</param>
        /// <param name="tone">How the tag is coloured.</param>
        internal string ListTagFor(CourseSpec course, out CloudTagTone tone)
        {
            // Without a cloud row (previews, headless), the tag is worked out from the course
            // alone, as not linked to the cloud.
            return CloudCourseStatus.ListTag(
                _cloud != null ? _cloud.InputsFor(course, false)
                    : new LocalCourseInputs(false, false, course.name, course.downloadedFrom, null, string.Empty, CloudCourseListing.NoSeat), // previews/headless
                out tone);
        }

        public CourseDesigner(CourseMenuContext ui)
        {
            _ui = ui;
            _holes = new HoleEditor(ui, this);
            _library = new CourseLibrary(ui, this);
        }

        /// <summary>The three screens the tab drives, found once their mount points are live.</summary>
        public void Connect(CourseImportScreen import, CourseTreeEditor trees, TeePickerScreen tees)
        {
            _import = import;
            _trees = trees;
            _tees = tees;
        }

        /// <summary>The course the tab shows, or null.</summary>
        public CourseSpec Course { get => _course; set => _course = value; }

        /// <summary>Whether the course on show came from a saved file.</summary>
        public bool IsSaved => _courseIsSaved;

        /// <summary>The hole being edited.</summary>
        public int Hole { get => _hole; set => _hole = value; }

        /// <summary>Finds the tab's controls in its UXML and wires them (called once the asset is live).</summary>
        public void Bind(VisualElement root)
        {
            _courseList = root.Q<ScrollView>("course-list");
            _holeList = root.Q<ScrollView>("course-holes");
            _name = root.Q<TextField>("course-name");
            _seed = root.Q<IntegerField>("course-seed");
            _summary = root.Q<Label>("course-summary");
            _note = root.Q<Label>("course-note");
            _delete = root.Q<Button>("course-delete");
            _surveyInfo = root.Q<Label>("course-survey-info");
            CourseMenuContext.PlainText(_note, _surveyInfo);
            _landscapeRow = root.Q<VisualElement>("course-landscape-row");
            _region = root.Q<DropdownField>("course-region");
            if (_region != null)
            {
                _region.choices = new List<string>();
                foreach (CourseRegion region in System.Enum.GetValues(typeof(CourseRegion)))
                    _region.choices.Add(RegionChoice(region));
                _region.RegisterValueChangedCallback(evt =>
                {
                    // A programmatic SetValueWithoutNotify does not reach here. Courses without
                    // survey data ignore the dropdown.
                    if (_ui.Loading || _course?.survey == null) return;
                    // The choices were added in enum order, so the dropdown index is taken as the
                    // region value. This holds only while the enum values run 0, 1, 2… in that
                    // order.
                    _course.survey.region = (CourseRegion)_region.index;
                    _holes.InvalidatePreview();
                    SetNote("The scenery is set to "
                        + CourseRegions.Label(CourseRegions.Resolve(_course.survey))
                        + ". Save the course to keep this choice.");
                });
            }
            _ui.Group(root, "landscape", new[] { "course-landscape-auto", "course-landscape-trees", "course-landscape-open" }, SetLandscape);
            _designRows = root.Q<VisualElement>("course-design-rows");
            _holeControls = root.Q<VisualElement>("hole-edit-controls");

            _ui.Group(root, "holes", new[] { "course-holes-3", "course-holes-6", "course-holes-9", "course-holes-18" }, i =>
            {
                // The index follows the order of the button names: 0 → 3 holes through to 3 → 18
                // holes. Refresh reverses this mapping with the same array.
                _request.holeCount = new[] { 3, 6, 9, 18 }[i];
                Regenerate();
            });
            _ui.Group(root, "style", new[] { "course-style-parkland", "course-style-woodland", "course-style-links" }, i =>
            {
                // The style enum's order must match the button order: parkland, woodland, links.
                _request.style = (CourseStyle)i;
                Regenerate();
            });
            _ui.Group(root, "difficulty", new[] { "course-easy", "course-medium", "course-hard" }, i =>
            {
                _request.difficulty = new[] { 0.15, 0.5, 0.85 }[i];
                Regenerate();
            });
            _ui.Group(root, "tees", new[] { "course-short", "course-regular", "course-long" }, i =>
            {
                _request.lengthScale = new[] { 0.86, 1.0, 1.12 }[i];
                Regenerate();
            });

            _ui.Click(root, "course-new", NewCourse);
            _ui.Click(root, "course-shuffle", () =>
            {
                // Random.Range on ints excludes the upper bound, so seeds run from 1 to 999998.
                _request.seed = Random.Range(1, 999999);
                Regenerate();
            });
            _ui.Click(root, "course-back", () =>
            {
                if (!BackToLibrary()) _ui.Close();
            });
            _ui.Click(root, "course-save", Save);
            _ui.Click(root, "course-delete", Delete);
            _ui.Click(root, "course-play", Play);

            if (_seed != null)
                _seed.RegisterValueChangedCallback(change =>
                {
                    if (_ui.Loading) return;
                    _request.seed = change.newValue;
                    Regenerate();
                });
            if (_name != null)
            {
                _name.RegisterValueChangedCallback(change =>
                {
                    if (_ui.Loading || _course == null) return;
                    _course.name = change.newValue;
                    _request.name = change.newValue;
                });
                // While the name field has focus, typed keys count as text and not as game input.
                _name.RegisterCallback<FocusInEvent>(_ => GameInput.TextEntryActive = true);
                _name.RegisterCallback<FocusOutEvent>(_ => GameInput.TextEntryActive = false);
            }

            _holes.Bind(root);
            _library.Bind(root);
        }

        /// <summary>Takes in the background read and keeps the library or the holes page updating.</summary>
        public void Update()
        {
            PollSavedLoad();
            _library.Update();
            // The holes page updates only while the designer, not the library, is showing.
            if (!_library.IsShowing) _holes.Update();
        }

        public void Dispose()
        {
            _holes.Dispose();
            _library.Dispose();
        }

        /// <summary>Shows the tab: the first course, loaded onto the holes preview.</summary>
        public void Open()
        {
            var watch = Stopwatch.StartNew();
            // The built-in list is rebuilt on each open, so _builtIn[0] is the current first
            // built-in course.
            _builtIn.Clear();
            _builtIn.AddRange(CourseMenu.BuiltInCourses());
            _recent = CourseLibraryFiles.LoadRecent();
            ScanSaved();
            StartLoadingSaved();
            // The first course is chosen after the scan, so it can be matched against the saved
            // summaries just listed.
            CourseSpec first = FirstOnShow(out bool savedFirst);
            Show(first, savedFirst);
            FillCourseList();
            GolfLog.Debug(LogCategory, "The course screen opened in " + watch.ElapsedMilliseconds
                + " ms: " + _summaries.Count + " saved courses listed from their files' heads, "
                + _problems.Count + " files that are not courses, " + first.name + " on show.");
            if (!_library.IsBound) return;
            // With a library bound, it opens on the library if something is selected there, else
            // on the designer.
            if (_library.HasSelection) _library.Show(true);
            else ShowDesigner();
        }

        /// <summary>
        /// The saved course of that name re-read from its file, if it is still on disc and
        /// still holds that name; otherwise null.
        /// </summary>
        public CourseSpec ReloadSaved(string name)
        {
            ScanSaved();
            CourseSpec course = ReadSavedFile(Path.Combine(CoursePlayer.CoursesFolder, CourseStore.FileNameFor(name ?? string.Empty)));
            if (course != null)
                ReplaceSaved(course);
            // A whole read is restarted after every reload, because the scan and ReplaceSaved
            // above may have changed what is known.
            StartLoadingSaved();
            // Two names can map to the same file name. The re-read copy still replaces the memory
            // copy, but it is returned only when its own name is exactly the one asked for.
            return course != null && course.name == name ? course : null;
        }

        /// <summary>
        /// Rebuilds the list of courses: a heading, our built-in ones, then (when there are
        /// any) a heading and the courses saved in the folder.
        /// </summary>
        public void FillCourseList()
        {
            // The library is refreshed even when this tab has no list of its own.
            _library.Refresh();
            if (_courseList == null) return;

            _courseList.Clear();
            _rowTags.Clear();

            AddHeading("BUILT IN");
            foreach (CourseSpec course in _builtIn)
                AddCourseRow(course);

            // The saved heading appears only when there are readable saved courses; problem files
            // get no rows here.
            if (_summaries.Count > 0)
            {
                AddHeading("YOUR COURSES");
                foreach (CourseFileSummary summary in _summaries)
                    AddSavedRow(summary);
            }

            RefreshListTags();
        }

        private void AddHeading(string text)
        {
            var heading = new Label(text);
            heading.AddToClassList("course-list-heading");
            _courseList.Add(heading);
        }

        private void AddCourseRow(CourseSpec course)
        {
            var row = new Button(() =>
            {
                Show(course.Clone(), false);
                FillCourseList();
            });
            AddRowContent(row, course.name, course.IsSurveyed, course.holes.Count, course.Par, course.LengthMeters);
            _courseList.Add(row);
        }

        private void AddSavedRow(CourseFileSummary summary)
        {
            var row = new Button(() => ShowSavedCourse(summary, evenIfOnShow: true));
            AddRowContent(row, summary.Name, summary.IsSurveyed, summary.HoleCount, summary.Par, summary.LengthMeters);

            // Hidden until the tags are painted.
            var tag = new Label();
            tag.enableRichText = false;
            tag.AddToClassList("course-row-tag");
            // The tag stays hidden when RefreshListTags gives empty text.
            tag.style.display = DisplayStyle.None;
            row.Add(tag);

            // This row's own copy: whatever clone the tab ends up holding must not decide it.
            _rowTags.Add(new KeyValuePair<CourseSpec, Label>(
                new CourseSpec { name = summary.Name, downloadedFrom = summary.DownloadedFrom }, tag));
            _courseList.Add(row);
        }

        /// <summary>The common row content: name, a MAP DATA badge, the detail line.</summary>
        private void AddRowContent(Button row, string name, bool surveyed, int holes, int par, double lengthMeters)
        {
            row.AddToClassList("course-row");
            // The row is marked by an exact name match with the course on show, whether built in
            // or saved.
            if (_course != null && _course.name == name)
                row.AddToClassList("course-row--selected");

            var title = new Label(name.ToUpperInvariant());
            title.AddToClassList("course-row-title");

            var line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.AddToClassList("course-row-line");
            if (surveyed)
            {
                var badge = new Label("MAP DATA") { pickingMode = PickingMode.Ignore };
                badge.AddToClassList("course-row-badge");
                line.Add(badge);
            }

            var detail = new Label(holes + (holes == 1 ? " HOLE" : " HOLES")
                + "   ·   PAR " + par + "   ·   " + TeeLabels.Length(lengthMeters, _ui.Units));
            detail.AddToClassList("course-row-detail");
            line.Add(detail);

            row.Add(title);
            row.Add(line);

            CourseMenuContext.PlainText(title, detail);
        }

        /// <summary>
        /// Makes the course the one to play and edit (its holes shown, the holes preview in
        /// the tab's world).  saved: it came from a file.
        /// </summary>
        public void Show(CourseSpec course, bool saved)
        {
            _course = course;
            _courseIsSaved = saved;
            // A course does not record its difficulty or length scale, so those answers carry over
            // from the previous request. Name, hole count, style and seed come from the course.
            _request = new CourseRequest
            {
                name = course.name,
                holeCount = course.holes.Count,
                style = course.style,
                seed = course.seed,
                difficulty = _request.difficulty,
                lengthScale = _request.lengthScale
            };
            _hole = 0;
            Refresh();

            _ui.SelectWorkspaceTab(1);
            _library.MarkSelected();
        }

        /// <summary>A fresh course from the building blocks, shown onto the preview.</summary>
        private void NewCourse()
        {
            _request = new CourseRequest
            {
                name = CourseMenu.NewCourseName(NamesTaken(), BuiltInNames),
                holeCount = 9,
                style = CourseStyle.Parkland,
                difficulty = 0.5,
                lengthScale = 1.0,
                seed = Random.Range(1, 999999)
            };
            _courseIsSaved = false;
            Regenerate(carryOver: false);
            FillCourseList();
            SetNote("This is a new course. Change anything, then SAVE it or just PLAY.");

            _ui.SelectWorkspaceTab(1);
        }

        /// <summary>
        /// Rebuilds the course from the current answers and shows it — a surveyed course is
        /// never regenerated.  With carryOver the rebuilt course keeps what carries over.
        /// </summary>
        private void Regenerate(bool carryOver = true)
        {
            // While controls are being set programmatically, Loading blocks their change callbacks
            // from regenerating. A surveyed course's holes come from map data, so they are never
            // rebuilt.
            if (_ui.Loading || carryOver && _course != null && _course.IsSurveyed) return;
            CourseSpec generated = CourseGenerator.Create(_request);
            // carryOver hands the old course to CourseDownload.CarryOver so that it can keep parts
            // of it. NewCourse passes false so that nothing leaks from the previous course.
            _course = carryOver ? CourseDownload.CarryOver(_course, generated) : generated;
            _hole = Mathf.Clamp(_hole, 0, _course.holes.Count - 1);
            Refresh();
        }

        // ---- After the blocks settle ---------------------------------------------------------

        private void Refresh()
        {
            // Loading stays true while the option groups are set, so their Regenerate callbacks
            // return at once. Without it, showing a course would rebuild it.
            _ui.Loading = true;
            if (_name != null) _name.SetValueWithoutNotify(_course.name);
            if (_seed != null) _seed.SetValueWithoutNotify(_request.seed);
            // A hole count outside 3, 6, 9 or 18 yields index -1.
            _ui.Select("holes", System.Array.IndexOf(new[] { 3, 6, 9, 18 }, _course.holes.Count));
            _ui.Select("style", (int)_course.style);
            // These bands map the preset values back to buttons: 0.15 → easy, 0.5 → medium, 0.85 →
            // hard. Any other value falls into the nearest band.
            _ui.Select("difficulty", _request.difficulty < 0.33 ? 0 : _request.difficulty < 0.67 ? 1 : 2);
            // Likewise 0.86 → short, 1.0 → regular, 1.12 → long, with the splits at 0.95 and 1.06.
            _ui.Select("tees", _request.lengthScale < 0.95 ? 0 : _request.lengthScale < 1.06 ? 1 : 2);
            _ui.Loading = false;

            if (_delete != null)
                _delete.style.display = _courseIsSaved ? DisplayStyle.Flex : DisplayStyle.None;

            bool surveyed = _course.IsSurveyed;
            if (_designRows != null)
                _designRows.style.display = surveyed ? DisplayStyle.None : DisplayStyle.Flex;
            if (_holeControls != null)
                _holeControls.style.display = surveyed ? DisplayStyle.None : DisplayStyle.Flex;
            _holeControls?.parent?.EnableInClassList("hole-edit-top--survey", surveyed);

            if (_surveyInfo != null)
            {
                bool imported = surveyed || _course.downloadedFrom != null;
                _surveyInfo.style.display = imported ? DisplayStyle.Flex : DisplayStyle.None;
                _surveyInfo.text = imported ? CourseInfoText.Info(_course) : string.Empty;
            }
            if (_landscapeRow != null)
                _landscapeRow.style.display = surveyed ? DisplayStyle.Flex : DisplayStyle.None;
            if (_region != null)
            {
                _region.style.display = surveyed ? DisplayStyle.Flex : DisplayStyle.None;
                if (surveyed) _region.SetValueWithoutNotify(RegionChoice(_course.survey.region));
            }
            if (surveyed) _ui.Select("landscape", (int)_course.survey.landscape);
            _import.RefreshRefineButton();
            _trees.RefreshTreesRow();

            SetNote(string.Empty);
            _cloud?.CourseShown();
            RefreshHoles();
            RefreshHole(loadControls: true);
        }

        /// <summary>Rebuilds the holes list and the one-line summary above it.</summary>
        public void RefreshHoles()
        {
            if (_summary != null)
                _summary.text = _course.holes.Count + (_course.holes.Count == 1 ? " HOLE" : " HOLES")
                    + "   ·   PAR " + _course.Par + "   ·   " + TeeLabels.Length(_course.LengthMeters, _ui.Units);

            if (_holeList == null) return;
            _holeList.Clear();
            for (int i = 0; i < _course.holes.Count; i++)
            {
                int index = i;
                HoleSpec hole = _course.holes[i];
                var row = new Button(() =>
                {
                    _hole = index;
                    RefreshHoles();
                    RefreshHole(loadControls: true);
                });
                row.AddToClassList("hole-row");
                if (i == _hole) row.AddToClassList("course-row--selected");

                row.Add(Cell((i + 1).ToString(), "hole-row-number"));
                row.Add(Cell("PAR " + hole.par, "hole-row-par"));
                row.Add(Cell(UnitFormat.Distance(hole.lengthMeters, _ui.Units, 0).ToUpperInvariant(), "hole-row-length"));
                row.Add(Cell(_course.IsSurveyed ? CourseInfoText.Traits(_course.survey.holes[i])
                    : CourseInfoText.Traits(hole), "hole-row-traits"));
                _holeList.Add(row);
            }
        }

        /// <summary>Shows the hole the holes page currently holds (and its detail).</summary>
        public void RefreshHole(bool loadControls)
        {
            _holes.Refresh(loadControls);
        }

        /// <summary>
        /// Sets how a surveyed course's vacant ground reads — wooded, or open country — and
        /// shows the change at once on the preview.
        /// </summary>
        private void SetLandscape(int choice)
        {
            if (_course == null || !_course.IsSurveyed) return;

            // The choice is clamped to the three landscape buttons: auto, trees, open.
            _course.survey.landscape = (SurveyLandscape)Mathf.Clamp(choice, 0, 2);
            // The note describes the resolved landscape, not the raw choice, because auto settles
            // to one of the two.
            SurveyLandscape resolved = SurveyLandscapes.Resolve(_course.survey);
            SetNote((resolved == SurveyLandscape.Open
                ? "Open country has a collar of rough around the holes, native grass beyond and no trees but the mapped ones."
                : "A tree-lined course has mown rough between the holes and trees around what is seen.")
                + (_courseIsSaved ? "  SAVE keeps the choice." : string.Empty));
            // The preview is invalidated with the current time, so it redraws at once.
            // ShowDesigner passes a time 0.05 s ahead instead.
            _holes.InvalidatePreview(Time.unscaledTime);
        }

        /// <summary>A region's label in upper case, as the dropdown shows it.</summary>
        private static string RegionChoice(CourseRegion region) => CourseRegions.Label(region).ToUpperInvariant();

        private static Label Cell(string text, string className)
        {
            var cell = new Label(text);
            cell.AddToClassList(className);
            return cell;
        }

        // ---- Saving, deleting, playing -------------------------------------------------------

        /// <summary>Saves the course to the folder (overwrites the course of that name).</summary>
        public void Save()
        {
            SaveLocal(out _);
        }

        /// <summary>
        /// Saves the course on show to the folder; a built-in course's name is refused.
        /// </summary>
        /// <returns>Whether the file was saved.</returns>
        public bool SaveLocal(out string refusal)
        {
            refusal = string.Empty;
            if (_course == null) return false;
            // Built-in names are compared ignoring case, so a saved course cannot shadow a
            // built-in one.
            if (IsBuiltInName(_course.name))
            {
                refusal = "That is the name of a built-in course: give yours another name first.";
                SetNote(refusal);
                return false;
            }

            try
            {
                string path = CourseStore.Save(CoursePlayer.CoursesFolder, _course);
                // The file is read back so that PLAY and the list use exactly what was written. If
                // it cannot be read, it is remembered as a problem instead.
                CourseSpec saved = ReadSavedFile(path);     // keep the file's copy for PLAY
                if (saved != null)
                    ReplaceSaved(saved);
                // The scan must follow the save, because list rows are built from file heads, not
                // from _course.
                ScanSaved();                                // the detail line reads the file's head
                _courseIsSaved = true;
                FillCourseList();
                if (_delete != null)
                    _delete.style.display = DisplayStyle.Flex;
                SetNote("The course is saved to " + CoursePlayer.CoursesFolder + ".");
                return true;
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
            {
                refusal = "The course could not be saved: " + ex.Message;
                SetNote(refusal);
                return false;
            }
        }

        private void Delete()
        {
            if (_course == null || !_courseIsSaved) return;
            string stem = CourseStore.FileNameFor(_course.name);
            // The library's view of the course is read before its file goes
            CloudCourseLibrary library = _ui.Library;
            // The cloud inputs are read before the file is deleted, because the delete note
            // depends on the state before deletion.
            LocalCourseInputs inputs = library?.InputsFor(_course, false);
            CourseStore.Delete(CoursePlayer.CoursesFolder, _course);
            // The cloud link, the pictures and the cached map data are keyed by the course, so
            // they go with its file.
            library?.RemoveLink(stem);
            CourseLibraryFiles.ForgetPictures(_course.name);
            ForgetMapData(_course);
            string note = CloudRowPress.LocalDeleteNote(inputs);
            RemoveSaved(stem);
            ScanSaved();

            // Back to the first built-in course, shown but not saved
            Show(_builtIn[0].Clone(), false);
            FillCourseList();
            SetNote(note ?? "The course was deleted.");
        }

        /// <summary>Removes what was kept of the course's map data (the import's cache folder), when there is any.</summary>
        private static void ForgetMapData(CourseSpec course)
        {
            try
            {
                string cache = SourceCache.FolderFor(CoursePlayer.CoursesFolder, course);
                // The whole cache folder is removed recursively; a missing folder is not an error.
                if (Directory.Exists(cache)) Directory.Delete(cache, true);
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException || ex is System.ArgumentException)
            {
                GolfLog.Warn(LogCategory, "The map data kept for " + course.name + " could not be removed: " + ex.Message);
            }
        }

        private void Play()
        {
            // A course with no holes cannot be played; the button does nothing.
            if (_course == null || _course.holes.Count == 0) return;
            // The course scene must be in the build settings, or loading it would fail after the
            // tee picker.
            if (!Application.CanStreamedLevelBeLoaded(_ui.CourseSceneName))
            {
                SetNote("The scene '" + _ui.CourseSceneName + "' is not in the build: run Tools > LannoRex > Scenes > Build Course Scene.");
                return;
            }

            // Keys typed into a name field must not steer the round from here on.
            GameInput.TextEntryActive = false;

            // The round gets a clone, so edits made here afterwards do not change the course in
            // play.
            CourseSpec course = _course.Clone();
            // The hole selection and the single hole come from the recent-course record. Without
            // one, all holes are played and -1 means no single hole.
            RoundHoles holes = Recent != null ? Recent.HolesFor(course.name, course.holes.Count)
                : RoundHoles.All(course.holes.Count);
            int oneHole = Recent != null ? Recent.OneHoleFor(course.name, course.holes.Count) : -1;
            // The first hole is planned before the tee picker shows, so it is ready sooner when
            // the round starts.
            CoursePlayer.PlanFirstHoleEarly(course, holes);
            // When the tee picker is left without playing, focus returns to PLAY.
            _tees.ShowBeforeRound(course, holes, () => FocusPlay(), oneHole);
        }

        /// <summary>Shows message in the options menu's footer note.</summary>
        public void SetNote(string text)
        {
            if (_note != null) _note.text = text;
        }
    }
}
