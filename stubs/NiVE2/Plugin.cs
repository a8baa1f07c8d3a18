// Stand-in for the NiVE2 host's plug-in types: only the types and members that the
// sellarel.nive2.aviutlPluginPorts plug-in uses, in the namespaces it imports.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using NiVE2.Drawing;
using NiVE2.Plugin;
using NiVE2.Plugin.Controls;
using NiVE2.Plugin.Property;
using NiVE2.Utils;

namespace NiVE2.Plugin
{
    /// <summary>What an input holds: length in seconds, rate, its kinds of media and its size.</summary>
    public class MediaInfo
    {
        public MediaInfo(double length, double rate, bool video, bool audio, bool image, Size size)
        {
            Length = length;
            Rate = rate;
            HaveVideo = video;
            HaveAudio = audio;
            IsImage = image;
            Size = size;
        }

        public double Length { get; private set; }
        public double Rate { get; private set; }
        public bool HaveVideo { get; private set; }
        public bool HaveAudio { get; private set; }
        public bool IsImage { get; private set; }
        public Size Size { get; private set; }
    }
}

namespace NiVE2.Plugin.Property
{
    public abstract class PropertyBase
    {
        protected PropertyBase(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>A property whose value is one of its items.</summary>
    public class SelectableProperty : PropertyBase
    {
        public SelectableProperty(string name, int selected, string[] items)
            : base(name)
        {
            Selected = selected;
            Items = items;
        }

        public int Selected { get; set; }
        public string[] Items { get; private set; }
    }
}

namespace NiVE2.Plugin.Controls
{
    /// <summary>The editor the host shows for the property of the given name.</summary>
    public abstract class PropertyEditControlBase
    {
        protected PropertyEditControlBase(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; private set; }
    }

    public class SelectablePropertyEditControl : PropertyEditControlBase
    {
        public SelectablePropertyEditControl(string propertyName)
            : base(propertyName)
        {
        }
    }
}

namespace NiVE2.Utils
{
    public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
    {
        public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
            : base(dictionary)
        {
        }
    }
}

namespace NiVE2.Utils.Threading
{
    public static class Parallel
    {
        public static void For(int fromInclusive, int toExclusive, Action<int> body)
        {
            System.Threading.Tasks.Parallel.For(fromInclusive, toExclusive, body);
        }
    }
}

namespace NiVE2.Utils.Cache
{
    /// <summary>
    /// The host's memory cache. The stand-in host keeps no memory budget: it keeps weak
    /// references to what it is given and frees nothing itself.
    /// </summary>
    public class CacheManager
    {
        public static readonly CacheManager Manager = new CacheManager();

        readonly List<WeakReference> _weakCache = new List<WeakReference>();

        public void DemandTemporalMemory(long size)
        {
            lock (_weakCache)
            {
                _weakCache.RemoveAll(entry => !entry.IsAlive);
            }
        }

        public void AddWeakCache(object data, long size)
        {
            lock (_weakCache)
            {
                _weakCache.Add(new WeakReference(data));
            }
        }
    }

    /// <summary>Memory held for a while; with no memory budget in the stand-in, locking holds nothing back.</summary>
    public class LockTemporalCache
    {
        public LockTemporalCache(long dataSize)
        {
        }

        public void Lock()
        {
        }

        public void Unlock()
        {
        }
    }
}

namespace NiVE2.Drawing
{
    /// <summary>An image as 32-bit BGRA rows, top-down.</summary>
    public class NBitmap : IDisposable
    {
        byte[] _data;

        public NBitmap(int width, int height)
        {
            Width = width;
            Height = height;
            _data = new byte[width * height * 4];
        }

        public NBitmap(Bitmap bitmap)
            : this(bitmap.Width, bitmap.Height)
        {
            var locked = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < Height; y++)
            {
                Marshal.Copy(locked.Scan0 + locked.Stride * y, _data, Width * 4 * y, Width * 4);
            }
            bitmap.UnlockBits(locked);
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public long DataSize { get { return _data.Length; } }

        public byte[] GetData()
        {
            return _data;
        }

        public void Dispose()
        {
            _data = new byte[0];
        }
    }
}

namespace NiVE2.Plugin.Interface
{
    public abstract class InputBase : IDisposable
    {
        public abstract string PluginName { get; }
        public abstract string Author { get; }
        public abstract string InfoLink { get; }
        public abstract string Description { get; }
        public abstract string CorrespondingType { get; }
        public abstract string FileName { get; }
        public abstract void Initialize();
        public abstract bool Load(string file);
        public abstract InputChild[] GetChildInput();
        public abstract object SaveInnerData();
        public abstract void LoadInnerData(object data);
        public abstract void Dispose();
    }

    /// <summary>One stream of an input: the host asks it for images or audio.</summary>
    public abstract class InputChild : InputBase
    {
        public abstract int ChildCode { get; }
        public abstract string MediaName { get; }
        public abstract bool HaveVideo { get; }
        public abstract bool HaveAudio { get; }
        public abstract bool IsImage { get; }
        public abstract double Length { get; }
        public abstract InputBase Parent { get; }
        public abstract MediaInfo GetMedaiInfo();
        public abstract PropertyBase[] GetDefaultProperty();
        public abstract PropertyEditControlBase[] GetControl();
        public abstract RectangleF GetBounds(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property);

        public virtual NBitmap GetImage(double time, IComposition composition, ReadOnlyDictionary<string, PropertyBase> property)
        {
            return null;
        }

        public virtual byte[] GetAudio(double time, int length, IComposition composition)
        {
            return null;
        }
    }

    public class CompositionSetting
    {
        public double FrameRate { get; set; }
    }

    public interface IComposition
    {
        CompositionSetting Setting { get; }
        Size Size { get; }
        double ResolutionRate { get; }
        NBitmap RenderingImage(double time);
        byte[] RenderingAudio(double time, double length);
    }

    public class OutputSetting
    {
        public OutputSetting(string pluginName, string fileName, double startTime, double endTime)
        {
            PluginName = pluginName;
            FileName = fileName;
            StartTime = startTime;
            EndTime = endTime;
        }

        public string PluginName { get; private set; }
        public string FileName { get; private set; }
        public double StartTime { get; private set; }
        public double EndTime { get; private set; }
    }

    public abstract class OutputBase : IDisposable
    {
        /// <summary>Told the time rendered so far; answers true to abort.</summary>
        public event Func<double, bool> RenderingProgress;

        /// <summary>Told that rendering ended: whether it was aborted, whether it failed.</summary>
        public event Action<bool, bool> RenderingComplete;

        public string FileName { get; set; }
        public double StartTime { get; set; }
        public double EndTime { get; set; }

        public abstract string PluginName { get; }
        public abstract string Author { get; }
        public abstract string InfoLink { get; }
        public abstract string Description { get; }
        public abstract bool CanVideo { get; }
        public abstract bool CanAudio { get; }
        public abstract bool HaveSettingWindow { get; }
        public abstract string CorrespondingType { get; }
        public abstract string DefaultExtension { get; }
        public abstract void Initialize(IComposition composition);
        public abstract void Setting(IntPtr hwnd);
        public abstract void SetSetting(OutputSetting setting);
        public abstract OutputSetting GetSetting();
        public abstract void StartRendering();
        public abstract void Dispose();

        protected bool OnRenderingProgress(double time)
        {
            var handler = RenderingProgress;
            return handler != null && handler(time);
        }

        protected void OnRenderingComplete(bool aborted, bool failed)
        {
            RenderingComplete?.Invoke(aborted, failed);
        }
    }
}
