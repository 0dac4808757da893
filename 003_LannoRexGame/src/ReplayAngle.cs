/*
 * Names three replay angles: Side, DownTheLine, and Landing.
 */
namespace LannoRex.Game
{
    public enum ReplayAngle
    {
        Side,
        DownTheLine,
        Landing,
    }
}
