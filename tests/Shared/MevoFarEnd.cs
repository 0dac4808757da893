/*
 * Answer turns each parsed command into its reply, and Run reads the socket, splits the bytes into
 * frames and feeds every frame that parses to Answer. An arm command sets both _dspState, which
 * the Dsp status reply reports, and Armed. Run checks Armed after each read, and then Shoot sends
 * the trigger, flight and state texts. Armed is volatile so other threads can watch it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using LannoRex.Connectors.Mevo;

namespace LannoRex.Tests
{
    // A Mevo's end on loopback: answers each command the way the session's operations wait for it, and, once armed
    // and told to, plays one shot (the trigger, the radar's flight, then processed and idle).
    public sealed class MevoFarEnd
    {
        readonly NetworkStream _stream;
        /// <summary>
        /// The second byte of the Dsp bus's 0xAA status reply; the arm command sets it to 6 when
        /// arming and to 1 otherwise.
        /// </summary>
        int _dspState = 1;
        public volatile bool Armed;
        /// <summary>
        /// Written as a 40-bit float into the non-Dsp status reply at offset 15.
        /// </summary>
        public double Tilt;

        public MevoFarEnd(NetworkStream stream) { _stream = stream; }

        void Send(MevoBus from, byte type, byte[] payload)
        {
            var bytes = new MevoFrame(MevoBus.App, from, type, payload).Encode();
            // The lock keeps whole frames from interleaving if Send runs on more than one thread
            // at once.
            lock (_stream) _stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Returns a zero-filled payload whose first two bytes are set; for example, Sized(40, 39)
        /// gives 40 bytes starting 39, 0. The length must be at least 2.
        /// </summary>
        static byte[] Sized(int length, int first = 0, int second = 0)
        {
            var p = new byte[length];
            p[0] = (byte)first;
            p[1] = (byte)second;
            return p;
        }

        void Text(byte type, string text) => Send(MevoBus.Avr, type, Encoding.ASCII.GetBytes(text));

        public void Answer(MevoFrame c)
        {
            // Replies go out on the bus the command was addressed to; the only exception is 0x6D,
            // which is answered from Pi.
            MevoBus bus = c.Destination;
            switch (c.Type)
            {
                case 0xAA:
                    // The Dsp bus gets 64 bytes starting 0x80 and the current _dspState, and other
                    // buses get 25 bytes starting 24, 1.
                    var status = bus == MevoBus.Dsp ? Sized(64, 0x80, _dspState) : Sized(25, 24, 1);
                    // The controller's tilt, a 40-bit float at [15].
                    if (bus != MevoBus.Dsp) { var tilt = new List<byte>(); MevoCodec.WriteFloat40(tilt, Tilt); tilt.CopyTo(status, 15); }
                    Send(bus, 0xAA, status);
                    break;
                case 0x48: Send(bus, 0xC8, Sized(3, 2, 7)); break;
                case 0x67:
                    var info = new byte[76];
                    // The 76-byte info reply carries the ASCII text "Mevo+" from offset 28, and
                    // every other byte is zero.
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
                // These commands get a 0x95 reply whose third byte names the acknowledged type.
                case 0xBF: case 0x82: case 0x81: Send(bus, 0x95, new byte[] { 2, 0, c.Type }); break;
                case 0xB0:
                    Send(bus, 0x95, new byte[] { 2, 0, 0xB0 });
                    // Arming needs a second payload byte equal to 1; a shorter payload or any
                    // other value cancels instead.
                    bool arm = c.Payload.Length > 1 && c.Payload[1] == 1;
                    _dspState = arm ? 6 : 1;
                    Text(0xE3, arm ? "ARMED" : "ARMED CANCELLED");
                    Armed = arm;
                    break;
            }
        }

        public void Shoot(double speedMps, double launchDeg, double carryMeters)
        {
            // Armed is cleared before any frame goes out, so a caller watching it sees the shot
            // start.
            Armed = false;
            Text(0xE5, "BALL TRIGGER");
            var flight = new byte[157];
            var p = new List<byte>();
            // Values are stored as 24-bit integers in thousandths, so a speed of 60 becomes 60000
            // and a launch of 12.5 becomes 12500; the four values fill offsets 16 to 27 of the
            // flight payload.
            MevoCodec.WriteInt24(p, (int)Math.Round(speedMps * 1000));
            MevoCodec.WriteInt24(p, -2000);
            MevoCodec.WriteInt24(p, (int)Math.Round(launchDeg * 1000));
            MevoCodec.WriteInt24(p, (int)Math.Round(carryMeters * 1000));
            p.CopyTo(flight, 16);
            p.Clear();
            MevoCodec.WriteInt24(p, 3000);
            MevoCodec.WriteInt24(p, 300);
            // A second group of two fixed 24-bit values goes at offset 43.
            p.CopyTo(flight, 43);
            Send(MevoBus.Avr, 0xD4, flight);
            Text(0xE5, "PROCESSED");
            Text(0xE5, "IDLE");
        }

        // Plays the Mevo until the connection ends; shoots once when shoot() says so and the game has it ready.
        public void Run(Func<bool> shoot, double speedMps, double launchDeg, double carryMeters)
        {
            var splitter = new MevoFrameSplitter();
            var frames = new List<byte[]>();
            var buffer = new byte[8192];
            bool shot = false;
            // The 200 ms timeout wakes the loop even when no data comes in, so shoot() is still
            // asked; the timeout's IOException is swallowed and n stays 0.
            _stream.ReadTimeout = 200;
            while (true)
            {
                int n = 0;
                try { if ((n = _stream.Read(buffer, 0, buffer.Length)) == 0) return; }
                catch (IOException) { }
                catch (ObjectDisposedException) { return; }
                // The list is cleared before each feed, so every read answers only the frames that
                // read completed; frames that fail TryParse are skipped.
                frames.Clear();
                splitter.Feed(buffer, n, frames);
                foreach (var wire in frames)
                    if (MevoFrame.TryParse(wire, out MevoFrame command, out _)) Answer(command);
                // The shot flag limits each Run to one shot, and shoot() is only asked while the
                // game has the device armed.
                if (!shot && Armed && shoot())
                {
                    shot = true;
                    Shoot(speedMps, launchDeg, carryMeters);
                }
            }
        }
    }
}
