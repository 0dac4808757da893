namespace LannoRex.Cloud
{
    /// <summary>What kind of license is held.</summary>
    public enum LicenseKind
    {
        /// <summary>
        /// The default is None, which means no license.
        /// </summary>
        None,
        Trial,
        Owned
    }

    /// <summary>Why the program is locked, if it is.</summary>
    public enum LicenseLock
    {
        /// <summary>
        /// None is zero: not locked.
        /// </summary>
        None,
        NoLicense,
        TrialOver,
        CheckIn,
        ClockBehind
    }
}
