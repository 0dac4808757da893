/*
 * Compresses raw RGBA frames to JPEG on a background thread and hands each result to the callback
 * that came with it. Submit queues a frame and its callback under a shared lock and wakes the
 * thread. Run waits on the same lock, takes one item, and works out the signature and the JPEG
 * outside the lock, so Submit is not held up by encoding. Dispose sets the stop flag, empties the
 * queue and wakes the thread, which then returns.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace LannoRex.Game
{
    /// <summary>
    /// Compresses the frames, off the thread Unity draws on.
    ///
    /// When more frames wait than <see cref="MostWaiting"/>, the oldest are dropped, so the
    /// encoder keeps up with the most recent pictures.
    /// </summary>
    public sealed class JpegSwingEncoder : ISwingFrameEncoder
    {
        public const int Quality = 80;
        public const int MostWaiting = 8;

        private readonly Thread _thread;
        private bool _stopping;
        private readonly Queue<KeyValuePair<SwingRawFrame, Action<SwingFrame>>> _queue = new Queue<KeyValuePair<SwingRawFrame, Action<SwingFrame>>>();
        private readonly object _lock = new object();

        public JpegSwingEncoder(string name)
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "Swing camera " + name, Priority = System.Threading.ThreadPriority.BelowNormal };
            _thread.Start();
        }

        public int Dropped { get; private set; }

        public void Submit(SwingRawFrame raw, Action<SwingFrame> done)
        {
            lock (_lock)
            {
                // After Dispose a submitted frame is ignored and its callback is never called.
                if (_stopping) return;
                _queue.Enqueue(new KeyValuePair<SwingRawFrame, Action<SwingFrame>>(raw, done));
                // With MostWaiting at 8, a ninth waiting frame pushes out the oldest and raises
                // Dropped to 1; a dropped frame's callback is never called.
                while (_queue.Count > MostWaiting) { _queue.Dequeue(); Dropped++; }
                System.Threading.Monitor.Pulse(_lock);
            }
        }

        private void Run()
        {
            while (true)
            {
                KeyValuePair<SwingRawFrame, Action<SwingFrame>> work;
                lock (_lock)
                {
                    while (_queue.Count == 0 && !_stopping) System.Threading.Monitor.Wait(_lock);
                    if (_stopping) return;
                    work = _queue.Dequeue();
                }

                try
                {
                    var raw = work.Key;
                    float brightness = 0f;
                    var signature = SwingFrameSignature.Of(raw.Rgba, raw.Width, raw.Height, true, out brightness);
                    var jpeg = ImageConversion.EncodeArrayToJPG(raw.Rgba, GraphicsFormat.R8G8B8A8_SRGB,
                        (uint)raw.Width, (uint)raw.Height, 0, Quality);
                    // The callback runs on this encoder thread, and an exception it throws is
                    // caught and logged below like a failed encode.
                    work.Value(new SwingFrame(raw.Time, jpeg, raw.Width, raw.Height, signature, brightness));
                }
                catch (Exception e) { GolfLog.Warn("SwingCamera", "A swing camera frame could not be encoded: " + e.Message); }
            }
        }

        public void Dispose()
        {
            lock (_lock) { _stopping = true; _queue.Clear(); System.Threading.Monitor.PulseAll(_lock); }
        }
    }
}
