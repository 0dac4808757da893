/*
 * Tracks a cloud list's fetch progress: not fetched, loading, loaded or failed.
 */
namespace LannoRex.Game
{
    public enum CloudListState
    {
        NotFetched,
        Loading,
        Loaded,
        Failed,
    }
}
