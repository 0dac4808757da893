/*
 * Names six actions a cloud row can offer, including GetVersion and Retry.
 */
namespace LannoRex.Game
{
    public enum CloudRowAction
    {
        Save,
        Publish,
        Unpublish,
        Delete,
        GetVersion,
        Retry,
    }
}
