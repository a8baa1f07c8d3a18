/*
 * Drives an AVI input plug-in loaded from Avi.Aui through the InputPlugin wrapper, checking its
 * exported table, file opening, image decoding for each bitmap layout, YUY2 and YC48 conversion
 * settings, the decompressor path, audio conversion and its configuration. Every case first writes
 * a small AVI with Avi.Write into a fresh temporary folder, then opens it with a new plug-in
 * instance, so no open file carries over between cases. Decoded images come back as BGRA bytes,
 * which Pixels reinterprets as 0xAARRGGBB words so expected colours can be written in hex. The
 * configuration case changes a plug-in setting that outlives the instance and calls the dialog
 * again in a finally block to undo it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using sellarel.aviutl.plugins;
using Xunit;

namespace Tests
{
    public class InputPluginTests
    {
        /// <summary>
        /// Compression value that marks explicit colour masks in the bitmap header; the cases below
        /// pass 0 for plain RGB.
        /// </summary>
        const uint BI_BITFIELDS = 3;

        /// <summary>
        /// Writes format and frame as a one-frame AVI at 30/1 and returns frame 0 as BGRA bytes, or
        /// null when the plug-in cannot decode it. The YUY2 settings are applied after
        /// OpenMediaFile and before the read, so they shape the returned image; non-YUY2 cases
        /// leave them at their defaults. A failed open stops the case at the assertion instead of
        /// reading from an unopened plug-in.
        /// </summary>
        static byte[] ReadFrame(byte[] format, uint handler, byte[] frame,
            Yuy2ScaleType scale = Yuy2ScaleType.Full, Yuy2ColorMatrixType matrix = Yuy2ColorMatrixType.Auto)
        {
            var path = Path.Combine(Avi.TempDir(), "in.avi");
            Avi.Write(path, format, handler, 30, 1, new[] { frame });
            // The instance is disposed as soon as the frame is returned, so the caller holds only
            // the byte array.
            using (var plugin = new InputPlugin(Avi.Aui))
            {
                Assert.True(plugin.OpenMediaFile(path));
                plugin.Yuy2Scale = scale;
                plugin.Yuy2ColorMatrix = matrix;
                return plugin.ReadMediaFileImage(0);
            }
        }

        /// <summary>
        /// Reinterprets each four bytes as one uint; on a little-endian machine bytes B, G, R, A
        /// read as 0xAARRGGBB, e.g. {0x01, 0x02, 0x03, 0xFF} becomes 0xFF030201.
        /// </summary>
        static uint[] Pixels(byte[] bgra)
        {
            var pixels = new uint[bgra.Length / 4];
            Buffer.BlockCopy(bgra, 0, pixels, 0, bgra.Length);
            return pixels;
        }

        /// <summary>
        /// The strings and flags come from the table the plug-in exports, read when the wrapper
        /// loads the file.
        /// </summary>
        [Fact]
        public void LoadsPluginTable()
        {
            using (var plugin = new InputPlugin(Avi.Aui))
            {
                Assert.Equal("AVI File Reader (stand-in)", plugin.PluginName);
                Assert.Equal("AVI File (*.avi)|*.avi", plugin.FileFilter);
                Assert.Equal("AVI File Reader (stand-in) version 1.00", plugin.PluginInfo);
                Assert.Equal(InputFlags.Video | InputFlags.Audio, plugin.InputTypes);
                Assert.True(plugin.HasConfig);
                Assert.Equal("aviread.aui", plugin.PluginFileName);
            }
        }

        [Fact]
        public void RefusesWhatIsNotAnInputPlugin()
        {
            // An output plug-in and a path with no file are both reported as
            // BadImageFormatException.
            Assert.Throws<BadImageFormatException>(() => new InputPlugin(Avi.Auo));
            Assert.Throws<BadImageFormatException>(() => new InputPlugin(Path.Combine(Avi.Bin, "missing.aui")));
        }

        [Fact]
        public void OpensMediaFileAndRefusesOthers()
        {
            var dir = Avi.TempDir();
            var path = Path.Combine(dir, "in.avi");
            // Each 2x2 24-bit frame has 6-byte rows padded to 8, so 16 bytes a frame, all black.
            var frame = new byte[8 * 2];
            // The audio is 441 stereo 16-bit sample frames of 4 bytes each, and the video rate is
            // 30000/1001.
            Avi.Write(path, Avi.Format(2, 2, 24, 0), 0, 30000, 1001, new[] { frame, frame, frame },
                Avi.WaveFormat(44100, 2, 16), new byte[4 * 441]);
            var text = Path.Combine(dir, "in.txt");
            File.WriteAllText(text, "not a movie");
            using (var plugin = new InputPlugin(Avi.Aui))
            {
                // A failed open leaves the plug-in with no media file, so IsMediaFileOpened stays
                // false.
                Assert.False(plugin.OpenMediaFile(text));
                Assert.False(plugin.IsMediaFileOpened);

                Assert.True(plugin.OpenMediaFile(path));
                var info = plugin.MediaFileInfo;
                Assert.Equal(InputMediaFlags.Video | InputMediaFlags.Audio, info.InputTypes);
                Assert.Equal(2, info.InputImageWidth);
                Assert.Equal(2, info.InputImageHeight);
                Assert.Equal(30000, info.InputImageFrameRateBase);
                Assert.Equal(1001, info.InputImageFrameRateScale);
                Assert.Equal(3, info.InputImageFrameCount);
                // The sample count is in sample frames, not bytes: 1764 bytes / 4 = 441.
                Assert.Equal(441, info.InputAudioSampleCount);
                Assert.Equal(path, plugin.MediaFilePath);
                Assert.False(plugin.IsMediaFileYuy2);
                // Frames are numbered from 0, so index 3 is one past the last of three and yields
                // null rather than an exception.
                Assert.Null(plugin.ReadMediaFileImage(3));
            }
        }

        /// <summary>
        /// Each case is one 4x1 frame in a different bitmap layout. For the 1-bit case the byte
        /// 0xA0 is bits 1,0,1,0 from the high end, picking the second, first, second and first of
        /// its two palette colours.
        /// </summary>
        public static IEnumerable<object[]> RgbCases()
        {
            var palette = new uint[256];
            // Grey ramp: entry i repeats i in blue, green and red, so index n decodes to 0xFF
            // followed by n three times.
            for (uint i = 0; i < 256; i++) palette[i] = i * 0x010101;
            Func<int, uint[]> pal = n => { var p = new uint[n]; Array.Copy(palette, p, n); return p; };
            // Name, format, one row of 4 pixels (padded to 4 bytes), expected BGRA.
            yield return new object[] { "1-bit", Avi.Format(4, 1, 1, 0, 0x112233, 0x445566), new byte[] { 0xA0, 0, 0, 0 },
                new uint[] { 0xFF445566, 0xFF112233, 0xFF445566, 0xFF112233 } };
            // Two pixels a byte, high nibble first: 0x1F gives indices 1 and 15, 0x20 gives 2 and
            // 0.
            yield return new object[] { "4-bit", Avi.Format(4, 1, 4, 0, pal(16)), new byte[] { 0x1F, 0x20, 0, 0 },
                new uint[] { 0xFF010101, 0xFF0F0F0F, 0xFF020202, 0xFF000000 } };
            // One index a byte, straight into the 256-entry ramp.
            yield return new object[] { "8-bit", Avi.Format(4, 1, 8, 0, pal(256)), new byte[] { 0, 255, 7, 9 },
                new uint[] { 0xFF000000, 0xFFFFFFFF, 0xFF070707, 0xFF090909 } };
            // Compression 0 at 16 bits is 5-5-5 with the top bit unused; 0x4210 holds 16 in each
            // field, and the expected 0x84 = 16*8 + 16/4 shows five bits widened by repeating
            // their top bits.
            yield return new object[] { "555", Avi.Format(4, 1, 16, 0), Shorts(0x7C00, 0x03E0, 0x001F, 0x4210),
                new uint[] { 0xFFFF0000, 0xFF00FF00, 0xFF0000FF, 0xFF848484 } };
            // With these masks green has six bits: 0x8410 gives red and blue 16 → 0x84 and green
            // 32 → 32*4 + 32/16 = 0x82.
            yield return new object[] { "565", Avi.Format(4, 1, 16, BI_BITFIELDS, 0xF800, 0x07E0, 0x001F), Shorts(0xF800, 0x07E0, 0x001F, 0x8410),
                new uint[] { 0xFFFF0000, 0xFF00FF00, 0xFF0000FF, 0xFF848284 } };
            // The fourth mask 0x8000 is alpha: 0xFC00 and 0x801F have it set and come out opaque,
            // while 0x7C00 and 0x001F get alpha 0 with their colour kept.
            yield return new object[] { "1555", Avi.Format(4, 1, 16, BI_BITFIELDS, 0x7C00, 0x03E0, 0x001F, 0x8000), Shorts(0xFC00, 0x7C00, 0x801F, 0x001F),
                new uint[] { 0xFFFF0000, 0x00FF0000, 0xFF0000FF, 0x000000FF } };
            // 24-bit pixels are stored B, G, R, so bytes 1, 2, 3 become 0xFF030201.
            yield return new object[] { "24-bit", Avi.Format(4, 1, 24, 0), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 },
                new uint[] { 0xFF030201, 0xFF060504, 0xFF090807, 0xFF0C0B0A } };
            // Without masks the top byte of a 32-bit pixel is ignored and alpha forced to 0xFF,
            // e.g. 0x12345678 → 0xFF345678.
            yield return new object[] { "32-bit", Avi.Format(4, 1, 32, 0), Ints(0x12345678, 0, 0x80FFFFFF, 0x00ABCDEF),
                new uint[] { 0xFF345678, 0xFF000000, 0xFFFFFFFF, 0xFFABCDEF } };
            // With an alpha mask the same words pass through unchanged, alpha 0 included.
            yield return new object[] { "32-bit alpha", Avi.Format(4, 1, 32, BI_BITFIELDS, 0xFF0000, 0xFF00, 0xFF, 0xFF000000), Ints(0x12345678, 0, 0x80FFFFFF, 0x00ABCDEF),
                new uint[] { 0x12345678, 0, 0x80FFFFFF, 0x00ABCDEF } };
            // Masks the plug-in does not recognise produce no image, marked by a null expected
            // value.
            yield return new object[] { "unknown masks", Avi.Format(4, 1, 16, BI_BITFIELDS, 0xF, 0xF0, 0xF00), Shorts(0, 0, 0, 0), null };
        }

        /// <summary>
        /// Packs each value as two bytes in BitConverter's byte order; the cast keeps only the low
        /// 16 bits.
        /// </summary>
        static byte[] Shorts(params int[] values)
        {
            var bytes = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++) BitConverter.GetBytes((ushort)values[i]).CopyTo(bytes, i * 2);
            return bytes;
        }

        /// <summary>
        /// Copies the values' bytes as they lie in memory, four per value.
        /// </summary>
        static byte[] Ints(params uint[] values)
        {
            var bytes = new byte[values.Length * 4];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        [Theory]
        [MemberData(nameof(RgbCases))]
        public void ReadsRgbFormats(string name, byte[] format, byte[] frame, uint[] expected)
        {
            var image = ReadFrame(format, 0, frame);
            // Null-ness is checked first so a null image never reaches Pixels; the name labels the
            // failing case.
            Assert.True(expected == null ? image == null : image != null, name);
            if (expected != null)
            {
                Assert.Equal(expected, Pixels(image));
            }
        }

        [Fact]
        public void ReadsRowsBottomUpAndTopDown()
        {
            // One pixel a row, each row padded to 4 bytes: first the bottom row, then the top row.
            var frame = new byte[] { 1, 1, 1, 0, 2, 2, 2, 0 };
            // A positive height stores the bottom row first, so the second stored row (2,2,2) is
            // the top pixel.
            Assert.Equal(new uint[] { 0xFF020202, 0xFF010101 }, Pixels(ReadFrame(Avi.Format(1, 2, 24, 0), 0, frame)));
            // A negative height reads the same bytes top row first.
            Assert.Equal(new uint[] { 0xFF010101, 0xFF020202 }, Pixels(ReadFrame(Avi.Format(1, -2, 24, 0), 0, frame)));
        }

        /// <summary>
        /// Each row holds one YUY2 group Y0, U, Y1, V covering two pixels, repeated on every row.
        /// The Auto rows show the matrix chosen by height: 1 row decodes as BT.601, 720 rows as
        /// BT.709. The last two rows show the scale: Full keeps Y 16 and 235 as grey 0x10 and 0xEB,
        /// Compressed stretches them to 0 and 255.
        /// </summary>
        [Theory]
        [InlineData(Yuy2ScaleType.Full, Yuy2ColorMatrixType.BT601, 1, new byte[] { 76, 85, 76, 255 }, 0xFFFE0000, 0xFFFE0000)]
        [InlineData(Yuy2ScaleType.Full, Yuy2ColorMatrixType.BT709, 1, new byte[] { 76, 85, 76, 255 }, 0xFFFF1900, 0xFFFF1900)]
        [InlineData(Yuy2ScaleType.Full, Yuy2ColorMatrixType.Auto, 1, new byte[] { 76, 85, 76, 255 }, 0xFFFE0000, 0xFFFE0000)]
        [InlineData(Yuy2ScaleType.Full, Yuy2ColorMatrixType.Auto, 720, new byte[] { 76, 85, 76, 255 }, 0xFFFF1900, 0xFFFF1900)]
        [InlineData(Yuy2ScaleType.Full, Yuy2ColorMatrixType.BT601, 1, new byte[] { 16, 128, 235, 128 }, 0xFF101010, 0xFFEBEBEB)]
        [InlineData(Yuy2ScaleType.Compressed, Yuy2ColorMatrixType.BT601, 1, new byte[] { 16, 128, 235, 128 }, 0xFF000000, 0xFFFFFFFF)]
        public void ReadsYuy2WithSettings(Yuy2ScaleType scale, Yuy2ColorMatrixType matrix, int height, byte[] pair, uint left, uint right)
        {
            // Two pixels at 2 bytes each make a 4-byte row, so no padding is needed.
            var frame = new byte[4 * height];
            for (int y = 0; y < height; y++) pair.CopyTo(frame, y * 4);
            var image = ReadFrame(Avi.Format(2, height, 16, Avi.Fcc("YUY2")), Avi.Fcc("YUY2"), frame, scale, matrix);
            var pixels = Pixels(image);
            Assert.Equal(left, pixels[0]);
            Assert.Equal(right, pixels[1]);
            // pixels.Length - 2 is the left pixel of the last row, so tall frames are checked at
            // both ends.
            Assert.Equal(left, pixels[pixels.Length - 2]);
        }

        [Fact]
        public void ReadsYc48()
        {
            // Three pixels of three 16-bit values each: 4096 with zeros decodes to white, all
            // zeros to black, and (2048, 0, 2048) to 0xFFFF2480.
            var yc = new short[] { 4096, 0, 0, 0, 0, 0, 2048, 0, 2048 };
            var frame = new byte[yc.Length * 2];
            Buffer.BlockCopy(yc, 0, frame, 0, frame.Length);
            // 48 bits a pixel gives 3 × 6 = 18 bytes for the single row.
            var image = ReadFrame(Avi.Format(3, 1, 48, Avi.Fcc("YC48")), Avi.Fcc("YC48"), frame);
            Assert.Equal(new uint[] { 0xFFFFFFFF, 0xFF000000, 0xFFFF2480 }, Pixels(image));
        }

        [Fact]
        public void ReadsOtherCodecsThroughDecompressor()
        {
            // UYVY, top row white and bottom row black, decoded by the VfW stand-in.
            var frame = new byte[] { 128, 235, 128, 235, 128, 16, 128, 16 };
            // UYVY is none of the formats decoded directly above, so it goes through a
            // decompressor; here the first stored row comes out as the top row.
            var image = ReadFrame(Avi.Format(2, 2, 16, Avi.Fcc("UYVY")), Avi.Fcc("UYVY"), frame);
            Assert.Equal(new uint[] { 0xFFFFFFFF, 0xFFFFFFFF, 0xFF000000, 0xFF000000 }, Pixels(image));
        }

        [Fact]
        public void ReadsAudioDirectlyAndConverted()
        {
            var dir = Avi.TempDir();
            var direct = Path.Combine(dir, "direct.avi");
            // 100 stereo 16-bit sample frames whose bytes count up, so any offset error shows as
            // wrong values.
            var audio = new byte[4 * 100];
            for (int i = 0; i < audio.Length; i++) audio[i] = (byte)i;
            // A null format and frame list writes an audio-only file.
            Avi.Write(direct, null, 0, 0, 0, null, Avi.WaveFormat(44100, 2, 16), audio);
            var converted = Path.Combine(dir, "converted.avi");
            // 50 mono 8-bit samples at 22050 Hz, all 192.
            var mono8 = new byte[50];
            for (int i = 0; i < mono8.Length; i++) mono8[i] = 192;
            Avi.Write(converted, null, 0, 0, 0, null, Avi.WaveFormat(22050, 1, 8), mono8);

            using (var plugin = new InputPlugin(Avi.Aui))
            {
                Assert.True(plugin.OpenMediaFile(direct));
                Assert.Equal(InputMediaFlags.Audio, plugin.MediaFileInfo.InputTypes);
                // Start 10 and count 20 are sample frames of 4 bytes, which is bytes 40 to 119.
                var read = plugin.ReadMediaFileAudio(10, 20);
                Assert.Equal(new ArraySegment<byte>(audio, 40, 80), new ArraySegment<byte>(read));

                // Opening a second file replaces the first in the same instance.
                Assert.True(plugin.OpenMediaFile(converted));
                // Conversion to 44100 Hz stereo 16-bit doubles 50 samples at the half rate to 100.
                Assert.Equal(100, plugin.MediaFileInfo.InputAudioSampleCount);
                read = plugin.ReadMediaFileAudio(0, 100);
                Assert.Equal(400, read.Length);
                var samples = new short[200];
                Buffer.BlockCopy(read, 0, samples, 0, 400);
                // Unsigned 8-bit 192 is 64 above the midpoint 128; moved into 16 bits it is 64 ×
                // 256 = 16384, written to both channels.
                Assert.All(samples, s => Assert.Equal(16384, s));
                // Reading from sample 100, the end of the converted stream, returns null.
                Assert.Null(plugin.ReadMediaFileAudio(100, 10));
            }
        }

        [Fact]
        public void ConfigChangesWhatPluginHandsOver()
        {
            var path = Path.Combine(Avi.TempDir(), "in.avi");
            // The file has both video and audio, so the setting's effect shows as the audio going
            // missing.
            Avi.Write(path, Avi.Format(2, 2, 24, 0), 0, 30, 1, new[] { new byte[16] }, Avi.WaveFormat(44100, 2, 16), new byte[400]);
            using (var plugin = new InputPlugin(Avi.Aui))
            {
                try
                {
                    // With a zero window handle the config call changes the setting at once and
                    // reports true; afterwards the same file opens as video only.
                    Assert.True(plugin.ShowConfig(IntPtr.Zero));
                    Assert.True(plugin.OpenMediaFile(path));
                    Assert.Equal(InputMediaFlags.Video, plugin.MediaFileInfo.InputTypes);
                    Assert.Null(plugin.ReadMediaFileAudio(0, 10));
                }
                finally
                {
                    // The second call undoes the first; the setting outlives the instance and
                    // would otherwise change what later cases open.
                    plugin.ShowConfig(IntPtr.Zero);
                }
            }
        }
    }
}
