// Stand-in for the nicoAE host's plug-in interfaces (nicoAE.Plugin.Interface, nicoAE.Plugin.Utils):
// only the types and members that the sellarel.nive.aviutlPluginPorts plug-in uses.
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace nicoAE.Plugin.Interface
{
    public enum MediaType
    {
        Video,
        Audio,
        Directory,
    }

    /// <summary>What a media layer holds: its length (frames, or bytes of audio), size, kind and frame rate.</summary>
    public class MediaInfo
    {
        public MediaInfo()
        {
        }

        public MediaInfo(int length, Size size, MediaType type, double frameRate)
        {
            Length = length;
            Size = size;
            Type = type;
            FrameRate = frameRate;
        }

        public int Length { get; private set; }
        public Size Size { get; private set; }
        public MediaType Type { get; private set; }
        public double FrameRate { get; private set; }
    }

    /// <summary>The project the host hands to its plug-ins.</summary>
    public interface IHost
    {
        double ProjectFrameRate { get; }
        Size ProjectSize { get; }
        int ProjectLength { get; }
    }

    public interface IMediaInput : IDisposable
    {
        string PluginName { get; }
        string CorrespondingType { get; }
        string FileName { get; }
        void Initialize(IHost host);
        bool LoadFile(string file);
        MediaInfo GetMediaInfo();
        int GetLength();
        Bitmap GetFrame(int index);
        byte[] GetAudio();
        byte[] GetFrameAudio(int index);
    }

    /// <summary>An input that gives its media as several layers.</summary>
    public interface IMediaInput2 : IMediaInput
    {
        IMediaInput[] GetInputs();
    }

    public interface IInputChild
    {
        long InputCode { get; }
        IMediaInput Parent { get; }
    }

    public interface IMediaOutput : IDisposable
    {
        string PluginName { get; }
        MediaType InputType { get; }
        string CorrespondingType { get; }
        string FileName { get; }
        void Initialize(string workDirPath, IHost host);
        bool ShowSaveOption(IntPtr hwnd);
        void AddFrameImage(Bitmap image);
        void AddFrameAudio(byte[] audio);
        void Close();
    }
}

namespace nicoAE.Plugin.Utils
{
    public static class PluginUtils
    {
        /// <summary>A blank (transparent) image of the given size.</summary>
        public static Bitmap NullImage(int width, int height)
        {
            return new Bitmap(Math.Max(width, 1), Math.Max(height, 1), PixelFormat.Format32bppArgb);
        }

        /// <summary>The media frame shown at a project frame, from the two frame rates.</summary>
        public static int FrameIndex(double mediaFrameRate, double projectFrameRate, int projectIndex)
        {
            return (int)Math.Floor(projectIndex * mediaFrameRate / projectFrameRate + 1e-9);
        }
    }
}
