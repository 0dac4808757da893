/*
 * Builds and parses the byte-level transport. A message is laid out as a frame with a
 * little-endian size, type and trailing CRC, COBS-encoded by Wrap with a zero delimiter on each
 * side, and split by Chunks into pieces that each start with the registered handle byte. On
 * receive, R10StreamBuffer collects notification bytes, cuts out the text between delimiters and
 * COBS-decodes it, and TryParse checks the CRC and yields a GfdiFrame with its type, optional
 * transaction and payload. Protobuf messages travel in a payload with a 14-byte header made by
 * ProtobufPayload and read by ProtobufFrom, while Register and RegisteredHandle obtain the handle
 * the chunks carry.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Link.R10
{
    // Framing and outer protocol for the R10. Pure: no Bluetooth types, so it
    // can be tested without a radio.
    //
    // Every write is one COBS-wrapped frame, split into handle-prefixed chunks.
    public static class R10Wire
    {
        // GFDI frame types.
        public const ushort Ack               = 5000;
        public const ushort FitDefinition     = 5011;
        public const ushort FitData           = 5012;
        public const ushort DeviceInformation = 5024;
        public const ushort ProtobufRequest   = 5043;
        public const ushort ProtobufResponse  = 5044;
        public const ushort Configuration     = 5050;

        public const int SwingSensorCapability = 30;

        // one handle byte leaves 19 of payload
        public const int ChunkSize = 20;

        // ---------------------------------------------------------------------
        // COBS

        public static byte[] CobsEncode(byte[] data)
        {
            // Slot 0 is a placeholder for the first code byte, and each code counts its block's
            // data bytes plus one, so zeros vanish from the output. Example: {0x11, 0x00, 0x22}
            // becomes {0x02, 0x11, 0x02, 0x22}.
            var outp = new List<byte>(data.Length + data.Length / 254 + 2) { 0x00 };
            int codeIndex = 0;
            byte code = 1;

            foreach (byte b in data)
            {
                if (b != 0x00)
                {
                    outp.Add(b);
                    // A run of 254 nonzero bytes fills a block (code 0xFF) and starts a new one
                    // without implying a zero, matching the code < 0xFF rule in CobsDecode.
                    if (++code == 0xFF) Next();
                }
                else
                {
                    Next();
                }
            }
            // Closes the last block; an empty input yields the single byte 0x01.
            outp[codeIndex] = code;
            return outp.ToArray();

            // Writes the current block's code into its placeholder and opens a new placeholder at
            // the end.
            void Next()
            {
                outp[codeIndex] = code;
                codeIndex = outp.Count;
                outp.Add(0x00);
                code = 1;
            }
        }

        // data is the frame without the delimiters; null when it is malformed.
        public static byte[] CobsDecode(byte[] data)
        {
            // Each code byte is followed by code - 1 data bytes; a block cut short by the end of
            // the input returns null.
            var outp = new List<byte>(data.Length);
            int i = 0;
            while (i < data.Length)
            {
                byte code = data[i];
                if (code == 0) return null; // no delimiter may appear inside a frame
                i++;
                for (int c = 1; c < code; c++)
                {
                    if (i >= data.Length) return null;
                    outp.Add(data[i++]);
                }
                // A block with a code below 0xFF stands for a zero after its data, except the
                // final block, whose zero would be the end of the frame. Example: {0x02, 0x11,
                // 0x02, 0x22} gives back {0x11, 0x00, 0x22}.
                if (code < 0xFF && i < data.Length) outp.Add(0x00);
            }
            return outp.ToArray();
        }

        // ---------------------------------------------------------------------
        // CRC-16, over frame minus its trailing two bytes

        private static readonly ushort[] s_crcTable =
        {
            0x0000, 0xCC01, 0xD801, 0x1400, 0xF001, 0x3C00, 0x2800, 0xE401,
            0xA001, 0x6C00, 0x7800, 0xB401, 0x5000, 0x9C01, 0x8801, 0x4400,
        };

        /// <summary>
        /// Processes each byte in two 4-bit steps, low nibble then high nibble, through the
        /// 16-entry table, starting from 0; Frame and CompressedFrame store the result
        /// little-endian in the frame's last two bytes.
        /// </summary>
        public static ushort Crc16(byte[] data, int offset, int count)
        {
            ushort crc = 0;
            for (int i = offset; i < offset + count; i++)
            {
                byte b = data[i];
                // Each step shifts the low nibble out of the running value and folds in the table
                // entries for that nibble and for the data nibble.
                ushort tmp = s_crcTable[crc & 0xF];
                crc = (ushort)((crc >> 4) & 0xFFF);
                crc = (ushort)(crc ^ tmp ^ s_crcTable[b & 0xF]);
                tmp = s_crcTable[crc & 0xF];
                crc = (ushort)((crc >> 4) & 0xFFF);
                crc = (ushort)(crc ^ tmp ^ s_crcTable[(b >> 4) & 0xF]);
            }
            return crc;
        }

        // ---------------------------------------------------------------------
        // frames

        public static byte[] Frame(ushort type, byte[] payload)
        {
            payload = payload ?? System.Array.Empty<byte>();
            // Size counts the whole frame: two size bytes, two type bytes, the payload and two CRC
            // bytes, so a 3-byte payload gives 9.
            int size = 2 + 2 + payload.Length + 2;
            var frame = new byte[size];
            frame[0] = (byte)(size & 0xFF);
            frame[1] = (byte)(size >> 8);
            frame[2] = (byte)(type & 0xFF);
            frame[3] = (byte)(type >> 8);
            Buffer.BlockCopy(payload, 0, frame, 4, payload.Length);
            // The CRC covers size, type and payload but not itself; TryParse recomputes it over
            // the same span.
            ushort crc = Crc16(frame, 0, size - 2);
            frame[size - 2] = (byte)(crc & 0xFF);
            frame[size - 1] = (byte)(crc >> 8);
            return frame;
        }

        // payload leads with the acknowledged message's type (LE16) and its
        // status byte.
        public static byte[] AckFrame(ushort originalType, byte status, byte[] payload = null)
        {
            payload = payload ?? System.Array.Empty<byte>();
            // The Ack body is the acknowledged type (LE16), the status byte, then any extra
            // payload, sent as an ordinary frame of type Ack.
            var body = new byte[3 + payload.Length];
            body[0] = (byte)(originalType & 0xFF);
            body[1] = (byte)(originalType >> 8);
            body[2] = status;
            Buffer.BlockCopy(payload, 0, body, 3, payload.Length);
            return Frame(Ack, body);
        }

        /// <summary>
        /// Same ack body as AckFrame, sent with a compressed header that carries the transaction.
        /// </summary>
        public static byte[] CompressedAckFrame(ushort originalType, byte transaction, byte status, byte[] payload = null)
        {
            payload = payload ?? System.Array.Empty<byte>();
            var body = new byte[3 + payload.Length];
            body[0] = (byte)(originalType & 0xFF);
            body[1] = (byte)(originalType >> 8);
            body[2] = status;
            Buffer.BlockCopy(payload, 0, body, 3, payload.Length);
            return CompressedFrame(Ack, transaction, body);
        }

        // Compressed headers lead with (type - 5000) and carry the transaction
        // number in the low bits, so only types that fit that shape round-trip.
        public static byte[] CompressedFrame(ushort type, byte transaction, byte[] payload)
        {
            payload = payload ?? System.Array.Empty<byte>();
            int size = 2 + 2 + payload.Length + 2;
            var frame = new byte[size];
            frame[0] = (byte)(size & 0xFF);
            frame[1] = (byte)(size >> 8);
            // Only the low byte of type - 5000 is kept, so types 5000 to 5255 survive; for
            // example, ProtobufResponse (5044) is written as 44.
            frame[2] = (byte)(type - Ack);
            // The high bit marks the header as compressed for TryParse, and the transaction keeps
            // 7 bits, so 5 becomes 0x85 and 133 also becomes 0x85.
            frame[3] = (byte)(transaction & 0x7F | 0x80);
            Buffer.BlockCopy(payload, 0, frame, 4, payload.Length);
            ushort crc = Crc16(frame, 0, size - 2);
            frame[size - 2] = (byte)(crc & 0xFF);
            frame[size - 1] = (byte)(crc >> 8);
            return frame;
        }

        /// <summary>
        /// Byte 0 and the last byte stay zero, giving the delimiters around the COBS body that
        /// R10StreamBuffer searches for.
        /// </summary>
        public static byte[] Wrap(byte[] frame)
        {
            var encoded = CobsEncode(frame);
            var bytes = new byte[encoded.Length + 2];
            Buffer.BlockCopy(encoded, 0, bytes, 1, encoded.Length);
            return bytes;
        }

        public static bool TryParse(byte[] frame, out GfdiFrame parsed, out string error)
        {
            parsed = null;
            error = null;

            // Six bytes is the smallest frame: size, type and CRC with no payload.
            if (frame == null || frame.Length < 6)
            {
                error = "frame too short";
                return false;
            }
            int declared = frame[0] | (frame[1] << 8);
            // Tolerates a declared size one off from the buffer length: a trailing zero beyond the
            // declared size is dropped, and a buffer one byte short is padded with a zero before
            // the CRC check. Any other mismatch is left as it is and the CRC check decides.
            if (declared == frame.Length - 1 && frame[frame.Length - 1] == 0x00)
                System.Array.Resize(ref frame, declared);
            else if (declared == frame.Length + 1)
                System.Array.Resize(ref frame, declared);

            ushort got = (ushort)(frame[frame.Length - 2] | (frame[frame.Length - 1] << 8));
            ushort want = Crc16(frame, 0, frame.Length - 2);
            if (got != want)
            {
                error = $"CRC 0x{got:X4} where 0x{want:X4} was expected";
                return false;
            }

            ushort type;
            int? transaction = null;
            // Bit 7 of byte 3 separates the two header forms. In a compressed header, the type is
            // byte 2 plus 5000 and the transaction is in the low 7 bits; otherwise bytes 2 and 3
            // are the type in little-endian order, and for the type constants here that high byte
            // is 0x13, with bit 7 clear.
            if ((frame[3] & 0x80) != 0)
            {
                type = (ushort)(frame[2] + Ack);
                transaction = frame[3] & 0x7F;
            }
            else
            {
                type = (ushort)(frame[2] | (frame[3] << 8));
            }
            // The payload is everything between the 4-byte header and the 2-byte CRC.
            var payload = new byte[frame.Length - 6];
            Buffer.BlockCopy(frame, 4, payload, 0, payload.Length);
            parsed = new GfdiFrame(type, transaction, payload);
            return true;
        }

        // ---------------------------------------------------------------------
        // outer protocol

        public static byte[] Register(ulong transaction = 1)
        {
            // 13 bytes: the transaction as 8 little-endian bytes at offsets 2 to 9 and 0x01 at
            // offset 10, with the other bytes left zero.
            var message = new byte[13];
            for (int i = 0; i < 8; i++)
                message[2 + i] = (byte)(transaction >> (8 * i));
            message[10] = 0x01;
            return message;
        }

        // Byte 12 of the response is the status and byte 13 the assigned handle.
        public static int RegisteredHandle(byte[] response, out int status)
        {
            status = -1;
            // Needs at least 15 bytes and 0x01 in byte 1. A nonzero status returns -1 with the
            // status still reported, while a rejected shape leaves the status at -1.
            if (response == null || response.Length < 15 || response[1] != 0x01) return -1;
            status = response[12];
            return status == 0 ? response[13] : -1;
        }

        public static List<byte[]> Chunks(byte[] wire, byte handle, int chunkSize = ChunkSize)
        {
            // Each chunk spends one byte on the handle. Example: 45 wire bytes at the default size
            // give chunks with 19, 19 and 7 data bytes, so 20, 20 and 8 bytes long; an empty input
            // gives no chunks.
            int payloadSize = Math.Max(1, chunkSize - 1);
            var outp = new List<byte[]>((wire.Length + payloadSize - 1) / payloadSize);
            for (int offset = 0; offset < wire.Length; offset += payloadSize)
            {
                int take = Math.Min(payloadSize, wire.Length - offset);
                var chunk = new byte[take + 1];
                chunk[0] = handle;
                Buffer.BlockCopy(wire, offset, chunk, 1, take);
                outp.Add(chunk);
            }
            return outp;
        }

        // ---------------------------------------------------------------------
        // Protobuf transport (gsp)

        public static byte[] ProtobufPayload(ushort requestId, byte[] protobuf)
        {
            // 14-byte header: the request id (LE16) at 0, zeros at 2 to 5, then the protobuf
            // length written twice as LE32, at 6 and at 10.
            var outp = new byte[14 + protobuf.Length];
            outp[0] = (byte)(requestId & 0xFF);
            outp[1] = (byte)(requestId >> 8);
            WriteU32(outp, 6, (uint)protobuf.Length);
            WriteU32(outp, 10, (uint)protobuf.Length);
            Buffer.BlockCopy(protobuf, 0, outp, 14, protobuf.Length);
            return outp;
        }

        public static byte[] ProtobufFrom(byte[] payload, out ushort requestId)
        {
            requestId = 0;
            if (payload == null || payload.Length < 14) return null;
            requestId = (ushort)(payload[0] | (payload[1] << 8));
            // Only the length at offset 10 is read, and it is clamped to the bytes actually
            // present; for example, a 20-byte payload declaring 10 yields 6 bytes.
            uint length = payload[10] | (uint)payload[11] << 8 | (uint)payload[12] << 16 | (uint)payload[13] << 24;
            int take = (int)Math.Min(length, (uint)(payload.Length - 14));
            var outp = new byte[take];
            Buffer.BlockCopy(payload, 14, outp, 0, take);
            return outp;
        }

        public static byte[] ProtobufAckPayload(ushort requestId)
        {
            // Nine bytes: the request id little-endian, then seven zero bytes.
            return new byte[9] { (byte)(requestId & 0xFF), (byte)(requestId >> 8),
                                 0, 0, 0, 0, 0, 0, 0 };
        }

        private static void WriteU32(byte[] b, int at, uint v)
        {
            b[at] = (byte)v; b[at + 1] = (byte)(v >> 8);
            b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24);
        }
    }

    /// <summary>
    /// Transaction is set only for compressed headers, and Payload excludes the header and the CRC.
    /// </summary>
    public sealed class GfdiFrame
    {
        public GfdiFrame(ushort type, int? transaction, byte[] payload)
        {
            Type = type;
            Transaction = transaction;
            Payload = payload;
        }

        public ushort Type { get; }
        public int? Transaction { get; }
        public byte[] Payload { get; }
    }

    // Reassembles delimited frames from notifications, whose boundaries say
    // nothing about the framing. Bounded; an over-long run is discarded rather
    // than grown without limit.
    public sealed class R10StreamBuffer
    {
        /// <summary>
        /// An Add that would go past 64 KiB first clears the buffer, so a partial frame in progress
        /// is lost along with the rest.
        /// </summary>
        private const int MaxBuffered = 64 * 1024;
        private readonly List<byte> _buffer = new List<byte>(256);

        public void Add(byte[] data, int offset, int count)
        {
            if (_buffer.Count + count > MaxBuffered) _buffer.Clear();
            for (int i = 0; i < count; i++) _buffer.Add(data[offset + i]);
        }

        // The next complete frame, COBS-decoded, or null.
        public bool TryNext(out byte[] frame)
        {
            frame = null;
            while (true)
            {
                // Bytes before the first delimiter cannot belong to a frame, and with no delimiter
                // at all everything is dropped.
                int start = _buffer.IndexOf(0x00);
                if (start < 0) { _buffer.Clear(); return false; }
                int end = _buffer.IndexOf(0x00, start + 1);
                if (end < 0)
                {
                    // Keeps the opening delimiter and the partial frame so that later Add calls
                    // can complete it.
                    if (start > 0) _buffer.RemoveRange(0, start);
                    return false;
                }
                // Two adjacent delimiters have nothing between them; the first is dropped and the
                // search starts again from the second.
                if (end == start + 1)
                {
                    _buffer.RemoveRange(0, start + 1);
                    continue;
                }
                var encoded = _buffer.GetRange(start + 1, end - start - 1).ToArray();
                // The closing delimiter stays in the buffer, where it serves as the opening
                // delimiter of the next frame.
                _buffer.RemoveRange(0, end);
                // Returns true even when decoding fails, with frame null, so callers can skip a
                // bad frame and keep calling.
                frame = CobsDecodeOrNull(encoded);
                return true;
            }
        }

        private static byte[] CobsDecodeOrNull(byte[] encoded) => R10Wire.CobsDecode(encoded);
    }

    public static class R10Gatt
    {
        // The base UUID that the service and characteristic UUIDs are built on.
        private static Guid Uuid(int shortId) =>
            new Guid("6a4e" + shortId.ToString("x4") + "-667b-11e3-949a-0800200c9a66");

        public static readonly Guid MultiLink    = Uuid(0x2800);
        public static readonly Guid Notify       = Uuid(0x2812);
        public static readonly Guid Write        = Uuid(0x2822);

        // alternatives, kept so either can be tried in turn
        public static readonly Guid FallbackNotify = Uuid(0x2810);
        public static readonly Guid FallbackWrite  = Uuid(0x2820);

        /// <summary>
        /// Standard Bluetooth battery service and its battery level characteristic, not built from
        /// the base above.
        /// </summary>
        public static readonly Guid BatteryService = new Guid("0000180f-0000-1000-8000-00805f9b34fb");
        public static readonly Guid BatteryLevel   = new Guid("00002a19-0000-1000-8000-00805f9b34fb");

        // Matching is on the name. Left empty this takes any device in range
        // whose name contains R10.
        public static bool Matches(string deviceName, string wanted)
        {
            // A device with no name never matches; a non-blank wanted name must equal the device
            // name after both are trimmed, ignoring case.
            if (string.IsNullOrEmpty(deviceName)) return false;
            if (!string.IsNullOrWhiteSpace(wanted))
                return string.Equals(deviceName.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase);
            return deviceName.IndexOf("R10", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
