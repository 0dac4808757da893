/*
 * Says whether a tee change is unchanged, applied now, or from the next hole.
 */
namespace LannoRex.Game
{
    public enum TeeChange
    {
        Unchanged,
        Now,
        FromNextHole,
    }
}
