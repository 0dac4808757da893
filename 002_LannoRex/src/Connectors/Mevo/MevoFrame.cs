/*
 * Converts a Mevo message to and from its byte-stuffed wire form. Encode lays out destination,
 * source, type and payload as a body, stuffs it after the start marker, sums the stuffed bytes,
 * then appends the stuffed checksum and the end marker. TryParse reverses this. It unstuffs while
 * remembering where each decoded byte began in the stuffed stream, so it can recompute the sum
 * over the same stuffed bytes Encode summed. It then checks both bus addresses and slices out the
 * payload. Stuff serves both the body and the checksum.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Connectors.Mevo
{
    /// <summary>
    /// The Mevo's wire message: a destination, a source and a typed payload.
    ///
    /// Byte-stuffed between 0xF0 and 0xF1, with an escape byte and four escapes, and closed by a
    /// 16-bit checksum over the stuffed destination, source, type and payload.
    /// </summary>
    public sealed class MevoFrame
    {
        const byte Start = 0xF0;
        const byte End = 0xF1;
        const byte Escape = 0xFD;

        public MevoFrame(MevoBus destination, MevoBus source, byte type, byte[] payload)
        {
            Destination = destination;
            Source = source;
            Type = type;
            // A null payload becomes empty, so Encode and ToString never meet null.
            Payload = payload ?? Array.Empty<byte>();
        }

        public MevoBus Destination { get; }
        public MevoBus Source { get; }
        public byte Type { get; }
        public byte[] Payload { get; }

        /// <summary>
        /// The wire form: F0, the stuffed body, the stuffed checksum, F1.
        /// </summary>
        public byte[] Encode()
        {
            // Layout: destination at 0, source at 1, type at 2, payload from 3.
            var body = new byte[3 + Payload.Length];
            body[0] = (byte)Destination;
            body[1] = (byte)Source;
            body[2] = Type;
            Buffer.BlockCopy(Payload, 0, body, 3, Payload.Length);

            var wire = new List<byte>(body.Length + 8) { Start };
            Stuff(body, wire);

            int checksum = 0;
            // Starts at 1 to skip the start marker and sums stuffed bytes. For example, a body
            // byte 0xF0 is sent as FD 01 and adds 0xFE.
            for (int i = 1; i < wire.Count; i++)
                checksum += wire[i];

            // High byte first, and bits above 16 are dropped. A sum of 0x12345 is sent as 23 45.
            Stuff(new[] { (byte)((checksum >> 8) & 0xFF), (byte)(checksum & 0xFF) }, wire);
            wire.Add(End);

            return wire.ToArray();
        }

        /// <summary>
        /// Parse one wire frame, markers included. False with a reason for anything that is not a
        /// frame or does not check out; the caller logs and moves on.
        /// </summary>
        public static bool TryParse(byte[] wire, out MevoFrame frame, out string error)
        {
            frame = null;
            error = null;

            // Seven is the smallest frame: start, three header bytes, two checksum bytes and end,
            // with no payload.
            if (wire == null || wire.Length < 7)
            {
                error = "frame too short";
                return false;
            }

            if (wire[0] != Start || wire[wire.Length - 1] != End)
            {
                error = "frame markers missing";
                return false;
            }

            // Counts the bytes between the markers. Here i indexes that span, so wire[1 + i] is
            // the current byte.
            int n = wire.Length - 2;
            var body = new List<byte>(n);
            var offsets = new List<int>(n);

            int i = 0;
            while (i < n)
            {
                byte b = wire[1 + i];
                if (b != Escape)
                {
                    body.Add(b);
                    // Records the stuffed position where each decoded byte began. Only the first
                    // checksum byte's entry is read later.
                    offsets.Add(i);
                    i++;
                    continue;
                }

                // An escape needs its code byte inside the markers.
                if (i + 1 >= n)
                {
                    error = "escape at the end of the frame";
                    return false;
                }

                byte decoded;
                switch (wire[2 + i])
                {
                    case 1:  decoded = Start; break;
                    case 2:  decoded = End; break;
                    case 3:  decoded = Escape; break;
                    case 4:  decoded = 0xFA; break;
                    default: error = "bad escape 0x" + wire[2 + i].ToString("X2"); return false;
                }

                body.Add(decoded);
                offsets.Add(i);
                i += 2;
            }

            // After unstuffing, three header bytes plus two checksum bytes is the minimum.
            if (body.Count < 5)
            {
                error = "frame too short";
                return false;
            }

            int count = body.Count;
            int received = (body[count - 2] << 8) | body[count - 1];
            int sum = 0;
            // Summing the stuffed bytes before the first checksum byte covers exactly what Encode
            // summed: stuffed header and payload, start marker excluded.
            int firstOffset = offsets[count - 2];

            for (int k = 0; k < firstOffset; k++)
                sum += wire[1 + k];
            sum &= 0xFFFF;

            if (received != sum)
            {
                error = "checksum 0x" + received.ToString("X4") + " where 0x" + sum.ToString("X4") + " was expected";
                return false;
            }

            if (!IsBus(body[0]) || !IsBus(body[1]))
            {
                error = "unknown bus address";
                return false;
            }

            // The payload is whatever lies between the header and the checksum. A five-byte body
            // gives an empty payload.
            var payload = new byte[count - 5];
            for (int k = 0; k < payload.Length; k++)
                payload[k] = body[3 + k];

            frame = new MevoFrame((MevoBus)body[0], (MevoBus)body[1], body[2], payload);
            return true;
        }

        public override string ToString()
        {
            return Source + "->" + Destination + " 0x" + Type.ToString("X2") + " " + Payload.Length.ToString() + "B " + MevoCodec.Hex(Payload, 48);
        }

        /// <summary>
        /// Only these four addresses are accepted, so the casts to MevoBus in TryParse see no other
        /// value.
        /// </summary>
        static bool IsBus(byte b)
        {
            switch (b)
            {
                case 0x10:
                case 0x12:
                case 0x30:
                case 0x40:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Each of the four reserved bytes becomes Escape followed by code 1 to 4. These are the
        /// codes TryParse maps back. Every other byte passes through unchanged.
        /// </summary>
        static void Stuff(byte[] data, List<byte> into)
        {
            foreach (var b in data)
            {
                switch (b)
                {
                    case Start:
                        into.Add(Escape); into.Add(1);
                        break;

                    case End:
                        into.Add(Escape); into.Add(2);
                        break;

                    case Escape:
                        into.Add(Escape); into.Add(3);
                        break;

                    case 0xFA:
                        into.Add(Escape); into.Add(4);
                        break;

                    default:
                        into.Add(b);
                        break;
                }
            }
        }
    }
}
