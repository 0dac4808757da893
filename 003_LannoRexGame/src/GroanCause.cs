/*
 * Names a cause for a groan: LipOut, SlidBy, or None.
 */
namespace LannoRex.Game
{
    public enum GroanCause
    {
        None,
        LipOut,
        SlidBy,
    }
}
