using UnityEngine;
using UnityEngine.UIElements;
using LannoRex.Core;

namespace LannoRex.Game
{
    // The two things standing between a new player and a first shot, offered as numbered steps
    // on one screen: the launch monitor, then who is playing.
    //
    // Both steps point at something which already exists: the monitor chooser opens on top of
    // this screen, and the monitor's status is refreshed while the screen shows.
    internal sealed class WelcomeScreen : MenuPart
    {
        // How often the display looks at the device. Half a second is faster than a person
        // notices a change and far cheaper than asking on every frame.
        private const float RefreshSeconds = 0.5f;

        private VisualElement _section;
        private Label _monitorStatus, _monitorHint;
        private Label _player;

        /// <summary>
        /// Found lazily because the host may not exist yet when the menu binds.
        /// </summary>
        private OpenConnectHost _host;
        private bool _lookedForHost;
        /// <summary>
        /// Unscaled time, so refreshes keep running while the game is paused and time scale is
        /// zero.
        /// </summary>
        private float _nextRefresh;

        public WelcomeScreen(PauseMenuContext menu) : base(menu) { }

        public bool IsShowing => _section != null && _section.style.display == DisplayStyle.Flex;

        public void Hide()
        {
            if (_section != null) _section.style.display = DisplayStyle.None;
        }

        // A page missing from the document leaves the game as it was: the screen is an
        // arrival, not a gate.
        public void Bind(VisualElement root)
        {
            _section = root.Q<VisualElement>("menu-welcome-section");
            if (_section == null) return;

            _monitorStatus = root.Q<Label>("welcome-monitor-status");
            _monitorHint = root.Q<Label>("welcome-monitor-hint");
            _player = root.Q<Label>("welcome-player");

            // The monitor chooser opens over this screen without hiding it, so the status below
            // keeps refreshing behind it. The other steps hide the screen first because they
            // replace it.
            Bind(root, "welcome-monitor", () => Menu.Settings.ShowAt("LAUNCH MONITOR"));
            Bind(root, "welcome-players", () => { Hide(); Menu.Players.Show(); });
            Bind(root, "welcome-range", () => { Hide(); Menu.Destinations?.GoToRange(); });
            Bind(root, "welcome-help", () => { Hide(); Menu.Help.Show(); });
            Bind(root, "welcome-done", Menu.ShowMain);
            // Lets the help page reopen this screen later, not only on first run.
            Bind(root, "help-welcome", Show);

            // Shown from code only, so it starts hidden.
            _section.style.display = DisplayStyle.None;
        }

        public void Show()
        {
            // Before the menu is bound, Menu.Main and the other pages may not exist yet.
            if (!Menu.Bound || _section == null) return;

            // Refreshed before the screen appears so it never shows stale status for the first
            // half-second.
            Refresh();
            // The main page and the other pages step aside so this one stands alone.
            Menu.Main.style.display = DisplayStyle.None;
            Menu.Settings.Hide();
            Menu.Players.Hide();
            Menu.Conditions.Hide();
            Menu.Controls?.Hide();
            Menu.Help?.Hide();
            _section.style.display = DisplayStyle.Flex;
            // Focus goes to the monitor step, since that step comes first.
            _section.Q<Button>("welcome-monitor")?.Focus();
        }

        public void Update()
        {
            if (IsShowing && Time.unscaledTime >= _nextRefresh) Refresh();
        }

        // On the first run, shows the screen shortly after the menu opens, as long as the menu
        // is still waiting on its home page.
        public bool OpenOnFirstRun()
        {
            if (!LannoRexApp.FirstRun || _section == null) return false;
            // Cleared before the delayed show, so the screen is offered only once even if the menu
            // closes before the delay ends.
            LannoRexApp.FirstRun = false;
            Menu.Overlay.schedule.Execute(() =>
            {
                // Rechecked after the 700 ms delay: if the player has closed the menu or moved off
                // the home page by then, nothing is shown.
                if (Menu.Bound && Menu.IsOpen && PauseMenu.HomePending) Show();
            }).ExecuteLater(700);
            return true;
        }

        private void Refresh()
        {
            _nextRefresh = Time.unscaledTime + RefreshSeconds;

            // A host that shows up between two checks is still found.
            if (!_lookedForHost || _host == null)
            {
                _host = Object.FindFirstObjectByType<OpenConnectHost>();
                _lookedForHost = true;
            }

            var s = App != null ? App.Settings : null;
            var state = OpenConnectHost.Check(_host, App != null && App.MockSource != null, true);
            if (_monitorStatus != null)
            {
                _monitorStatus.text = state.Text;
                _monitorStatus.EnableInClassList("setting-status--good", state.Tone == CheckTone.Good);
                // Warnings share the bad style with errors; only Good and Pending have their own
                // looks.
                _monitorStatus.EnableInClassList("setting-status--bad",
                    state.Tone == CheckTone.Error || state.Tone == CheckTone.Warn);
                _monitorStatus.EnableInClassList("setting-status--pending", state.Tone == CheckTone.Pending);
            }
            if (_monitorHint != null) _monitorHint.text = WelcomeText.MonitorStep(state, s);
            if (_player != null) _player.text = WelcomeText.PlayerStep(s);
        }
    }

    public static class WelcomeText
    {
        // The hint under the monitor step.
        public static string MonitorStep(CheckState state, LannoRexSettings settings)
        {
            // "CLUB" and "READY" must match the labels the player sees on the in-game display.
            if (state.Tone == CheckTone.Good) return "Your launch monitor is ready. Hit a ball when the light beside CLUB says READY.";
            // Without a direct connection, a pending or informational state shows the chosen
            // monitor's setup steps.
            string recipe = settings != null && settings.directMonitor == DirectMonitor.Off
                                ? MonitorSetup.StepsFor(settings.launchMonitorId) : null;
            if (!string.IsNullOrEmpty(recipe) && (state.Tone == CheckTone.Pending || state.Tone == CheckTone.Info))
                return recipe;
            // The monitor's own hint comes before the generic keyboard fallback.
            if (state.Hint.Length > 0) return state.Hint;
            return "No launch monitor? Skip this step: practice shots work from the keyboard.";
        }

        public static string PlayerStep(LannoRexSettings settings)
        {
            var primary = settings != null && settings.players != null && settings.players.Count > 0 ? settings.players[0] : null;
            if (primary == null) return "Choose your name, the hand you play with, and your tees.";
            // A blank name shows as PLAYER 1. For example, one left-handed player named "ana" with
            // tees Blue reads "ANA · LEFT-HANDED · BLUE TEES".
            var summary = (string.IsNullOrWhiteSpace(primary.name) ? "PLAYER 1" : primary.name.Trim().ToUpperInvariant())
                          + " · " + (primary.handedness == Handedness.Left ? "LEFT-HANDED" : "RIGHT-HANDED")
                          + " · " + primary.tees.ToString().ToUpperInvariant() + " TEES";
            // Safe to read settings.players here, because a null list already returned above. With
            // three players, extra is 2 and the line ends ", AND 2 MORE PLAYERS".
            int extra = settings.players.Count - 1;
            if (extra > 0) summary += extra == 1 ? ", AND 1 MORE PLAYER" : ", AND " + extra + " MORE PLAYERS";
            return summary;
        }
    }
}
