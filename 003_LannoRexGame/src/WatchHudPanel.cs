/*
 * Shows the watch panel only while the scene's CoursePlayer has a Watcher, filling its labels from
 * that runner's lines. Bind finds the named elements, drops any subscription and refreshes. Each
 * Update compares the current Watcher with the one it follows, moves the Changed subscription on a
 * swap, and redraws only when marked dirty. The CoursePlayer is searched for once and cached until
 * Disable clears the cache.
 */
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// The score-and-hole card on screen while you watch a remote game.
    /// </summary>
    internal sealed class WatchHudPanel
    {
        private const string WatchingClass = "hud--watching";

        private VisualElement _hudRoot, _panel;
        private Label _title, _where, _shot, _score, _hint;
        private CoursePlayer _course;
        /// <summary>
        /// Keeps a missing CoursePlayer from being searched for again until Bind or Disable resets
        /// this.
        /// </summary>
        private bool _lookedForCourse;
        private RoundWatchRunner _runner;
        /// <summary>
        /// Set by the runner's Changed event or a runner swap; Update clears it before refreshing.
        /// </summary>
        private bool _dirty;

        public bool IsShowing => _panel != null && _panel.style.display == DisplayStyle.Flex;

        public void Bind(VisualElement root)
        {
            _hudRoot = root.Q<VisualElement>("hud-root");
            _panel = root.Q<VisualElement>("watch-panel");
            // Without the watch panel, Update and Refresh return at once.
            if (_panel == null) return;

            _title = root.Q<Label>("watch-title");
            if (_title != null) _title.enableRichText = false;
            _where = root.Q<Label>("watch-where");
            _shot = root.Q<Label>("watch-shot");
            _score = root.Q<Label>("watch-score");
            _hint = root.Q<Label>("watch-hint");
            _panel.style.display = DisplayStyle.None;
            // Leaves _runner null, so the next Update treats any Watcher as new and subscribes.
            Listen(null);
            _lookedForCourse = false;
            Refresh();
        }

        public void Disable()
        {
            Listen(null);
            _course = null;
            _lookedForCourse = false;
        }

        public void Update()
        {
            if (_panel == null) return;
            var now = RunnerHere;
            if (now != _runner)
            {
                Listen(now);
                _dirty = true;
            }
            if (_dirty)
            {
                _dirty = false;
                Refresh();
            }
        }

        private RoundWatchRunner RunnerHere
        {
            get
            {
                if (!_lookedForCourse)
                {
                    _course = Object.FindFirstObjectByType<CoursePlayer>();
                    _lookedForCourse = true;
                }
                // The Watcher is read on each call, so a new runner on the same CoursePlayer is
                // still noticed.
                return _course != null ? _course.Watcher : null;
            }
        }

        private void Listen(RoundWatchRunner runner)
        {
            // Unhooking first keeps at most one runner wired to MarkDirty.
            if (_runner != null) _runner.Changed -= MarkDirty;
            _runner = runner;
            if (_runner != null) _runner.Changed += MarkDirty;
        }

        private void MarkDirty() => _dirty = true;

        private void Refresh()
        {
            if (_panel == null) return;
            var runner = _runner;
            bool on = runner != null;
            _panel.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            _hudRoot?.EnableInClassList(WatchingClass, on);
            if (!on) return;
            Set(_title, runner.TitleLine);
            Set(_where, runner.WhereLine);
            Set(_shot, runner.ShotLine);
            Set(_score, runner.ScoreLine);
            Set(_hint, runner.KeysLine);
        }

        private static void Set(Label label, string text)
        {
            if (label == null) return;
            label.text = text ?? string.Empty;
            // Null text becomes empty, and null or empty text hides the label.
            label.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
        }
    }
}
