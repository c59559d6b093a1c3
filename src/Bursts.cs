/*
 * Turns a numbered burst kind into a one-off interference symptom. Parse maps a case-insensitive
 * name to its code, and Run sends that code to the walkie, radar, flashlight or voice-filter
 * effect. Only some kinds report a symptom through Reveal.Symptom, and only when the effect call
 * says it did something.
 */
namespace SignalInterference
{
    internal static class Bursts
    {
        internal const int Ghost = 1;
        internal const int MapNoise = 2;
        internal const int MapFreeze = 3;
        internal const int Flicker = 4;
        internal const int Crackle = 5;
        internal const int Dropout = 6;
        internal const int Garble = 7;
        internal const int Lightning = 8;

        /// <summary>
        /// An exception from any effect is caught and logged as a warning, so one failed burst goes
        /// no further. An unknown kind matches no case and does nothing.
        /// </summary>
        internal static void Run(int kind, int seed, float duration, int count)
        {
            try
            {
                switch (kind)
                {
                    // Here count works as a flag, since only count == 1 passes true; Debug.Burst
                    // sets it to 1 or 0 at even odds.
                    case Ghost: if (Walkies.StartGhost(seed, duration, count == 1)) Reveal.Symptom("ghost call"); break;
                    case MapNoise: if (Radar.Noise(seed, count)) Reveal.Symptom("map noise"); break;
                    case MapFreeze: if (Radar.Freeze(duration)) Reveal.Symptom("map freeze"); break;
                    case Flicker:
                        if (Plugin.Flicker.Value && Flashlights.Flicker(duration) > 0) Reveal.Symptom("flashlight flicker");
                        break;
                    case Crackle: Walkies.Crackle(0.2f, 1.2f, 0.4f, 0.8f); break;
                    // Dropout and garble are not revealed here; Effects.Tick reveals them when the
                    // voice-event serial changes.
                    case Dropout: InterferenceFilter.ForceVoiceEvent(1); break;
                    case Garble: InterferenceFilter.ForceVoiceEvent(2); break;
                    case Lightning:
                        InterferenceFilter.TriggerBurst(0.6f);
                        Walkies.Crackle(0.3f, 0.8f, 0.5f, 0.9f);
                        Radar.LocalFlash(0.6f);
                        break;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Burst {kind} failed: {e.Message}"); }
        }

        internal static int Parse(string s)
        {
            // Null becomes an empty string and so returns 0, the value Debug.Burst treats as
            // unknown; " Ghost " trims and lowercases to ghost and returns 1.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "ghost": return Ghost;
                case "mapnoise": return MapNoise;
                case "mapfreeze": return MapFreeze;
                case "flicker": return Flicker;
                case "crackle": return Crackle;
                case "dropout": return Dropout;
                case "garble": return Garble;
                case "lightning": return Lightning;
                default: return 0;
            }
        }
    }
}
