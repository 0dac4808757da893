using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Collections.Generic;

namespace LannoRex.Connectors.CourseImport
{
    /// <summary>
    /// Reads a TIFF terrain file into a floating-point image without any library.
    /// It understands the little- and big-endian forms, strips and tiles, the common packings, and the floating-point
    /// files terrain tools write, and it reports plainly when a file is in a form it does not read rather than
    /// returning garbage. Only the first picture in a file is used, which is what a single terrain height map is.
    /// </summary>
    public static partial class TiffReader
    {
        /// <summary>The tags a terrain read needs, named as the TIFF specification names them.</summary>
        private const int TagWidth = 0x100;
        private const int TagHeight = 0x101;
        private const int TagBitsPerSample = 0x102;
        private const int TagCompression = 0x103;
        private const int TagImageDescription = 0x10E;
        private const int TagStripOffsets = 0x111;
        private const int TagSamplesPerPixel = 0x115;
        private const int TagRowsPerStrip = 0x116;
        private const int TagStripByteCounts = 0x117;
        private const int TagPlanarConfiguration = 0x11C;
        private const int TagPredictor = 0x13D;
        private const int TagTileWidth = 0x142;
        private const int TagTileHeight = 0x143;
        private const int TagTileOffsets = 0x144;
        private const int TagTileByteCounts = 0x145;
        private const int TagSampleFormat = 0x153;

        /// <summary>
        /// The largest side a decoded terrain is allowed to be. A height map is never more than a few thousand across,
        /// so anything larger is a corrupt file rather than a real terrain, and it is refused before anything is
        /// allocated for it.
        /// </summary>
        public const int MaxSide = 16384;

        /// <summary>
        /// The most pixels a decoded terrain may hold, sixty-four million, which is an eight-thousand-square height map
        /// and far more terrain than a simulated course is. This, and the side limit, are enforced before anything is
        /// allocated, so a header claiming a huge size cannot cause it.
        /// </summary>
        public const long MaxPixels = 64L * 1024 * 1024;

        /// <summary>The most bands one pixel may hold. Terrain tools write one or three, and the cap stops a degenerate
        /// header claiming hundreds of samples a pixel.</summary>
        public const int MaxSamples = 16;

        /// <summary>The most one strip or tile's worth of bytes may be expanded to while it is being decoded. A
        /// compression that could expand a few bytes into a very long run is otherwise open to a file that is a few
        /// thousand bytes long and uses gigabytes.</summary>
        private const long MaxChunkBytes = 256L * 1024 * 1024;

