using System;

using LannoRex.Core;

namespace LannoRex.Connectors.Direct
{
    /// <summary>The state of a direct link to a launch monitor.</summary>
    public enum DirectLinkState
    {
        /// <summary>
        /// Off is zero, the default.
        /// </summary>
        Off,
        Searching,
        SettingUp,
        Ready,
        Busy
    }

    /// <summary>
    /// A launch monitor reached over a direct link.
    /// </summary>
    public interface IDirectMonitor : IDisposable
    {
        /// <summary>
        /// StateChanged fires when this changes.
        /// </summary>
        DirectLinkState State { get; }

        /// <summary>
        /// Plain-language state under the indicator.
        /// </summary>
        string Detail { get; }

        /// <summary>
        /// The monitor's advertised name once a link is up; empty before that.
        /// </summary>
        string DeviceName { get; }

        /// <summary>
        /// True when the monitor has detected a ball.
        /// </summary>
        bool BallDetected { get; }

        /// <summary>
        /// Battery percentage; null when unknown.
        /// </summary>
        int? BatteryPercent { get; }

        /// <summary>
        /// Raised when the link state changes.
        /// </summary>
        event Action StateChanged;
        /// <summary>
        /// Raised for each shot the monitor measures.
        /// </summary>
        event Action<Shot> ShotMeasured;

        /// <summary>
        /// Starts looking for and setting up the link.
        /// </summary>
        void Start();

        /// <summary>
        /// Keeps the monitor in step with the active player: handedness, club, and the distance
        /// to the target.
        /// </summary>
        void SetPlayer(string handed, string club, double? distanceToTargetMeters);
    }
}
