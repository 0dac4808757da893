/*
 * Shared physics vocabulary: surface, event, phase and rules enums, flight and ground state
 * structs, and the interfaces through which the simulator samples terrain, asks for aerodynamic
 * coefficients and resolves obstacle hits, plus regulation ball constants.
 */
using LannoRex.Core;
namespace LannoRex.Physics {
public enum SurfaceType { Tee, Fairway, Rough, Green, Bunker, Water, CartPath, Native, SecondaryCut }

public struct AimLineRun { public SurfaceType Surface; public double From,To; public bool Open; }

public enum DropKind { Lateral, BackOnTheLine, Replay, TwoClubLengths, FreeRelief, AsItLies, FairwayDrop }

public enum InflatablePart { Ring, Arch, Floor }

public enum TrajectoryEventType { Launch, Bounce, RollStart, Rest, Splash, Obstacle, Knock, Flagstick, WaterSkip, CupRim, CupEntry, CupBottom, CupLipOut, Inflatable, WallImpact, PadStrike, MissileStrike, OutOfBounds }

public enum ObstacleKind { Trunk, Foliage, Solid, Flagstick, Inflatable, SoftFloor }

public enum CaddieAdviceKind { None, LayUp, BackIntoPlay, CarryTheWater }

public enum OpponentIntent { Putt, TeeShot, Approach, LayUp, Chip, Recovery }

public enum ReliefSituation { PenaltyArea, Unplayable, Path, OutOfBounds }

public enum BallPhase { Flight, Roll, Rest, CupRim, CupWall, CupBottom }

public struct FlightState { public Vec3 Position, Velocity; public double SpinRate; public Vec3 SpinAxis; }

public struct GroundState { public Vec3 Position, Velocity, Spin; }

/// <summary>
/// Sample is called with horizontal X/Z coordinates and returns the terrain at that point.
/// </summary>
public interface IGround { GroundSample Sample(double x, double z); }

public interface IAeroModel {
    void GetCoefficients(double spinFactor, double reynolds, out double dragCoefficient, out double liftCoefficient);
    double SpinDecayRate(double spinRate, double airSpeed, double airDensity);
}

/// <summary>
/// State is passed by ref so an implementation can change the ball's flight in place while
/// reporting the contact.
/// </summary>
public interface IObstacleField { bool Interact(Vec3 previousPosition, ref FlightState state, out ObstacleContact contact); }

public static class GolfBall {
    /// <summary>
    /// Values are in kilograms and metres. Radius is Diameter/2, CrossSectionArea is π·Radius², and
    /// MomentOfInertia is 0.4·Mass·Radius², as for a solid sphere.
    /// </summary>
    public const double Mass = 0.04593,
        Diameter = 0.04267,
        Radius = 0.021335,
        CrossSectionArea = 0.0014299971341046563,
        MomentOfInertia = 8.3626078377e-06;
}
} // namespace LannoRex.Physics
