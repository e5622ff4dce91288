// Stand-in for AForge.Video and AForge.Video.DirectShow (not served here): the members LanvaTo calls. A camera can't be
// had, so the device list is empty and no frame is ever raised.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace AForge.Video
{
    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Bitmap frame) { Frame = frame; }
        public Bitmap Frame { get; }
    }

    public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs eventArgs);
}

namespace AForge.Video.DirectShow
{
    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    }

    public class FilterInfo
    {
        public string Name { get; }
        public string MonikerString { get; }
        public FilterInfo(string monikerString) { MonikerString = Name = monikerString; }
        public static object CreateFilter(string filterMoniker) => null;
    }

    public class FilterInfoCollection : IEnumerable
    {
        readonly List<FilterInfo> devices = new List<FilterInfo>();
        public FilterInfoCollection(Guid category) { }
        public int Count => devices.Count;
        public IEnumerator GetEnumerator() => devices.GetEnumerator();
    }

    public class VideoCapabilities
    {
        public Size FrameSize { get; set; }
        public int AverageFrameRate { get; set; }
    }

    public enum CameraControlProperty { Pan, Tilt, Roll, Zoom, Exposure, Iris, Focus }

    [Flags]
    public enum CameraControlFlags { None = 0, Auto = 1, Manual = 2 }

    public class VideoCaptureDevice
    {
        public VideoCaptureDevice(string deviceMoniker) { Source = deviceMoniker; }
        public string Source { get; set; }
        public VideoCapabilities[] VideoCapabilities { get; } = new VideoCapabilities[0];
        public VideoCapabilities VideoResolution { get; set; }
        public event NewFrameEventHandler NewFrame;
        public void Start() { }
        public void Stop() { }
        public bool SetCameraProperty(CameraControlProperty property, int value, CameraControlFlags controlFlags) => false;
    }
}
