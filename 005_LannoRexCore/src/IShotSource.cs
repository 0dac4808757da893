using System;

namespace LannoRex.Core
{
    /// <summary>
    /// A capture device feeding ball-flight data.
    /// </summary>
    public interface IShotSource
    {
        string Name { get; }
        /// <summary>
        /// Subscribers receive each shot as the source reports it.
        /// </summary>
        event Action<Shot> ShotReceived;
    }
}
