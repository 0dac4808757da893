/*
 * Names five online course actions, None among them, such as Download and UpdateCopy.
 */
namespace LannoRex.Game
{
    public enum OnlineCourseAction
    {
        None,
        Download,
        Show,
        UpdateCopy,
        GetVersion,
    }
}
