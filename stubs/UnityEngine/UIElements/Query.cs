// Part of the stand-in for the Unity engine: UI Toolkit queries (Q, Query) over the element tree.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>The elements of a given type beneath (and including) a root, in tree order, that match a
    /// name and every class asked for.</summary>
    public struct UQueryBuilder<T> : IEnumerable<T> where T : VisualElement
    {
        readonly VisualElement _root;
        readonly string _name;
        readonly string[] _classes;

        public UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            _root = root;
            _name = name;
            _classes = classes?.Where(c => c != null).ToArray() ?? new string[0];
        }

        IEnumerable<T> Matches()
        {
            if (_root == null) yield break;
            foreach (var element in VisualElement.Walk(_root))
            {
                if (!(element is T typed)) continue;
                if (_name != null && element.name != _name) continue;
                if (_classes.Any(c => !element.ClassListContains(c))) continue;
                yield return typed;
            }
        }

        public List<T> ToList() => Matches().ToList();
        public T First() => Matches().FirstOrDefault();

        public void ForEach(Action<T> funcCall)
        {
            foreach (var element in Matches().ToList()) funcCall(element);
        }

        public IEnumerator<T> GetEnumerator() => Matches().ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, new[] { className }).First();

        public static T Q<T>(this VisualElement e, string name, params string[] classes) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, classes).First();

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) =>
            new UQueryBuilder<VisualElement>(e, name, new[] { className }).First();

        public static VisualElement Q(this VisualElement e, string name, params string[] classes) =>
            new UQueryBuilder<VisualElement>(e, name, classes).First();

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, new[] { className });

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name, params string[] classes) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, classes);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) =>
            new UQueryBuilder<VisualElement>(e, name, new[] { className });

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name, params string[] classes) =>
            new UQueryBuilder<VisualElement>(e, name, classes);
    }
}
