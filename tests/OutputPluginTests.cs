/*
 * Tests that drive an output plugin through OutputPlugin with canned frames and audio, then read
 * the written AVI back to check format, pixel data, audio and callback counts. FixedOutputInfo
 * serves the frames and audio and counts each callback the plugin makes. Run fixes the video
 * format through SetVideoFormat, applies the YUY2 settings, executes and parses the result.
 * LibraryConfigTests checks that the shared settings store keeps typed values across Save and
 * Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using sellarel.aviutl.plugins;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Output information of fixed frames (top-down BGR24, rows padded to 4 bytes) and audio.
    /// </summary>
    class FixedOutputInfo : IOutputInfo
    {
        /// <summary>
        /// Progress, Previews and FlagQueries count callbacks; with AbortAfter left at int.MaxValue
        /// the output is never reported as aborted.
        /// </summary>
        public int Width, Height, Progress, Previews, FlagQueries, AbortAfter = int.MaxValue;
        public List<byte[]> Frames = new List<byte[]>();
        public byte[] Audio = new byte[0];
        public string Path;
        public OutputVideoFrameFlags[] Flags = new OutputVideoFrameFlags[0];

        public OutputFlags OutputTypes { get { return OutputFlags.Video | OutputFlags.Audio; } }
        public int OutputImageWidth { get { return Width; } }
        public int OutputImageHeight { get { return Height; } }
        public int OutputImageFrameRateBase { get { return 30; } }
        public int OutputImageFrameRateScale { get { return 1; } }
        public int OutputImageFrameCount { get { return Frames.Count; } }
        /// <summary>
        /// Rows are padded up to a multiple of 4 bytes: width 3 gives (9 + 3) / 4 * 4 = 12 bytes
        /// per row, so 24 bytes for height 2; width 1 or 2 gives 4 or 8 bytes per row.
        /// </summary>
        public int OutputImageFrameSize { get { return (Width * 3 + 3) / 4 * 4 * Height; } }
        public int OutputAudioSampleRate { get { return 44100; } }
        public int OutputAudioChannel { get { return 2; } }
        /// <summary>
        /// A sample is 4 bytes over both channels, so 4000 audio bytes make 1000 samples.
        /// </summary>
        public int OutputAudioSampleCount { get { return Audio.Length / 4; } }
        public int OutputAudioSampleSize { get { return 4; } }
        public string OutputFilePath { get { return Path; } }
        /// <summary>
        /// Checked against FrameProgress calls: with AbortAfter = 2 the output reads as aborted
        /// once two frames have reported progress.
        /// </summary>
        public bool IsOutputAborted { get { return Progress >= AbortAfter; } }
        public byte[] GetOutputImage(int frame) { return Frames[frame]; }

        public byte[] GetOutputAudio(int start, int length)
        {
            // Start and length count samples, so start 10 and length 5 copy bytes 40 to 59 of
            // Audio.
            var data = new byte[length * 4];
            Array.Copy(Audio, start * 4, data, 0, length * 4);
            return data;
        }

        public OutputVideoFrameFlags GetVideoFrameFlags(int frame)
        {
            FlagQueries++;
            // Frames past the end of Flags get None, so tests that never set Flags write only
            // ordinary frames.
            return frame < Flags.Length ? Flags[frame] : OutputVideoFrameFlags.None;
        }

        public FrameProgressDelegate FrameProgress { get; set; }
        public UpdatePreviewDelegate UpdatePreview { get; set; }
    }

    public class OutputPluginTests
    {
        /// <summary>Moves the stand-in's settings data on until it asks for the given video format.</summary>
        internal static void SetVideoFormat(OutputPlugin plugin, int format)
        {
            do
            {
                // ShowConfig must report success on every turn; the loop ends only when the first
                // four bytes of the settings file read as the wanted format.
                Assert.True(plugin.ShowConfig(IntPtr.Zero));
            }
            while (BitConverter.ToInt32(File.ReadAllBytes(plugin.PluginConfigFilePath), 0) != format);
        }

        static FixedOutputInfo Info(int width, int height, params byte[][] frames)
        {
            var info = new FixedOutputInfo { Width = width, Height = height, Path = System.IO.Path.Combine(Avi.TempDir(), "out.avi") };
            info.Frames.AddRange(frames);
            // Both callbacks return true and count their calls, so the tests can check they ran
            // once per frame.
            info.FrameProgress = (frame, total) => { info.Progress++; return true; };
            info.UpdatePreview = () => { info.Previews++; return true; };
            return info;
        }

        static Avi.Data Run(FixedOutputInfo info, int format, Yuy2ScaleType scale = 0, Yuy2ColorMatrixType matrix = 0, Yuy2UVType uv = 0)
        {
            using (var plugin = new OutputPlugin(Avi.Auo))
            {
                SetVideoFormat(plugin, format);
                plugin.Yuy2Scale = scale;
                plugin.Yuy2ColorMatrix = matrix;
                plugin.Yuy2UV = uv;
                // Execute is expected to succeed exactly when no abort point is set, and to return
                // false once writing stops early.
                Assert.Equal(info.AbortAfter == int.MaxValue, plugin.Execute(info));
            }
            // The file is read after the plugin is disposed, so the writer has finished with it.
            return Avi.Read(info.Path);
        }

        [Fact]
        public void LoadsPluginTable()
        {
            using (var plugin = new OutputPlugin(Avi.Auo))
            {
                Assert.Equal("AVI File Writer (stand-in)", plugin.PluginName);
                Assert.Equal("AVI File (*.avi)|*.avi", plugin.FileFilter);
                Assert.True(plugin.HasConfig);
                Assert.EndsWith("aviwrite.auo.auoconf", plugin.PluginConfigFilePath);
            }
            // A file of the other plugin kind is refused at construction.
            Assert.Throws<BadImageFormatException>(() => new OutputPlugin(Avi.Aui));
        }

        [Fact]
        public void KeepsSettingsDataForNextLoad()
        {
            using (var plugin = new OutputPlugin(Avi.Auo))
            {
                // Format 2 is the one that writes YC48, as WritesYc48 checks.
                SetVideoFormat(plugin, 2);
            }
            // Another format in memory, then the kept data is handed back on loading.
            using (var plugin = new OutputPlugin(Avi.Auo))
            {
                // The file is saved aside and restored after ShowConfig changes the format, so the
                // next load gets the YC48 settings back.
                File.Copy(plugin.PluginConfigFilePath, plugin.PluginConfigFilePath + ".kept", true);
                plugin.ShowConfig(IntPtr.Zero);
                File.Copy(plugin.PluginConfigFilePath + ".kept", plugin.PluginConfigFilePath, true);
            }
            var info = Info(1, 1, new byte[4]);
            using (var plugin = new OutputPlugin(Avi.Auo))
            {
                // No format is set here, so the YC48 result must come from the settings kept on
                // disk.
                Assert.True(plugin.Execute(info));
            }
            Assert.Equal(Avi.Fcc("YC48"), Avi.Read(info.Path).Compression);
        }

        [Fact]
        public void WritesRgb24FramesAudioAndFlags()
        {
            // 3x2 frames, top row first; the third frame is a copy of the second.
            var first = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 0, 0, 0, 11, 12, 13, 14, 15, 16, 17, 18, 19, 0, 0, 0 };
            // Only the first byte of the top row is set; written bottom-up, it appears at offset
            // 12.
            var second = new byte[24];
            second[0] = 99;
            var info = Info(3, 2, first, second, new byte[24]);
            // The third frame is marked CopyFrame, so the written frame must equal the second even
            // though its own data is all zeros.
            info.Flags = new[] { OutputVideoFrameFlags.KeyFrame, OutputVideoFrameFlags.None, OutputVideoFrameFlags.CopyFrame };
            info.Audio = new byte[4 * 1000];
            new Random(1).NextBytes(info.Audio);

            var avi = Run(info, 0);
            Assert.Equal(24, avi.BitCount);
            Assert.Equal(0u, avi.Compression);
            Assert.Equal(3, avi.Frames.Count);
            // AVI stores RGB rows bottom-up, so the expected frame is the source with its two
            // 12-byte rows swapped.
            var bottomUp = new byte[24];
            Array.Copy(first, 12, bottomUp, 0, 12);
            Array.Copy(first, 0, bottomUp, 12, 12);
            Assert.Equal(bottomUp, avi.Frames[0]);
            Assert.Equal(99, avi.Frames[1][12]);
            Assert.Equal(avi.Frames[1], avi.Frames[2]);
            Assert.Equal(info.Audio, avi.Audio.ToArray());
            Assert.Equal(3, info.Progress);
            Assert.Equal(3, info.Previews);
            // Progress, preview and flag callbacks each run once per frame.
            Assert.Equal(3, info.FlagQueries);
        }

        [Theory]
        [InlineData(Yuy2ScaleType.Full, Yuy2ColorMatrixType.BT601, Yuy2UVType.LeftOrigin, new byte[] { 76, 85, 29, 255 })]
        [InlineData(Yuy2ScaleType.Full, Yuy2ColorMatrixType.BT601, Yuy2UVType.RightOrigin, new byte[] { 76, 255, 29, 107 })]
        [InlineData(Yuy2ScaleType.Full, Yuy2ColorMatrixType.BT601, Yuy2UVType.Average, new byte[] { 76, 170, 29, 181 })]
        [InlineData(Yuy2ScaleType.Compressed, Yuy2ColorMatrixType.BT601, Yuy2UVType.LeftOrigin, new byte[] { 81, 90, 41, 240 })]
        [InlineData(Yuy2ScaleType.Full, Yuy2ColorMatrixType.BT709, Yuy2UVType.LeftOrigin, new byte[] { 54, 99, 18, 255 })]
        [InlineData(Yuy2ScaleType.Full, Yuy2ColorMatrixType.Auto, Yuy2UVType.LeftOrigin, new byte[] { 76, 85, 29, 255 })]
        public void WritesYuy2WithSettings(Yuy2ScaleType scale, Yuy2ColorMatrixType matrix, Yuy2UVType uv, byte[] expected)
        {
            // A red pixel and a blue one (BGR).
            var avi = Run(Info(2, 1, new byte[] { 0, 0, 255, 255, 0, 0, 0, 0 }), 1, scale, matrix, uv);
            // Two pixels make one four-byte YUY2 group, so the UV setting decides which pixel's
            // chroma, or their mean, fills it; the Auto row expects the same bytes as BT601 at
            // this size.
            Assert.Equal(Avi.Fcc("YUY2"), avi.Compression);
            Assert.Equal(expected, avi.Frames[0]);
        }

        [Fact]
        public void WritesYc48()
        {
            var avi = Run(Info(2, 1, new byte[] { 255, 255, 255, 0, 0, 0, 0, 0 }), 2);
            Assert.Equal(Avi.Fcc("YC48"), avi.Compression);
            var yc = new short[6];
            // 12 bytes hold three 16-bit values for each of the two pixels: the white pixel gives
            // 4096 and zeros, the black pixel all zeros.
            Buffer.BlockCopy(avi.Frames[0], 0, yc, 0, 12);
            Assert.Equal(new short[] { 4096, 0, 0, 0, 0, 0 }, yc);
        }

        [Fact]
        public void StopsWhenAborted()
        {
            var info = Info(1, 1, new byte[4], new byte[4], new byte[4], new byte[4]);
            info.AbortAfter = 2;
            var avi = Run(info, 0);
            // Only the two frames written before IsOutputAborted turned true end up in the file.
            Assert.Equal(2, avi.Frames.Count);
        }
    }

    public class LibraryConfigTests
    {
        [Fact]
        public void ValuesSurviveSaveAndLoad()
        {
            // Datas is a shared store, so the test keys use a "test:" prefix.
            var datas = LibraryConfig.Datas;
            datas["test:enum"] = Yuy2ColorMatrixType.BT709;
            datas["test:bool"] = true;
            datas["test:list"] = new[] { "a.aui", "b.aui" };
            datas.Save();
            // These values are changed after Save so that Load must bring back the saved enum,
            // bool and string array.
            datas["test:bool"] = false;
            datas["test:list"] = null;
            datas.Load();
            Assert.Equal(Yuy2ColorMatrixType.BT709, datas["test:enum"]);
            Assert.Equal(true, datas["test:bool"]);
            Assert.Equal(new[] { "a.aui", "b.aui" }, datas["test:list"]);
            Assert.False(datas.ContainsKey("test:missing"));
            // A missing key gives null from the indexer instead of throwing.
            Assert.Null(datas["test:missing"]);
        }
    }
}
