namespace LannoRex.Core
{
    /// <summary>A rectangle on screen in pixels: left and top edges, width and height.</summary>
    public readonly struct HudRect
    {
        public HudRect(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public float X { get; }
        public float Y { get; }
        public float Width { get; }
        public float Height { get; }
    }
}
