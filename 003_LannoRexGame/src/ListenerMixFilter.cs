using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>
    /// Puts <see cref="ListenerMix"/> on an object's audio through OnAudioFilterRead, and
    /// rebuilds it when the output device's configuration changes.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ListenerMixFilter : MonoBehaviour
    {
        private volatile ListenerMix _mix;
        private float _muffleTarget;

        /// <summary>Written on the game thread, read once per audio block on the audio thread.</summary>
        public float MuffleTarget
        {
            get { return _muffleTarget; }
            set
            {
                _muffleTarget = value;
                ListenerMix mix = _mix;
                // The value is also kept here so a mix rebuilt on a device change picks it up.
                if (mix != null) mix.MuffleTarget = value;
            }
        }

        public float Muffle { get { ListenerMix m = _mix; return m == null ? 0f : m.Muffle; } }

        /// <summary>The limiter's current gain; one when no mix is built.</summary>
        public float LimiterGain { get { ListenerMix m = _mix; return m == null ? 1f : m.Gain; } }

        private void Awake()
        {
            Build();
            // Sample rate changes with the device, and the look-ahead and release depend on it, so
            // the mix is rebuilt rather than patched.
            AudioSettings.OnAudioConfigurationChanged += HandleConfigurationChanged;
        }

        private void OnDestroy()
        {
            AudioSettings.OnAudioConfigurationChanged -= HandleConfigurationChanged;
            // The audio thread may still run a block after this; it reads the field once and then
            // skips.
            _mix = null;
        }

        private void HandleConfigurationChanged(bool deviceWasChanged)
        {
            Build();
        }

        private void Build()
        {
            ListenerMix mix = new ListenerMix(AudioSettings.outputSampleRate);
            mix.MuffleTarget = _muffleTarget;
            // A new mix starts at the current muffle rather than easing into it.
            mix.SettleMuffle();
            // Published only once fully set up; the audio thread reads the field once per block,
            // so it never sees a half-built mix.
            _mix = mix;
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            // One read, so a rebuild between the null check and the call cannot swap the instance.
            ListenerMix mix = _mix;
            if (mix != null) mix.Process(data, channels);
        }
    }
}
