/*
 * Names ten interface cues plus None, from Move to CurtainOpen.
 */
namespace LannoRex.Game
{
    public enum UiCue
    {
        None,
        Move,
        Open,
        Close,
        Back,
        Notice,
        Refused,
        Good,
        Great,
        CurtainClose,
        CurtainOpen,
    }
}
