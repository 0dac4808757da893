using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    ///     The controls page of the Settings menu: every action that can be
    ///     changed, and the keys and buttons behind it. Pick one and press
    ///     what it should be.
    ///     <para>
    ///         A key layout can be chosen here too. Picking one swaps the whole
    ///         set in a single move. A layout that would overwrite keys you have
    ///         changed asks twice; otherwise it takes its keys straight away.
    ///     </para>
    ///     <para>
    ///         Both devices are shown in two columns side by side; whether a
    ///         controller is in use decides which of them the rows style for.
    ///     </para>
    ///     <para>
    ///         While a key is being listened for, UI navigation events inside
    ///         this section are stopped.
    ///     </para>
    /// </summary>
    internal sealed class ControlsScreen : MenuPart
    {
        private const string PadRowsClass = "controls-rows--pad";

        /// <summary>
        ///     Prefix of the key a layout choice is armed under, so it cannot be
        ///     mistaken for anything else that is armed.
        /// </summary>
        private const string LayoutArmKey = "layout:";

        private readonly List<Row> _list = new List<Row>();

        /// <summary>
        ///     The keys already taken while a stick is being set on the keyboard:
        ///     a key that overlaps one of them is refused, and the listen carries
        ///     on rather than ending. Empty at any other kind.
        /// </summary>
        private readonly List<string> _stickKeys = new List<string>();

        /// <summary>
        ///     One button per layout, in the enum's order, so a press is told
        ///     which it was by its place.
        /// </summary>
        private Button[] _layoutButtons = new Button[0];

        /// <summary>
        ///     Holds a layout choice that needs a second press to confirm.
        /// </summary>
        private readonly TwoPressArm _layoutArm = new TwoPressArm();

        private ControlCapture _capture;
        private VisualElement _rows;
        private VisualElement _section;
        private Label _layoutNote;

        /// <summary>
        ///     The row whose button is waiting for a key. One at a time: picking
        ///     another row's stops the first.
        /// </summary>
        private Row _listening;
        private bool _controller;

        /// <summary>
        ///     The phone remote row shown on this page.
        /// </summary>
        private readonly PhoneRemoteRow _remote;

        /// <summary>
        ///     The row holding the note at the moment, or null. One at a time:
        ///     a new note clears the one on any other row.
        /// </summary>
        private Row _noted;

        public ControlsScreen(PauseMenuContext menu) : base(menu) => _remote = new PhoneRemoteRow(menu);

        public bool IsShowing =>
            _section != null && _section.style.display == DisplayStyle.Flex;

        public void Hide()
        {
            StopListening();
            _layoutArm.Disarm();
            _remote.Hide();
            if (_section != null) _section.style.display = DisplayStyle.None;
        }

        public void Bind(VisualElement root)
        {
            // Rebinding to a new root drops every row, capture and note tied to the old tree.
            _capture = null;
            _listening = _noted = null;
            _list.Clear();
            _section = root.Q<VisualElement>("menu-controls-section");
            _rows = root.Q<VisualElement>("controls-rows");
            if (_section == null || _rows == null)
            {
                // Without its section or rows this page cannot work. Its entry in Settings is
                // hidden, and a null _section makes Show and Update do nothing.
                SetVisible(root.Q<VisualElement>("setting-controls-row"), false);
                _section = null;
                return;
            }

            _layoutNote = root.Q<Label>("controls-layout-note");
            _layoutButtons = new[]
            {
                root.Q<Button>("controls-layout-homenine"),
                root.Q<Button>("controls-layout-gspro")
            };
            for (int i = 0; i < _layoutButtons.Length; i++)
            {
                // The loop variable is copied into a fresh local so each button's lambda keeps its
                // own layout. A lambda that read i directly would share one variable and see its
                // final value, here 2, after the loop.
                KeyLayout layout = (KeyLayout)i;
                Bind(_layoutButtons[i], () => ChooseLayout(layout));
            }

            Bind(root, "controls-back", Back);
            Bind(root, "controls-reset", Reset);
            _remote.Bind(root);

            // TrickleDown lets the section see navigation events before its child buttons do.
            // Block can then stop them during a listen before a button moves focus or submits.
            _section.RegisterCallback<NavigationMoveEvent>(Block, TrickleDown.TrickleDown);
            _section.RegisterCallback<NavigationSubmitEvent>(Block, TrickleDown.TrickleDown);
            _section.RegisterCallback<NavigationCancelEvent>(Block, TrickleDown.TrickleDown);
            _section.style.display = DisplayStyle.None;
        }

        /// <summary>
        ///     Redraws the rows and the layout note, hides the main and settings
        ///     pages, and focuses the current layout's button.
        /// </summary>
        public void Show()
        {
            if (!Menu.Bound || _section == null) return;
            StopListening();
            _layoutArm.Disarm();
            Draw();
            // Both arguments null give the current layout's own note with no good or bad mark.
            ShowLayout(null, null);
            _remote.Show();

            Menu.Main.style.display = DisplayStyle.None;
            Menu.Settings.Hide();
            _section.style.display = DisplayStyle.Flex;
            // Buttons are indexed by the layout's enum value. The ?. skips focus when that button
            // was not found.
            _layoutButtons[(int)ControlSet.Current.Layout]?.Focus();
        }

        public void Back()
        {
            Hide();
            Menu.Settings.Return();
        }

        /// <summary>
        ///     Called every frame, but acts only while this screen is showing;
        ///     otherwise it only stops a listen left running.
        /// </summary>
        public void Update()
        {
            if (_section == null || !IsShowing)
            {
                // A listen left running while the page is hidden is stopped, so a key pressed
                // elsewhere is never taken.
                if (_capture != null) StopListening();
                return;
            }

            // The pad state is checked every frame, but the class is only toggled when it changes.
            bool pad = GameControls.PadConnected || GameControls.Device == ControlDevice.Gamepad;
            if (pad != _controller)
            {
                _controller = pad;
                _rows.EnableInClassList(PadRowsClass, pad);
            }

            // A layout choice waiting for its second press runs out here, and
            // the note under the buttons goes back to the layout's own.
            if (_layoutArm.Expire(Time.unscaledTimeAsDouble)) ShowLayout();

            _remote.Update();

            if (_capture == null || _listening == null) return;
            switch (_capture.Poll(out ControlDevice device, out string path))
            {
                case ControlCapture.Outcome.Taken:
                    Took(device, path);
                    break;
                case ControlCapture.Outcome.GaveUp:
                    // The row is kept before StopListening clears _listening, so the note still
                    // has a row to go on.
                    Row gaveUp = _listening;
                    StopListening();
                    Note(gaveUp, "Nothing was pressed, so nothing changed.");
                    break;
                case ControlCapture.Outcome.Cancelled:
                    // Cancelled before anything was pressed: quietly.
                    Row cancelled = _listening;
                    // Same as above: read _listening first, then stop.
                    StopListening();
                    Note(cancelled, string.Empty);
                    break;
            }
        }

        private void Draw()
        {
            _rows.Clear();
            _list.Clear();
            _noted = null;

            // Which column is showing, before the rows are built.
            _controller = GameControls.PadConnected || GameControls.Device == ControlDevice.Gamepad;
            _rows.EnableInClassList(PadRowsClass, _controller);

            foreach (ControlsGroup group in ControlsText.Groups)
            {
                Label title = new Label(group.Title)
                {
                    pickingMode = PickingMode.Ignore
                };
                title.AddToClassList("settings-group-title");
                _rows.Add(title);

                foreach (GameAction action in group.Actions)
                {
                    // A row is only made for a binding that can be changed.
                    ControlBinding binding = ControlSet.Current.Of(action);
                    // Actions that have no binding, or that cannot be changed, get no row.
                    // ShowCaps and Listen therefore only ever see changeable bindings.
                    if (binding == null || !binding.Changeable) continue;
                    _rows.Add(MakeRow(action));
                }
            }

            ShowCaps();
        }

        private VisualElement MakeRow(GameAction action)
        {
            Row row = new Row { Action = action };

            VisualElement block = new VisualElement();
            block.AddToClassList("controls-row");

            VisualElement line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.AddToClassList("controls-line");

            Label name = new Label(ControlsText.Name(action)) { pickingMode = PickingMode.Ignore };
            name.AddToClassList("setting-label");
            name.AddToClassList("controls-name");
            line.Add(name);

            row.Keys = new VisualElement { pickingMode = PickingMode.Ignore };
            row.Keys.AddToClassList("controls-keys");
            line.Add(row.Keys);

            row.Pads = new VisualElement { pickingMode = PickingMode.Ignore };
            row.Pads.AddToClassList("controls-pads");
            line.Add(row.Pads);

            row.Change = new Button(() => Listen(row)) { text = "CHANGE" };
            row.Change.AddToClassList("type-button");
            row.Change.AddToClassList("controls-change");
            line.Add(row.Change);

            block.Add(line);

            row.Note = new Label { pickingMode = PickingMode.Ignore };
            row.Note.AddToClassList("setting-note");
            row.Note.AddToClassList("controls-note");
            row.Note.style.display = DisplayStyle.None;
            block.Add(row.Note);

            _list.Add(row);
            return block;
        }

        /// <summary>
        ///     Every row's two columns, resolved against the current set and pad
        ///     style.
        /// </summary>
        private void ShowCaps()
        {
            PadStyle style = GameControls.PadStyle;
            foreach (Row row in _list)
            {
                ControlBinding binding = ControlSet.Current.Of(row.Action);
                Fill(row.Keys, ControlNames.All(binding, ControlDevice.Keyboard, KeyStyle.Words, style), false);
                Fill(row.Pads, ControlNames.All(binding, ControlDevice.Gamepad, KeyStyle.Words, style), true);
            }
        }

        private static void Fill(VisualElement caps, List<string> names, bool pad)
        {
            caps.Clear();
            // The list passed in gets "NONE" added when it is empty, so an unbound column still
            // shows one cap.
            if (names.Count == 0) names.Add("NONE");
            foreach (string name in names)
            {
                Label cap = new Label(name) { pickingMode = PickingMode.Ignore };
                cap.AddToClassList("keycap");
                if (pad) cap.AddToClassList("keycap--pad");
                // The none style is chosen by comparing the text with "NONE", so a real control
                // named exactly that would be styled the same way.
                if (name == "NONE") cap.AddToClassList("keycap--none");
                caps.Add(cap);
            }
        }

        private void Listen(Row row)
        {
            // Pressing the row that is already listening does not restart its capture.
            if (_listening == row) return;
            StopListening();

            // A layout that was being asked about is no longer the thing the next
            // confirmation is supposed to be about.
            DisarmLayout();

            ControlBinding binding = ControlSet.Current.Of(row.Action);
            // The binding is checked again because the set may have changed since the rows were
            // drawn.
            if (binding == null || !binding.Changeable) return;

            bool reserveEscape = ControlCapture.TakesEscape(row.Action);

            bool escapeCancels = ControlCapture.BackCancels(row.Action, GameControls.Device);

            _listening = row;
            _stickKeys.Clear();
            _capture = ControlCapture.Begin(binding.Kind, false, reserveEscape, escapeCancels);
            row.Change.text = "WAITING";
            row.Change.AddToClassList(SelectedClass);
            // The pad's back button is named in the prompt, in this device's style.
            string forget = escapeCancels ? ControlNames.PadName("<Gamepad>/buttonEast", KeyStyle.Words, GameControls.PadStyle) : null;
            Note(row, ControlsText.Prompt(_controller, binding.Kind == ControlKind.Stick,
                reserveEscape, forget));
        }

        private void StopListening()
        {
            _capture?.Cancel();
            _capture = null;
            if (_listening != null)
            {
                _listening.Change.text = "CHANGE";
                _listening.Change.RemoveFromClassList(SelectedClass);
            }

            _listening = null;
            _stickKeys.Clear();
        }

        private void Took(ControlDevice device, string path)
        {
            // The row is read from _listening now, because StopListening further down sets
            // _listening to null.
            Row row = _listening;
            ControlBinding binding = ControlSet.Current.Of(row.Action);
            List<string> keys = new List<string> { path };

            if (binding.Kind == ControlKind.Stick && device == ControlDevice.Keyboard)
            {
                // A keyboard stick takes four separate keys, one per press. A key overlapping one
                // already taken starts a fresh capture for the same slot, so the count does not
                // advance.
                if (_stickKeys.Exists(taken => ControlPaths.Overlap(taken, path)))
                {
                    // Refused without ending the listen.
                    _capture = ControlCapture.Begin(ControlKind.Stick, true);
                    Note(row, "That key is already one of the four. Press another.", false);
                    return;
                }

                _stickKeys.Add(path);
                // Until the fourth key arrives, a new capture is started and the prompt names the
                // next slot. For example, with two keys taken, the prompt is for key 3.
                if (_stickKeys.Count < 4)
                {
                    _capture = ControlCapture.Begin(ControlKind.Stick, true);
                    Note(row, ControlsText.PromptStickKey(_stickKeys.Count));
                    return;
                }

                // The four stick keys are copied out because StopListening below clears
                // _stickKeys. Without the copy, the change would be made with an emptied list.
                keys = new List<string>(_stickKeys);
            }

            // Listening ends before the change is made, so the row's button is back to CHANGE
            // whatever the outcome.
            StopListening();

            ControlSet set = ControlSet.Current;
            ControlChange change = set.Change(row.Action, device, keys);
            if (!change.Made)
            {
                Note(row, ControlsText.Refused(change.Refusal), false);
                return;
            }

            // A change that leaves the set as it was is not saved. Only a note is shown.
            if (change.Set.SameAs(set))
            {
                Note(row, device == ControlDevice.Gamepad ? "That's already its button." : "That's already its key.");
                return;
            }

            bool saved = Save(change.Set);
            ShowCaps();

            string text = ControlsText.Moved(change.Moves, change.Set, GameControls.PadStyle);
            if (!saved)
                Note(row, (text.Length > 0 ? text + " " : string.Empty) +
                          "Your changes are applied for this session, but they could not be saved to disk.", false);
            else
                Note(row, text, text.Length > 0 ? default(bool?) : true);
        }

        private void ChooseLayout(KeyLayout layout)
        {
            StopListening();
            ControlSet set = ControlSet.Current;
            // Choosing the layout already in use changes nothing, but it still drops any pending
            // choice.
            if (set.Layout == layout)
            {
                // Nothing to change, so the armed note goes too.
                DisarmLayout();
                ShowLayout();
                return;
            }

            int changed = set.ChangedKeys();
            // The key is the prefix followed by the enum name, for example "layout:" plus the
            // layout. Arming one layout therefore never confirms another, or anything else that
            // gets armed.
            string key = LayoutArmKey + layout;
            double now = Time.unscaledTimeAsDouble;
            // With no changed keys there is nothing to lose, so the layout is taken on the first
            // press. Otherwise the first press only arms it, and a second press of the same layout
            // before it expires confirms it.
            if (changed > 0 && !_layoutArm.Confirms(key, now))
            {
                // Changed keys would be replaced, so the first press only arms
                // the choice and says what a second press would do.
                string pledge = ControlsText.LayoutArmed(layout, changed);
                _layoutArm.Arm(key, ControlsText.LayoutName(layout), pledge, now);
                // Any row note is cleared so only the layout note speaks about the pending choice.
                ClearNote();
                ShowLayout(pledge, false);
                return;
            }

            // A confirmed or unneeded arm is dropped before saving, so an expiry cannot overwrite
            // the result note.
            _layoutArm.Disarm();

            bool saved = Save(set.WithLayout(layout));
            ShowCaps();
            ClearNote();
            ShowLayout(saved
                ? ControlsText.LayoutChosen(layout, changed > 0)
                : "Your changes are applied for this session, but they could not be saved to disk.", saved);
        }

        /// <summary>
        ///     Drops a parked layout answer, and says so - but only when there in
        ///     fact was one.
        /// </summary>
        private void DisarmLayout()
        {
            if (_layoutArm.Disarm()) ShowLayout();
        }

        private void Reset()
        {
            StopListening();
            DisarmLayout();
            ClearNote();
            ControlSet before = ControlSet.Current;
            ControlSet after = before.Reset();
            // Comparing the sets before saving avoids writing settings when nothing would change.
            if (after.SameAs(before))
            {
                ShowLayout(
                    "There is nothing to reset. Every key and button is where the layout puts it.");
                return;
            }

            bool saved = Save(after);
            ShowCaps();
            ShowLayout(saved
                ? ControlsText.ResetDone(after.Layout)
                : "Your changes are applied for this session, but they could not be saved to disk.", saved);

            // Reset changes the whole page, so it goes back to the top.
            ScrollToTop();
        }

        /// <summary>
        ///     Marks the current layout's button, and sets the note under the
        ///     buttons - the layout's own note when none is given.
        /// </summary>
        private void ShowLayout(string note = null, bool? good = null)
        {
            KeyLayout layout = ControlSet.Current.Layout;
            for (int i = 0; i < _layoutButtons.Length; i++)
                Select(_layoutButtons[i], (KeyLayout)i == layout);

            SetNote(_layoutNote, note ?? ControlsText.LayoutNote(layout), good);
        }

        private void ScrollToTop()
        {
            VisualElement section = _section;
            if (section == null) return;
            // The scroll target falls back to the rows when the first layout button was not found
            // in the tree.
            section.Q<ScrollView>()?.ScrollTo(_layoutButtons[0] ?? _rows);
        }

        /// <summary>
        ///     Applies the set through the running app's settings, and copies the
        ///     applied layout and overrides into the menu's draft settings, so a
        ///     later apply of the draft does not undo them. Without an app, the
        ///     set is only put to use.
        /// </summary>
        private bool Save(ControlSet set)
        {
            LannoRexApp app = App;
            if (app == null || app.Settings == null)
            {
                // Without an app there is no disk to save to, so the set is only used and the save
                // counts as successful.
                GameControls.Use(set);
                return true;
            }

            // The settings are cloned so the app's current settings are not touched before
            // ApplySettings gets the whole new set.
            LannoRexSettings next = app.Settings.Clone();
            next.keyLayout = set.Layout;
            next.controlOverrides = set.Overrides();
            bool saved = app.ApplySettings(next);
            // The draft is copied from what the app holds after applying, not from next. A later
            // apply of the draft then matches whatever was actually applied, even when saving
            // failed.
            if (Menu.Draft != null)
            {
                LannoRexSettings applied = app.Settings.Clone();
                Menu.Draft.keyLayout = applied.keyLayout;
                Menu.Draft.controlOverrides = applied.controlOverrides;
            }

            return saved;
        }

        private void Note(Row row, string text, bool? good = null)
        {
            // Only one row carries a note at a time. Another row's note is cleared first, and a
            // null row clears it without setting a new one.
            if (_noted != null && _noted != row) ClearNote();
            if (row == null) return;
            SetNote(row.Note, text ?? string.Empty, good);
            row.Note.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
            // An empty text leaves no row marked as noted, so ClearNote will not touch it again.
            _noted = string.IsNullOrEmpty(text) ? null : row;
        }

        private void ClearNote()
        {
            if (_noted == null) return;
            _noted.Note.text = string.Empty;
            _noted.Note.style.display = DisplayStyle.None;
            _noted = null;
        }

        /// <summary>
        ///     While a key is being listened for, navigation does not reach the
        ///     buttons.
        /// </summary>
        private void Block(EventBase evt)
        {
            // The block only applies while a capture is running. At all other times navigation
            // passes through untouched.
            if (!ControlCapture.Busy) return;
            evt.StopPropagation();
            _section?.focusController?.IgnoreEvent(evt);
        }

        private sealed class Row
        {
            public GameAction Action;
            public VisualElement Keys;
            public VisualElement Pads;
            public Button Change;
            public Label Note;
        }
    }
}
