/*
 * Names zones of the rounds view: Chips, Rows, Footer, or None.
 */
namespace LannoRex.Game
{
    public enum RoundsZone
    {
        None,
        Chips,
        Rows,
        Footer,
    }
}
