/*
 * Names seven game cues plus None, such as Hit, Sunk and Fanfare.
 */
namespace LannoRex.Game
{
    public enum GameCue
    {
        None,
        Through,
        Up,
        Back,
        Fanfare,
        Hit,
        Sunk,
        Pop,
    }
}
