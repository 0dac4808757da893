using LannoRex.Connectors;
using LannoRex.Connectors.Direct;
using LannoRex.Core;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The landing screen: what the game shows before the first menu.
    ///
    /// Three checks are shown and re-read on a timer: the launch monitor, the
    /// online server and sign-in, and the courses on this computer. Nothing here
    /// is a gate. Every line is advice, and the screen opens the same whatever
    /// all three say.
    ///
    /// While the screen is up, the range camera drifts slowly and the distance
    /// lines are hidden; both are handed back when the screen leaves.
    ///
    /// A key or a click takes the screen away early.
    /// </summary>
    public sealed class LandingScreen
    {
        /// <summary>Nothing reads as a skip before this much of it has been on screen.</summary>
        private const float InputGuard = 0.3f;

        /// <summary>
        /// The intro's elements are all let go by this time, and after it the prompt starts to
        /// pulse and a key advances instead of skipping. The brand mark finishes its pulse at 1.65.
        /// </summary>
        private const float IntroLength = 1.9f;
        /// <summary>
        /// Animate keeps running a little past IntroLength, so the last frame of every eased value
        /// is reached before _introDone stops the calls.
        /// </summary>
        private const float TickLength = 2.1f;

        /// <summary>
        /// Seconds after Play before the camera is taken, so the range settles first.
        /// </summary>
        private const float DriftTakeover = 0.8f;
        /// <summary>
        /// One full forward-and-back cycle, in seconds. The furthest point is reached at half of
        /// it, after 12.5 s.
        /// </summary>
        private const float DriftPeriod = 25f;
        /// <summary>
        /// At the furthest point the camera has moved 0.6 along its flattened forward, risen 0.25
        /// and turned 1.5 degrees about world up. All three scale with the same amount from 0 to 1.
        /// </summary>
        private const float DriftForward = 0.6f;
        private const float DriftRise = 0.25f;
        private const float DriftYaw = 1.5f;

        /// <summary>
        /// The order here must match removeAt in Animate, one time per class. _removed indexes both
        /// of them.
        /// </summary>
        private static readonly string[] PreClasses =
            { "landing--pre-word", "landing--pre-rule", "landing--pre-tag", "landing--pre-reveal", "landing--pre-checks", "landing--pre-prompt" };

        /// <summary>
        /// These are static so a later LandingScreen can still hand back the lines and the director
        /// an earlier one took. ReleaseCamera restores whatever is held, whichever instance took
        /// it.
        /// </summary>
        private static readonly List<Renderer> s_hiddenLines = new List<Renderer>();
        private static ShotCameraDirector s_heldDirector;

        private readonly VisualElement _landing;
        private readonly VisualElement _prompt;
        private readonly BrandMark _mark;
        private readonly Func<CheckState>[] _checks;
        private readonly VisualElement[] _checkRows = new VisualElement[3];
        private readonly VisualElement[] _dots = new VisualElement[3];
        private readonly Label[] _values = new Label[3];
        private readonly Label[] _hints = new Label[3];
        private readonly Label _version;
        private Action _onAdvance;

        /// <summary>
        /// -1 means not playing. Update and Drift test for a negative value, not for zero.
        /// </summary>
        private float _startedAt = -1f;
        private bool _introDone;
        private bool _revealed;
        private float _leftAt = -1f;
        private float _nextPoll;
        private float _nextPulse;
        private bool _dim;
        private int _removed;

        private float _playedAt = -1f;
        private float _driftFrom = -1f;
        private ShotCameraDirector _director;
        private Vector3 _cameraPosition;
        private Quaternion _cameraRotation;
        private bool _linesPending;

        public LandingScreen(VisualElement root, Func<CheckState> monitor, Func<CheckState> online, Func<CheckState> courses)
        {
            _landing = root.Q("landing");
            // Without the element the screen does not exist. Every other field stays null, and
            // Play hands straight over to onAdvance.
            if (_landing == null) return;

            _prompt = _landing.Q("landing-prompt");
            VisualElement artwork = _landing.Q("landing-mark");
            if (artwork != null)
                _mark = new BrandMark(artwork) { Horizon = 0f, Tracer = 0f, Pulse = 0f };

            string[] ids = { "monitor", "online", "courses" };
            for (int i = 0; i < ids.Length; i++)
            {
                _checkRows[i] = _landing.Q("landing-check-" + ids[i]);
                _dots[i] = _landing.Q("landing-check-" + ids[i] + "-dot");
                _values[i] = _landing.Q<Label>("landing-check-" + ids[i] + "-value");
                _hints[i] = _landing.Q<Label>("landing-check-" + ids[i] + "-hint");
            }
            _checks = new[] { monitor, online, courses };

            _version = _landing.Q<Label>("landing-version");
            if (_version != null) _version.text = "V" + Application.version;

            _landing.pickingMode = PickingMode.Position;
        }

        public bool Exists => _landing != null;
        public bool Visible => _landing != null && !_landing.ClassListContains("landing--off");

        /// <summary>Up, and not yet on its way out.</summary>
        public bool Holding => Visible && _leftAt < 0f;

        public void Play(Action onAdvance)
        {
            // With no landing element, the caller still gets its callback, at once.
            if (_landing == null) { onAdvance?.Invoke(); return; }

            _onAdvance = onAdvance;
            _startedAt = Time.unscaledTime;
            _playedAt = _startedAt;
            _driftFrom = -1f;
            _director = UnityEngine.Object.FindFirstObjectByType<ShotCameraDirector>();
            // The lines are hidden from the first Update rather than here, so the range has a
            // frame to exist first.
            _linesPending = true;
            _leftAt = -1f;
            _introDone = false;
            _revealed = false;
            _removed = 0;

            // No background image of its own: the range behind it shows through.
            _landing.style.backgroundImage = StyleKeyword.Null;
            _landing.Q("landing-vignette").style.backgroundImage = new StyleBackground(MenuTextures.Vignette);

            foreach (string preClass in PreClasses)
                _landing.AddToClassList(preClass);
            _landing.RemoveFromClassList("landing--out");
            _landing.RemoveFromClassList("landing--off");
            _landing.pickingMode = PickingMode.Position;

            // Focus, for the same reason the loading screen wants it: with nothing
            // focused the engine's panel input does not deliver keyboard events to
            // this tree, and "press any key" would be a promise the game then
            // fails to keep.
            _landing.focusable = true;
            _landing.Focus();

            // Polled once now, so the rows hold real text on the first paint rather than the
            // layout's defaults.
            Poll();
        }

        /// <summary>
        /// One frame of it. Returns true while the screen is still up, so the caller
        /// knows not to draw the frame under it, or to run another check it is about
        /// to throw away.
        /// </summary>
        public bool Update()
        {
            // Hidden, or never played: the caller gets false and draws normally.
            if (!Visible || _startedAt < 0f) return false;

            float now = Time.unscaledTime;
            // Once leaving, only the fade timing runs. No drift, polling or input.
            if (_leftAt >= 0f) return Leaving(now - _leftAt);

            float t = now - _startedAt;

            if (!_introDone) Animate(t);

            if (_linesPending) HideDistanceLines();
            Drift(now);

            if (now >= _nextPoll)
            {
                // The checks are re-read four times a second, whatever the frame rate.
                _nextPoll = now + 0.25f;
                Poll();
            }

            // The fade at the end tells you it is your move. Held on the same clock
            // as the animation, so it cannot blink while the checks are only half
            // drawn.
            if (t >= IntroLength && now >= _nextPulse)
            {
                _nextPulse = now + 0.9f;
                _dim = !_dim;
                _prompt?.EnableInClassList("landing-prompt--dim", _dim);

                // Rows still waiting for an answer pulse with the prompt.
                for (int i = 0; i < _dots.Length; i++)
                    _dots[i]?.EnableInClassList("check-dot--dim", _dim && _checks[i] != null && _checks[i]().Pending);
            }

            // Input is ignored for the first 0.3 s. A key held from the previous scene then does
            // not skip the screen before it is seen.
            if (t >= InputGuard && AnyInput())
            {
                // Before the intro has played there is nothing worth building up to.
                // Show the finished screen and let them read it.
                if (!_introDone && t < IntroLength) Skip();
                else Advance(false);
            }
            return true;
        }

        /// <summary>
        /// Show the finished screen at once.
        /// </summary>
        public void Skip()
        {
            if (_landing == null) return;
            _landing.AddToClassList("landing--instant");
            foreach (string preClass in PreClasses) _landing.RemoveFromClassList(preClass);
            _removed = PreClasses.Length;
            if (_mark != null) { _mark.Horizon = 1f; _mark.Tracer = 1f; _mark.Pulse = 0f; }
            _introDone = true;
            // Long enough for the first paint to take it in, and then let go.
            _startedAt = Time.unscaledTime - IntroLength;
            // The instant class is dropped after 40 ms. Later class changes then animate again.
            _landing.schedule.Execute(() => _landing.RemoveFromClassList("landing--instant")).ExecuteLater(40);
        }

        public void Advance(bool instant)
        {
            // The screen already leaving, or never shown, makes a second call do nothing. Reveal
            // then cannot fire twice.
            if (!Visible || _leftAt >= 0f) return;

            // Anything still drawing in is put where it would have ended up.
            if (!_introDone) FinishIntro();

            _landing.RemoveFromClassList("landing--instant");
            // The camera is handed back as soon as leaving starts, not after the fade. The next
            // screen then finds the director free.
            ReleaseCamera();

            // Blurred the way the loading screen is, and for the same reason: with
            // keyboard focus still in here, the engine's panel input would keep
            // delivering keys to this tree as well, and a key would be spent twice.
            _landing.focusable = false;
            _landing.focusController?.focusedElement?.Blur();
            _prompt?.RemoveFromClassList("landing-prompt--dim");

            if (instant)
            {
                // Hide runs before Reveal, so onAdvance already sees the screen off and
                // unpickable.
                Hide();
                Reveal();
                return;
            }

            // Without instant, Leaving drives the rest: Reveal at 0.1 s and Hide at 0.5 s.
            _landing.AddToClassList("landing--out");
            _leftAt = Time.unscaledTime;
        }

        public void Hide()
        {
            if (_landing == null) return;
            // Blurred only when this element holds focus, so focus the caller already moved
            // elsewhere is left alone.
            if (_landing.focusController?.focusedElement == _landing) _landing.Blur();
            _landing.AddToClassList("landing--off");
            _landing.RemoveFromClassList("landing--out");
            _landing.pickingMode = PickingMode.Ignore;
            _landing.focusable = false;
            // With this reset, Update returns false until Play runs again.
            _startedAt = -1f;
            ReleaseCamera();
        }

        /// <summary>
        /// A slow back-and-forth of the range camera while the screen is up. Taken
        /// over only after a short wait, and only when nobody else is holding the
        /// camera; let go the moment something else un-suspends it.
        /// </summary>
        private void Drift(float now)
        {
            if (_director == null || !_director.isActiveAndEnabled) return;

            if (_driftFrom < 0f)
            {
                // A director suspended by an earlier landing screen counts as this one's, so a
                // replayed screen can take it over again.
                bool ours = s_heldDirector == _director;
                // Another holder's suspension is never overridden. The drift simply waits.
                if (now - _playedAt < DriftTakeover || (_director.Suspended && !ours)) return;

                Transform start = _director.transform;
                // The pose at takeover is the centre the drift is added to. Each frame is computed
                // from it, never from the last frame, so no error builds up.
                _cameraPosition = start.position;
                _cameraRotation = start.rotation;
                _director.Suspended = true;
                s_heldDirector = _director;
                _driftFrom = now;
            }
            else if (!_director.Suspended)
            {
                if (s_heldDirector == _director) s_heldDirector = null;
                _director = null;
                _driftFrom = -1f;
                return;
            }

            // Raised cosine from 0 to 1 and back, with zero speed at both ends. After 6.25 s it is
            // 0.5, and after 12.5 s it is 1.
            float amount = 0.5f - 0.5f * Mathf.Cos((now - _driftFrom) * 2f * Mathf.PI / DriftPeriod);
            Vector3 forward = _cameraRotation * Vector3.forward;
            // Flattened so the move stays level whatever the camera's pitch. A camera looking
            // straight up or down falls back to world forward.
            forward.y = 0f;
            forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;

            Transform camera = _director.transform;
            camera.position = _cameraPosition + forward * (DriftForward * amount) + Vector3.up * (DriftRise * amount);
            // Yaw about world up, applied before the held rotation, so the horizon does not tilt.
            camera.rotation = Quaternion.AngleAxis(DriftYaw * amount, Vector3.up) * _cameraRotation;
        }

        private void ReleaseCamera()
        {
            // Only the suspension this class set is lifted. A director someone else suspended was
            // never recorded here.
            if (s_heldDirector != null) s_heldDirector.Suspended = false;
            s_heldDirector = null;
            _driftFrom = -1f;
            // Cleared so an Update after release does not hide the lines again.
            _linesPending = false;

            foreach (Renderer line in s_hiddenLines)
                if (line != null) line.enabled = true;
            s_hiddenLines.Clear();
        }

        private void HideDistanceLines()
        {
            _linesPending = false;
            DrivingRange range = UnityEngine.Object.FindFirstObjectByType<DrivingRange>();
            if (range == null) return;

            foreach (Renderer line in RangeDressing.DistanceLines(range))
            {
                // Only lines that were on are recorded. Release then turns back on just those, and
                // leaves off any that were already off.
                if (line.enabled)
                {
                    line.enabled = false;
                    s_hiddenLines.Add(line);
                }
            }
        }

        private bool Leaving(float since)
        {
            // Let clicks through again once no button is held, so the press that
            // sent the screen away does not land on what is under it.
            if (_landing.pickingMode == PickingMode.Position && !PointerHeld())
                _landing.pickingMode = PickingMode.Ignore;

            // onAdvance runs 0.1 s into the fade, while the screen still covers what it brings up.
            // Hide follows at 0.5 s.
            if (!_revealed && since >= 0.1f) Reveal();
            if (since >= 0.5f) { Hide(); return false; }
            return true;
        }

        private void Reveal()
        {
            if (_revealed) return;
            _revealed = true;
            _onAdvance?.Invoke();
        }

        /// <summary>
        /// Put the drawn-in state where <see cref="Animate"/> would have put it had
        /// it been allowed to run: every thing visible, nothing half drawn.
        /// </summary>
        private void FinishIntro()
        {
            foreach (string preClass in PreClasses) _landing.RemoveFromClassList(preClass);
            _removed = PreClasses.Length;
            if (_mark != null) { _mark.Horizon = 1f; _mark.Tracer = 1f; _mark.Pulse = 0f; }
            _introDone = true;
        }

        private void Animate(float t)
        {
            if (_mark != null)
            {
                // Each value eases over its own window: horizon 0.15 to 0.45 s, tracer 0.3 to 1.2
                // s, pulse 1.2 to 1.65 s. Values outside the window are left to the ease
                // functions.
                _mark.Horizon = BrandMark.EaseOutQuad((t - 0.15f) / 0.3f);
                _mark.Tracer = BrandMark.EaseOutCubic((t - 0.3f) / 0.9f);
                float pulse = (t - 1.2f) / 0.45f;
                // The pulse is 0 outside its window, so it plays once instead of staying lit.
                _mark.Pulse = pulse > 0f && pulse < 1f ? BrandMark.EaseOutQuad(pulse) : 0f;
            }

            // Each element is let go at its own moment: the word, the rule, the
            // kicker, the reveal, the checks, and then the prompt (which is left
            // alone until the whole of the intro is done).
            float[] removeAt = { 0.65f, 0.95f, 1.05f, 1.3f, 1.5f, IntroLength };
            // A while, not an if, so a long frame lets go every class whose time has passed, in
            // order.
            while (_removed < PreClasses.Length && t >= removeAt[_removed])
            {
                string element = PreClasses[_removed];

                // The rows go out a little apart (StaggerChecks) instead of all
                // three in the same frame.
                if (element == "landing--pre-checks") StaggerChecks();

                _landing.RemoveFromClassList(element);
                _removed++;
            }

            // Once set, Animate is not called again. FinishIntro or Skip set it early.
            if (t >= TickLength) _introDone = true;
        }

        /// <summary>
        /// Give each row its own entrance delay, once, before they are allowed to
        /// move, and take the delay back off as soon as they have all arrived.
        ///
        /// Leaving it on would not stay harmless: transition-delay is part of the
        /// transition, so it would apply to every later thing that changes those
        /// properties.
        /// </summary>
        private void StaggerChecks()
        {
            for (int i = 0; i < _checkRows.Length; i++)
            {
                if (_checkRows[i] != null)
                {
                    // 80 ms between rows: 0, 80 and 160 ms.
                    const float STEP_MS = 80f;
                    TimeValue t = new TimeValue(i * STEP_MS, TimeUnit.Millisecond);
                    // The same delay is written for both entries.
                    _checkRows[i].style.transitionDelay = new StyleList<TimeValue>(new List<TimeValue> { t, t });
                }
            }
            // The last row starts at 160 ms, and 800 ms leaves room for its transition before the
            // delays are removed.
            const long LANDED_MS = 800;
            _landing.schedule.Execute(delegate
            {
                foreach (VisualElement row in _checkRows)
                    if (row != null) row.style.transitionDelay = StyleKeyword.Null;
            }).ExecuteLater(LANDED_MS);
        }

        private void Poll()
        {
            if (_version != null)
            {
                string line = LaunchChecks.VersionLine(Application.version, LaunchChecks.LatestVersion, LaunchChecks.DownloadAt);
                if (GameUpdater.DownloadingVersion != null)
                    line = "V" + Application.version + " · DOWNLOADING " + GameUpdater.DownloadingVersion.ToUpperInvariant()
                         + " · " + Mathf.RoundToInt((float)GameUpdater.Progress * 100f) + "%";
                else if (GameUpdater.ReadyVersion != null)
                    line = "V" + Application.version + " · " + GameUpdater.ReadyVersion.ToUpperInvariant() + " READY TO INSTALL";

                _version.text = line;
                _version.EnableInClassList("landing-version--update",
                    line.Contains(" IS OUT") || GameUpdater.DownloadingVersion != null || GameUpdater.ReadyVersion != null);
            }

            for (int i = 0; i < _checks.Length; i++)
            {
                if (_checks[i] == null || _values[i] == null) continue;
                CheckState state = _checks[i]();
                _values[i].text = state.Text;

                // The row's consequence, once it has something to say. Rows with
                // nothing to add keep a blank hint, and the cell takes no space.
                if (_hints[i] != null)
                {
                    _hints[i].text = state.Hint;
                    _hints[i].EnableInClassList("landing-check__hint--shown", state.Hint.Length > 0);
                }

                // Re-toned in place as the answer turns up: every tone class off,
                // then the current one on.
                if (_dots[i] != null)
                {
                    // Every tone class is removed first, so a row never carries two tones. The
                    // CheckState here is built only for its class name.
                    foreach (CheckTone t in (CheckTone[])Enum.GetValues(typeof(CheckTone)))
                        _dots[i].RemoveFromClassList(new CheckState(t, null).DotClass);
                    _dots[i].AddToClassList(state.DotClass);

                    // A row that has its answer stops pulsing, so the dim it was
                    // holding is cleared.
                    if (!state.Pending) _dots[i].RemoveFromClassList("check-dot--dim");
                }
            }
        }

        private static bool PointerHeld()
        {
            Mouse mouse = Mouse.current;
            return mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed);
        }

        private static bool AnyInput()
        {
            // Any key through the game's own controls, or a mouse button going
            // down this frame.
            if (GameControls.Pressed(GameAction.AnyKey)) return true;

            Mouse mouse = Mouse.current;
            // wasPressedThisFrame, not isPressed. A button held since before the guard does not
            // count.
            return mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame);
        }

    }

    /// <summary>One check row on the landing screen: the words, and how much of a go-ahead they are.</summary>
    public readonly struct CheckState
    {
        /// <summary>
        /// A null hint becomes empty, so callers can test Hint.Length without a null check.
        /// </summary>
        public CheckState(CheckTone tone, string text, string hint = null) { Tone = tone; Text = text; Hint = hint ?? string.Empty; }
        public CheckTone Tone { get; }
        public string Text { get; }
        /// <summary>
        /// What this means for this seat: "sign in to start your trial", and so on.
        /// Empty when there is nothing to add.
        /// </summary>
        public string Hint { get; }
        public bool Pending => Tone == CheckTone.Pending;
        /// <summary>
        /// The tone name in lower case, so Pending gives "check-dot--pending". Renaming a CheckTone
        /// member renames its class.
        /// </summary>
        public string DotClass => "check-dot--" + Tone.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// What the landing screen's checks are allowed to say, and the facts the
    /// online and version lines read.
    /// </summary>
    public static class LaunchChecks
    {
        /// <summary>
        /// Set back to "not asked yet" whenever the game starts.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            // Statics can outlive a play session when domain reload is off, so they are cleared at
            // subsystem registration.
            ServerReachable = null;
            LatestVersion = string.Empty;
            DownloadAt = string.Empty;
        }

        /// <summary>
        /// Whether the server answered. Null means the question has not been
        /// answered yet; false means it did not answer.
        /// </summary>
        public static bool? ServerReachable { get; set; }

        public static string LatestVersion { get; set; } = string.Empty;
        public static string DownloadAt { get; set; } = string.Empty;

        /// <summary>
        /// The line under the version on the landing screen.
        /// </summary>
        /// <remarks>
        /// The game's own version, and, when a newer one is out, that version and
        /// where to get it. An empty <paramref name="downloadAt"/> puts nothing after
        /// the newer version.
        /// </remarks>
        public static string VersionLine(string current, string latest, string downloadAt)
        {
            string line = "V" + (current ?? string.Empty).Trim();
            // Nothing is added unless latest is newer than current.
            if (!GameVersion.IsNewer(latest, current)) return line;

            // A leading v is dropped, so " v2.1 " reads "2.1 IS OUT".
            line += " · " + latest.Trim().TrimStart('v', 'V') + " IS OUT";
            string where = (downloadAt ?? string.Empty).Trim();
            // The scheme never makes it onto the screen.
            int gap = where.IndexOf("://", StringComparison.Ordinal);
            if (gap >= 0) where = where.Substring(gap + 3);
            return where.Length > 0 ? line + " · " + where.TrimEnd('/').ToUpperInvariant() : line;
        }

        /// <summary>
        /// Where the game can be downloaded from, or empty when there is no web
        /// address to point anyone at.
        ///
        /// The publisher's own website first, when it has one and it is switched on
        /// (<see cref="Cloud.SiteInfo.websiteEnabled"/>). Otherwise the latest
        /// build's address for the Windows build.
        /// </summary>
        public static string DownloadAddress(Cloud.SiteInfo site)
            => DownloadAddress(site, "win");

        /// <param name="platform">The build the landing screen is offering.</param>
        public static string DownloadAddress(Cloud.SiteInfo site, string platform)
        {
            if (site == null) return string.Empty;

            // Only an address that passes IsOpenableAddress gets "/download" appended, after any
            // trailing slash is removed.
            string home = IsOpenableAddress(site.publicUrl) ? site.publicUrl.Trim().TrimEnd('/') + "/download" : string.Empty;
            // The website wins only when it is both switched on and openable.
            if (site.websiteEnabled && home.Length > 0) return home;

            string direct = Cloud.SiteDownload.For(site, platform)?.url;
            // A direct address that fails the check falls back to home. home may be a disabled
            // website's page, or empty.
            return IsOpenableAddress(direct) ? direct.Trim() : home;
        }

        /// <summary>
        /// The version behind that same address for the given build.
        /// </summary>
        public static string LatestVersionFor(Cloud.SiteInfo site, string platform)
            => Cloud.SiteDownload.For(site, platform)?.version ?? string.Empty;

        /// <summary>The seat's own operating system, as the download list names it.</summary>
        public static string ThisPlatform
            => Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer ? "mac"
             : Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.LinuxEditor ? "linux"
             : "win";

        // An address worth offering as a link: https, or plain http only on a
        // loopback address, and never with credentials in it.
        public static bool IsOpenableAddress(string url)
            => Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out Uri uri)
               && string.IsNullOrEmpty(uri.UserInfo)
               && (uri.Scheme == Uri.UriSchemeHttps
                   || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

        public static CheckState Monitor(
            bool enabled,
            OpenConnectStatus status,
            string endpoint,
            bool mock,
            DirectLinkState? direct = null,
            string directName = "MEVO",
            string directDetail = null,
            int? battery = null,
            bool guide = false,
            string practiceKey = "SPACE")
        {
            CheckState state = MonitorState(enabled, status, endpoint, mock, direct, directName);
            string hint = MonitorHint(enabled, status, endpoint, direct, directName, directDetail, battery, guide);

            // With mock shots on and nothing connected, point at the practice key.
            if (hint.Length == 0 && mock && !guide && NothingConnected(enabled, status, direct))
                hint = PracticeHint(practiceKey);

            return new CheckState(state.Tone, state.Text, hint);
        }

        /// <summary>
        /// Where to look for the practice-shot key when there is no monitor talking.
        /// The key itself is a setting (SPACE by default).
        /// </summary>
        public static string PracticeHint(string practiceKey)
        {
            // Null or empty falls back to SPACE, matching the Monitor default.
            string key = string.IsNullOrEmpty(practiceKey) ? "SPACE" : practiceKey;
            return "No launch monitor yet? On the range, press " + key + " to hit a practice shot.";
        }

        private static bool NothingConnected(bool enabled, OpenConnectStatus status, DirectLinkState? direct)
        {
            // Open Connect off with no direct link counts as nothing connected.
            if (!enabled) return true;
            // This depends on the order of DirectLinkState. Connected and every later member count
            // as connected.
            if (direct.HasValue && direct.Value >= DirectLinkState.Ready) return false;
            return status == OpenConnectStatus.Listening || status == OpenConnectStatus.Listening;
        }

        /// <summary>
        /// The advice under the monitor row: what to join, what to close, and what
        /// is flat. The row's own words (<see cref="MonitorState"/>) say only how
        /// connected the monitor is.
        /// </summary>
        public static string MonitorHint(bool enabled, OpenConnectStatus status, string endpoint, DirectLinkState? direct, string directName, string directDetail, int? battery, bool guide)
        {
            if (!enabled)
                return guide ? "Choose your monitor under YOUR LAUNCH MONITOR, or turn on Open Connect." : string.Empty;

            if (direct.HasValue)
            {
                string device = SentenceName(directName);
                bool handshaking = direct.Value == DirectLinkState.Searching || direct.Value == DirectLinkState.SettingUp;

                // What the bridge wrote under it, when it said more than one of the
                // plain waiting lines.
                string said = (directDetail ?? string.Empty).Trim();
                // Only text that adds to the stock waiting lines is shown. The comparison is
                // exact, so a changed wording in the bridge shows up as a hint.
                if (handshaking && said.Length > 0 && !s_plainDetails.Contains(said))
                    return said;

                // A low battery, once the monitor has been found.
                if (direct.Value != DirectLinkState.Searching && BatteryWatch.IsLow(battery))
                    return "The " + device + "'s battery is at " + battery.Value + " percent. Charge it soon.";

                if (guide && direct.Value == DirectLinkState.Searching)
                {
                    // The cases match SentenceName's output, not the raw directName. An unknown
                    // name gets the Mevo advice.
                    switch (device)
                    {
                        case "R10": return "Pair the R10 in Windows, turn it on, and close the Garmin Golf app.";
                        case "Omni": return "Turn the Omni on, and close the Square Golf app on any phone or tablet.";
                        case "Nova": return "Turn the Nova on, and keep it on the same network as this computer.";
                        default: return "Close FS Golf, and join this computer to the Mevo's Wi-Fi.";
                    }
                }
                return string.Empty;
            }

            if (status == OpenConnectStatus.Listening)
                return guide ? "Waiting for your monitor's connector program. Point it at this computer, port " + Port(endpoint) + "." : string.Empty;
            if (status == OpenConnectStatus.Error)
                return "Another program is using port " + Port(endpoint) + ", GSPro for one. Close it, or change PORT.";
            return string.Empty;
        }

        private static string SentenceName(string directName)
        {
            switch (directName)
            {
                case "MEVO": return "Mevo";
                case "OMNI": return "Omni";
                case "R10": return "R10";
                case "NOVA": return "Nova";
                default: return "launch monitor";
            }
        }

        private static CheckState MonitorState(bool enabled, OpenConnectStatus status, string endpoint, bool mock, DirectLinkState? direct, string directName)
        {
            if (!enabled)
                return mock
                    ? new CheckState(CheckTone.Neutral, "MOCK SHOTS · KEYS 1–5")
                    : new CheckState(CheckTone.Warn, "OFF · TURN ON IN SETTINGS");

            if (direct.HasValue)
            {
                string name = string.IsNullOrEmpty(directName) ? "MONITOR" : directName;
                switch (direct.Value)
                {
                    case DirectLinkState.Ready: return new CheckState(CheckTone.Good, name + " READY");
                    case DirectLinkState.SettingUp: return new CheckState(CheckTone.Info, name + " · GETTING READY");
                    // Searching, or any other early state, is "looking" only while Open Connect
                    // has nothing better. Otherwise the break falls through to the status switch
                    // below.
                    default: if (status < OpenConnectStatus.Connected || status == OpenConnectStatus.Error) return new CheckState(CheckTone.Pending, "LOOKING FOR THE " + name); break;
                }
            }

            switch (status)
            {
                case OpenConnectStatus.Listening: return new CheckState(CheckTone.Pending, "LISTENING ON PORT " + Port(endpoint));
                case OpenConnectStatus.Connected: return new CheckState(CheckTone.Info, "CONNECTED");
                case OpenConnectStatus.MonitorReady: return new CheckState(CheckTone.Good, "READY");
                case OpenConnectStatus.BallDetected: return new CheckState(CheckTone.Good, "BALL DETECTED");
                case OpenConnectStatus.Error: return new CheckState(CheckTone.Error, "PORT " + Port(endpoint) + " IN USE · RETRYING");
                default: return new CheckState(CheckTone.Pending, "STARTING…");
            }
        }

        /// <summary>The port part of a host:port endpoint, or the whole of it when there is no colon.</summary>
        public static string Port(string endpoint)
        {
            if (string.IsNullOrEmpty(endpoint)) return string.Empty;
            // The last colon is used, so "[::1]:921" gives "921".
            int colon = endpoint.LastIndexOf(':');
            return colon < 0 ? endpoint : endpoint.Substring(colon + 1);
        }

        public static CheckState Online(bool configured, bool signedIn, string displayName, bool? reachable)
            => Online(configured, signedIn ? 1 : 0, displayName, reachable);

        /// <param name="signedIn">
        /// How many active players on this computer are signed in. 0 means nobody is,
        /// 1 names that player, and anything above 1 names the group instead.
        /// </param>
        public static CheckState Online(bool configured, int signedIn, string displayName, bool? reachable)
        {
            // Signed-in players outrank every server state, even an unreachable or unconfigured
            // one.
            if (signedIn > 1)
                return new CheckState(CheckTone.Good, signedIn + " PLAYERS SIGNED IN");
            if (signedIn == 1)
                return new CheckState(CheckTone.Good, "SIGNED IN AS " + (string.IsNullOrWhiteSpace(displayName) ? "YOU" : displayName.Trim().ToUpperInvariant()));
            if (!configured)
                return new CheckState(CheckTone.Neutral, "OFFLINE · NO SERVER SET");

            // Null from ServerReachable means not asked yet, so it pulses as pending rather than
            // warning.
            if (!reachable.HasValue) return new CheckState(CheckTone.Pending, "CHECKING SERVER…");
            return reachable.Value
                ? new CheckState(CheckTone.Good, "SERVER ONLINE · NOT SIGNED IN")
                : new CheckState(CheckTone.Warn, "SERVER NOT RESPONDING · OFFLINE PLAY");
        }

        /// <summary>
        /// The courses check, with what the licence makes of it (<see cref="GameLicense"/>).
        ///
        /// <paramref name="license"/> null, an open editor or a full licence keeps the
        /// plain two-argument sentence.
        /// </summary>
        public static CheckState Courses(int builtIn, int saved, Cloud.LicenseAccess license, bool editorOpen, System.DateTime nowUtc)
        {
            CheckState basic = Courses(builtIn, saved);
            // The editor being open bypasses the licence entirely.
            if (editorOpen || license == null || license.Kind == Cloud.LicenseKind.Owned) return basic;

            if (license.Kind == Cloud.LicenseKind.Trial)
                return new CheckState(basic.Tone, basic.Text + " · " + GameLicense.Words(license, nowUtc));

            // An unknown lock value keeps the explanation but says nothing about
            // what to do next.
            return license.Lock == Cloud.LicenseLock.NoLicense
                ? new CheckState(CheckTone.Warn, "RANGE ONLY · SIGN IN FOR A FREE 7-DAY TRIAL", "Sign in on the ACCOUNT screen to start your trial.")
                : license.Lock == Cloud.LicenseLock.TrialOver
                ? new CheckState(CheckTone.Warn, "TRIAL OVER · RANGE ONLY", "Buy Home Nine on the ACCOUNT screen to play every course again.")
                : new CheckState(CheckTone.Warn, "RANGE ONLY · LICENSE CHECK NEEDED", GameLicense.Reason(license));
        }

        /// <summary>
        /// How many courses the computer offers. A negative saved count means the
        /// folder cannot be read at all, which is said plainly rather than counted
        /// as zero.
        /// </summary>
        public static CheckState Courses(int builtIn, int saved)
        {
            // An unreadable folder drops the saved part and turns the tone Neutral, rather than
            // claiming "NONE SAVED YET".
            if (saved < 0) return new CheckState(CheckTone.Neutral, builtIn + " BUILT-IN");
            return new CheckState(CheckTone.Good, builtIn + " BUILT-IN · " + (saved == 0 ? "NONE SAVED YET" : saved + " SAVED"));
        }

        /// <summary>Saved courses in the given folder. -1 when it cannot be read.</summary>
        public static int CountSavedCourses(string folder)
        {
            try
            {
                // A folder that does not exist counts as 0 saved. Only an exception while reading
                // gives -1.
                return System.IO.Directory.Exists(folder) ? System.IO.Directory.GetFiles(folder, "*.course.json").Length : 0;
            }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Monitor details that only say the link is still waiting, compared exactly,
        /// so they are not shown as a hint of their own.
        /// </summary>
        private static readonly HashSet<string> s_plainDetails = new HashSet<string>
        {
            "Looking for the Mevo.",
            "Looking for the R10.",
            "Looking for the Omni.",
            "Looking for the Nova.",
            "Looking for the launch monitor.",
            "Starting the Bluetooth link.",
            "Connecting to the Mevo.",
            "Connected to the R10. Setting it up.",
            "Connected to the Omni. Setting it up.",
            "Waking the R10.",
        };
    }
}
