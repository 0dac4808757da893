/*
 * Says whether a local copy is absent, the same, or older.
 */
namespace LannoRex.Game
{
    public enum LocalCopyState
    {
        None,
        Same,
        Older,
    }
}
