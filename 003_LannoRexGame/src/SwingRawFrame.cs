/*
 * Holds one raw frame's RGBA bytes, pixel width and height, and time.
 */
namespace LannoRex.Game
{
    public struct SwingRawFrame
    {
        public byte[] Rgba;
        public int Width;
        public int Height;
        public double Time;
    }
}
