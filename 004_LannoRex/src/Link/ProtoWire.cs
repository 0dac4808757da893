using System;
using System.Collections.Generic;
using System.Text;

namespace LannoRex.Link;

/// <summary>
/// Builds protobuf messages field by field, in the order the fields are written.
/// </summary>
public sealed class ProtoWriter
{
    private readonly List<byte> _bytes = new();

    public ProtoWriter Varint(int field, ulong value)
    {
        Tag(field, 0);
        WriteVarint(_bytes, value);
        return this;
    }

    /// <summary>
    /// Wire type 5 is four little-endian bytes, so a big-endian host has the bytes turned round
    /// first.
    /// </summary>
    public ProtoWriter Float(int field, float value)
    {
        Tag(field, 5);
        byte[] raw = BitConverter.GetBytes(value);
        if (!BitConverter.IsLittleEndian) { Array.Reverse(raw); }
        _bytes.AddRange(raw);
        return this;
    }

    /// <summary>A sub-message; an empty one still comes out as two bytes, tag and zero.</summary>
    public ProtoWriter Message(int field, ProtoWriter? inner)
    {
        // A null inner message is written the same as an empty one, a zero length with no body.
        byte[] bytes = inner?.ToArray() ?? Array.Empty<byte>();
        Tag(field, 2);
        WriteVarint(_bytes, (ulong)bytes.Length);
        _bytes.AddRange(bytes);
        return this;
    }

    /// <summary>
    /// The tag packs the field number above the three-bit wire type; field 3 as a varint gives (3
    /// &lt;&lt; 3) | 0 = 24, one byte.
    /// </summary>
    private void Tag(int field, int wireType) => WriteVarint(_bytes, (((ulong)field) << 3) | (uint)wireType);

    /// <summary>
    /// Seven bits per byte, low end first, the top bit set on every byte but the last; 300 comes
    /// out as 0xAC 0x02.
    /// </summary>
    private static void WriteVarint(List<byte> into, ulong value)
    {
        while (value >= 0x80)
        {
            // The cast keeps only the low eight bits, so OR-ing 0x80 sets the continuation bit on
            // top of the next seven value bits.
            into.Add((byte)(value | 0x80));
            value >>= 7;
        }
        into.Add((byte)value);
    }

    public byte[] ToArray()
    {
        return _bytes.ToArray();
    }
}

/// <summary>One field of a protobuf message, the wire type saying which value it carries.</summary>
public struct ProtoField
{
    public int Number;
    public int WireType;
    public ulong Varint;
    public uint Fixed32;
    public byte[]? Bytes;

    /// <summary>
    /// Reinterprets the four stored bits as a float without any numeric conversion; the byte order
    /// matches the way Fixed32 was assembled only on a little-endian host.
    /// </summary>
    public float Float => BitConverter.ToSingle(BitConverter.GetBytes(Fixed32), 0);
}

/// <summary>Reads protobuf fields.</summary>
public static class ProtoReader
{
    /// <summary>Every field of a message, in the order they came; nothing to read gives none.</summary>
    public static List<ProtoField> Fields(byte[]? data)
    {
        var fields = new List<ProtoField>();
        if (data is null) { return fields; }

        int pos = 0;
        while (pos < data.Length)
        {
            // A tag cut short ends the read quietly, with the fields already complete kept.
            if (!TryVarint(data, ref pos, out ulong tag)) { break; }
            var field = new ProtoField { Number = (int)(tag >> 3), WireType = (int)(tag & 7) };
            switch (field.WireType)
            {
                case 0:
                    if (!TryVarint(data, ref pos, out field.Varint)) { return fields; }
                    break;
                case 1:
                    // Wire type 1 is skipped, not stored, yet the field is still listed with no
                    // value.
                    if (pos + 8 > data.Length) { return fields; }
                    pos += 8;
                    break;
                case 2:
                    // The length is checked against what remains before any copy, so a claimed
                    // length past the end stops the read rather than throwing.
                    if (!TryVarint(data, ref pos, out ulong length) || length > (ulong)(data.Length - pos)) { return fields; }
                    field.Bytes = new byte[length];
                    Buffer.BlockCopy(data, pos, field.Bytes, 0, (int)length);
                    pos += (int)length;
                    break;
                case 5:
                    if (pos + 4 > data.Length) { return fields; }
                    // Fixed32 values are little-endian on the wire, low byte first.
                    field.Fixed32 = (uint)(data[pos] | (data[pos + 1] << 8) | (data[pos + 2] << 16) | (data[pos + 3] << 24));
                    pos += 4;
                    break;
                default:
                    return fields; // groups: not used here, and then there is no reading past them
            }
            fields.Add(field);
        }
        return fields;
    }

    /// <summary>
    /// Only the first field with that number is returned; any repeats after it are ignored.
    /// </summary>
    public static ProtoField? Find(List<ProtoField> fields, int number)
    {
        foreach (ProtoField field in fields)
        {
            if (field.Number == number) { return field; }
        }
        return null;
    }

    public static List<ProtoField>? Message(List<ProtoField> fields, int number)
    {
        // A field with the right number but a different wire type counts as absent, as it does in
        // Float and Varint.
        return Find(fields, number) is { WireType: 2 } field ? Fields(field.Bytes) : null;
    }

    public static float? Float(List<ProtoField> fields, int number)
    {
        return Find(fields, number) is { WireType: 5 } field ? field.Float : null;
    }

    public static ulong? Varint(List<ProtoField> fields, int number)
    {
        return Find(fields, number) is { WireType: 0 } field ? field.Varint : null;
    }

    /// <summary>Seven bits at a time, low end first; false when the bytes run out or the varint is too long.</summary>
    private static bool TryVarint(byte[] data, ref int pos, out ulong value)
    {
        value = 0;
        // At most ten bytes are read, which covers 64 bits; a tenth byte still carrying the
        // continuation bit gives false.
        for (int shift = 0; shift < 64; shift += 7)
        {
            if (pos >= data.Length) { return false; }
            byte b = data[pos++];
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) { return true; }
        }
        return false;
    }
}
