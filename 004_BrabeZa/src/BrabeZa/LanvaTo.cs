using System;
using System.Collections.Generic;
using System.Linq;
using AForge.Video;
using System.Drawing;
using AForge.Video.DirectShow;	//Aforge.net
using System.Timers;
using System.Drawing.Imaging;
using System.Diagnostics;
using DirectShowLib;
using System.Runtime.InteropServices;

namespace BrabeZa
{
	internal static class KSPROPERTY_VIDEOPROCAMP
	{
		public const uint KSPROPERTY_VIDEOPROCAMP_EXPOSURE = (uint)2;

		public const uint KSPROPERTY_TYPE_SET = (uint)0x00000001;
		public const uint KSPROPERTY_TYPE_GET = (uint)0x00000002;

		public static readonly Guid PROPSETID_VIDCAP_VIDEOPROCAMP = new Guid(0xC6E13360, 0x30AC, 0x11d0, 0xa1, 0x8c, 0x00, 0xa0, 0xc9, 0x11, 0x89, 0x56);
	}

	public class LanvaTo
	{
        public delegate void FrameHandler(Bitmap bmp);
		public event FrameHandler newFrame;

		VideoCaptureDevice vcd;

		public int maxFrames = 1;

		public int serveW = 640;
		public int serveH = 320;
        public ushort ValOut;

		public int gain = 111;
		byte[] pixelBuffer1;
        byte[] pixelBuffer2;
        int exposureSet = 0;
        bool setExposureForBreathingSignal = true;

		public bool processingFrame = false; //Used internally to discard frames we don't need to process

		System.Timers.Timer t;
		//Only send frames this many milliseconds apart to the headset
		//...to help the inconsistency-at-the-beginning issue.
		double lastTotal = 0;
		bool sendframe = false;

		public LanvaTo()
		{
			t = new System.Timers.Timer();
			t.Interval = 1000; //ms
			t.Elapsed += T_Elapsed;
			t.Enabled = true;
		}

		private void T_Elapsed(object sender, ElapsedEventArgs e)
		{
			sendframe = true;
		}

		public void StopWebcam()
		{
			if (vcd != null)
			{
				vcd.NewFrame -= VideoCaptureDevice_NewFrame;
				vcd.Stop();
				vcd = null;
			}
		}

