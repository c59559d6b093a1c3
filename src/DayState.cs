using Unity.Netcode;

namespace SignalInterference
{
    // Shared states, read by the patches. Written by the host's own director or, on
    // clients, from the message. Every flag keeps the value the host has; clients use it
    // rather than their own config.
    internal static class DayState
    {
        /// <summary>
        /// Each flag is its own power of two, so they combine with OR into Flags and are tested
        /// with Has.
        /// </summary>
        internal const int F_Voice = 1;
        internal const int F_Relayed = 2;
        internal const int F_ChildScan = 4;
        internal const int F_Crackle = 8;
        internal const int F_Ghosts = 16;
        internal const int F_Radar = 32;
        internal const int F_Lightning = 64;
        internal const int F_Translator = 128;
        internal const int F_CodeFail = 256;
        internal const int F_Flicker = 512;
        internal const int F_HeldOnly = 1024;
        internal const int F_CodeCrackle = 2048;
        internal const int F_NeverTwice = 4096;
        internal const int F_Freeze = 8192;

        internal static bool Active;
        internal static int Severity;
        internal static float Factor = 1.0f;
        internal static int Source;
        internal static int DaySeed;
        internal static bool Revealed;
        internal static bool FailNext;
        internal static string Weather = "";
        internal static int ChancePercent;
        internal static int Flags;
        internal static int RevealModeValue;
        internal static bool ShowOrbit;
        internal static int CodeTargetsValue;
        internal static int NoiseStyleValue;
        internal static readonly Rates Rates = new Rates();

        // Bumps when the day's facts change so the screen pieces know when to rebuild.
        internal static int Serial;

        // True once a state message from the host has arrived this session.
        internal static bool HaveState;

        internal static bool Has(int f)
        {
            // Any shared bit counts. For example, with Flags = 33 (Voice plus Radar), Has(F_Radar)
            // is true and Has(F_Ghosts) is false.
            return (Flags & f) != 0;
        }

        internal static bool IsHost
        {
            get
            {
                NetworkManager net = NetworkManager.Singleton;
                // The host runs as server, so it counts here. Before the network starts or after
                // it shuts down, IsListening is false and so is this.
                return net != null && net.IsListening && net.IsServer;
            }
        }

        // End of a session: back to nothing, and anything that belonged to it goes.
        internal static void Reset()
        {
            // The old value is kept so OnStateChanged can tell whether interference was on before.
            bool was = Active;
            Active = false;
            Severity = 0;
            Factor = 1.0f;
            Source = 0;
            Revealed = false;
            FailNext = false;
            // Flags, DaySeed and the host-setting values are not cleared here. Only the day's
            // facts are.
            ChancePercent = 0;
            Weather = "";
            HaveState = false;
            Rates.Clear();
            // Resetting a state that was already inactive leaves Serial alone, so nothing rebuilds
            // for no reason.
            if (was)
            {
                Serial++;
            }
            Effects.OnStateChanged(was);
        }

        // The host's message wins over whatever this PC's config says.
        internal static void ApplyFromHost(
            bool active, int severity, float factor, int source, int seed, bool revealed,
            bool failNext, int chance, string weather, int flags, int revealMode,
            bool showOrbit, int codeTargets, int noiseStyle, float[] rates)
        {
            bool was = Active;
            // Only a change in Active or Severity bumps Serial. A new weather or chance on its own
            // does not.
            if (active != Active || severity != Severity)
            {
                Serial++;
            }
            Active = active;
            Severity = severity;
            Factor = factor;
            Source = source;
            DaySeed = seed;
            Revealed = revealed;
            FailNext = failNext;
            ChancePercent = chance;
            // A missing weather becomes an empty string, so readers never see null.
            Weather = weather ?? "";
            Flags = flags;
            RevealModeValue = revealMode;
            ShowOrbit = showOrbit;
            CodeTargetsValue = codeTargets;
            NoiseStyleValue = noiseStyle;
            // A null array or one with fewer than 19 values leaves the previous rates in place.
            // The rest of the message is still applied.
            if (rates != null && rates.Length >= Rates.Count)
            {
                Rates.Read(rates);
            }
            HaveState = true;
            Effects.OnStateChanged(was);
        }
    }

    /// <summary>
    /// The synced flag bits under the names of the symptoms they switch.
    /// </summary>
    internal static class Symptoms
    {
        internal const int RadioStatic = DayState.F_Voice;
        internal const int WalkieStatic = DayState.F_Relayed;
        internal const int RadioLines = DayState.F_ChildScan;
        internal const int WalkieRandom = DayState.F_Crackle;
        internal const int MapNoise = DayState.F_Radar;
        internal const int Lightning = DayState.F_Lightning;
        internal const int WalkiesOnly = DayState.F_HeldOnly;
    }
}
