/*
 * Enumerates shot readiness states; Ready is the first member, so it is the default value.
 */
namespace LannoRex.Game
{
    public enum ShotReadiness
    {
        Ready,
        Watching,
        Loading,
        NextHoleComing,
        MenuOpen,
        BallMoving,
        HoleOver,
        BallNotDown,
        ComputerTurn,
        ChoosingRelief,
    }
}
