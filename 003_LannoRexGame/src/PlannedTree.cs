/*
 * Holds one planned tree's ground position, species index, height and width scales, rotation and
 * removed flag.
 */
namespace LannoRex.Game
{
    public struct PlannedTree
    {
        public float X;
        public float Z;
        public int Species;
        public float HeightScale;
        public float WidthScale;
        public float Rotation;
        public bool Removed;
    }
}
