/*
 * Exercises the Mevo session against a fake device on a loopback port. The session under test
 * connects out, and the test plays the device with MevoFarEnd, answering each command frame it is
 * sent. The first test drives the device by hand from a read loop and fires one shot once the
 * session is ready and armed. The second fires a ball before the handshake and lets the far end
 * run on its own thread. The last checks frame checksums directly.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LannoRex.Connectors.Direct;
using LannoRex.Connectors.Mevo;
using LannoRex.Core;
using LannoRex.Tests;
using Xunit;

namespace LannoRex.Connectors.Tests
{
    public class MevoTests
    {
        [Fact]
        public void SessionShakesHandsArmsAndDecodesAShot()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var options = new MevoSessionOptions { Host = "127.0.0.1", Port = port, Camera = MevoCamera.BallOnly };
            var shots = new List<Shot>();
            using (var session = new MevoSession(options))
            {
                session.ShotMeasured += shot => { lock (shots) shots.Add(shot); };
                session.Start();
                using (var tcp = listener.AcceptTcpClient())
                {
                    var stream = tcp.GetStream();
                    var far = new MevoFarEnd(stream);
                    var splitter = new MevoFrameSplitter();
                    var frames = new List<byte[]>();
                    var buffer = new byte[8192];
                    bool shot = false;
                    // The loop runs until a shot has been both fired and received, or 20 seconds
                    // pass. The 200 ms read timeout turns an idle socket into an IOException,
                    // leaving n at 0, so the deadline is still checked.
                    var until = DateTime.UtcNow.AddSeconds(20);
                    stream.ReadTimeout = 200;
                    while (DateTime.UtcNow < until && !(shot && shots.Count > 0))
                    {
                        int n = 0;
                        try { n = stream.Read(buffer, 0, buffer.Length); }
                        catch (System.IO.IOException) { }
                        frames.Clear();
                        splitter.Feed(buffer, n, frames);
                        foreach (var wire in frames)
                        {
                            // Every complete frame must parse, and the parser's error text is
                            // shown if one does not.
                            Assert.True(MevoFrame.TryParse(wire, out MevoFrame command, out string error), error);
                            far.Answer(command);
                        }
                        if (!shot && far.Armed && session.State == DirectLinkState.Ready)
                        {
                            shot = true;
                            // 61.680 m/s is 0x00F0F0: both bytes must be stuffed on the wire.
                            far.Shoot(61.68, 14.0, 150.0);
                        }
                    }
                    Assert.Equal("Mevo+", session.DeviceName);
                }
                Assert.Single(shots);
                Assert.Equal(61.68, shots[0].Ball.SpeedMps, 2);
                Assert.Equal(14.0, shots[0].Ball.LaunchAngleDeg, 2);
                // Shoot is given no azimuth, so the 2.0° expected here is not among the arguments
                // passed above.
                Assert.Equal(2.0, shots[0].Ball.AzimuthDeg, 2);
                Assert.Equal(150.0, shots[0].ReportedCarryMeters.Value, 2);
            }
            listener.Stop();
        }

        [Fact]
        public void ABallDuringTheHandshakeIsReadAndTheHandshakeDoneAgain()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var options = new MevoSessionOptions { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, Camera = MevoCamera.BallOnly };
            using (var session = new MevoSession(options))
            {
                session.Start();
                using (var tcp = listener.AcceptTcpClient())
                {
                    var far = new MevoFarEnd(tcp.GetStream());
                    // The ball comes in before the Mevo has answered the handshake's first question.
                    far.Shoot(61.68, 14.0, 150.0);
                    // A background thread keeps the far end answering while this thread checks the
                    // session state every 50 ms for up to 20 seconds.
                    var farEnd = new Thread(() => far.Run(() => false, 0, 0, 0)) { IsBackground = true };
                    farEnd.Start();
                    var until = DateTime.UtcNow.AddSeconds(20);
                    while (session.State != DirectLinkState.Ready && DateTime.UtcNow < until) Thread.Sleep(50);
                    Assert.Equal(DirectLinkState.Ready, session.State);
                    Assert.Equal("Mevo+", session.DeviceName);
                }
            }
            listener.Stop();
        }

        [Fact]
        public void FrameRefusesABadChecksum()
        {
            // A payload byte of 0xF0 must come back intact after encoding and parsing. Then the
            // low bit of the byte before the last is flipped, and the parse must fail with an
            // error naming the checksum.
            var wire = new MevoFrame(MevoBus.Avr, MevoBus.App, 0xB0, new byte[] { 1, 0xF0 }).Encode();
            Assert.True(MevoFrame.TryParse(wire, out MevoFrame frame, out _));
            Assert.Equal(new byte[] { 1, 0xF0 }, frame.Payload);
            wire[wire.Length - 2] ^= 1;
            Assert.False(MevoFrame.TryParse(wire, out _, out string error));
            Assert.Contains("checksum", error);
        }
    }
}
