/*
 * Lists nine shapes a light can take, from Dot to SquareOpen.
 */
namespace LannoRex.Game
{
    public enum LightShape
    {
        Dot,
        DotRinged,
        Ring,
        Triangle,
        Square,
        Cross,
        Dash,
        Diamond,
        SquareOpen,
    }
}
