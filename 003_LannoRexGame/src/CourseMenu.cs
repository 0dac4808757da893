using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace LannoRex.Game
{
    /// <summary>
    /// The course designer and importer, shown over the menu.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class CourseMenu : MonoBehaviour
    {
        [SerializeField] private LannoRexApp app;
        [SerializeField] private string courseSceneName = "Course";
        
        VisualElement _overlay;
        Action _closed;
        CourseMenuContext _ui;
        CourseDesigner _designer;
        CourseImportScreen _import;
        CourseTreeEditor _trees;
        TeePickerScreen _tees;
        CourseCloudRow _cloudRow;
        CloudCoursesScreen _online;

        bool _isOpen;
        static int s_open;

        /// <summary>Matches LannoRexApp's built-in list.</summary>
        public const int BuiltInCourseCount = 8;

        public bool IsOpen
        {
            get { return _isOpen; }
            private set
            {
                // <see cref="AnyOpen"/> counts these, and a destroyed one can never say
                // that it is closing, so the count is forgotten when play starts.
                if (value != _isOpen) s_open += value ? 1 : -1;
                _isOpen = value;
            }
        }

        /// <summary>Whether any <see cref="CourseMenu"/> is showing anywhere.</summary>
        public static bool AnyOpen { get { return s_open > 0; } }

        /// <summary>
        /// SubsystemRegistration runs before any scene loads, so a count left by menus destroyed
        /// while open is cleared when play starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ForgetOpen() { s_open = 0; }

        /// <summary>The same eight as LannoRexApp, for the list on this screen.</summary>
        public static List<CourseSpec> BuiltInCourses()
        {
            return new List<CourseSpec>
            {
                CoursePlayer.DefaultCourse(),
                DesignedCourses.CreateHeronBend(),
                CourseGenerator.Create(new CourseRequest
                    { name = "Blackwood Forest", holeCount = 18,
                      style = CourseStyle.Woodland, difficulty = 0.6, lengthScale = 1.0, seed = 1894 }),
                DesignedCourses.CreateLodgepoleRidge(),
                CourseGenerator.Create(new CourseRequest
                    { name = "Saltmarsh Links", holeCount = 18,
                      style = CourseStyle.Links, difficulty = 0.7, lengthScale = 1.05, seed = 1860 }),
                DesignedCourses.CreateMarramPointLinks(),
                CourseGenerator.Create(new CourseRequest
                    { name = "Short Course", holeCount = 6,
                      style = CourseStyle.Parkland, difficulty = 0.2, lengthScale = 0.85, seed = 7 }),
                DesignedCourses.CreateCricketHollow(),
            };
        }
        
        public static string ShortAddress(string address, string courseName) =>
            CourseInfoText.ShortAddress(address, courseName);
        
        public static string Credit(string attribution) => CourseInfoText.Credit(attribution);

        
        public static string CourseInfo(CourseSpec course) =>
            CourseInfoText.Info(course);

        
        public static string Provenance(CourseDownload from, TimeZoneInfo zone = null) =>
            CourseInfoText.Provenance(from, zone);

        /// <summary>
        /// The next free <c>My Course N</c>. A file name that already exists is refused, so a
        /// fresh new course has to find one nobody owns. <paramref name="saved"/> tells where
        /// to start, but never where to stop: taking <c>saved.Count + 1</c> alone could clash
        /// with one that happened to be numbered the same.
        /// </summary>
        public static string NewCourseName(IReadOnlyCollection<CourseSpec> saved,
                                           IEnumerable<string> builtInNames)
        {
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Saved and built-in names are compared by the file names they would get, ignoring
            // case, because a clash happens at the file and not at the display name.
            foreach (var courses in new[] { NamesOf(saved), builtInNames ?? new string[0] })
                foreach (var name in courses)
                    if (!string.IsNullOrWhiteSpace(name))
                        taken.Add(CourseStore.FileNameFor(name));

            // Starts at one past the saved count; e.g. with 3 saved courses where "My Course 4" is
            // taken, it tries 4 and returns "My Course 5".
            var number = (saved == null ? 0 : saved.Count) + 1;
            while (taken.Contains(CourseStore.FileNameFor("My Course " + number))) number++;
            return "My Course " + number;
        }

        static IEnumerable<string> NamesOf(IReadOnlyCollection<CourseSpec> courses)
        {
            if (courses == null) yield break;
            foreach (var course in courses) yield return course != null ? course.name : null;
        }

        // --- The menu's wiring ---------------------------------------------------------
        //
        // What is left here finds the panels, carries open/close between them, and answers
        // what the rest of the game asks: whether any of them is open, what the shown course
        // is, and the few operations play/code-test drives. Everything else is one of the
        // screens below.

        void Awake()
        {
            EnsureScreens();
        }

        void EnsureScreens()
        {
            // Screens are built once; later calls, from Awake, OnEnable or the properties below,
            // reuse them.
            if (_ui != null) return;
            _ui = new CourseMenuContext(
                this,
                () => app,
                () => courseSceneName,
                () => _overlay,
                () => IsOpen,
                Close);
            _designer = new CourseDesigner(_ui);
            _import = new CourseImportScreen(_ui, _designer);
            _trees = new CourseTreeEditor(_ui, _designer, _import);
            _tees = new TeePickerScreen(_ui);
            _cloudRow = new CourseCloudRow(_ui, _designer);
            _online = new CloudCoursesScreen(_ui, _designer);
            // Connections run after every screen exists, because the designer needs the import,
            // tree and tee screens and the cloud row already made.
            _designer.Connect(_import, _trees, _tees);
            _designer.ConnectCloud(_cloudRow);
        }

        void EnsureLibrary()
        {
            // The library is made on the first Open and kept, so the cloud lookup and built-in
            // names are read then and not at Awake.
            if (_ui.Library != null) return;
            _ui.Library = new CloudCourseLibrary(
                () => app == null ? null : app.Cloud,
                CoursePlayer.CoursesFolder,
                _designer.BuiltInNames);
        }
        
        CourseDesigner Designer
        {
            get { EnsureScreens(); return _designer; }
        }
        CourseImportScreen Import
        {
            get { EnsureScreens(); return _import; }
        }
        CourseTreeEditor Trees
        {
            get { EnsureScreens(); return _trees; }
        }
        TeePickerScreen Tees
        {
            get { EnsureScreens(); return _tees; }
        }
        CloudCoursesScreen Online
        {
            get { EnsureScreens(); return _online; }
        }

        void OnEnable()
        {
            EnsureScreens();
            var root = GetComponent<UIDocument>().rootVisualElement;
            _overlay = root != null ? root.Q<VisualElement>("course-overlay") : null;
            // Without the overlay element nothing is bound, and Open refuses to show because
            // _overlay stays null.
            if (_overlay == null) return;
            _designer.Bind(root);
            _import.Bind(root);
            _trees.Bind(root);
            _cloudRow.Bind(root);
            _online.Bind(root);
            // The overlay stays hidden until Open() shows it and fades it in.
            _overlay.style.display = DisplayStyle.None;
            _overlay.AddToClassList("menu-overlay--hidden");
        }

        void OnDisable()
        {
            // Text entry and the library are only released if the menu was open, since only Open
            // took them.
            _designer.Dispose();
            if (IsOpen)
            {
                GameInput.TextEntryActive = false;
                _ui.Library?.Close();
            }

            // Cleared even when already false, so a disabled menu never stays in the AnyOpen
            // count.
            IsOpen = false;
            _import.Dispose();
            _trees.Dispose();
            _online.Dispose();
            _cloudRow.Closed();
        }

        void Update()
        {
            // Nothing ticks while closed, so screens and the library do no work in the background.
            if (!IsOpen) return;
            _ui.Library?.Update();
            _import.Update();
            _online.Update();
            _trees.Update();
            _designer.Update();
            _cloudRow.Update();
        }

        // --- Public API for LannoRexApp --------------------------------------------

        public void Open(Action closed)
        {
            // A second Open while showing is ignored, so the first caller's closed callback is not
            // lost.
            if (_overlay == null || IsOpen) return;
            IsOpen = true;
            _closed = closed;
            _designer.Open();
            EnsureLibrary();
            _ui.Library.Open();
            _cloudRow.Opened();
            _online.Opened();
            _designer.RefreshListTags();
            _ui.SelectWorkspaceTab(0);
            _overlay.style.display = DisplayStyle.Flex;
            // Display is turned on first and the hidden class taken off about 20 ms later, so the
            // fade starts from a laid-out element; the check skips it if the menu closed
            // meanwhile.
            _overlay.schedule.Execute(() =>
            {
                if (IsOpen) _overlay.RemoveFromClassList("menu-overlay--hidden");
            }).ExecuteLater(20);
        }

        public void Close()
        {
            if (!IsOpen) return;
            // Close works one step at a time: the innermost screen steps back or shuts, and the
            // menu itself closes only when nothing inside is left.
            if (IsTeePickerOpen)
            {
                if (!Tees.StepBack()) CloseTeePicker();
                return;
            }

            if (IsImportOpen) { CloseImport(); return; }
            if (IsOnlineOpen) { CloseOnline(); return; }
            if (IsTreeEditorOpen) { CloseTreeEditor(); return; }
            // The first press from a course goes back to the library list; a later press closes
            // the menu.
            if (_designer.BackToLibrary()) return; // first press returns to the library list
            IsOpen = false;
            GameInput.TextEntryActive = false;
            _designer.Closed();
            _online.Closed();
            _cloudRow.Closed();
            _ui.Library?.Close();
            _overlay.AddToClassList("menu-overlay--hidden");
            _overlay.style.display = DisplayStyle.None;
            // The callback is cleared before it runs, so a callback that reopens the menu keeps
            // the new one.
            var cb = _closed;
            _closed = null;
            cb?.Invoke();
        }

        /// <summary>Shows the chosen course in the designer.</summary>
        public void ShowCourse(CourseSpec course, bool saved)
        {
            Designer.Show(course, saved);
            Designer.FillCourseList();
            Designer.ShowDesigner();
        }

        public void ShowCourseDesigner() => Designer.ShowDesigner();

        /// <summary>The course being designed or chosen here.</summary>
        public CourseSpec WorkingCourse => Designer.Course;
        
        // --- The screens, for LannoRexApp ------------------------------------------
        //
        // Every operation below finds its panel with EnsureScreens(), so it works before the
        // panel has come alive: an edit made in a code review has to run without waiting for
        // Unity's enable callback.

        public bool IsImportOpen => Import.IsShowing;

        public bool IsImportBusy => Import.IsBusy;

        public void OpenImport() { Import.Show(); }

        public void CloseImport() { Import.Hide(); }

        public void SearchCourses(string query) { Import.SearchCourses(query); }

        /// <summary>Imports a list row by its index, as the row's own button behaviour does.</summary>
        public void ImportChosen(int index) { Import.ImportChosen(index); }

        public bool ChooseImportCourse(string course) => Import.ChooseCourse(course);

        public void RefineShownCourse() => Import.RefineShownCourse();

        /// <summary>True while the cloud screen is showing.</summary>
        public bool IsOnlineOpen => Online.IsShowing;

        /// <summary>
        /// True while something is connecting to the cloud.
        /// </summary>
        public bool IsCloudBusy
        {
            get
            {
                // _ui is checked for null because this can run before the screens are made; Online
                // then builds them through its property.
                if (_ui?.Library != null && _ui.Library.IsBusy) return true;
                if (Online.IsBusy) return true;
                return _cloudRow != null && _cloudRow.IsBusy;
            }
        }

        public void OpenOnline() { Online.Show(); }

        public void CloseOnline() { Online.Hide(); }

        /// <summary>Every screen state <see cref="ShowCloudReview"/> will take, in display order.</summary>
        public static IReadOnlyList<string> CloudReviewKeys => CloudReviewFixtures.Keys;

        /// <summary>
        /// Shows the cloud screen in one of its states without ever talking to the cloud: the
        /// fixture supplies what is shown. A code review and nothing else calls this.
        /// </summary>
        public bool ShowCloudReview(string key, CourseSpec course = null)
        {
            // Unknown keys and a missing overlay are refused before anything opens.
            if (!CloudReviewFixtures.IsKnown(key) || _overlay == null) return false;

            EnsureScreens();
            if (!IsOpen) Open(null);
            // Open can refuse, for instance when already closed over a missing overlay, so the
            // review stops rather than fill a hidden screen.
            if (!IsOpen) return false;

            // This state lives on the designer's cloud row, not the cloud screen, so it is filled
            // there and returns before the screen's own review.
            if (key == "courses-cloud")
            {
                if (course != null) { Designer.Show(course, true); Designer.FillCourseList(); }
                Designer.ShowDesigner();
                // The row's own review path fills its side and its status line.
                Online.ShowOpenButtonForReview();
                _cloudRow.ShowReview(CloudReviewFixtures.PublishedHere(Designer.Course));
                return true;
            }

            Online.ShowReview(key);
            return true;
        }

        /// <summary>True while the tree editor is showing.</summary>
        public bool IsTreeEditorOpen => Trees.IsShowing;

        /// <summary>Code-review hook: the tree editor is shown and its canvas is ready.</summary>
        public bool IsTreeEditorReady => Trees.IsReady;

        /// <summary>
        /// How many trees the working course has and how many are marked as removed,
        /// for code-review tests.
        /// </summary>
        public void TreeEditorCounts(out int trees, out int removed) => Trees.TreeEditorCounts(out trees, out removed);

        public void OpenTreeEditor() { Trees.Show(); }

        public void CloseTreeEditor() { Trees.Hide(); }

        /// <summary>Marks the trees at one point removed or put back. For code-review tests.</summary>
        public int EditTreesAt(float x, float z, float radius, bool putBack) =>
            Trees.EditTreesAt(x, z, radius, putBack);

        /// <summary>Adds one corner to the fairway or green being outlined. For code-review tests.</summary>
        public void EditFinishAt(Vector2 framePosition) => Trees.EditFinishAt(framePosition);

        /// <summary>Undoes the last change to the outline. For code-review tests.</summary>
        public void UndoFinishEdit() => Trees.FinishHistory(false);

        public void RedoFinishEdit() => Trees.FinishHistory(true);

        public void CompleteOutline() => Trees.CompleteOutline();

        /// <summary>Whether the top-down picture has been fetched and decoded.</summary>
        public bool IsAerialReady => Trees.Aerial.Pixels != null;

        /// <summary>The aerial picture's fallback text, or "" when it worked. For testing.</summary>
        public string AerialError => Trees.Aerial.Error;

        public bool IsTeePickerOpen => Tees.IsShowing;
        public VisualElement TeePicker => Tees.Picker;

        /// <summary>Lets the player move their tee during a round. Closes when dismissed.</summary>
        public void OpenTeesDuringRound(CoursePlayer round, Action closed)
        {
            Tees.ShowDuringRound(round, closed);
        }

        public void CloseTeePicker()
        {
            Tees.Hide();
        }

        public bool TeePickerStepBack()
        {
            return Tees.StepBack();
        }
    }
}
