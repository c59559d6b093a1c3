/*
 * Drives the client-side interference effects from DayState. OnStateChanged pushes rate parameters
 * into RadioDsp, then either schedules crackles and rescans voices when a call starts or tears
 * everything down when it ends. Tick polls for a solar-flare day every 2 seconds even without a
 * call. During a call it also fires scheduled crackles, rescans voice sources every half second
 * and reveals voice dropouts by watching a serial. The timers are shared static fields, and -1 in
 * _nextCrackle means no crackle is scheduled.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace SignalInterference
{
    internal static class Effects
    {
        internal static readonly System.Random LocalRng = new System.Random();

        static float _nextCrackle = -1f;
        static float _nextScan;
        static float _nextFlarePoll;
        /// <summary>
        /// Starts far in the past so the first strike is never throttled.
        /// </summary>
        static float _lastLightning = -99f;
        static int _lastVoiceEvents;

        internal static bool FlareMode;   // today is a solar flare day: distort Mimic+ radio lines

        internal static float U(float a, float b) => a + (float)LocalRng.NextDouble() * (b - a);

        // --------------------------------------------------------------- lifecycle

        internal static void OnStateChanged(bool wasActive)
        {
            // This runs before the start and stop branches, so a call that stays active still gets
            // fresh rates.
            PushParams();
            float now = Time.realtimeSinceStartup;
            if (DayState.Active && !wasActive)
            {
                Reveal.NewDay();
                ScheduleCrackle(now);
                // Zero makes the next Tick rescan at once instead of waiting out the half-second
                // interval.
                _nextScan = 0f;
                Voice.Recheck();
                Voice.ScanWalkies();
            }
            else if (!DayState.Active && wasActive)
            {
                StopAll();
            }
            DayInfo.Refresh();
        }

        internal static void StopAll()
        {
            _nextCrackle = -1f;
            try { Walkies.StopAll(); } catch { }
            try { Radar.Clear(); } catch { }
            try { Flashlights.RestoreAll(); } catch { }
            try { Voice.AllOff(); } catch { }
        }

        internal static void PushParams()
        {
            float f = DayState.Factor;
            bool radio = DayState.Active && DayState.Has(Symptoms.RadioStatic);
            RadioDsp.Hiss = radio ? DayState.Rates.Hiss * f : 0f;
            // Rates are divided by ten before the factor: DropRate 5 with factor 2 gives 5 / 10 *
            // 2 = 1 dropout per second. Min and max are pushed even without radio static, because
            // a zero rate already keeps them from being used.
            RadioDsp.DropPerSec = radio ? DayState.Rates.DropRate / 10f * f : 0f;
            RadioDsp.DropMin = DayState.Rates.DropMin;
            RadioDsp.DropMax = DayState.Rates.DropMax;
            RadioDsp.GarbPerSec = radio ? DayState.Rates.GarbRate / 10f * f : 0f;
            RadioDsp.GarbMin = DayState.Rates.GarbMin;
            RadioDsp.GarbMax = DayState.Rates.GarbMax;
            RadioDsp.VoiceEffects = radio;
        }

        static void ScheduleCrackle(float now)
        {
            if (!DayState.Active || !DayState.Has(Symptoms.WalkieRandom) || DayState.Rates.CrackMax <= 0f)
            {
                _nextCrackle = -1f;
                return;
            }
            // The delay shrinks as the factor grows, and the 0.01 floor keeps a zero factor from
            // dividing by zero. CrackMin 10, CrackMax 20, a draw of 15 and factor 2 put the
            // crackle 7.5 seconds out.
            _nextCrackle = now + U(DayState.Rates.CrackMin, DayState.Rates.CrackMax) / Mathf.Max(0.01f, DayState.Factor);
        }

        // --------------------------------------------------------------- tick

        internal static void Tick(float now)
        {
            var round = StartOfRound.Instance;

            // Flare polling comes before the Active check so flare days are noticed while no call
            // runs; leaving flare mode releases the sources handed to the flare distortion.
            if (now >= _nextFlarePoll)
            {
                _nextFlarePoll = now + 2f;
                bool flare = round != null && !round.inShipPhase && FlareLink.Active();
                if (flare != FlareMode)
                {
                    FlareMode = flare;
                    if (flare) Plugin.Log.LogInfo("Solar flare day: Mimic+ radio lines get LethalElements' radio distortion.");
                    else Voice.ForgetFlareSources();
                }
            }

            if (!DayState.Active)
            {
                // Flare-only mode: keep the Mimic+ line set fresh from here.
                if (FlareMode && now >= _nextScan)
                {
                    _nextScan = now + 0.5f;
                    Voice.ScanWalkies();
                }
                return;
            }

            // The > 0 test skips the -1 sentinel, and the crackle is rescheduled whether or not
            // any walkie crackled.
            if (_nextCrackle > 0f && now >= _nextCrackle)
            {
                if (Walkies.Crackle(0.2f, 1.2f, 0.3f, 0.7f) > 0) Reveal.Symptom("walkie crackle");
                ScheduleCrackle(now);
            }

            if (now >= _nextScan)
            {
                _nextScan = now + 0.5f;
                Voice.Recheck();
                Voice.ScanWalkies();
            }

            int serial = InterferenceFilter.VoiceEventSerial;
            // Any change of the serial since the last tick counts as one reveal, however many
            // events happened in between.
            if (serial != _lastVoiceEvents)
            {
                _lastVoiceEvents = serial;
                Reveal.Symptom("radio dropout or garble");
            }
        }

        internal static void OnLightning()
        {
            if (!DayState.Active || !DayState.Has(Symptoms.Lightning)) return;
            float now = Time.realtimeSinceStartup;
            if (now - _lastLightning < 2f) return;   // lightning strobes; one spike covers it
            _lastLightning = now;
            InterferenceFilter.TriggerBurst(U(0.3f, 0.8f));
            // Each part runs only if today has its symptom, and the strike is revealed only if a
            // crackle or a map flash actually happened.
            int crackled = DayState.Has(Symptoms.WalkieRandom) ? Walkies.Crackle(0.3f, 0.8f, 0.5f, 0.9f) : 0;
            bool flashed = DayState.Has(Symptoms.MapNoise) && Radar.LocalFlash(U(0.3f, 0.8f));
            if (crackled > 0 || flashed) Reveal.Symptom("lightning");
        }
    }
}
