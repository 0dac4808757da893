/*
 * Holds one player's index, ball position, remote flag and name together.
 */
using LannoRex.Core;

namespace LannoRex.Game
{
    public struct CompanionBall
    {
        public int Player;
        public Vec3 Ball;
        public bool Remote;
        public string Name;
    }
}
