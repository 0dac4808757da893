/*
 * Decodes a PNG file held in memory into a RasterImage, limited to 8-bit RGB or RGBA without
 * interlacing. Decode walks the chunk list, reading size and format from IHDR and joining the IDAT
 * bodies into one stream, inflates that into a buffer of filtered rows, and Unfilter rebuilds each
 * byte from its already decoded neighbours. Unsupported or damaged files end in an exception
 * rather than a partial image.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// The raw pixels of a decoded image, row after row, <see cref="Channels"/> bytes per
    /// pixel.
    /// </summary>
    public sealed class RasterImage
    {
        public RasterImage(int width, int height, int channels, byte[] pixels)
        {
            Width = width;
            Height = height;
            Channels = channels;
            Pixels = pixels;
        }

        public int Width { get; }
        public int Height { get; }
        public int Channels { get; }
        public byte[] Pixels { get; }
    }

    /// <summary>
    /// Decodes non-interlaced 8-bit RGB/RGBA PNGs into their raw pixels, and no more.
    /// </summary>
    public static class PngDecoder
    {
        private static readonly byte[] s_signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static RasterImage Decode(byte[] file)
        {
            // Twenty bytes is the eight-byte signature plus one empty chunk's length, type and
            // trailing four bytes, the least a file can hold.
            if (file == null || file.Length < s_signature.Length + 12)
                throw new InvalidDataException("This is not a PNG file (too short).");
            for (int i = 0; i < s_signature.Length; i++)
                if (file[i] != s_signature[i])
                    throw new InvalidDataException("This is not a PNG file.");

            int width = 0, height = 0, channels = 0;
            bool haveHeader = false;
            using (var data = new MemoryStream())
            {
                int at = s_signature.Length;
                // Each chunk is a 4-byte big-endian length, a 4-byte type, the body and 4 trailing
                // bytes; a length with the top bit set reads as negative and is rejected below.
                while (at + 8 <= file.Length)
                {
                    int length = ReadInt(file, at);
                    string type = Encoding.ASCII.GetString(file, at + 4, 4);
                    int body = at + 8;
                    if (length < 0 || body + length + 4 > file.Length)
                        throw new InvalidDataException("The PNG file is damaged (a chunk runs past the end).");

                    if (type == "IHDR")
                    {
                        if (length < 13) throw new InvalidDataException("The PNG header is damaged.");
                        width = ReadInt(file, body);
                        height = ReadInt(file, body + 4);
                        int depth = file[body + 8], colour = file[body + 9], interlace = file[body + 12];
                        if (width <= 0 || height <= 0 || width > 8192 || height > 8192)
                            throw new InvalidDataException("The PNG size " + width + " x " + height + " is unreasonable.");
                        if (depth != 8 || (colour != 2 && colour != 6) || interlace != 0)
                            throw new NotSupportedException("Only 8-bit RGB / RGBA PNGs without interlacing are read (this one: depth "
                                + depth + ", color type " + colour + ", interlace " + interlace + ").");
                        // Colour type 2 is RGB with three bytes per pixel, 6 is RGBA with four.
                        channels = colour == 2 ? 3 : 4;
                        haveHeader = true;
                    }
                    else if (type == "IDAT")
                        data.Write(file, body, length);
                    else if (type == "IEND") break;

                    // Steps past the body and its 4 trailing bytes; IDAT bodies are appended in
                    // file order because the compressed data may span several chunks, and other
                    // chunk types are passed over.
                    at = body + length + 4;
                }
                if (!haveHeader) throw new InvalidDataException("The PNG file has no header.");
                // At least the two zlib header bytes and one byte of compressed data must be
                // present.
                if (data.Length < 3) throw new InvalidDataException("The PNG file has no image data.");

                // The two zlib header bytes are skipped; everything after them is a raw
                // DEFLATE stream, which DeflateStream reads natively.
                data.Position = 2;
                // Each row is one filter byte followed by width × channels bytes, so a 2 by 2 RGB
                // image needs (2 × 3 + 1) × 2 = 14 bytes; at the 8192 cap with four channels the
                // size still fits in an int.
                var raw = new byte[(width * channels + 1) * height];
                using (var inflate = new DeflateStream(data, CompressionMode.Decompress, true))
                {
                    int have = 0;
                    // Read may return fewer bytes than asked, so it loops until the buffer is full
                    // or the stream ends; anything after the image data, such as the zlib
                    // checksum, is never read.
                    while (have < raw.Length)
                    {
                        int got = inflate.Read(raw, have, raw.Length - have);
                        if (got <= 0) break;
                        have += got;
                    }
                    if (have < raw.Length) throw new InvalidDataException("PNG image data ends early.");
                }

                return new RasterImage(width, height, channels, Unfilter(raw, width, height, channels));
            }
        }

        private static byte[] Unfilter(byte[] raw, int width, int height, int channels)
        {
            int rowBytes = width * channels;
            var pixels = new byte[rowBytes * height];
            for (int y = 0; y < height; y++)
            {
                // Source rows are one byte longer than output rows because of the filter byte;
                // prior is negative on the first row but is only read when y > 0.
                int filter = raw[y * (rowBytes + 1)];
                int src = y * (rowBytes + 1) + 1;
                int dst = y * rowBytes, prior = dst - rowBytes;
                for (int x = 0; x < rowBytes; x++)
                {
                    // left, up and upLeft are the already decoded bytes one pixel to the left,
                    // directly above and above-left, or 0 outside the image.
                    int left = x >= channels ? pixels[dst + x - channels] : 0;
                    int up = y > 0 ? pixels[prior + x] : 0;
                    int upLeft = x >= channels && y > 0 ? pixels[prior + x - channels] : 0;
                    int value = raw[src + x];
                    switch (filter)
                    {
                        case 0: break;
                        case 1: value += left; break;
                        case 2: value += up; break;
                        case 3: value += (left + up) >> 1; break;
                        case 4: value += Paeth(left, up, upLeft); break;
                        default: throw new InvalidDataException("The PNG file is damaged (unknown row filter " + filter + ").");
                    }
                    // The cast keeps the low eight bits, giving the modulo-256 addition the
                    // filters rely on; for example 200 + 100 stores 44.
                    pixels[dst + x] = (byte)value;
                }
            }
            return pixels;
        }

        private static int Paeth(int a, int b, int c)
        {
            int prediction = a + b - c;
            int da = Math.Abs(prediction - a), db = Math.Abs(prediction - b), dc = Math.Abs(prediction - c);
            // Ties go to a, then b, then c, the order the Paeth predictor needs for byte-exact
            // output.
            if (da <= db && da <= dc) return a;
            return db <= dc ? b : c;
        }

        private static int ReadInt(byte[] bytes, int at)
        {
            return (bytes[at] << 24) | (bytes[at + 1] << 16) | (bytes[at + 2] << 8) | bytes[at + 3];
        }
    }
}
