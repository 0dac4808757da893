/*
 * Names three tracer tag kinds: ball speed, apex and carry.
 */
namespace LannoRex.Game
{
    public enum TracerTagKind
    {
        BallSpeed,
        Apex,
        Carry,
    }
}
