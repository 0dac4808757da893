/*
 * Names three gamepad styles: Xbox, PlayStation and DualSense.
 */
namespace LannoRex.Game
{
    public enum PadStyle
    {
        Xbox,
        PlayStation,
        DualSense,
    }
}
