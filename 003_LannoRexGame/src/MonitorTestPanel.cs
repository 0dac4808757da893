/*
 * Builds and drives a UI Toolkit overlay that shows whether a launch monitor is reaching the game:
 * connection state, a step checklist, the last raw message, recent shots, and a switch for a
 * packet capture. Bind creates every element and must run before Open, Refresh or Tick do
 * anything, since each returns early or is gated while the overlay is null or the page is closed.
 * While the page is open, Tick calls Refresh at a throttled rate, and Refresh reads everything
 * afresh through the injected delegates. The checklist is redrawn on each Refresh, but the shot
 * cards only when the newest shot number changes. ToggleCapture and StopCapture own one
 * MonitorCapture, and DrawCapture mirrors its state on the button and the status note.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LannoRex.Connectors;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The page the MONITOR TEST button opens. Someone with a monitor Home
    /// Nine can't read yet comes here, hits some shots, and sees whether Home
    /// Nine received them. It's also where a launch-monitor developer points a
    /// monitor at us and works out what it sends.
    /// </summary>
    public sealed class MonitorTestPanel
    {
        /// <summary>
        /// Measured against Time.unscaledTime in Tick, so the page keeps refreshing about four
        /// times a second even when the game's time scale is zero.
        /// </summary>
        private const float RefreshSeconds = 0.25f;

        /// <summary>Frame the page last closed on, so its own Back press
        /// doesn't also reach the menu behind it. -1 until it's been closed.</summary>
        public int ClosedAtFrame { get; private set; } = -1;

        /// <summary>
        /// Each delegate is called on every Refresh rather than once here, so the page always reads
        /// the current log and host. A null log or host is handled downstream.
        /// </summary>
        private readonly Func<MonitorTestLog> _log;
        private readonly Func<OpenConnectHost> _host;
        private readonly Func<bool> _mock;
        /// <summary>
        /// Invoked by REPORT A PROBLEM, with the capture button as its argument.
        /// </summary>
        private readonly Action<VisualElement> _report;

        private VisualElement _overlay;
        private VisualElement _background;
        private VisualElement _steps, _shots;
        private Label _state, _connected, _listening, _lastHeading, _lastRaw, _captureStatus;
        private TextField _captureAddress;
        private Button _capture, _open;
        /// <summary>
        /// Only a capture started from this page. DrawCapture falls back to MonitorCapture.Last
        /// while this is null.
        /// </summary>
        private MonitorCapture _running;
        private float _nextRefresh;
        /// <summary>
        /// Starts at -1 so the first Refresh after Open still draws the list when it is empty,
        /// because an empty snapshot gives a newest number of 0.
        /// </summary>
        private int _shownNewest = -1;

        public MonitorTestPanel(Func<MonitorTestLog> log, Func<OpenConnectHost> host,
                                Func<bool> mock, Action<VisualElement> report)
        {
            _log = log;
            _host = host;
            _mock = mock;
            _report = report;
        }

        public bool IsOpen { get; private set; }

        /// <summary>The checklist as it stands, one line per step, for EditMode tests.</summary>
        public List<string> StepLines()
        {
            var lines = new List<string>();
            // Before Bind there is no checklist, so tests get an empty list instead of an
            // exception.
            if (_steps == null) return lines;
            // Every child is added by Step as a Label. Any other child would give an empty line.
            foreach (var step in _steps.Children())
                lines.Add((step as Label)?.text ?? string.Empty);
            return lines;
        }

        /// <summary>The shot list as it stands, newest first, for EditMode tests.</summary>
        public List<string> ShotLines()
        {
            var lines = new List<string>();
            if (_shots == null) return lines;
            // Query descends into the cards, so each shot gives two lines, heading then fields.
            // With no shots, the single line is the placeholder note.
            foreach (var label in _shots.Query<Label>().ToList())
                lines.Add(label.text);
            return lines;
        }

        /// <summary>The last raw packet as it stands, for EditMode tests.</summary>
        public string LastRaw => _lastRaw == null ? string.Empty : _lastRaw.text;

        /// <summary>What the page reports as connected, for EditMode tests.</summary>
        public string ConnectionText => _connected == null ? string.Empty : _connected.text;

        /// <summary>Wires the page into the menu, so the MONITOR TEST button opens it.</summary>
        public void Bind(VisualElement root, Button opener)
        {
            // Bind can run again on the same root. Closing first and removing any overlay with the
            // same name keeps a single copy of the page.
            Close();
            root.Q("monitor-test-overlay")?.RemoveFromHierarchy();
            _open = opener;
            // May be null. It is only disabled and re-enabled through null-conditional calls.
            _background = root.Q("menu-panel");

            _overlay = new VisualElement {name = "monitor-test-overlay"};
            _overlay.style.display = DisplayStyle.None;
            (root.Q("hud-root") ?? root).Add(_overlay);

            var window = new VisualElement {name = "monitor-test-window"};
            window.AddToClassList("mevo-config-window");
            window.AddToClassList("monitor-test-window");
            _overlay.Add(window);

            var title = new Label("MONITOR TEST");
            title.AddToClassList("settings-group-title");
            window.Add(title);

            var body = new VisualElement {name = "monitor-test-body"};
            window.Add(body);
            // Two columns, so checking a monitor doesn't take the whole screen.
            var left = new ScrollView(ScrollViewMode.Vertical)
            {name = "monitor-test-left", horizontalScrollerVisibility = ScrollerVisibility.Hidden};
            var right = new VisualElement {name = "monitor-test-right"};
            body.Add(left);
            body.Add(right);

            // ── Status ──
            _state = Reading(left, "STATUS", "monitor-test-state");
            _connected = Reading(left, "CONNECTED", "monitor-test-connected");
            _listening = Reading(left, "LISTENING ON", "monitor-test-listening");

            // ── Checklist ──
            Heading(left, "CHECK");
            _steps = new VisualElement {name = "monitor-test-steps"};
            left.Add(_steps);
            // Refreshes at once after resetting the checks, so the checklist clears now instead of
            // on the next Tick.
            var again = new Button(() => { _log()?.StartChecks(); Refresh(); }) {name = "monitor-test-again"};
            again.text = "START THE CHECK AGAIN";
            again.AddToClassList("menu-button");
            left.Add(again);

            // ── Last packet ──
            _lastHeading = Heading(left, "LAST MESSAGE");
            _lastRaw = new Label(string.Empty) {name = "monitor-test-last-raw"};
            _lastRaw.AddToClassList("monitor-test-raw");
            left.Add(_lastRaw);

            // ── Capture ──
            Heading(left, "CAPTURE");
            Note(left, "For a monitor Home Nine can't read yet, such as a FlightScope X3. "
                       + "Join this computer to its Wi-Fi first. The game only listens and never "
                       + "sends it anything.");
            var address = new VisualElement();
            address.AddToClassList("setting-row");
            var label = new Label("MONITOR ADDRESS");
            label.AddToClassList("setting-label");
            address.Add(label);
            // The text is parsed only when a capture starts, by ToggleCapture.
            _captureAddress = new TextField
            {
                name = "monitor-test-capture-address",
                value = "192.168.2.1:" + 5100.ToString(CultureInfo.InvariantCulture),
                maxLength = 64,
            };
            _captureAddress.AddToClassList("setting-field");
            _captureAddress.AddToClassList("setting-field--text");
            address.Add(_captureAddress);
            left.Add(address);
            _capture = new Button(ToggleCapture) {name = "monitor-test-capture"};
            _capture.text = "START CAPTURE";
            _capture.AddToClassList("menu-button");
            left.Add(_capture);
            _captureStatus = Note(left, "Not started.");
            _captureStatus.name = "monitor-test-capture-status";

            // ── Shots heard ──
            Heading(right, "LAST " + 10.ToString(CultureInfo.InvariantCulture) + " SHOTS");
            var shotScroll = new ScrollView(ScrollViewMode.Vertical)
            {name = "monitor-test-shots", horizontalScrollerVisibility = ScrollerVisibility.Hidden};
            right.Add(shotScroll);
            _shots = shotScroll.contentContainer;

            // ── Back ──
            var actions = new VisualElement();
            actions.AddToClassList("setting-actions");
            var back = new Button(Close) {name = "monitor-test-back"};
            back.text = "BACK TO SETTINGS";
            // Passes the capture button, which is the element the handler receives.
            var report = new Button(() => _report?.Invoke(_capture)) {name = "monitor-test-report"};
            report.text = "REPORT A PROBLEM";
            foreach (var button in new[] {back, report})
            {
                button.AddToClassList("menu-button");
                button.AddToClassList("setting-action");
                actions.Add(button);
            }
            report.AddToClassList("menu-button--primary");
            window.Add(actions);

            // The window sits on top of the menu, so the menu's own cancel key
            // would also see a press that belongs to it. Handling it here and
            // stopping it stops that.
            _overlay.RegisterCallback<NavigationCancelEvent>(evt =>
            {
                if (!IsOpen) return;
                Close();
                evt.StopPropagation();
            });
        }

        public void Open()
        {
            // Does nothing until Bind has built the overlay.
            if (_overlay == null) return;
            IsOpen = true;
            _overlay.style.display = DisplayStyle.Flex;
            _overlay.BringToFront();
            _background?.SetEnabled(false);
            // Forces DrawShots on this Refresh, so the list is current even if it was stale when
            // the page closed.
            _shownNewest = -1;
            Refresh();
            // Puts focus on the re-check button, so keyboard or gamepad navigation starts inside
            // the page.
            _overlay.Q<Button>("monitor-test-again")?.Focus();
        }

        public void Close()
        {
            // The guard makes repeat calls, including the one at the top of Bind, do nothing, so
            // ClosedAtFrame changes only on a real close.
            if (!IsOpen) return;
            IsOpen = false;
            // Lets the menu behind compare frames and ignore a cancel press handled here on the
            // same frame.
            ClosedAtFrame = Time.frameCount;
            _overlay.style.display = DisplayStyle.None;
            _background?.SetEnabled(true);
            _open?.Focus();
        }

        public void Tick()
        {
            // Skips both while the page is closed and while the next refresh time has not come, so
            // calls between refreshes cost almost nothing.
            if (!IsOpen || Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + RefreshSeconds;
            Refresh();
        }

        public void Refresh()
        {
            if (_overlay == null) return;
            var host = _host();
            // Uses the host and the mock flag as they are now. A null host is passed straight in.
            var state = OpenConnectHost.Check(host, _mock(), false);
            _state.text = state.Text;
            _state.EnableInClassList("setting-status--good", state.Tone == CheckTone.Good);
            // Warnings and errors share one red class, so the page shows only good, bad or
            // pending.
            _state.EnableInClassList("setting-status--bad",
                state.Tone == CheckTone.Error || state.Tone == CheckTone.Warn);
            _state.EnableInClassList("setting-status--pending", state.Tone == CheckTone.Pending);
            _connected.text = Connected(host);
            // Shows the endpoint when the host is listening, a direct-link note when it is enabled
            // but not listening, and OFF when it is missing or disabled.
            _listening.text = host != null && host.Listens ? host.Endpoint
                : host != null && host.IsEnabled ? "NOT LISTENING (DIRECT LINK ONLY)" : "OFF";

            // With no log, an empty snapshot stands in, so the page shows "Nothing heard yet" and
            // no shots.
            var snapshot = _log()?.Snapshot() ?? new MonitorTestSnapshot();
            DrawSteps(snapshot, host);

            if (snapshot.LastUtc.HasValue)
            {
                // For example, 1234 messages at 3:07:42 PM local time read "LAST MESSAGE · 3:07:42
                // PM · <SOURCE> · 1,234 IN ALL". N0 adds the thousands separator.
                _lastHeading.text = "LAST MESSAGE · " + snapshot.LastUtc.Value.ToLocalTime()
                    .ToString("h:mm:ss tt", CultureInfo.InvariantCulture)
                    + " · " + snapshot.LastFrom.ToUpperInvariant() + " · "
                    + snapshot.Messages.ToString("N0", CultureInfo.InvariantCulture) + " IN ALL";
                _lastRaw.text = snapshot.LastRaw;
            }
            else
            {
                _lastHeading.text = "LAST MESSAGE";
                _lastRaw.text = "Nothing heard yet.";
            }

            // The list is rebuilt only when a new shot lands.
            var newest = snapshot.Shots.Count > 0 ? snapshot.Shots[0].Number : 0;
            if (newest != _shownNewest)
            {
                _shownNewest = newest;
                DrawShots(snapshot.Shots);
            }
            // Runs on every refresh because the capture can stop by itself, and the button and
            // status must follow it.
            DrawCapture();
        }

        private void DrawSteps(MonitorTestSnapshot snapshot, OpenConnectHost host)
        {
            var status = host != null ? host.Status : OpenConnectStatus.Stopped;
            // Relies on the enum order: every status from Listening onward counts as connected,
            // except Error.
            var connected = status >= OpenConnectStatus.Listening && status != OpenConnectStatus.Error;
            var ready = status == OpenConnectStatus.MonitorReady || status == OpenConnectStatus.BallDetected;
            // One shot with every number is a full test, but three is how most
            // monitors behave: each one can drop a message now and then.
            const int needed = 3;

            _steps.Clear();
            Step(connected, "1. Connect your monitor or its connector program.");
            Step(ready, "2. Wait for READY. Some programs never say so, and that's fine.");
            // Math.Min caps the shown count, so five shots read "3 of 3", not "5 of 3".
            Step(snapshot.ShotsSinceStart >= needed,
                 "3. Hit " + needed + " shots: "
                 + Math.Min(snapshot.ShotsSinceStart, needed) + " of " + needed + " heard.");
            Step(snapshot.CompleteSinceStart >= needed,
                 "4. Each came with ball speed, launch and spin: "
                 + Math.Min(snapshot.CompleteSinceStart, needed) + " of " + needed + ".");
            Step(snapshot.WithClubSinceStart >= needed,
                 "5. Club data came with them: "
                 + Math.Min(snapshot.WithClubSinceStart, needed) + " of " + needed
                 + ". Not every monitor sends it.");

            // The closing line needs only steps 3 and 4. Club data and READY are not required.
            if (snapshot.ShotsSinceStart >= needed && snapshot.CompleteSinceStart >= needed)
                Step(true, "Your monitor works with Home Nine. Please send a report so we can mark it TESTED.");
        }

        private void Step(bool done, string text)
        {
            // The prefix and the done class both come from the same flag, so text and style always
            // agree.
            var row = new Label((done ? "✓ " : "• ") + text);
            row.AddToClassList("setting-note");
            row.AddToClassList("monitor-test-step");
            row.EnableInClassList("monitor-test-step--done", done);
            _steps.Add(row);
        }

        private void DrawShots(List<MonitorTestShot> shots)
        {
            _shots.Clear();
            if (shots.Count == 0)
            {
                Note(_shots, "No shots yet. Hit one, and it shows here with every number it came with.");
                return;
            }
            foreach (var shot in shots)
            {
                var card = new VisualElement();
                card.AddToClassList("monitor-test-shot");
                var heading = new Label("#" + shot.Number.ToString(CultureInfo.InvariantCulture)
                    + " · " + shot.Utc.ToLocalTime().ToString("h:mm:ss tt", CultureInfo.InvariantCulture)
                    + " · " + shot.From.ToUpperInvariant()
                    + (shot.ForPlay ? string.Empty : " · NOT PLAYED"));
                heading.AddToClassList("monitor-test-shot__heading");
                card.Add(heading);

                // Keeps the order of shot.Fields. Each pair shows as "key value", joined with
                // spaced dots.
                var fields = new List<string>(shot.Fields.Count);
                foreach (var field in shot.Fields)
                    fields.Add(field.Key + " " + field.Value);
                var detail = new Label(string.Join("  ·  ", fields));
                detail.AddToClassList("monitor-test-shot__fields");
                card.Add(detail);
                _shots.Add(card);
            }
        }

        private static string Connected(OpenConnectHost host)
        {
            var names = new List<string>();
            // The direct-link device comes first, then each " + "-separated name from the host,
            // skipping duplicates. For example, device "A" with detail "A + B" gives "A + B",
            // upper-cased.
            if (DirectLink.IsOn && !string.IsNullOrEmpty(DirectLink.DeviceName))
                names.Add(DirectLink.DeviceName);
            if (host != null && host.ConnectionCount > 0 && !string.IsNullOrEmpty(host.StatusDetail))
                foreach (var part in host.StatusDetail.Split(new[] {" + "}, StringSplitOptions.RemoveEmptyEntries))
                    if (!names.Contains(part)) names.Add(part);
            return names.Count == 0 ? "NOTHING YET" : string.Join(" + ", names).ToUpperInvariant();
        }

        private void ToggleCapture()
        {
            // The same button starts and stops. Starting always builds a new MonitorCapture from
            // the address as it is now.
            if (_running != null && _running.IsRunning)
            {
                _running.Stop();
            }
            else
            {
                ProblemReporter.SplitHostPort(_captureAddress.value, out var host, out var port);
                // A port of 0 from the parsed address falls back to the same default port shown in
                // the address field.
                _running = new MonitorCapture(host, port == 0 ? 5100 : port, 60d);
                _running.Start();
            }
            DrawCapture();
        }

        private void DrawCapture()
        {
            // Shows MonitorCapture.Last when this page has not started a capture, so its state
            // still appears here.
            var running = _running ?? MonitorCapture.Last;
            var live = running != null && running.IsRunning;
            _capture.text = live ? "STOP CAPTURE" : "START CAPTURE";
            _captureStatus.text = running == null ? "Not started." : running.Detail;
        }

        /// <summary>Stops a capture in progress.</summary>
        public void StopCapture()
        {
            // For the page's owner. It stops only a capture this page started, and leaves the
            // button text to the next DrawCapture.
            if (_running != null && _running.IsRunning)
                _running.Stop();
        }

        /// <summary>
        /// Builds a caption and value row. The value label is returned so Refresh can set its text
        /// and status classes.
        /// </summary>
        private static Label Reading(VisualElement parent, string name, string elementName)
        {
            var row = new VisualElement();
            row.AddToClassList("setting-row");
            var label = new Label(name);
            label.AddToClassList("setting-label");
            var value = new Label(string.Empty) {name = elementName};
            value.AddToClassList("setting-status");
            row.Add(label);
            row.Add(value);
            parent.Add(row);
            return value;
        }

        /// <summary>
        /// Returned so a caller can change the text later, as Refresh does with the last-message
        /// heading.
        /// </summary>
        private static Label Heading(VisualElement parent, string text)
        {
            var label = new Label(text);
            label.AddToClassList("monitor-test-heading");
            parent.Add(label);
            return label;
        }

        /// <summary>
        /// Returned so a caller can keep it, as Bind does with the capture status.
        /// </summary>
        private static Label Note(VisualElement parent, string text)
        {
            var label = new Label(text);
            label.AddToClassList("setting-note");
            parent.Add(label);
            return label;
        }
    }
}
