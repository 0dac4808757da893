// Part of the stand-in for the Unity engine: StyleSheet, the rules of a USS file that decide whether an element shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    /// <summary>A USS file's rules: selectors of type names, .classes and #names (a space for a descendant),
    /// setting display, visibility or opacity. A rule with a pseudo-class (:hover) never matches: there is no pointer.
    /// The rules apply beneath the element the sheet is on; the most specific, then the last, wins.</summary>
    public class StyleSheet : ScriptableObject
    {
        sealed class Rule
        {
            public string[][] Selector;
            public int Specificity;
            public Dictionary<string, string> Properties;
        }

        readonly List<Rule> _rules = new List<Rule>();

        public static StyleSheet FromFile(string path)
        {
            var sheet = CreateInstance<StyleSheet>();
            sheet.name = Path.GetFileNameWithoutExtension(path);
            string text = Regex.Replace(File.ReadAllText(path), @"/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (Match block in Regex.Matches(text, @"([^{}]+)\{([^}]*)\}"))
            {
                var properties = block.Groups[2].Value.Split(';').Select(p => p.Split(new[] { ':' }, 2)).Where(p => p.Length == 2)
                    .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
                foreach (string selector in block.Groups[1].Value.Split(','))
                {
                    if (selector.Contains(':')) continue;
                    var compounds = selector.Replace('>', ' ').Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(c => Regex.Matches(c, @"[.#]?[A-Za-z0-9_*-]+").Select(m => m.Value).ToArray()).ToArray();
                    if (compounds.Length == 0) continue;
                    int specificity = compounds.Sum(c => c.Sum(t => t[0] == '#' ? 100 : t[0] == '.' ? 10 : t == "*" ? 0 : 1));
                    sheet._rules.Add(new Rule { Selector = compounds, Specificity = specificity, Properties = properties });
                }
            }
            return sheet;
        }

        /// <summary>The value the sheets on an element and its ancestors give one of its properties, or null.</summary>
        internal static string ValueFor(VisualElement element, string property)
        {
            string value = null;
            int best = -1;
            var sheets = new List<StyleSheet>();
            for (var at = element; at != null; at = at.parent) sheets.InsertRange(0, at.styleSheetList);
            foreach (var rule in sheets.SelectMany(s => s._rules))
                if (rule.Specificity >= best && rule.Properties.TryGetValue(property, out var given) && Matches(rule.Selector, element))
                {
                    best = rule.Specificity;
                    value = given;
                }
            return value;
        }

        static bool Matches(string[][] selector, VisualElement element)
        {
            if (!MatchesCompound(selector[selector.Length - 1], element)) return false;
            var at = element.parent;
            for (int i = selector.Length - 2; i >= 0; i--)
            {
                while (at != null && !MatchesCompound(selector[i], at)) at = at.parent;
                if (at == null) return false;
                at = at.parent;
            }
            return true;
        }

        static bool MatchesCompound(string[] compound, VisualElement element) =>
            compound.All(t => t[0] == '.' ? element.ClassListContains(t.Substring(1)) : t[0] == '#' ? element.name == t.Substring(1) : t == "*" || element.GetType().Name == t);
    }
}
