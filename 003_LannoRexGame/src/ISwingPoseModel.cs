/*
 * Declares a disposable pose model: Begin on a cropped texture, TryEnd for float output.
 */
using System;
using UnityEngine;

namespace LannoRex.Game
{
    public interface ISwingPoseModel : IDisposable
    {
        bool Begin(Texture frame, float cropLeft, float cropSize);
        bool TryEnd(out float[] output);
    }
}
