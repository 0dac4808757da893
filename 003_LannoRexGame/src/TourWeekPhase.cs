/*
 * Names tour week phases, from NoEvent through open rounds to Closed.
 */
namespace LannoRex.Game
{
    public enum TourWeekPhase
    {
        NoEvent,
        BeforeOpen,
        RoundOpen,
        BetweenRounds,
        Closed,
    }
}
