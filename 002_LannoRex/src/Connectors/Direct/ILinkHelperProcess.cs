using System;

namespace LannoRex.Connectors.Direct
{
    /// <summary>
    /// The operating system a helper executable runs on.
    /// </summary>
    public enum HelperOs
    {
        /// <summary>
        /// Windows is zero, the default.
        /// </summary>
        Windows,
        MacOS,
        Linux
    }

    /// <summary>
    /// The kind of one line-delimited message off the helper.
    /// </summary>
    public enum LinkMessageKind
    {
        /// <summary>
        /// Unknown is zero, for lines whose kind is not recognised.
        /// </summary>
        Unknown,
        Status,
        Shot,
        Log,
        Player
    }

    /// <summary>
    /// The link helper process, as the rest of the app sees it.
    /// </summary>
    public interface ILinkHelperProcess : IDisposable
    {
        /// <summary>
        /// One message; null when the helper process has exited or its output has gone away.
        /// </summary>
        string ReadLine();

        /// <summary>
        /// False when the helper's input is gone.
        /// </summary>
        bool WriteLine(string line);

        /// <summary>
        /// Stops the helper.
        /// </summary>
        void Stop();
    }
}
