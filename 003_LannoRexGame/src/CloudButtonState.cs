/*
 * Holds a button's visibility, label text and enabled flag as plain fields.
 */
namespace LannoRex.Game
{
    public struct CloudButtonState
    {
        public bool Visible;
        public string Label;
        public bool Enabled;
    }
}
