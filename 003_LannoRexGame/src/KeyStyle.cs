/*
 * Names three ways to style key names: Title, Upper or Words.
 */
namespace LannoRex.Game
{
    public enum KeyStyle
    {
        Title,
        Upper,
        Words,
    }
}
