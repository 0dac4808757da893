using System;
using System.Collections.Generic;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    // What the Course menu can reach, gathered in one place instead of being handed to every
    // piece of it separately: the app itself, the scene the finished course is opened in, the
    // overlay that is being shown (and whether it is), and the table of courses.
    internal sealed class CourseMenuContext
    {
        // The class that hides the overlay.
        public const string HiddenClass = "menu-overlay--hidden";

        // The buttons share one look; which of them is on is the group's, not the button's.
        public const string SelectedClass = "type-button--selected";

        // Which course is loaded, among the rows the player can pick.
        public const string RowSelectedClass = "course-row--selected";

        /// <summary>
        /// Each is a delegate so that the menu always sees the current app, scene, overlay and open
        /// state, not the values present when the context was built.
        /// </summary>
        private readonly Func<LannoRexApp> _app;
        private readonly Func<String> _courseSceneName;
        private readonly Func<VisualElement> _overlay;
        private readonly Func<Boolean> _isOpen;
        private readonly Action _close;

        // Which buttons ARE the groups, as opposed to the ones that only run an action.
        private readonly Dictionary<String, Button[]> _groups = new Dictionary<String, Button[]>();

        public CourseMenuContext(
            MonoBehaviour host,
            Func<LannoRexApp> app,
            Func<String> courseSceneName,
            Func<VisualElement> overlay,
            Func<Boolean> isOpen,
            Action close)
        {
            Host = host;
            _app = app;
            _courseSceneName = courseSceneName;
            _overlay = overlay;
            _isOpen = isOpen;
            _close = close;
        }

        // The monobehaviour that owns the document - source of GetComponent<HudLayout>().
        public MonoBehaviour Host { get; }

        // Each of these is read when asked for, not captured once.
        public LannoRexApp App => _app();
        public String CourseSceneName => _courseSceneName();
        public VisualElement Overlay => _overlay();
        public Boolean IsOpen => _isOpen();
        public DistanceUnit Units =>
            App != null && App.Settings != null ? App.Settings.units : DistanceUnit.Yards;

        // Set while a course is being loaded; clicks and slider changes are ignored meanwhile.
        public Boolean Loading { get; set; }

        // The table of courses; null until it is set.
        public CloudCourseLibrary Library { get; set; }

        public void Close() => _close();

        // Selects a tab of the course columns layout.
        public void SelectWorkspaceTab(Int32 tab)
        {
            // Nothing happens when the host has no HudLayout.
            Host.GetComponent<HudLayout>()?.SelectWorkspaceTab("course-columns", tab);
        }

        // A column of Type buttons.
        public void Group(VisualElement root, String key, String[] names, Action<Int32> chosen)
        {
            Button[] buttons = new Button[names.Length];
            for (Int32 i = 0; i < names.Length; i++)
            {
                // The loop variable is copied so that each click handler keeps its own index
                // rather than the final value of i.
                Int32 index = i;
                // A missing button leaves a null slot, so indices still match the positions in
                // names and Select skips it.
                buttons[i] = root.Q<Button>(names[i]);
                if (buttons[i] != null)
                {
                    buttons[i].clicked += () =>
                    {
                        // Clicks during a load neither change the highlight nor run the choice.
                        if (!Loading)
                        {
                            Select(key, index);
                            chosen(index);
                        }
                    };
                }
            }

            // A second Group call with the same key replaces the earlier buttons, though their
            // click handlers stay attached.
            _groups[key] = buttons;
        }

        public void Select(String key, Int32 index)
        {
            // An unknown key is ignored, so Select may be called before the group is built.
            if (!_groups.TryGetValue(key, out Button[] buttons))
            {
                return;
            }

            for (Int32 i = 0; i < buttons.Length; i++)
            {
                // Only the button at index is marked; an index outside the range clears every
                // button.
                buttons[i]?.EnableInClassList(SelectedClass, i == index);
            }
        }

        public void Click(VisualElement root, String name, Action action)
        {
            Button button = root.Q<Button>(name);
            if (button != null)
            {
                // Unlike Group buttons, these actions run even while Loading is set.
                button.clicked += action;
            }
        }

        public void Bind(Slider slider, Action<Single> changed)
        {
            if (slider != null)
            {
                slider.RegisterValueChangedCallback(change =>
                {
                    // Changes made during a load are dropped, not queued for later.
                    if (!Loading)
                    {
                        changed(change.newValue);
                    }
                });
            }
        }

        // Course names come from outside the game, so they are shown as text and never parsed.
        public static void PlainText(params TextElement[] labels)
        {
            foreach (TextElement label in labels)
            {
                if (label != null)
                {
                    label.enableRichText = false;
                }
            }
        }
    }
}
