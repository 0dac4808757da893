/*
 * Tracks tour loading: not loaded, loading, loaded or failed.
 */
namespace LannoRex.Game
{
    public enum TourLoadState
    {
        NotLoaded,
        Loading,
        Loaded,
        Failed,
    }
}
