/*
 * Adds radio interference to game audio and supports links to other assemblies. InterferenceFilter
 * is a Unity component on an AudioSource. Its OnAudioFilterRead runs RadioDsp.Process on each
 * audio buffer, adding band-limited hiss, pops, bursts, dropouts and ring-modulated garbles.
 * Main-thread code tunes every instance at once through RadioDsp's static volatile fields.
 * One-shot events (bursts, forced dropouts or garbles) are signalled by bumping serial counters,
 * which each DSP instance compares on its next buffer. Sounds renders short noise clips with a
 * similar filter chain, and the three Link classes look up members in other assemblies by
 * reflection once, falling back to defaults when they are missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SignalInterference
{
    /// <summary>
    /// Radio interference on one AudioSource, applied in OnAudioFilterRead.
    /// </summary>
    public class InterferenceFilter : MonoBehaviour
    {
        /// <summary>
        /// These values must match RadioDsp's mode constants, because Mode is passed straight into
        /// Process.
        /// </summary>
        internal const int ModeVoice = 0, ModeRelay = 1, ModeStatic = 2, ModeStaticVoice = 3;

        /// <summary>
        /// Registry of live filters: added in Awake, removed in OnDestroy, walked by AllOff. Used
        /// from the main thread.
        /// </summary>
        internal static readonly List<InterferenceFilter> All = new List<InterferenceFilter>();

        /// <summary>
        /// On and Mode are volatile because the audio thread reads them in OnAudioFilterRead while
        /// main-thread code writes them.
        /// </summary>
        internal volatile bool On;
        internal volatile int Mode;
        private RadioDsp _dsp;

        private void Awake()
        {
            // Mixing the instance id with the tick count gives filters created in the same frame
            // different noise. Integer overflow here simply wraps.
            int seed = GetInstanceID() * 2654435 ^ Environment.TickCount;
            _dsp = new RadioDsp(AudioSettings.outputSampleRate, seed);
            All.Add(this);
        }

        private void OnDestroy()
        {
            On = false;
            All.Remove(this);
        }

        internal void SetOn(bool on)
        {
            // Returns early only when both the flag and the component's enabled state already
            // match.
            if (On == on && enabled == on) return;
            On = on;
            enabled = on;
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (!On) return;
            RadioDsp dsp = _dsp;
            if (dsp == null) return;
            // A DSP exception is swallowed so it never leaves the audio callback. The buffer may
            // be left partly processed.
            try { dsp.Process(data, channels, Mode); } catch { }
        }

        /// <summary>
        /// The kind of source a filter sits on, as its mode.
        /// </summary>
        internal enum Kind
        {
            /// <summary>
            /// Reuses the mode constant, so casting a Kind to int yields the mode directly.
            /// </summary>
            Walkie = ModeRelay,
        }

        internal static InterferenceFilter GetOrAdd(AudioSource src) => GetOrAdd(src, ModeVoice);

        internal static InterferenceFilter GetOrAdd(AudioSource src, Kind kind) => GetOrAdd(src, (int)kind);

        /// <summary>
        /// A newly added filter starts off and disabled until SetOn is called. The mode is
        /// overwritten on every call, even for an existing filter.
        /// </summary>
        internal static InterferenceFilter GetOrAdd(AudioSource src, int mode)
        {
            if (src == null) return null;
            InterferenceFilter filter = src.GetComponent<InterferenceFilter>();
            if (filter == null)
            {
                filter = src.gameObject.AddComponent<InterferenceFilter>();
                filter.On = false;
                filter.enabled = false;
            }
            filter.Mode = mode;
            return filter;
        }

        /// <summary>
        /// BurstLen is written before the serial is bumped. Each instance reads the length only
        /// when it sees the serial change, on its next buffer.
        /// </summary>
        internal static void TriggerBurst(float seconds)
        {
            RadioDsp.BurstLen = seconds;
            RadioDsp.BurstSerial++;
        }

        /// <summary>
        /// Kind 1 starts a dropout and kind 2 a garble. Only instances in voice mode act, and they
        /// act on their next buffer.
        /// </summary>
        internal static void ForceVoiceEvent(int kind)
        {
            RadioDsp.ForceKind = kind;
            RadioDsp.ForceSerial++;
        }

        internal static int VoiceEventSerial => RadioDsp.VoiceEventSerial;

        /// <summary>
        /// Walks backwards so RemoveAt doesn't skip entries. Destroyed Unity components compare
        /// equal to null and are pruned.
        /// </summary>
        internal static void AllOff()
        {
            for (int i = All.Count - 1; i >= 0; i--)
            {
                InterferenceFilter filter = All[i];
                if (filter == null) All.RemoveAt(i);
                else filter.SetOn(false);
            }
        }
    }

    /// <summary>
    /// Radio interference DSP for one audio source, processed per channel.
    /// </summary>
    internal sealed class RadioDsp
    {
        internal const int ModeVoice = 0, ModeRelay = 1, ModeStatic = 2, ModeStaticVoice = 3;

        // Hot settings; written from the main thread, read per buffer.
        internal static volatile float Hiss, DropPerSec, DropMin, DropMax, GarbPerSec, GarbMin, GarbMax;
        internal static volatile int BurstSerial;
        internal static volatile float BurstLen;
        internal static volatile int ForceSerial, ForceKind;
        internal static volatile int VoiceEventSerial;
        internal static volatile bool VoiceEffects = true;

        private const float SignalThreshold = 0.00316f; // -50 dBRMS
        private const float TwoPi = 6.2831855f;

        /// <summary>
        /// Filter, pop, gain and modulation state persists across buffers so the noise stays
        /// continuous between callbacks. The instance is used from one audio thread.
        /// </summary>
        private readonly int _sr;
        private uint _rng;
        private readonly float _kA, _kB, _popDecay, _rampStep;
        private readonly int _holdN;

        private float _lpA, _lpB, _pop, _phase, _ringInc;
        private int _dropLeft, _garbLeft, _burstLeft, _chopLeft;
        private int _holdCount, _lastBurst, _lastForce;
        /// <summary>
        /// One held sample per channel. Channels past the eighth share the last slot.
        /// </summary>
        private readonly float[] _latch = new float[8];
        private float _gain = 1f;
        private bool _chopOn = true;

        /// <summary>
        /// Running counts of dropouts and garbles started by this instance.
        /// </summary>
        internal int Dropouts, Garbles;

        internal RadioDsp(int sampleRate, int seed)
        {
            // Rates of 8000 or below are replaced by 48000.
            _sr = sampleRate > 8000 ? sampleRate : 48000;
            // A xorshift state of zero would stay zero forever, so a zero seed is replaced.
            _rng = (uint)seed; if (_rng == 0) _rng = 0x9E3779B9u;
            // One-pole smoothing coefficients of the form 1 - exp(-w/sr). At 48000, _kA is about
            // 0.359 and _kB about 0.0385.
            _kA = 1f - (float)Math.Exp(-21362.83f / _sr);
            _kB = 1f - (float)Math.Exp(-1884.9557f / _sr);
            // At 48000 a pop falls to 1/e after 144 samples (3 ms).
            _popDecay = (float)Math.Exp(-1.0 / (0.003 * _sr));
            // Gain moves from 0 to 1 in 10 ms. At 48000 that is 1/480 per frame.
            _rampStep = 1f / (0.01f * _sr);
            // Sample-and-hold length used while garbling: 16 frames at 48000 and 15 at 44100.
            _holdN = Math.Max(1, (int)Math.Round(_sr / 3000.0));
            _ringInc = TwoPi * 50f / _sr;
            // Starting from the current serials means a burst or forced event raised before this
            // instance existed is not replayed.
            _lastBurst = BurstSerial;
            _lastForce = ForceSerial;
        }

        /// <summary>
        /// xorshift32 step. The low 24 bits divided by 2^24 give a value in [0, 1).
        /// </summary>
        private float Rand()
        {
            uint v = _rng; v ^= v << 13; v ^= v >> 17; v ^= v << 5; _rng = v;
            return (v & 0xFFFFFF) / 16777216f;
        }

        /// <summary>
        /// Duration is uniform between DropMin and DropMax seconds, with 0.2 to 0.8 s used when
        /// DropMax is not positive. At 48000 that is 9600 to 38400 frames.
        /// </summary>
        private void StartDropout()
        {
            float lo = DropMin, hi = DropMax;
            if (hi <= 0f) { lo = 0.2f; hi = 0.8f; }
            _dropLeft = (int)((lo + Rand() * (hi - lo)) * _sr);
            Dropouts++;
            VoiceEventSerial++;
        }

        private void StartGarble()
        {
            float lo = GarbMin, hi = GarbMax;
            if (hi <= 0f) { lo = 0.5f; hi = 1.5f; }
            _garbLeft = (int)((lo + Rand() * (hi - lo)) * _sr);
            // Zeroing _chopLeft makes the chop toggle on the very next garbled frame.
            _ringInc = TwoPi * (30f + Rand() * 50f) / _sr; // new robot voice
            _chopLeft = 0;
            Garbles++;
            VoiceEventSerial++;
        }

        /// <summary>
        /// Measures input level, picks up serial changes, rolls voice events, then mixes noise and
        /// modulation frame by frame. Finally it writes the working copies back to the fields.
        /// </summary>
        internal void Process(float[] data, int ch, int mode)
        {
            if (data == null || ch <= 0) return;
            int n = data.Length;
            int frames = n / ch;
            if (frames <= 0) return;

            double sq = 0;
            // RMS is taken over every sample of every channel before anything is changed.
            for (int i = 0; i < n; i++) { float s = data[i]; sq += s * s; }
            float inRms = (float)Math.Sqrt(sq / n);

            int bs = BurstSerial;
            if (bs != _lastBurst) { _lastBurst = bs; _burstLeft = (int)(BurstLen * _sr); }
            int fs = ForceSerial;
            if (fs != _lastForce)
            {
                _lastForce = fs;
                // The force serial is consumed in every mode, so a non-voice instance does not act
                // on it later. Only voice mode starts the event.
                if (mode == ModeVoice)
                {
                    if (ForceKind == 1) StartDropout();
                    else if (ForceKind == 2) StartGarble();
                }
            }

            // Vanilla walkie idle: untouched both ways.
            if (mode != ModeVoice && inRms < 1e-6f && _burstLeft <= 0) return;

            // Example: 1024 frames at 48000 is about 0.0213 s. With DropPerSec 0.5 the chance of a
            // dropout in this buffer is about 0.0107.
            float seconds = (float)frames / _sr;

            // Rare voice events are Bernoulli-per-second, not tied to device sample rate.
            if (mode == ModeVoice && VoiceEffects && inRms > SignalThreshold
                && _dropLeft <= 0 && _garbLeft <= 0)
            {
                // A garble is rolled only when no dropout started. Each branch uses its own draw.
                if (Rand() < DropPerSec * seconds) StartDropout();
                else if (Rand() < GarbPerSec * seconds) StartGarble();
            }

            bool staticMixed = mode == ModeStaticVoice;
            float hiss = Hiss * (mode == ModeStatic || staticMixed ? 0.5f : 1f);
            // Per-frame pop thresholds as fractions of the uint range, about 4 pops per second
            // normally and 40 during a burst. At 48000 pops is about 357913.
            uint pops = (uint)(4.0 / _sr * uint.MaxValue);
            uint bpops = (uint)(40.0 / _sr * uint.MaxValue);
            float peak = staticMixed ? 1.8f : 1.4f;

            // Hot locals.
            float kA = _kA, kB = _kB, popDecay = _popDecay, rampStep = _rampStep;
            float lpA = _lpA, lpB = _lpB, pop = _pop, gain = _gain;
            float phase = _phase, ringInc = _ringInc;
            int dropLeft = _dropLeft, garbLeft = _garbLeft, burstLeft = _burstLeft, chopLeft = _chopLeft;
            int holdCount = _holdCount, holdN = _holdN;
            bool chopOn = _chopOn;
            uint rng = _rng;
            int sr = _sr;
            float[] latch = _latch;

            for (int f = 0; f < frames; f++)
            {
                float target = 1f;
                // During a dropout the target gain is 0. Gain ramps toward the target by rampStep,
                // so the voice fades over about 10 ms instead of cutting off.
                if (dropLeft > 0) { dropLeft--; target = 0f; }
                if (gain != target)
                {
                    if (gain < target) { gain += rampStep; if (gain > target) gain = target; }
                    else { gain -= rampStep; if (gain < target) gain = target; }
                }

                rng ^= rng << 13; rng ^= rng >> 17; rng ^= rng << 5;
                // Maps the low 24 bits to [-1, 1).
                float white = (rng & 0xFFFFFF) / 8388608f - 1f;
                lpA += kA * (white - lpA);
                lpB += kB * (lpA - lpB);
                // The difference of the two smoothed signals keeps a band of the white noise,
                // scaled by 2.2.
                float hp = (lpA - lpB) * 2.2f;

                uint hash = rng * 2654435761u;
                // A new pop starts when the hashed state falls under the threshold, with a random
                // sign and size.
                if (hash < pops) pop = white * 0.9f;
                pop *= popDecay;
                // Tiny tails are flushed to exactly zero.
                if (pop < 1e-5f && pop > -1e-5f) pop = 0f;

                // The hiss factor 3 - 2*gain is 1 at full gain and 3 during a dropout, so static
                // rises as the voice is ducked.
                float sig = hp * hiss * (3f - 2f * gain) + pop * hiss * 6f;

                if (burstLeft > 0)
                {
                    burstLeft--;
                    sig += hp * 0.12f;
                    // During a burst, pops are more frequent and start at full white-noise
                    // amplitude.
                    if (hash < bpops) pop = white;
                }

                // ModeStaticVoice keeps the ring modulation and chopping running all the time, not
                // only during a garble.
                bool garbled = garbLeft > 0 || staticMixed;
                float mod = 1f;
                if (garbled)
                {
                    if (garbLeft > 0) garbLeft--;
                    phase += ringInc;
                    if (phase > TwoPi) phase -= TwoPi;
                    if (--chopLeft <= 0)
                    {
                        chopOn = !chopOn;
                        uint r2 = rng * 747796405u + 2891336453u;
                        // (r2 >> 8) lies in [0, 2^24), so each chop segment lasts 30 to 120 ms. In
                        // static-voice mode each new on segment also picks a ring frequency from
                        // 30 to 80 Hz.
                        chopLeft = (int)((0.03f + (r2 >> 8) * (0.09f / 16777216f)) * sr);
                        if (staticMixed && chopOn) ringInc = TwoPi * (30f + (r2 >> 4 & 0xFFFFu) * (50f / 65536f)) / sr;
                    }
                    // Off segments keep 6% of the peak, so the voice stutters instead of going
                    // fully silent.
                    mod = Mathf.Sin(phase) * (chopOn ? peak : peak * 0.06f);
                    // holdCount cycles from 0 to holdN-1, and a new sample is latched only at 0.
                    // This holds each input value for holdN frames.
                    if (++holdCount >= holdN) holdCount = 0;
                }

                int baseI = f * ch;
                for (int c = 0; c < ch; c++)
                {
                    float s = data[baseI + c];
                    if (garbled)
                    {
                        int lc = c < 8 ? c : 7;
                        if (holdCount == 0) latch[lc] = s;
                        s = latch[lc] * mod;
                    }
                    s = s * gain + sig; // ducking attenuates, never amplifies
                    // Hard clip to [-1, 1].
                    if (s > 1f) s = 1f; else if (s < -1f) s = -1f;
                    data[baseI + c] = s;
                }
            }

            _lpA = lpA; _lpB = lpB; _pop = pop; _gain = gain;
            _phase = phase; _ringInc = ringInc;
            _dropLeft = dropLeft; _garbLeft = garbLeft; _burstLeft = burstLeft; _chopLeft = chopLeft;
            _holdCount = holdCount; _chopOn = chopOn; _rng = rng;
        }
    }

    /// <summary>Procedural clips (no bundled assets).</summary>
    internal static class Sounds
    {
        /// <summary>
        /// Ready only checks Static, which Build assigns first.
        /// </summary>
        internal static AudioClip Static, Short, Lost;
        internal static bool Ready => Static != null;

        internal static void Build()
        {
            int sr = AudioSettings.outputSampleRate; if (sr < 8000) sr = 48000;
            // Fixed seeds make each clip identical on every build at the same output rate.
            Static = Make("SignalInterference_static", 1.5f, sr, 1234);
            Short = Make("SignalInterference_short", 0.3f, sr, 4321);
            Lost = Make("SignalInterference_lost", 0.5f, sr, 2468);
        }

        private static AudioClip Make(string name, float seconds, int sr, int seed)
        {
            // At least 64 samples, even for very short lengths.
            int n = Mathf.Max(64, (int)(seconds * sr));
            float[] d = new float[n];
            System.Random rng = new System.Random(seed);
            const float bpf = 21362.83f, bpfQ = 2.2f, hpf = 1884.9557f;
            float kA = 1f - Mathf.Exp(-bpf / sr);
            float kB = 1f - Mathf.Exp(-hpf / sr);
            float popDecay = Mathf.Exp(-1f / (0.003f * sr));
            float lpA = 0f, lpB = 0f, pop = 0f;
            float modAmt = 0.7f; int modLeft = 0;
            for (int i = 0; i < n; i++)
            {
                // Amplitude changes in segments of 20 to 80 ms, at levels between 0.35 and 1.
                if (--modLeft <= 0) { modAmt = 0.35f + (float)rng.NextDouble() * 0.65f; modLeft = (int)((0.02f + (float)rng.NextDouble() * 0.06f) * sr); }
                float white = (float)rng.NextDouble() * 2f - 1f;
                lpA += kA * (white - lpA); lpB += kB * (lpA - lpB);
                // A pop chance of 25/sr per sample gives about 25 pops per second.
                if (rng.NextDouble() < 25.0 / sr) pop = ((float)rng.NextDouble() * 2f - 1f) * (0.5f + (float)rng.NextDouble() * 0.5f);
                pop *= popDecay;
                d[i] = ((lpA - lpB) * bpfQ * 0.5f) * modAmt + pop * 0.5f;
            }
            float peak = 0f; for (int i = 0; i < n; i++) peak = Mathf.Max(peak, Mathf.Abs(d[i]));
            // Scales so the loudest sample is 0.8. An all-zero buffer is left unscaled.
            float norm = peak > 0f ? 0.8f / peak : 1f;
            // Fades of 5 ms at each end (240 samples at 48000), capped at a quarter of the clip.
            int ramp = Mathf.Min(n / 4, (int)(0.005f * sr));
            for (int i = 0; i < n; i++)
            {
                float env = 1f;
                if (i < ramp) env = i / (float)ramp; else if (i > n - ramp) env = (n - i) / (float)ramp;
                d[i] *= norm * env;
            }
            // Mono and not streamed. HideAndDontSave keeps the clip out of the hierarchy and out
            // of scene saving and unloading.
            AudioClip c = AudioClip.Create(name, n, 1, sr, false);
            c.SetData(d, 0);
            c.hideFlags = HideFlags.HideAndDontSave;
            return c;
        }
    }

    // ------------------------------------------------------------------ mod bridges
    internal static class WeatherLink
    {
        /// <summary>
        /// _init is set before the lookup, so a missing or failing lookup is not retried.
        /// </summary>
        private static bool _init;
        private static MethodInfo _getName;
        private static PropertyInfo _setupFinished;

        private static void Init()
        {
            if (_init) return;
            _init = true;
            try
            {
                Type t = QuietTypes.Find("WeatherRegistry.WeatherManager");
                if (t == null) return;
                _getName = AccessTools.Method(t, "GetCurrentWeatherName", new[] { typeof(SelectableLevel), typeof(bool) });
                _setupFinished = AccessTools.Property(t, "IsSetupFinished");
                if (_getName == null) Plugin.Log.LogWarning("WeatherRegistry found but GetCurrentWeatherName(level, bool) is missing; using the vanilla weather name.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("WeatherRegistry lookup failed: " + e.Message); }
        }

        /// <summary>
        /// Falls back to the level's vanilla weather enum name in these cases: the external manager
        /// type is absent, its method is missing, setup isn't finished, the call throws, or it
        /// returns null or empty. A null level gives "None".
        /// </summary>
        private static string Ask(SelectableLevel level, bool ignoreOverride)
        {
            if (level == null) return "None";
            Init();
            if (_getName != null)
            {
                try
                {
                    // If the IsSetupFinished property isn't found, the method is called without
                    // that check.
                    if (_setupFinished == null || (bool)_setupFinished.GetValue(null, null))
                    {
                        string n = _getName.Invoke(null, new object[] { level, ignoreOverride }) as string;
                        if (!string.IsNullOrEmpty(n)) return n;
                    }
                }
                catch { /* fall through */ }
            }
            return level.currentWeather.ToString();
        }

        /// <summary>
        /// DisplayName passes false and CurrentName passes true as the ignoreOverride argument.
        /// </summary>
        internal static string DisplayName(SelectableLevel level) => Ask(level, false);
        internal static string CurrentName(SelectableLevel level) => Ask(level, true);
    }

    internal static class FlareLink
    {
        private static bool _init, _warned;
        private static PropertyInfo _instance, _isActive;
        private static MethodInfo _getOrAdd, _enable, _clear;
        /// <summary>
        /// Found needs the static Instance and the IsActive property. CanFilter needs the filter
        /// getter and the enable method.
        /// </summary>
        internal static bool Found { get { Init(); return _instance != null && _isActive != null; } }
        internal static bool CanFilter { get { Init(); return _getOrAdd != null && _enable != null; } }

        private static void Init()
        {
            if (_init) return;
            _init = true;
            try
            {
                var statics = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
                var inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                Type flare = QuietTypes.Find("VoxxWeatherPlugin.Weathers.SolarFlareWeather");
                if (flare != null)
                {
                    _instance = flare.GetProperty("Instance", statics);
                    _isActive = flare.GetProperty("IsActive", inst);
                }
                Type wm = QuietTypes.Find("VoxxWeatherPlugin.Behaviours.WalkieDistortionManager");
                if (wm != null)
                {
                    _getOrAdd = wm.GetMethod("GetOrAddFilter", statics, null, new[] { typeof(AudioSource) }, null);
                    Type ft = _getOrAdd != null ? _getOrAdd.ReturnType : null;
                    // The enable method is looked up by the getter's return type, so it binds to
                    // whatever filter type that getter returns.
                    if (ft != null) _enable = wm.GetMethod("EnableVoiceChatDistortion", statics, null, new[] { ft }, null);
                    _clear = wm.GetMethod("ClearFilterCache", statics, null, new[] { typeof(AudioSource) }, null);
                }
                if (flare != null && (_instance == null || _isActive == null))
                    Plugin.Log.LogWarning("LethalElements found but SolarFlareWeather.Instance/IsActive is missing; flare days aren't detected.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("LethalElements lookup failed: " + e.Message); }
        }

        /// <summary>
        /// Returns false when the members are missing, the instance is null, or reading it throws.
        /// </summary>
        internal static bool Active()
        {
            Init();
            if (_instance == null || _isActive == null) return false;
            try
            {
                UnityEngine.Object flare = _instance.GetValue(null, null) as UnityEngine.Object;
                return flare != null && (bool)_isActive.GetValue(flare, null);
            }
            catch { return false; }
        }

        /// <summary>
        /// Adds LethalElements' walkie distortion filter to the source, keeps the
        /// component disabled and enables its voice chat distortion.
        /// </summary>
        internal static bool Attach(AudioSource src)
        {
            Init();
            if (src == null) return false;
            if (!CanFilter)
            {
                // _warned is shared with the exception path below, so at most one warning of
                // either kind is logged.
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("Solar flare day, but LethalElements' WalkieDistortionManager methods weren't found; Mimic+ lines get no flare distortion."); }
                return false;
            }
            try
            {
                var filter = _getOrAdd.Invoke(null, new object[] { src }) as Behaviour;
                if (filter == null) return false;
                filter.enabled = false; // ownership stays with us
                _enable.Invoke(null, new object[] { filter });
                return true;
            }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; Plugin.Log.LogWarning("LethalElements filter attach failed: " + e.Message); }
                return false;
            }
        }

        internal static void Forget(AudioSource src)
        {
            if (src == null || _clear == null) return;
            try { _clear.Invoke(null, new object[] { src }); } catch { }
        }
    }

    internal static class MimicLink
    {
        private static bool _init;
        /// <summary>
        /// A delegate over the static getter avoids reflection invocation on every Playing call.
        /// </summary>
        private static Func<bool> _playing;

        internal static bool Found { get { Init(); return _playing != null; } }

        private static void Init()
        {
            if (_init) return;
            _init = true;
            try
            {
                Type t = QuietTypes.Find("MimicPlus.RadioPlayer");
                if (t == null) return;
                var prop = t.GetProperty("Playing", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                var get = prop != null ? prop.GetGetMethod(true) : null;
                // The delegate is bound only if the getter returns bool. Otherwise Playing always
                // returns false.
                if (get != null && get.ReturnType == typeof(bool))
                    _playing = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), get);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Mimic+ lookup failed: " + e.Message); }
        }

        internal static bool Playing()
        {
            if (!_init) Init();
            if (_playing == null) return false;
            // Exceptions from the other assembly count as not playing.
            try { return _playing(); } catch { return false; }
        }
    }
}
