// Stand-ins for three other mods, with only the members the plug-in's links look up, each doing its
// plain work, plus the calls through which the example plays each mod's part (Report, Set, Play,
// Stop):
// - WeatherRegistry: the weather name it reports for a level (combined "A + B", progressing "A > B").
// - LethalElements: the solar flare weather, and the walkie distortion filter it puts on sources.
// - Mimic+: a radio line (an "mp_radio_3d" AudioSource) playing under a walkie.
using System.Collections.Generic;
using UnityEngine;

namespace WeatherRegistry
{
    public static class WeatherManager
    {
        private static string _reported;

        public static bool IsSetupFinished => true;

        /// <summary>The name set by Report, else the level's vanilla weather.</summary>
        public static string GetCurrentWeatherName(SelectableLevel level, bool ignoreOverride = false)
        {
            return _reported ?? level.currentWeather.ToString();
        }

        public static void Report(string name) { _reported = name; }
    }
}

namespace VoxxWeatherPlugin.Weathers
{
    public class SolarFlareWeather : MonoBehaviour
    {
        public static SolarFlareWeather Instance { get; private set; }

        public bool IsActive { get; private set; }

        private void Awake() { Instance = this; }

        /// <summary>Turns today's solar flare on or off.</summary>
        public static void Set(bool on)
        {
            if (Instance == null) new GameObject("SolarFlareWeather").AddComponent<SolarFlareWeather>();
            Instance.IsActive = on;
        }
    }
}

namespace VoxxWeatherPlugin.Behaviours
{
    /// <summary>Radio distortion on one source: the signal is driven hard and clipped.</summary>
    public class WalkieDistortionFilter : MonoBehaviour
    {
        private void OnAudioFilterRead(float[] data, int channels)
        {
            for (int i = 0; i < data.Length; i++) data[i] = Mathf.Clamp(data[i] * 4f, -0.4f, 0.4f);
        }
    }

    public static class WalkieDistortionManager
    {
        private static readonly Dictionary<AudioSource, WalkieDistortionFilter> Filters = new Dictionary<AudioSource, WalkieDistortionFilter>();

        public static WalkieDistortionFilter GetOrAddFilter(AudioSource source)
        {
            if (Filters.TryGetValue(source, out var f) && f != null) return f;
            return Filters[source] = source.gameObject.AddComponent<WalkieDistortionFilter>();
        }

        public static void EnableVoiceChatDistortion(WalkieDistortionFilter filter) { filter.enabled = true; }

        public static void ClearFilterCache(AudioSource source)
        {
            if (Filters.TryGetValue(source, out var f) && f != null) f.enabled = false;
            Filters.Remove(source);
        }
    }
}

namespace MimicPlus
{
    public static class RadioPlayer
    {
        private static AudioSource _line;

        public static bool Playing => _line != null && _line.isPlaying;

        /// <summary>A radio line starts on the walkie, from a source of its own under it.</summary>
        public static void Play(WalkieTalkie walkie)
        {
            if (_line == null || _line.transform.parent != walkie.transform)
            {
                var go = new GameObject("mp_radio_3d");
                go.transform.SetParent(walkie.transform);
                _line = go.AddComponent<AudioSource>();
                _line.loop = true;
            }
            _line.Play();
        }

        public static void Stop() { if (_line != null) _line.Stop(); }
    }
}
