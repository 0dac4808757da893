namespace LannoRex.Core
{
    /// <summary>
    /// What a skills game's rules answer for each player.
    /// </summary>
    internal interface ISkillsRules
    {
        void Apply(SkillsAttempt attempt);
        bool HasFinished(int player);
        bool IsDecided { get; }
        /// <summary>
        /// Players are identified by their integer index throughout this contract.
        /// </summary>
        int TargetOf(int player);
        /// <summary>Negative when <paramref name="a"/> leads, like int.CompareTo.</summary>
        int Compare(int a, int b);
        /// <summary>
        /// The unit only chooses how distances are written, yards or metres.
        /// </summary>
        string Feedback(int player, DistanceUnit unit);
    }
}
