/*
 * Config option enums; Director copies their int values into DayState, where Reveal and DayInfo
 * compare RevealMode as ints.
 */
namespace SignalInterference
{
    public enum CodeTargets
    {
        All = 0,
        DoorsOnly = 1,
        HazardsOnly = 2,
    }

    public enum NoiseStyle
    {
        Auto = 0,
        LostSignal = 1,
        Static = 2,
    }

    public enum RevealMode
    {
        AfterFirstSymptom = 0,
        OnLanding = 1,
        Never = 2,
    }
}
