using System.Collections.Generic;

namespace LannoRex.Game
{
    /// <summary>
    /// What one action does, as paths, for the settings screen and the code that
    /// reads the keyboard to agree on.
    /// </summary>
    public sealed class ControlBinding
    {
        /// <summary>
        /// Null lists become empty ones, so Keys and Pad are never null. The arrays passed in are
        /// kept, not copied.
        /// </summary>
        public ControlBinding(
            GameAction action, ControlKind kind, string[] keys, string[] pad, bool changeable, bool normalized)
        {
            Action = action;
            Kind = kind;
            Keys = keys ?? new string[0];
            Pad = pad ?? new string[0];
            Changeable = changeable;
            Normalized = normalized;
        }

        public GameAction Action { get; }

        /// <summary>What reads it: a button firing once, or a stick held.</summary>
        public ControlKind Kind { get; }

        public IReadOnlyList<string> Keys { get; }

        public IReadOnlyList<string> Pad { get; }

        public bool Changeable { get; }

        /// <summary>
        /// Stored and carried through With, but never read in this class.
        /// </summary>
        public bool Normalized { get; }

        /// <summary>The paths that stand for the action on that device.</summary>
        public IReadOnlyList<string> On(ControlDevice device)
        {
            // Every device other than Gamepad reads the keyboard list.
            return device == ControlDevice.Gamepad ? Pad : Keys;
        }

        /// <summary>
        /// The same binding with one device's list of paths replaced.
        /// </summary>
        public ControlBinding With(ControlDevice device, IEnumerable<string> paths)
        {
            // paths is copied into a new array before building, so later changes to it do not
            // reach the new binding.
            string[] replaced = new List<string>(paths ?? new string[0]).ToArray();
            if (device != ControlDevice.Gamepad)
            {
                // The other device's list is copied too, so the two bindings share no array.
                return new ControlBinding(Action, Kind, replaced, Copy(Pad), Changeable, Normalized);
            }
            return new ControlBinding(Action, Kind, Copy(Keys), replaced, Changeable, Normalized);
        }

        private static string[] Copy(IReadOnlyList<string> paths)
        {
            return new List<string>(paths).ToArray();
        }
    }

    /// <summary>The headings the rows sit under, in the order they appear.</summary>
    public sealed class ControlGroup
    {
        public ControlGroup(string name, params GameAction[] actions)
        {
            Name = name;
            // The params array is kept as passed, so a caller still holding an array it passed in
            // sees any later change to it.
            Actions = actions;
        }

        public string Name { get; }

        public IReadOnlyList<GameAction> Actions { get; }
    }
}
