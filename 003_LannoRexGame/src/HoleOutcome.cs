/*
 * Names six hole outcomes, None among them, such as Water and HoledOut.
 */
namespace LannoRex.Game
{
    public enum HoleOutcome
    {
        None,
        InPlay,
        OutOfBounds,
        HoledOut,
        Water,
        PickedUp,
    }
}
