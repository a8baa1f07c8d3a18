// Stand-in for the NiVE2 host program: it loads the plug-in, imports a media file through its
// input, makes a composition of the imported streams and renders it through its output.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using NiVE2.Drawing;
using NiVE2.Plugin.Interface;
using NiVE2.Plugin.Property;
using NiVE2.Utils;

namespace NiVE2
{
    /// <summary>
    /// A composition of one video and one audio stream: the video child's image at the resolution
    /// rate, drawn to the composition's size, and the audio child's samples.
    /// </summary>
    public class Composition : IComposition
    {
        readonly InputChild _video;
        readonly InputChild _audio;

        public Composition(InputChild video, InputChild audio, double resolutionRate)
        {
            _video = video;
            _audio = audio;
            ResolutionRate = resolutionRate;
            Setting = new CompositionSetting { FrameRate = (video != null) ? video.GetMedaiInfo().Rate : 30 };
            Size = (video != null) ? video.GetMedaiInfo().Size : new Size(320, 240);
            if (video != null)
            {
                Property = new ReadOnlyDictionary<string, PropertyBase>(video.GetDefaultProperty().ToDictionary(p => p.Name));
            }
        }

        public CompositionSetting Setting { get; private set; }
        public Size Size { get; private set; }
        public double ResolutionRate { get; private set; }
        public double Length { get { return Math.Max(_video?.Length ?? 0, _audio?.Length ?? 0); } }

        /// <summary>The video child's properties, as GetDefaultProperty gives them.</summary>
        public ReadOnlyDictionary<string, PropertyBase> Property { get; private set; }

        public NBitmap RenderingImage(double time)
        {
            if (_video == null)
            {
                return new NBitmap(Size.Width, Size.Height);
            }
            var image = _video.GetImage(time, this, Property);
            if (image.Width == Size.Width && image.Height == Size.Height)
            {
                return image;
            }
            using (image)
            using (var source = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb))
            using (var target = new Bitmap(Size.Width, Size.Height, PixelFormat.Format32bppArgb))
            {
                var locked = source.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(image.GetData(), 0, locked.Scan0, image.Width * image.Height * 4);
                source.UnlockBits(locked);
                using (var graphics = Graphics.FromImage(target))
                {
                    graphics.DrawImage(source, 0, 0, Size.Width, Size.Height);
                }
                return new NBitmap(target);
            }
        }

        /// <summary>The audio child's samples while it lasts, silence after it.</summary>
        public byte[] RenderingAudio(double time, double length)
        {
            var data = new byte[(int)Math.Round(length * 44100) * 4];
            int available = (_audio == null) ? 0 : (int)Math.Min(data.Length / 4, Math.Round((_audio.Length - time) * 44100));
            if (available > 0)
            {
                var part = _audio.GetAudio(time, available, this);
                Array.Copy(part, data, Math.Min(part.Length, data.Length));
            }
            return data;
        }
    }

    public static class Program
    {
        public const string PluginFileName = "sellarel.nive2.aviutlPluginPorts.dll";

        /// <summary>Creates the plug-in's public class that derives from the given base.</summary>
        public static T CreatePlugin<T>()
        {
            var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PluginFileName));
            var type = assembly.GetExportedTypes().First(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract);
            return (T)Activator.CreateInstance(type);
        }

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 2 || args.Length > 3)
            {
                Console.Error.WriteLine("usage: NiVE2.exe MEDIA_FILE OUTPUT_FILE [RESOLUTION_RATE]");
                return 2;
            }
            double rate = (args.Length == 3) ? double.Parse(args[2], CultureInfo.InvariantCulture) : 1;
            using (var input = CreatePlugin<InputBase>())
            {
                input.Initialize();
                if (!input.Load(Path.GetFullPath(args[0])))
                {
                    Console.WriteLine("import: nothing imported from " + args[0]);
                    return 1;
                }
                var children = input.GetChildInput();
                var video = children.FirstOrDefault(child => child.HaveVideo);
                var audio = children.FirstOrDefault(child => child.HaveAudio);
                foreach (var child in children)
                {
                    var info = child.GetMedaiInfo();
                    Console.WriteLine("import: {0}, {1} s, rate {2}, size {3}x{4}, controls: {5}", child.MediaName, info.Length,
                        info.Rate, info.Size.Width, info.Size.Height, string.Join(", ", child.GetControl().Select(c => c.PropertyName)));
                }
                var composition = new Composition(video, audio, rate);

                using (var output = CreatePlugin<OutputBase>())
                {
                    output.SetSetting(new OutputSetting(output.PluginName, Path.GetFullPath(args[1]), 0, composition.Length));
                    output.Initialize(composition);
                    output.Setting(IntPtr.Zero);
                    output.RenderingProgress += time =>
                    {
                        Console.WriteLine("render: {0:0.000} s of {1:0.000} s", time, composition.Length);
                        return false;
                    };
                    output.RenderingComplete += (aborted, failed) =>
                        Console.WriteLine("render: complete, aborted {0}, failed {1}", aborted, failed);
                    Console.WriteLine("render: to {0}", output.FileName);
                    output.StartRendering();
                }
            }
            return 0;
        }
    }
}
