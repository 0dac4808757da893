using System.Collections.Generic;
using System.Text;

namespace LannoRex.Game
{
    /// <summary>
    /// The names of what a player can press, as each is written.
    /// </summary>
    public static class ControlNames
    {
        /// <summary>The name of the pad's direction pad as a whole.</summary>
        public const string Dpad = "D-PAD";

        /// <summary>The prefix of the pad's direction paths.</summary>
        private const string DpadPrefix = "<Gamepad>/dpad/";

        /// <summary>
        /// The name of the first key bound to an action. Blank when nothing is bound, so that a label
        /// never invents a key.
        /// </summary>
        public static string Key(GameAction action, KeyStyle style)
        {
            ControlBinding binding = ControlSet.Current.Of(action);
            // If the current set has nothing for the action or no keys for it, the result is blank
            // and never a made-up key name.
            return binding != null && binding.Keys.Count > 0 ? KeyName(binding.Keys[0], style) : string.Empty;
        }

        /// <summary>The name of the first pad button bound to an action; blank when there is none.</summary>
        public static string Pad(GameAction action, KeyStyle style, PadStyle pad)
        {
            ControlBinding binding = ControlSet.Current.Of(action);
            return binding != null && binding.Pad.Count > 0 ? PadName(binding.Pad[0], style, pad) : string.Empty;
        }

        /// <summary>Whether anything on the pad reaches an action.</summary>
        public static bool HasPad(GameAction action)
        {
            ControlBinding binding = ControlSet.Current.Of(action);
            return binding != null && binding.Pad.Count > 0;
        }

        /// <summary>
        /// The first key of each action, joined with the separator; actions with no key are skipped.
        /// </summary>
        public static string Keys(KeyStyle style, string separator, params GameAction[] actions)
        {
            var names = new List<string>();
            for (int a = 0; a < actions.Length; a++)
            {
                string name = Key(actions[a], style);
                // Actions with no key are dropped, so no separator is left dangling around an
                // empty name.
                if (name.Length > 0)
                {
                    names.Add(name);
                }
            }
            return Join(names, separator);
        }

        /// <summary>
        /// The first pad button bound to each of the actions, or blank when any of them is bound to
        /// nothing on the pad. Several direction pad directions read as one D-PAD in WORDS.
        /// </summary>
        public static string Pads(KeyStyle style, PadStyle pad, string separator, params GameAction[] actions)
        {
            var names = new List<string>();
            // The whole D-PAD name is only used when more than one action is asked for, so a
            // single D-Pad action still names its own direction.
            bool dpad = actions.Length > 1;
            for (int a = 0; a < actions.Length; a++)
            {
                ControlBinding binding = ControlSet.Current.Of(actions[a]);
                // If any action has nothing on the pad, the whole result is blank. For then falls
                // back to the keys instead of showing part of a pad list.
                if (binding == null || binding.Pad.Count == 0)
                {
                    return string.Empty;
                }
                // Only the first pad path counts here. AimLeft with DpadLeft first and AimRight
                // with DpadRight first give "D-PAD" in Words style.
                dpad &= binding.Pad[0].StartsWith(DpadPrefix, System.StringComparison.Ordinal);
                names.Add(PadName(binding.Pad[0], style, pad));
            }
            return dpad && style == KeyStyle.Words ? Dpad : Join(names, separator);
        }

        /// <summary>The actions' names on the given device, the pad's falling back to the keys.</summary>
        public static string For(ControlDevice device, PadStyle pad, KeyStyle style, string separator,
            params GameAction[] actions)
        {
            if (device == ControlDevice.Gamepad)
            {
                // A blank result means some action had nothing on the pad. In that case the
                // keyboard names are shown even when the device is a gamepad.
                string reading = Pads(style, pad, separator, actions);
                if (reading.Length > 0)
                {
                    return reading;
                }
            }
            return Keys(style, separator, actions);
        }

        /// <summary>Every path an action answers to on a device, each spelled out.</summary>
        public static List<string> All(ControlBinding binding, ControlDevice device, KeyStyle style, PadStyle pad)
        {
            var names = new List<string>();
            if (binding == null)
            {
                return names;
            }
            // This file reads the four keys of a stick in the order up, down, left, right.
            IReadOnlyList<string> paths = binding.On(device);
            // A stick's four keys are stored up, down, left, right and listed up, left, down, right.
            if (device == ControlDevice.Keyboard && binding.Kind == ControlKind.Stick && paths.Count == 4)
            {
                // For example, PhotoMove's w, s, a, d is shown as w, a, s, d.
                paths = new[] { paths[0], paths[2], paths[1], paths[3] };
            }
            foreach (string path in paths)
            {
                names.Add(device == ControlDevice.Gamepad ? PadName(path, style, pad) : KeyName(path, style));
            }
            return names;
        }

