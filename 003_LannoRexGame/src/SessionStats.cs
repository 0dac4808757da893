using LannoRex.Core;

namespace LannoRex.Game
{
    /// <summary>
    /// This session's shots, as the statistics page, the caddie and the swing clips read them:
    /// one log for the whole process, written by <see cref="SessionRecorder"/>.
    /// </summary>
    public static class SessionStats
    {
        public static SessionLog Log { get; } = new SessionLog();

        // Each editor Play starts a new session.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() => Log.Clear();
    }
}
