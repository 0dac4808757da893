/*
 * Names a tour week day's state: Asking, Unknown, Used or Free.
 */
namespace LannoRex.Game
{
    public enum TourWeekDayState
    {
        Asking,
        Unknown,
        Used,
        Free,
    }
}
