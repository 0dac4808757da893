/*
 * Names how a hole ended: holed, picked up, given or conceded.
 */
namespace LannoRex.Game
{
    public enum HoleEnding
    {
        Holed,
        PickedUp,
        Given,
        Conceded,
    }
}