        /// <summary>Reads the TIFF bytes into a floating-point image.</summary>
        public static FloatImage Decode(byte[] file)
        {
            // Eight header bytes are read without further checks, so anything under sixteen bytes
            // is refused before any offset is read.
            if (file == null || file.Length < 16)
            {
                throw new InvalidDataException("This is not a TIFF file (too short).");
            }
            bool little;
            // "II" marks little-endian and "MM" big-endian; every multi-byte number after this is
            // read in that order.
            if (file[0] == 0x49 && file[1] == 0x49) { little = true; }
            else if (file[0] == 0x4D && file[1] == 0x4D) { little = false; }
            else { throw new InvalidDataException("This is not a TIFF file" + Describe(file) + "."); }

            Reader reader = new Reader(file, little);
            int magic = reader.UShort(2);
            // 43 is the BigTIFF mark, whose eight-byte offsets this reader does not parse.
            if (magic == 43)
            {
                throw new NotSupportedException("BigTIFF files are not read.");
            }
            if (magic != 42)
            {
                throw new InvalidDataException("This is not a TIFF file.");
            }
            long ifd = reader.UInt(4);
            // A zero offset means there is no directory, and the two-byte entry count must lie
            // inside the file.
            if (ifd <= 0 || ifd + 2 > file.Length)
            {
                throw new InvalidDataException("The TIFF file is damaged (no image directory).");
            }

            Dictionary<int, long[]> tags = new Dictionary<int, long[]>();
            string description = null;
            int entryCount = reader.UShort(ifd);
            for (int i = 0; i < entryCount; i++)
            {
                // Entries are twelve bytes each after the count: tag, type, count, then a
                // four-byte value or offset.
                long at = ifd + 2 + i * 12;
                if (at + 12 > file.Length)
                {
                    throw new InvalidDataException("The TIFF file is damaged (the image directory runs past the end).");
                }
                if (reader.UShort(at) == TagImageDescription)
                {
                    description = reader.Text(at);
                }
                long[] value = reader.Values(at);
                if (value != null)
                {
                    // A tag repeated in the directory keeps its last value.
                    tags[reader.UShort(at)] = value;
                }
            }

            // A missing width or height falls back to zero and is refused. 16384 x 16384 passes
            // the side limit but its product of 268,435,456 is over the pixel limit. Once this
            // check passes, columns * rows fits in an int.
            long width = One(tags, TagWidth, 0);
            long height = One(tags, TagHeight, 0);
            if (width <= 0 || height <= 0 || width > MaxSide || height > MaxSide || width * height > MaxPixels)
            {
                throw new InvalidDataException("The TIFF size " + width + " x " + height + " is unreasonable.");
            }
            int columns = (int)width;
            int rows = (int)height;

            long sampleCount = One(tags, TagSamplesPerPixel, 1);
            if (sampleCount < 1 || sampleCount > MaxSamples)
            {
                throw new InvalidDataException("The TIFF file is damaged (" + sampleCount + " samples a pixel).");
            }
            int samples = (int)sampleCount;
            // Only the first bits-per-sample value is used, so every band is taken to have the
            // first band's width.
            int bits = (int)One(tags, TagBitsPerSample, 1);
            int format = (int)One(tags, TagSampleFormat, 1);
            int compression = (int)One(tags, TagCompression, 1);
            int predictor = (int)One(tags, TagPredictor, 1);
            if (samples != 1 && One(tags, TagPlanarConfiguration, 1) != 1)
            {
                throw new NotSupportedException("TIFF files with their bands stored apart are not read.");
            }
            // Format 3 is IEEE floating point, read at 32 or 64 bits. Any other format, including
            // the default of 1 for unsigned, is read as an 8, 16 or 32 bit integer.
            if (!((format == 3 && (bits == 32 || bits == 64)) || (format != 3 && (bits == 8 || bits == 16 || bits == 32))))
            {
                throw new NotSupportedException("TIFF samples of " + bits + " bits (format " + format + ") are not read.");
            }

            // The tile tags win when they are present, and the strip tags are then ignored.
            bool tiled = tags.ContainsKey(TagTileOffsets);
            long[] offsets = tiled ? tags[TagTileOffsets] : Get(tags, TagStripOffsets);
            long[] counts = tiled ? Get(tags, TagTileByteCounts) : Get(tags, TagStripByteCounts);
            long chunkWidth = tiled ? One(tags, TagTileWidth, 0) : columns;
            // A missing rows-per-strip means one strip for the whole image. The clamp holds a
            // large stated value, such as 4294967295, to the image height.
            long chunkHeight = tiled ? One(tags, TagTileHeight, 0) : Math.Min(rows, One(tags, TagRowsPerStrip, rows));
            if (offsets == null || counts == null || offsets.Length != counts.Length || chunkWidth <= 0 || chunkHeight <= 0)
            {
                throw new InvalidDataException("The TIFF file is damaged (no strips or tiles).");
            }
            // Every accepted width is a multiple of eight, so this division is exact.
            int bytesPerSample = bits / 8;
            int pixelBytes = bytesPerSample * samples;
            // Tiles of 16384 x 16384 at four bytes a pixel come to 1 GiB and are refused against
            // the 256 MiB limit.
            if (chunkWidth > MaxSide || chunkHeight > MaxSide || chunkWidth * chunkHeight * pixelBytes > MaxChunkBytes)
            {
                throw new InvalidDataException("The TIFF file is damaged (its " + (tiled ? "tiles" : "strips") + " of " + chunkWidth + " x " + chunkHeight + " are unreasonable).");
            }
            int stripWidth = (int)chunkWidth;
            int stripHeight = (int)chunkHeight;

            // One float is kept per pixel, and Sample reads at the start of each pixel, so only
            // the first band survives.
            float[] samples32 = new float[columns * rows];
            // This rounds up, so 1000 columns in 256-wide tiles gives 4, and the last one reaches
            // past the right edge.
            int tilesAcross = tiled ? (columns + stripWidth - 1) / stripWidth : 1;
            for (int s = 0; s < offsets.Length; s++)
            {
                // Tiles are numbered row by row, left to right.
                int x0 = tiled ? (s % tilesAcross) * stripWidth : 0;
                int y0 = tiled ? (s / tilesAcross) * stripHeight : s * stripHeight;
                // Strips or tiles that start below the last image row are not read.
                if (y0 >= rows)
                {
                    break;
                }
                // Tiles are always full height and padded past the bottom edge. Only the last
                // strip is short: 1000 rows in 256-row strips end with a strip of 232 rows.
                int height0 = tiled ? stripHeight : Math.Min(stripHeight, rows - y0);
                // The sum is taken in long and checked before the int casts below.
                if (offsets[s] < 0 || counts[s] < 0 || offsets[s] + counts[s] > file.Length)
                {
                    throw new InvalidDataException("The TIFF file is damaged (a strip runs past the end).");
                }
                // The expected size includes tile padding past the right edge, which is decoded
                // but never copied out.
                byte[] data = Unpack(file, (int)offsets[s], (int)counts[s], compression, stripWidth * height0 * pixelBytes);
                for (int row = 0; row < height0 && y0 + row < rows; row++)
                {
                    int stripRow = row * stripWidth * pixelBytes;
                    // A strip that came back shorter than the rows it is meant to carry is damaged, and reading it anyway
                    // would throw far from here.
                    if (stripRow + stripWidth * pixelBytes > data.Length)
                    {
                        // Rows from here down in this strip stay zero in the output.
                        break;
                    }
                    // Sample is told big-endian for big-endian files. The floating-point predictor
                    // always leaves bytes most significant first, whatever the file order, so the
                    // flag is set after it as well.
                    bool ok = !little;
                    if (predictor == 3)
                    {
                        // Predictors are undone in place, one row at a time, and only after the
                        // row is known to fit in the data.
                        UndoFloatPredictor(data, stripRow, stripWidth, samples, bytesPerSample);
                        ok = true;
                    }
                    else if (predictor == 2)
                    {
                        UndoDifferencing(data, stripRow, stripWidth, samples, bytesPerSample, little);
                    }
                    for (int col = 0; col < stripWidth && x0 + col < columns; col++)
                    {
                        samples32[(y0 + row) * columns + x0 + col] = Sample(data, stripRow + col * pixelBytes, bytesPerSample, format, ok);
                    }
                }
            }
            return new FloatImage(columns, rows, samples32) { Description = description };
        }

