/*
 * Declares a disposable swing frame source: angle, device, status, problem text, preview texture,
 * Start, and Poll delivering raw frames to a callback.
 */
using System;
using LannoRex.Core;
using UnityEngine;

namespace LannoRex.Game
{
    public interface ISwingFrameSource : IDisposable
    {
        SwingAngle Angle { get; }
        string Device { get; }
        bool IsRunning { get; }
        string Problem { get; }
        Texture Preview { get; }
        void Start();
        void Poll(double now, Action<SwingRawFrame> deliver);
    }
}
