/*
 * Separates a golfer's shot into a full swing, a chip or a putt.
 */
namespace LannoRex.Game
{
    public enum GolferShotKind
    {
        Full,
        Chip,
        Putt,
    }
}
