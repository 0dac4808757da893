/*
 * Gathers what a screen tag must keep off: an optional line, hole line and ball circle, each with
 * its Has flag, plus screen size and boxes already taken.
 */
using System.Collections.Generic;

namespace LannoRex.Game
{
    public struct TagKeepOff
    {
        public bool HasLine;
        public float LineFromX;
        public float LineFromY;
        public float LineToX;
        public float LineToY;
        public bool HasHoleLine;
        public float HoleLineFromX;
        public float HoleLineFromY;
        public float HoleLineToX;
        public float HoleLineToY;
        public bool HasBall;
        public float BallX;
        public float BallY;
        public float BallRadius;
        public float ScreenWidth;
        public float ScreenHeight;
        public List<ScreenBox> Taken;
    }
}
