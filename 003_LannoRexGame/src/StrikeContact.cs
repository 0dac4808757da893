/*
 * Names strike contact qualities: Pure, Fat, Thin or OffCenter.
 */
namespace LannoRex.Game
{
    public enum StrikeContact
    {
        Pure,
        Fat,
        Thin,
        OffCenter,
    }
}
