// Part of the stand-in for the Unity engine: what a panel would show, as text (for a host without a screen).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    /// <summary>Writes the shown elements beneath a root that carry text or a value, one a line, indented
    /// under the shown elements above them (not hidden, not see-through): a button as [TEXT] #name .state--classes,
    /// a field as its label and its value in angle brackets.</summary>
    public static class VisibleTree
    {
        public static string Print(VisualElement root)
        {
            var text = new StringBuilder();
            if (root != null) Walk(root, 0, text);
            return text.ToString();
        }

        static void Walk(VisualElement element, int depth, StringBuilder text)
        {
            if (element.resolvedStyle.display == DisplayStyle.None || element.resolvedStyle.opacity <= 0f) return;
            string line = element.resolvedStyle.visibility == Visibility.Visible ? LineOf(element) : null;
            if (line != null) text.Append(' ', depth * 2).AppendLine(line);
            if (element is IValueField) return;
            if (element is Foldout foldout) element = foldout.contentContainer;
            foreach (var child in element.hierarchy.Children()) Walk(child, line != null ? depth + 1 : depth, text);
        }

        static string LineOf(VisualElement element)
        {
            string id = string.IsNullOrEmpty(element.name) ? "" : " #" + element.name;
            string off = element.enabledInHierarchy ? "" : " (disabled)";
            switch (element)
            {
                case Button button: return "[" + Shown(button) + "]" + id + States(button) + off;
                case TextElement label: return string.IsNullOrEmpty(label.text) ? null : Shown(label);
                case Toggle toggle: return (toggle.value ? "[x] " : "[ ] ") + (toggle.label + " " + toggle.text).Trim() + id + off;
                case TextField field: return Field(field.label, field.value, id + off);
                case FloatField field: return Field(field.label, field.text, id + off);
                case IntegerField field: return Field(field.label, field.text, id + off);
                case BaseField<float> slider: return Field(slider.label, slider.value.ToString("0.##", CultureInfo.InvariantCulture), id + off);
                case BaseField<int> slider: return Field(slider.label, slider.value.ToString(CultureInfo.InvariantCulture), id + off);
                case DropdownField dropdown: return Field(dropdown.label, dropdown.value, id + off);
                case Foldout foldout: return (foldout.value ? "v " : "> ") + foldout.text + id;
                default: return null;
            }
        }

        /// <summary>A button's state classes (the ones with a "--" modifier, such as setting-switch--on), as a style would show them.</summary>
        static string States(VisualElement element)
        {
            var text = new StringBuilder();
            foreach (string className in element.classList)
                if (className.Contains("--")) text.Append(" .").Append(className);
            return text.ToString();
        }

        /// <summary>The text as drawn: rich text tags such as &lt;b&gt; or &lt;color=#fff&gt; format it and are not shown.</summary>
        static string Shown(TextElement element) =>
            element.enableRichText ? Regex.Replace(element.text, @"</?[a-zA-Z]+(=[^<>]*)?>", "") : element.text;

        static string Field(string label, string value, string tail) =>
            (string.IsNullOrEmpty(label) ? "" : label + ": ") + "<" + value + ">" + tail;
    }
}
