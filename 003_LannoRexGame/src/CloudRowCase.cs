/*
 * Names twelve cases a cloud row can be in, from Hidden through NeedsPlan.
 */
namespace LannoRex.Game
{
    public enum CloudRowCase
    {
        Hidden,
        SignIn,
        Checking,
        CheckFailed,
        Busy,
        Downloaded,
        Lapsed,
        NewerInCloud,
        Private,
        Published,
        OnlyHere,
        NeedsPlan,
    }
}
