// The game's start, Unity's part: runs the game's and the pose part's start-up methods in Unity's order, loads the
// first scene, runs the engine stand-in's player loop, hands typed input to the input stand-in and to the UI, and
// prints what the screen shows (see the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using LannoRex.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace LannoRex.GameHost
{
    public sealed class Host
    {
        const float FrameSeconds = 1f / 60f;
        const int SettleFrames = 6;

        static readonly RuntimeInitializeLoadType[] BeforeScene =
        {
            RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad,
        };

        public const string Commands =
            "key NAME[+NAME]     press keys for a frame (space, enter, escape, m, 1, upArrow, ctrl+m ...)\n" +
            "click NAME|TEXT     click the shown button (or toggle, or element) of that name or text\n" +
            "type FIELD VALUE    type a value into the shown field of that name, label or class\n" +
            "wait [SECONDS]      let the game run (1 s if none given)\n" +
            "show                print the screen again\n" +
            "quit                end the game";

        List<(MethodInfo method, RuntimeInitializeLoadType when)> _startUp;

        public bool Quit => EngineLoop.QuitRequested;

        /// <summary>Starts the game as the player would: start-up methods, the first scene, its first second.</summary>
        public void Start(string dataFolder = null)
        {
            if (dataFolder != null) Application.persistentDataPath = dataFolder;
            Scenes.Register();
            _startUp = StartUpMethods(typeof(LannoRexApp).Assembly, Assembly.Load("LannoRexSwingPose"));
            foreach (RuntimeInitializeLoadType when in BeforeScene) RunStartUp(when);
            SceneManager.LoadScene("DrivingRange");
            SceneManager.LoadPending();
            RunStartUp(RuntimeInitializeLoadType.AfterSceneLoad);
            Run(TimeSpan.FromSeconds(1));
        }

        static List<(MethodInfo, RuntimeInitializeLoadType)> StartUpMethods(params Assembly[] assemblies)
        {
            var found = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            foreach (Assembly assembly in assemblies)
                foreach (Type type in assembly.GetTypes())
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is RuntimeInitializeOnLoadMethodAttribute on)
                            found.Add((method, on.loadType));
            return found;
        }

        void RunStartUp(RuntimeInitializeLoadType when)
        {
            foreach (var (method, loadType) in _startUp)
            {
                if (loadType != when) continue;
                try { method.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        /// <summary>Lets the game run for a while, as it does between a player's inputs.</summary>
        public void Run(TimeSpan time) => Frames((int)(time.TotalSeconds / FrameSeconds));

        void Frames(int count)
        {
            for (int i = 0; i < count && !Quit; i++) EngineLoop.RunFrame(FrameSeconds);
        }

        /// <summary>Carries out one typed command; returns what went wrong, or null.</summary>
        public string Do(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;
            string rest = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0].ToLowerInvariant())
            {
                case "key": return Key(rest);
                case "click": return Click(rest);
                case "type": return Type(rest);
                case "wait":
                    float seconds = 1f;
                    if (rest.Length > 0 && !float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) return "wait takes seconds.";
                    Run(TimeSpan.FromSeconds(seconds));
                    return null;
                case "show": return null;
                case "quit": EngineLoop.Quit(); return null;
                default: return "Commands:\n" + Commands;
            }
        }

        // A key (or a chord) down for one frame, then up.
        string Key(string keys)
        {
            var names = keys.Split('+').Select(k => k.Trim()).Select(k => k == "ctrl" || k == "shift" || k == "alt" ? "left" + char.ToUpperInvariant(k[0]) + k.Substring(1) : k).ToArray();
            try { foreach (string name in names) Keyboard.current.Set(name, 1f); }
            catch (ArgumentException e) { return e.Message; }
            Frames(1);
            foreach (string name in names) Keyboard.current.Set(name, 0f);
            Frames(SettleFrames);
            return null;
        }

        string Click(string what)
        {
            VisualElement target = Shown().FirstOrDefault(e => e is Button && Names(e, what))
                ?? Shown().FirstOrDefault(e => Names(e, what));
            if (target == null) return "No shown button or element is named \"" + what + "\".";
            if (!target.enabledInHierarchy) return "\"" + what + "\" is disabled.";
            // A click as the pointer gives it: down, up, then the click.
            target.SendEvent(new PointerDownEvent());
            target.SendEvent(new PointerUpEvent());
            target.SendEvent(new ClickEvent());
            Frames(SettleFrames);
            return null;
        }

        string Type(string rest)
        {
            string[] parts = rest.Split(new[] { ' ' }, 2);
            string text = parts.Length > 1 ? parts[1].Trim() : "";
            VisualElement field = Shown().FirstOrDefault(e => IsField(e) && (Names(e, parts[0]) || Same(Property(e, "label") as string, parts[0]) || e.ClassListContains(parts[0])));
            if (field == null) return "No shown field is named \"" + parts[0] + "\".";
            PropertyInfo value = field.GetType().GetProperty("value");
            object typed;
            try { typed = value.PropertyType == typeof(string) ? text : Convert.ChangeType(text, value.PropertyType, CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return "\"" + text + "\" is not a number; the field keeps " + Property(field, "value") + ".";
            }
            field.Focus();
            value.SetValue(field, typed);
            field.Blur();
            Frames(SettleFrames);
            return null;
        }

        static bool IsField(VisualElement element)
        {
            for (System.Type t = element.GetType(); t != null; t = t.BaseType)
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(BaseField<>)) return true;
            return false;
        }

        static object Property(VisualElement element, string name) => element.GetType().GetProperty(name)?.GetValue(element);

        static bool Same(string a, string b) => !string.IsNullOrEmpty(a) && string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);

        static bool Names(VisualElement element, string what) =>
            Same(element.name, what) || element is TextElement text && Same(text.text, what) || element is Toggle toggle && (Same(toggle.text, what) || Same(toggle.label, what));

        static IEnumerable<UIDocument> Documents() =>
            UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None).Where(d => d.rootVisualElement != null);

        // Every element on screen: not under a hidden, see-through or undisplayed one.
        static IEnumerable<VisualElement> Shown()
        {
            var stack = new Stack<VisualElement>(Documents().Select(d => d.rootVisualElement).Reverse());
            while (stack.Count > 0)
            {
                VisualElement element = stack.Pop();
                if (element.resolvedStyle.display == DisplayStyle.None || element.resolvedStyle.opacity <= 0f) continue;
                if (element.resolvedStyle.visibility == Visibility.Visible) yield return element;
                foreach (VisualElement child in element.hierarchy.Children().Reverse()) stack.Push(child);
            }
        }

        /// <summary>What the screen shows: each UI document's shown elements with their text and values.</summary>
        public string Screen()
        {
            var text = new StringBuilder();
            foreach (UIDocument document in Documents())
                text.Append("== ").Append(document.name).AppendLine(" ==").Append(VisibleTree.Print(document.rootVisualElement));
            return text.ToString();
        }
    }
}
