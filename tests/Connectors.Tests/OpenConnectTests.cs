/*
 * Drives an OpenConnectServer through one connection from an OpenConnectSender. The server greets
 * the sender, then receives a ball-data shot, a heartbeat and a message whose speed is not a
 * number, and finally pushes a player change of its own. Each step is checked by the reply code
 * the sender reads back. The shot is checked through the ShotReceived event raised while the test
 * calls Poll. A MonitorTestLog attached to Traffic is then checked for what it recorded.
 */
using System;
using System.Collections.Generic;
using LannoRex.Connectors;
using LannoRex.Core;
using LannoRex.Tests;
using Xunit;

namespace LannoRex.Connectors.Tests
{
    public class OpenConnectTests
    {
        /// <summary>
        /// A complete ball-data shot: ContainsBallData is true and ContainsClubData false, so no
        /// club block is sent.
        /// </summary>
        const string ShotJson = "{\"DeviceID\":\"Sender\",\"Units\":\"Yards\",\"ShotNumber\":7,\"APIversion\":\"1\","
            + "\"BallData\":{\"Speed\":150.0,\"SpinAxis\":-3.0,\"TotalSpin\":2600.0,\"HLA\":1.5,\"VLA\":12.0},"
            + "\"ShotDataOptions\":{\"ContainsBallData\":true,\"ContainsClubData\":false}}";

        /// <summary>
        /// Calls Poll every 20 ms until the temporary ShotReceived handler captures a shot or five
        /// seconds pass, returning null on timeout. The handler is removed afterwards so a later
        /// wait starts with nothing captured.
        /// </summary>
        static Shot WaitForShot(OpenConnectServer server)
        {
            Shot got = null;
            Action<Shot> take = s => got = s;
            server.ShotReceived += take;
            var until = DateTime.UtcNow.AddSeconds(5);
            while (got == null && DateTime.UtcNow < until)
            {
                server.Poll();
                System.Threading.Thread.Sleep(20);
            }
            server.ShotReceived -= take;
            return got;
        }

        [Fact]
        public void ShotHeartbeatAndBadMessageGetTheirReplies()
        {
            // Port 0 lets the OS choose; server.Port is read after Start to point the sender at
            // it.
            using (var server = new OpenConnectServer("127.0.0.1", 0))
            {
                var log = new MonitorTestLog();
                server.Traffic += log.Observe;
                Assert.True(server.Start());
                using (var sender = new OpenConnectSender(server.Port))
                {
                    // Greeted with the player in hand.
                    var greeting = sender.Reply();
                    Assert.Equal(201, (int)greeting["Code"]);
                    Assert.Equal("RH", (string)greeting["Player"]["Handed"]);

                    sender.Send(ShotJson);
                    Assert.Equal(200, (int)sender.Reply()["Code"]);
                    Shot shot = WaitForShot(server);
                    Assert.NotNull(shot);
                    Assert.Equal(150.0, shot.Ball.SpeedMph, 1);
                    Assert.Equal(12.0, shot.Ball.LaunchAngleDeg, 1);
                    Assert.Equal(2600.0, shot.Ball.TotalSpinRpm, 0);

                    // A heartbeat carries no ball data; it still gets 200, but ShotCount stays at
                    // 1 afterwards, so it is not counted as a shot.
                    sender.Send("{\"DeviceID\":\"Sender\",\"ShotDataOptions\":{\"IsHeartBeat\":true,\"LaunchMonitorIsReady\":true}}");
                    Assert.Equal(200, (int)sender.Reply()["Code"]);

                    // Speed given as the string "fast" cannot be read as a number, and the server
                    // answers 501.
                    sender.Send("{\"DeviceID\":\"Sender\",\"BallData\":{\"Speed\":\"fast\"},\"ShotDataOptions\":{\"ContainsBallData\":true}}");
                    Assert.Equal(501, (int)sender.Reply()["Code"]);

                    // The player changing reaches the sender.
                    server.SetPlayer("LH", "7I");
                    var player = sender.Reply();
                    Assert.Equal(201, (int)player["Code"]);
                    Assert.Equal("LH", (string)player["Player"]["Handed"]);
                    Assert.Equal(1L, server.ShotCount);

                    // The monitor test log heard all three and kept the shot with its fields.
                    MonitorTestSnapshot seen = log.Snapshot();
                    Assert.Equal(3, seen.Messages);
                    MonitorTestShot kept = Assert.Single(seen.Shots);
                    Assert.Equal("Sender", kept.From);
                    // Fields are flattened to dotted paths, and the speed appears as "150", not
                    // "150.0".
                    Assert.Contains(new KeyValuePair<string, string>("BallData.Speed", "150"), kept.Fields);
                    Assert.Equal(1, seen.CompleteSinceStart);
                }
            }
        }
    }
}
