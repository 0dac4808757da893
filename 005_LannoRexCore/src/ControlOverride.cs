using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    /// <summary>
    /// A player's chosen controls. Each list holds only what has been changed from its default, so
    /// a fresh install — and a new action in a later version — quietly takes the defaults: an empty
    /// list is the whole of the defaults.
    /// </summary>
    [Serializable]
    public sealed class ControlOverride
    {
        /// <summary>The devices an override listens to: one list per device, so typing on the keyboard can never be taken for a gamepad button.</summary>
        public const string Keyboard = "keyboard";
        public const string Gamepad = "gamepad";

        /// <summary>The path prefix of every path a list may hold, for the device it belongs to.</summary>
        public const string KeyboardPrefix = "<Keyboard>/";
        public const string GamepadPrefix = "<Gamepad>/";

        /// <summary>The most paths one override carries, and the longest a path may be.</summary>
        public const int MostPaths = 8;
        public const int LongestPath = 64;

        /// <summary>The most overrides one player's file may hold.</summary>
        public const int MostOverrides = 200;

        /// <summary>The action's stable name.</summary>
        public string action;

        /// <summary>Which list the override belongs to: <see cref="Keyboard"/> or <see cref="Gamepad"/>.</summary>
        public string device;

        /// <summary>The paths the action is held to: none is unbound, one or more are its keys or buttons.</summary>
        public string[] paths = new string[0];

        /// <summary>An independent copy, so a caller's edit never reaches the settings it was taken from.</summary>
        public ControlOverride Clone() => new ControlOverride
        {
            action = action,
            device = device,
            paths = paths != null ? (string[])paths.Clone() : new string[0],
        };

        /// <summary>
        /// Removes, in place, what nothing could have written — an unknown device, a duplicate, a nameless action, a glued or overlong path,
        /// more overrides than allowed — and says whether anything was removed.
        /// </summary>
        public static bool Sanitize(List<ControlOverride> overrides)
        {
            // Null is left as it is and counts as nothing removed.
            if (overrides == null) return false;
            bool removed = false;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < overrides.Count; i++)
            {
                var o = overrides[i];
                // The key joins device and action, so one action may keep a keyboard and a gamepad
                // override.
                if (o == null || string.IsNullOrWhiteSpace(o.action) || (o.device != Keyboard && o.device != Gamepad)
                    || !seen.Add(o.device + "/" + o.action) || seen.Count > MostOverrides)
                {
                    // The index steps back after removal so the next entry is not skipped.
                    overrides.RemoveAt(i--);
                    removed = true;
                    continue;
                }
                removed |= o.KeepOwnPaths();
            }
            return removed;
        }

        /// <summary>
        /// Keeps only the paths this override's own device could have let through — those that name a key or a button of it, carry no glued
        /// text, never pass <see cref="LongestPath"/>, repeat none, and number no more than <see cref="MostPaths"/> — in order, replacing
        /// <see cref="paths"/>, and says whether anything was removed. The prefixes end in "/", so a path may never be the bare prefix.
        /// </summary>
        bool KeepOwnPaths()
        {
            string own = device == Keyboard ? KeyboardPrefix : GamepadPrefix;
            // A null list becomes empty, which reads as unbound, and counts as a change.
            if (paths == null)
            {
                paths = new string[0];
                return true;
            }
            var kept = new List<string>(paths.Length);
            foreach (var path in paths)
                if (!string.IsNullOrWhiteSpace(path) && path.Length <= LongestPath && path.Length > own.Length
                    && path.StartsWith(own, StringComparison.Ordinal) && path.IndexOf(' ') < 0 && !kept.Contains(path)
                    && kept.Count < MostPaths)
                    kept.Add(path);
            // Kept is built only from paths, so equal counts mean nothing was dropped.
            if (kept.Count == paths.Length) return false;
            paths = kept.ToArray();
            return true;
        }
    }
}
