using UnityEngine;

namespace SignalInterference
{
    /// <summary>
    /// The public interface for other mods. Every member is safe to call on a client that has no call running
    /// (they just answer "nope").
    /// </summary>
    public static class Radio
    {
        /// <summary>
        /// Bump this only on a breaking change, so other mods can check it before calling.
        /// </summary>
        public const int ApiVersion = 1;

        /// <summary>True while a radio call is in progress.</summary>
        public static bool Active => DayState.Active;

        /// <summary>0 when no call.</summary>
        public static int Severity => !DayState.Active ? 0 : DayState.Severity;

        /// <summary>Changes from one call to the next.</summary>
        public static int Serial => DayState.Serial;

        /// <summary>True while a call is on and radio chatter is isolated to held walkies.</summary>
        public static bool HeldWalkiesOnly => DayState.Active && DayState.Has(Symptoms.WalkiesOnly);

        // ------------------------------------------------------------ source API

        /// <summary>
        /// A mod's own radio-chatter source joins the effect. Returns false when the mod is disabled or the source
        /// is missing.
        /// </summary>
        public static bool Attach(AudioSource src)
        {
            try
            {
                // A disabled mod or a null source returns false and touches nothing.
                if (!Plugin.Enabled.Value || src == null) return false;
                // Only the host marks the radio line. Clients still attach the source locally.
                if (DayState.IsHost) Director.MarkRadioLine();
                return Voice.AttachSource(src, null);
            }
            catch (System.Exception e) { Runner.Error("Radio.Attach", e); }
            // Any exception is logged and reported as false, so callers never see a throw.
            return false;
        }

        /// <summary>Turns a source's interference off. No-op if it isn't interfered.</summary>
        public static void Detach(AudioSource src)
        {
            try
            {
                if (src == null) return;
                // Only switches an existing filter off. It never adds or removes one, so a source
                // that was never attached is left as it is.
                var f = src.GetComponent<InterferenceFilter>();
                if (f != null) f.SetOn(false);
            }
            catch { }
        }
    }

    public static class InterferenceState
    {
        public static bool Active;
        public static int Severity;
        public static bool Revealed;
        public static int ChancePercent;
        public static string ShortLine;
        public static string OrbitLine;
        public static string Weather = "";
    }
}
