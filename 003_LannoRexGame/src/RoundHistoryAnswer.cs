/*
 * Names round history answers: None, Stored, Dropped or SignInEnded.
 */
namespace LannoRex.Game
{
    public enum RoundHistoryAnswer
    {
        None,
        Stored,
        Dropped,
        SignInEnded,
    }
}