		/// <summary>
		/// Initializes the capturing process
		/// </summary>
		/// <param name="webcamname">Should match the name returned by GetCameraList()</param>
		/// <param name="webcamres">Example given is"640,360,30". Actually the name from the VideoCapabilities</param>
		/// <param name="webcamres2">Size of the frames sent to the headset, as "width,height"</param>
		/// <param name="fps">Unused</param>
		/// <param name="useVideoResp">Whether to set the camera properties for the breathing signal</param>
		public bool InitWebcam(string webcamname, string webcamres, string webcamres2, int fps, bool useVideoResp)
		{
			StopWebcam();

			string[] webres = webcamres2.Split(',');
			serveW = int.Parse(webres[0]);
			serveH = int.Parse(webres[1]);

			FilterInfoCollection videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
			
			//Go through all possible cameras
			foreach(FilterInfo cameraP in videoDevices)
			{
				if (cameraP.Name == webcamname)
				{
					VideoCaptureDevice camera = new VideoCaptureDevice(cameraP.MonikerString);
					
					foreach (VideoCapabilities cap in camera.VideoCapabilities)
					{
						//Create the identity string
						string res_ident = string.Format(
							"{0},{1},{2}", cap.FrameSize.Width, cap.FrameSize.Height, cap.AverageFrameRate
						);

						//When we find it
						if (webcamres == res_ident)
						{
							camera.VideoResolution = cap;

							//Assign to a global variable so that it can be stopped later
							vcd = camera;
							
							// Manual exposure. (Not sure if supported by all cameras)
							vcd.SetCameraProperty(CameraControlProperty.Exposure, -3, CameraControlFlags.Manual);
							
							//Generate the video buffers
							int w = cap.FrameSize.Width;
							int h = cap.FrameSize.Height;
							int len = w * h * 3;
							pixelBuffer1 = new byte[len];
							pixelBuffer2 = new byte[len];

							//Assign the function that it will call for each new image
							vcd.NewFrame +=
								new NewFrameEventHandler(VideoCaptureDevice_NewFrame);

							//Start the process
							vcd.Start();
							exposureSet = 0;
							
							setExposureForBreathingSignal = useVideoResp;
							Console.WriteLine(string.Format("Started low-latency capture {0}x{1}@{2}fps",w,h,cap.AverageFrameRate));
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Gets the resolutions of the given camera, each as "width,height,fps"
		/// </summary>
		/// <returns></returns>
		public List<string> GetResolutions(string wcn)
		{
			List<string> l = new List<string>();

			FilterInfoCollection videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
			
			//Go through all possible cameras
			foreach(FilterInfo cameraP in videoDevices)
			{
				if (cameraP.Name == wcn)
				{
					VideoCaptureDevice camera = new VideoCaptureDevice(cameraP.MonikerString);
					if (camera.VideoCapabilities.Length > 0)
					{
						for (int i = 0; i < camera.VideoCapabilities.Length; i++)
						{
							VideoCapabilities cc = camera.VideoCapabilities[i];
							string item = cc.FrameSize.Width.ToString() + "," + cc.FrameSize.Height.ToString() + "," + cc.AverageFrameRate.ToString();

							l.Add(item);
						}
					}
				}
			}

			return l;
		}
		
		public static Bitmap ResizeBitmap(Bitmap source, int width, int height)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}
			if (source.Width == width && source.Height == height)
			{
				return (Bitmap)source.Clone();
			}
		    Bitmap result = new Bitmap(width, height, source.PixelFormat);
			using (var graphics = System.Drawing.Graphics.FromImage(result))
		    {
				graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
				graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
		        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
		        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
		        graphics.DrawImage(source, new System.Drawing.Rectangle(0, 0, width, height));
		    }
		    return result;
		}
		
		unsafe void VideoCaptureDevice_NewFrame(object sender, NewFrameEventArgs eventArgs)
		{
			if (processingFrame)
				return;
			processingFrame = true;
			
			if (setExposureForBreathingSignal)
			{
				if (exposureSet < 10)
				{
					IAMVideoProcAmp cc = FilterInfo.CreateFilter(vcd.Source) as IAMVideoProcAmp;
					if (cc != null)
					{
						cc.Set(VideoProcAmpProperty.BacklightCompensation, 0, VideoProcAmpFlags.Manual);
						cc.Set(VideoProcAmpProperty.WhiteBalance, 4600, VideoProcAmpFlags.Manual);
						cc.Set(VideoProcAmpProperty.Brightness, 100, VideoProcAmpFlags.Manual);
						cc.Set(VideoProcAmpProperty.Contrast, 222, VideoProcAmpFlags.Manual);
						cc.Set(VideoProcAmpProperty.Gain, 128, VideoProcAmpFlags.Manual);

						//This should be ok for most cameras
						cc.Set(VideoProcAmpProperty.Gamma, -3, VideoProcAmpFlags.Manual);
						cc.Set(VideoProcAmpProperty.Sharpness, 0, VideoProcAmpFlags.Manual);
						cc.Set(VideoProcAmpProperty.Hue, 0, VideoProcAmpFlags.Manual);
						cc.Set(VideoProcAmpProperty.Saturation, 0, VideoProcAmpFlags.Manual);
					}
					exposureSet++;
				}
			}
			
			Bitmap imgToProcess = eventArgs.Frame;

			BitmapData dataA = null;
			try
			{
				dataA = imgToProcess.LockBits(new Rectangle(0, 0, imgToProcess.Width, imgToProcess.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

				int len = imgToProcess.Width*imgToProcess.Height*3;

				long ticks1 = Stopwatch.GetTimestamp();

				long dist = 0;
				byte* pixel1 = (byte*)dataA.Scan0;
				fixed (byte* p2 = pixelBuffer1)
				{
					byte* pixel2 = p2;
					byte* pEnd = pixel1 + len;
					while (pixel1 < pEnd)
					{
						long diff = (int)(*pixel1) - (int)(*pixel2);
						dist += diff * diff * diff;
						*pixel2 = *pixel1;
						pixel1++;
						pixel2++;
					}
				}

				long ticks2 = Stopwatch.GetTimestamp();
				double time = 1000.0 * (ticks2 - ticks1) / Stopwatch.Frequency;
				
				//Done in proportion to the full range of pixel colors
				long pixel_count=(long)len;
				dist = dist*gain/pixel_count;
				dist = Math.Max(Math.Min(dist, 32767), -32768);
				dist += 32768;
				ValOut = (UInt16) (dist);
			}
			finally
			{
				if (dataA != null)
				// Unlock the bits
				imgToProcess.UnlockBits(dataA);

				processingFrame = false;
			}

			//Send it to the headset
			if (sendframe)
			{
				if (eventArgs.Frame.Width != serveW || eventArgs.Frame.Height != serveH)
				{

					if (newFrame != null)
						newFrame(ResizeBitmap(eventArgs.Frame, serveW, serveH));
				}
				else
				{

					if (newFrame != null)
						newFrame((Bitmap)eventArgs.Frame.Clone());
				}
				sendframe = false;
			}
		}

		/// <summary>
		/// Gets a list of strings of the available camera device names
		/// </summary>
		/// <returns></returns>
		public List<string> GetCameraList()
		{
			List<string> list = new List<string>();

			try
			{
				var videoDevices = new FilterInfoCollection(FilterCategory.VideoInputDevice);

				//If there are no cameras...
				if (videoDevices.Count == 0)
				{
					return null; //tell the javascript that we have no camera
				}

				foreach (FilterInfo cameraP in videoDevices)
				{
					VideoCaptureDevice camera = new VideoCaptureDevice(cameraP.MonikerString);
					if (camera.VideoCapabilities.Length > 0)
					{
						list.Add(cameraP.Name);
					}
				}
			}
			catch (ApplicationException)
			{
				return null;
			}

			return list;
		}
	}
}
