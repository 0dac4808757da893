/*
 * A struct, copied on assignment, holding a player, metres, a holed flag and a position.
 */
namespace LannoRex.Core
{
    public struct SideGameMark
    {
        public int Player;
        public double Meters;
        public bool Holed;
        public Vec3 At;
    }
}
