using System.Collections.Generic;

namespace LannoRex.Game
{
    /// <summary>One group of the keybinding panel, e.g. “CLUBS”, with the GameActions it contains.</summary>
    public sealed class ControlsGroup
    {
        public ControlsGroup(string title, params GameAction[] actions)
        {
            Title = title;
            Actions = actions;
        }

        public string Title { get; }
        public IReadOnlyList<GameAction> Actions { get; }
    }
}
