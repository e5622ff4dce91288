// Stand-in for DirectShowLib (not served here): the types LanvaTo and UvcCameraControl name. A camera can't be had.
namespace DirectShowLib
{
    public interface IBaseFilter { }

    public enum VideoProcAmpProperty { Brightness, Contrast, Hue, Saturation, Sharpness, Gamma, ColorEnable, WhiteBalance, BacklightCompensation, Gain }

    [System.Flags]
    public enum VideoProcAmpFlags { None = 0, Auto = 1, Manual = 2 }

    public interface IAMVideoProcAmp
    {
        int Set(VideoProcAmpProperty Property, int lValue, VideoProcAmpFlags Flags);
    }
}
