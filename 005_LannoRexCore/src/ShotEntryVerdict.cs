/*
 * Four verdicts on a shot's entry; Allowed, value 0, is the default.
 */
namespace LannoRex.Core
{
    public enum ShotEntryVerdict
    {
        Allowed,
        SyntheticNotAllowed,
        SyntheticNeverCounts,
        MonitorNotDeclared
    }
}
