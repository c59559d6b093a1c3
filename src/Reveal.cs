namespace SignalInterference
{
    /// <summary>
    /// The "First Symptom" reveal mode: the day starts quiet and only says what is wrong once someone
    /// has hit the static. Signaled by one small message to the host, which broadcasts the state again.
    /// </summary>
    internal static class Reveal
    {
        private static bool _reportedThisDay;

        internal static void NewDay() { _reportedThisDay = false; }

        internal static void Symptom(string what)
        {
            // Clients never reveal on their own. Only the host flips Revealed, so both sides show
            // the same state.
            if (!DayState.Active || DayState.Revealed || DayState.RevealModeValue != (int)RevealMode.AfterFirstSymptom) return;
            if (DayState.IsHost) { HostReveal(what); return; }
            // A client reports at most once per day. NewDay clears the flag so the next day can
            // report again.
            if (!_reportedThisDay)
            {
                _reportedThisDay = true;
                Net.SendReport(ReportKind.Revealed);
            }
        }

        internal static void HostReveal(string what)
        {
            // This guard makes repeated reports, from several clients or several symptoms,
            // harmless no-ops.
            if (!DayState.Active || DayState.Revealed) return;
            // Set before Refresh and BroadcastState so the local line and the synced state both
            // carry the reveal.
            DayState.Revealed = true;
            Plugin.Log.LogInfo("First symptom (" + what + "): Day Info now shows the radio line on both PCs.");
            DayInfo.Refresh();
            Net.BroadcastState();
        }

        internal static void UsedFailNext()
        {
            // The host owns FailNext and pushes the change. A client clears it locally and tells
            // the host to clear its copy.
            if (DayState.IsHost) { DayState.FailNext = false; Net.BroadcastState(); return; }
            DayState.FailNext = false;
            Net.SendReport(ReportKind.UsedNextFail);
        }
    }

    internal static class DayInfo
    {
        internal static void Refresh()
        {
            var sor = StartOfRound.Instance;
            // No StartOfRound counts as orbit, so only the chance line can appear before a round
            // exists.
            bool orbit = sor == null || sor.inShipPhase;
            InterferenceState.Active = DayState.Active;
            InterferenceState.Severity = DayState.Severity;
            InterferenceState.Revealed = DayState.Revealed;
            InterferenceState.Weather = DayState.Weather ?? "";
            InterferenceState.ChancePercent = DayState.ChancePercent;
            // The moon line needs active interference and a mode other than Never. It also needs a
            // reveal, unless the mode is OnLanding.
            bool showMoonLine = DayState.Active && DayState.RevealModeValue != (int)RevealMode.Never
                          && (DayState.Revealed || DayState.RevealModeValue == (int)RevealMode.OnLanding);
            InterferenceState.ShortLine = (!orbit && showMoonLine) ? Odds.MoonLine(DayState.Severity) : null;
            InterferenceState.OrbitLine = (orbit && DayState.HaveState && DayState.ShowOrbit)
                ? Odds.OrbitLine(DayState.ChancePercent, DayState.Weather) : null;
        }
    }

    /// <summary>
    /// The report kinds a client sends the host, under Net's wire values.
    /// </summary>
    internal static class ReportKind
    {
        internal const byte Revealed = Net.ReportSymptom;
        internal const byte UsedNextFail = Net.ReportFailNextUsed;
    }
}
