/*
 * Names eleven round upload states, from None and Off through Computer and AutoPutted.
 */
namespace LannoRex.Game
{
    public enum RoundUploadState
    {
        None,
        Off,
        Guest,
        SignInAgain,
        NeedsPlan,
        Posting,
        Saved,
        SavedNotCounting,
        Failed,
        Computer,
        AutoPutted,
    }
}
