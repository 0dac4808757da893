/*
 * Names round history cases; numbering starts at one, so a default zero matches none.
 */
namespace LannoRex.Game
{
    public enum RoundHistoryCase
    {
        Guest = 1,
        NotSignedIn,
        NeedsPlan,
        Loading,
        Unreachable,
        Failed,
        NoRounds,
        Rows,
    }
}
