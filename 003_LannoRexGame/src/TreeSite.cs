/*
 * Holds a tree site's position with water, town, houses and altitude values.
 */
namespace LannoRex.Game
{
    public struct TreeSite
    {
        public float X;
        public float Z;
        public float Water;
        public float Town;
        public float Houses;
        public float Altitude;
    }
}
