using System;

namespace LannoRex.Game
{
    /// <summary>
    /// Measures a sound's peak and loudness in one streaming pass.
    /// 
    /// Loudness is the root mean square of the loudest window of <see cref="WindowSeconds"/>,
    /// not an average over the whole clip. Samples are fed in blocks the caller owns, so a
    /// long recording needs no buffer of its own length.
    /// </summary>
    public sealed class LoudnessMeter
    {
        /// <summary>The length of the window loudness is measured over.</summary>
        public const float WindowSeconds = 0.05f;

        private float[] _ring = new float[0];
        private int _window = 1;
        private int _slot;
        private long _frames;
        private double _sum;
        private double _best;

        public float Peak { get; private set; }

        /// <summary>The frame the peak was first reached, counted from zero.</summary>
        public long PeakFrame { get; private set; }

        /// <summary>
        /// The root mean square of the loudest window fed so far. Zero when nothing was fed.
        /// </summary>
        public float Loudness
        {
            get { return _frames == 0 ? 0f : (float)Math.Sqrt(_best / _window); }
        }

        /// <summary>Resets for a stream at this sample rate and of this many frames. The window
        /// is never longer than the stream.</summary>
        public void Begin(int frequency, int frames)
        {
            // At 48 kHz the window is 2400 frames.
            int window = (int)Math.Round((double)(frequency * WindowSeconds));
            // Clamped to the stream length so a clip shorter than the window is measured over its
            // whole length instead of divided by a longer window.
            _window = Math.Max(1, Math.Min(window, Math.Max(1, frames)));
            // The ring is only grown, so meters reused across clips keep their largest buffer.
            if (_ring.Length < _window) _ring = new float[_window];
            _slot = 0;
            _frames = 0;
            _sum = 0.0;
            _best = 0.0;
            Peak = 0f;
            PeakFrame = 0;
        }

        /// <summary>
        /// Feeds <i>count</i> frames starting at frame <i>first</i>, interleaved at
        /// <i>channels</i>. Channels are averaged into one sample per frame.
        /// </summary>
        public void Feed(float[] samples, int first, int count, int channels)
        {
            channels = Math.Max(1, channels);
            int end = first + count;
            for (int i = first; i < end; ++i)
            {
                float mono = Mixed(samples, channels, i);
                float a = Math.Abs(mono);
                if (a > Peak)
                {
                    Peak = a;
                    PeakFrame = _frames;
                }
                _sum += mono * mono;
                // Until the ring has filled once, nothing leaves the sum; the first windows are
                // therefore partial but still divided by the full window length.
                if (_frames >= _window)
                {
                    float out_ = _ring[_slot];
                    _sum -= out_ * out_;
                }
                _ring[_slot] = mono;
                if (++_slot == _window) _slot = 0;
                ++_frames;
                // Kept as the largest window sum so loudness reflects the loudest stretch, not the
                // average.
                if (_sum > _best) _best = _sum;
            }
        }

        private static float Mixed(float[] samples, int channels, int frame)
        {
            if (channels == 1) return samples[frame];
            float sum = 0f;
            int at = frame * channels;
            for (int c = 0; c < channels; ++c) sum += samples[at + c];
            return sum / channels;
        }
    }
}
