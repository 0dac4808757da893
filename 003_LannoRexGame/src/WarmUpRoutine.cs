/*
 * Lists six warm-up routines, from Drive through to Rehearsal.
 */
namespace LannoRex.Game
{
    public enum WarmUpRoutine
    {
        Drive,
        WaggleDrive,
        Iron,
        Pitch,
        Mishit,
        Rehearsal,
    }
}
