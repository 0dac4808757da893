/*
 * Declares a play area's ground, obstacles, optional target and cup positions, and shot steps:
 * setup, prepare, playback cutoff, finish.
 */
using LannoRex.Core;
using LannoRex.Physics;

namespace LannoRex.Game
{
    public interface IPlayArea
    {
        IGround Ground { get; }
        IObstacleField Obstacles { get; }
        Vec3? TargetPosition { get; }
        Vec3? CupPositionForSimulation { get; }
        bool CanPlay { get; }
        ShotSetup GetShotSetup();
        Shot PrepareShot(Shot shot);
        double? GetPlaybackCutoff(Shot shot, ShotResult result);
        void OnShotFinished(Shot shot, ShotResult result);
    }
}
