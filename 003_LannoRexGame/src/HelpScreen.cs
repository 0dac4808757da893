using System;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    // The in-menu Help & controls screen. Behind "Help" on the pause menu, it lists the keys
    // and pad buttons for each group of controls.
    internal sealed class HelpScreen : MenuPart
    {
        private VisualElement _section;
        private VisualElement _rows;
        public HelpScreen(PauseMenuContext menu) : base(menu) { }

        // True while this screen's view is what is showing.
        public bool IsShowing => _section != null && _section.style.display == DisplayStyle.Flex;

        // Closes the screen from outside.
        public void Hide()
        {
            if (_section != null) _section.style.display = DisplayStyle.None;
        }

        public void Bind(VisualElement root)
        {
            _section = root.Q<VisualElement>("menu-help-section");
            _rows = root.Q<VisualElement>("help-rows");
            if (_section == null || _rows == null)
            {
                // A shell without a Help page: hide the "Help" button rather than leave a dead
                // one that leads to a page that never fills in.
                SetVisible(root.Q<Button>("menu-help"), false);
                // Clearing the section makes Show, Hide, IsShowing and the first-run open all
                // treat the screen as absent.
                _section = null;
                return;
            }

            Bind(root, "menu-help", Show);
            Bind(root, "help-back", Menu.ShowMain);

            var report = root.Q<Button>("help-report");
            Bind(report, () => Menu.Settings?.OpenProblemReport(report));

            // Starts hidden; only Show makes it visible.
            _section.style.display = DisplayStyle.None;
        }

        public void Show()
        {
            if (!Menu.Bound || _section == null) return;
            // The rows are rebuilt on every open, so a change of device or pad style shows up next
            // time.
            Draw();
            Menu.Main.style.display = DisplayStyle.None;
            Menu.Settings.Hide();
            Menu.Players.Hide();
            Menu.Conditions.Hide();
            Menu.Controls?.Hide();
            _section.style.display = DisplayStyle.Flex;
            _section.Q<Button>("help-back")?.Focus();
        }

        // First launch: Help is the page a new user needs. The screen opens a moment later,
        // and only if the menu is still open on its home page by then.
        public bool OpenOnFirstRun()
        {
            if (!LannoRexApp.FirstRun || _section == null) return false;
            // The flag is cleared before the delayed open, so a later call does nothing even if
            // the menu has moved on and the screen never opens.
            LannoRexApp.FirstRun = false;
            Menu.Overlay.schedule.Execute(() =>
            {
                // Checked again when the delay runs, because by then the menu may have closed or
                // left its home page.
                if (Menu.Bound && Menu.IsOpen && PauseMenu.HomePending) Show();
            }).ExecuteLater(700);
            return true;
        }

        private void Draw()
        {
            _rows.Clear();
            bool first = true;
            // Pad buttons are listed when a pad is plugged in or is the device in use, so either
            // alone is enough.
            bool pad = GameControls.PadConnected || GameControls.Device == ControlDevice.Gamepad;
            _rows.EnableInClassList("help-rows--pad", pad);
            foreach (HelpGroup group in HelpTopics.For(App != null ? App.Settings : null, pad, GameControls.PadStyle))
            {
                var title = new Label(group.Title) { pickingMode = PickingMode.Ignore };
                title.AddToClassList("settings-group-title");
                // Only the first group title gets this class.
                if (first) title.AddToClassList("settings-group-title--first");
                first = false;
                _rows.Add(title);
                foreach (HelpLine line in group.Lines)
                {
                    var row = new VisualElement { pickingMode = PickingMode.Ignore };
                    row.AddToClassList("help-row");
                    var keys = new VisualElement { pickingMode = PickingMode.Ignore };
                    keys.AddToClassList("help-keys");
                    // Keys and pad buttons are separated by two spaces, so a single space stays
                    // inside one cap (a key name with a space in it); empty pieces from extra
                    // spacing are dropped.
                    foreach (var key in line.Keys.Split(new[] { "  " }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var cap = new Label(key.Trim()) { pickingMode = PickingMode.Ignore };
                        cap.AddToClassList("keycap");
                        keys.Add(cap);
                    }
                    foreach (var button in line.Pad.Split(new[] { "  " }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var cap = new Label(button.Trim()) { pickingMode = PickingMode.Ignore };
                        cap.AddToClassList("keycap");
                        cap.AddToClassList("keycap--pad");
                        keys.Add(cap);
                    }
                    // A line with neither keys nor pad buttons is plain text: it gets no keycap
                    // column and its own class. This tests the raw strings, so a value of only
                    // spaces still counts as having keys.
                    if (line.Keys.Length == 0 && line.Pad.Length == 0)
                        row.AddToClassList("help-row--plain");
                    else
                        row.Add(keys);
                    var text = new Label(line.Text) { pickingMode = PickingMode.Ignore };
                    text.AddToClassList("help-text");
                    row.Add(text);
                    _rows.Add(row);
                }
            }
        }
    }
}
