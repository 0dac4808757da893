using System;
using System.Collections.Generic;

namespace LannoRex.Core
{
    // One frame of a camera's video, with the time it was taken.
    //
    // Jpeg is the whole frame at full size, not a small thumbnail - a saved swing is
    // played back, so it must be there to be watched.
    public sealed class SwingFrame
    {
        public SwingFrame(double time, byte[] jpeg, int width, int height, byte[] thumbnail, float brightness)
        {
            Time = time;
            // A null Jpeg becomes an empty array so byte counting never sees null.
            Jpeg = jpeg ?? new byte[0];
            Width = width;
            Height = height;
            Thumbnail = thumbnail;
            Brightness = brightness;
        }

        public double Time { get; }       // seconds
        public byte[] Jpeg { get; }
        public int Width { get; }
        public int Height { get; }

        // The motion zone, small and stored as frames are taken so working out which
        // moved never means going back to the full-size images.
        public byte[] Thumbnail { get; }
        public float Brightness { get; }          // 0 pitch black .. 1 blown out

        // Change against the frame before it, 0..1; the first frame has none.
        public float Motion { get; internal set; }
    }

    // The last few seconds of a camera's video, held in memory so that an event found
    // LATER can still be recorded.
    //
    // Bounded by time and by frame count, oldest out first: every second kept is a
    // second of full-size JPEGs held in memory.
    //
    // Thread safe: every member takes the ring's own lock.
    public sealed class SwingFrameRing
    {
        public const double DefaultSeconds = 8.0;

        private readonly Queue<SwingFrame> _frames = new Queue<SwingFrame>();
        private readonly object _lock = new object();
        private SwingFrame _newest;
        private long _bytes;

        public SwingFrameRing(double seconds = DefaultSeconds, int maxFrames = 600)
        {
            // A zero or negative window falls back to 8 s; at least two frames are always allowed.
            Seconds = seconds > 0 ? seconds : DefaultSeconds;
            MaxFrames = Math.Max(2, maxFrames);
        }

        public double Seconds { get; }    // how much of the past to keep
        public int MaxFrames { get; }     // how many, whatever that comes to

        public int Count { get { lock (_lock) return _frames.Count; } }
        public long Bytes { get { lock (_lock) return _bytes; } }
        public double NewestTime { get { lock (_lock) return _newest != null ? _newest.Time : double.NaN; } }

        // Returns false, leaving it be, for a frame older than the last: a saved swing
        // must be in the order it happened, so such a frame is dropped rather than
        // played out of place.
        public bool Add(SwingFrame frame)
        {
            if (frame == null) return false;
            lock (_lock)
            {
                // An equal time is accepted; only a strictly older frame is refused.
                if (_newest != null && frame.Time < _newest.Time) return false;

                // Motion is set here, against the previous frame, so it depends on the order
                // frames are added. Mismatched or missing thumbnails give 0.
                frame.Motion = _newest != null ? SwingFrameSignature.Difference(_newest.Thumbnail, frame.Thumbnail) : 0f;

                _frames.Enqueue(frame);
                _bytes += frame.Jpeg.Length;
                _newest = frame;

                var oldestAllowed = frame.Time - Seconds;
                while (_frames.Count > MaxFrames
                       || (_frames.Count > 1 && _frames.Peek().Time < oldestAllowed))
                    _bytes -= _frames.Dequeue().Jpeg.Length;
                return true;
            }
        }

        // Every frame whose time falls within [start, end], in playback order.
        public List<SwingFrame> Window(double start, double end)
        {
            var window = new List<SwingFrame>();
            lock (_lock)
            {
                // Queue order is oldest first; Add refuses older frames, so this is time order.
                foreach (var frame in _frames)
                    if (frame.Time >= start && frame.Time <= end) window.Add(frame);
            }
            return window;
        }

        public void Clear()
        {
            // Clearing _newest means the next frame is accepted whatever its time and gets motion
            // 0.
            lock (_lock) { _frames.Clear(); _newest = null; _bytes = 0; }
        }
    }
}
