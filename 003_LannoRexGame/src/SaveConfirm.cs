/*
 * Names save confirmations: None, ReplaceClash, UpdatePublished or ReplaceNewer.
 */
namespace LannoRex.Game
{
    public enum SaveConfirm
    {
        None,
        ReplaceClash,
        UpdatePublished,
        ReplaceNewer,
    }
}
