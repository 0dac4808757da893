namespace LannoRex.Core
{
    /// <summary>
    /// Which part of the United States a course sits in.
    /// </summary>
    public enum UnitedStatesPart
    {
        /// <summary>The 48 contiguous states.</summary>
        Lower48,
        Alaska,
        Hawaii
    }
}