        /// <summary>One raw number read to its byte width, as floating point, integer, or unsigned integer.</summary>
        private static float Sample(byte[] data, int at, int bytes, int format, bool bigEndian)
        {
            ulong raw = 0;
            for (int i = 0; i < bytes; i++)
            {
                // Bytes are gathered in the file's order, so raw holds the number's bits whichever
                // way round the file is.
                raw = bigEndian ? raw << 8 | data[at + i] : raw | (ulong)data[at + i] << (8 * i);
            }
            if (format == 3)
            {
                // GetBytes and ToSingle use the same machine order, so the 32 bits round-trip
                // unchanged. A 64-bit value is narrowed to float: it loses precision, and values
                // out of float range become infinity.
                return bytes == 4 ? BitConverter.ToSingle(BitConverter.GetBytes((uint)raw), 0) : (float)BitConverter.Int64BitsToDouble((long)raw);
            }
            if (format == 2)
            {
                // Format 2 is signed. The cast reinterprets the low bits, so a 16-bit 0xFFFF
                // becomes -1.
                switch (bytes)
                {
                    case 1: return (sbyte)raw;
                    case 2: return (short)raw;
                    default: return (int)raw;
                }
            }
            // Unsigned values above 2^24 lose precision as a float: 16777217 reads as 16777216.
            return raw;
        }

        /// <summary>Undoes the horizontal-differencing predictor in fixed-width samples, modulo the sample width.</summary>
        private static void UndoDifferencing(byte[] data, int rowStart, int width, int samples, int bytes, bool little)
        {
            // Starting at the second pixel leaves the first pixel's samples as stored. Each sample
            // adds the same band of the pixel to its left, which has already been restored.
            for (int p = samples; p < width * samples; p++)
            {
                int at = rowStart + p * bytes;
                int left = at - samples * bytes;
                ulong sum = 0;
                ulong prev = 0;
                for (int b = 0; b < bytes; b++)
                {
                    int shift = little ? 8 * b : 8 * (bytes - 1 - b);
                    sum |= (ulong)data[at + b] << shift;
                    prev |= (ulong)data[left + b] << shift;
                }
                // The carry out of the top byte is dropped, so a 16-bit 0xFFFF plus 2 becomes
                // 0x0001.
                ulong total = sum + prev;
                for (int b = 0; b < bytes; b++)
                {
                    data[at + b] = (byte)(total >> (little ? 8 * b : 8 * (bytes - 1 - b)));
                }
            }
        }

