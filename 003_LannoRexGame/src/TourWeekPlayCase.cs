/*
 * Names twelve tour week play cases, from NoEvent and Play through Checking and Starting.
 */
namespace LannoRex.Game
{
    public enum TourWeekPlayCase
    {
        NoEvent,
        Play,
        Download,
        Downloading,
        FinishRoundFirst,
        Played,
        NotOpen,
        Closed,
        NeedsPlan,
        Refused,
        Checking,
        Starting,
    }
}
