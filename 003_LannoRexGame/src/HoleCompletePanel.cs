/*
 * Shows a score card once a hole played outside any course is finished, and offers to replay it,
 * open the course screen or leave for the range. Events from the hole, and from the optional turns
 * object, arm a timer in unscaled time, and Update shows the card when that timer runs out.
 * Restarts and mulligans cancel the timer and hide the card. Every handler and button does nothing
 * unless Start found no CoursePlayer in the scene.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The line that closes a hole. Hole completion itself stays silent (RANGE-10): the simulation
    /// walks the ball in and stops, and the player does whatever they do next. This card is that
    /// player choice made explicit. It announces the score, then offers the same hole again, the
    /// course screen, or out to the range. It only acts on a hole played on its own, outside a course.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class HoleCompletePanel : MonoBehaviour
    {
        /// <summary>
        /// Show removes this USS class from the panel and Hide adds it back.
        /// </summary>
        const string HiddenClass = "scorecard--hidden";

        [SerializeField] HoleController hole;

        [Tooltip("With several players the card comes up when the last of them is in.")]
        [SerializeField] PlayerTurns turns;

        VisualElement _panel;
        VisualElement _rows;
        VisualElement _choices;
        Label _title;
        Label _subtitle;
        Label _total;
        Button _again;
        Button _course;
        Button _range;
        PauseMenu _menu;

        /// <summary>
        /// Stays false until Start runs, which comes after OnEnable, so any event that arrives
        /// before Start is ignored.
        /// </summary>
        bool _standsAlone; // no course begins holes: the hole finishes the round here

        [Tooltip("Seconds after the ball drops before the card comes up (the hole-out banner has the screen first).")]
        [SerializeField] float delaySeconds = 1.6f;
        /// <summary>
        /// The unscaled time at which Update shows the card, or a negative value when nothing is
        /// pending. Unscaled time keeps the delay running even while Time.timeScale is zero.
        /// </summary>
        float _showAt = -1f;

        public bool IsShown { get; private set; }

        void OnEnable()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            _panel = root?.Q<VisualElement>("scorecard");
            // An early return leaves every element null and subscribes to nothing, and Update then
            // exits at once because _panel is null.
            if (_panel == null || hole == null)
                return;

            _title = root.Q<Label>("scorecard-title");
            _subtitle = root.Q<Label>("scorecard-subtitle");
            _rows = root.Q<VisualElement>("scorecard-rows");
            _total = root.Q<Label>("scorecard-total");
            _again = root.Q<Button>("scorecard-next");
            _choices = root.Q<VisualElement>("scorecard-choices");
            _course = root.Q<Button>("scorecard-course");
            _range = root.Q<Button>("scorecard-range");
            // The PauseMenu is taken from this same GameObject; without one, the course and range
            // buttons do nothing.
            _menu = GetComponent<PauseMenu>();

            if (_again != null)
                _again.clicked += PlayAgain;
            if (_course != null)
                _course.clicked += PlayACourse;
            if (_range != null)
                _range.clicked += GoToRange;

            hole.StateChanged += HandleHoleState;
            hole.Restarted += Hide;
            if (turns != null)
            {
                // With turns wired, this event arms the card; HandleHoleState arms it only when
                // turns is null.
                turns.EveryoneHoledOut += HandleEveryoneIn;
                turns.MulliganTaken += Hide;
            }
        }

        void OnDisable()
        {
            if (_again != null)
                _again.clicked -= PlayAgain;
            if (_course != null)
                _course.clicked -= PlayACourse;
            if (_range != null)
                _range.clicked -= GoToRange;
            if (hole != null)
            {
                hole.StateChanged -= HandleHoleState;
                hole.Restarted -= Hide;
            }
            if (turns != null)
            {
                turns.EveryoneHoledOut -= HandleEveryoneIn;
                turns.MulliganTaken -= Hide;
            }
        }

        void Start()
        {
            _standsAlone = FindFirstObjectByType<CoursePlayer>() == null;
        }

        void Update()
        {
            if (!_standsAlone || _panel == null)
                return;

            // Example: the ball drops at unscaled time 10.0 with the default delay, so _showAt is
            // 11.6. The first frame at or after 11.6 clears the timer and calls Show.
            if (_showAt >= 0f && Time.unscaledTime >= _showAt)
            {
                _showAt = -1f;
                Show();
            }

            // Confirm replays the hole only while the card is up and no hotkey block or cinematic
            // is active. The frame is stamped into GameInput before the replay starts.
            if (IsShown && !GameInput.HotkeysBlocked && !GameInput.CinematicActive
                && GameControls.Pressed(GameAction.Confirm))
            {
                GameInput.KeysTakenAtFrame = Time.frameCount;
                PlayAgain();
            }
        }

        void HandleEveryoneIn()
        {
            // Mathf.Max turns a negative delay from the inspector into zero, so the card comes up
            // on the next frame.
            if (_standsAlone)
                _showAt = Time.unscaledTime + Mathf.Max(0f, delaySeconds);
        }

        void HandleHoleState()
        {
            if (!_standsAlone)
                return;
            // The IsShown and _showAt checks keep repeated StateChanged calls from re-arming or
            // pushing back a timer that is already set.
            if (hole.IsHoledOut && turns == null && !IsShown && _showAt < 0f)
            {
                _showAt = Time.unscaledTime + Mathf.Max(0f, delaySeconds);
                return;
            }
            if (!hole.IsHoledOut && (turns == null || !turns.AllHoledOut))
                Hide();
        }

        void Show()
        {
            // The state is checked again because the hole can be restarted while the delay runs.
            if (hole == null || (!hole.IsHoledOut && (turns == null || !turns.AllHoledOut)))
                return;

            int players = turns != null ? turns.PlayerCount : 1;
            if (players > 1)
            {
                var scores = new List<string>();
                for (int i = 0; i < players; i++)
                    scores.Add(turns.NameOf(i).ToUpperInvariant() + " " + turns.StateOf(i).Strokes);

                Set(_title, "HOLE COMPLETE");
                Set(_subtitle, "PAR " + hole.Par + "   ·   " + string.Join("   ·   ", scores));
            }
            else
            {
                // Example: hole 3, par 4, holed in 1 gives the subtitle "HOLE 3 · PAR 4 · 1
                // STROKE", with the title taken from ScoreName.
                Set(_title, HoleController.ScoreName(hole.Strokes, hole.Par).ToUpperInvariant());
                Set(_subtitle, "HOLE " + hole.HoleNumber + "   ·   PAR " + hole.Par + "   ·   "
                               + hole.Strokes + (hole.Strokes == 1 ? " STROKE" : " STROKES"));
            }
            // The rows are cleared, since a single hole has no table of per-hole scores.
            _rows?.Clear();
            Set(_total, "THIS IS A SINGLE HOLE. PLAY A COURSE FOR A FULL ROUND.");
            if (_again != null)
            {
                _again.style.display = DisplayStyle.Flex;
                _again.text = KeyCaps.Tagged("PLAY IT AGAIN", GameAction.Confirm);
            }
            if (_choices != null)
                _choices.style.display = DisplayStyle.Flex;

            IsShown = true;
            _panel.RemoveFromClassList(HiddenClass);
        }

        void Hide()
        {
            // The timer is cleared before the IsShown check, so a restart during the delay cancels
            // a card that has not appeared yet.
            _showAt = -1f;
            if (!IsShown || _panel == null)
                return;

            IsShown = false;
            _panel.AddToClassList(HiddenClass);
            if (_choices != null)
                _choices.style.display = DisplayStyle.None;
        }

        void PlayAgain()
        {
            if (!_standsAlone || !IsShown)
                return;
            // Hide runs before Restart so the card and any pending timer are gone before the hole
            // starts over.
            Hide();
            hole.Restart();
        }

        void PlayACourse()
        {
            if (_standsAlone && IsShown && _menu != null)
                _menu.OpenCourseScreen();
        }

        void GoToRange()
        {
            if (_standsAlone && IsShown && _menu != null)
                _menu.ReturnToActivities();
        }

        /// <summary>
        /// Any label may be missing from the document, so a null label is skipped.
        /// </summary>
        static void Set(Label label, string text)
        {
            if (label != null)
                label.text = text;
        }
    }
}
