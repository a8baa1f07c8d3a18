/*
 * Drives the nicoAE input and output plug-ins, MediaInput and MediaOutput, the way the host would,
 * with dialogs answered by Dialogs.When handlers that find a form by name, set its fields and
 * click its buttons. State passes between cases through LibraryConfig.Datas, which cases load,
 * edit and save, and through a flag file beside the executable whose presence stops the plug-in
 * list dialog from appearing. MakeAvi and SavePluginList are shared with the NiVE2 cases. Finally
 * blocks delete the flag and undo plug-in configuration changes so later cases start from the same
 * state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using nicoAE;
using nicoAE.Plugin.Interface;
using sellarel.aviutl.plugins;
using sellarel.nive.aviutlPluginPorts;
using Xunit;

namespace Tests
{
    /// <summary>The plug-in for the nicoAE host, driven as the host stand-in drives it.</summary>
    public class NicoPluginTests
    {
        /// <summary>
        /// Configuration key holding the ordered list of input plug-in paths that MediaInput tries.
        /// </summary>
        const string ListKey = "MediaInput:PluginFileList";
        /// <summary>
        /// While this file exists, MediaInput loads through the saved list without showing its
        /// dialog.
        /// </summary>
        static readonly string Flag = Path.Combine(Application.StartupPath, typeof(MediaInput).FullName + ".NODIALOG");

        /// <summary>
        /// A 4x2 RGB24 AVI of 10 frames at 10 fps (frame n is blue 20n, green 100, red 200), with
        /// 22050 samples of audio.
        /// </summary>
        internal static string MakeAvi(out byte[] audio)
        {
            // Each 4x2 frame is 8 pixels of 3 bytes in B, G, R order; a row is 12 bytes, already a
            // multiple of 4, so no padding is added.
            var frames = new List<byte[]>();
            for (int n = 0; n < 10; n++)
            {
                var frame = new byte[24];
                for (int i = 0; i < 24; i += 3)
                {
                    frame[i] = (byte)(20 * n);
                    frame[i + 1] = 100;
                    frame[i + 2] = 200;
                }
                frames.Add(frame);
            }
            // 22050 sample frames of 4 bytes, half a second at 44100 Hz against one second of
            // video; the fixed seed gives the same bytes on every run.
            audio = new byte[22050 * 4];
            new Random(2).NextBytes(audio);
            var path = Path.Combine(Avi.TempDir(), "in.avi");
            Avi.Write(path, Avi.Format(4, 2, 24, 0), 0, 10, 1, frames, Avi.WaveFormat(44100, 2, 16), audio);
            return path;
        }

        /// <summary>
        /// Loads the stored configuration first so other keys survive the save. Called with a
        /// single null argument, the params array itself is null and the key is cleared.
        /// </summary>
        internal static void SavePluginList(params string[] plugins)
        {
            LibraryConfig.Datas.Load();
            LibraryConfig.Datas[ListKey] = plugins;
            LibraryConfig.Datas.Save();
        }

        /// <summary>
        /// Sets the output plug-in's video format with a short-lived instance; the value persists
        /// after disposal and is read by later renders.
        /// </summary>
        static void SetVideoFormat(int format)
        {
            using (var plugin = new OutputPlugin(Avi.Auo))
            {
                OutputPluginTests.SetVideoFormat(plugin, format);
            }
        }

        [Fact]
        public void ImportsThroughPluginListDialog()
        {
            var avi = MakeAvi(out _);
            var text = Path.Combine(Path.GetDirectoryName(avi), "list.txt");
            File.WriteAllText(text, "not a plug-in");
            File.Delete(Flag);
            // The cleared list and the missing flag make the first load show the list dialog.
            SavePluginList(null);
            try
            {
                using (var input = new MediaInput())
                {
                    input.Initialize(new Project());
                    // Cancelling the dialog makes LoadFile fail and leaves the saved list empty.
                    using (Dialogs.When("MediaInputConfigDialog", f => { Dialogs.Click(f, "buttonCancel"); return true; }))
                    {
                        Assert.False(input.LoadFile(avi));
                    }
                    Assert.Null(LibraryConfig.Datas[ListKey]);

                    string shownName = null;
                    using (Dialogs.When("MediaInputConfigDialog", f =>
                    {
                        // PluginFiles is set through reflection to three entries, one a plain text
                        // file, so the list starts as [aui, text, auo].
                        f.GetType().GetProperty("PluginFiles").SetValue(f, new List<FileInfo> { new FileInfo(Avi.Aui), new FileInfo(text), new FileInfo(Avi.Auo) });
                        var list = Dialogs.Field<ListBox>(f, "listPlugins");
                        // Selecting auo and moving it up gives [aui, auo, text]; selecting index 0
                        // then shows aui's name.
                        list.SelectedIndex = 2;
                        Dialogs.Click(f, "buttonUp");
                        list.SelectedIndex = 0;
                        shownName = Dialogs.Field<TextBox>(f, "textPluginName").Text;
                        // buttonConfig opens aui's configuration, which drops audio from later
                        // opens; moving aui down gives [auo, aui, text], and removing index 2
                        // leaves [auo, aui], which OK saves.
                        Dialogs.Click(f, "buttonConfig");
                        Dialogs.Click(f, "buttonDown");
                        list.SelectedIndex = 2;
                        Dialogs.Click(f, "buttonRemove");
                        Dialogs.Click(f, "buttonOk");
                        return true;
                    }))
                    {
                        Assert.True(input.LoadFile(avi));
                    }
                    Assert.Equal("AVI File Reader (stand-in)", shownName);
                    // Opened by the second plug-in on the list, whose settings now leave out the audio.
                    Assert.Equal(new[] { Avi.Auo, Avi.Aui }, LibraryConfig.Datas[ListKey]);
                    Assert.Single(input.GetInputs());
                    Assert.Equal(avi, input.FileName);
                    // After the dialog was confirmed the flag file exists, so later loads skip the
                    // dialog.
                    Assert.True(File.Exists(Flag));

                    bool shown = false;
                    using (Dialogs.When("MediaInputConfigDialog", f => { shown = true; Dialogs.Click(f, "buttonCancel"); return true; }))
                    {
                        // With the flag present the dialog is not shown, the text file fails to
                        // open, and the previous layers are dropped.
                        Assert.False(input.LoadFile(text));
                    }
                    Assert.False(shown);
                    Assert.Empty(input.GetInputs());
                }
            }
            finally
            {
                File.Delete(Flag);
                // Calling the config dialog again undoes the change made by buttonConfig, which
                // outlives the plug-in instance.
                using (var plugin = new InputPlugin(Avi.Aui))
                {
                    plugin.ShowConfig(IntPtr.Zero);
                }
            }
        }

        [Fact]
        public void LayersFollowProjectRate()
        {
            var avi = MakeAvi(out var audio);
            // A saved list and the flag let LoadFile open the file without a dialog.
            SavePluginList(Avi.Aui);
            File.Create(Flag).Close();
            try
            {
                using (var input = new MediaInput())
                {
                    // The project runs at 20 fps, twice the file's 10 fps, so each source frame
                    // spans two project frames.
                    input.Initialize(new Project { ProjectFrameRate = 20 });
                    Assert.True(input.LoadFile(avi));
                    var layers = input.GetInputs();
                    var video = layers[0];
                    var info = video.GetMediaInfo();
                    Assert.Equal(MediaType.Video, info.Type);
                    Assert.Equal(10, info.Length);
                    Assert.Equal(new Size(4, 2), info.Size);
                    Assert.Equal(10.0, info.FrameRate);
                    // Length is in project frames: 10 source frames × 20/10 = 20.
                    Assert.Equal(20, video.GetLength());
                    // Project frame 5 is 0.25 s, which is source frame 2, whose blue is 20 × 2 =
                    // 40.
                    using (var frame = video.GetFrame(5))
                    {
                        Assert.Equal(Color.FromArgb(255, 200, 100, 40), frame.GetPixel(3, 1));
                    }
                    // Project frame 40 is past the end and gives a transparent frame of the file's
                    // size, not null.
                    using (var blank = video.GetFrame(40))
                    {
                        Assert.Equal(new Size(4, 2), blank.Size);
                        Assert.Equal(0, blank.GetPixel(0, 0).A);
                    }

                    var sound = layers[1];
                    Assert.Equal(MediaType.Audio, sound.GetMediaInfo().Type);
                    // The audio layer's media length is its byte count, 88200, while GetLength is
                    // 0.5 s × 20 = 10 project frames.
                    Assert.Equal(audio.Length, sound.GetMediaInfo().Length);
                    Assert.Equal(10, sound.GetLength());
                    // One project frame holds 44100/20 = 2205 sample frames of 4 bytes, so frame 1
                    // starts at byte 8820.
                    Assert.Equal(new ArraySegment<byte>(audio, 2205 * 4, 2205 * 4), new ArraySegment<byte>(sound.GetFrameAudio(1)));
                    // Frame 15 lies past the half second of audio and comes back as silence of a
                    // full frame's size.
                    Assert.Equal(new byte[2205 * 4], sound.GetFrameAudio(15));

                    Assert.Same(input, ((IInputChild)video).Parent);
                    // Both layers point back to the same MediaInput but carry distinct codes.
                    Assert.NotEqual(((IInputChild)video).InputCode, ((IInputChild)sound).InputCode);
                }
            }
            finally
            {
                File.Delete(Flag);
            }
        }

        /// <summary>Renders three 3x2 frames of one colour each, with audio, through the dialogs.</summary>
        static string Render(MediaOutput output, int workImageType, bool deleteWork, Func<Form, bool> progressDialog, out byte[] audio)
        {
            // Video format 0 and the remembered output plug-in are stored before the options
            // dialog reads them.
            SetVideoFormat(0);
            LibraryConfig.Datas.Load();
            LibraryConfig.Datas["MediaOutputConfigDialog:LastAviUtlOutputPlugin"] = Avi.Auo;
            LibraryConfig.Datas.Save();
            var dir = Avi.TempDir();
            var path = Path.Combine(dir, "out.avi");
            // 10 fps, 3x2 and 3 frames; the work folder beside the output receives intermediate
            // files.
            output.Initialize(Path.Combine(dir, "work"), new Project { ProjectFrameRate = 10, ProjectSize = new Size(3, 2), ProjectLength = 3 });
            using (Dialogs.When("MediaOutputConfigDialog", f =>
            {
                // As the render case asserts, scale index 0 is Full, matrix index 2 is BT709 and
                // UV index 2 is Average; OK is enabled directly before it is clicked.
                Dialogs.Field<ComboBox>(f, "comboImageFormat").SelectedIndex = workImageType;
                Dialogs.Field<CheckBox>(f, "checkDeleteWork").Checked = deleteWork;
                Dialogs.Field<ComboBox>(f, "comboYuy2Scale").SelectedIndex = 0;
                Dialogs.Field<ComboBox>(f, "comboYuy2ColorMatrix").SelectedIndex = 2;
                Dialogs.Field<ComboBox>(f, "comboYuy2UV").SelectedIndex = 2;
                Dialogs.Field<TextBox>(f, "textPath").Text = path;
                Dialogs.Field<Button>(f, "buttonOk").Enabled = true;
                Dialogs.Click(f, "buttonOk");
                return true;
            }))
            {
                Assert.True(output.ShowSaveOption(IntPtr.Zero));
            }
            // At 10 fps each frame carries 4410 sample frames of 4 bytes, 17640 bytes, for 3
            // frames.
            audio = new byte[3 * 17640];
            new Random(3).NextBytes(audio);
            for (int i = 0; i < 3; i++)
            {
                using (var image = new Bitmap(3, 2))
                using (var g = Graphics.FromImage(image))
                {
                    // Frame i is red 10i+5, green 50, blue 200, so the frames differ only in red.
                    g.Clear(Color.FromArgb(255, 10 * i + 5, 50, 200));
                    output.AddFrameImage(image);
                }
                output.AddFrameAudio(new ArraySegment<byte>(audio, i * 17640, 17640).ToArray());
            }
            // Close runs the render, and the caller's handler decides from the progress dialog's
            // state when it is done.
            using (Dialogs.When("AviutlOutputDialog", progressDialog))
            {
                output.Close();
            }
            return path;
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(1, false)]
        [InlineData(2, true)]
        public void RendersThroughOptionsAndProgressDialogs(int workImageType, bool deleteWork)
        {
            string caption = null;
            bool resized = false;
            using (var output = new MediaOutput())
            {
                var path = Render(output, workImageType, deleteWork, f =>
                {
                    // Returning false leaves the handler waiting for the dialog again, until the
                    // progress label shows the completion text that also appears in the caption.
                    if (Dialogs.Field<Label>(f, "labelProgress").Text != "完了")
                    {
                        return false;
                    }
                    caption = f.Text;
                    // The private _plugin field shows the settings the options dialog applied.
                    var plugin = Dialogs.Field<OutputPlugin>(output, "_plugin");
                    Assert.Equal(Yuy2ScaleType.Full, plugin.Yuy2Scale);
                    Assert.Equal(Yuy2ColorMatrixType.BT709, plugin.Yuy2ColorMatrix);
                    Assert.Equal(Yuy2UVType.Average, plugin.Yuy2UV);
                    Assert.NotNull(output.PreviewImage);
                    // ResizeByPreview(2.0) reports whether the dialog changed size for a doubled
                    // preview.
                    resized = ((AviutlOutputDialog)f).ResizeByPreview(2.0);
                    f.Close();
                    return true;
                }, out var audio);
                Assert.Equal("[完了] AviUtl出力プラグイン利用", caption);
                Assert.True(resized);

                var avi = Avi.Read(path);
                Assert.Equal(3, avi.Frames.Count);
                for (int i = 0; i < 3; i++)
                {
                    // A 3x2 24-bit row is 9 bytes padded to 12, so bytes 12 to 14 are the first
                    // pixel of the second stored row, in B, G, R order.
                    Assert.Equal(new byte[] { 200, 50, (byte)(10 * i + 5) }, new ArraySegment<byte>(avi.Frames[i], 12, 3));
                }
                Assert.Equal(audio, avi.Audio.ToArray());
                var work = Path.Combine(Path.GetDirectoryName(path), "work");
                // The work folder remains only when deletion was off, and then holds six files for
                // the three frames.
                Assert.Equal(!deleteWork, Directory.Exists(work));
                if (!deleteWork)
                {
                    Assert.Equal(6, Directory.GetFiles(work).Length);
                }
            }
        }

        [Fact]
        public void AbortsFromProgress()
        {
            string progress = null;
            using (var output = new MediaOutput())
            {
                // Calling Abort from inside the callback at frame 1 stops the render after two
                // frames are written.
                output.FrameProgress = (frame, total) =>
                {
                    if (frame == 1) output.Abort();
                    return true;
                };
                var path = Render(output, 2, true, f =>
                {
                    // The handler waits until the render thread has ended, so the label it reads
                    // is final.
                    if (Dialogs.Field<Thread>(f, "_thread").IsAlive)
                    {
                        return false;
                    }
                    progress = Dialogs.Field<Label>(f, "labelProgress").Text;
                    f.Close();
                    return true;
                }, out _);
                Assert.Equal("1/3", progress);
                Assert.Equal(2, Avi.Read(path).Frames.Count);
            }
        }
    }
}
