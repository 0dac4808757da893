/*
 * Distinguishes a control that is a button from one that is a stick.
 */
namespace LannoRex.Game
{
    public enum ControlKind
    {
        Button,
        Stick,
    }
}
