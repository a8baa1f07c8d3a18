/*
 * Builds small RIFF AVI files byte by byte and parses AVI files back into their stream formats,
 * frames and audio bytes. Write nests an hdrl list (a 56-byte avih of zeros, then one strl list
 * per stream) and a movi list of data chunks inside a RIFF 'AVI ' list. Begin leaves a size
 * placeholder that End fills in, so each Begin needs a matching End in nesting order. Read checks
 * the RIFF tag and walks the chunks recursively. The assembly attribute makes the tests run one at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Writes and reads the RIFF AVI files that the stand-in plug-ins read and write.
    /// </summary>
    static class Avi
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(Avi).Assembly.Location);
        public static readonly string Aui = Path.Combine(Bin, "aviread.aui");
        public static readonly string Auo = Path.Combine(Bin, "aviwrite.auo");

        public static string TempDir()
        {
            // Each call makes a new folder under the system temp path, named by a GUID without
            // hyphens, so tests never share files; nothing here deletes it.
            var dir = Path.Combine(Path.GetTempPath(), "aviutl-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static uint Fcc(string code)
        {
            // The four ASCII bytes become a little-endian uint, so writing it puts the characters
            // in file order; a code shorter than four characters throws, because ToUInt32 needs
            // four bytes.
            return BitConverter.ToUInt32(Encoding.ASCII.GetBytes(code), 0);
        }

        /// <summary>
        /// A BITMAPINFOHEADER followed by extra (palette or three masks); four masks make it a
        /// 56-byte header that holds them.
        /// </summary>
        public static byte[] Format(int width, int height, int bits, uint compression, params uint[] extra)
        {
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            // The fields are header size, width, height, one plane, bit count and compression,
            // then five zero ints. The size field is 56 only for compression 3 with four masks,
            // e.g. 40 header bytes + 16 mask bytes; with three masks it stays 40 and the masks
            // trail the header.
            w.Write(compression == 3 && extra.Length == 4 ? 56 : 40); w.Write(width); w.Write(height); w.Write((short)1); w.Write((short)bits);
            w.Write(compression); w.Write(0); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
            foreach (var e in extra) w.Write(e);
            return s.ToArray();
        }

        public static byte[] WaveFormat(int rate, int channels, int bits)
        {
            var s = new MemoryStream();
            var w = new BinaryWriter(s);
            // PCM format tag 1: 44100 Hz, 2 channels, 16 bits gives 176400 bytes per second and
            // block align 4; the final zero extra-size makes the format 18 bytes.
            w.Write((short)1); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * bits / 8);
            w.Write((short)(channels * bits / 8)); w.Write((short)bits); w.Write((short)0);
            return s.ToArray();
        }

        public static void Write(string path, byte[] format, uint handler, int rate, int scale, IList<byte[]> frames,
            byte[] audioFormat = null, byte[] audio = null)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                var riff = Begin(w, "RIFF", "AVI ");
                var hdrl = Begin(w, "LIST", "hdrl");
                Chunk(w, "avih", new byte[56]);
                // A null format writes no video stream, and the loop below then ignores frames.
                if (format != null)
                {
                    StreamList(w, "vids", handler, scale, rate, frames.Count, format);
                }
                if (audioFormat != null)
                {
                    // Block align is read at offset 12 and sample rate at offset 4. The strh scale
                    // is the block and the rate is bytes per second, so length counts blocks: 4000
                    // bytes at block 4 and 44100 Hz give scale 4, rate 176400, length 1000. Audio
                    // must not be null here.
                    var block = BitConverter.ToInt16(audioFormat, 12);
                    StreamList(w, "auds", 0, block, BitConverter.ToInt32(audioFormat, 4) * block, audio.Length / block, audioFormat);
                }
                End(w, hdrl);
                var movi = Begin(w, "LIST", "movi");
                foreach (var frame in format == null ? new byte[0][] : frames)
                {
                    Chunk(w, "00db", frame);
                }
                if (audioFormat != null)
                {
                    // The id's digits are the stream index: audio is stream 0 only when there is
                    // no video stream.
                    Chunk(w, format == null ? "00wb" : "01wb", audio);
                }
                End(w, movi);
                End(w, riff);
            }
        }

        static void StreamList(BinaryWriter w, string type, uint handler, int scale, int rate, int length, byte[] format)
        {
            var strl = Begin(w, "LIST", "strl");
            var strh = new BinaryWriter(new MemoryStream());
            // This is the 56-byte stream header: type, handler, flags, priority and language,
            // initial frames, scale, rate, start, length, buffer size, quality -1, sample size,
            // and an 8-byte zero frame rectangle.
            strh.Write(Fcc(type)); strh.Write(handler); strh.Write(0); strh.Write(0); strh.Write(0);
            strh.Write(scale); strh.Write(rate); strh.Write(0); strh.Write(length); strh.Write(0); strh.Write(-1);
            strh.Write(0); strh.Write(0L);
            Chunk(w, "strh", ((MemoryStream)strh.BaseStream).ToArray());
            Chunk(w, "strf", format);
            End(w, strl);
        }

        static long Begin(BinaryWriter w, string id, string type)
        {
            w.Write(Fcc(id));
            w.Write(0);
            // The returned position is just after the size field, so the type FourCC counts toward
            // the list size.
            var start = w.BaseStream.Position;
            w.Write(Fcc(type));
            return start;
        }

        static void End(BinaryWriter w, long start)
        {
            var end = w.BaseStream.Position;
            // The placeholder 4 bytes before start gets the byte count since then, e.g. an hdrl
            // holding only avih gets 4 + 8 + 56 = 68. The stream then goes back to its end so
            // writing goes on after the list.
            w.BaseStream.Position = start - 4;
            w.Write((int)(end - start));
            w.BaseStream.Position = end;
        }

        static void Chunk(BinaryWriter w, string id, byte[] data)
        {
            w.Write(Fcc(id));
            w.Write(data.Length);
            w.Write(data);
            // Chunks start on even offsets, so an odd body gets one pad byte that its size field
            // does not count.
            if (data.Length % 2 != 0) w.Write((byte)0);
        }

        /// <summary>What an AVI file holds: its stream formats, video frames and audio bytes.</summary>
        public class Data
        {
            public byte[] Format;
            public byte[] AudioFormat;
            public List<byte[]> Frames = new List<byte[]>();
            public MemoryStream Audio = new MemoryStream();
            /// <summary>
            /// Both properties read the video format's bit count at offset 14 and compression at
            /// offset 16, and they throw when Format is null because no video strf was found.
            /// </summary>
            public int BitCount { get { return BitConverter.ToInt16(Format, 14); } }
            public uint Compression { get { return BitConverter.ToUInt32(Format, 16); } }
        }

        public static Data Read(string path)
        {
            var data = new Data();
            var bytes = File.ReadAllBytes(path);
            // Only the tag is checked; the walk starts at 12, past the tag, the size and the form
            // type.
            Assert.Equal("RIFF", Encoding.ASCII.GetString(bytes, 0, 4));
            var types = new List<string>();
            Walk(bytes, 12, bytes.Length, data, types);
            return data;
        }

        static void Walk(byte[] b, int pos, int end, Data data, List<string> types)
        {
            // The loop runs while a whole 8-byte header fits; a size that runs past the array
            // throws in Array.Copy.
            while (pos + 8 <= end)
            {
                var id = Encoding.ASCII.GetString(b, pos, 4);
                var size = BitConverter.ToInt32(b, pos + 4);
                var body = new byte[size];
                Array.Copy(b, pos + 8, body, 0, size);
                // A list's body starts after its 4-byte type, and its walk stops at the list's own
                // end; chunk ids the reader does not know, such as avih, are skipped.
                if (id == "LIST")
                    Walk(b, pos + 12, pos + 8 + size, data, types);
                else if (id == "strh")
                    types.Add(Encoding.ASCII.GetString(body, 0, 4));
                else if (id == "strf" && types[types.Count - 1] == "vids")
                    data.Format = body;
                else if (id == "strf")
                    data.AudioFormat = body;
                else if (id.EndsWith("wb"))
                    data.Audio.Write(body, 0, size);
                else if (id.EndsWith("db") || id.EndsWith("dc"))
                    data.Frames.Add(size == 0 ? data.Frames[data.Frames.Count - 1] : body);
                // The position moves past the header, the body and the pad byte: a 5-byte chunk at
                // offset 100 leads to 114.
                pos += 8 + size + (size & 1);
            }
        }
    }
}
