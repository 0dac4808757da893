/*
 * Tests how RecordedShotValidation.Evaluate judges a batch of recorded shots. A shot passes when
 * its carry is within tolerance. The whole batch throws on a duplicate id or an unsupported
 * surface. An excluded shot is returned without any compared metrics.
 */
using System;
using LannoRex.Physics;
using Xunit;

public class ValidationTests
{
    /// <summary>
    /// Every shot has the same seven-iron launch and differs only in id and recorded carry, so
    /// passing or failing depends on the carry alone.
    /// </summary>
    static RecordedShot SevenIron(string id, double carry) => new RecordedShot
    {
        Id = id, Club = "I7", Source = "test", ReferenceKind = "measured", Split = "holdout",
        BallSpeedMph = 110, LaunchDeg = 17.5, SpinRpm = 6900, CarryM = carry
    };

    [Fact]
    public void ShotOutsideItsCarryToleranceFails()
    {
        var result = RecordedShotValidation.Evaluate(new[] { SevenIron("near", 138), SevenIron("far", 170) });
        Assert.True(result[0].Passed);
        Assert.False(result[1].Passed);
        MetricComparison carry = result[1].Metrics[0];
        Assert.Equal("carry_m", carry.Metric);
        // The carry tolerance is 4% of the recorded carry: 170 × 0.04 = 6.8, compared to nine
        // decimal places.
        Assert.Equal(170 * 0.04, carry.Tolerance, 9);
        Assert.True(result[1].Independent);
    }

    [Fact]
    public void BatchWithDuplicateOrBadShotIsRejectedAndExcludedShotsAreNotCompared()
    {
        // The ids "a" and "A" differ only in case, yet they count as duplicates and the whole
        // batch is rejected.
        Assert.Throws<ArgumentException>(() => RecordedShotValidation.Evaluate(new[] { SevenIron("a", 138), SevenIron("A", 138) }));
        var water = SevenIron("w", 138);
        water.Surface = "Water";
        Assert.Throws<ArgumentException>(() => RecordedShotValidation.Evaluate(new[] { water }));
        var excluded = SevenIron("x", 999);
        excluded.ExclusionReason = "mis-read";
        // The carry of 999 is never compared because the shot has an exclusion reason; it gets no
        // metrics and is still marked as not passed.
        var result = RecordedShotValidation.Evaluate(new[] { excluded });
        Assert.Empty(result[0].Metrics);
        Assert.False(result[0].Passed);
    }
}
