/*
 * Keeps the HUD's connection status line, status dot, READY light and a MORE card for the launch
 * monitor in step with the Open Connect host and its direct link. OnEnable finds the UI elements,
 * hooks the light's mesh drawing, starts shot notices and builds the MORE card once. Update then
 * polls the host every frame: it redraws the status text only when its compared snapshot changes,
 * repaints the light only when the computed light changes, and queues link news, battery and
 * missed-shot toasts. The _shown* fields hold the last drawn snapshot, so repeat frames do little
 * work. OnDisable unhooks the mark drawing and disposes the notices.
 */
using LannoRex.Connectors;
using LannoRex.Connectors.Direct;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// Connection status and the launch monitor card, drawn by UI Toolkit.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class ConnectionStatusPanel : MonoBehaviour
    {
        [SerializeField] private LannoRexApp app;
        [SerializeField] private OpenConnectHost host;
        [Tooltip("Optional: whether a shot now would be played (the READY light's WAIT). Found in the scene when unset.")]
        [SerializeField] private ShotController controller;

        private UnityEngine.UIElements.Label _text;
        private VisualElement _dot;
        /// <summary>
        /// The status snapshot starts at -1 cast to the enum so that the first Update's comparison
        /// finds a change and draws.
        /// </summary>
        private OpenConnectStatus _shownStatus = (OpenConnectStatus)(-1);
        private string _shownDetail;
        private bool _shownEnabled;
        private DirectLinkState? _shownDirect;
        /// <summary>
        /// Starts as the same empty key that Update builds when there is no direct link.
        /// </summary>
        private string _shownDirectDetail = "";
        private VisualElement _light;            // the monitor's READY light
        private VisualElement _lightMark;
        private UnityEngine.UIElements.Label _lightWord;
        private MonitorLight _shownLight;        // the light this card shows
        /// <summary>
        /// While false, the next RefreshLight paints whatever the stored light is, and
        /// DrawLightMark draws nothing.
        /// </summary>
        private bool _lightShown;
        private MonitorLight? _reviewLight;       // a review preset may pin the READY pill
        private HudToast _toast;
        private ShotNotices _notices;
        /// <summary>
        /// Starts as the same empty key that Update builds while Open Connect is off.
        /// </summary>
        private string _shownNextShot = "";        // last drawn next-shot key (mode | name)
        private readonly MonitorLinkNews _news = new MonitorLinkNews();
        private Button _monitorChip;             // monitor controls behind MORE
        private VisualElement _monitorCard;
        private UnityEngine.UIElements.Label _monitorState;
        private VisualElement _moreRow;
        private static readonly string[] s_dotClasses =
            { "status-dot--waiting", "status-dot--connected", "status-dot--ready", "status-dot--ball", "status-dot--error" };
        private static readonly string[] s_intoMore = { "manual-toggle", "online-open" };
        private MonitorLinkNews.News? _pendingNews;   // a news line held while the menu or curtain is up
        /// <summary>
        /// The time the pending news arrived, or the last frame it was held back behind the menu or
        /// curtain.
        /// </summary>
        private float _pendingSince;
        private const float NewsWaitSeconds = 8f;
        private float _startedAt;                     // start of this enable, to keep boot quiet

        private void OnEnable()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            // Without a root, no element is looked up and the card is not built; the null checks
            // in the other methods then skip the missing parts.
            if (root == null) return;

            _text = root.Q<UnityEngine.UIElements.Label>("status-text");
            _dot = root.Q<VisualElement>("status-dot");
            var layout = GetComponent<HudLayout>();
            if (layout == null) layout = gameObject.AddComponent<HudLayout>();
            layout.EnsureAttached();
            _light = root.Q<VisualElement>("monitor-light");
            _lightMark = root.Q<VisualElement>("monitor-light-mark");
            _lightWord = root.Q<UnityEngine.UIElements.Label>("monitor-light-word");
            // The drawing hook is removed again in OnDisable, so each enable adds it once.
            if (_lightMark != null) _lightMark.generateVisualContent += DrawLightMark;
            // Cleared so that the light is repainted after a re-enable, even if its value has not
            // changed.
            _lightShown = false;
            if (controller == null) controller = FindFirstObjectByType<ShotController>();
            _toast = GetComponent<HudToast>();
            if (GetComponent<FirstTips>() == null) gameObject.AddComponent<FirstTips>();
            // The toast may be null here; the notices get it as found.
            _notices = new ShotNotices(_toast, root.Q<VisualElement>("hud-root"));
            _notices.Watch(controller);
            _startedAt = Time.unscaledTime;       // the boot stage is not a change to announce
            _pendingNews = null;
            BuildMonitorCard(root);
        }

        /// <summary>
        /// One-tap card for the launch monitor: its state in words, plus
        /// RECONNECT and SETTINGS.
        /// </summary>
        private void BuildMonitorCard(VisualElement root)
        {
            var stack = root.Q(className: "footer-right");
            // An existing "monitor-open" button means an earlier enable already built the card,
            // and the fields from that build are kept.
            if (stack == null || root.Q("monitor-open") != null) return;   // no footer, or built once

            // The chip toggles the card: it opens the card when hidden and hides it when shown.
            // The lambda reads _monitorCard at click time, after it has been assigned below.
            _monitorChip = new Button(() => ShowMonitorCard(_monitorCard.style.display == DisplayStyle.None))
                { name = "monitor-open", text = "MORE", focusable = false };
            _monitorChip.AddToClassList("chip-button");
            var anchor = stack.Q("menu-open");
            // The chip goes just before the menu button, or at the end of the footer when there is
            // no menu button.
            stack.Insert(anchor != null ? stack.IndexOf(anchor) : stack.childCount, _monitorChip);

            _monitorCard = new VisualElement { name = "monitor-card" };
            _monitorCard.AddToClassList("card");
            _monitorCard.AddToClassList("monitor-card");
            var heading = new UnityEngine.UIElements.Label("LAUNCH MONITOR") { pickingMode = PickingMode.Ignore };
            heading.AddToClassList("tile-label");
            _monitorCard.Add(heading);
            _monitorState = new UnityEngine.UIElements.Label { name = "monitor-card-state", pickingMode = PickingMode.Ignore };
            _monitorState.AddToClassList("monitor-card-state");
            _monitorCard.Add(_monitorState);

            var buttons = new VisualElement();
            buttons.AddToClassList("monitor-card-buttons");
            var reconnect = new Button(Reconnect) { name = "monitor-reconnect", text = "RECONNECT", focusable = false };
            reconnect.AddToClassList("type-button");
            var settings = new Button(OpenMonitorSettings) { name = "monitor-settings", text = "SETTINGS", focusable = false };
            settings.AddToClassList("type-button");
            buttons.Add(reconnect);
            buttons.Add(settings);
            _monitorCard.Add(buttons);

            var note = new UnityEngine.UIElements.Label("Shots stopped coming in? RECONNECT starts the link again.")
                { pickingMode = PickingMode.Ignore };
            note.AddToClassList("monitor-card-note");
            _monitorCard.Add(note);
            // Left empty here; TakeIntoMore fills it with footer buttons.
            _moreRow = new VisualElement { name = "more-card-row" };
            _moreRow.AddToClassList("monitor-card-buttons");
            _moreRow.AddToClassList("more-card-row");
            _monitorCard.Add(_moreRow);

            (root.Q("hud-root") ?? root).Add(_monitorCard);
            // The card starts hidden until the chip opens it.
            _monitorCard.style.display = DisplayStyle.None;
        }

        // Moves the footer's manual and online buttons into the MORE card.
        private void TakeIntoMore()
        {
            if (_moreRow == null || _monitorChip == null) return;
            var page = _monitorChip.parent;
            if (page == null) return;
            foreach (var name in s_intoMore)
            {
                var source = page.Q<Button>(name);
                // Runs every frame. A moved button's parent is no longer the footer, so it is
                // skipped afterwards. That keeps each button from being moved again or gaining
                // another click handler.
                if (source == null || source.parent != page) continue;
                source.AddToClassList("type-button");
                // After a moved button's own action runs, the card closes.
                source.clicked += () => ShowMonitorCard(false);
                _moreRow.Add(source);
            }
        }

        private void ShowMonitorCard(bool open)
        {
            if (_monitorCard == null) return;
            _monitorCard.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
            _monitorChip?.EnableInClassList("chip-button--on", open);
            // Opening copies the current status text. Update keeps it current while the card stays
            // open.
            if (open && _monitorState != null && _text != null) _monitorState.text = _text.text;
        }

        /// <summary>Restarts the monitor link and says so.</summary>
        public void Reconnect()
        {
            ShowMonitorCard(false);
            // Without a host the card still closes, but nothing restarts and no toast appears.
            if (host == null) return;
            host.Reconnect();
            _toast?.Show("Reconnecting the launch monitor",
                "THE LINK IS STARTING AGAIN. HIT WHEN THE LIGHT SAYS READY.", 4f);
        }

        private void OpenMonitorSettings()
        {
            ShowMonitorCard(false);
            // Looks up the pause menu on each click; nothing opens when the scene has none.
            FindFirstObjectByType<PauseMenu>()?.ShowLaunchMonitorSettings();
        }

        private void OnDisable()
        {
            if (_lightMark != null) _lightMark.generateVisualContent -= DrawLightMark;
            _notices?.Dispose();
            _notices = null;
        }

        /// <summary>Which mode takes the next shot, and the device that takes it.</summary>
        public static string NextShotLine(NextShotBy next, string device)
        {
            string how = next == NextShotBy.Putting ? "PUTTING" : "FULL SWING";
            // For example, Putting with " mat " gives "PUTTING   ·   MAT". A null device leaves
            // the separator with nothing after it.
            return how + "   ·   " + (device ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// A line for shots the monitor measured that never reached the game.
        /// </summary>
        public static string MissedShotsLine(string device, int missed)
        {
            string what = missed == 1 ? "a shot that never reached the game. Hit it again."
                : $"{missed} shots that never reached the game. Hit the last one again.";
            // For example, "monitor" with 3 missed gives "THE MONITOR MEASURED 3 SHOTS THAT NEVER
            // REACHED THE GAME. HIT THE LAST ONE AGAIN."
            return ("The " + device + " measured " + what).ToUpperInvariant();
        }

        /// <summary>The device with its battery, or the hint when the battery is low; null when no battery is reported.</summary>
        private static string BatteryLine(string device, int? battery, string hint)
        {
            if (battery == null) return null;
            // A low battery with a non-empty hint shows the hint instead of the reading. Otherwise
            // 80 gives "MONITOR   ·   BATTERY 80%". The hint must not be null.
            return BatteryWatch.IsLow(battery) && hint.Length > 0 ? hint : device + "   ·   BATTERY " + battery + "%";
        }

        private void Show(bool openConnectEnabled, OpenConnectStatus status, string detail, DirectLinkState? direct)
        {
            var device = host != null && host.DirectName.Length > 0 ? host.DirectName : "MONITOR";
            // The battery is read only while a direct link state exists.
            var battery = direct.HasValue ? DirectLink.BatteryPercent : null;
            // The hint is empty without a direct link or host, so the Length checks below treat it
            // as no hint. Trailing periods are cut and the text is uppercased to match the HUD.
            string monitorHint = direct.HasValue && host != null
                ? LaunchChecks.MonitorHint(true, status, host.Endpoint, direct, device, DirectLink.Detail, battery, false)
                    .TrimEnd('.').ToUpperInvariant()
                : "";
            bool mock = app != null && app.MockSource != null;
            string sub = null;
            string dotClass = null;
            string text;
            // With Open Connect off, sub and dotClass stay null. The dot then loses every tone
            // class, and the extra lines below are skipped.
            if (!openConnectEnabled) text = mock ? "MOCK MODE" : "NO SHOT SOURCE";
            else switch (status)
                {
                    // Case order matters: Listening without a direct link is caught here, and
                    // Listening with one falls to the next case. Show is only called from Update,
                    // where an enabled Open Connect implies a host, so host is used unchecked.
                    case OpenConnectStatus.Listening when !direct.HasValue:
                        text = "WAITING FOR LAUNCH MONITOR"; sub = $"OPEN CONNECT   ·   {host.Endpoint}"; dotClass = "status-dot--waiting"; break;
                    case OpenConnectStatus.Listening:
                    case OpenConnectStatus.Error when direct.HasValue:
                        // The second line is the monitor hint when there is one. Otherwise it is
                        // the Open Connect endpoint when the host also listens, or nothing.
                        text = $"LOOKING FOR THE {device}"; sub = $"{device}   ·   {DirectLink.Where}" + (monitorHint.Length > 0 ? "\n" + monitorHint
                            : host.Listens ? $"\nOPEN CONNECT   ·   {host.Endpoint}" : ""); dotClass = "status-dot--waiting"; break;
                    // The Connected cases are tried in order, so a monitor hint wins over the Busy
                    // and SettingUp messages.
                    case OpenConnectStatus.Connected when monitorHint.Length > 0:
                        text = "CONNECTED"; sub = monitorHint; dotClass = "status-dot--connected"; break;
                    case OpenConnectStatus.Connected when direct == DirectLinkState.Busy:
                        text = "CONNECTED"; sub = $"SETTING UP THE {device}"; dotClass = "status-dot--connected"; break;
                    case OpenConnectStatus.Connected when direct == DirectLinkState.SettingUp:
                        text = "CONNECTED"; sub = $"THE {device} IS GETTING READY"; dotClass = "status-dot--connected"; break;
                    case OpenConnectStatus.Connected:
                        text = "CONNECTED"; dotClass = "status-dot--connected"; break;
                    case OpenConnectStatus.MonitorReady:
                        // BatteryLine returns null without a battery reading, and then no second
                        // line is shown.
                        text = "MONITOR READY"; sub = BatteryLine(device, battery, monitorHint); dotClass = "status-dot--ready"; break;
                    case OpenConnectStatus.BallDetected:
                        text = "BALL DETECTED"; sub = BatteryLine(device, battery, monitorHint); dotClass = "status-dot--ball"; break;
                    case OpenConnectStatus.Error:
                        text = "CANNOT LISTEN   ·   RETRYING"; sub = $"OPEN CONNECT   ·   {host.Endpoint}"; dotClass = "status-dot--error"; break;
                    default:
                        // An unlisted status gets no dot class, so the dot shows no tone.
                        text = "OPEN CONNECT STOPPED"; break;
                }
            if (openConnectEnabled)
            {
                var nextName = (host != null) ? host.NextShotName : "";
                if (host != null && host.NextShot != NextShotBy.Any && !string.IsNullOrEmpty(nextName))
                {
                    // When a shot mode other than Any is set and a device name is known, the
                    // next-shot line replaces the second line.
                    sub = NextShotLine(host.NextShot, nextName)
                        + (host.NextShot == NextShotBy.Any && sub != null ? "\n" + sub : "");
                }
                else if (host != null && host.ConnectionCount > 1 && !string.IsNullOrEmpty(detail))
                {
                    // Otherwise, with more than one connection, the host's detail text becomes the
                    // second line.
                    sub = detail.ToUpperInvariant();
                }
                if (mock) sub = sub != null ? sub + "\nMOCK KEYS ON" : "MOCK KEYS ON";
                // The second line is drawn smaller and in a muted colour through UI Toolkit rich
                // text.
                if (sub != null) text += $"\n<size=88%><color=#8FA2B1>{sub}</color></size>";
            }
            if (_text != null)
            {
                _text.text = text;
                // The raw detail goes to the tooltip, including when no second line shows it.
                _text.tooltip = detail;
            }
            if (_dot != null)
            {
                // All tone classes are cleared first, so only one tone stays on the dot.
                foreach (var cls in s_dotClasses) _dot.RemoveFromClassList(cls);
                if (dotClass != null) _dot.AddToClassList(dotClass);
            }
        }

        private void Update()
        {
            bool openConnectEnabled = host != null && host.IsEnabled;
            // While Open Connect is off, the status is the enum default and there is no direct
            // state, so the snapshot stays steady.
            OpenConnectStatus status = openConnectEnabled ? host.Status : default;
            var detail = openConnectEnabled ? host.StatusDetail : "";
            DirectLinkState? direct = openConnectEnabled ? host.Direct : null;
            // The link detail and battery are joined into one key, so a change in either redraws
            // the text.
            var directDetail = direct.HasValue ? DirectLink.Detail + "|" + DirectLink.BatteryPercent : "";
            var nextKey = openConnectEnabled ? host.NextShot + "|" + host.NextShotName : "";
            // Show runs only when some part of the snapshot differs from the last drawn one.
            if (status != _shownStatus || detail != _shownDetail
                || openConnectEnabled != _shownEnabled || direct != _shownDirect
                || directDetail != _shownDirectDetail || nextKey != _shownNextShot)
            {
                _shownStatus = status;
                _shownDetail = detail;
                _shownEnabled = openConnectEnabled;
                _shownDirect = direct;
                _shownDirectDetail = directDetail;
                _shownNextShot = nextKey;
                Show(openConnectEnabled, status, detail, direct);
            }
            // Called every frame; RefreshLight does its own change check.
            RefreshLight(openConnectEnabled, status);

            RefreshNews(openConnectEnabled, detail);
            // Called every frame, so footer buttons that appear later are still moved into the
            // card.
            TakeIntoMore();

            // The chip shows unless the app's settings turn the monitor button off.
            bool showMonitor = app == null || app.Settings == null || app.Settings.monitorButton;
            if (_monitorChip != null)
            {
                _monitorChip.style.display = showMonitor ? DisplayStyle.Flex : DisplayStyle.None;
                if (!showMonitor && _monitorCard != null && _monitorCard.style.display == DisplayStyle.Flex)
                    ShowMonitorCard(false);
            }
            if (_monitorCard != null && _monitorCard.style.display == DisplayStyle.Flex)
            {
                if (GameInput.MenuOpen) ShowMonitorCard(false);   // the pause menu took over; so does this
                else if (_text != null && _monitorState != null) _monitorState.text = _text.text;
            }

            // Shows a toast whenever TakeBatteryWarning returns true with a percentage.
            if (_toast != null && DirectLink.TakeBatteryWarning(out var battery))
            {
                var device = LannoRex.Core.DirectMonitors.SentenceName(DirectLink.Kind);
                _toast.Show("Launch monitor battery low",
                    $"The {device} is at {battery} percent. Charge it soon.".ToUpperInvariant(), 5f);
            }

            // The count is read even when there is no toast, and on such a frame it is not shown.
            int missed = DirectLink.TakeMissedShots();
            if (_toast != null && missed > 0)
                _toast.Show(missed == 1 ? "A shot didn't arrive" : "Shots didn't arrive",
                    MissedShotsLine(LannoRex.Core.DirectMonitors.SentenceName(DirectLink.Kind), missed), 5f);

            _notices?.Tick();
        }

        /// <summary>Pins the READY pill to one variant, or given null, back to the live reading.</summary>
        public void ShowLightReview(MonitorLight? light)
        {
            _reviewLight = light;
            _lightShown = false;      // next Update paints it
        }

        /// <summary>
        /// The monitor light's word, tone and mark. One paint per change.
        /// </summary>
        private void RefreshLight(bool openConnectEnabled, OpenConnectStatus status)
        {
            if (_light == null) return;
            bool mock = app != null && app.MockSource != null;
            // Without a ShotController, the light assumes a shot would be played.
            var readiness = controller != null ? controller.Readiness : ShotReadiness.Ready;
            DirectLinkState? direct = openConnectEnabled && host != null ? host.Direct : null;
            // The monitor counts as playing when the direct state is not Off, sits at or past Busy
            // in enum order, and the next shot is not a putt. host is non-null here because direct
            // has a value only when host exists.
            var monitorPlays = direct.HasValue && direct.Value != DirectLinkState.Off
                && direct.Value >= DirectLinkState.Busy && host.NextShot != NextShotBy.Putting;
            // A pinned review light wins over the live reading.
            var shown = _reviewLight ?? MonitorLight.For(openConnectEnabled, status, mock, readiness, monitorPlays);
            if (_lightShown && shown.Equals(_shownLight)) return;
            _lightShown = true;
            _shownLight = shown;

            _light.style.display = DisplayStyle.Flex;
            foreach (var cls in MonitorLight.ToneClasses)
                _light.EnableInClassList(cls, cls == shown.ToneClass);
            if (_lightWord != null) _lightWord.text = shown.Word;
            // Requests a repaint, which calls DrawLightMark with the new shape.
            _lightMark?.MarkDirtyRepaint();
        }

        private void DrawLightMark(MeshGenerationContext context)
        {
            // Draws nothing until the first paint has stored a light.
            if (_lightShown) MonitorLight.Draw(context, _shownLight.Shape);
        }

        /// <summary>
        /// One quiet toast per change in the devices feeding the game shots.
        /// Quiet for the first 5 s, and held while the menu or curtain is up.
        /// </summary>
        private void RefreshNews(bool openConnectEnabled, string names)
        {
            float now = Time.unscaledTime;
            // host is non-null here because an enabled Open Connect requires it.
            int count = openConnectEnabled ? host.ConnectionCount : 0;
            // News is dropped while Open Connect is off or a return home is pending.
            bool suppress = !openConnectEnabled || PauseMenu.HomePending;
            bool booting = now - _startedAt < 5f;
            var line = _news.Update(now, count, names, suppress, booting);
            // A new line replaces any older pending one and restarts its waiting time.
            if (line != null) { _pendingNews = line; _pendingSince = now; }

            if (_pendingNews == null || _toast == null) return;
            if (GameInput.MenuOpen || GameInput.CurtainClosed)
            {
                // Resetting the time each held frame makes the eight-second wait count from when
                // the menu and curtain are gone.
                _pendingSince = now;   // hold it until the tester is back and looking
                return;
            }
            // If another toast is showing, the news waits for it, but no more than eight seconds.
            // For example, news pending at 10 s is shown by 18 s at the latest.
            if (_toast.IsShowing && now - _pendingSince < NewsWaitSeconds) return;

            var news = _pendingNews.Value;
            _pendingNews = null;
            // Suppressed news is still cleared, so it is never shown later.
            if (!suppress) _toast.Show(news.Title, news.Detail, 3.5f);
        }
    }
}
