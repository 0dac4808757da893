using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>The caddie's pick: a club and how long a swing to make with it.</summary>
    public readonly struct ClubSuggestion
    {
        public ClubSuggestion(Club club, SwingLength swing)
        {
            Club = club;
            Swing = swing;
        }

        public Club Club { get; }
        public SwingLength Swing { get; }
    }
}
