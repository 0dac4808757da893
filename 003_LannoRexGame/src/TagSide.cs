/*
 * Names a tag's side: Above, Right, Left, Below, or None.
 */
namespace LannoRex.Game
{
    public enum TagSide
    {
        None,
        Above,
        Right,
        Left,
        Below,
    }
}
