// Part of the stand-in for the Unity engine: VisualTreeAsset, the element tree read from a UXML file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>A UXML document: each element's tag names its type, its attributes set its name, classes,
    /// inline style and the control's own properties (kebab-case, e.g. low-value); Template and Instance
    /// bring in another UXML file beside this one, Style a USS file beside it.</summary>
    public class VisualTreeAsset : ScriptableObject
    {
        XElement _root;
        string _folder;

        /// <summary>
        /// This reads a UXML file straight from disk. Unity has no such method and gives a
        /// VisualTreeAsset only through its asset import and loading APIs.
        /// </summary>
        public static VisualTreeAsset FromFile(string path)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset._root = XDocument.Load(path).Root;
            asset._folder = Path.GetDirectoryName(Path.GetFullPath(path));
            asset.name = Path.GetFileNameWithoutExtension(path);
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer { name = name };
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target)
        {
            var templates = new Dictionary<string, VisualTreeAsset>();
            foreach (var node in _root.Elements())
            {
                if (node.Name.LocalName == "Template")
                    templates[(string)node.Attribute("name")] = FromFile(Path.Combine(_folder, (string)node.Attribute("src")));
                else if (node.Name.LocalName == "Style")
                    target.styleSheetList.Add(SheetOf(node));
                else
                    target.Add(Build(node, templates));
            }
        }

        VisualElement Build(XElement node, Dictionary<string, VisualTreeAsset> templates)
        {
            VisualElement element;
            if (node.Name.LocalName == "Instance")
            {
                string template = (string)node.Attribute("template");
                if (!templates.TryGetValue(template, out var asset)) throw new InvalidDataException("UXML " + name + ": no template named " + template);
                element = asset.Instantiate();
            }
            else element = Create(node.Name.LocalName);
            foreach (var attribute in node.Attributes()) Apply(element, attribute.Name.LocalName, attribute.Value);
            foreach (var child in node.Elements())
                if (child.Name.LocalName == "Style") element.styleSheetList.Add(SheetOf(child));
                else element.Add(Build(child, templates));
            return element;
        }

        StyleSheet SheetOf(XElement node) => StyleSheet.FromFile(Path.Combine(_folder, (string)node.Attribute("src")));

        VisualElement Create(string tag)
        {
            // The type is found only by the tag's local name among this assembly's
            // UnityEngine.UIElements types, ignoring any XML namespace. Unity instead resolves
            // tags through registered UXML factories, including custom controls from other
            // namespaces.
            var type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + tag);
            if (type == null || !typeof(VisualElement).IsAssignableFrom(type) || type.IsAbstract)
                throw new InvalidDataException("UXML " + name + ": unknown element <" + tag + ">");
            return (VisualElement)Activator.CreateInstance(type);
        }

        void Apply(VisualElement element, string attribute, string text)
        {
            switch (attribute)
            {
                case "class":
                    foreach (var className in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) element.AddToClassList(className);
                    return;
                case "style":
                    ApplyStyle(element, text);
                    return;
                case "enabled":
                    element.SetEnabled(bool.Parse(text));
                    return;
                case "template":
                    return;
            }
            string wanted = attribute.Replace("-", "");
            var property = element.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.CanWrite && p.SetMethod.IsPublic && string.Equals(p.Name, wanted, StringComparison.OrdinalIgnoreCase));
            if (property == null) return;
            property.SetValue(element, Convert(property.PropertyType, text));
        }

        object Convert(Type type, string text)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text.Replace("-", ""), true);
            if (type == typeof(List<string>)) return text.Split(',').Select(s => s.Trim()).ToList();
            if (type == typeof(int) || type == typeof(float) || type == typeof(long) || type == typeof(double))
                return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            throw new InvalidDataException("UXML " + name + ": cannot read \"" + text + "\" as " + type.Name);
        }

        /// <summary>The inline style properties a view sets: display, visibility, position and pixel or percent sizes.</summary>
        void ApplyStyle(VisualElement element, string text)
        {
            foreach (var rule in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = rule.Split(new[] { ':' }, 2);
                if (parts.Length != 2) continue;
                string key = parts[0].Trim(), value = parts[1].Trim();
                var style = element.style;
                switch (key)
                {
                    case "display": style.display = value == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                    case "visibility": style.visibility = value == "hidden" ? Visibility.Hidden : Visibility.Visible; break;
                    case "position": style.position = value == "absolute" ? Position.Absolute : Position.Relative; break;
                    case "left": style.left = LengthOf(value); break;
                    case "top": style.top = LengthOf(value); break;
                    case "width": style.width = LengthOf(value); break;
                    case "height": style.height = LengthOf(value); break;
                    // Any other inline property throws here, while Unity accepts every USS
                    // property in a style attribute.
                    default: throw new InvalidDataException("UXML " + name + ": style " + key + " is not read by this stand-in");
                }
            }
        }

        static Length LengthOf(string value) =>
            value.EndsWith("%", StringComparison.Ordinal)
                ? Length.Percent(float.Parse(value.TrimEnd('%'), CultureInfo.InvariantCulture))
                : new Length(float.Parse(value.Replace("px", ""), CultureInfo.InvariantCulture));
    }
}