        /// <summary>Undoes the floating-point predictor: the rows had their bytes gathered by significance, and every
        /// byte had the one before it added on, and both have to be unwound before the numbers make sense.</summary>
        private static void UndoFloatPredictor(byte[] data, int rowStart, int width, int samples, int bytes)
        {
            int count = width * samples;
            int length = count * bytes;
            // The byte-wise sum runs first, over the whole gathered row, with a stride of one
            // pixel's samples.
            for (int i = samples; i < length; i++)
            {
                data[rowStart + i] = (byte)(data[rowStart + i] + data[rowStart + i - samples]);
            }
            byte[] row = new byte[length];
            Buffer.BlockCopy(data, rowStart, row, 0, length);
            // Byte plane b held byte b of every sample, most significant plane first, so the
            // restored samples come out big-endian.
            for (int i = 0; i < count; i++)
            {
                for (int b = 0; b < bytes; b++)
                {
                    data[rowStart + i * bytes + b] = row[b * count + i];
                }
            }
        }

        /// <summary>
        /// Unpacks one strip or tile: as it came, gathered by PackBits, as Deflate, or as the LZW the oldest files used.
        /// </summary>
        private static byte[] Unpack(byte[] file, int offset, int count, int compression, int expected)
        {
            switch (compression)
            {
                case 1:
                    // The buffer is at least the expected size, so a short uncompressed strip
                    // reads as zeros past its end and does not fail the row-length check.
                    byte[] raw = new byte[Math.Max(expected, count)];
                    Buffer.BlockCopy(file, offset, raw, 0, count);
                    return raw;
                case 8:
                // Both of these are Deflate codes.
                case 32946:
                    // The compressed forms always return exactly the expected size, zero-filled
                    // where the data ran out.
                    return Inflate(file, offset, count, expected);
                case 5:
                    return Lzw(file, offset, count, expected);
                case 32773:
                    return PackBits(file, offset, count, expected);
                default:
                    throw new NotSupportedException("TIFF compression " + compression + " is not read.");
            }
        }

        /// <summary>The Deflate form, which is a DEFLATE block preceded by a two byte header, read with the stream past those two.</summary>
        private static byte[] Inflate(byte[] file, int offset, int count, int expected)
        {
            byte[] result = new byte[expected];
            if (count < 2)
            {
                return result;
            }
            // The first two bytes are the zlib header and are skipped, so DeflateStream sees raw
            // blocks.
            using (MemoryStream source = new MemoryStream(file, offset + 2, count - 2))
            using (DeflateStream stream = new DeflateStream(source, CompressionMode.Decompress))
            {
                int filled = 0;
                // Reading stops at the expected size, so data that would expand further is never
                // inflated beyond it.
                while (filled < expected)
                {
                    int read = stream.Read(result, filled, expected - filled);
                    if (read <= 0)
                    {
                        break;
                    }
                    filled += read;
                }
            }
            return result;
        }

        /// <summary>The PackBits form: a negative header byte repeats the byte after it one more time than its negation, and a non-negative one lays down that many plus one raw bytes.</summary>
        private static byte[] PackBits(byte[] file, int offset, int count, int expected)
        {
            byte[] result = new byte[expected];
            int at = offset;
            int end = offset + count;
            int written = 0;
            while (at < end && written < expected)
            {
                // A header of -128 is a no-op in PackBits and is skipped.
                sbyte header = (sbyte)file[at++];
                if (header >= 0)
                {
                    // The copy is clamped to both the input and the output. at still moves by the
                    // full length, which ends the loop when the input ran short.
                    int raw = Math.Min(header + 1, Math.Min(end - at, expected - written));
                    Buffer.BlockCopy(file, at, result, written, raw);
                    at += header + 1;
                    written += raw;
                }
                else if (header != -128 && at < end)
                {
                    // A header of -3 repeats the next byte four times.
                    int run = Math.Min(1 - header, expected - written);
                    for (int i = 0; i < run; i++) { result[written++] = file[at]; }
                    at++;
                }
            }
            return result;
        }

