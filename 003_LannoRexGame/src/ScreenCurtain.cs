using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    // The screen going dark around a change of hole.
    public static class ScreenCurtain
    {
        public const float CloseSeconds = 0.3f;
        public const float FadeSeconds = 0.2f;

        // How many frames after the load the curtain is brought back to the
        // front of the new scene's hud.
        public const int FramesBehind = 3;

        // How long the curtain may stay closed without being kept closed
        // before it is lifted regardless.
        public const float LongestClosedSeconds = 20f;

        private const string HudName = "hud-root";
        private const string CurtainName = "screen-curtain";

        private const string ShownClass = "screen-curtain--shown";
        private const string TroubleName = "screen-trouble";

        // The holder is one for the whole game.
        private static Runner s_runner;

        // What is shown while the load goes on, so the curtain can be raised
        // again over the scene that arrives.
        private static string s_over;
        private static string s_title;
        private static string s_detail;

        // When the curtain was last raised or last renewed.
        private static float s_keptAt;

        // How many loads have been begun.  The coroutine remembers the number
        // it was started with, so a load that has since been superseded opens
        // nothing when it arrives.
        private static int s_loads;

        // A notice for the screen that is about to be drawn, shown once the
        // load has ended and cleared as it is taken.
        private static Notice s_onArrival;

        // The notice raised over the scene that is already being shown, and
        // the element that holds it.
        private static Notice s_trouble;
        private static VisualElement s_troubleCard;

        public static bool IsClosed => GameInput.CurtainClosed;

        public static int LoadsBegun => s_loads;

        // The card's line for a hole: its par and, once the hole has a
        // length, that length.
        public static string HoleDetail(int par, double lengthMeters, DistanceUnit unit)
        {
            string text = "PAR " + par.ToString(CultureInfo.InvariantCulture);
            if (lengthMeters >= 1.0)
            {
                text += "   ·   " + UnitFormat.Distance(lengthMeters, unit, 0);
            }
            return text;
        }

        // Raise the curtain.
        //
        // atOnce shows it at full straight away rather than fading it in.
        //
        // Reports whether there was a hud to raise it over.
        public static bool Close(string over, string title, string detail,
            bool atOnce = false)
        {
            VisualElement curtain = Curtain(true, out bool made);
            if (curtain == null)
            {
                return false;
            }

            Set(curtain, "screen-curtain-over", over);
            Set(curtain, "screen-curtain-title", title);
            Set(curtain, "screen-curtain-detail", detail);

            // Stops the buttons beneath it answering.
            curtain.pickingMode = PickingMode.Position;
            curtain.BringToFront();

            if (!GameInput.CurtainClosed)
            {
                // Only the first close of a covered stretch starts the clock, so a re-raise over
                // the arriving scene does not restart the count the log reports.
                s_coveredSince = Time.realtimeSinceStartup;
            }

            GameInput.CurtainClosed = true;
            KeepClosed();

            // Outside play there is nothing to hold this for.
            if (Application.isPlaying)
            {
                RunnerNow();
            }

            if (atOnce)
            {
                // Inline opacity overrides the class fade at once; Open clears it again so the
                // next fade works.
                curtain.style.opacity = 1f;
                curtain.AddToClassList(ShownClass);
            }
            else if (made)
            {
                // A moment later, so a curtain that was only just made fades in.
                curtain.schedule.Execute(() =>
                {
                    if (GameInput.CurtainClosed)
                    {
                        curtain.AddToClassList(ShownClass);
                    }
                }).StartingIn(60);
            }
            else
            {
                curtain.AddToClassList(ShownClass);
            }
            return true;
        }

        // Makes the layer ahead of time, so it is there before the first
        // Close().
        public static void Prepare(VisualElement root)
        {
            VisualElement hud = root?.Q<VisualElement>(HudName);
            if (hud != null && hud.Q<VisualElement>(CurtainName) == null)
            {
                Make(hud);
            }
        }

        // Renews the moment from which the curtain is counted as closed.
        public static void KeepClosed()
        {
            s_keptAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Strictly greater, so at exactly 20 s after the last renewal the curtain still stays
        /// closed.
        /// </summary>
        public static bool ClosedTooLong(float keptAt, float now)
        {
            return now - keptAt > LongestClosedSeconds;
        }

        // Lift it.
        public static void Open()
        {
            if (GameInput.CurtainClosed && s_coveredSince >= 0f)
            {
                GolfLog.Info("Scene", string.Format(CultureInfo.InvariantCulture,
                    "The screen was covered for {0:N0} ms, fades included.",
                    (Time.realtimeSinceStartup - s_coveredSince + FadeSeconds) * 1000f));
            }

            // -1 marks that no covered stretch is being timed, so a second Open logs nothing.
            s_coveredSince = -1f;

            GameInput.CurtainClosed = false;
            VisualElement curtain = Curtain(false, out _);
            if (curtain == null)
            {
                return;
            }

            // The inline opacity set by an at-once close is cleared, or the curtain would stay
            // fully opaque after lifting.
            curtain.style.opacity = StyleKeyword.Null;
            curtain.RemoveFromClassList(ShownClass);
            curtain.pickingMode = PickingMode.Ignore;
        }

        // Close, then load.
        //
        // Outside play, or where there is no curtain to close, the scene is
        // loaded straight away.
        public static void Load(string sceneName, string over, string title, string detail)
        {
            // Close is tried only in play, and where it finds no hud the scene is loaded with no
            // cover and no coroutine.
            if (!Application.isPlaying || !Close(over, title, detail))
            {
                SceneManager.LoadScene(sceneName);
                return;
            }

            s_over = over;
            s_title = title;
            s_detail = detail;

            // A notice over the scene that is leaving has nothing to answer
            // it once the scene is gone.
            HideTrouble();

            // The load number is bumped before the coroutine starts, so the coroutine carries the
            // number it must still match.
            Run(LoadBehind(sceneName, ++s_loads));
        }

        // A notice to be shown once the next load has arrived.
        public static void ShowOnArrival(string title, string message,
            string button, Action onButton)
        {
            s_onArrival = new Notice { Title = title, Message = message, Primary = button, OnPrimary = onButton };
        }

        internal static Coroutine Run(IEnumerator routine)
        {
            return RunnerNow().StartCoroutine(routine);
        }

        // Waits for the curtain to close, loads the scene behind it, keeps it
        // on top of the new scene for a few frames and then lifts it.
        private static IEnumerator LoadBehind(string sceneName, int load)
        {
            yield return new WaitForSecondsRealtime(CloseSeconds);

            // Checked before anything is loaded, so a load begun during the 0.3 s close wins and
            // the earlier one neither loads its scene nor takes the arrival notice.
            if (load != s_loads)
            {
                // A later load has taken over; it opens the curtain.
                yield break;
            }

            // Taken now, not at the end, so a notice queued while this scene loads waits for the
            // next load rather than being shown over this one.
            Notice notice = s_onArrival;
            s_onArrival = null;

            CoursePlayer.PlanFirstHoleAhead();

            var watch = Stopwatch.StartNew();
            double arrived = -1.0;
            void OnSceneLoaded(Scene scene, LoadSceneMode mode)
            {
                // Stays -1 if the scene never reports arriving, and that -1 is what the log then
                // prints.
                arrived = watch.Elapsed.TotalMilliseconds;

                // Raised again over the scene that arrived.
                Close(s_over, s_title, s_detail, true);
            }

            SceneManager.sceneLoaded += OnSceneLoaded;
            try
            {
                SceneManager.LoadScene(sceneName);

                KeepClosed();

                // The new scene's makers may add to the hud after it arrives,
                // so the curtain is brought to the front each frame.
                for (int frame = 0; frame < FramesBehind; frame++)
                {
                    yield return null;

                    ScreenCurtain.Curtain(false, out _)?.BringToFront();
                }
            }
            finally
            {
                // Unhooked even when the coroutine is stopped early, so a dead handler never
                // raises the curtain over a later scene.
                SceneManager.sceneLoaded -= OnSceneLoaded;
                CoursePlayer.DropFirstHoleAhead();
            }

            // Checked again after the frames behind, because a load begun in those frames owns the
            // curtain and this one must not lift it.
            if (load != s_loads)
            {
                yield break;
            }

            Open();

            GolfLog.Info("Scene", string.Format(CultureInfo.InvariantCulture,
                "{0} loaded in {1} ms; it had arrived after {2} ms.",
                sceneName, HolePlanTimer.Milliseconds(watch.Elapsed.TotalMilliseconds),
                HolePlanTimer.Milliseconds(arrived)));

            if (notice != null)
            {
                ShowTrouble(notice.Title, notice.Message, notice.Primary,
                    notice.OnPrimary);
            }
        }

        public static bool TroubleShowing => s_troubleCard != null
            && s_troubleCard.panel != null && s_trouble != null;

        // Raises a notice over whatever the hud is showing.
        public static bool ShowTrouble(string title, string message,
            string primary, Action onPrimary, string secondary = null,
            Action onSecondary = null)
        {
            VisualElement hud = Hud();
            return hud != null && ShowTrouble(hud, title, message, primary,
                onPrimary, secondary, onSecondary);
        }

        public static bool ShowTrouble(VisualElement hud, string title, string message,
            string primary, Action onPrimary, string secondary = null,
            Action onSecondary = null)
        {
            if (hud == null)
            {
                return false;
            }

            // One card per hud is reused; a hud that arrives with a new scene gets its own.
            VisualElement card = hud.Q<VisualElement>(TroubleName) ?? MakeTrouble(hud);
            s_troubleCard = card;
            s_trouble = new Notice
            {
                Title = title, Message = message, Primary = primary,
                OnPrimary = onPrimary, Secondary = secondary, OnSecondary = onSecondary
            };

            card.Q<Label>("screen-trouble-title").text = (title ?? string.Empty).Trim().ToUpperInvariant();
            card.Q<Label>("screen-trouble-message").text = message ?? string.Empty;
            Button first = card.Q<Button>("screen-trouble-primary");
            Button second = card.Q<Button>("screen-trouble-secondary");
            first.text = primary ?? string.Empty;
            first.style.display = string.IsNullOrEmpty(primary) ? DisplayStyle.None : DisplayStyle.Flex;
            second.text = secondary ?? string.Empty;
            second.style.display = string.IsNullOrEmpty(secondary) ? DisplayStyle.None : DisplayStyle.Flex;

            card.style.display = DisplayStyle.Flex;
            card.BringToFront();
            // Focus waits one frame, so the display change is resolved first, and it is skipped if
            // the notice was hidden meanwhile or has no primary button.
            first.schedule.Execute(() =>
            {
                if (TroubleShowing && first.resolvedStyle.display == DisplayStyle.Flex)
                {
                    first.Focus();
                }
            }).ExecuteLater(16);
            return true;
        }

        public static void HideTrouble()
        {
            s_trouble = null;
            if (s_troubleCard != null)
            {
                s_troubleCard.style.display = DisplayStyle.None;
                // Focus is dropped from a hidden card so keys do not still reach its buttons.
                if (s_troubleCard.panel?.focusController?.focusedElement is VisualElement { } focused
                    && s_troubleCard.Contains(focused))
                {
                    focused.Blur();
                }
            }
        }

        private static void Press(bool primary)
        {
            // The notice is cleared before its action runs, so an action that raises a new notice
            // is not hidden straight after.
            Notice current = s_trouble;
            HideTrouble();
            Action action = current == null ? null : primary ? current.OnPrimary : current.OnSecondary;
            if (action == null)
            {
                return;
            }
            action();
        }

        private static VisualElement MakeTrouble(VisualElement hud)
        {
            VisualElement scrim = new VisualElement { name = TroubleName, pickingMode = PickingMode.Position };
            scrim.AddToClassList("scorecard");
            scrim.style.display = DisplayStyle.None;

            VisualElement card = new VisualElement { name = "screen-trouble-card" };
            card.AddToClassList("scorecard-card");
            card.style.maxWidth = 680;
            var title = new Label { name = "screen-trouble-title", pickingMode = PickingMode.Ignore };
            title.AddToClassList("scorecard-title");
            title.style.whiteSpace = WhiteSpace.Normal;
            title.style.unityTextAlign = TextAnchor.MiddleCenter;

            var message = new Label { name = "screen-trouble-message", pickingMode = PickingMode.Ignore };
            message.AddToClassList("scorecard-subtitle");
            message.style.whiteSpace = WhiteSpace.Normal;
            message.style.unityTextAlign = TextAnchor.MiddleCenter;
            message.style.letterSpacing = 0.6f;
            message.style.fontSize = 15;

            VisualElement buttons = new VisualElement { name = "screen-trouble-choices" };
            buttons.AddToClassList("scorecard-choices");
            buttons.style.display = DisplayStyle.Flex;
            var yes = new Button(() => Press(true)) { name = "screen-trouble-primary" };
            yes.AddToClassList("menu-button");
            yes.AddToClassList("menu-button--primary");
            yes.AddToClassList("scorecard-choice");
            var no = new Button(() => Press(false)) { name = "screen-trouble-secondary" };
            no.AddToClassList("menu-button");
            no.AddToClassList("scorecard-choice");
            buttons.Add(yes);
            buttons.Add(no);

            card.Add(title);
            card.Add(message);
            card.Add(buttons);
            scrim.Add(card);
            hud.Add(scrim);
            return scrim;
        }

        private static VisualElement Hud()
        {
            // The first active document whose root has a hud is used; with more than one, which is
            // found first is not fixed.
            foreach (UIDocument document in UnityEngine.Object.FindObjectsByType<UIDocument>(
                FindObjectsSortMode.None)
            )
            {
                VisualElement root = document != null && document.isActiveAndEnabled ? document.rootVisualElement : null;
                VisualElement hud = root?.Q<VisualElement>(HudName);
                if (hud != null)
                {
                    return hud;
                }
            }

            return null;
        }

        private static VisualElement Curtain(bool make, out bool made)
        {
            made = false;
            VisualElement hud = Hud();
            if (hud == null)
            {
                return null;
            }

            VisualElement curtain = hud.Q<VisualElement>(CurtainName);
            // With make false a missing curtain is never created, so Open and the front-bringing
            // do not build one.
            if (curtain != null || !make)
            {
                return curtain;
            }

            made = true;
            return Make(hud);
        }

        private static VisualElement Make(VisualElement hud)
        {
            VisualElement curtain = new VisualElement { name = CurtainName, pickingMode = PickingMode.Ignore };

            curtain.AddToClassList(CurtainName);

            // Three labels, each hidden while there is nothing to say.
            curtain.Add(Line("screen-curtain-over"));
            curtain.Add(Line("screen-curtain-title"));
            curtain.Add(Line("screen-curtain-detail"));
            hud.Add(curtain);
            return curtain;
        }

        private static Label Line(string name)
        {
            Label label = new Label { name = name, pickingMode = PickingMode.Ignore };
            label.AddToClassList(name);
            return label;
        }

        private static void Set(VisualElement curtain, string name, string text)
        {
            Label label = curtain.Q<Label>(name);
            if (label == null)
            {
                return;
            }

            label.text = (text ?? string.Empty).Trim().ToUpperInvariant();
            label.style.display = label.text.Length > 0
                ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private static Runner RunnerNow()
        {
            if (s_runner == null)
            {
                // Kept across loads, since it runs the coroutine that outlives the scene being
                // replaced.
                GameObject holder = new GameObject("Screen Curtain");
                UnityEngine.Object.DontDestroyOnLoad(holder);
                s_runner = holder.AddComponent<Runner>();
            }

            return s_runner;
        }

        private sealed class Notice
        {
            public string Title;
            public string Message;
            public string Primary;
            public string Secondary;
            public Action OnPrimary;
            public Action OnSecondary;
        }

        private static float s_coveredSince = -1f;

        private sealed class Runner : MonoBehaviour
        {
            private void Update()
            {
                // Lifts a curtain left closed with nothing renewing it, so a stalled load cannot
                // hide the game for good.
                if (!GameInput.CurtainClosed || !ScreenCurtain.ClosedTooLong(
                    s_keptAt, Time.realtimeSinceStartup))
                {
                    return;
                }

                GolfLog.Warn("Scene", "The screen was covered for more than "
                    + LongestClosedSeconds.ToString("F0", CultureInfo.InvariantCulture)
                    + " seconds with nothing being made behind it, so it is uncovered.");
                ScreenCurtain.Open();
            }

            private void OnDestroy()
            {
                // A curtain flag left set with no runner to lift it would hold input closed for
                // good.
                GameInput.CurtainClosed = false;
            }
        }

        // Resets the notices on a fresh start.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ForgetOnStart()
        {
            s_onArrival = null;
            s_trouble = null;
            s_troubleCard = null;
        }
    }
}
