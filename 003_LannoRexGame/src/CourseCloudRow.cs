using System.Collections.Generic;
using System.Threading.Tasks;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    // The cloud row on the Courses surface. It owns no policy and hardcodes no results: a drawn row is a
    // CloudRowView, a press is keyed to the element it came from, and whatever the library writes comes back
    // through CloudCourseOutcome to the row that asked.
    internal sealed class CourseCloudRow
    {
        private const string GoodClass = "setting-note--good";
        private const string BadClass = "setting-note--bad";

        private readonly CourseMenuContext _ui;
        private readonly CourseDesigner _designer;

        private VisualElement _row;
        private Label _title;
        private Label _info;
        private Label _note;

        // The row's buttons, looked up by element name; CloudRowButton says which element is which.
        private readonly Dictionary<string, Button> _buttons = new Dictionary<string, Button>(System.StringComparer.Ordinal);

        // Two-press confirmation for the operations the game can't say will work.
        private readonly TwoPressArm _arm = new TwoPressArm();

        // What the row was last drawn with, by identity, so the early return in Update is provable rather than
        // assumed.
        private CourseSpec _drawnCourse;
        private string _drawnName;
        private CloudCourseListing _drawnListing;
        private CourseCloudLinks _drawnLinks;
        private bool _drawnConfigured;

        // The state the row is drawn for.
        private CloudRowView _view = CloudCourseStatus.ForLocal(null, null);

        // The request the game is waiting for, and where, so a press that would need another request says "wait"
        // instead of queueing one.
        private Task<CloudCourseOutcome> _pending;
        private string _pendingFile = string.Empty;

        // Puts the focus back on a button the row removed while it had it, once the request has answered.
        private bool _refocus;

        // The text the row's note box holds, and whether that text is still a two-press confirmation.
        private string _noteText = string.Empty;
        private bool _noteIsArm;

        public CourseCloudRow(CourseMenuContext ui, CourseDesigner designer)
        {
            _ui = ui;
            _designer = designer;
        }

        public bool IsBusy
        {
            get { return _pending != null; }
        }

        public CloudRowView View
        {
            get { return _view; }
        }

        public string NoteText
        {
            get { return _noteText; }
        }

        // Looks the cloud row's parts up on the surface and wires its buttons.
        public void Bind(VisualElement root)
        {
            VisualElement host = root.Q<VisualElement>("course-cloud-row");
            // Binding the same host again is a no-op; otherwise each Bind would add another
            // clicked and FocusOutEvent handler to the buttons.
            if (host == null || host == _row)
            {
                return;
            }

            _row = host;
            _title = root.Q<Label>("course-cloud-title");
            _info = root.Q<Label>("course-cloud-info");
            _note = root.Q<Label>("course-cloud-note");
            CourseMenuContext.PlainText(_title, _info, _note);

            _buttons.Clear();
            foreach (string element in CloudRowButton.Elements)
            {
                Button button = root.Q<Button>(element);
                // Buttons missing from the tree are skipped; the rest of the row still works, and
                // Press ignores the missing names.
                if (button == null)
                {
                    continue;
                }

                // A separate local per iteration gives each lambda its own element name.
                string captured = element;
                _buttons[captured] = button;
                button.clicked += () => Press(captured);
                button.RegisterCallback<FocusOutEvent>(_ => Left(captured));
            }

            SetNote(string.Empty, Tone.Plain);
        }

        // Drop a half-finished confirmation rather than greet the next visit with an armed Save or Delete.
        public void Opened()
        {
            _review = null;
            // Dropping _pending ignores the answer instead of cancelling it; the task runs on, but
            // its result never lands here.
            _pending = null;
            _refocus = false;
            _arm.Disarm();
            SetNote(string.Empty, Tone.Plain);
            _view = CloudCourseStatus.ForLocal(null, null);
            Draw();
        }

        public void Closed()
        {
            _review = null;
            _pending = null;
            _refocus = false;
            _arm.Disarm();
        }

        // Another course just came under edit: whatever was confirmed pointed at the old one.
        public void CourseShown()
        {
            _review = null;
            _arm.Disarm();
            SetNote(string.Empty, Tone.Plain);
            _view = CloudCourseStatus.ForLocal(null, null);
            Draw();
        }

        // Once a frame while the row is bound: lands finished answers and redraws when the course or the library
        // moved underneath the row.
        public void Update()
        {
            if (_row == null)
            {
                return; // No surface to draw into (every draw path needs it); leave the status as-is.
            }

            // Answers land before the change check, so a fetch that swaps the course is redrawn
            // this same frame.
            PollPending();

            // While a review is pinned, the row stays on the review's inputs and ignores library
            // movement until the player leaves it.
            if (_review == null)
            {
                CloudCourseLibrary library = _ui.Library;
                CourseSpec course = _designer.Course;
                // The course is compared by reference and by name, so a rename of the same
                // CourseSpec object still forces a redraw.
                bool courseChanged = course != _drawnCourse || !string.Equals(course?.name, _drawnName);
                // Listing and configured state are compared by identity against what Draw
                // recorded; any change cancels a confirmation, because it was made against the old
                // library state.
                bool librarian = library?.Listing != _drawnListing || (library != null && library.Configured) != _drawnConfigured;
                bool renames = library?.Links != _drawnLinks;

                if (courseChanged || librarian || renames)
                {
                    // A links-only change redraws and retags the list but keeps an armed
                    // confirmation, since the course and listing it pointed at are unchanged.
                    if (courseChanged || librarian)
                    {
                        // Everything the stage was waiting for answers to a course or a library that just moved on.
                        Disarm();
                    }

                    Draw();
                    if (librarian || renames)
                    {
                        _designer.RefreshListTags();
                    }
                }
            }

            // The armed timeout uses unscaled time, so it still runs out while the game's time
            // scale is paused or slowed.
            if (_arm.IsArmed && _arm.Expire(Time.unscaledTimeAsDouble))
            {
                AfterDisarm();
            }
        }

        // ---- View model ----

        // The inputs a review was made of, pinned from when it is shown until the player leaves it.
        private LocalCourseInputs _review;

        // The pinned review's inputs when it names the same course, otherwise the library's inputs for the course.
        public LocalCourseInputs InputsFor(CourseSpec course, bool builtIn)
        {
            if (course == null)
            {
                // With no course there is nothing to show; this shape is passed as built-in with
                // an empty name.
                return new LocalCourseInputs(false, true, string.Empty, null, null, string.Empty, CloudCourseListing.NoSeat);
            }

            if (_review != null && string.Equals(course.name, _review.CourseName, System.StringComparison.Ordinal))
            {
                return _review;
            }

            CloudCourseLibrary library = _ui.Library;
            return library == null
                ? new LocalCourseInputs(false, builtIn, course.name, course.downloadedFrom, null, string.Empty, CloudCourseListing.NoSeat)
                : library.InputsFor(course, builtIn);
        }

        internal void ShowReview(LocalCourseInputs inputs)
        {
            _review = inputs;
            // Showing a review forgets any request in flight, so its answer cannot write over the
            // review's note.
            _pending = null;
            _arm.Disarm();
            SetNote(string.Empty, Tone.Plain);
            Draw();
            _designer.RefreshListTags();
        }

        // ---- Drawing ----

        // Updates what the row shows: the status model, each button (label, enabled, two-press note), and the
        // note box.
        private void Draw()
        {
            if (_row == null)
            {
                return;
            }

            CloudCourseLibrary library = _ui.Library;
            CourseSpec course = _designer.Course;
            _drawnCourse = course;
            _drawnName = course?.name;
            _drawnListing = library?.Listing;
            _drawnLinks = library?.Links;
            _drawnConfigured = library != null && library.Configured;

            // A pinned review draws its own inputs; with no course, builtIn is passed as true.
            LocalCourseInputs inputs = _review ?? InputsFor(course, course == null || _designer.IsBuiltInName(course.name));
            CloudRowView view = CloudCourseStatus.ForLocal(inputs, null);
            // phase is true only when the row's case changes, so a CheckFailed note is set once on
            // entry and a player's own note is not overwritten on every redraw.
            bool phase = view.Case != _view.Case;
            _view = view;
            _row.style.display = view.Visible ? DisplayStyle.Flex : DisplayStyle.None;
            if (!view.Visible)
            {
                return;
            }

            if (_title != null)
            {
                _title.text = view.Title;
            }

            if (_info != null)
            {
                _info.text = view.Info;
            }

            DrawButtons();

            // An armed confirmation keeps the note box, so the check-failed text waits rather than
            // replacing the words the second press depends on.
            if (phase && view.Case == CloudRowCase.CheckFailed && view.Note.Length > 0 && !_arm.IsArmed)
            {
                SetNote(view.Note, Tone.Bad);
            }
        }

        // Part of Draw: applies each row button's present state — visibility, label, enabled — from the
        // current view and confirmation, and restores focus to a control the refresh removed while it had
        // it, so a gamepad player isn't left focused on nothing.
        private void DrawButtons()
        {
            // Library busy state applies only outside a review, because a pinned review does not
            // follow the live library.
            bool libraryBusy = _review == null && _ui.Library != null && _ui.Library.IsBusy;
            // The focused element is read before the visibility changes, so it is possible to tell
            // whether a hidden button was the one holding focus.
            Focusable focused = _row?.focusController?.focusedElement;
            bool focusRemoved = false;

            foreach (KeyValuePair<string, Button> entry in _buttons)
            {
                CloudButtonState state = CloudRowPress.Present(_view, entry.Key, _arm, libraryBusy);
                Button button = entry.Value;
                button.style.display = state.Visible ? DisplayStyle.Flex : DisplayStyle.None;
                if (state.Visible)
                {
                    button.text = state.Label;
                    button.SetEnabled(state.Enabled);
                }
                else if (focused == button)
                {
                    focusRemoved = true;
                }
            }

            if (focusRemoved)
            {
                FocusRowLater();
            }
        }

        // ---- Input ----

        // Activates the row button the pressed element names: refuses, arms a confirmation, or makes the request.
        private void Press(string element)
        {
            CloudCourseLibrary library = _ui.Library;
            CourseSpec course = _designer.Course;
            // A pinned review is read-only; presses do nothing until the player leaves it.
            if (_review != null)
            {
                return;
            }

            if (library == null || course == null)
            {
                return;
            }

            CloudRowButton button = _view.OnElement(element);
            if (button == null || !button.Enabled)
            {
                return;
            }

            // Retry is exempt from the busy check: it only asks the library to refresh, and it
            // must remain usable while another request is stalled.
            if (button.Action != CloudRowAction.Retry && library.IsBusy)
            {
                // A request is out; the per-frame redraw re-presents the buttons the moment it lands.
                SetNote("The cloud is still working on the last request. Try again when it has finished.", Tone.Bad);
                return;
            }

            string key = CloudRowPress.KeyFor(button);
            double now = Time.unscaledTimeAsDouble;
            // On a confirming second press the arm is cleared and the buttons redrawn before the
            // request starts, so the armed label does not stay up during the call.
            if (_arm.Confirms(key, now))
            {
                _arm.Disarm();
                DrawButtons();
                Act(button.Action, course, library);
                return;
            }

            Disarm(); // A press on one button abandons a confirmation still standing on another.

            CloudPress first = FirstPress(button.Action, course, library);
            switch (first.Kind)
            {
                case CloudPressKind.Refuse:
                    // A refusal lands as the row's note — the same words a second press would produce, so
                    // pressing twice never flashes a message and erases it.
                    SetNote(first.Note, Tone.Bad);
                    return;
                case CloudPressKind.Arm:
                    // The arm timestamp is unscaled time, the same clock that Update uses for
                    // Expire.
                    _arm.Arm(key, first.Label, first.Note, now);
                    SetNote(first.Note, Tone.Plain);
                    // This is set after SetNote, because SetNote always clears the flag.
                    _noteIsArm = true; // The note is the confirmation; leaving the button abandons it.
                    DrawButtons();
                    return;
            }

            // Only a press that neither refuses nor arms reaches here, so it runs on the first
            // press.
            Act(button.Action, course, library);
        }

        // Part of Press: runs the library's synchronous checks for the first press and decides what that
        // decision needs: a note to show, an arm it requires, or nothing left at all.
        private CloudPress FirstPress(CloudRowAction action, CourseSpec course, CloudCourseLibrary library)
        {
            string name = library.Listing.DisplayName;
            switch (action)
            {
                case CloudRowAction.Save:
                    SaveRequest request = library.PlanSave(course);
                    return CloudRowPress.ForSave(_designer.IsBuiltInName(course.name),
                        request, library.CheckSave(course, request)?.Note);
                case CloudRowAction.Publish:
                    return CloudRowPress.ForPublish(library.CheckPublish(course)?.Note, course, name);
                case CloudRowAction.Delete:
                    return CloudRowPress.ForDelete(course.name, name, _view.Row != null && _view.Row.published);
                case CloudRowAction.GetVersion:
                    return CloudRowPress.ForGetVersion(course.name, _view.Row?.revision ?? 0);
                default:
                    return CloudPress.Now;
            }
        }

        // Part of Press: dispatches the chosen library call — the outcome lands in PollPending — saving the
        // designer's course locally first where the request needs it.
        private void Act(CloudRowAction action, CourseSpec course, CloudCourseLibrary library)
        {
            switch (action)
            {
                case CloudRowAction.Retry:
                    SetNote(string.Empty, Tone.Plain);
                    library.Refresh();
                    return;
                case CloudRowAction.Save:
                    // Save and Publish write locally first; if that write fails, no request starts
                    // and the designer's error stays on the note.
                    if (SavedHere())
                    {
                        // The save is planned again after the local write, so the request matches
                        // the file that was just written and not the plan made at first press.
                        Start(library.Save(_designer.Course, library.PlanSave(_designer.Course)));
                    }
                    return;
                case CloudRowAction.Publish:
                    if (SavedHere())
                    {
                        Start(library.Publish(_designer.Course));
                    }
                    return;
                case CloudRowAction.Unpublish:
                    // Unpublish, Delete and GetVersion act on the listed cloud row in _view rather
                    // than on the local file, so they skip the local save.
                    Start(library.Unpublish(_view.Row));
                    return;
                case CloudRowAction.Delete:
                    Start(library.Delete(_view.Row));
                    return;
                case CloudRowAction.GetVersion:
                    Start(library.GetVersion(_view.Row, course.name));
                    return;
            }
        }

        // Part of Press: saves the designer's course locally, putting the designer's error on the note when
        // the write fails.
        private bool SavedHere()
        {
            if (_designer.SaveLocal(out string error))
            {
                return true;
            }

            SetNote(error, Tone.Bad);
            return false;
        }

        // Part of Press: records the request the game is waiting for and the file it concerned, clears the
        // old note while it runs, and redraws so the buttons say what the library can still do meanwhile.
        private void Start(Task<CloudCourseOutcome> request)
        {
            _pending = request;
            // The file is recorded at start so PollPending can still place the answer after the
            // selection moves, when the outcome names no file.
            _pendingFile = CourseStore.FileNameFor(_designer.Course?.name ?? string.Empty);
            // Refocus is requested for every request, because Draw below may hide the button that
            // was pressed.
            _refocus = true;
            SetNote(string.Empty, Tone.Plain);
            Draw();
        }

        // Leaving a button abandons its confirmation.
        private void Left(string element)
        {
            CloudRowButton button = _view.OnElement(element);
            // Release returns true only when this button's key was the one armed, so leaving some
            // other button does not clear a confirmation.
            if (button != null && _arm.Release(CloudRowPress.KeyFor(button)))
            {
                AfterDisarm();
            }
        }

        private void Disarm()
        {
            if (_arm.Disarm())
            {
                AfterDisarm();
            }
        }

        private void AfterDisarm()
        {
            // Only an arm's note is cleared here; a refusal or result note set after arming has
            // cleared the flag and stays.
            if (_noteIsArm)
            {
                SetNote(string.Empty, Tone.Plain);
            }

            DrawButtons();
        }

        // ---- Request flow ----

        // Lands a finished request's note on the row it came from, or on the designer's note when it concerned
        // another file, and sends the focus back to a button the refresh removed at press time.
        private void PollPending()
        {
            if (_pending == null || !_pending.IsCompleted)
            {
                return;
            }

            // The task is taken and cleared before anything else runs, so a later ShowSaved,
            // ReloadList or note cannot make this answer land twice.
            Task<CloudCourseOutcome> request = _pending;
            _pending = null;
            // A faulted or cancelled task has no Result to read; it lands as a null outcome and so
            // as the "couldn't reach the cloud" note with ok false.
            CloudCourseOutcome outcome = request.Status == TaskStatus.RanToCompletion ? request.Result : null;
            string note = outcome != null ? outcome.Note : "The game couldn't reach the cloud.";
            bool ok = outcome != null && outcome.Ok;

            // The file name comes from the outcome when it carries one, else from the name
            // recorded at Start; both sides go through FileNameFor and compare case-insensitively,
            // so "Dunes" and "dunes" count as the same file.
            bool ourFile = string.Equals(outcome != null && outcome.FileName.Length > 0 ? outcome.FileName : _pendingFile,
                CourseStore.FileNameFor(_designer.Course?.name ?? string.Empty), System.StringComparison.OrdinalIgnoreCase);

            // A fetch changed the file's bytes: show the fetched course when it is the selection, otherwise
            // reload the list.
            if (ok && outcome.Verb == CloudCourseVerb.Fetch)
            {
                if (ourFile)
                {
                    _designer.ShowSaved(outcome.CourseName);
                }
                else
                {
                    _designer.ReloadList();
                }
            }

            if (note.Length > 0)
            {
                // The row's note is for the file it describes: a late answer about another file goes to the
                // designer's own note instead.
                if (_view.Visible && ourFile)
                {
                    SetNote(note, ok ? Tone.Good : Tone.Bad);
                }
                else
                {
                    _designer.SetNote(note);
                }
            }

            if (_refocus)
            {
                _refocus = false;
                FocusRowLater();
            }
        }

        private void SetNote(string text, Tone tone)
        {
            // The text is kept even when unbound, so NoteText still reports it.
            _noteText = text ?? string.Empty;
            _noteIsArm = false;
            if (_note == null)
            {
                return; // Unbound (no surface drawn yet); keep the text for the next Bind draw.
            }

            _note.text = _noteText;
            // An empty note gets neither colour class, so a cleared note never shows a stale good
            // or bad style.
            _note.EnableInClassList(GoodClass, tone == Tone.Good && _noteText.Length > 0);
            _note.EnableInClassList(BadClass, tone == Tone.Bad && _noteText.Length > 0);
        }

        // Puts the focus back on the first of the row's buttons that is still shown and enabled, unless the
        // focus already sits on a usable element. Deferred so the redraw has settled first.
        private void FocusRowLater()
        {
            if (_row == null)
            {
                return;
            }

            _row.schedule.Execute(() =>
            {
                // The callback runs later, so the menu may have closed, or the row may have been
                // hidden or detached, by the time it fires.
                if (!_ui.IsOpen || _row.panel == null || _row.style.display == DisplayStyle.None)
                {
                    return;
                }

                VisualElement focused = _row.focusController?.focusedElement as VisualElement;
                // If focus is already on a shown, enabled, attached element, the player moved it
                // on purpose and it is left alone.
                if (focused != null && focused.panel != null && focused.resolvedStyle.display != DisplayStyle.None && focused.enabledInHierarchy)
                {
                    return;
                }

                // Buttons are tried in CloudRowButton.Elements order, not dictionary order, so the
                // choice of button is stable.
                foreach (string element in CloudRowButton.Elements)
                {
                    if (_buttons.TryGetValue(element, out Button button) && button.style.display != DisplayStyle.None && button.enabledInHierarchy)
                    {
                        button.Focus();
                        return;
                    }
                }
            }).ExecuteLater(30L);
        }

        private enum Tone
        {
            Plain,
            Good,
            Bad,
        }
    }
}
