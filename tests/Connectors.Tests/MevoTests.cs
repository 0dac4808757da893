using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LannoRex.Connectors.Direct;
using LannoRex.Connectors.Mevo;
using LannoRex.Core;
using Xunit;

namespace LannoRex.Connectors.Tests
{
    public class MevoTests
    {
        // The Mevo's end on loopback: answers each command the way the client's operations wait for,
        // and plays one shot once it has been armed.
        sealed class FarEnd
        {
            readonly NetworkStream _stream;
            int _dspState = 1;
            public volatile bool Armed;

            public FarEnd(NetworkStream stream) { _stream = stream; }

            void Send(MevoBus from, byte type, byte[] payload)
            {
                var bytes = new MevoFrame(MevoBus.App, from, type, payload).Encode();
                lock (_stream) _stream.Write(bytes, 0, bytes.Length);
            }

            static byte[] Sized(int length, int first = 0, int second = 0)
            {
                var p = new byte[length];
                p[0] = (byte)first;
                p[1] = (byte)second;
                return p;
            }

            public void Text(byte type, string text) { Send(MevoBus.Avr, type, Encoding.ASCII.GetBytes(text)); }

            public void Answer(MevoFrame c)
            {
                MevoBus bus = c.Destination;
                switch (c.Type)
                {
                    case 0xAA: Send(bus, 0xAA, bus == MevoBus.Dsp ? Sized(64, 0x80, _dspState) : Sized(25, 24, 1)); break;
                    case 0x48: Send(bus, 0xC8, Sized(3, 2, 7)); break;
                    case 0x67:
                        var info = new byte[76];
                        Encoding.ASCII.GetBytes("Mevo+").CopyTo(info, 28);
                        Send(bus, 0xE7, info);
                        break;
                    case 0xFD: case 0x9B: case 0xDE: case 0xA5: case 0xA4: Send(bus, c.Type, Sized(40, 39)); break;
                    case 0x21: Send(bus, 0xA0, Sized(4, 3)); break;
                    case 0xBE: Send(bus, 0xBF, Sized(8, 7)); break;
                    case 0xD2: Send(bus, 0xD3, Sized(8, 7)); break;
                    case 0xD0: Send(bus, 0xD1, Sized(8, 7)); break;
                    case 0x23: Send(bus, 0xA2, Sized(8, 7)); break;
                    case 0x83: Send(bus, 0x82, Sized(52, 51)); break;
                    case 0x6D: Send(MevoBus.Pi, 0xED, Sized(50, 49)); break;
                    case 0xBF: case 0x82: case 0x81: Send(bus, 0x95, new byte[] { 2, 0, c.Type }); break;
                    case 0xB0:
                        Send(bus, 0x95, new byte[] { 2, 0, 0xB0 });
                        bool arm = c.Payload.Length > 1 && c.Payload[1] == 1;
                        _dspState = arm ? 6 : 1;
                        Text(0xE3, arm ? "ARMED" : "ARMED CANCELLED");
                        Armed = arm;
                        break;
                }
            }

            // One shot: the trigger, the radar's flight, then processed and idle.
            public void Shoot()
            {
                Armed = false;
                Text(0xE5, "BALL TRIGGER");
                var flight = new byte[157];
                var p = new List<byte>();
                // 61.680 m/s is 0x00F0F0: both bytes must be stuffed on the wire.
                MevoCodec.WriteInt24(p, 61680);
                MevoCodec.WriteInt24(p, -2000);
                MevoCodec.WriteInt24(p, 14000);
                MevoCodec.WriteInt24(p, 150000);
                p.CopyTo(flight, 16);
                p.Clear();
                MevoCodec.WriteInt24(p, 3000);
                MevoCodec.WriteInt24(p, 300);
                p.CopyTo(flight, 43);
                Send(MevoBus.Avr, 0xD4, flight);
                Text(0xE5, "PROCESSED");
                Text(0xE5, "IDLE");
            }
        }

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
                    var far = new FarEnd(stream);
                    var splitter = new MevoFrameSplitter();
                    var frames = new List<byte[]>();
                    var buffer = new byte[8192];
                    bool shot = false;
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
                            Assert.True(MevoFrame.TryParse(wire, out MevoFrame command, out string error), error);
                            far.Answer(command);
                        }
                        if (!shot && far.Armed && session.State == DirectLinkState.Ready)
                        {
                            shot = true;
                            far.Shoot();
                        }
                    }
                    Assert.Equal("Mevo+", session.DeviceName);
                }
                Assert.Single(shots);
                Assert.Equal(61.68, shots[0].Ball.SpeedMps, 2);
                Assert.Equal(14.0, shots[0].Ball.LaunchAngleDeg, 2);
                Assert.Equal(2.0, shots[0].Ball.AzimuthDeg, 2);
                Assert.Equal(150.0, shots[0].ReportedCarryMeters.Value, 2);
            }
            listener.Stop();
        }

        [Fact]
        public void FrameRefusesABadChecksum()
        {
            var wire = new MevoFrame(MevoBus.Avr, MevoBus.App, 0xB0, new byte[] { 1, 0xF0 }).Encode();
            Assert.True(MevoFrame.TryParse(wire, out MevoFrame frame, out _));
            Assert.Equal(new byte[] { 1, 0xF0 }, frame.Payload);
            wire[wire.Length - 2] ^= 1;
            Assert.False(MevoFrame.TryParse(wire, out _, out string error));
            Assert.Contains("checksum", error);
        }
    }
}
