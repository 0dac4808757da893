namespace LannoRex.Connectors.CourseImport
{
    public static partial class TiffReader
    {
        private sealed partial class Reader
        {
            /// <summary>
            /// An entry's numbers, when the entry holds bytes, shorts or longs; otherwise, or where
            /// they would lie outside the file, null.
            /// </summary>
            public long[] Values(long entry)
            {
                int type = UShort(entry + 2);
                // Type 1 is BYTE, 3 SHORT and 4 LONG.
                int size = type == 1 ? 1 : type == 3 ? 2 : type == 4 ? 4 : 0;
                long count = UInt(entry + 4);
                if (size == 0 || count <= 0 || count > _file.Length / size + 1)
                {
                    return null;
                }
                // Values of four bytes or fewer in all are stored in the entry's own value field.
                long at = count * size <= 4 ? entry + 8 : UInt(entry + 8);
                if (at < 0 || at + count * size > _file.Length)
                {
                    return null;
                }
                var values = new long[count];
                for (long i = 0; i < count; i++)
                {
                    long place = at + i * size;
                    values[i] = size == 1 ? _file[place] : size == 2 ? UShort(place) : UInt(place);
                }
                return values;
            }
        }
    }
}
