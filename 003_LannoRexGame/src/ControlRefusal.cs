/*
 * Names reasons a control change is refused, with None for no refusal.
 */
namespace LannoRex.Game
{
    public enum ControlRefusal
    {
        None,
        Fixed,
        DoesNotFit,
        StickNeedsItsKeys,
        WorksTheMenus,
    }
}
