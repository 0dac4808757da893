/*
 * Names three gallery groups in this game: Everyone, Tee and Green.
 */
namespace LannoRex.Game
{
    public enum GalleryGroup
    {
        Everyone,
        Tee,
        Green,
    }
}
