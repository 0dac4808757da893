// Stand-in for WinRT's Windows.Storage.Streams buffers, readers and writers, as the link's Windows
// Bluetooth backend uses them: bytes in, bytes out.
namespace Windows.Storage.Streams;

public interface IBuffer
{
    uint Length { get; }
}

/// A buffer holding a copy of some bytes.
public sealed class Buffer(byte[] bytes) : IBuffer
{
    internal byte[] Bytes { get; } = (byte[])bytes.Clone();
    public uint Length => (uint)Bytes.Length;
}

public sealed class DataReader : IDisposable
{
    private readonly byte[] _bytes;
    private int _at;
    private DataReader(byte[] bytes) { _bytes = bytes; }

    public static DataReader FromBuffer(IBuffer buffer) => new(((Buffer)buffer).Bytes);

    public void ReadBytes(byte[] value)
    {
        Array.Copy(_bytes, _at, value, 0, value.Length);
        _at += value.Length;
    }

    public void Dispose() { }
}

public sealed class DataWriter : IDisposable
{
    private readonly List<byte> _bytes = new();

    public void WriteBytes(byte[] value) => _bytes.AddRange(value);

    public IBuffer DetachBuffer()
    {
        var buffer = new Buffer(_bytes.ToArray());
        _bytes.Clear();
        return buffer;
    }

    public void Dispose() { }
}
