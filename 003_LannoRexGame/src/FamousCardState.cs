/*
 * Names four states of a famous card: Offer, Importing, Waiting, OtherWork.
 */
namespace LannoRex.Game
{
    public enum FamousCardState
    {
        Offer,
        Importing,
        Waiting,
        OtherWork,
    }
}
