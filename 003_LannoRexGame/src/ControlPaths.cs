using System;
using System.Collections.Generic;

namespace LannoRex.Game
{
    /// <summary>
    /// The shape of one Unity Input System control path.
    /// <para>
    /// A path is the device's anchor and one control name, <c>&lt;Keyboard&gt;/space</c> or
    /// <c>&lt;Gamepad&gt;/buttonSouth</c>. A keyboard chord is written <c>&lt;Keyboard&gt;/ctrl+m</c>.
    /// Comparisons that mean "the same key" go through <see cref="Canonical"/>, so that the left and
    /// right modifiers count as the plain one.
    /// </para>
    /// </summary>
    public static class ControlPaths
    {
        /// <summary>What a chord is written as between its modifier and its key, <c>ctrl+m</c>.</summary>
        public const char ChordMark = '+';

        /// <summary>
        /// What a path names once it is stripped of its anchor: <c>leftShift</c> out of
        /// <c>&lt;Keyboard&gt;/leftShift</c>, the whole of it out of anything without a slash. An empty
        /// path names nothing.
        /// </summary>
        public static string Control(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            int slash = path.IndexOf('/');
            // Only the first slash splits the path, so "<Gamepad>/dpad/up" gives "dpad/up" and
            // keeps the part after the control.
            return slash < 0 ? path : path.Substring(slash + 1);
        }

        /// <summary>A keyboard path out of its control name: <c>space</c> gives <c>&lt;Keyboard&gt;/space</c>.</summary>
        public static string Key(string name)
        {
            return "<Keyboard>/" + name;
        }

        /// <summary>A gamepad button path out of its control name: <c>start</c> gives <c>&lt;Gamepad&gt;/start</c>.</summary>
        public static string Button(string name)
        {
            return "<Gamepad>/" + name;
        }

        /// <summary>
        /// The path a modifier chord is bound as: the two named keys together, <c>&lt;Keyboard&gt;/ctrl+m</c>.
        /// </summary>
        public static string Chord(string modifier, string key)
        {
            return Key(modifier + ChordMark + key);
        }

        /// <summary>
        /// Splits a keyboard path at its chord mark into the modifier's path and the key's path. A
        /// gamepad path, or a mark at either end of the control, is not a chord.
        /// </summary>
        public static bool SplitChord(string path, out string modifier, out string key)
        {
            modifier = key = null;
            // Only keyboard paths can be chords. A plus sign in a gamepad path is never split.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("<Keyboard>/", StringComparison.Ordinal))
            {
                return false;
            }
            string control = Control(path);
            int mark = control.IndexOf(ChordMark);
            // A mark at the start or end is not a chord. For example, "+m" and "ctrl+" both give
            // false, and the paths stay unsplit.
            if (mark <= 0 || mark == control.Length - 1)
            {
                return false;
            }
            // For example, "<Keyboard>/ctrl+m" splits into "<Keyboard>/ctrl" and "<Keyboard>/m".
            // The split is at the first mark, so the modifier path never holds a mark.
            modifier = Key(control.Substring(0, mark));
            key = Key(control.Substring(mark + 1));
            return true;
        }

        /// <summary>Whether a keyboard path is two keys together, <c>ctrl+m</c>.</summary>
        public static bool IsChord(string path)
        {
            string modifier, key;
            return SplitChord(path, out modifier, out key);
        }

