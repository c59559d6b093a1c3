using System;

namespace SignalInterference
{
    public static class Debug
    {
        public const int ApiVersion = 1;

        /// <summary>True on the host with the config live: the only place the forcing debug surface runs.</summary>
        public static bool Available => DayState.IsHost && Plugin.Enabled != null;

        /// <summary>Start a call NOW at the given severity. Returns false on a client.</summary>
        public static bool Force(int severity)
        {
            if (!Available) return false;
            try { return Director.Force(severity); }
            catch (Exception e) { Plugin.Log.LogWarning($"Force failed: {e.Message}"); return false; }
        }

        /// <summary>End the call now.</summary>
        public static bool Stop()
        {
            if (!Available) return false;
            try { return Director.StopNow(); }
            catch (Exception e) { Plugin.Log.LogWarning($"Stop failed: {e.Message}"); return false; }
        }

        /// <summary>
        /// Fire one symptom by name: "ghost", "mapnoise", "mapfreeze", "flicker", "crackle", "dropout", "garble",
        /// "lightning".
        /// </summary>
        public static bool Burst(string kind)
        {
            if (!Available) return false;
            try
            {
                int which = Bursts.Parse(kind);
                // Parse gives 0 for null or unknown names, so an unrecognised kind is refused
                // here.
                if (which == 0) return false;
                var round = StartOfRound.Instance;
                // No bursts before a round exists or while it is in ship phase.
                if (round == null || round.inShipPhase) return false;
                // Voice dropouts and garbles need a call already underway.
                if ((which == Bursts.Dropout || which == Bursts.Garble) && !DayState.Active) return false;
                // Flicker always runs 0.6 s, map freeze 2–6 s and ghost 0.8–3 s. The other kinds
                // get 0 and ignore it.
                float dur = which == Bursts.Flicker ? 0.6f
                    : which == Bursts.MapFreeze ? Director.U(2f, 6f)
                    : which == Bursts.Ghost ? Director.U(0.8f, 3f) : 0f;
                // Map noise gets 2. Ghost flips a coin between 1 and 0, which Run turns into a
                // bool for StartGhost. Everything else gets 1.
                int count = which == Bursts.MapNoise ? 2 : which == Bursts.Ghost ? (UnityEngine.Random.value < 0.5f ? 1 : 0) : 1;
                Director.FireBurst(which, dur, count);
                return true;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Burst failed: {e.Message}"); return false; }
        }

        /// <summary>Sets the fail-next flag and broadcasts the state.</summary>
        public static bool FailNextCode()
        {
            if (!Available) return false;
            // The flag is broadcast right away so clients agree with the host, and nothing else is
            // checked.
            DayState.FailNext = true;
            Net.BroadcastState();
            return true;
        }

        /// <summary>The host's current state as lines, for console readouts. Empty on clients.</summary>
        public static string[] TodayState()
        {
            // Clients get an empty array. Errors become a one-line readout instead of a throw.
            if (!Available) return new string[0];
            try { return Director.TodayState(); }
            catch (Exception e) { return new string[] { "Error: " + e.Message }; }
        }
    }
}
