/*
 * Exercises the NiVE2 input and output plug-ins with the same AVI files, saved configuration and
 * flag file as the nicoAE cases. Import opens a file through a saved plug-in list with the dialog
 * suppressed and returns the MediaInput, whose child inputs give images and audio by time in
 * seconds. Output builds a MediaOutput for a Composition with its OutputSetting set before
 * Initialize; a render reports each frame's time through RenderingProgress, where returning true
 * aborts, and ends with one RenderingComplete call giving aborted and failed flags. The plug-in
 * remembered under LastPluginKey decides which plug-in renders, and a null value leaves the output
 * with no types.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NiVE2;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Utils;
using sellarel.aviutl.plugins;
using Xunit;
using Nive2MediaInput = sellarel.nive2.aviutlPluginPorts.MediaInput;
using Nive2MediaOutput = sellarel.nive2.aviutlPluginPorts.MediaOutput;

namespace Tests
{
    /// <summary>The plug-in for the NiVE2 host, driven as the host stand-in drives it.</summary>
    public class Nive2PluginTests
    {
        /// <summary>
        /// Configuration key naming the output plug-in that renders, also used when the settings
        /// dialog is cancelled.
        /// </summary>
        const string LastPluginKey = "MediaOutput:LastAviUtlOutputPlugin";
        /// <summary>
        /// Same role as the nicoAE flag but named after the NiVE2 MediaInput type, so each host has
        /// its own flag.
        /// </summary>
        static readonly string Flag = Path.Combine(Application.StartupPath, typeof(Nive2MediaInput).FullName + ".NODIALOG");

        /// <summary>Imports the file through the saved plug-in list, with the list dialog off.</summary>
        static Nive2MediaInput Import(string path)
        {
            // The flag exists only while Load runs; the finally block removes it whether or not
            // the load succeeds.
            NicoPluginTests.SavePluginList(Avi.Aui);
            File.Create(Flag).Close();
            try
            {
                var input = new Nive2MediaInput();
                input.Initialize();
                Assert.True(input.Load(path));
                // The caller owns the returned input and disposes it.
                return input;
            }
            finally
            {
                File.Delete(Flag);
            }
        }

        /// <summary>
        /// Keys the child's default properties by name so a case can change one before passing the
        /// set to GetImage.
        /// </summary>
        static ReadOnlyDictionary<string, PropertyBase> Properties(InputChild child)
        {
            return new ReadOnlyDictionary<string, PropertyBase>(child.GetDefaultProperty().ToDictionary(p => p.Name));
        }

        [Fact]
        public void ImportsThroughPluginListDialog()
        {
            var avi = NicoPluginTests.MakeAvi(out _);
            // List order [auo, aui]: the output plug-in comes first and cannot open the file, so
            // the second one opens it.
            NicoPluginTests.SavePluginList(Avi.Auo, Avi.Aui);
            File.Delete(Flag);
            using (var input = new Nive2MediaInput())
            using (Dialogs.When("MediaInputConfigDialog", f =>
            {
                // Unchecking checkNotShown before OK keeps the flag file from being created, as
                // asserted below.
                Dialogs.Field<CheckBox>(f, "checkNotShown").Checked = false;
                Dialogs.Click(f, "buttonOk");
                return false;
            }))
            {
                input.Initialize();
                var folder = Path.GetDirectoryName(avi);
                // The current directory is set to the file's folder first so it can be compared
                // after Load.
                Directory.SetCurrentDirectory(folder);
                Assert.True(input.Load(avi));
                // Loading runs in the plug-in's folder and comes back.
                Assert.Equal(folder, Directory.GetCurrentDirectory());
                var children = input.GetChildInput();
                Assert.Equal(2, children.Length);
                // Video is child code 0 and audio child code 1.
                Assert.True(children[0].HaveVideo && children[0].ChildCode == 0);
                Assert.True(children[1].HaveAudio && children[1].ChildCode == 1);
                Assert.Equal("in.avi(video)", children[0].MediaName);
                Assert.Equal(avi, input.FileName);
                Assert.Equal(new[] { Avi.Auo, Avi.Aui }, LibraryConfig.Datas["MediaInput:PluginFileList"]);
                Assert.False(File.Exists(Flag));

                // A file no plug-in can open fails and removes the children of the earlier load.
                Assert.False(input.Load(Path.Combine(Avi.Bin, "Tests.dll")));
                Assert.Empty(input.GetChildInput());
            }
        }

        [Fact]
        public void VideoChildGivesImagesAtResolutionRate()
        {
            var avi = NicoPluginTests.MakeAvi(out _);
            var dir = Path.GetDirectoryName(avi);
            var yuy2 = Path.Combine(dir, "yuy2.avi");
            // A 2x2 YUY2 frame, one group per row, with the same values as the red YUY2 rows of
            // the input plug-in cases.
            Avi.Write(yuy2, Avi.Format(2, 2, 16, Avi.Fcc("YUY2")), Avi.Fcc("YUY2"), 10, 1, new[] { new byte[] { 76, 85, 76, 255, 76, 85, 76, 255 } });
            var empty = Path.Combine(dir, "empty.avi");
            // An AVI whose only frame holds no data.
            Avi.Write(empty, Avi.Format(2, 2, 24, 0), 0, 10, 1, new[] { new byte[0] });

            using (var input = Import(avi))
            {
                var video = input.GetChildInput()[0];
                var info = video.GetMedaiInfo();
                // Length is in seconds: 10 frames at 10 fps.
                Assert.Equal(1.0, info.Length);
                Assert.Equal(10.0, info.Rate);
                Assert.Equal(new Size(4, 2), info.Size);
                // Plain RGB gives no YUY2 controls.
                Assert.Empty(video.GetControl());
                // A Composition at resolution 0.5 halves the 4x2 bounds to 2x1.
                var half = new Composition(video, null, 0.5);
                Assert.Equal(new RectangleF(0, 0, 2, 1), video.GetBounds(0, half, half.Property));
                // At 0.25 s the full-resolution image is source frame 2: B 40, G 100, R 200 and
                // alpha 255.
                using (var image = video.GetImage(0.25, new Composition(video, null, 1), half.Property))
                {
                    Assert.Equal(4, image.Width);
                    Assert.Equal(new byte[] { 40, 100, 200, 255 }, image.GetData().Take(4));
                }
                // The same time at half resolution gives a 2x1 image.
                using (var image = video.GetImage(0.25, half, half.Property))
                {
                    Assert.Equal(2, image.Width);
                    Assert.Equal(1, image.Height);
                }
            }
            using (var input = Import(yuy2))
            {
                var video = input.GetChildInput()[0];
                // YUY2 input adds the scale and colour-matrix controls, in that order.
                Assert.Equal(new[] { "YUY2スケール", "YUY2色域" }, video.GetControl().Select(c => c.PropertyName));
                var property = Properties(video);
                ((SelectableProperty)property["YUY2スケール"]).Selected = (int)Yuy2ScaleType.Full;
                ((SelectableProperty)property["YUY2色域"]).Selected = (int)Yuy2ColorMatrixType.BT709;
                // Full scale with BT709 decodes to B 0, G 25, R 255, the same colour as 0xFFFF1900
                // in the input plug-in cases.
                using (var image = video.GetImage(0, new Composition(video, null, 1), property))
                {
                    Assert.Equal(new byte[] { 0, 25, 255, 255 }, image.GetData().Take(4));
                }
            }
            using (var input = Import(empty))
            {
                var video = input.GetChildInput()[0];
                // A frame with no data gives a fully transparent image of the file's width instead
                // of an error.
                using (var image = video.GetImage(0, new Composition(video, null, 1), Properties(video)))
                {
                    Assert.Equal(2, image.Width);
                    Assert.All(image.GetData(), b => Assert.Equal(0, b));
                }
            }
        }

        [Fact]
        public void AudioChildGivesSamples()
        {
            var avi = NicoPluginTests.MakeAvi(out var audio);
            using (var input = Import(avi))
            {
                var sound = input.GetChildInput()[1];
                var info = sound.GetMedaiInfo();
                Assert.True(info.HaveAudio);
                // 22050 sample frames at 44100 Hz is 0.5 s.
                Assert.Equal(0.5, info.Length);
                Assert.Equal(44100.0, info.Rate);
                var composition = new Composition(null, sound, 1);
                // Time 0.05 s is sample frame 2205, and 100 samples are 400 bytes.
                Assert.Equal(new ArraySegment<byte>(audio, 2205 * 4, 400), new ArraySegment<byte>(sound.GetAudio(0.05, 100, composition)));
                // More than the file holds: all of it from the start, then silence.
                Assert.Equal(audio.Concat(new byte[10 * 4]), sound.GetAudio(0, 22060, composition));
            }
        }

        /// <summary>
        /// SetSetting with the output's own name, the target file and the composition's full length
        /// comes before Initialize.
        /// </summary>
        static Nive2MediaOutput Output(Composition composition, string file)
        {
            var output = new Nive2MediaOutput();
            output.SetSetting(new OutputSetting(output.PluginName, file, 0, composition.Length));
            output.Initialize(composition);
            return output;
        }

        [Fact]
        public void RendersWithRememberedPlugin()
        {
            // Video format 0 is stored in the output plug-in's settings before rendering.
            using (var plugin = new OutputPlugin(Avi.Auo))
            {
                OutputPluginTests.SetVideoFormat(plugin, 0);
            }
            var avi = NicoPluginTests.MakeAvi(out _);
            // Stores the output plug-in under LastPluginKey so the settings dialog and the render
            // use it.
            LibraryConfig.Datas[LastPluginKey] = Avi.Auo;
            LibraryConfig.Datas.Save();
            var progress = new List<double>();
            var complete = new List<bool>();
            using (var input = Import(avi))
            {
                var children = input.GetChildInput();
                var composition = new Composition(children[0], children[1], 1);
                // The file name is given without an extension, and the output adds .avi.
                using (var output = Output(composition, Path.Combine(Path.GetDirectoryName(avi), "out")))
                {
                    Assert.EndsWith("out.avi", output.FileName);
                    Assert.Equal("AVI File (*.avi)|*.avi", output.CorrespondingType);
                    Assert.True(output.CanVideo && output.CanAudio);
                    using (Dialogs.When("MediaOutputConfigDialog", f =>
                    {
                        // Scale index 0, matrix index 2 and UV index 1 become Full, BT709 and
                        // RightOrigin on the plug-in.
                        Dialogs.Field<ComboBox>(f, "comboYuy2Scale").SelectedIndex = 0;
                        Dialogs.Field<ComboBox>(f, "comboYuy2ColorMatrix").SelectedIndex = 2;
                        Dialogs.Field<ComboBox>(f, "comboYuy2UV").SelectedIndex = 1;
                        Dialogs.Click(f, "buttonOk");
                        return true;
                    }))
                    {
                        output.Setting(IntPtr.Zero);
                    }
                    var plugin = Dialogs.Field<OutputPlugin>(output, "_plugin");
                    Assert.Equal(Yuy2ScaleType.Full, plugin.Yuy2Scale);
                    Assert.Equal(Yuy2ColorMatrixType.BT709, plugin.Yuy2ColorMatrix);
                    Assert.Equal(Yuy2UVType.RightOrigin, plugin.Yuy2UV);

                    // Returning false keeps rendering; each call passes the frame's time in
                    // seconds.
                    output.RenderingProgress += time => { progress.Add(time); return false; };
                    output.RenderingComplete += (aborted, failed) => { complete.Add(aborted); complete.Add(failed); };
                    output.StartRendering();

                    var source = Avi.Read(avi);
                    var written = Avi.Read(output.FileName);
                    // Video format 0 writes frames identical to the source frames.
                    Assert.Equal(source.Frames, written.Frames);
                    // The audio lasts half the composition; silence follows it.
                    var sound = new byte[44100 * 4];
                    source.Audio.ToArray().CopyTo(sound, 0);
                    Assert.Equal(sound, written.Audio.ToArray());
                }
            }
            // Ten frames at 10 fps report times 0 to 0.9.
            Assert.Equal(10, progress.Count);
            Assert.Equal(0.9, progress[9], 6);
            Assert.Equal(new[] { false, false }, complete);
            // A completed render keeps the remembered plug-in.
            Assert.Equal(Avi.Auo, LibraryConfig.Datas[LastPluginKey]);
        }

        [Fact]
        public void CancelledSettingRendersWithPluginChosenBefore()
        {
            var avi = NicoPluginTests.MakeAvi(out _);
            LibraryConfig.Datas[LastPluginKey] = Avi.Auo;
            LibraryConfig.Datas.Save();
            var complete = new List<bool>();
            using (var input = Import(avi))
            using (var output = Output(new Composition(input.GetChildInput()[0], null, 1), Path.Combine(Path.GetDirectoryName(avi), "out.avi")))
            // A failed render shows an error box; it is closed so that the test fails instead of waiting.
            using (Dialogs.When("MessageBoxForm", f => { f.Close(); return true; }))
            {
                // Cancelling leaves the plug-in stored earlier under LastPluginKey in effect.
                using (Dialogs.When("MediaOutputConfigDialog", f => { Dialogs.Click(f, "buttonCancel"); return true; }))
                {
                    output.Setting(IntPtr.Zero);
                }
                output.RenderingComplete += (aborted, failed) => { complete.Add(aborted); complete.Add(failed); };
                output.StartRendering();
                // The render still completes, neither aborted nor failed, with all 10 frames.
                Assert.Equal(new[] { false, false }, complete);
                Assert.Equal(10, Avi.Read(output.FileName).Frames.Count);
            }
        }

        [Fact]
        public void AbortsFromHostAndFailsWithoutPlugin()
        {
            var avi = NicoPluginTests.MakeAvi(out _);
            var complete = new List<bool>();
            using (var input = Import(avi))
            {
                var composition = new Composition(input.GetChildInput()[0], null, 1);
                var file = Path.Combine(Path.GetDirectoryName(avi), "out.avi");
                LibraryConfig.Datas[LastPluginKey] = Avi.Auo;
                LibraryConfig.Datas.Save();
                using (var output = Output(composition, file))
                {
                    // Returning true aborts: frames at 0, 0.1 and 0.2 are written before the abort
                    // takes effect, so 3 frames.
                    output.RenderingProgress += time => time >= 0.2;
                    output.RenderingComplete += (aborted, failed) => { complete.Add(aborted); complete.Add(failed); };
                    output.StartRendering();
                }
                Assert.Equal(3, Avi.Read(file).Frames.Count);

                // With no remembered plug-in the output has no types, and its render fails.
                LibraryConfig.Datas[LastPluginKey] = null;
                LibraryConfig.Datas.Save();
                using (var output = Output(composition, file))
                {
                    Assert.Equal(OutputFlags.None, output.OutputTypes);
                    output.RenderingComplete += (aborted, failed) => { complete.Add(aborted); complete.Add(failed); };
                    output.StartRendering();
                }
            }
            // The aborted render reports both aborted and failed; the render without a plug-in
            // reports only failed.
            Assert.Equal(new[] { true, true, false, true }, complete);
        }
    }
}