        /// <summary>Whether a control names one of the three modifiers, on either side or neither.</summary>
        public static bool IsModifierName(string name)
        {
            switch (name)
            {
                case "shift": case "leftShift": case "rightShift":
                case "ctrl": case "leftCtrl": case "rightCtrl":
                case "alt": case "leftAlt": case "rightAlt":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The one name a key has whichever side it is on: <c>shift</c> out of <c>leftShift</c> and
        /// <c>rightShift</c>, and likewise for Ctrl and Alt. Every other name is returned as it is.
        /// </summary>
        public static string Canonical(string name)
        {
            switch (name)
            {
                case "leftShift": case "rightShift": return "shift";
                case "leftCtrl": case "rightCtrl": return "ctrl";
                case "leftAlt": case "rightAlt": return "alt";
                default: return name;
            }
        }

        /// <summary>
        /// Whether a path is a whole two-axis control: either stick or the D-Pad.
        /// </summary>
        public static bool IsWholeStick(string path)
        {
            return path != null && s_wholeSticks.Contains(path);
        }

        /// <summary>
        /// Whether two paths read the same hardware: the same path, a control and a part of it, the same
        /// key however its modifier side is spelled, or a chord and its modifier alone.
        /// </summary>
        public static bool Overlap(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
            {
                return false;
            }
            if (string.Equals(a, b, StringComparison.Ordinal))
            {
                return true;
            }
            // The added slash keeps leftStick from matching leftStickPress, while leftStick still
            // matches leftStick/up.
            if (a.StartsWith(b + "/", StringComparison.Ordinal) ||
                b.StartsWith(a + "/", StringComparison.Ordinal))
            {
                return true;
            }
            // The same key reached through two spellings.
            if (a.StartsWith("<Keyboard>/", StringComparison.Ordinal) &&
                b.StartsWith("<Keyboard>/", StringComparison.Ordinal) &&
                Canonical(Control(a)) == Canonical(Control(b)))
            {
                return true;
            }
            // A chord overlaps a lone path that reads its modifier.
            string modifierOfA, modifierOfB, keyOfChord;
            // A chord only overlaps a path that is not a chord, so ctrl+m and ctrl+k never
            // overlap. The recursion stops after one step because the split-off modifier holds no
            // mark.
            if (SplitChord(a, out modifierOfA, out keyOfChord) && !IsChord(b) && Overlap(modifierOfA, b))
            {
                return true;
            }
            return SplitChord(b, out modifierOfB, out keyOfChord) && !IsChord(a) && Overlap(modifierOfB, a);
        }

        /// <summary>
        /// The rebinding check: whether a path may be given to a control on a device.
        /// <para>
        /// A fitting path carries the device's anchor, is at most 64 characters and holds no space. On the
        /// gamepad a stick takes a whole stick and a button anything else; on the keyboard a path is one
        /// key, or a Ctrl or Alt chord with one plain key for a button.
        /// </para>
        /// </summary>
        public static bool Fits(string path, ControlDevice device, ControlKind kind)
        {
            string anchor = device == ControlDevice.Gamepad ? "<Gamepad>/" : "<Keyboard>/";
            // A path that is just the anchor, such as "<Keyboard>/", is refused by the length
            // check.
            if (string.IsNullOrEmpty(path) || path.Length > 64 ||
                path.Length <= anchor.Length || !path.StartsWith(anchor, StringComparison.Ordinal) ||
                path.IndexOf(' ') >= 0)
            {
                return false;
            }
            string control = Control(path);
            if (device == ControlDevice.Gamepad)
            {
                // A stick action takes only a whole stick or the D-Pad. A button may take any
                // other gamepad path, including one direction of a stick, but never a path with a
                // plus sign.
                return kind == ControlKind.Stick
                    ? IsWholeStick(path)
                    : !IsWholeStick(path) && control.IndexOf(ChordMark) < 0;
            }
            // Keyboard paths must name a single key. Sub-paths and anyKey are refused.
            if (control.IndexOf('/') >= 0 || control == "anyKey")
            {
                return false;
            }
            string modifier, key;
            if (!SplitChord(path, out modifier, out key))
            {
                // A path with a stray mark that does not split into a chord, such as "+m", is
                // refused.
                return control.IndexOf(ChordMark) < 0;
            }
            string modifierName = Control(modifier);
            string keyName = Control(key);
            // Only buttons may take chords, and only with ctrl or alt as the modifier. So shift+m,
            // ctrl+shift and ctrl+anyKey are all refused.
            return kind == ControlKind.Button && (modifierName == "ctrl" || modifierName == "alt") &&
                keyName.IndexOf(ChordMark) < 0 && !IsModifierName(keyName) && keyName != "anyKey";
        }

        private static readonly HashSet<string> s_wholeSticks = new HashSet<string>(StringComparer.Ordinal)
        {
            "<Gamepad>/leftStick",
            "<Gamepad>/rightStick",
            "<Gamepad>/dpad",
        };
    }

    /// <summary>
    /// One move a change made to the controls: for an action on a device, the control taken off it and
    /// the control given to it.
    /// </summary>
    public readonly struct ControlMove
    {
        /// <summary>
        /// Taken or given may be null, and the constructor keeps whatever it is handed.
        /// </summary>
        public ControlMove(GameAction action, ControlDevice device, string taken, string given)
        {
            Action = action;
            Device = device;
            Taken = taken;
            Given = given;
        }

        public GameAction Action { get; }

        /// <summary>The device whose bindings moved.</summary>
        public ControlDevice Device { get; }

        /// <summary>The control taken off the action's bindings.</summary>
        public string Taken { get; }

        /// <summary>The control the action is now bound to.</summary>
        public string Given { get; }
    }

    /// <summary>
    /// The answer to asking for a binding: the set the change left the controls in, or the refusal.
    /// </summary>
    public sealed class ControlChange
    {
        public ControlChange(ControlSet set, ControlRefusal refusal, IReadOnlyList<ControlMove> moves)
        {
            Set = set;
            Refusal = refusal;
            // A null list is stored as an empty array, so Moves is never null.
            Moves = moves ?? new ControlMove[0];
        }

        /// <summary>The controls with the binding applied, or null when the change was refused.</summary>
        public ControlSet Set { get; }

        /// <summary>Why nothing was changed.</summary>
        public ControlRefusal Refusal { get; }

        /// <summary>What the change took and gave; empty when none were passed.</summary>
        public IReadOnlyList<ControlMove> Moves { get; }

        /// <summary>Whether the binding happened, that is whether <see cref="Set"/> is not null.</summary>
        public bool Made { get { return Set != null; } }
    }
}
