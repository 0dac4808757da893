/*
 * Names six operations on a cloud course, from Save through Download.
 */
namespace LannoRex.Game
{
    public enum CloudCourseVerb
    {
        Save,
        Publish,
        Unpublish,
        Delete,
        Fetch,
        Download,
    }
}
