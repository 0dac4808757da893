/*
 * Holds a player's per-hole state: ball, strokes, holed and placed flags, a nullable last stroke
 * origin, ending, and auto-putt and drop counts.
 */
using LannoRex.Core;

namespace LannoRex.Game
{
    public struct PlayerHoleState
    {
        public Vec3 Ball;
        public int Strokes;
        public bool HoledOut;
        public bool Placed;
        public bool TeeAgain;
        public Vec3? LastStrokeFrom;
        public bool LastStrokeFromTee;
        public bool PenaltySinceShot;
        public HoleEnding Ending;
        public int AutoPutts;
        public int FairwayDrops;
    }
}
