namespace LannoRex.Cloud
{
    /// <summary>The division a ranked round counts in.</summary>
    public enum Division
    {
        /// <summary>
        /// Measured is zero, so the default.
        /// </summary>
        Measured,
        Open
    }

    /// <summary>Which launch monitors a board accepts.</summary>
    public enum MonitorPolicy
    {
        Open,
        PerModel,
        PerTechnology,
        Restricted
    }

    /// <summary>Why a round was not accepted for ranking.</summary>
    public enum RankingRefusal
    {
        /// <summary>
        /// None is zero, so a default value means accepted.
        /// </summary>
        None,
        NotMeasured,
        MonitorNotDeclared,
        MulligansTaken,
        GimmesTooGenerous,
        TooFewHoles,
        /// <summary>
        /// The card's totals do not match its holes.
        /// </summary>
        CardDoesNotAddUp,
        FlightDoesNotFollow,
        MeasurementNotVerified,
        HolesPickedUp,
        FairwayDrop
    }
}