        /// <summary>What one keyboard path is called; a chord is its two keys joined with a plus.</summary>
        public static string KeyName(string path, KeyStyle style)
        {
            string modifier, key;
            if (ControlPaths.SplitChord(path, out modifier, out key))
            {
                // Each half is named on its own, so a chord names itself by recursion. For
                // example, "<Keyboard>/ctrl+m" gives "Ctrl+M" in Title style and "CTRL+M"
                // otherwise.
                return KeyName(modifier, style) + "+" + KeyName(key, style);
            }

            string name = ControlPaths.Control(path);
            bool title = style == KeyStyle.Title;
            bool words = style == KeyStyle.Words;
            switch (name)
            {
                case "space": return title ? "Space" : "SPACE";
                case "escape": return title ? "Esc" : "ESC";
                case "enter": return title ? "Enter" : "ENTER";
                case "numpadEnter": return title ? "Num Enter" : "NUM ENTER";
                case "tab": return title ? "Tab" : "TAB";
                case "shift":
                case "leftShift":
                case "rightShift":
                    return title ? "Shift" : "SHIFT";
                case "ctrl":
                case "leftCtrl":
                case "rightCtrl":
                    return title ? "Ctrl" : "CTRL";
                case "alt":
                case "leftAlt":
                case "rightAlt":
                    return title ? "Alt" : "ALT";
                case "anyKey": return title ? "Any key" : "ANY KEY";
                // Only Words style spells out the arrows. Title and the other styles show the
                // arrow symbol.
                case "leftArrow": return words ? "LEFT" : "←";
                case "rightArrow": return words ? "RIGHT" : "→";
                case "upArrow": return words ? "UP" : "↑";
                case "downArrow": return words ? "DOWN" : "↓";
                case "backspace": return title ? "Backspace" : "BACKSPACE";
                case "delete": return title ? "Delete" : "DELETE";
                case "insert": return title ? "Insert" : "INSERT";
                case "home": return title ? "Home" : "HOME";
                case "end": return title ? "End" : "END";
                case "pageUp": return title ? "PgUp" : "PAGE UP";
                case "pageDown": return title ? "PgDn" : "PAGE DOWN";
                case "capsLock": return title ? "Caps Lock" : "CAPS LOCK";
                // Punctuation keys read the same in every style.
                case "comma": return ",";
                case "period": return ".";
                case "slash": return "/";
                case "backslash": return "\\";
                case "semicolon": return ";";
                case "quote": return "'";
                case "backquote": return "`";
                case "leftBracket": return "[";
                case "rightBracket": return "]";
                case "minus": return "-";
                case "equals": return "=";
                case "numpadPlus": return title ? "Num +" : "NUM +";
                case "numpadMinus": return title ? "Num -" : "NUM -";
                case "numpadMultiply": return title ? "Num *" : "NUM *";
                case "numpadDivide": return title ? "Num /" : "NUM /";
                case "numpadPeriod": return title ? "Num ." : "NUM .";
                case "numpadEquals": return title ? "Num =" : "NUM =";
            }
            // The length check keeps a bare "numpad" from becoming "Num " with nothing after it.
            // For example, numpad1 gives "Num 1" or "NUM 1".
            if (name.StartsWith("numpad", System.StringComparison.Ordinal) && name.Length > 6)
            {
                return (title ? "Num " : "NUM ") + name.Substring(6).ToUpperInvariant();
            }
            // Anything not listed is upper-cased, so q gives "Q" and f8 gives "F8".
            return name.ToUpperInvariant();
        }

        /// <summary>What one gamepad path is called, in the vocabulary the button is printed in.</summary>
        public static string PadName(string path, KeyStyle style, PadStyle pad)
        {
            bool xbox = pad == PadStyle.Xbox;
            bool title = style == KeyStyle.Title;
            switch (ControlPaths.Control(path))
            {
                // The face buttons: A, B, X and Y on an Xbox pad, the shapes on the others.
                case "buttonSouth": return xbox ? "A" : Case("CROSS", title);
                case "buttonEast": return xbox ? "B" : Case("CIRCLE", title);
                case "buttonWest": return xbox ? "X" : Case("SQUARE", title);
                case "buttonNorth": return xbox ? "Y" : Case("TRIANGLE", title);
                case "leftShoulder": return xbox ? "LB" : "L1";
                case "rightShoulder": return xbox ? "RB" : "R1";
                case "leftTrigger": return xbox ? "LT" : "L2";
                case "rightTrigger": return xbox ? "RT" : "R2";
                case "leftStickPress": return "L3";
                case "rightStickPress": return "R3";
                case "start": return Case(xbox ? "MENU" : "OPTIONS", title);
                // The select button is called VIEW on Xbox and CREATE on DualSense, and every
                // other pad style calls it SHARE.
                case "select": return Case(xbox ? "VIEW" : pad == PadStyle.DualSense ? "CREATE" : "SHARE", title);
                case "dpad": return Dpad;
                case "dpad/up": return Direction("↑", style);
                case "dpad/down": return Direction("↓", style);
                case "dpad/left": return Direction("←", style);
                case "dpad/right": return Direction("→", style);
                case "leftStick": return "LS";
                case "rightStick": return "RS";
                case "leftStick/up": return "LS ↑";
                case "leftStick/down": return "LS ↓";
                case "leftStick/left": return "LS ←";
                case "leftStick/right": return "LS →";
                case "rightStick/up": return "RS ↑";
                case "rightStick/down": return "RS ↓";
                case "rightStick/left": return "RS ←";
                case "rightStick/right": return "RS →";
            }
            // An unknown gamepad control is shown as its upper-cased control name.
            return ControlPaths.Control(path).ToUpperInvariant();
        }

        private static string Direction(string arrow, KeyStyle style)
        {
            return style == KeyStyle.Words ? "D-PAD " + arrow : arrow;
        }

        private static string Case(string upper, bool title)
        {
            // The input must not be empty. For example, "CROSS" gives "Cross" when title is true.
            return title ? upper.Substring(0, 1) + upper.Substring(1).ToLowerInvariant() : upper;
        }

        private static string Join(List<string> names, string separator)
        {
            // Join writes the separator only between names, so one name gives no separator and an
            // empty list gives an empty string.
            var text = new StringBuilder();
            for (int a = 0; a < names.Count; a++)
            {
                if (a > 0)
                {
                    text.Append(separator);
                }
                text.Append(names[a]);
            }
            return text.ToString();
        }
    }
}
