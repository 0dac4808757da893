using System.IO;
using System.Text.RegularExpressions;
using LannoRex.GameHost;
using Xunit;

// The engine stand-in's state is one and shared: the game's tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The host drives the engine stand-in's one shared state (scenes, player loop, devices), so nothing runs beside it.
[CollectionDefinition("Game host", DisableParallelization = true)]
public class GameHostCollection { }

[Collection("Game host")]
public class HostTests
{
    [Fact]
    public void AShotTypedOnTheRangeFromHomeFliesAsPreviewedAndShowsItsNumbersOnTheShotDataPanelAndTheHudsTiles()
    {
        var host = new Host();
        host.Start(Directory.CreateTempSubdirectory("lannorex-host-").FullName);
        try
        {
            Assert.Contains("[DRIVING RANGE] #menu-range", host.Screen());

            foreach (string command in new[] { "key space", "click menu-range", "key m", "type speed-field 55", "type launch-field 30", "type direction-field 2" })
                Assert.Null(host.Do(command));
            // The panel's preview reads the carry and total the shot then flies.
            Match preview = Regex.Match(host.Screen(), @"CARRY (\d+\.\d YD)   ·   TOTAL (\d+\.\d YD)");
            Assert.True(preview.Success);
            Assert.Null(host.Do("click manual-hit"));
            Assert.Null(host.Do("wait 15"));

            string screen = host.Screen().Replace("\r", "");
            Assert.Contains("#1   ·   MANUAL", screen);
            Assert.Contains("BALL SPEED\n55.0 MPH", screen);
            Assert.Contains("DIRECTION\n2.0° R", screen);
            Assert.Contains("CARRY\n" + preview.Groups[1].Value, screen);
            Assert.Contains("TOTAL\n" + preview.Groups[2].Value, screen);
            // The HUD's four tiles take the same shot.
            Assert.Matches(@"CARRY\n\d+\.\d YD\nTOTAL\n\d+\.\d YD\nOFFLINE\n\d+\.\d YD R\nBALL SPEED\n55\.0 MPH", screen);
        }
        finally { host.Do("quit"); }
    }

    [Fact]
    public void TwoPlayersOnTheRangeTakeTurnsAfterAShotAndOnPAndTheGreenGridIsAbsent()
    {
        var host = new Host();
        host.Start(Directory.CreateTempSubdirectory("lannorex-host-").FullName);
        try
        {
            foreach (string command in new[] { "key space", "click menu-players", "click players-2", "click players-save", "click menu-range", "key space", "wait 30" })
                Assert.Null(host.Do(command));
            Assert.Contains("TO PLAY · PLAYER 2 · P2", host.Screen());
            Assert.Contains("[GREEN GRID] #grid-toggle .chip-button--absent", host.Screen());
            Assert.Null(host.Do("key p"));
            Assert.Contains("TO PLAY · PLAYER 1 · P1", host.Screen());
        }
        finally { host.Do("quit"); }
    }
}
