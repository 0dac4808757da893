/*
 * Distinguishes the two input devices handled here: keyboard and gamepad.
 */
namespace LannoRex.Game
{
    public enum ControlDevice
    {
        Keyboard,
        Gamepad,
    }
}
