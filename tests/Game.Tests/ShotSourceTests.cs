/*
 * Fires shots from the mock launch monitor and the hand-entry source and checks what reaches
 * ShotReceived. Mock shots are built from a club's stock numbers and scaled or bent for soft
 * swings and mishits. Hand-entered shots take their launch from the chosen shot type and can be
 * switched off.
 */
using System.Collections.Generic;
using LannoRex.Connectors;
using LannoRex.Core;
using LannoRex.Game;
using Xunit;

public class ShotSourceTests
{
    [Fact]
    public void MockShotsAreTheClubsStockShotsPuttsAndMishitsAsTheyAreFired()
    {
        // With randomizing off, a fired shot carries the club's stock speed and launch exactly,
        // which lets the equality checks below work.
        var mock = new MockShotSource { Randomize = false };
        var heard = new List<Shot>();
        // Every fired shot is appended here in firing order, so the same instance and the running
        // shot numbers can be checked.
        mock.ShotReceived += heard.Add;

        Shot iron = mock.Fire(MockClub.SevenIron);
        Club seven = ClubSet.Find("I7");
        Assert.Same(iron, heard[0]);
        Assert.Equal(ShotOrigin.Mock, ShotProvenance.OriginOf(iron.Source));
        Assert.Equal(ShotKind.Full, iron.Kind);
        Assert.Equal(seven.BallSpeedMph, iron.Ball.SpeedMph, 6);
        Assert.Equal(seven.LaunchAngleDeg, iron.Ball.LaunchAngleDeg, 6);
        // A softer swing is slower and spins less.
        Shot half = mock.Fire(seven, 0.5);
        Assert.True(half.Ball.SpeedMps < iron.Ball.SpeedMps && half.Ball.TotalSpinRpm < iron.Ball.TotalSpinRpm);

        Shot topped = mock.FireMishit(seven, StrikeKind.Topped);
        Assert.True(topped.Ball.LaunchAngleDeg < 2 && topped.Ball.SpeedMph < iron.Ball.SpeedMph);
        // The topped mishit is expected to carry a spin axis of exactly 180 degrees.
        Assert.Equal(180, topped.Ball.SpinAxisDeg, 6);
        Shot fat = mock.FireMishit(seven, StrikeKind.Fat);
        Assert.True(fat.Ball.LaunchAngleDeg > iron.Ball.LaunchAngleDeg && fat.Ball.SpeedMph < iron.Ball.SpeedMph);

        Shot putt = mock.FirePutt(2.5);
        Assert.Equal(ShotKind.Putt, putt.Kind);
        Assert.Equal(2.5, putt.Ball.SpeedMps, 6);
        // Five shots were fired (iron, half swing, topped, fat, putt), and they are numbered 1 to
        // 5 across full shots, mishits and putts alike.
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, heard.ConvertAll(s => s.ShotNumber));
    }

    [Fact]
    public void HandEnteredShotsFollowTheirTypeAndStopWhileEntryIsOff()
    {
        var manual = new ManualShotSource();
        var heard = new List<Shot>();
        manual.ShotReceived += heard.Add;

        Shot chip = manual.Fire(new ManualShotRequest { Type = ManualShotType.Chip, SpeedMps = 11, DirectionDeg = 3 });
        Assert.Equal(ShotOrigin.Manual, ShotProvenance.OriginOf(chip.Source));
        // A chip still counts as a full shot, and with no launch given it takes its type's default
        // launch and no spin.
        Assert.Equal(ShotKind.Full, chip.Kind);
        Assert.Equal(ManualShotSource.DefaultLaunchAngleDeg(ManualShotType.Chip), chip.Ball.LaunchAngleDeg, 6);
        Assert.Equal(3, chip.Ball.AzimuthDeg, 6);
        Assert.Equal(0, chip.Ball.TotalSpinRpm, 6);

        // A putt rolls: whatever launch or spin is given, it has none.
        Shot putt = ManualShotSource.BuildShot(new ManualShotRequest { Type = ManualShotType.Putt, SpeedMps = 3, LaunchAngleDeg = 20, SpinRpm = 900 });
        Assert.Equal(ShotKind.Putt, putt.Kind);
        Assert.Equal(0, putt.Ball.LaunchAngleDeg, 6);
        Assert.Equal(0, putt.Ball.TotalSpinRpm, 6);
        Assert.True(ManualShotSource.DefaultLaunchAngleDeg(ManualShotType.Flop) > ManualShotSource.DefaultLaunchAngleDeg(ManualShotType.Pitch));

        // Once entry is off, Fire returns null and raises nothing; BuildShot is static and raised
        // nothing either, so only the chip was heard.
        manual.Enabled = false;
        Assert.Null(manual.Fire(new ManualShotRequest { Type = ManualShotType.Pitch, SpeedMps = 20 }));
        Assert.Single(heard);
    }
}
