/*
 * Accepts a raw swing frame and reports the resulting SwingFrame through a callback.
 */
using System;
using LannoRex.Core;

namespace LannoRex.Game
{
    public interface ISwingFrameEncoder : IDisposable
    {
        void Submit(SwingRawFrame raw, Action<SwingFrame> done);
    }
}
