/*
 * Lists six tones a check result can be shown with, Neutral to Error.
 */
namespace LannoRex.Game
{
    public enum CheckTone
    {
        Neutral,
        Good,
        Info,
        Pending,
        Warn,
        Error,
    }
}
