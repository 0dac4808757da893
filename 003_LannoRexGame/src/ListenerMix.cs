using System;

namespace LannoRex.Game
{
    /// <summary>
    /// One listener sound bus: a low-pass muffle, then a look-ahead safety limiter on the way out.
    /// 
    /// The limiter delays the signal by <see cref="LatencyFrames"/> frames. A gain follower
    /// tracks the smallest gain any frame in that window needs to stay under
    /// <see cref="Ceiling"/>, ramps toward it over the window, and releases slowly afterwards.
    /// Below the ceiling the gain is held at one.
    /// </summary>
    public sealed class ListenerMix
    {
        /// <summary>The most interleaved channels this bus processes.</summary>
        public const int MostChannels = 8;

        /// <summary>The highest sample magnitude the bus lets out.</summary>
        public const float Ceiling = 0.891f;

        /// <summary>The look-ahead window, in seconds.</summary>
        public const float LookaheadSeconds = 0.0015f;

        /// <summary>Time constant of the limiter's release back toward unity gain.</summary>
        public const float ReleaseSeconds = 0.2f;

        /// <summary>Frames per muffle block; the filter is retuned once per block.</summary>
        private const int StepFrames = 32;

        private const float Tiny = 1e-20f;

        private readonly int _rate;
        private readonly int _look;
        private readonly float[] _delay;
        private readonly float[] _needs;
        private readonly double[] _ramp;
        private readonly double _releaseStep;

        private volatile float _muffleTarget;
        private float _muffle;

        private int _channels;
        private int _at;
        private int _needAt;
        private int _sinceNeed;
        private int _unheld;
        private double _released;
        private double _rampSum;

        private readonly float[] _low1 = new float[MostChannels];
        private readonly float[] _low2 = new float[MostChannels];
        private bool _muffleIdle = true;

        /// <param name="sampleRate">The output device's rate; 48 kHz is assumed when it is
        /// not positive.</param>
        public ListenerMix(int sampleRate)
        {
            // A zero or negative rate would make the release step and look-ahead length
            // meaningless, so 48 kHz is used instead.
            _rate = sampleRate > 0 ? sampleRate : 48000;
            // At 48 kHz, 0.0015 s rounds to 72 frames; very low rates still get at least one
            // frame.
            _look = Math.Max(
                1,
                (int)Math.Round((double)(_rate * LookaheadSeconds)));
            _delay = new float[_look * MostChannels];
            // One more slot than the delay, so the need ring covers the frame being written and
            // the whole window ahead of the delayed frame.
            _needs = new float[_look + 1];
            _ramp = new double[_look];
            // Per-frame one-pole coefficient: at 48 kHz, 1 - exp(-1/9600) is about 0.000104, so a
            // release covers about 63% of the gap in 0.2 s.
            _releaseStep = 1.0 - Math.Exp(-1.0 / (ReleaseSeconds * _rate));
            Reset(0);
        }

        /// <summary>Written from the game thread, read on the audio thread once per block.
        /// Clamped to [0, 1].</summary>
        public float MuffleTarget
        {
            get { return _muffleTarget; }
            set { _muffleTarget = value > 0f ? value < 1f ? value : 1f : 0f; }
        }

        public float Muffle { get { return _muffle; } }

        /// <summary>Jumps the muffle straight to its target instead of easing.</summary>
        public void SettleMuffle()
        {
            _muffle = _muffleTarget;
        }

        /// <summary>The mean limiter gain over the look-ahead window.</summary>
        public float Gain { get { return (float)(_rampSum / _look); } }

        public int LatencyFrames { get { return _look; } }

        public int SampleRate { get { return _rate; } }

        /// <summary>
        /// Transforms a block of interleaved samples in place. The delay line carries over from
        /// the previous block.
        /// </summary>
        public void Process(float[] data, int channels)
        {
            if (data == null || channels <= 0) return;
            if (channels > MostChannels)
            {
                // Too many channels to run through the bus: only clamp to the ceiling.
                HoldBelowCeiling(data);
                return;
            }
            // A change of channel count would misread the interleaved delay line, so all limiter
            // and filter state starts over.
            if (channels != _channels) Reset(channels);

            int frames = data.Length / channels;
            // Read once per block so the whole call eases toward one target even if the game
            // thread writes mid-block.
            float target = _muffleTarget;
            for (int done = 0; done < frames; done += StepFrames)
            {
                int count = Math.Min(StepFrames, frames - done);
                // Keeps filtering while the muffle is still easing out after the target reaches
                // zero.
                bool muffled = target > 0f || _muffle > 0f;
                if (muffled)
                {
                    _muffle = MixRules.EaseMuffle(
                        _muffle, target, count / (float)_rate);
                    MuffleFrames(data, done, count);
                }
                else if (!_muffleIdle)
                {
                    // Fully open again: drop the filter state so it starts clean next time.
                    Array.Clear(_low1, 0, MostChannels);
                    Array.Clear(_low2, 0, MostChannels);
                    _muffleIdle = true;
                }
                LimitFrames(data, done, count);
            }
        }

