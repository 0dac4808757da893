namespace LannoRex.Core
{
    /// <summary>
    /// The log surface the core writes to.
    /// </summary>
    public interface ILogSink
    {
        /// <summary>
        /// Level and category come first so a sink can filter before formatting the message.
        /// </summary>
        void Write(LogLevel level, string category, string message);
    }
}
