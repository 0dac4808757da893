/*
 * Reads and writes big-endian integers, a five-byte float and fixed-size text fields in Mevo byte
 * buffers. The readers return 0 or an empty string when a field would run past the buffer, so a
 * short packet yields zeros rather than an exception. The writers append to a byte list in the
 * same order, and WriteFloat40 produces bytes that Float40 reads back.
 */
using System;
using System.Collections.Generic;

namespace LannoRex.Connectors.Mevo
{
    // How the Mevo writes its numbers.
    public static class MevoCodec
    {
        /// <summary>
        /// Bytes FF FE give 0xFFFE, which the cast to short turns into -2.
        /// </summary>
        public static int Int16(byte[] data, int offset)
        {
            // A field that runs past the end, a negative offset or null data reads as 0.
            if (data == null || offset < 0 || offset + 2 > data.Length) return 0;
            int value = (data[offset] << 8) | data[offset + 1];
            return (short)value;
        }

        public static int UInt16(byte[] data, int offset)
        {
            if (data == null || offset < 0 || offset + 2 > data.Length) return 0;
            return (data[offset] << 8) | data[offset + 1];
        }

        public static int Int24(byte[] data, int offset)
        {
            int value = UInt24(data, offset);
            // Sign-extends 24 bits: FF FF FF reads as 16777215, which is at least 0x800000, so it
            // becomes -1.
            return value >= 0x800000 ? value - 0x1000000 : value;
        }

        public static int UInt24(byte[] data, int offset)
        {
            if (data == null || offset < 0 || offset + 3 > data.Length) return 0;
            return (data[offset] << 16) | (data[offset + 1] << 8) | data[offset + 2];
        }

        public static long UInt32(byte[] data, int offset)
        {
            if (data == null || offset < 0 || offset + 4 > data.Length) return 0;
            // The result is a long, so a leading byte of 0x80 or more stays positive.
            return ((long)data[offset] << 24) | ((long)data[offset + 1] << 16)
                 | ((long)data[offset + 2] << 8) | data[offset + 3];
        }

        // A 16-bit exponent followed by a 24-bit fraction.
        public static double Float40(byte[] data, int offset)
        {
            if (data == null || offset < 0 || offset + 5 > data.Length) return 0;
            // The fraction is a signed whole number scaled by 2^(exponent-23). For example, bytes
            // 00 01 40 00 00 give exponent 1 and fraction 4194304, and 4194304 × 2^-22 = 1.0.
            int exponent = Int16(data, offset);
            int fraction = Int24(data, offset + 2);
            // A zero fraction means 0 whatever the exponent, which is how WriteFloat40 stores
            // zero, NaN and infinities.
            if (fraction == 0) return 0;
            return fraction * Math.Pow(2.0, exponent - 23);
        }

        public static double Scaled24(byte[] data, int offset, double scale)
        {
            // The signed 24-bit value is divided by scale; for example, 1500 with a scale of 100
            // gives 15.0.
            return Int24(data, offset) / scale;
        }

        public static void WriteInt16(List<byte> into, int value)
        {
            // Only the low bytes of value are kept, so a value out of range wraps.
            into.Add((byte)((value >> 8) & 0xFF));
            into.Add((byte)(value & 0xFF));
        }

        public static void WriteInt24(List<byte> into, int value)
        {
            into.Add((byte)((value >> 16) & 0xFF));
            into.Add((byte)((value >> 8) & 0xFF));
            into.Add((byte)(value & 0xFF));
        }

        public static void WriteUInt32(List<byte> into, long value)
        {
            into.Add((byte)((value >> 24) & 0xFF));
            into.Add((byte)((value >> 16) & 0xFF));
            into.Add((byte)((value >> 8) & 0xFF));
            into.Add((byte)(value & 0xFF));
        }

        public static void WriteFloat40(List<byte> into, double value)
        {
            if (value == 0 || double.IsNaN(value) || double.IsInfinity(value))
            {
                into.Add(0); into.Add(0); into.Add(0); into.Add(0); into.Add(0);
                return;
            }
            long bits = BitConverter.DoubleToInt64Bits(value);
            bool negative = bits < 0;
            int exponent = (int)((bits >> 52) & 0x7FF);
            long mantissa = bits & 0xFFFFFFFFFFFFFL;
            // Restores the leading 1 of the 53-bit significand and keeps its top 23 bits, giving a
            // fraction from 2^22 up to 2^23-1. The lower 30 bits are dropped without rounding, and
            // the sign is applied separately.
            int word = (int)((0x10000000000000L | mantissa) >> 30);
            int signed = negative ? -word : word;
            // An IEEE exponent e means 2^(e-1023). The fraction holds 2^22 for 1.0 and Float40
            // multiplies by 2^(stored-23), so the stored exponent must be e-1022. For 1.0, e is
            // 1023, so 1 is stored.
            int storedExponent = exponent - 1022;
            WriteInt16(into, storedExponent);
            WriteInt24(into, signed);
        }

        // A fixed-size character field, padded with zero bytes.
        public static string CString(byte[] data, int offset, int length)
        {
            if (data == null || offset < 0 || offset >= data.Length) return string.Empty;
            int end = Math.Min(data.Length, offset + length);
            // Stops at the first zero byte, the end of the field or the end of data, whichever
            // comes first.
            int stop = offset;
            while (stop < end && data[stop] != 0) stop++;
            return Ascii(data, offset, stop - offset);
        }

        public static string Text(byte[] data)
        {
            if (data == null || data.Length == 0) return string.Empty;
            int end = data.Length;
            while (end > 0 && data[end - 1] < 0x20) end--;
            int start = 0;
            while (start < end && data[start] < 0x20) start++;
            return Ascii(data, start, end - start);
        }

        public static string Hex(byte[] data, int max = int.MaxValue)
        {
            if (data == null || data.Length == 0) return string.Empty;
            // max limits how many bytes are shown; for example, {AB, 01} with max 1 gives "AB...".
            int count = Math.Min(data.Length, max);
            char[] chars = new char[count * 2];
            const string digits = "0123456789ABCDEF";
            for (int i = 0; i < count; i++)
            {
                chars[i * 2] = digits[data[i] >> 4];
                chars[i * 2 + 1] = digits[data[i] & 0x0F];
            }
            return count < data.Length ? new string(chars) + "..." : new string(chars);
        }

        private static string Ascii(byte[] data, int offset, int count)
        {
            char[] chars = new char[count];
            for (int i = 0; i < count; i++)
            {
                byte b = data[offset + i];
                // Bytes outside printable ASCII 0x20 to 0x7E become '?', so each byte gives
                // exactly one character.
                chars[i] = b >= 0x20 && b < 0x7F ? (char)b : '?';
            }
            return new string(chars);
        }
    }
}
