/*
 * Checks that a Nova session reads a shot arriving as JSON on its TCP control connection and
 * separately picks up the firmware from a WebSocket status feed. The test plays both far ends
 * itself. A TcpListener takes the session's outgoing control connection. An HttpListener upgrades
 * one request to a WebSocket, sends a single status message and closes. The session is given a
 * written address, and its discovery delegate throws.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LannoRex.Connectors.Direct;
using LannoRex.Connectors.Nova;
using LannoRex.Core;
using Xunit;

namespace LannoRex.Connectors.Tests
{
    public class NovaTests
    {
        /// <summary>
        /// HttpListener needs a concrete port in its prefix, so one is found by binding to port 0,
        /// reading back what the OS chose and releasing it.
        /// </summary>
        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void ShotOverTheControlPortAndFirmwareFromTheStatusFeed()
        {
            // Port 0 lets the OS pick; the chosen port is read back below to build the session's
            // address.
            var control = new TcpListener(IPAddress.Loopback, 0);
            control.Start();
            int statusPort = FreePort();
            var status = new HttpListener();
            status.Prefixes.Add("http://127.0.0.1:" + statusPort + "/");
            status.Start();
            // The status service: says what the Nova runs, then closes.
            Task.Run(async () =>
            {
                var context = await status.GetContextAsync();
                var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
                var bytes = Encoding.UTF8.GetBytes("{\"firmware\":\"1.4.2\",\"uptime\":12.5,\"shots\":3}");
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
            });

            // Address carries the control port the session connects to; StatusPort tells it where
            // the status feed listens.
            var options = new NovaSessionOptions
            {
                Address = "127.0.0.1:" + ((IPEndPoint)control.LocalEndpoint).Port,
                StatusPort = statusPort,
            };
            // Bridges the ShotMeasured event to a task the test can wait on; TrySetResult ignores
            // any later shots instead of throwing.
            var got = new TaskCompletionSource<Shot>();
            using (var session = new NovaSession(options, ms => throw new InvalidOperationException("no discovery on a written address")))
            {
                session.ShotMeasured += shot => got.TrySetResult(shot);
                // Start has to come first: AcceptTcpClient blocks until the session has connected
                // out.
                session.Start();
                using (var nova = control.AcceptTcpClient())
                {
                    var json = "{\"DeviceID\":\"Nova 123\",\"ShotNumber\":1,\"Units\":\"Yards\",\"BallData\":{\"Speed\":120.5,\"VLA\":15.0,\"HLA\":-2.0,\"TotalSpin\":4000,\"SpinAxis\":5.0},"
                        + "\"ShotDataOptions\":{\"ContainsBallData\":true}}";
                    var bytes = Encoding.UTF8.GetBytes(json);
                    nova.GetStream().Write(bytes, 0, bytes.Length);
                    // The five-second bound turns a shot that never parses into a failure instead
                    // of a hang.
                    Assert.True(got.Task.Wait(5000));
                    Assert.Equal(120.5, got.Task.Result.Ball.SpeedMph, 1);
                    Assert.Equal(DirectLinkState.Ready, session.State);
                    Assert.Equal("Nova 123", session.DeviceName);
                    // Firmware comes from the separate status feed on its own schedule, so the
                    // test polls every 50 ms for up to five seconds rather than asserting at once.
                    var until = DateTime.UtcNow.AddSeconds(5);
                    while (session.Firmware == null && DateTime.UtcNow < until) Thread.Sleep(50);
                    Assert.Equal("1.4.2", session.Firmware);
                }
            }
            status.Stop();
            control.Stop();
        }
    }
}
