using System.Collections.Generic;

namespace LannoRex.Connectors.Mevo
{
    /// <summary>
    /// Cuts frames out of the TCP byte stream. Messages run together on a stream socket, so each
    /// F0 ... F1 pair is cut out as it completes.
    /// </summary>
    public sealed class MevoFrameSplitter
    {
        /// <summary>
        /// The longest a partial frame may grow before its leading bytes are dropped.
        /// </summary>
        const int MaxFrameLength = 8192;

        readonly List<byte> _buffer = new List<byte>(1024);

        /// <summary>
        /// Feed received bytes; complete frames, markers included, are appended to <paramref name="frames"/>.
        /// Noise before a frame is discarded.
        /// </summary>
        public void Feed(byte[] data, int count, List<byte[]> frames)
        {
            for (int i = 0; i < count; i++)
                _buffer.Add(data[i]);

            while (true)
            {
                int start = _buffer.IndexOf((byte)0xF0);
                if (start < 0)
                {
                    // With no start marker the whole buffer is noise.
                    _buffer.Clear();
                    return;
                }

                // Drop the noise before the start marker, so the frame starts at index 0.
                if (start > 0)
                    _buffer.RemoveRange(0, start);

                // Search from index 1 so the start marker itself is not taken as the end.
                int end = _buffer.IndexOf((byte)0xF1, 1);
                if (end < 0)
                {
                    if (_buffer.Count > MaxFrameLength)
                        _buffer.RemoveAt(0);

                    return;
                }

                // A second F0 before the F1 stays inside the cut frame. TryParse then refuses it.
                frames.Add(_buffer.GetRange(0, end + 1).ToArray());
                _buffer.RemoveRange(0, end + 1);
            }
        }
    }
}