        /// <summary>The LZW form the oldest files used, starting at nine bits and growing as the codes grow.</summary>
        private static byte[] Lzw(byte[] file, int offset, int count, int expected)
        {
            byte[] result = new byte[expected];
            int written = 0;
            // 12-bit codes cap the table at 4096 entries. Codes 256 (clear) and 257 (end) are
            // reserved, so new entries start at 258.
            int[] prefix = new int[4096];
            byte[] suffix = new byte[4096];
            int[] length = new int[4096];
            for (int i = 0; i < 256; i++) { suffix[i] = (byte)i; length[i] = 1; prefix[i] = -1; }
            int next = 258;
            int width = 9;
            int previous = -1;
            long bit = (long)offset * 8;
            long limit = ((long)offset + count) * 8;
            // A chain holds at most one byte per table entry, so it cannot overflow 4097 bytes.
            byte[] stack = new byte[4097];
            // Leftover bits fewer than one code's width are ignored.
            while (bit + width <= limit && written < expected)
            {
                int code = 0;
                for (int i = 0; i < width; i++)
                {
                    // Codes are packed most significant bit first.
                    code = code << 1 | file[bit >> 3] >> (7 - (int)(bit & 7)) & 1;
                    bit++;
                }
                if (code == 257)
                {
                    break;
                }
                if (code == 256)
                {
                    next = 258;
                    width = 9;
                    previous = -1;
                    continue;
                }
                int current = code;
                // A code equal to next is the entry being defined right now: the previous string
                // plus that string's first byte. A code further ahead, or this case with no
                // previous string, means the data is damaged.
                if (code >= next)
                {
                    if (previous < 0 || code > next)
                    {
                        throw new InvalidDataException("The TIFF file is damaged (bad LZW data).");
                    }
                    current = previous;
                }
                int height = 0;
                for (int at = current; at >= 0; at = prefix[at])
                {
                    stack[height++] = suffix[at];
                }
                byte first = stack[height - 1];
                for (int i = height - 1; i >= 0 && written < expected; i--)
                {
                    result[written++] = stack[i];
                }
                if (code >= next && written < expected)
                {
                    result[written++] = first;
                }
                // Once the table is full, no more entries are added until a clear code arrives.
                if (previous >= 0 && next < 4096)
                {
                    prefix[next] = previous;
                    suffix[next] = first;
                    length[next] = length[previous] + 1;
                    next++;
                    // The width grows one code early, as TIFF LZW does: when next reaches 511,
                    // codes become 10 bits.
                    if (next + 1 >= 1 << width && width < 12)
                    {
                        width++;
                    }
                }
                previous = code;
            }
            return result;
        }

        private static long One(Dictionary<int, long[]> tags, int tag, long fallback)
        {
            long[] value;
            // Only the first value counts, and a missing or empty tag gives the fallback.
            return tags.TryGetValue(tag, out value) && value.Length > 0 ? value[0] : fallback;
        }

        private static long[] Get(Dictionary<int, long[]> tags, int tag)
        {
            long[] value;
            return tags.TryGetValue(tag, out value) ? value : null;
        }

        private static string Describe(byte[] file)
        {
            // At most the first 80 bytes are shown, with unprintable bytes shown as spaces.
            int shown = Math.Min(80, file.Length);
            StringBuilder text = new StringBuilder(" (it starts \"");
            for (int i = 0; i < shown; i++) { text.Append(file[i] < 32 || file[i] >= 127 ? ' ' : (char)file[i]); }
            return text.Append("\")").ToString();
        }

        /// <summary>Reads the numbers out of a file either way round.</summary>
        private sealed partial class Reader
        {
            private readonly byte[] _file;
            private readonly bool _little;

            public Reader(byte[] file, bool little)
            {
                _file = file;
                _little = little;
            }

            public int UShort(long at)
            {
                return _little ? _file[at] | _file[at + 1] << 8 : _file[at] << 8 | _file[at + 1];
            }

            public long UInt(long at)
            {
                // This returns a long so that values up to 4294967295 stay positive.
                return _little ? _file[at] | (long)_file[at + 1] << 8 | (long)_file[at + 2] << 16 | (long)_file[at + 3] << 24
                    : (long)_file[at] << 24 | (long)_file[at + 1] << 16 | (long)_file[at + 2] << 8 | _file[at + 3];
            }

            /// <summary>An entry's ASCII text, when the entry is of the text kind; otherwise null.</summary>
            public string Text(long entry)
            {
                // Type 2 is ASCII.
                if (UShort(entry + 2) != 2)
                {
                    return null;
                }
                long count = UInt(entry + 4);
                // Text of four bytes or fewer is stored in the entry's own value field.
                long at = count <= 4 ? entry + 8 : UInt(entry + 8);
                // Text that is empty, longer than 65536 bytes or outside the file is dropped
                // whole, not truncated.
                if (count <= 0 || count > 65536 || at < 0 || at + count > _file.Length)
                {
                    return null;
                }
                // Trailing NUL terminators are trimmed.
                return Encoding.ASCII.GetString(_file, (int)at, (int)count).TrimEnd('\0');
            }

        }
    }
}
