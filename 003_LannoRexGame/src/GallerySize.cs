/*
 * Names three gallery sizes, from Casual through Match to TourWeek.
 */
namespace LannoRex.Game
{
    public enum GallerySize
    {
        Casual,
        Match,
        TourWeek,
    }
}
