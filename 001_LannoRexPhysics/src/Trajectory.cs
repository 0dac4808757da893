using LannoRex.Core;

namespace LannoRex.Physics
{
    /// <summary>One sample of the ball's path: when, where, how it moves and in which phase.</summary>
    public readonly struct TrajectoryPoint
    {
        public TrajectoryPoint(double time, Vec3 position, Vec3 velocity, double spinRate, BallPhase phase)
        {
            Time = time;
            Position = position;
            Velocity = velocity;
            SpinRate = spinRate;
            Phase = phase;
        }

        public double Time { get; }
        public Vec3 Position { get; }
        public Vec3 Velocity { get; }
        /// <summary>Radians per second.</summary>
        public double SpinRate { get; }
        public BallPhase Phase { get; }
    }

    /// <summary>Something that happened to the ball: what, when, where, on which surface and at
    /// what speed.</summary>
    public readonly struct TrajectoryEvent
    {
        public TrajectoryEvent(TrajectoryEventType type, double time, Vec3 position, SurfaceType surface, double speed)
        {
            Type = type;
            Time = time;
            Position = position;
            Surface = surface;
            Speed = speed;
        }

        public TrajectoryEventType Type { get; }
        public double Time { get; }
        public Vec3 Position { get; }
        public SurfaceType Surface { get; }
        /// <summary>Metres per second.</summary>
        public double Speed { get; }
    }
}
