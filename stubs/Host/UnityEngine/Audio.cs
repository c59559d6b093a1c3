// Stand-in for Unity's audio: AudioSource state, clips with their samples, the built-in
// high-pass and low-pass filter components (settings only: the engine's own DSP isn't rebuilt),
// and RunFilters, through which the host's part pushes a block of samples the way Unity's audio
// thread does: through OnAudioFilterRead of each enabled component on the source's object.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public sealed class AnimationCurve { }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _endsAt;
        private AnimationCurve _rolloff;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float time { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>The last clip played with PlayOneShot, and how many one-shots have played.</summary>
        public AudioClip lastOneShot { get; private set; }
        public int oneShots { get; private set; }

        /// <summary>A looping source plays until stopped; any other until its clip runs out.</summary>
        public bool isPlaying => _playing && (loop || clip == null || Time.realtimeSinceStartup < _endsAt);

        public void Play()
        {
            _playing = true;
            _endsAt = Time.realtimeSinceStartup + (clip != null ? clip.length - time : 0f);
        }

        public void Stop() { _playing = false; }

        public void PlayOneShot(AudioClip oneShot, float volumeScale = 1f)
        {
            lastOneShot = oneShot;
            oneShots++;
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { _rolloff = curve; }
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _rolloff;

        /// <summary>
        /// Pushes one interleaved block through OnAudioFilterRead of every enabled component on this
        /// source's object, in component order, as Unity's audio thread does.
        /// </summary>
        public void RunFilters(float[] data, int channels)
        {
            foreach (var b in gameObject.GetComponents<MonoBehaviour>())
            {
                if (b.enabled) Engine.Call(b, "OnAudioFilterRead", data, channels);
            }
        }
    }

    public sealed class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float highpassResonanceQ { get; set; } = 1f;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}
