using System;
using System.Globalization;
using LannoRex.Connectors;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    // The game's end of the phone remote: follows the settings switch through
    // PhoneRemoteLink, turns the page's button inputs into VirtualPresses, tells the page
    // the hole, pin distance and club, and shows a mark and toasts about the connection.
    [DefaultExecutionOrder(-1100)]
    [DisallowMultipleComponent]
    public sealed class PhoneRemoteHost : MonoBehaviour
    {
        private const float RetrySeconds = 5f;
        private const float StatusSeconds = 0.5f;

        // How often to look for connection news to announce.
        private const float NewsSeconds = 0.25f;
        private const float LookupSeconds = 2f;

        // How long a pending announcement waits for a toast already showing.
        private const float NewsWaitSeconds = 8f;

        // How long a held button stays held after each repeat from the page.
        public const float HoldSeconds = 1f;

        // Most inputs one Update takes off the connections.
        public const int MaxInputsPerFrame = 8;

        private const string MarkClass = "remote-mark";
        private const string QuietClass = "remote-mark--quiet";

        private LannoRexApp _app;

        // The shared link's server while the switch is on; null while it is off.
        private PhoneRemoteServer _server;
        private bool _started;
        private bool _hasPending;
        private RemoteInput _pending;
        private float _nextRetry;
        private float _nextStatus;
        private float _nextNews;
        private float _nextLookup;
        /// <summary>
        /// int.MinValue never equals a real hole number, so the first TellStatus after a reset
        /// always sends.
        /// </summary>
        private int _toldPar, _toldHole = int.MinValue;
        /// <summary>
        /// Starts at long.MinValue, which PinKey and the -1 no-pin key never produce, so the first
        /// report always differs.
        /// </summary>
        private long _toldPin = long.MinValue;
        private Club _toldClub;
        private bool _toldCard;
        private bool _toldHoled;
        private DistanceUnit _toldUnit;
        private ShotController _shots;
        private ClubSelection _clubs;
        private HudToast _toast;

        // The mark shown in the HUD while a phone is connected, quiet-tinted while it is
        // paused.
        private UnityEngine.UIElements.Label _mark;
        private bool _markShown;
        private bool _markQuiet;
        private RemoteNews.Kind _pendingNews;
        private float _pendingSince;

        private void Awake()
        {
            // Expects LannoRexApp on the same GameObject; without it Follow returns early and the
            // remote stays off for this host.
            _app = GetComponent<LannoRexApp>();
        }

        private void OnEnable()
        {
            // The link follows the settings switch and port (PhoneRemoteLink).
            if (_app != null) _app.SettingsChanged += Follow;
            if (_started) Attach();
        }

        private void Start()
        {
            _started = true;
            Attach();
        }

        private void OnDisable()
        {
            if (_app != null) _app.SettingsChanged -= Follow;

            // The server itself keeps running; only this host lets go of it.
            _server = null;
            // A held-over input from this scene is dropped so it is not applied in the next one.
            _hasPending = false;
            GameControls.Remote.Clear();
            ShowMark(false, false);
        }

        // Follows the switch, then drains inputs and notices left from before so this scene
        // starts quiet.
        private void Attach()
        {
            Follow();
            if (_server != null)
            {
                // Inputs and notices queued while no scene was attached are thrown away so a press
                // made during loading does not fire in the new scene.
                while (_server.Service.TryTakeInput(out _)) { }
                while (_server.Service.TryTakeNotice(out _)) { }
            }
            _pendingNews = RemoteNews.Kind.None;
            // Zero lets the next LookUp search the new scene straight away instead of waiting out
            // the interval.
            _nextLookup = 0f;
            _toldHole = int.MinValue;
        }

        // Brings the server in line with the switch through PhoneRemoteLink. A different
        // server (a changed port, or the switch flipped) resets what was held or told.
        private void Follow()
        {
            if (_app == null || _app.Settings == null) return;

            PhoneRemoteServer server;
            try
            {
                server = PhoneRemoteLink.Follow(_app.Settings);
            }
            catch (Exception ex)
            {
                // A setup failure, such as a port that cannot be opened, is logged and treated as
                // the switch being off, so Update does nothing.
                GolfLog.Error("PhoneRemote", "The phone remote could not be set up.", ex);
                server = null;
            }

            // The same server comes back while settings don't touch the switch or port; held
            // presses and told status then stay as they are.
            if (server == _server) return;

            _server = server;
            _hasPending = false;
            _pendingNews = RemoteNews.Kind.None;
            _toldHole = int.MinValue;
            _nextRetry = Time.unscaledTime + RetrySeconds;
            // Presses made through the old server are released so no button stays held across the
            // change.
            GameControls.Remote.Clear();
            if (server == null) ShowMark(false, false);
        }

        // Retries the port while the server isn't running; otherwise takes the page's
        // inputs each frame, and now and then tells the page the status and checks for news.
        private void Update()
        {
            var server = _server;
            if (server == null) return;

            if (!server.IsRunning)
            {
                // The port may have been taken (another copy of the game, another program):
                // try again, gently.
                if (Time.unscaledTime >= _nextRetry)
                {
                    _nextRetry = Time.unscaledTime + RetrySeconds;
                    // The address is looked up again only after a successful start.
                    if (server.Start()) PhoneRemoteLink.FindAddress();
                }
                return;
            }

            TakeInputs(server.Service);

            float now = Time.unscaledTime;
            if (now >= _nextStatus)
            {
                _nextStatus = now + StatusSeconds;
                TellStatus(server.Service);
            }

            if (now >= _nextNews)
            {
                _nextNews = now + NewsSeconds;
                RefreshNews(server);
            }
        }

        private void TakeInputs(PhoneRemoteService service)
        {
            int frame = Time.frameCount;
            double now = Time.unscaledTimeAsDouble;
            bool choiceOpen = GameInput.ChoiceOpen;
            bool watching = RoundWatch.IsSelected;
            // At most MaxInputsPerFrame inputs per frame; the rest stay queued for later frames.
            for (int i = 0; i < MaxInputsPerFrame; i++)
            {
                RemoteInput input;
                if (_hasPending)
                {
                    // The input held back last frame is retried before anything new is taken,
                    // keeping the page's order.
                    input = _pending;
                }
                else if (!service.TryTakeInput(out input))
                {
                    break;
                }

                // Releases are never held back, so a button can always be let go in the same
                // frame.
                if (input.Kind != RemoteInputKind.Release && PressedThisFrame(input.Button, frame, choiceOpen, watching))
                {
                    // The button was already pressed this frame: keep the input for the next
                    // frame so the two presses aren't merged into one.
                    _pending = input;
                    _hasPending = true;
                    break;
                }

                _hasPending = false;
                Apply(GameControls.Remote, input, frame, now, choiceOpen, watching);
            }
        }

        private static bool PressedThisFrame(RemoteButton button, int frame, bool choiceOpen, bool watching)
        {
            var actions = RemoteControls.ActionsFor(button, choiceOpen, watching);
            for (int i = 0; i < actions.Count; i++)
            {
                if (GameControls.Remote.Pressed(actions[i], frame)) return true;
            }
            return false;
        }

        // Static so the input-to-press mapping can be tested without a scene.
        public static void Apply(VirtualPresses presses, RemoteInput input, int frame, double now)
        {
            Apply(presses, input, frame, now, false, false);
        }

        public static void Apply(VirtualPresses presses, RemoteInput input, int frame, double now,
                                 bool choiceOpen, bool watching)
        {
            var actions = RemoteControls.ActionsFor(input.Button, choiceOpen, watching);
            for (int i = 0; i < actions.Count; i++)
            {
                GameAction action = actions[i];
                // Actions the remote may not press are skipped, even when a button maps to them.
                if (!RemoteControls.MayPress(action)) continue;

                switch (input.Kind)
                {
                    case RemoteInputKind.Press:
                        presses.Press(action, frame);
                        break;
                    case RemoteInputKind.Hold:
                        // The page's repeat: press if not already held, then extend the hold.
                        if (!presses.IsHolding(action, now)) presses.Press(action, frame);
                        // Each repeat moves the hold's end to now plus HoldSeconds, so a page that
                        // stops repeating lets the hold end within HoldSeconds, e.g. a last repeat
                        // at 10.0 s holds until 11.0 s.
                        presses.Hold(action, now + HoldSeconds);
                        break;
                    default:
                        presses.Release(action);
                        break;
                }
            }
        }

        // Tells the page the hole, pin, club and whether a choice is open — only when any
        // of them changed since the last report.
        private void TellStatus(PhoneRemoteService service)
        {
            var unit = _app != null && _app.Settings != null
                ? _app.Settings.units
                : DistanceUnit.Yards;
            LookUp();
            var hole = _shots != null ? _shots.PlayArea as HoleController : null;
            bool range = _shots != null && _shots.PlayArea is DrivingRange;
            // 0 marks the driving range and -1 no play area, matching HoleText.
            int holeNumber = hole != null ? hole.HoleNumber : range ? 0 : -1;
            int par = hole != null ? hole.Par : 0;
            bool holed = hole != null && hole.IsHoledOut;
            bool green = hole != null && hole.Lie == LannoRex.Physics.SurfaceType.Green;
            double pin = hole != null ? hole.DistanceToPin : 0d;
            // No pin key without a hole or once holed out; the holed flag covers that case.
            long pinKey = hole == null || holed ? -1L : PinKey(pin, unit, green);
            var club = _clubs != null ? _clubs.Current : null;
            bool card = GameInput.ChoiceOpen;
            if (holeNumber == _toldHole && par == _toldPar && pinKey == _toldPin
                && ReferenceEquals(club, _toldClub) && card == _toldCard && holed == _toldHoled && unit == _toldUnit) return;

            _toldHole = holeNumber;
            _toldPar = par;
            _toldPin = pinKey;
            _toldClub = club;
            _toldCard = card;
            _toldHoled = holed;
            _toldUnit = unit;

            service.Status = PhoneRemoteService.StatusJson(
                HoleText(holeNumber, par),
                PinText(hole, holed, pin, unit, green),
                club != null ? club.Name.ToUpperInvariant() : string.Empty,
                card);
        }

        // Hole 0 is the driving range; a negative number is no play area at all. Par rides
        // only when there's one to show.
        public static string HoleText(int holeNumber, int par) =>
            holeNumber == 0 ? "RANGE"
            : holeNumber < 0 ? string.Empty
            : holeNumber.ToString(CultureInfo.InvariantCulture)
              + (par > 0 ? " · PAR " + par.ToString(CultureInfo.InvariantCulture) : string.Empty);

        // The pin distance as the phone shows it: on the green whole feet for yards players
        // and one decimal otherwise; anywhere else whole units.
        public static string PinDistance(double meters, DistanceUnit unit, bool onGreen)
        {
            return onGreen
                ? unit != DistanceUnit.Yards
                    ? UnitFormat.Distance(meters, unit, 1)
                    : UnitConversion.MetersToFeet(meters).ToString("F0", CultureInfo.InvariantCulture) + " FT"
                : UnitFormat.Distance(meters, unit, 0);
        }

        // Empty without a hole, HOLED once holed out, the distance otherwise.
        private static string PinText(HoleController hole, bool holed, double meters, DistanceUnit unit, bool onGreen) =>
            hole == null ? string.Empty : !holed ? PinDistance(meters, unit, onGreen) : "HOLED";

        // One number per shown value, in tenths, with the surface and unit folded in, so
        // floating-point wobble doesn't count as a change.
        private static long PinKey(double meters, DistanceUnit unit, bool onGreen)
        {
            // The key holds the number as shown: feet on the green for yards players, the chosen
            // unit otherwise.
            double shown = onGreen && unit == DistanceUnit.Yards ? UnitConversion.MetersToFeet(meters) : UnitConversion.MetersTo(unit, meters);
            const int tenths = 10;
            int surface = onGreen ? 1 : 0;
            int designation = unit == DistanceUnit.Meters ? 2 : 0;
            // Rounded tenths times 4 leave two low bits for surface and unit: 12.34 m off the
            // green in meters is 123*4+0+2 = 494. Yards and feet share designation 0, and the
            // surface bit keeps them apart.
            return (long)System.Math.Round(shown * tenths) * 4L + surface + designation;
        }

        // Finds the scene's shot controller, club selection, toast and mark when any is
        // missing or the mark's panel is gone — at most every LookupSeconds, so a missing
        // object doesn't cost a scene search every frame.
        private void LookUp()
        {
            // A mark whose panel is gone was left behind with its UI (for example a reloaded
            // document) and must be built again.
            bool windowLost = _mark != null && _mark.panel == null;
            if (_shots != null && _clubs != null && _toast != null && _mark != null && !windowLost) return;
            if (Time.unscaledTime < _nextLookup) return;
            _nextLookup = Time.unscaledTime + LookupSeconds;

            if (_shots == null)
            {
                _shots = FindFirstObjectByType<ShotController>();
            }
            if (_clubs == null)
            {
                _clubs = FindFirstObjectByType<ClubSelection>();
            }
            if (_toast == null)
            {
                _toast = FindFirstObjectByType<HudToast>();
            }

            if (windowLost)
            {
                _mark = null;
                _markShown = false;
            }

            if (_mark == null && _toast != null)
            {
                _mark = MakeMark(_toast.GetComponent<UIDocument>());
            }
        }

        // Adds the mark to the club card's head, else the status panel, placed before the
        // monitor light when there is one. Null if neither panel is there.
        private static Label MakeMark(UIDocument document)
        {
            var root = document != null ? document.rootVisualElement : null;
            var host = root?.Q("club-card-head") ?? root?.Q("status-panel");
            if (host == null) return null;
            var mark = new Label("REMOTE") { name = MarkClass, pickingMode = PickingMode.Ignore };
            mark.AddToClassList("tile-label");
            mark.AddToClassList(MarkClass);
            // Hidden until something shows it.
            mark.style.display = DisplayStyle.None;
            var light = host.Q("monitor-light");
            // Only a light that is a direct child of the panel gives an index Insert can use;
            // otherwise the mark goes at the end.
            if (light != null && light.parent == host) host.Insert(host.IndexOf(light), mark);
            else host.Add(mark);
            return mark;
        }

        // Changes the mark only when its state changes.
        private void ShowMark(bool shown, bool quiet)
        {
            // Also does nothing while no mark exists, so state set before the mark is built is
            // applied on the next change.
            if (_mark == null || shown == _markShown && quiet == _markQuiet) return;
            _markShown = shown;
            _markQuiet = quiet;
            _mark.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            _mark.EnableInClassList(QuietClass, quiet);
        }

        // Drains the connection notices, updates the mark from the paired count, and shows a
        // toast about the latest news once no menu or curtain is in the way and any toast
        // already showing has had its time.
        private void RefreshNews(PhoneRemoteServer server)
        {
            LookUp();
            var service = server.Service;
            int paired = 0, left = 0;
            bool locked = false;
            while (service.TryTakeNotice(out var notice))
            {
                if (notice == RemoteNotice.Paired) paired++;
                else if (notice == RemoteNotice.Left) left++;
                else if (notice == RemoteNotice.Locked) locked = true;
            }

            int connections = service.Pairing.Paired(server.Now, out int paused);

            // The quiet class goes on only when no connection is paused, so the tint follows the
            // pairing count, not the notices.
            ShowMark(connections > 0, paused == 0);

            float now = Time.unscaledTime;

            // Newer news replaces any pending announcement and restarts its wait.
            var wanted = RemoteNews.Of(paired, left, locked);
            if (wanted != RemoteNews.Kind.None)
            {
                _pendingNews = wanted;
                _pendingSince = now;
            }

            if (_pendingNews == RemoteNews.Kind.None || _toast == null) return;
            if (GameInput.MenuOpen || GameInput.CurtainClosed)
            {
                // While a menu or curtain is in the way the wait restarts, so the announcement
                // never forces a toast over them.
                _pendingSince = now;
                return;
            }

            // A toast already showing delays the news up to NewsWaitSeconds; after that the
            // announcement is shown anyway.
            if (_toast.IsShowing && now - _pendingSince < NewsWaitSeconds) return;

            (string heading, string detail) = _pendingNews switch
            {
                RemoteNews.Kind.Paired => PhoneRemoteText.Paired,
                RemoteNews.Kind.Left => PhoneRemoteText.Left,
                _ => PhoneRemoteText.Locked,
            };
            _pendingNews = RemoteNews.Kind.None;
            _toast.Show(heading, detail, 3.5f, false, null);
        }
    }
}
