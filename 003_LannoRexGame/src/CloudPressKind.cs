/*
 * Names three outcomes of a cloud button press: Refuse, Arm or Act.
 */
namespace LannoRex.Game
{
    public enum CloudPressKind
    {
        Refuse,
        Arm,
        Act,
    }
}
