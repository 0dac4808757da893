/*
 * Names shot camera modes: Auto, Tee, Follow or Landing.
 */
namespace LannoRex.Game
{
    public enum ShotCameraMode
    {
        Auto,
        Tee,
        Follow,
        Landing,
    }
}