        /// <summary>
        /// A two-pole low-pass at the cutoff for the current muffle, mixed with the dry signal
        /// by <see cref="MixRules.MuffleWet"/> and scaled by <see cref="MixRules.MuffleLevel"/>.
        /// Every input sample passes through <see cref="Clean"/> first.
        /// </summary>
        private void MuffleFrames(float[] data, int first, int count)
        {
            _muffleIdle = false;
            float cutoff = Math.Min(
                MixRules.MuffleCutoffHz(_muffle), 0.45f * _rate);
            double k = Math.Tan(Math.PI * cutoff / _rate);
            // Butterworth two-pole low-pass in trapezoidal state-variable form; the square root of
            // two sets the Q.
            double norm = 1.0 / (1.0 + k * (k + Math.Sqrt(2.0)));
            float b0 = (float)norm, b1 = (float)(k * norm), b2 = (float)(k * k * norm);
            float wet = MixRules.MuffleWet(_muffle), level = MixRules.MuffleLevel(_muffle);
            int channels = _channels;
            for (int c = 0; c < channels; c++)
            {
                float s1 = _low1[c], s2 = _low2[c];
                for (int f = first; f < first + count; f++)
                {
                    int i = f * channels + c;
                    float dry = Clean(data[i]);
                    float v = dry - s2;
                    float o = b0 * s1 + b1 * v;
                    float w = s2 + b1 * s1 + b2 * v;
                    s1 = 2f * o - s1;
                    s2 = 2f * w - s2;
                    // Wet blends dry toward filtered, so at muffle zero the output is the dry
                    // signal times level one.
                    data[i] = (dry + wet * (w - dry)) * level;
                }
                // Near-zero state is flushed to zero so a decaying tail cannot slide into denormal
                // values and slow the audio thread.
                _low1[c] = Math.Abs(s1) < Tiny ? 0f : s1;
                _low2[c] = Math.Abs(s2) < Tiny ? 0f : s2;
            }
        }

        /// <summary>
        /// The limiter. Each frame's peak sets the gain it needs; the smallest need within the
        /// look-ahead window is taken at once and released slowly, and the gain applied to the
        /// delayed frame is the mean of that value over the window. The output is clamped to
        /// the ceiling as a last guard.
        /// </summary>
        private void LimitFrames(float[] data, int first, int count)
        {
            int channels = _channels;
            for (int f = first; f < first + count; f++)
            {
                int i = f * channels;
                float peak = 0f;
                for (int c = 0; c < channels; c++)
                {
                    float x = Clean(data[i + c]);
                    data[i + c] = x;
                    float m = Math.Abs(x);
                    if (m > peak) peak = m;
                }
                // The gain this frame needs, kept for the length of the window.
                float need = peak > Ceiling ? Ceiling / peak : 1f;
                _needs[_needAt] = need;
                // The need ring has one more slot than the delay line, so it wraps at _look rather
                // than _look - 1.
                _needAt = _needAt == _look ? 0 : _needAt + 1;
                // Counts frames since the last need below one; once past the window, the minimum
                // scan is skipped because every slot holds one.
                if (need < 1f) _sinceNeed = 0;
                else if (_sinceNeed <= _look) ++_sinceNeed;
                // Drop to the smallest need at once, release toward it otherwise.
                float held = 1f;
                if (_sinceNeed <= _look)
                    for (int w = 0; w <= _look; ++w) if (_needs[w] < held) held = _needs[w];
                // Attack is instant to the window's lowest need; only the return upward is
                // smoothed.
                if (held < _released) _released = held;
                else _released += (held - _released) * _releaseStep;
                // Snap to unity once the release is close enough.
                if (held >= 1f && _released > 0.999999) _released = 1d;

                // A running sum replaces re-adding the window each frame; the outgoing ramp value
                // is subtracted before it is overwritten.
                _rampSum += _released - _ramp[_at];
                _ramp[_at] = _released;
                if (_released < 1d) _unheld = 0;
                else if (++_unheld >= _look) { _rampSum = _look; _unheld = _look; }
                float gain = (float)(_rampSum / _look);
                if (gain > 1f) gain = 1f;

                int slot = _at * MostChannels;
                for (int c = 0; c < channels; c++)
                {
                    float v = data[i + c];
                    // The delayed frame, written _look frames ago, is scaled by a gain that
                    // already reflects every peak up to this frame.
                    float o = _delay[slot + c] * gain;
                    data[i + c] = o > Ceiling ? Ceiling : o < -Ceiling ? -Ceiling : o;
                    _delay[slot + c] = v;
                }
                _at = _at + 1 == _look ? 0 : _at + 1;
            }
        }

        private void Reset(int channels)
        {
            _channels = channels;
            Array.Clear(_delay, 0, _delay.Length);
            for (int n = 0; n < _needs.Length; ++n) _needs[n] = 1f;
            for (int n = 0; n < _ramp.Length; ++n) _ramp[n] = 1d;
            _rampSum = _look;
            _released = 1d;
            // Starts past the window so the first frames skip the minimum scan.
            _sinceNeed = _look + 1;
            _unheld = _look;
            _at = 0;
            _needAt = 0;
            Array.Clear(_low1, 0, MostChannels);
            Array.Clear(_low2, 0, MostChannels);
            _muffleIdle = true;
        }

        private static void HoldBelowCeiling(float[] data)
        {
            for (int n = 0; n < data.Length; ++n)
            {
                float x = Clean(data[n]);
                data[n] = x > Ceiling ? Ceiling : x < -Ceiling ? -Ceiling : x;
            }
        }

        private static float Clean(float x)
        {
            // NaN and infinities fail both comparisons and become zero, as do finite values beyond
            // a million, so one bad sample cannot poison the filter state or the limiter sum.
            return x > -1.0e6f && x < 1.0e6f ? x : 0f;
        }
    }
}
