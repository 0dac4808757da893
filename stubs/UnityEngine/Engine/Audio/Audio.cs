// Part of the stand-in for the Unity engine: sound. Clips hold their samples and sources hold their settings and play
// state; nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }

    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        /// <summary>
        /// Both values are fixed here; in Unity they reflect the clip's import settings and whether
        /// its data is loaded yet.
        /// </summary>
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        /// <summary>
        /// Loads nothing and always reports success, whereas Unity actually loads the clip's data.
        /// </summary>
        public bool LoadAudioData() => true;

        public bool SetData(float[] data, int offsetSamples) => SetData(new ReadOnlySpan<float>(data), offsetSamples);

        public bool SetData(ReadOnlySpan<float> data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            data.Slice(0, Math.Max(0, Math.Min(data.Length, _data.Length - start))).CopyTo(new Span<float>(_data, start, _data.Length - start));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples) => GetData(new Span<float>(data), offsetSamples);

        public bool GetData(Span<float> data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            int count = Math.Max(0, Math.Min(data.Length, _data.Length - start));
            new ReadOnlySpan<float>(_data, start, count).CopyTo(data);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        double _stopAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool bypassListenerEffects { get; set; }
        public int timeSamples { get; set; }

        // Playing for the clip's length (or until stopped, when looping), by the game's clock.
        public bool isPlaying => clip != null && isActiveAndEnabled && Time.timeAsDouble < _stopAt;

        public void Play() => PlayDelayed(0f);

        public void PlayDelayed(float delay)
            => _stopAt = loop ? double.MaxValue : Time.timeAsDouble + delay + (clip != null ? clip.length / Math.Max(0.01f, Math.Abs(pitch)) : 0f);

        public void Stop() => _stopAt = 0;

        /// <summary>
        /// Does nothing here, where Unity plays the clip once on this source at the scaled volume.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public sealed class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public sealed class AudioListener : Behaviour { }

    public static class AudioSettings
    {
        /// <summary>
        /// Fixed values here; Unity reports the rate and DSP buffer sizes the audio output really
        /// uses.
        /// </summary>
        public static int outputSampleRate => 48000;

        public static void GetDSPBufferSize(out int bufferLength, out int numBuffers)
        {
            bufferLength = 1024;
            numBuffers = 4;
        }

        /// <summary>
        /// Never raised, since nothing in this class invokes it; Unity raises it when the audio
        /// configuration changes.
        /// </summary>
        public static event Action<bool> OnAudioConfigurationChanged;
    }
}
