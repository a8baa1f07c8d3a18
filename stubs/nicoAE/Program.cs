// Stand-in for the nicoAE host program: it loads the plug-in, imports a media file through its
// input, makes a project from the imported video and renders every project frame through its output.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using nicoAE.Plugin.Interface;
using nicoAE.Plugin.Utils;

namespace nicoAE
{
    /// <summary>The project: size, frame rate and length in frames.</summary>
    public class Project : IHost
    {
        public double ProjectFrameRate { get; set; } = 30;
        public Size ProjectSize { get; set; } = new Size(320, 240);
        public int ProjectLength { get; set; }
    }

    public static class Program
    {
        public const string PluginFileName = "sellarel.nive.aviutlPluginPorts.dll";

        /// <summary>Creates the plug-in's public class that implements the given interface.</summary>
        public static T CreatePlugin<T>()
        {
            var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PluginFileName));
            var type = assembly.GetExportedTypes().First(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract);
            return (T)Activator.CreateInstance(type);
        }

        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: nicoAE.exe MEDIA_FILE OUTPUT_FOLDER");
                return 2;
            }
            var project = new Project();
            using (var input = CreatePlugin<IMediaInput2>())
            {
                input.Initialize(project);
                if (!input.LoadFile(Path.GetFullPath(args[0])))
                {
                    Console.WriteLine("import: nothing imported from " + args[0]);
                    return 1;
                }
                var layers = input.GetInputs();
                var video = layers.FirstOrDefault(layer => layer.GetMediaInfo().Type == MediaType.Video);
                var audio = layers.FirstOrDefault(layer => layer.GetMediaInfo().Type == MediaType.Audio);
                if (video != null)
                {
                    project.ProjectFrameRate = video.GetMediaInfo().FrameRate;
                    project.ProjectSize = video.GetMediaInfo().Size;
                }
                project.ProjectLength = (video ?? audio).GetLength();
                Console.WriteLine("import: {0} layer(s) from {1} ({2}), project {3}x{4} at {5} fps, {6} frames",
                    layers.Length, input.FileName, video != null ? "video" : "audio only", project.ProjectSize.Width,
                    project.ProjectSize.Height, project.ProjectFrameRate, project.ProjectLength);

                using (var output = CreatePlugin<IMediaOutput>())
                {
                    output.Initialize(Path.Combine(Path.GetFullPath(args[1]), "work"), project);
                    if (!output.ShowSaveOption(IntPtr.Zero))
                    {
                        Console.WriteLine("render: cancelled");
                        return 1;
                    }
                    for (int frame = 0; frame < project.ProjectLength; frame++)
                    {
                        using (var image = (video != null) ? video.GetFrame(frame)
                            : PluginUtils.NullImage(project.ProjectSize.Width, project.ProjectSize.Height))
                        {
                            output.AddFrameImage(image);
                        }
                        if (audio != null)
                        {
                            output.AddFrameAudio(audio.GetFrameAudio(frame));
                        }
                    }
                    Console.WriteLine("render: {0} frames to {1}", project.ProjectLength, output.FileName);
                    output.Close();
                }
            }
            return 0;
        }
    }
}
