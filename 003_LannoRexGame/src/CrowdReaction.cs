/*
 * Names a crowd reaction: None, Applause, Cheer or Groan.
 */
namespace LannoRex.Game
{
    public enum CrowdReaction
    {
        None,
        Applause,
        Cheer,
        Groan,
    }
}
