/*
 * Tracks round history loading: not loaded, loading, loaded or failed.
 */
namespace LannoRex.Game
{
    public enum RoundHistoryLoadState
    {
        NotLoaded,
        Loading,
        Loaded,
        Failed,
    }
}
