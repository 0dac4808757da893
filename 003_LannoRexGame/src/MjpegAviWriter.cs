using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LannoRex.Game
{
    /// <summary>
    /// Writes a swing clip's JPEG frames as a Motion-JPEG AVI file that ordinary players open:
    /// the RIFF header with one video stream, every frame as a compressed chunk, and the index.
    /// </summary>
    public static class MjpegAviWriter
    {
        public static void WriteFile(string path, int width, int height, double framesPerSecond, IReadOnlyList<byte[]> jpegs)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("No file to write.", nameof(path));
            using (var file = File.Create(path))
                Write(file, width, height, framesPerSecond, jpegs);
        }

        public static void Write(Stream stream, int width, int height, double framesPerSecond, IReadOnlyList<byte[]> jpegs)
        {
            jpegs = jpegs ?? new List<byte[]>();
            // The rate is kept to a thousandth of a frame a second.
            double fps = Math.Max(1.0, framesPerSecond);
            int largest = 0;
            foreach (var jpeg in jpegs) largest = Math.Max(largest, jpeg?.Length ?? 0);

            var movi = new MemoryStream();
            var index = new MemoryStream();
            var moviWriter = new BinaryWriter(movi);
            var indexWriter = new BinaryWriter(index);
            // Offsets in the index count from the "movi" fourcc.
            int offset = 4;
            foreach (var jpeg in jpegs)
            {
                byte[] data = jpeg ?? new byte[0];
                moviWriter.Write(Ascii("00dc"));
                moviWriter.Write(data.Length);
                moviWriter.Write(data);
                if ((data.Length & 1) == 1) moviWriter.Write((byte)0);
                indexWriter.Write(Ascii("00dc"));
                indexWriter.Write(0x10); // a key frame: every JPEG stands alone
                indexWriter.Write(offset);
                indexWriter.Write(data.Length);
                offset += 8 + data.Length + (data.Length & 1);
            }

            var header = new MemoryStream();
            var h = new BinaryWriter(header);
            // The main header: microseconds a frame, the frames, one stream and the picture size.
            h.Write(Ascii("avih")); h.Write(56);
            h.Write((int)Math.Round(1000000 / fps)); h.Write((int)(largest * fps)); h.Write(0); h.Write(0x10);
            h.Write(jpegs.Count); h.Write(0); h.Write(1); h.Write(largest);
            h.Write(width); h.Write(height); h.Write(0); h.Write(0); h.Write(0); h.Write(0);
            // The stream: video, MJPG, at the clip's rate.
            var streamList = new MemoryStream();
            var s = new BinaryWriter(streamList);
            s.Write(Ascii("strh")); s.Write(56);
            s.Write(Ascii("vids")); s.Write(Ascii("MJPG"));
            s.Write(0); s.Write((short)0); s.Write((short)0); s.Write(0);
            s.Write(1000); s.Write((int)Math.Round(fps * 1000)); s.Write(0); s.Write(jpegs.Count);
            s.Write(largest); s.Write(-1); s.Write(0);
            s.Write((short)0); s.Write((short)0); s.Write((short)width); s.Write((short)height);
            s.Write(Ascii("strf")); s.Write(40);
            s.Write(40); s.Write(width); s.Write(height); s.Write((short)1); s.Write((short)24);
            s.Write(Ascii("MJPG")); s.Write(width * height * 3); s.Write(0); s.Write(0); s.Write(0); s.Write(0);
            WriteList(h, "strl", streamList.ToArray());

            var w = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
            byte[] hdrl = header.ToArray();
            byte[] frames = movi.ToArray();
            byte[] idx = index.ToArray();
            int riffSize = 4 + (12 + hdrl.Length) + (12 + frames.Length) + (8 + idx.Length);
            w.Write(Ascii("RIFF")); w.Write(riffSize); w.Write(Ascii("AVI "));
            WriteList(w, "hdrl", hdrl);
            WriteList(w, "movi", frames);
            w.Write(Ascii("idx1")); w.Write(idx.Length); w.Write(idx);
            w.Flush();
        }

        private static void WriteList(BinaryWriter w, string type, byte[] body)
        {
            w.Write(Ascii("LIST"));
            w.Write(4 + body.Length);
            w.Write(Ascii(type));
            w.Write(body);
        }

        private static byte[] Ascii(string fourcc) => Encoding.ASCII.GetBytes(fourcc);
    }
}
