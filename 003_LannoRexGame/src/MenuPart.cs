using System;
using UnityEngine.UIElements;

namespace LannoRex.Game
{
    /// <summary>
    /// Base for one pause menu part. Button wiring, selection, visibility and the message line are
    /// here once, and each part only keeps what is its own.
    /// </summary>
    internal abstract class MenuPart
    {
        // Toggling this class on an element marks it as selected.
        protected const string SelectedClass = "type-button--selected";

        protected MenuPart(PauseMenuContext menu) { Menu = menu; }

        protected PauseMenuContext Menu { get; }
        protected LannoRexApp App { get { return Menu.App; } }
        protected CloudService Cloud { get { return Menu.Cloud; } }

        // Each control may be missing from the UI, so the null check is the normal path,
        // not a corner case.
        internal static void Bind(VisualElement root, string buttonName, Action action)
        {
            // Root must not be null; only the found button may be missing. A missing name binds
            // nothing and raises no error.
            Bind(root.Q<Button>(buttonName), action);
        }

        internal static void Bind(Button button, Action action)
        {
            // Each call adds one more handler, so binding the same button twice runs the action
            // twice per click.
            if (button != null) { button.clicked += action; }
        }

        internal static void Select(Button button, bool selected)
        {
            if (button != null) { button.EnableInClassList(SelectedClass, selected); }
        }

        internal static void SetVisible(VisualElement element, bool visible)
        {
            // None removes the element from layout, not just from sight, so its space closes up.
            if (element != null) { element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None; }
        }

        // Good and not-good each turn on their own class, and null leaves the line neutral.
        internal static void SetNote(Label note, string text, bool? good = null)
        {
            if (note == null) { return; }
            note.text = text;
            // Both classes are set on every call, so a line never keeps the state of an earlier
            // note.
            note.EnableInClassList("setting-note--good", good == true);
            note.EnableInClassList("setting-note--bad", good == false);
        }
    }
}
